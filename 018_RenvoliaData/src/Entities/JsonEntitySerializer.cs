/*
 * Turns entities into JSON text and back by driving CrystalJsonWriter, CrystalJsonVisitor and
 * CrystalJson with JsonEntityTypeResolver.EntityResolver, so entity types are described by their
 * IEntityInfo fields. The string overloads wrap the StringBuilder overloads, which default missing
 * settings and buffers before writing. A null entity yields null instead of JSON.
 */
using System.Text;
using Renvolia.Serialization.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Renvolia.Data.Entities
{

	public static class JsonEntitySerializer
	{

		public static string Serialize(IEntityInfo entity, CrystalJsonSettings settings = null)
		{
			if (entity == null) return null;
			// Passing a null buffer makes SerializeInternal allocate one, and its text is
			// returned.
			return Serialize(entity, null, settings).ToString();
		}

		public static string Serialize<TEntity>(TEntity entity, CrystalJsonSettings settings = null)
			where TEntity : IEntityInfo
		{
			if (object.ReferenceEquals(entity, null)) return null;
			return Serialize(entity, null, settings).ToString();
		}

		public static StringBuilder Serialize(IEntityInfo entity, StringBuilder buffer, CrystalJsonSettings settings = null)
		{
			if (entity == null) return null;
			// The runtime type is used, so fields of a subclass are included even when the call
			// goes through IEntityInfo.
			return SerializeInternal(entity, entity.GetType(), buffer, settings);
		}

		public static StringBuilder Serialize<TEntity>(TEntity entity, StringBuilder buffer, CrystalJsonSettings settings = null)
			where TEntity : IEntityInfo
		{
			if (object.ReferenceEquals(entity, null)) return null;
			// The static type TEntity is used instead of GetType(), so a derived instance is
			// visited as TEntity.
			return SerializeInternal(entity, typeof(TEntity), buffer, settings);
		}

		private static StringBuilder SerializeInternal(IEntityInfo entity, Type type, StringBuilder buffer, CrystalJsonSettings settings)
		{
			settings = settings ?? new CrystalJsonSettings();
			// Output is appended, so any text already in a caller-supplied buffer stays in front
			// of the JSON.
			buffer = buffer ?? new StringBuilder(128);

			var writer = new CrystalJsonWriter(buffer, settings, JsonEntityTypeResolver.EntityResolver);
			CrystalJsonVisitor.VisitCustomClassOrStruct(entity, type, null, writer);

			return buffer;
		}

		public static string SerializeArray(IEnumerable<IEntityInfo> entities, CrystalJsonSettings settings = null)
		{ // on perd le type
			return SerializeArrayInternal(entities, null, settings).ToString();
		}

		public static string SerializeArray<TEntity>(IEnumerable<TEntity> entities, CrystalJsonSettings settings = null)
			where TEntity : IEntityInfo
		{
			return SerializeArray(entities, null, settings).ToString();
		}

		public static StringBuilder SerializeArray<TEntity>(IEnumerable<TEntity> entities, StringBuilder buffer, CrystalJsonSettings settings = null)
			where TEntity : IEntityInfo
		{
			if (entities == null) return null;
			return SerializeArrayInternal(entities, buffer, settings);
		}

		private static StringBuilder SerializeArrayInternal(IEnumerable entities, StringBuilder buffer, CrystalJsonSettings settings)
		{
			buffer = buffer ?? new StringBuilder(1024);
			settings = settings ?? new CrystalJsonSettings();

			var writer = new CrystalJsonWriter(buffer, settings, JsonEntityTypeResolver.EntityResolver);
			// Both array overloads end here with the element type reduced to a plain IEnumerable.
			CrystalJsonVisitor.VisitEnumerable(entities, null, writer);

			return buffer;
		}

		/// <summary>
		/// Parsing goes through the same resolver as writing, so entities are bound with the
		/// field-based definitions it builds for IEntityInfo types.
		/// </summary>
		public static TEntity Deserialize<TEntity>(string jsonText, CrystalJsonSettings settings = null)
			where TEntity : IEntityInfo, new()
		{
			return CrystalJson.Deserialize<TEntity>(jsonText, settings, JsonEntityTypeResolver.EntityResolver, autoBind: false);
		}

		public static TEntity Deserialize<TEntity>(TextReader source, CrystalJsonSettings settings = null)
			where TEntity : IEntityInfo, new()
		{
			return CrystalJson.LoadFrom<TEntity>(source, settings, JsonEntityTypeResolver.EntityResolver, autoBind: false);
		}

		/// <summary>
		/// The target is List&lt;TEntity&gt;, so the text is read as a list whose elements are
		/// bound with the resolver's entity definitions.
		/// </summary>
		public static List<TEntity> DeserializeArray<TEntity>(string jsonText, CrystalJsonSettings settings = null)
			where TEntity : IEntityInfo, new()
		{
			return CrystalJson.Deserialize<List<TEntity>>(jsonText, settings, JsonEntityTypeResolver.EntityResolver, autoBind: false);
		}

		public static List<TEntity> DeserializeArray<TEntity>(TextReader source, CrystalJsonSettings settings = null)
			where TEntity : IEntityInfo, new()
		{
			return CrystalJson.LoadFrom<List<TEntity>>(source, settings, JsonEntityTypeResolver.EntityResolver, autoBind: false);
		}

	}

}
