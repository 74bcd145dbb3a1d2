namespace Renvolia.WES.Scan.HP
{
	/// <summary>Scanner status flag that may also be unknown. The member names are the text sent and read on the wire; the code reads True and False.</summary>
	public enum ThreeStateBool
	{
		True,
		False,
	}
}
