namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Parse
{
	/// <summary>Stream binding tags that open a PCL XL stream header</summary>
	public enum PCLXLBinding : byte
	{
		ASCII = 0x27,
		BinaryHighByteFirst = 0x28,
		BinaryLowByteFirst = 0x29,
	}
}
