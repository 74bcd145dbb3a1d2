namespace Renvolia.Networking.Snmp
{

	/// <summary>Host device types: the last node of the OIDs under hrDeviceTypes (1.3.6.1.2.1.25.3.1, RFC 2790)</summary>
	public enum HrDeviceTypes
	{
		/// <summary>No OID was given</summary>
		None = 0,
		Other = 1,
		Unknown = 2,
		Processor = 3,
		Network = 4,
		Printer = 5,
		DiskStorage = 6,
		Video = 10,
		Audio = 11,
		Coprocessor = 12,
		Keyboard = 13,
		Modem = 14,
		ParallelPort = 15,
		Pointing = 16,
		SerialPort = 17,
		Tape = 18,
		Clock = 19,
		VolatileMemory = 20,
		NonVolatileMemory = 21,
	}

}
