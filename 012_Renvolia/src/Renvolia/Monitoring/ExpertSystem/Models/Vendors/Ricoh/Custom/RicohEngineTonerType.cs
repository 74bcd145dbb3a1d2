namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Custom
{
	/// <summary>
	/// Type of a toner of the engine toner table (ricohEngTonerType of the Ricoh private MIB), read
	/// as the integer the device sends: 10 to 13 are the four-colour cyan, magenta, yellow and black
	/// toners, 3 and 4 the toners of a monochrome engine, as NetMon's ricoh-ink-index reads them.
	/// </summary>
	public enum RicohEngineTonerType
	{
		Unknown = 2,
		BlackTonerMono = 3,
		RedTonerMono = 4,
		CyanToner4Color = 10,
		MagentaToner4Color = 11,
		YellowToner4Color = 12,
		BlackToner4Color = 13
	}
}
