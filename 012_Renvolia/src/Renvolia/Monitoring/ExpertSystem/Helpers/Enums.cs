/*
 * HostStatus has implicit values 0 to 5; both disk enums start at 1, so 0 matches none of their
 * members.
 */
namespace Renvolia.Monitoring.ExpertSystem.Helpers
{
	public enum HostStatus
	{
		Starting,
		Idle,
		Offline,
		Lost,
		Running,
		Hostname
	}

	public enum HrDiskStorageAccess
	{
		readWrite = 1,
		readOnly = 2
	}

	public enum HrDiskStorageMedia
	{
		other = 1,
		unknown = 2,
		hardDisk = 3,
		floppyDisk = 4,
		opticalDiskROM = 5,
		opticalDiskWORM = 6,
		opticalDiskRW = 7,
		ramDisk = 8
	}
}
