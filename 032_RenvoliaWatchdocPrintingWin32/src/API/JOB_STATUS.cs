using System;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>JOB_STATUS_* flags of JOB_INFO_2.Status (winspool.h)</summary>
	[Flags]
	public enum JOB_STATUS : uint
	{
		/// <summary>
		/// Several bits can be set at once, so test with masks, never with equality.
		/// </summary>
		PAUSED = 0x00000001,
		ERROR = 0x00000002,
		DELETING = 0x00000004,
		SPOOLING = 0x00000008,
		PRINTING = 0x00000010,
		OFFLINE = 0x00000020,
		PAPEROUT = 0x00000040,
		PRINTED = 0x00000080,
		DELETED = 0x00000100,
		/// <summary>JOB_STATUS_BLOCKED_DEVQ</summary>
		BLOCKED = 0x00000200,
		USER_INTERVENTION = 0x00000400,
		RESTART = 0x00000800,
		COMPLETE = 0x00001000,
	}
}
