/*
 * Keeps a process-wide, thread-safe lookup of packages by their Id. Registering an Id that is
 * already present keeps the first package, and unregistering an absent Id does nothing.
 */
using System;

using System.Collections.Concurrent;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	internal static class XpsPackageStore
	{
		private static readonly ConcurrentDictionary<Guid, XpsPackage> PackageById = new ConcurrentDictionary<Guid, XpsPackage>();

		public static void Register(XpsPackage xpsPackage)
		{
			PackageById.TryAdd(xpsPackage.Id, xpsPackage);
		}

		public static void Unregister(Guid id)
		{
			XpsPackage removed;
			PackageById.TryRemove(id, out removed);
		}

		public static bool TryGet(Guid id, out XpsPackage xpsPackage)
		{
			return PackageById.TryGetValue(id, out xpsPackage);
		}
	}
}
