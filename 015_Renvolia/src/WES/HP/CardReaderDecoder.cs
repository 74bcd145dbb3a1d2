namespace Renvolia.WES.HP
{
	/// <summary>
	/// A card number may arrive split over several calls. AppendEventData returns true only once an
	/// end marker completes it.
	/// </summary>
	public abstract class CardReaderDecoder
	{
		public string AccessoryId { get; }

		public string QueueId { get; }

		protected CardReaderDecoder(string queueId, string accessoryId)
		{
			this.AccessoryId = accessoryId;
			this.QueueId = queueId;
		}

		/// <summary>Decodes card number from encoded event data.</summary>
		/// <param name="eventData">Ordered list of event data where we expect the last element to be the final one.</param>
		/// <param name="cardNumber">Decoded card number if available, it is set to null otherwise.</param>
		/// <returns>True if card number was returned, false otherwise.</returns>
		public abstract bool AppendEventData(System.Collections.Generic.List<string> eventData, out string cardNumber);
	}
}
