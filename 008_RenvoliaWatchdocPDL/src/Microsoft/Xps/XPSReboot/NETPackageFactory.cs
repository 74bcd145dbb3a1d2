/*
 * Gives each JobDocument one System.IO.Packaging package, registered in the process-wide
 * PackageStore under a URI that is created once and stored in the document's metadata. Both
 * get-or-create methods check first without the lock and check again inside the shared lock, so
 * threads racing on the same document end up with the same URI and the same package.
 */
using System;
using System.IO;
using System.IO.Packaging;
using Renvolia.Serialization.Json;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public static class NETPackageFactory
	{
		private static readonly object m_lockObject = new object();

		private const string PackageUriMetaName = "$XPS_NET_PACKAGE_URI";

		public static string GetOrDefineNETPackageName(JobDocument jobDocument)
		{
			Contract.NotNull(jobDocument, "jobDocument");
			string packageUri = jobDocument.MetaGetString(PackageUriMetaName);
			if (packageUri != null) return packageUri;

			lock (m_lockObject)
			{
				packageUri = jobDocument.MetaGetString(PackageUriMetaName);
				if (packageUri != null) return packageUri;

				Guid guid = Guid.NewGuid();
				// The "N" format writes the GUID as 32 hex digits without dashes, giving each
				// document its own package URI.
				packageUri = String.Format("package://WATCHDOC_{0:N}.xps", guid);
				jobDocument.MetaSetString(PackageUriMetaName, packageUri);
				return packageUri;
			}
		}

		/// <summary>
		/// The stream is read only when no package is registered under the URI yet; on later calls
		/// it is ignored. The package is opened read-only.
		/// </summary>
		public static Package GetOrOpenNETPackage(JobDocument jobDocument, Stream stream)
		{
			string packageUri = GetOrDefineNETPackageName(jobDocument);

			Uri uri = new Uri(packageUri);

			var oldOne = PackageStore.GetPackage(uri);
			if (oldOne != null) return oldOne;

			lock (m_lockObject)
			{
				oldOne = PackageStore.GetPackage(uri);
				if (oldOne != null) return oldOne;

				var package = Package.Open(stream, FileMode.Open, FileAccess.Read);
				PackageStore.AddPackage(uri, package);
				return package;
			}
		}

		public static void RemoveNETPackage(JobDocument jobDocument)
		{
			// This defines and stores a URI when the document has none yet, before removing
			// whatever package is registered under it.
			string packageUri = GetOrDefineNETPackageName(jobDocument);

			Uri uri = new Uri(packageUri);

			PackageStore.RemovePackage(uri);
		}
	}

}
