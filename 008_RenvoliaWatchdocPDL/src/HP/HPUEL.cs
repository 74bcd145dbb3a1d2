namespace Renvolia.Watchdoc.PDL.HP
{
	/// <summary>Universal Exit Language: the sequence that ends a printer language and hands the job back to PJL</summary>
	public static class HPUEL
	{
		public const string Magic = "\u001B%-12345X";
	}
}
