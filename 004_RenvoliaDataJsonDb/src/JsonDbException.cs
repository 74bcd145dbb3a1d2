namespace Renvolia.Data.JsonDb
{
	using System;
	using System.Data;
	using System.Runtime.Serialization;
	using System.Security.Permissions;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Represents a Json database error</summary>
	[Serializable]
	public class JsonDbException : DataException
	{
		public string? Key { get; }

		public string? Database { get; }

		private static string FormatErrorMessage(string? key, string? database, Exception? innerException)
		{
			// Key and database appear in the text only when non-null, giving four possible
			// wordings.
			return key != null
				? (database != null
					? $"An unexpected error occurred while processing a request on key '{key}' on Json database '{database}'"
					: $"An unexpected error occurred while processing a request on key '{key}' on the Json database")
				: (database != null
					? $"An unexpected error occurred while processing a request on Json database '{database}'"
					: "An unexpected error occurred while processing a request on the Json database");
		}

		/// <summary>Constructs a new instance of <see cref="JsonDbException"/>.</summary>
		public JsonDbException()
			: base(FormatErrorMessage(null, null, null))
		{ }

		/// <summary>Constructs a new instance of <see cref="JsonDbException"/>.</summary>
		public JsonDbException(string? key, string? database, string? message = null, Exception? inner = null)
			: base(message ?? FormatErrorMessage(key, database, inner), inner)
		{
			// An explicit message replaces the generated one; Key and Database are kept either
			// way.
			this.Key = key;
			this.Database = database;
		}

		/// <summary>Constructs a new instance of <see cref="JsonDbException"/>.</summary>
		public JsonDbException(string? message, Exception? innerException)
			: this(null, null, message, innerException)
		{ }

		/// <summary>Constructs a new instance of <see cref="JsonDbException"/>.</summary>
		public JsonDbException(string? message)
			: this(null, null, message, null)
		{ }

		/// <summary>Constructs a new instance of <see cref="JsonDbException"/> from a serialized stream.</summary>
		protected JsonDbException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			Contract.NotNull(info);
			// The names "jskey" and "jsdb" must match those written in GetObjectData, or a
			// round-tripped exception loses its key and database.
			this.Key = info.GetString("jskey");
			this.Database = info.GetString("jsdb");
		}

		/// <summary>Populates a <see cref="SerializationInfo"/> with the data needed to serialize the <see cref="JsonDbException"/>.</summary>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			Contract.NotNull(info);

			base.GetObjectData(info, context);

			// Null values are written too, so the deserializing constructor finds both entries.
			info.AddValue("jskey", this.Key);
			info.AddValue("jsdb", this.Database);
		}

	}

}
