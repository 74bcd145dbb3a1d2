namespace Renvolia.Monitoring.ExpertSystem.Helpers
{
	/// <summary>
	/// Host Resources MIB (RFC 2790): the last component of the hrStorageTypes OID that hrStorageType names.
	/// </summary>
	public enum HrStorageType
	{
		other = 1,
		ram = 2,
		virtualMemory = 3,
		fixedDisk = 4,
		removableDisk = 5,
		floppyDisk = 6,
		compactDisc = 7,
		ramDisk = 8,
		flashMemory = 9,
		networkDisk = 10
	}
}
