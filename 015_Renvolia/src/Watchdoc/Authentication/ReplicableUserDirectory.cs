namespace Renvolia.Watchdoc.Authentication
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.HAL;

	/// <summary>Adapter for .NET exposed properties of a User Directory data, for use by the Replication Service (master endpoint)</summary>
	public sealed class ReplicableUserDirectory : IReplicableItem
	{

		public ReplicableUserDirectory(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			this.Directory = directory;
		}

		public UserDirectory Directory { get; }

		#region IReplicableItem Members...

		public string ItemType
		{
			get { return this.Directory.ItemType; }
		}

		public string ItemGUID
		{
			get { return this.Directory.ItemGUID; }
		}

		public long ItemVersion
		{
			get { return this.Directory.ItemVersion;}
		}

		public string ItemLocalId
		{
			get { return this.Directory.Id; }
		}

		public bool ItemScopeIsLocal
		{
			get { return this.Directory.ItemScopeIsLocal; }
		}

		public string ItemOwner
		{
			get { return this.Directory.ItemOwner; }
		}

		public DateTime ItemLastModified
		{
			get { return this.Directory.ItemLastModified; }
		}

		public DateTime ItemLastModifiedUtc
		{
			get { return this.Directory.ItemLastModifiedUtc; }
		}

		public string ItemEtag
		{
			get { return this.Directory.ItemEtag; }
		}

		public string ItemGetData(out string format)
		{
			format = "xml";
			return this.Directory.ConfigNode.OuterXml;
		}

		public List<IReplicableItem> ItemGetDependencies()
		{
			string authority = this.Directory.AuthorityId;
			switch(authority)
			{
				case "METAAUTH":
					{ // request all subdirs as dependendents
						// A METAAUTH directory depends on each of its subdirectories.
						return MetaAuthority.GetSubDirectories(this.Directory).Select(d => (IReplicableItem) new ReplicableUserDirectory(d)).ToList();
					}
				case "ALIASAUTH":
				case "SQLCARDAUTH":
				case "SQLPROXYAUTH":
					{
						//Note: les directory-card et directory-proxy ne peuvent pas aliaser d'autres databases, il faut passer par le AliasAuthUserDirectory !!

						// l'origine est une alias, il faut le répliquer avant
						UserDirectory origin = this.Directory.Manager[this.Directory.AliasedDirectory];
						// When the aliased origin is not found, the directory is returned with no
						// dependencies.
						if (origin != null)
						{
							return new List<IReplicableItem>() { new ReplicableUserDirectory(origin) };
						}
						break;
					}
			}
			// Null, not an empty list, means "no dependencies".
			return null;
		}

		#endregion

	}

	/// <summary>Adapter for the repository file of a User Directory, for use by the Replication Service (master endpoint)</summary>
	public sealed class ReplicableRepositoryFile : IReplicableItem
	{
		private readonly UserDirectory m_directory;

		public ReplicableRepositoryFile(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			if (!HasRepositoryFile(directory))
			{
				// Only directories for which HasRepositoryFile is true can be wrapped.
				throw new ArgumentException("User directory '" + directory.Id + "' does not have a repository file", "directory");
			}

			m_directory = directory;
		}

		public static bool HasRepositoryFile(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			// This is true for every authority except XMLAUTH, and only when RepositoryPath is not
			// empty.
			return ((directory.AuthorityId == "ALIASAUTH") || (directory.AuthorityId != "XMLAUTH")) && !String.IsNullOrEmpty(directory.RepositoryPath);
		}

		/// <summary>Return true if the repository file of this directory should be replicated on slave servers</summary>
		public static bool IsCopyRepositoryOnSlave(UserDirectory directory)
		{
			Contract.NotNull(directory, "directory");

			return directory.GetBoolean("copy-repository-on-slave", false);
		}

		/// <summary>Computes the local path of the 'cached' repository copy on a slave</summary>
		public static string ComputeSlaveRepositoryPath(string id, string authority)
		{
			Contract.NotNull(id, "id");

			// every repository file will be copy as: "current_webfolder\..\directory-{id}-cache.ext"
			string extension = authority == "XMLAUTH" ? ".xml" : authority == "ALIASAUTH" ? ".csv" : ".dat";
			// For example, id "corp" with ALIASAUTH gives directory-corp-cache.csv in the parent
			// folder of the configuration path.
			string folder = KTL.ExtractParentFolder(Renvolia.Configuration.Config.Path);
			string path = PathEnv.ExpandPath(Path.Combine(folder, "directory-" + id + "-cache" + extension));
			// Paths under the application folder are returned relative, prefixed with "./".
			if(path.StartsWith(PathEnv.ApplicationPath, StringComparison.OrdinalIgnoreCase))
			{
				return "./" + path.Substring(PathEnv.ApplicationPath.Length);
			}
			return path;
		}

		#region IReplicableItem Members...

		public string ItemType
		{
			get { return "directory-data"; }
		}

		public string ItemGUID
		{
			// For example, directory "corp" yields the GUID "corp-data".
			get { return m_directory.Id + "-data"; }
		}

		public long ItemVersion
		{
			get { return -1; }
		}

		public string ItemLocalId
		{
			get { return m_directory.Id; }
		}

		public bool ItemScopeIsLocal
		{
			get
			{
				// in we are asked to copy the file to the slave, it's shared
				// sinon, if we are asked to use a copy, it's local only
				if (m_directory.ItemScopeIsLocal)
				{
					return true;
				}
				return !IsCopyRepositoryOnSlave(m_directory);
			}
		}

		public string ItemOwner
		{
			get { return m_directory.ItemOwner; }
		}

		public DateTime ItemLastModified
		{
			get
			{
				string path = PathEnv.ExpandPath(m_directory.RepositoryPath);
				var fi = new FileInfo(path);
				// For a missing file, FileInfo returns the 1601-01-01 placeholder date instead of
				// throwing.
				return fi.LastWriteTime;
			}
		}

		public DateTime ItemLastModifiedUtc
		{
			get { return this.ItemLastModified.ToUniversalTime(); }
		}

		public string ItemEtag
		{
			get { return null; }
		}

		public string ItemGetData(out string format)
		{
			// The format stays null unless the whole file has been read.
			format = null;
			string filePath = PathEnv.ExpandPath(m_directory.RepositoryPath);
			using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// The 64 MiB limit (67,108,864 bytes) keeps the int cast below in range and caps
				// the base64 text near 89.5 million characters.
				if (fs.Length > (64 * 1048576)) // on ose pas encore des répertoires de plus de 64 Mo !! :/
				{
					throw new InvalidOperationException("Cannot replicate repository files of size bigger than 64 MB");
				}
				int remains = (int) fs.Length;
				var buffer = new byte[remains];
				int pos = 0;
				while (remains > 0)
				{
					// Read may return fewer bytes than requested. A return of 0 before the buffer
					// is full means the file ended early.
					int read = fs.Read(buffer, pos, remains);
					if (read == 0)
					{
						throw new IOException("Failed to read " + remains + " bytes at offset " + pos + " of file " + filePath);
					}
					pos += read;
					remains -= read;
				}

				format = "base64";
				return Convert.ToBase64String(buffer);
			}
		}

		public List<IReplicableItem> ItemGetDependencies()
		{
			return null;
		}

		#endregion

	}

}
