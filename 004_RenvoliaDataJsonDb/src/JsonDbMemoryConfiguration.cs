namespace Renvolia.Data.JsonDb
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Json database configuration for an in-memory store</summary>
	public sealed class JsonDbMemoryConfiguration : JsonDbConfiguration
	{

		/// <summary>Create a database that operates only in memory (database contents are lost when closed or disposed)</summary>
		[return: NotNull]
		public static JsonDbMemoryConfiguration Empty() => new();

		/// <inheritdoc />
		public override IJsonDataStorage CreateStore([ValidatedNotNull] JsonDatabase db)
		{
			// Each call builds a new, empty store, so two databases never share contents.
			return new JsonDbInMemoryStore(db.Name, this);
		}

	}

}
