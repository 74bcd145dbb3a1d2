namespace Renvolia.Data.JsonDb
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Json database configuration for a disk store</summary>
	public sealed class JsonDbDiskConfiguration : JsonDbConfiguration
	{

		/// <summary>Directory where the data files will be written to</summary>
		public string? DataDirectory { get; set; }

		/// <summary>When set to true, a backup of the previous file will be kept on updates</summary>
		public bool KeepOldDataBackup { get; set; }

		/// <summary>Create a database stored on disk</summary>
		/// <param name="path">Absolute path to the directory (must exist) where the JsonDb database can this, create, or destroy data files.</param>
		/// <param name="keepOldData">If true, the previous version of any existing data file will be kept when updating.</param>
		[return: NotNull]
		public static JsonDbDiskConfiguration FromPath(string path, bool keepOldData = false)
		{
			// DataDirectory is stored as given; the store combines it with the database name when
			// it is constructed, so it must be set before CreateStore.
			return new()
			{
				DataDirectory = path,
				KeepOldDataBackup = keepOldData
			};
		}

		/// <inheritdoc />
		public override IJsonDataStorage CreateStore([ValidatedNotNull] JsonDatabase db)
		{
			// The store folder is DataDirectory plus the database name plus ".jsdb", e.g. "mydb"
			// under "C:\Data" gives "C:\Data\mydb.jsdb".
			return new JsonDbOnDiskStore(db.Name, this);
		}

	}

}
