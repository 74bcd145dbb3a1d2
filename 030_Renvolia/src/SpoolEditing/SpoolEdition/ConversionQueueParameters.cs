/*
 * Holds a queue's id, brand and model, passed to SpoolEditor.EditSpool.
 */
namespace Renvolia.SpoolEditing.SpoolEdition
{
	public class ConversionQueueParameters
	{
		public string QueueId { get; set; }
		public string QueueBrand { get; set; }
		public string QueueModel { get; set; }
	}
}
