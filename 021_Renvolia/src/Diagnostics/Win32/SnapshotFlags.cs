namespace Renvolia.Diagnostics.Win32
{
	using System;

	/// <summary>What CreateToolhelp32Snapshot includes in the snapshot (native TH32CS_* values)</summary>
	[Flags]
	internal enum SnapshotFlags : uint
	{
		/// <summary>TH32CS_SNAPPROCESS: the running processes</summary>
		Process = 0x00000002,
	}

}
