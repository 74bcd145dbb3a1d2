/*
 * Reassembles a card number that arrives spread over several calls. Each fragment is
 * Base64-decoded to UTF-8 text and appended to a per-instance buffer until a carriage return
 * follows some text. The call that completes the number returns it trimmed and empties the buffer.
 * Any other call returns false and keeps the buffered text for the next one.
 */
using System.Collections.Generic;
using System.Text;
using Renvolia.Diagnostics;

namespace Renvolia.WES.HP
{
	public class HPCardReaderDecoder : CardReaderDecoder
	{
		public static readonly char EndMarker = '\r';

		private static readonly SiouxSink Sioux = new SiouxSink("WESHP", nameof(HPCardReaderDecoder));

		private readonly object m_lock = new object();

		/// <summary>
		/// Holds text carried between calls. It is only read and written under m_lock, so
		/// concurrent calls on one instance do not interleave their fragments.
		/// </summary>
		private string m_partialCardNumber = "";

		public HPCardReaderDecoder(string queueId, string accessoryId):base(queueId, accessoryId)
		{}

		public override bool AppendEventData(List<string> eventDataFragments, out string cardNumber)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(eventDataFragments, nameof(eventDataFragments));

			lock (m_lock)
			{
				int? finalCardNumberLength = null;
				var i = 0;
				for (i = 0; i < eventDataFragments.Count; i++)
				{
					var eventDataFragment = eventDataFragments[i];
					var eventDataFragmentDecodedSequence = Encoding.UTF8.GetString(System.Convert.FromBase64String(eventDataFragment));

					var prevPartialCardNumberLength = m_partialCardNumber.Length;
					m_partialCardNumber += eventDataFragmentDecodedSequence;
					int endMarkerIndex = eventDataFragmentDecodedSequence.IndexOf(EndMarker);
					// A '\r' ends the number once text precedes it, index 0 of a fragment included. A
					// '\r' with nothing before it stays in the buffer.
					if (endMarkerIndex >= 0 && prevPartialCardNumberLength + endMarkerIndex > 0)
					{
						// This is the marker's position in the whole buffer: with "12" already
						// buffered and a fragment decoding to "34\r", 2 + 2 gives 4.
						finalCardNumberLength = prevPartialCardNumberLength + endMarkerIndex;
						break;
					}
				}

				if (finalCardNumberLength != null)
				{
					// Taking length + 1 keeps the marker so Trim drops it. Trim also removes a
					// leading marker left over from an earlier call, so "\r12\r" gives "12".
					cardNumber = m_partialCardNumber.Substring(0, finalCardNumberLength.Value + 1).Trim();
					if (Sioux.IsInfo)
					{
						if (i != eventDataFragments.Count || finalCardNumberLength.Value != (m_partialCardNumber.Length - 1))
							Sioux.Info("Queue[" + this.QueueId + "] found card number end char before the end of the sequence, card number[" + cardNumber + "] may be truncated...");
					}

					// Clearing the buffer also drops any text after the marker, and the fragments
					// in this list that were not yet read are never appended.
					m_partialCardNumber = "";
					return true;
				}
			}

			cardNumber = null;
			return false;
		}

	}
}
