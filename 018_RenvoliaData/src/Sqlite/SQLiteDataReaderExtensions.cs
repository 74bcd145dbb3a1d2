namespace Renvolia.Data.Sqlite
{
	using System.Data.SQLite;
	using System.Reflection;

	/// <summary>What SqliteUtility sets on a <see cref="SQLiteDataReader"/> and the package keeps internal</summary>
	internal static class SQLiteDataReaderExtensions
	{
		/// <summary>The reader's own flag: when set, closing the reader disposes the command that created it</summary>
		private static readonly FieldInfo s_disposeCommand = typeof(SQLiteDataReader).GetField("_disposeCommand", BindingFlags.Instance | BindingFlags.NonPublic);

		extension(SQLiteDataReader reader)
		{
			/// <summary>If true, closing the reader also disposes its command</summary>
			public bool DisposeCommandOnClose
			{
				set => s_disposeCommand.SetValue(reader, value);
			}
		}
	}
}
