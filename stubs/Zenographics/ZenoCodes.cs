// Stand-in for the codes of the Zenographics ZJ (ZJRCA) and ZX (SDPIPE) printer streams: the
// signature that opens a ZJRCA stream and the message numbers of the SDPIPE headers are the maker's
// own and are not published. It declares only the names that ZjStreamAnalyzer and ZxStreamManager
// (008, Zeno) use, so that they and LanguageFactory compile. Their numbers lie outside the 32-bit
// words that a stream carries: no stream is taken for a ZJRCA one, and no SDPIPE message takes one
// of these names, until the maker's codes are known.
// It is compiled into Renvolia.csproj, in the parsers' namespaces.

namespace Renvolia.Watchdoc.PDL.Zeno.Zj
{
	/// <summary>First 32-bit word of a ZJRCA stream, in either byte order</summary>
	public enum ZJRCA_SIGNATURE : long
	{
		ZJRCA_SIGNATURE_LE = 0x100000000,
		ZJRCA_SIGNATURE_BE,
	}
}

namespace Renvolia.Watchdoc.PDL.Zeno.Zx
{
	/// <summary>Message of an SDPIPE header (a 32-bit number in the stream)</summary>
	public enum SDPIPE_MESSAGE : long
	{
		SDPIPE_STARTDOC = 0x100000000,
		SDPIPE_ENDDOC,
		SDPIPE_STARTPAGE,
		SDPIPE_ENDPAGE,
	}
}
