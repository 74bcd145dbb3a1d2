/*
 * Holds package bytes with file name, inf path and checksum; record equality compares the array by
 * reference.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	public sealed record PackageExplorer
	{
		public string FileName { get; set; } = null!;

		public string PathToInf { get; set; } = null!;

		public string Checksum { get; set; } = null!;

		public byte[] Package { get; set; } = null!;
	}
}
