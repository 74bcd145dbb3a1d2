#pragma warning disable 1591
// ReSharper disable InconsistentNaming
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	/// <summary>File ViewModel</summary>
	public sealed record FileViewModel
	{

#pragma warning restore 1591
		/// <summary>File Id</summary>
		public string Id { get; set; }

		/// <summary>File name</summary>
		public string Name { get; set; }

		/// <summary>File Content</summary>
		public byte[] FileBytes { get; set; }

		/// <summary>File Checksum</summary>
		public string CheckSum { get; set; }

		/// <summary>Returns a string that represents the current object.</summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			// Only the byte count is written, grouped by current culture: 12345 bytes gives
			// "12,345 bytes" under en-US. Null prints NULL; empty prints "0 bytes".
			return $"File(Id='{this.Id}';Name='{this.Name}';Checksum='{this.CheckSum}';FileBytes='{(this.FileBytes == null ? "NULL" : $"{this.FileBytes.Length:N0} bytes")}')";
		}
	}
}
