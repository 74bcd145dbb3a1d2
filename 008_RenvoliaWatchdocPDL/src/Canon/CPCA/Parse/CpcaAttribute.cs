/*
 * Pairs an attribute id with its raw data slice.
 */
namespace Renvolia.Watchdoc.PDL.Canon.CPCA.Parse
{
	[System.Diagnostics.DebuggerDisplay("Id={Id}, Data=[{Data.Count}]")]
	public struct CpcaAttribute
	{
		public CpcaAttributeId Id;
		public Slice Data;
	}

}
