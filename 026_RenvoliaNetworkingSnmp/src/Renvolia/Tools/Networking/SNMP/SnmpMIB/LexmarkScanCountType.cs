namespace Renvolia.Tools.Networking.SNMP.SnmpMIB
{
	/// <summary>
	/// Type of a row of the Lexmark MPS scan count table (lexmarkCountType), decoded from the one integer the device
	/// sends: the base scan type in its low byte, then a duplex, an ADF and a flatbed flag (bits 8, 9 and 10).
	/// The bit layout is not confirmed. The members can be set, so that a row read back from the host's values keeps them.
	/// </summary>
	public struct LexmarkScanCountType
	{
		public LexmarkScanCountType(int value) : this()
		{
			this.Type = (LexmarkBaseScanCountType)(value & 0xFF);
			this.IsDuplex = (value & 0x100) != 0;
			this.FromAutoDocumentFeeder = (value & 0x200) != 0;
			this.FromFlatbed = (value & 0x400) != 0;
		}

		public LexmarkBaseScanCountType Type { get; set; }

		public bool IsDuplex { get; set; }

		public bool FromAutoDocumentFeeder { get; set; }

		public bool FromFlatbed { get; set; }
	}
}
