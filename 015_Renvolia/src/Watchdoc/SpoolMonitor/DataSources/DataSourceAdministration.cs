/*
 * Data source security modes, and object-type flags where All is User | Group, which is 3.
 */
using System;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	public enum SecurityMode
	{
		Undefined = 0,
		BlackList,
		WhiteList,
	}

	[Flags]
	public enum SecurityObjectType
	{
		None = 0,
		User = 1 << 0,
		Group = 1 << 1,
		All = User | Group,
	}
}
