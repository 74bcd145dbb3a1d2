#pragma warning disable 1591

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Xml.Serialization;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Table pnp_queue_model</summary>
	[EntitySqlSchema("pnp_queue_model", Version = 10, FieldPrefix = "mdl", SerializedSchema = "#mdlID|#mdlDRIVERID|mdlVENDORID|mdlLABEL|?mdlISDEFAULT|?mdlCANDUPLEX|?mdlCANCOLOR")]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class WmpsQueueModel60Table : EntityStore<WmpsQueueModel60Entity>
	{

		#region Names

		/// <summary>Column name for the Property ModelId</summary>
		public const string ColumnNameForPropertyModelId = "mdlID";
		/// <summary>Column name for the Property DriverId</summary>
		public const string ColumnNameForPropertyDriverId = "mdlDRIVERID";
		/// <summary>Column name for the Property VendorId</summary>
		public const string ColumnNameForPropertyVendorId = "mdlVENDORID";
		/// <summary>Column name for the Property Label</summary>
		public const string ColumnNameForPropertyLabel = "mdlLABEL";
		/// <summary>Column name for the Property IsDefault</summary>
		public const string ColumnNameForPropertyIsDefault = "mdlISDEFAULT";
		/// <summary>Column name for the Property CanDuplex</summary>
		public const string ColumnNameForPropertyCanDuplex = "mdlCANDUPLEX";
		/// <summary>Column name for the Property CanColor</summary>
		public const string ColumnNameForPropertyCanColor = "mdlCANCOLOR";

		/// <summary>List of columns exposed by this table</summary>
		public static readonly string[] Columns = new string[] { "mdlID", "mdlDRIVERID", "mdlVENDORID", "mdlLABEL", "mdlISDEFAULT", "mdlCANDUPLEX", "mdlCANCOLOR" };
		#endregion

		#region Constructors...

		public WmpsQueueModel60Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal WmpsQueueModel60Table(WmpsQueueModel60Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#endregion

		#region Public Methods...

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, WmpsQueueModel60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);

			query.FieldsCountHint = 7;
			query.AddValue(entity.ModelId);
			query.AddValue(entity.DriverId);
			query.AddValue(entity.VendorId);
			query.AddValue(entity.Label, 64);
			query.AddValue(entity.IsDefault);
			query.AddValue(entity.CanDuplex);
			query.AddValue(entity.CanColor);

			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, WmpsQueueModel60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyModelId, entity.ModelId);

			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, WmpsQueueModel60Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Create a requests for updating all the fields that have been changed in this entity</summary>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, WmpsQueueModel60Entity entity, WmpsQueueModel60Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, WmpsQueueModel60Entity entity, WmpsQueueModel60Entity? before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);

			Contract.Debug.Requires(query != null);

			bool all = before == null;

			query.ValuesCountHint = 7;
			if (all || entity.ModelId != before!.ModelId)
			{
				query.AddSetValue(ColumnNameForPropertyModelId, entity.ModelId);
			}
			if (all || entity.DriverId != before!.DriverId)
			{
				query.AddSetValue(ColumnNameForPropertyDriverId, entity.DriverId);
			}
			if (all || entity.VendorId != before!.VendorId)
			{
				query.AddSetValue(ColumnNameForPropertyVendorId, entity.VendorId);
			}
			if (all || entity.Label != before!.Label)
			{
				query.AddSetValue(ColumnNameForPropertyLabel, entity.Label, 64);
			}
			if (all || entity.IsDefault != before!.IsDefault)
			{
				query.AddSetValue(ColumnNameForPropertyIsDefault, entity.IsDefault);
			}
			if (all || entity.CanDuplex != before!.CanDuplex)
			{
				query.AddSetValue(ColumnNameForPropertyCanDuplex, entity.CanDuplex);
			}
			if (all || entity.CanColor != before!.CanColor)
			{
				query.AddSetValue(ColumnNameForPropertyCanColor, entity.CanColor);
			}
			if (!query.HasValues) return null!;
			query.AddWhereEQ(ColumnNameForPropertyModelId, entity.ModelId);
			return query;
		}

		#endregion

		#region Reader<=>Entity...

		public override WmpsQueueModel60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Creates an instance of a new WmpsQueueModel60Entity object from a data source</summary>
		/// <exception cref="System.ArgumentException">if the reader does not contain the correct number of fields</exception>
		public static WmpsQueueModel60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			// check if the reader is not broken
			if (reader.FieldCount != 7) throw new ArgumentException($"Expecting 7 fields (got {reader.FieldCount.ToString()}). Check that you are reading from a WmpsQueueModel table, and that the Database version is correct", nameof(reader));

			var item = new WmpsQueueModel60Entity();

			item.ModelId = SqlHelper.GetFieldInt(reader, 0, 0);
			item.DriverId = SqlHelper.GetFieldInt(reader, 1, 0);
			item.VendorId = SqlHelper.GetFieldString(reader, 2, null);
			item.Label = SqlHelper.GetFieldString(reader, 3, null);
			item.IsDefault = SqlHelper.GetFieldBool(reader, 4, false);
			item.CanDuplex = SqlHelper.GetFieldBool(reader, 5, false);
			item.CanColor = SqlHelper.GetFieldBool(reader, 6, false);

			return item;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch (columnName)
			{
				case ColumnNameForPropertyModelId: return 0;
				case ColumnNameForPropertyDriverId: return 1;
				case ColumnNameForPropertyVendorId: return 2;
				case ColumnNameForPropertyLabel: return 3;
				case ColumnNameForPropertyIsDefault: return 4;
				case ColumnNameForPropertyCanDuplex: return 5;
				case ColumnNameForPropertyCanColor: return 6;
			}
			throw new ArgumentException($"The column '{columnName}' does not exist in entity WmpsQueueModel", nameof(columnName));
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, @"Column index out of range");
			return Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return Columns[WmpsQueueModel60Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[WmpsQueueModel60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion
	}

	/// <summary>Entity WmpsQueueModel</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsQueueModel60Type : EntityType<WmpsQueueModel60Entity>
	{
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<int>(0, "ModelId", EntityAttributeProperties.NotNull, 4),
			new EntityAttribute<int>(1, "DriverId", EntityAttributeProperties.NotNull, 4),
			new EntityAttribute<string>(2, "VendorId", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(3, "Label", EntityAttributeProperties.PrimaryKey, 64),
			new EntityAttribute<bool>(4, "IsDefault", EntityAttributeProperties.NotNull, 1),
			new EntityAttribute<bool>(5, "CanDuplex", EntityAttributeProperties.NotNull, 1),
			new EntityAttribute<bool>(6, "CanColor", EntityAttributeProperties.NotNull, 1),
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		public static readonly WmpsQueueModel60Type Instance = new();

		private WmpsQueueModel60Type() : base("WmpsQueueModels", "WmpsQueueModel", AttributesDefinition, RelationshipsDefinition)
		{ }

		/// <summary>List of the attributes for WmpsQueueModel</summary>
		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}

		/// <summary>List of the relationships for WmpsQueueModel</summary>
		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new();

			public IEntityAttributeDefinition ModelId
			{
				get { return AttributesDefinition[0]; }
			}
			public IEntityAttributeDefinition DriverId
			{
				get { return AttributesDefinition[1]; }
			}
			public IEntityAttributeDefinition VendorId
			{
				get { return AttributesDefinition[2]; }
			}
			public IEntityAttributeDefinition Label
			{
				get { return AttributesDefinition[3]; }
			}
			public IEntityAttributeDefinition IsDefault
			{
				get { return AttributesDefinition[4]; }
			}
			public IEntityAttributeDefinition CanDuplex
			{
				get { return AttributesDefinition[5]; }
			}
			public IEntityAttributeDefinition CanColor
			{
				get { return AttributesDefinition[6]; }
			}
		}

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new();

		}
	}

	/// <summary>Entity WmpsQueueModel</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class WmpsQueueModel60Entity
		: TrackableEntityInfo
		, IEquatable<WmpsQueueModel60Entity>
		, IBinarySerializable
	{
		// NotNull
		public int ModelId;
		// NotNull
		public int DriverId;
		public string VendorId;
		// PrimaryKey
		public string Label;
		// NotNull
		public bool IsDefault;
		// NotNull
		public bool CanDuplex;
		// NotNull
		public bool CanColor;

		/// <summary>Create a new empty WmpsQueueModel</summary>
		public WmpsQueueModel60Entity()
		{ }

		/// <summary>Create a new WmpsQueueModel by copying the values from an existing instance</summary>
		public WmpsQueueModel60Entity(WmpsQueueModel60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			this.ModelId = source.ModelId;
			this.DriverId = source.DriverId;
			this.VendorId = source.VendorId;
			this.Label = source.Label;
			this.IsDefault = source.IsDefault;
			this.CanDuplex = source.CanDuplex;
			this.CanColor = source.CanColor;
		}

		public override IEntityType GetEntityType()
		{
			return WmpsQueueModel60Type.Instance;
		}

		[XmlIgnore]
		public WmpsQueueModel60Type EntityType
		{
			get { return WmpsQueueModel60Type.Instance; }
		}

		public override string GetEntityName()
		{
			return "WmpsQueueModel";
		}

		public override int GetFieldsCount()
		{
			return 7;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 7) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(index), index, @"There is only 7 fields in entity WmpsQueueModel");
			return WmpsQueueModel60Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 7) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(index), index, @"There is only 7 fields in entity WmpsQueueModel");
			return WmpsQueueModel60Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return base.GetField(WmpsQueueModel60Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 7) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(index), index, @"There is only 7 fields in entity WmpsQueueModel");
			switch (index)
			{
				case 0: // ModelId
				{
					return this.ModelId;
				}
				case 1: // DriverId
				{
					return this.DriverId;
				}
				case 2: // VendorId
				{
					return this.VendorId;
				}
				case 3: // Label
				{
					return this.Label;
				}
				case 4: // IsDefault
				{
					return this.IsDefault;
				}
				case 5: // CanDuplex
				{
					return this.CanDuplex;
				}
				case 6: // CanColor
				{
					return this.CanColor;
				}
			}
			throw new InvalidOperationException(@"Internal error for WmpsQueueModel60Entity.GetField(" + index + @")");
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 7) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(index), index, @"There is only 7 fields in entity WmpsQueueModel");
			switch (index)
			{
				case 0: // ModelId
				{
					return XmlEntitySerializer.ToString(this.ModelId);
				}
				case 1: // DriverId
				{
					return XmlEntitySerializer.ToString(this.DriverId);
				}
				case 2: // VendorId
				{
					return this.VendorId;
				}
				case 3: // Label
				{
					return this.Label;
				}
				case 4: // IsDefault
				{
					return XmlEntitySerializer.ToString(this.IsDefault);
				}
				case 5: // CanDuplex
				{
					return XmlEntitySerializer.ToString(this.CanDuplex);
				}
				case 6: // CanColor
				{
					return XmlEntitySerializer.ToString(this.CanColor);
				}
			}
			throw new InvalidOperationException(@"Internal error for WmpsQueueModel60Entity.GetField(" + index + @")");
		}

		public override void SetField(string field, object value)
		{
			base.SetField(WmpsQueueModel60Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 7) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(index), index, @"There is only 7 fields in entity WmpsQueueModel");
			switch (index)
			{
				case 0: // ModelId
				{
					this.ModelId = value == null ? default : (int) value;
					break;
				}
				case 1: // DriverId
				{
					this.DriverId = value == null ? default : (int) value;
					break;
				}
				case 2: // VendorId
				{
					this.VendorId = (string) value;
					break;
				}
				case 3: // Label
				{
					this.Label = (string) value;
					break;
				}
				case 4: // IsDefault
				{
					this.IsDefault = value != null && (bool) value;
					break;
				}
				case 5: // CanDuplex
				{
					this.CanDuplex = value != null && (bool) value;
					break;
				}
				case 6: // CanColor
				{
					this.CanColor = value != null && (bool) value;
					break;
				}
			default:
				throw new InvalidOperationException(@"Internal error for WmpsQueueModel60Entity.GetField(" + index + @")");
			}
		}

		public override void SetFieldFromString(int index, string? value)
		{
			if (index < 0 || index >= 7) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(index), index, @"There is only 7 fields in entity WmpsQueueModel");
			if (value == null)
			{
				base.SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0: // ModelId
				{
					this.ModelId = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 1: // DriverId
				{
					this.DriverId = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 2: // VendorId
				{
					this.VendorId = value;
					break;
				}
				case 3: // Label
				{
					this.Label = value;
					break;
				}
				case 4: // IsDefault
				{
					this.IsDefault = XmlEntitySerializer.ToBool(value);
					break;
				}
				case 5: // CanDuplex
				{
					this.CanDuplex = XmlEntitySerializer.ToBool(value);
					break;
				}
				case 6: // CanColor
				{
					this.CanColor = XmlEntitySerializer.ToBool(value);
					break;
				}
			default:
				throw new InvalidOperationException(@"Internal error for WmpsQueueModel60Entity.SetFieldFromString(" + index + @")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new WmpsQueueModel60Entity(this);
		}

		public WmpsQueueModel60Entity Duplicate()
		{
			return new WmpsQueueModel60Entity(this);
		}

		public override bool IsSame(IEntityInfo? info)
		{
			return Equals(info);
		}

		public override int GetHashCode()
		{
			int hash = 0;
			hash = hash ^ this.ModelId.GetHashCode();
			hash = hash ^ this.DriverId.GetHashCode();
			hash = hash ^ (this.VendorId == null ? 0 : this.VendorId.GetHashCode());
			hash = hash ^ (this.Label == null ? 0 : this.Label.GetHashCode());
			hash = hash ^ this.IsDefault.GetHashCode();
			hash = hash ^ this.CanDuplex.GetHashCode();
			hash = hash ^ this.CanColor.GetHashCode();
			return hash;
		}

		#region Overrides for EntityInfo<WmpsQueueModel>

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.VendorId == null) { fieldIndex = 2; return false; }
			fieldIndex = -1;
			return true;
		}

		#endregion

		#region Equals(..)

		public bool Equals(WmpsQueueModel60Entity? other)
		{
			return ReferenceEquals(other, this) || other != null
				&& this.ModelId == other.ModelId
				&& this.DriverId == other.DriverId
				&& this.VendorId == other.VendorId
				&& this.Label == other.Label
				&& this.IsDefault == other.IsDefault
				&& this.CanDuplex == other.CanDuplex
				&& this.CanColor == other.CanColor;
		}

		public override bool Equals(IEntityInfo? info)
		{
			if (ReferenceEquals(info, this)) return true;
			var typed = info as WmpsQueueModel60Entity;
			return typed != null && Equals(typed);
		}

		public override bool Equals(object? obj)
		{
			if (obj == this) return true;
			return obj is WmpsQueueModel60Entity typed && Equals(typed);
		}

		public static bool operator ==(WmpsQueueModel60Entity? a, WmpsQueueModel60Entity? b)
		{
			return a is not null ? a.Equals(b) : b is null;
		}

		public static bool operator !=(WmpsQueueModel60Entity? a, WmpsQueueModel60Entity? b)
		{
			return a is not null ? !a.Equals(b) : b is not null;
		}

		#endregion

		#region Serialization

		/// <summary>Serialize an instance to a binary writer, using the compact or full serialization format</summary>
		/// <remarks>If you are using the compact format, it is up to you to comply with the protocol! If in doubt, use the full format</remarks>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			switch (mode)
			{
				case BinarySerializationMode.Compact: SerializeToCompactBinary(writer); break;
				default: SerializeToFullBinary(writer); break;
			}
		}

		/// <summary>Deserialize an instance from a binary reader</summary>
		/// <remarks>Can deserialize from either the compact or the full serialization format, depending on what was given by the reader</remarks>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity(GetEntityName(), GetFieldsCount());
			switch (mode)
			{
				case BinarySerializationMode.Compact: DeserializeFromCompactBinary(reader); break;
				default: DeserializeFromFullBinary(reader); break;
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(GetFieldsCount());
			writer.Write(this.ModelId);
			writer.Write(this.DriverId);
			writer.Write(this.VendorId);
			writer.Write(this.Label);
			writer.Write(this.IsDefault);
			writer.Write(this.CanDuplex);
			writer.Write(this.CanColor);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.ModelId = reader.ReadFieldInt();
			this.DriverId = reader.ReadFieldInt();
			this.VendorId = reader.ReadFieldString();
			this.Label = reader.ReadFieldString()!;
			this.IsDefault = reader.ReadFieldBoolean();
			this.CanDuplex = reader.ReadFieldBoolean();
			this.CanColor = reader.ReadFieldBoolean();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(GetEntityName(), GetFieldsCount());
			writer.WriteField(WmpsQueueModel60Type.AttributesDefinition[0].Name, this.ModelId);
			writer.WriteField(WmpsQueueModel60Type.AttributesDefinition[1].Name, this.DriverId);
			writer.WriteField(WmpsQueueModel60Type.AttributesDefinition[2].Name, this.VendorId);
			writer.WriteField(WmpsQueueModel60Type.AttributesDefinition[3].Name, this.Label);
			writer.WriteField(WmpsQueueModel60Type.AttributesDefinition[4].Name, this.IsDefault);
			writer.WriteField(WmpsQueueModel60Type.AttributesDefinition[5].Name, this.CanDuplex);
			writer.WriteField(WmpsQueueModel60Type.AttributesDefinition[6].Name, this.CanColor);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < GetFieldsCount(); ++i)
			{
				var fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				var attributeDefinition = WmpsQueueModel60Type.Instance[fieldName] ?? throw new InvalidOperationException(@"Unknown field '" + fieldName + @"'");
				switch (attributeDefinition.Index)
				{
					case 0: // WmpsQueueModel.ModelId
					{
						this.ModelId = reader.ReadFieldInt();
						break;
					}
					case 1: // WmpsQueueModel.DriverId
					{
						this.DriverId = reader.ReadFieldInt();
						break;
					}
					case 2: // WmpsQueueModel.VendorId
					{
						this.VendorId = reader.ReadFieldString();
						break;
					}
					case 3: // WmpsQueueModel.Label
					{
						this.Label = reader.ReadFieldString()!;
						break;
					}
					case 4: // WmpsQueueModel.IsDefault
					{
						this.IsDefault = reader.ReadFieldBoolean();
						break;
					}
					case 5: // WmpsQueueModel.CanDuplex
					{
						this.CanDuplex = reader.ReadFieldBoolean();
						break;
					}
					case 6: // WmpsQueueModel.CanColor
					{
						this.CanColor = reader.ReadFieldBoolean();
						break;
					}
				default:
					throw new InvalidOperationException(@"Unknown field '" + attributeDefinition.Name + @"'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		public override string ToString()
		{
			return "WmpsQueueModel:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return this.ModelId.ToString(CultureInfo.InvariantCulture)
				+ ":" + this.DriverId.ToString(CultureInfo.InvariantCulture)
				+ ":" + this.VendorId
				+ ":" + this.Label
				+ ":" + this.IsDefault
				+ ":" + this.CanDuplex
				+ ":" + this.CanColor;
		}
	}

}

#pragma warning restore 1591
