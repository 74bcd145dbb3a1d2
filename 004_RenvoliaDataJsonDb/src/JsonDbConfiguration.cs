namespace Renvolia.Data.JsonDb
{
	using System;
	using Renvolia.Serialization.Json;

	/// <summary>Base class for JsonDb listener configurations</summary>
	public abstract class JsonDbConfiguration
	{
		/// <summary>Indicates the JSON serialization settings that will be used when serializing/deserializing documents</summary>
		public CrystalJsonSettings? JsonSettings { get; set; }

		/// <summary>Custom <see cref="ICrystalJsonTypeResolver"/> that should be used by the database to serialize/deserialize documents</summary>
		public ICrystalJsonTypeResolver? DefaultResolver { get; set; }

		/// <summary>Creates a database store for this config</summary>
		public abstract IJsonDataStorage CreateStore(JsonDatabase db);

		/// <summary>
		/// Marked obsolete as an error, so any call fails to compile and the message names the
		/// replacement.
		/// </summary>
		[Obsolete("Use JsonDbMemoryConfiguration.Empty() instead", true)]
		public static JsonDbMemoryConfiguration InMemory()
		{
			return JsonDbMemoryConfiguration.Empty();
		}

		/// <summary>
		/// Also a compile error; FromPath takes the same two arguments.
		/// </summary>
		[Obsolete("Use JsonDbDiskConfiguration.FromPath(...) instead", true)]
		public static JsonDbDiskConfiguration OnDisk(string path, bool keepOldData = false)
		{
			return JsonDbDiskConfiguration.FromPath(path, keepOldData);
		}
	}

	public static class JsonDbConfigurationExtensions
	{

		/// <summary>
		/// Returns the same instance typed as the caller's config class, so calls can be chained. A
		/// null resolver leaves any DefaultResolver already set unchanged.
		/// </summary>
		public static TConfig WithJsonSettings<TConfig>(this TConfig self, CrystalJsonSettings settings, CrystalJsonTypeResolver? resolver = null)
			where TConfig : JsonDbConfiguration
		{
			self.JsonSettings = settings;
			if (resolver is not null)
			{
				self.DefaultResolver = resolver;
			}
			return self;
		}

	}

}
