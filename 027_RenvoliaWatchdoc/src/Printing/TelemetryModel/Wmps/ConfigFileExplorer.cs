/*
 * Holds a config file's bytes with its name, checksum and id; record equality compares the array
 * by reference.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	public sealed record ConfigFileExplorer
	{
		public string Id { get; set; } = null!;

		public string FileName { get; set; } = null!;
		
		public string Checksum { get; set; } = null!;

		public byte[] ConfigFile { get; set; } = null!;
	}
}
