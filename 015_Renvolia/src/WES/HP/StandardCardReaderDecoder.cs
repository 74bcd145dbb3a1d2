/*
 * Collects raw HID keyboard fragments in a per-instance list until a fragment equals the Base64
 * usage id of the Enter key. The collected fragments are then decoded into the card number through
 * HidKeyboardConverter. Fragments received before the Enter carry over between calls, and an Enter
 * with nothing collected is skipped.
 */
using System.Collections.Generic;
using Renvolia.Diagnostics;
using Renvolia.WES.HP.SoapManagement;

namespace Renvolia.WES.HP
{
	public class StandardCardReaderDecoder : CardReaderDecoder
	{
		public static readonly string EndMarker = HidKeyboardConverter.KeyboardKeys.KeyEnter.UsageIdBase64String;

		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", "StdCardReaderDecoder");

		private readonly object m_lock = new object();

		/// <summary>
		/// When Enter ends a number, this list is swapped for a fresh one under m_lock. The
		/// detached list can then be decoded outside the lock without another call touching it.
		/// </summary>
		private List<string> m_existingDataFragments = new List<string>();

		public StandardCardReaderDecoder(string queueId, string accessoryId):base(queueId, accessoryId)
		{
		}

		public override bool AppendEventData(List<string> eventDataFragments, out string cardNumber)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(eventDataFragments, nameof(eventDataFragments));

			List<string> endReached = null;
			var i = 0;

			lock (m_lock)
			{
				for (i = 0; i < eventDataFragments.Count; i++)
				{
					var eventDataFragment = eventDataFragments[i];
					if (eventDataFragment == EndMarker)
					{
						//save data so we are ready for next card
						endReached = this.m_existingDataFragments;
						if (endReached.Count == 0)
						{
							if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] received carriage return with no data, ignoring it...");
							endReached = null;
							continue;
						}
						// Fragments after this Enter in the same call are not stored, so the next
						// card starts from an empty list.
						this.m_existingDataFragments = new List<string>(endReached.Count);
						break;
					}

					this.m_existingDataFragments.Add(eventDataFragment);
				}
			}

			//only convert data if [Enter] was received
			if (endReached != null)
			{
				cardNumber = HidKeyboardConverter.Decode(endReached).Trim();
				if (i != eventDataFragments.Count && Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] received carriage return in card number before the end of the data, card number[" + cardNumber + "] may be truncated...");
				return true;
			}

			cardNumber = null;
			return false;
		}
	}
}
