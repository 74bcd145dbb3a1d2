/*
 * Holds the details of one scanned file: its ticket, identifiers, name, content type, size and
 * completion flag.
 */
namespace Renvolia.WES.Scan
{
	public class ScanFile
	{
		public string TicketId { get; set; }
		public string FileId { get; set; }
		public string FileName { get; set; }
		public string ContentType { get; set; }
		public bool IsComplete { get; set; }
		public long FileSize { get; set; }
	}
}
