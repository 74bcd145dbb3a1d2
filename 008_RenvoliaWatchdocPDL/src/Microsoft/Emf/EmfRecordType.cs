namespace Renvolia.Watchdoc.PDL.Microsoft.Emf
{
	/// <summary>Types of the records of an EMF spool file, after its SPL header (EMRI_* of the EMF spool format)</summary>
	public enum EmfRecordType : uint
	{
		/// <summary>A zero record, that ends the records</summary>
		EndOfFile = 0x00,
		MetaFile = 0x01,
		EngineFont = 0x02,
		/// <summary>The DEVMODE of the job</summary>
		DeviceControl = 0x03,
		Type1Font = 0x04,
		PreStartPage = 0x05,
		DesignVector = 0x06,
		SubsetFont = 0x07,
		DeltaFont = 0x08,
		FormMetaFile = 0x09,
		BwMetaFile = 0x0A,
		BwFormMetaFile = 0x0B,
		MetaFileData = 0x0C,
		MetaFileExt = 0x0D,
		BwMetaFileExt = 0x0E,
		EngineFontExt = 0x0F,
		Type1FontExt = 0x10,
		DesignVectorExt = 0x11,
		SubsetFontExt = 0x12,
		DeltaFontExt = 0x13,
		PsJobData = 0x14,
		EmbedFontExt = 0x15,
	}
}
