namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Parse
{
	/// <summary>Class of a byte of a PCL XL stream, as PCLXLParser.HP_tagValueMap gives it</summary>
	public enum PCLXLTag
	{
		/// <summary>White space</summary>
		NothingTag = 0,
		OperatorTag = 1,
		DataValue = 2,
		/// <summary>Escape, which starts the universal exit sequence</summary>
		TagPrefix = 3,
		StreamBindingIDAndTypeByte = 5,
		EmbeddedData4Byte = 6,
		EmbeddedData1Byte = 7,
		AttributeByte = 8,
	}
}
