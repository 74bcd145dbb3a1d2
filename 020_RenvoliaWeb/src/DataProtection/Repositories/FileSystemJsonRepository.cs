/*
 * Stores each key as an indented JSON file in one directory, named prefix, id and extension,
 * creating the directory on the first save. LoadKey reads one file by id and returns null when the
 * file does not exist; GetAllKeys parses every matching file in the top directory into a list.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Renvolia.Web.DataProtection.Repositories
{

	[DebuggerDisplay("Directory={Path}")]
	public class FileSystemJsonRepository : IKeyRepository
	{
		public FileSystemJsonRepository(string basePath, string keyPrefix = null, string keyExtension = null) 
		{
			Contract.NotNull(basePath, nameof(basePath));
			// Resolved to an absolute path once, so later changes to the process's current
			// directory do not move the store.
			this.Path = System.IO.Path.GetFullPath(basePath);
			this.KeyPrefix = keyPrefix ?? "key-";
			this.KeyExtension = keyExtension ?? ".json";
		}

		public string Path { get; }

		public string KeyPrefix { get; }

		public string KeyExtension { get; }


		private string GetKeyFilePath(Guid keyId)
		{
			// With the defaults, an id gives "key-" followed by the Guid in its default hyphenated
			// form, then ".json".
			return System.IO.Path.Combine(
				this.Path, 
				this.KeyPrefix + keyId.ToString() + this.KeyExtension
				);
		}

		private void EnsureDirectoryCreated()
		{
			if (!Directory.Exists(this.Path))
			{
				Directory.CreateDirectory(this.Path);
			}
		}

		public void SaveKey(Guid keyId, JsonObject obj)
		{
			this.EnsureDirectoryCreated();
			CrystalJson.SaveTo(GetKeyFilePath(keyId), obj, CrystalJsonSettings.JsonIndented);
		}

		public JsonObject LoadKey(Guid keyId)
		{
			string path = GetKeyFilePath(keyId);
			try
			{
				var obj = CrystalJson.ParseObjectFrom(path, null, true);
				// Throws only when all three properties are missing; a file with any one of them
				// is returned as is.
				if (!obj.Has("Version")
					&& !obj.Has("Id")
					&& !obj.Has("Descriptor"))
				{
					throw new FormatException("The JSON file does not appear to contain a valid key descriptor.");
				}
				return obj;
			}
			catch (FileNotFoundException)
			{
				return null;
			}
		}

		public virtual IReadOnlyCollection<JsonObject> GetAllKeys()
		{
			return EnumerateAllKeys().ToList().AsReadOnly();
		}

		private IEnumerable<JsonObject> EnumerateAllKeys()
		{
			string firstPart = this.KeyPrefix + "*";
			string lastPart = this.KeyExtension;
			var files = new DirectoryInfo(this.Path);
			if (!files.Exists)
			{
				// A directory that does not exist yields an empty collection rather than an error.
				yield break;
			}
			// The pattern is prefix, "*", extension, such as "key-*.json"; files that parse to
			// null or missing JSON are skipped.
			var allKeyFiles = files.EnumerateFileSystemInfos($"{firstPart}{lastPart}", SearchOption.TopDirectoryOnly);
			foreach (var fileInfo in allKeyFiles)
			{
				var obj = CrystalJson.ParseObjectFrom(fileInfo.FullName);
				if (!obj.IsNullOrMissing())
				{
					yield return obj;
				}
			}
		}
	}

}
