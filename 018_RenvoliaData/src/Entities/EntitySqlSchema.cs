/*
 * Describes how an entity class maps onto a SQL table: the attribute carries table name, kind,
 * version, field prefix, a serialized column list and key names, and exposes them through an
 * EntitySqlSchema it creates. Compile turns the serialized '|' list, or an already set field
 * array, into FieldMapping entries, builds the name-to-position map and derives the primary keys
 * from the flagged fields. Lookups by name or alias, the key accessors and the cached
 * comma-separated column lists used in SELECT text all read that compiled state, so Compile must
 * run before them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Data.Entities
{
	/// <summary>
	/// Only one schema attribute per class is allowed; each attribute instance owns its own
	/// EntitySqlSchema, and the setters below write straight into it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class EntitySqlSchemaAttribute : Attribute
	{
		private readonly EntitySqlSchema m_schema;

		public EntitySqlSchemaAttribute(string tableName)
		{
			m_schema = new EntitySqlSchema(tableName);
		}

		/// <summary>
		/// The (string[])null cast picks the array overload; a bare null would match both the
		/// string and string[] constructors.
		/// </summary>
		public EntitySqlSchemaAttribute(string tableName, EntityKind tableKind, int version, string fieldPrefix, string serializedSchema)
			: this(tableName, tableKind, version, fieldPrefix, serializedSchema, (string[])null)
		{ }

		/// <summary>
		/// A single key is wrapped into a one-element array, so PrimaryKey returns it and
		/// SecondaryKey returns null.
		/// </summary>
		public EntitySqlSchemaAttribute(string tableName, EntityKind tableKind, int version, string fieldPrefix, string serializedSchema, string primaryKey)
			: this(tableName, tableKind, version, fieldPrefix, serializedSchema, new string[] { primaryKey })
		{ }

		public EntitySqlSchemaAttribute(string tableName, EntityKind tableKind, int version, string fieldPrefix, string serializedSchema, string[] primaryKeys)
		{
			Contract.NotNull(tableName, nameof(tableName));

			m_schema = new EntitySqlSchema(tableName)
			{
				TableKind = tableKind,
				Version = version,
				FieldPrefix = fieldPrefix,
				SerializedSchema = serializedSchema,
				PrimaryKeys = primaryKeys
			};
		}

		public EntitySqlSchema Schema
		{
			get { return m_schema; }
		}

		public string PrimaryKey
		{
			get { return m_schema.PrimaryKey; }
		}

		public string SecondaryKey
		{
			get { return m_schema.SecondaryKey; }
		}

		public string FieldPrefix
		{
			get { return m_schema.FieldPrefix; }
			set { m_schema.FieldPrefix = value; }
		}

		public string SerializedSchema
		{
			get { return m_schema.SerializedSchema; }
			set { m_schema.SerializedSchema = value; }
		}

		public EntityKind TableKind
		{
			get { return m_schema.TableKind; }
			set { m_schema.TableKind = value; }
		}

		public int Version
		{
			get { return m_schema.Version; }
			set { m_schema.Version = value; }
		}
	}

	public sealed class EntitySqlSchema
	{

		public EntitySqlSchema(string tableName)
		{
			Contract.NotNull(tableName, nameof(tableName));
			this.TableName = tableName;
		}

		/// <summary>
		/// Copies another schema's settings under a new table name, but not its compiled field list
		/// or index map, so Compile must run on the copy before lookups work; the PrimaryKeys array
		/// reference is shared with the parent.
		/// </summary>
		public EntitySqlSchema(EntitySqlSchema parent, string tableName)
		{
			this.TableName = tableName;
			this.TableKind = parent.TableKind;
			this.Version = parent.Version;
			this.FieldPrefix = parent.FieldPrefix;
			this.SerializedSchema = parent.SerializedSchema;
			this.PrimaryKeys = parent.PrimaryKeys;
		}

		public string TableName { get; }

		public string PrimaryKey
		{
			get
			{
				// Returns the first entry of PrimaryKeys, or null when the array is null or empty;
				// SecondaryKey below likewise needs at least two entries.
				if (m_primaryKeys == null || m_primaryKeys.Length == 0) return null;
				return m_primaryKeys[0];
			}
		}

		public string SecondaryKey
		{
			get
			{
				if (m_primaryKeys == null || m_primaryKeys.Length < 2) return null;
				return m_primaryKeys[1];
			}
		}

		public string[] PrimaryKeys
		{
			get { return m_primaryKeys; }
			set { m_primaryKeys = value; }
		}

		public string FieldPrefix { get; set; }

		public string SerializedSchema { get; set; }

		public EntityKind TableKind { get; set; }

		public int Version { get; set; }

		public FieldMapping[] Fields
		{
			get { return m_fields; }
			internal set { m_fields = value; }
		}

		/// <summary>
		/// Lookups are ordinal and case-sensitive and only see names registered by Compile or
		/// AddAlias; an unknown name gives -1 rather than an exception.
		/// </summary>
		public int GetFieldIndex(string fieldName)
		{
			int index;
			if (!m_fieldIndexes.TryGetValue(fieldName, out index)) return -1;
			return index;
		}

		/// <summary>
		/// The alias points at the real field's position, so this[string] resolves it to the same
		/// FieldMapping. It must be called after Compile: Compile clears the index map, and before
		/// it the real field cannot be found.
		/// </summary>
		public void AddAlias(string aliasField, string realField)
		{
			int index = GetFieldIndex(realField);
			if (index == -1) throw new ArgumentException("Field " + realField + " does not exist in entity table " + this.TableName, nameof(realField));

			m_fieldIndexes[aliasField] = index;
		}

		public string GetAsTable(string alias)
		{
			return this.TableName + " AS " + alias;
		}

		public string GetPrefixedName(string fieldName)
		{
			return this.TableName + "." + fieldName;
		}

		public string GetAllFieldsForSelect()
		{
			// Builds the comma-separated column list once and caches it; for fields A, B and C it
			// yields "A, B, C". With no fields it returns an empty string and caches nothing, so a
			// later call builds it again.
			if (m_cacheFieldsForSelect == null && m_fields != null && m_fields.Length != 0)
			{
				var sb = new StringBuilder(m_fields[0].FieldName);
				for (int i = 1; i < m_fields.Length; i++)
				{
					sb.Append(", ").Append(m_fields[i].FieldName);
				}
				m_cacheFieldsForSelect = sb.ToString();
			}
			return m_cacheFieldsForSelect ?? string.Empty;
		}

		public string GetAllFieldsExceptFirst()
		{
			if (m_cacheFieldsExceptFirst == null && m_fields != null && m_fields.Length != 0)
			{
				// For fields A, B and C the result is "B, C"; a single-field schema caches an
				// empty string.
				if (m_fields.Length > 1)
				{
					var sb = new StringBuilder(m_fields[1].FieldName);
					for (int i = 2; i < m_fields.Length; i++)
					{
						sb.Append(", ").Append(m_fields[i].FieldName);
					}
					m_cacheFieldsExceptFirst = sb.ToString();
				}
				else
				{ // nope
					m_cacheFieldsExceptFirst = string.Empty;
				}
			}
			return m_cacheFieldsExceptFirst ?? string.Empty;
		}

		public string[] AllFields
		{
			get
			{
				// An empty field array caches an empty name array; a null one returns the shared
				// empty array without caching.
				if (m_cacheAllFields == null && m_fields != null)
				{
					m_cacheAllFields = m_fields.ToArray(f => f.FieldName);
				}
				return m_cacheAllFields ?? Array.Empty<string>();
			}
		}

		public FieldMapping this[string fieldId]
		{
			get
			{
				Contract.NotNull(fieldId, nameof(fieldId));

				int index = GetFieldIndex(fieldId);
				// An unknown name or alias gives null, not an exception.
				if (index != -1) return m_fields[index];
				return null;
			}
		}

		public string this[int index]
		{
			get
			{
				if (index < 0 || index >= m_fields.Length) throw new ArgumentOutOfRangeException("index", index, "Field index " + index + " out of range in table " + this.TableName);
				return m_fields[index].FieldName;
			}
		}

		internal void Compile()
		{
			// if we have a serialized schema, we need to extract all the fields from it and rebuild the schema
			if (m_fields == null)
			{
				// Parsing only happens when no field list was set through the internal Fields
				// setter; otherwise Compile just rebuilds the index map and key list below.
				if (this.SerializedSchema == null) throw new InvalidOperationException("No serialized schema found. Specify a SerializedSchema in the EntitySchemaAttribute, or add EntityMapping to the fields");

				// The serialized schema is a '|'-separated list of columns; a leading #, ?, % or @
				// marks Int64, Boolean, Double or DateTime (anything else is String) and a
				// trailing ! marks a primary key. "#ID!|@CREATED|NAME" yields ID as an Int64 key
				// at index 0, CREATED as DateTime at 1 and NAME as String at 2.
				var splitSchema = this.SerializedSchema.Split('|');
				m_fields = new FieldMapping[splitSchema.Length];
				for (int i = 0; i < splitSchema.Length; i++)
				{
					string schemaField = splitSchema[i];
					FieldMapping mapping = new FieldMapping();
					FieldType propertyType;
					if (schemaField.StartsWith("#", StringComparison.Ordinal))
					{
						schemaField = schemaField.Substring(1);
						propertyType = FieldType.Int64;
					}
					else if (schemaField.StartsWith("?", StringComparison.Ordinal))
					{
						schemaField = schemaField.Substring(1);
						propertyType = FieldType.Boolean;
					}
					else if (schemaField.StartsWith("%", StringComparison.Ordinal))
					{
						schemaField = schemaField.Substring(1);
						propertyType = FieldType.Double;
					}
					else if (schemaField.StartsWith("@", StringComparison.Ordinal))
					{
						schemaField = schemaField.Substring(1);
						propertyType = FieldType.DateTime;
					}
					else
					{
						propertyType = FieldType.String;
					}

					// The type marker is removed before the ! check, so "#ID!" becomes "ID" with
					// both flags; only one leading marker is recognised.
					if (schemaField.EndsWith("!", StringComparison.Ordinal))
					{
						schemaField = schemaField.Substring(0, schemaField.Length - 1);
						mapping.IsPrimaryKey = true;
					}

					mapping.PropertyType = propertyType;
					mapping.FieldName = schemaField;
					mapping.FieldIndex = i;

					// The property name drops FieldPrefix when the column starts with it: with
					// prefix "usr_", "usr_name" maps to property "name", while "id" stays "id".
					if (this.FieldPrefix != null && schemaField.StartsWith(this.FieldPrefix, StringComparison.Ordinal))
						mapping.PropertyName = schemaField.Substring(this.FieldPrefix.Length);
					else
						mapping.PropertyName = schemaField;

					m_fields[i] = mapping;
				}
			}

			// The index map is rebuilt from scratch, which also drops any alias added earlier; if
			// two fields share a name, the later position wins.
			if (m_fieldIndexes.Count > 0) m_fieldIndexes.Clear();

			var primaryKeys = new List<string>();

			for (int i = 0; i < m_fields.Length; i++)
			{
				m_fieldIndexes[m_fields[i].FieldName] = i;
				if (m_fields[i].IsPrimaryKey)
				{
					// m_primaryKey keeps the first flagged field name and is only assigned while
					// still null.
					if (m_primaryKey == null)
						m_primaryKey = m_fields[i].FieldName;

					primaryKeys.Add(m_fields[i].FieldName);
				}
			}
			// Keys are recomputed from the IsPrimaryKey flags in field order, replacing whatever
			// PrimaryKeys held from the attribute; with no flagged field, PrimaryKeys becomes
			// null.
			m_primaryKeys = primaryKeys.Count == 0 ? null : primaryKeys.ToArray();
		}

		[DebuggerDisplay("{FieldName} => {PropertyName}")]
		public class FieldMapping
		{
			public static readonly FieldMapping Empty = new FieldMapping();

			public string FieldName;
			public int FieldIndex;
			public string PropertyName;
			public FieldType PropertyType;
			public bool IsPrimaryKey;

			/// <summary>
			/// Rebuilds the token format that Compile parses, so joining mappings with '|'
			/// reproduces the serialized schema; an Int64 key named ID prints as "#ID!".
			/// </summary>
			public override string ToString()
			{
				string s;
				switch (this.PropertyType)
				{
					case FieldType.Boolean: s = "?" + this.FieldName; break;
					case FieldType.Int64: s = "#" + this.FieldName; break;
					case FieldType.Double: s = "%" + this.FieldName; break;
					case FieldType.DateTime: s = "@" + this.FieldName; break;
					default: s = this.FieldName; break;
				}
				if (this.IsPrimaryKey) s += "!";
				return s;
			}
		}

		public enum FieldType
		{
			/// <summary>.NET string</summary>
			String = 0,
			/// <summary>.NET bool</summary>
			Boolean = 1,
			/// <summary>.NET long</summary>
			Int64 = 2,
			/// <summary>.NET double</summary>
			Double = 3,
			/// <summary>.NET DateTime</summary>
			DateTime = 4,
		}

		/// <summary>
		/// Maps field names and aliases to positions in m_fields with ordinal comparison; filled by
		/// Compile and AddAlias.
		/// </summary>
		private readonly Dictionary<string, int> m_fieldIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
		private string m_primaryKey;
		private string[] m_primaryKeys;
		private FieldMapping[] m_fields;
		/// <summary>
		/// Column lists built lazily from m_fields on first use by the methods above.
		/// </summary>
		private string m_cacheFieldsForSelect;
		private string m_cacheFieldsExceptFirst;
		private string[] m_cacheAllFields;
	}

}
