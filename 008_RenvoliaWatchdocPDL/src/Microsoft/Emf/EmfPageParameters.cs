namespace Renvolia.Watchdoc.PDL.Microsoft.Emf
{
	/// <summary>The spool records that draw one page (several when pages are printed n-up), kept in JobPage.ParserParams</summary>
	internal sealed class EmfPageParameters
	{
		public int Count;
		public EmfRecordType[] RecordType;
		public long[] RecordStart;
		public long[] RecordSize;
	}
}
