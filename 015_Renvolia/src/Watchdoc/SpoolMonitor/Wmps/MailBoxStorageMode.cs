/*
 * Mailbox storage in memory, memory and disk, or disk; Memory is the default.
 */
using System;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps
{
	public enum MailBoxStorageMode
	{
		Memory,
		MemoryAndDisk,
		Disk
	}
}
