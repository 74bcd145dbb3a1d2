// Stand-in for the codes of Canon's CPCA printing protocol (operations, attributes, packet flags),
// which are the device maker's own and are not published. It declares only the names that the CPCA
// parser, meta extractor and disassembler (008, Canon/CPCA) use, so that they and LanguageFactory
// compile. Their numbers lie outside the 16-bit codes that a packet carries: no packet read from a
// stream ever takes one of these names, so every operation and attribute of a real CPCA job goes
// through the parser's unknown-code paths until the maker's codes are known.
// The same goes for the format families of the DocumentFormat attribute.
// It is compiled into Renvolia.csproj, in the parser's namespace.

namespace Renvolia.Watchdoc.PDL.Canon.CPCA.Parse
{
	using System;

	/// <summary>Operation code of a CPCA packet (a 16-bit number on the wire)</summary>
	public enum CpcaOperationId
	{
		JobStart = 0x10000,
		JobStart2,
		SetJob,
		JobEnd,
		BinderStart,
		SetBinder,
		BinderEnd,
		DocumentStart,
		SetDocument,
		DocumentEnd,
		Send,
	}

	/// <summary>Attribute code of a CPCA Set packet (a 16-bit number on the wire)</summary>
	public enum CpcaAttributeId
	{
		Unknown = 0,
		JobName = 0x10000,
		JobDetailName,
		JobOwner,
		JobOwnerDomain,
		JobIdentifierOnClient,
		JobSubmissionTimeOnClient,
		BinderName,
		DocumentFormat,
		CopyCount,
		DuplexPrint,
		Medium,
		PrintTonerSaving,
	}

	/// <summary>Format family of a CPCA document (first byte of its DocumentFormat attribute)</summary>
	public enum CpcaFormatFamily
	{
		PCL = 0x100,
	}

	/// <summary>Flags byte of a CPCA packet header (its five low bits), kept as read</summary>
	[Flags]
	public enum CpcaPacketFlags
	{
	}
}
