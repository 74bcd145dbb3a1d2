/*
 * Mirrors an XPS package into a local directory so its parts can be worked on as files. Unzip or
 * UnzipIfNecessary runs first. ReassemblePieces then replaces piece directories with whole part
 * files, RewriteResources and the font routine write derived files beside them, and
 * GetPackageFromLocalDirectoryBase zips the directory back into a package. Disposing deletes the
 * local directory.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;

using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public class XpsPackageLocalFileSystem
		: IDisposable
	{
		private readonly XpsPackage m_xpsPackage;
		private readonly DirectoryInfo m_localDirectory;
		private readonly FileInfo m_localFileModified;
		private bool m_isDisposed;

		public XpsPackageLocalFileSystem(XpsPackage xpsPackage, string localDirectory, string localFile)
		{
			m_xpsPackage = xpsPackage;
			m_localDirectory = new DirectoryInfo(localDirectory);			
			m_localFileModified = new FileInfo(localFile);
		}

		public DirectoryInfo LocalDirectory
		{
			get
			{
				return m_localDirectory;
			}
		}

		public FileInfo LocalFileModified
		{
			get
			{
				return m_localFileModified;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only a disposing call deletes the local directory; LocalFileModified is not removed
		/// here.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (m_isDisposed)
			{
				return;
			}

			if (disposing)
			{
				CleanupLocalFileSystem();
			}

			m_isDisposed = true;
		}

		/// <summary>
		/// Maps a part name into the local directory by dropping its first character, the leading
		/// '/'. Example: "/Documents/1/Pages/1.fpage" under C:\tmp\job gives
		/// C:\tmp\job\Documents\1\Pages\1.fpage. The separator-terminated prefix check rejects
		/// names resolving outside the directory, such as "/../x", and also sibling paths like
		/// C:\tmp\job2.
		/// </summary>
		private FileInfo GetLocalFile(XpsStructuralElement xpsElement)
		{
			string basePath = LocalDirectory.FullName;
			string path = Path.GetFullPath(Path.Combine(basePath, xpsElement.PackagePart.Name.Substring(1)));
			string basePathWithSeparator = basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
				? basePath
				: basePath + Path.DirectorySeparatorChar;
			if (!path.StartsWith(basePathWithSeparator, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException("Package part name resolves outside the local directory: " + xpsElement.PackagePart.Name);
			}
			return new FileInfo(path);
		}

		public void Unzip()
		{
			m_xpsPackage.Unzip(LocalDirectory);
		}

		/// <summary>
		/// Unzips only when the directory does not exist yet, so an existing directory is reused as
		/// it is.
		/// </summary>
		public void UnzipIfNecessary()
		{
			if (!LocalDirectory.Exists)
			{
				Unzip();
			}
		}

		/// <summary>
		/// Reassembles each structural element alone; children are not followed because
		/// includeRelationship is false.
		/// </summary>
		public void ReassembleAllPieces()
		{
			var structuralElements = m_xpsPackage.XpsDocument.StructuralElements;
			for (int i = structuralElements.Count, j = 0; j < i; ++j)
			{
				XpsStructuralElement xpsElement = structuralElements[j];
				ReassemblePieces(xpsElement, false);
			}
		}

		public FileInfo ReassemblePieces(XpsStructuralElement xpsStructuralElement, bool includeRelationship = true)
		{
			//
			// create path file
			//
			FileInfo localFile = GetLocalFile(xpsStructuralElement);

			//
			// our local file is a directory
			//
			if (Directory.Exists(localFile.FullName))
			{
				string combineLocalFilename = localFile.FullName + ".combine";

				using (var localFileCombineStream = new FileStream(combineLocalFilename, FileMode.OpenOrCreate, FileSystemRights.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
				{
					using (Stream stream = xpsStructuralElement.PackagePart.GetStream())
					{
						stream.CopyTo(localFileCombineStream);

						stream.Close();

						localFileCombineStream.Close();
					}
				}

				Directory.Delete(localFile.FullName, true);
				File.Move(combineLocalFilename, localFile.FullName);
			}

			//
			// browsing children
			//
			if (!includeRelationship || !xpsStructuralElement.HaveRelationshipDescriptor)
			{
				return localFile;
			}

			// Recurses into every reachable child with the same flag. A child reached twice is
			// already a file on the second visit, so its combine step is skipped.
			int relationshipsCount = xpsStructuralElement.RelationshipDescriptor.RelationshipsCount;
			for (var k = 0; k < relationshipsCount; ++k)
			{
				XpsStructuralElement childXpsStructuralElement;
				if (xpsStructuralElement.RelationshipDescriptor.TryGetRelationship(k, out childXpsStructuralElement))
				{
					ReassemblePieces(childXpsStructuralElement, includeRelationship);
				}
			}

			return localFile;
		}

		public XpsPackage GetPackageFromLocalDirectoryBase()
		{
			return XpsPackageFactory.Create(m_xpsPackage.JobDocument, LocalDirectory, LocalFileModified);
		}

		public FileInfo RewriteResources(XpsStructuralElement xpsStructuralElement)
		{
			var remplaceLookup = new Dictionary<string, string>();

			if (xpsStructuralElement.HaveRelationshipDescriptor)
			{
				int relationshipsCount = xpsStructuralElement.RelationshipDescriptor.RelationshipsCount;
				for (var k = 0; k < relationshipsCount; ++k)
				{
					XpsStructuralElement childXpsStructuralElement;
					if (xpsStructuralElement.RelationshipDescriptor.TryGetRelationship(k, out childXpsStructuralElement))
					{
						string rewriteName = XpsRessourceRewriter.Rewrite(XpsRessourceRewriter.RessourceRewritingModes.File, childXpsStructuralElement.Name, null, LocalDirectory);
						remplaceLookup[childXpsStructuralElement.Name] = rewriteName;
					}
				}
			}

			FileInfo localFile = GetLocalFile(xpsStructuralElement);
			string text = File.ReadAllText(localFile.FullName);
			foreach (var kvp in remplaceLookup)
			{
				text = text.Replace(kvp.Key, kvp.Value);
			}

			var datas = new FileInfo(localFile.FullName + ".resourcesrewrited");
			File.WriteAllText(datas.FullName, text);

			return datas;
		}

		public void DeobfuscatedFonts(XpsStructuralElement xpsElement)
		{
			if (!xpsElement.HaveRelationshipDescriptor)
			{
				return;
			}

			int relationshipsCount = xpsElement.RelationshipDescriptor.RelationshipsCount;
			for (var k = 0; k < relationshipsCount; ++k)
			{
				XpsStructuralElement childXpsElement;
				if (!xpsElement.RelationshipDescriptor.TryGetRelationship(k, out childXpsElement))
				{
					continue;
				}
				// Only font resources are processed. A font whose ".ttf" copy already exists is
				// skipped, so repeated calls do no work.
				if (!(childXpsElement is XpsResourceFont))
				{
					continue;
				}

				var xpsResourceFont = (XpsResourceFont) childXpsElement;
				FileInfo localFileOdttf = GetLocalFile(xpsResourceFont);
				var localFileTtf = new FileInfo(localFileOdttf.FullName + ".ttf");

				if (localFileTtf.Exists)
				{
					continue;
				}

				// The 16 bytes of the font's Id GUID form the key.
				byte[] uriToKeyTable = xpsResourceFont.Id.ToByteArray();
				using (FileStream localFileOdttfStream = new FileStream(localFileOdttf.FullName, FileMode.Open, FileSystemRights.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
				{
					using (var localFileTtfStream = new FileStream(localFileTtf.FullName, FileMode.Create, FileSystemRights.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
					{
						// Only files longer than 32 bytes are changed: bytes i and i+16 are both
						// XORed with key byte ttfMask[i], e.g. bytes 0 and 16 with key byte 15.
						// The rest of the file is copied unchanged after them, and shorter files
						// are copied whole.
						if (localFileOdttfStream.Length > 32)
						{
							var data = new byte[32];
							int readCount = localFileOdttfStream.Read(data, 0, 32);

							int[] ttfMask = new int[] {
								15,14,13,12,
								11,10,9,8,
								6, 7, 4, 5,
								0, 1, 2, 3  };

							for (var i = 0; i < 16; ++i)
							{
								data[i] = (byte)(data[i] ^ uriToKeyTable[ttfMask[i]]);
								data[i + 16] = (byte)(data[i + 16] ^ uriToKeyTable[ttfMask[i]]);
							}

							localFileTtfStream.Write(data, 0, 32);
						}

						localFileOdttfStream.CopyTo(localFileTtfStream);
						localFileTtfStream.Flush();

						localFileTtfStream.Close();

						localFileOdttfStream.Close();
					}
				}

			}
		}

		public void CleanupLocalFileSystem()
		{
			if (m_localDirectory.Exists)
			{
				m_localDirectory.Delete(true);
				// Refresh updates the cached Exists state, so later checks such as
				// UnzipIfNecessary see the directory as gone.
				m_localDirectory.Refresh();
			}
		}
	}
}
