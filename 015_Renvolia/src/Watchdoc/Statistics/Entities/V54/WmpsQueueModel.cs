namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Xml.Serialization;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Text;

	/// <summary>Store for entity WmpsQueueModels</summary>
	/// <remarks>
	/// Cette table référence les modèles d'imprimantes correspondants aux drivers Watchdoc utilisés. Un même modèle peut être multi-marque s'il s'agit d'un driver multi-marques
	/// </remarks>
	///	<example>
	/// Example:<code>
	///		<![CDATA[
	///		
	///			using (var tr = connection.BeginTransaction())
	///			{
	///				var item = await tr.GetItemById("mdlID", ...);
	///				await tr.CommitAsync();
	///			}
	///		]]></code></example>
	[EntitySqlSchema("pnp_queue_model", Version=10, FieldPrefix="mdl", SerializedSchema="#mdlID|#mdlDRIVERID|mdlVENDORID|mdlLABEL|?mdlISDEFAULT|?mdlCANDUPLEX|?mdlCANCOLOR")]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class WmpsQueueModel54Table : EntityStore<WmpsQueueModel54Entity>
	{

		#region Constants...

		public const string ColumnNameForPropertyModelId = "mdlID";
		public const string ColumnNameForPropertyDriverId = "mdlDRIVERID";
		public const string ColumnNameForPropertyVendorId = "mdlVENDORID";
		public const string ColumnNameForPropertyLabel = "mdlLABEL";
		public const string ColumnNameForPropertyIsDefault = "mdlISDEFAULT";
		public const string ColumnNameForPropertyCanDuplex = "mdlCANDUPLEX";
		public const string ColumnNameForPropertyCanColor = "mdlCANCOLOR";

		public static readonly string[] Columns = new string[]
		{
			ColumnNameForPropertyModelId,
			ColumnNameForPropertyDriverId,
			ColumnNameForPropertyVendorId,
			ColumnNameForPropertyLabel,
			ColumnNameForPropertyIsDefault,
			ColumnNameForPropertyCanDuplex,
			ColumnNameForPropertyCanColor,
		};

		#endregion

		#region Constructors...

		public WmpsQueueModel54Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal WmpsQueueModel54Table(WmpsQueueModel54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#endregion

		#region Query Builder...

		[NotNull]
		public override SqlInsertQuery GetInsertQuery([NotNull] SqlProxy proxy, [NotNull] WmpsQueueModel54Entity entity)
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

		[NotNull]
		public override SqlDeleteQuery GetDeleteQuery([NotNull] SqlProxy proxy, [NotNull] WmpsQueueModel54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyModelId, entity.ModelId);
			return query;
		}

		[CanBeNull]
		public override SqlUpdateQuery GetUpdateAllFieldsQuery([NotNull] SqlProxy proxy, [NotNull] WmpsQueueModel54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		[CanBeNull]
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery([NotNull] SqlProxy proxy, [NotNull] WmpsQueueModel54Entity entity, [NotNull] WmpsQueueModel54Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		[CanBeNull]
		private SqlUpdateQuery CreateUpdateQuery([NotNull] SqlProxy proxy, [NotNull] WmpsQueueModel54Entity entity, [CanBeNull] WmpsQueueModel54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			query.ValuesCountHint = 7;
			bool includeUnchanged = before == null;

			if (includeUnchanged || entity.ModelId != before.ModelId) query.AddSetValue(ColumnNameForPropertyModelId, entity.ModelId);
			if (includeUnchanged || entity.DriverId != before.DriverId) query.AddSetValue(ColumnNameForPropertyDriverId, entity.DriverId);
			if (includeUnchanged || entity.VendorId != before.VendorId) query.AddSetValue(ColumnNameForPropertyVendorId, entity.VendorId);
			if (includeUnchanged || entity.Label != before.Label) query.AddSetValue(ColumnNameForPropertyLabel, entity.Label, 64);
			if (includeUnchanged || entity.IsDefault != before.IsDefault) query.AddSetValue(ColumnNameForPropertyIsDefault, entity.IsDefault);
			if (includeUnchanged || entity.CanDuplex != before.CanDuplex) query.AddSetValue(ColumnNameForPropertyCanDuplex, entity.CanDuplex);
			if (includeUnchanged || entity.CanColor != before.CanColor) query.AddSetValue(ColumnNameForPropertyCanColor, entity.CanColor);

			if (!query.HasValues) return null;
			query.AddWhereEQ(ColumnNameForPropertyModelId, entity.ModelId);
			return query;
		}

		#endregion

		#region From Reader...

		public override WmpsQueueModel54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Allow to create and load a new WmpsQueueModelInfo object from a reader</summary>
		/// <param name="reader">Reader containing the WmpsQueueModel item (must contain all its fields)</param>
		/// <returns>New WmpsQueueModelInfo object with the specified reader's values</returns>
		[NotNull]
		public static WmpsQueueModel54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 7) throw new ArgumentException("Expecting 7 fields (got " + reader.FieldCount + "). Check that you are reading from a WmpsQueueModel table, and that the Database version is correct", nameof(reader));

			WmpsQueueModel54Entity item = new WmpsQueueModel54Entity();
			item.ModelId = SqlHelper.GetFieldInt(reader, 0, 0);
			item.DriverId = SqlHelper.GetFieldInt(reader, 1, 0);
			item.VendorId = SqlHelper.GetFieldString(reader, 2);
			item.Label = SqlHelper.GetFieldString(reader, 3);
			item.IsDefault = SqlHelper.GetFieldBool(reader, 4, false);
			item.CanDuplex = SqlHelper.GetFieldBool(reader, 5, false);
			item.CanColor = SqlHelper.GetFieldBool(reader, 6, false);
			return item;
		}

		#endregion

		#region Schema Information...

		[Pure]
		public static int GetColumnIndex([NotNull] string columnName)
		{
			Contract.NotNull(columnName);
			switch(columnName)
			{
				case ColumnNameForPropertyModelId: return 0;
				case ColumnNameForPropertyDriverId: return 1;
				case ColumnNameForPropertyVendorId: return 2;
				case ColumnNameForPropertyLabel: return 3;
				case ColumnNameForPropertyIsDefault: return 4;
				case ColumnNameForPropertyCanDuplex: return 5;
				case ColumnNameForPropertyCanColor: return 6;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity WmpsQueueModel", nameof(columnName));
			}
		}

		[Pure]
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		[Pure]
		public static string MapToColumn(string attributeName)
		{
			// retourne le nom de la colonne dans la base de donnée, pour un nom d'attribut donné

			return Columns[WmpsQueueModel54Type.Instance.GetAttributeIndex(attributeName)];
		}

		[Pure]
		public static string[] MapToColumns(params string[] attributeNames)
		{
			// retourne les noms des colonnes dans la base de donnée, pour une liste d'attributs donnés

			string[] columns = new string[attributeNames.Length];
			for(int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[WmpsQueueModel54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion
	}

	#region WmpsQueueModel54Type...

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsQueueModel54Type : EntityType<WmpsQueueModel54Entity>
	{
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<int>(0, "ModelId", EntityAttributeProperties.Identity, 4),
			new EntityAttribute<int>(1, "DriverId", EntityAttributeProperties.Identity, 4),
			new EntityAttribute<string>(2, "VendorId") ,
			new EntityAttribute<string>(3, "Label", EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<bool>(4, "IsDefault", EntityAttributeProperties.Identity, 1),
			new EntityAttribute<bool>(5, "CanDuplex", EntityAttributeProperties.Identity, 1),
			new EntityAttribute<bool>(6, "CanColor", EntityAttributeProperties.Identity, 1),
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		public static readonly WmpsQueueModel54Type Instance = new WmpsQueueModel54Type();

		private WmpsQueueModel54Type()
			: base("WmpsQueueModels", "WmpsQueueModel", AttributesDefinition, RelationshipsDefinition)
		{ }

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
		public sealed class AttributeNames
		{

			/// <summary>Identification unique du modèle pour cet annuaire</summary>
			/// <remarks>
			/// Elle est produite lors de la création du modèle, au moment de la conversion de l'INF ou de l'installation du pilote par l'utilisateur
			/// </remarks>
			public IEntityAttributeDefinition ModelId { get { return WmpsQueueModel54Type.AttributesDefinition[0]; } }

			/// <summary>Identification du pilote correspondant à ce modèle</summary>
			/// <remarks>
			/// Le DriverId est nécessaire pour pouvoir identifier le pilote dans la base sans avoir à connaître l'endroit où il est durant l'utilisation de Watchdoc
			/// </remarks>
			public IEntityAttributeDefinition DriverId { get { return WmpsQueueModel54Type.AttributesDefinition[1]; } }

			/// <summary>Identification du constructeur sur lequel repose le pilote, cette technologie ne concerne que les drivers Watchpages, sinon à rien</summary>
			public IEntityAttributeDefinition VendorId { get { return WmpsQueueModel54Type.AttributesDefinition[2]; } }

			/// <summary>Modèle de l'imprimante, c'est généralement le nom commercial de la gamme, même pour les pilotes multimarques</summary>	
			public IEntityAttributeDefinition Label { get { return WmpsQueueModel54Type.AttributesDefinition[3]; } }

			public IEntityAttributeDefinition IsDefault { get { return WmpsQueueModel54Type.AttributesDefinition[4]; } }

			public IEntityAttributeDefinition CanDuplex { get { return WmpsQueueModel54Type.AttributesDefinition[5]; } }

			public IEntityAttributeDefinition CanColor { get { return WmpsQueueModel54Type.AttributesDefinition[6]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }
		public sealed class RelationshipNames
		{

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

	}
	#endregion


	#region EntityInfo Implementation...

	#region WmpsQueueModel54Entity...

	/// <summary>
	/// Cette table référence les modèles d'imprimantes correspondants aux drivers Watchdoc utilisés. Un même modèle peut être multi-marque s'il s'agit d'un driver multi-marques
	/// </summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class WmpsQueueModel54Entity : TrackableEntityInfo, IEquatable<WmpsQueueModel54Entity>, IBinarySerializable
	{
		#region Simple Properties...

		/// <summary>Identification unique du modèle pour cet annuaire</summary>
		/// <remarks>
		/// Elle est produite lors de la création du modèle, au moment de la conversion de l'INF ou de l'installation du pilote par l'utilisateur
		/// </remarks>
		public int ModelId;

		/// <summary>Identification du pilote correspondant à ce modèle</summary>
		/// <remarks>
		/// Le DriverId est nécessaire pour pouvoir identifier le pilote dans la base sans avoir à connaître l'endroit où il est durant l'utilisation de Watchdoc
		/// </remarks>
		public int DriverId;

		/// <summary>Identification du constructeur sur lequel repose le pilote, cette technologie ne concerne que les drivers Watchpages, sinon à rien</summary>
		public string VendorId;

		/// <summary>Modèle de l'imprimante, c'est généralement le nom commercial de la gamme, même pour les pilotes multimarques</summary>	
		public string? Label;

		public bool IsDefault;

		public bool CanDuplex;

		public bool CanColor;

		#endregion

		#region Constructors...

		public WmpsQueueModel54Entity()
		{ }

		public WmpsQueueModel54Entity(WmpsQueueModel54Entity source)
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

		#endregion

		#region IEntityInfo Members...

		public override IEntityType GetEntityType()
		{
			return WmpsQueueModel54Type.Instance;
		}

		[XmlIgnore]
		public WmpsQueueModel54Type EntityType
		{
			get { return WmpsQueueModel54Type.Instance; }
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
			if (index < 0 || index >= 7) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 7 fields in entity WmpsQueueModel");
			return WmpsQueueModel54Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 7) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 7 fields in entity WmpsQueueModel");
			return WmpsQueueModel54Type.AttributesDefinition[index].Type;
		}

		public override object? GetField(string field)
		{
			return GetField(WmpsQueueModel54Type.Instance.GetAttributeIndex(field));
		}

		public override object? GetField(int index)
		{
			switch (index)
			{
				case 0: return this.ModelId;
				case 1: return this.DriverId;
				case 2: return this.VendorId;
				case 3: return this.Label;
				case 4: return this.IsDefault;
				case 5: return this.CanDuplex;
				case 6: return this.CanColor;
				default:
					if (index < 0 || index >= 7) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 7 fields in entity WmpsQueueModel");
					throw new InvalidOperationException("Internal error for WmpsQueueModel54Entity.GetField(" + index + ")");
			}
		}

		[Pure]
		public override string? GetFieldAsString(int index)
		{
			switch(index)
			{
				case 0: { return XmlEntitySerializer.ToString(this.ModelId);}
				case 1: { return XmlEntitySerializer.ToString(this.DriverId);}
				case 2: { return this.VendorId;}
				case 3: { return this.Label;}
				case 4: { return XmlEntitySerializer.ToString(this.IsDefault);}
				case 5: { return XmlEntitySerializer.ToString(this.CanDuplex);}
				case 6: { return XmlEntitySerializer.ToString(this.CanColor);}
				default:
					if (index < 0 || index >= 7) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 7 fields in entity WmpsQueueModel");
					throw new InvalidOperationException("Internal error for WmpsQueueModel54Entity.GetField(" + index + ")");
			}
		}

		public override void SetField(string field, object? value)
		{
			SetField(WmpsQueueModel54Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object? value)
		{
			switch (index)
			{
				case 0: this.ModelId = value == null ? 0 : (int)value; break;
				case 1: this.DriverId = value == null ? 0 : (int)value; break;
				case 2: this.VendorId = (string?)value; break;
				case 3: this.Label = (string?)value; break;
				case 4: this.IsDefault = value != null && (bool)value; break;
				case 5: this.CanDuplex = value != null && (bool)value; break;
				case 6: this.CanColor = value != null && (bool)value; break;
				default:
					if (index < 0 || index >= 7) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 7 fields in entity WmpsQueueModel");
					throw new InvalidOperationException("Internal error for WmpsQueueModel54Entity.GetField(" + index + ")");
			}
		}

		public override void SetFieldFromString(int index, string? value)
		{
			if (value == null) { SetField(index, null); return; }
			switch(index)
			{
				case 0: { this.ModelId = XmlEntitySerializer.ToInt(value); break; }
				case 1: { this.DriverId = XmlEntitySerializer.ToInt(value); break; }
				case 2: { this.VendorId = value; break; }
				case 3: { this.Label = value; break; }
				case 4: { this.IsDefault = XmlEntitySerializer.ToBool(value); break; }
				case 5: { this.CanDuplex = XmlEntitySerializer.ToBool(value); break; }
				case 6: { this.CanColor = XmlEntitySerializer.ToBool(value); break; }
				default:
					if (index < 0 || index >= 7) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 7 fields in entity WmpsQueueModel");
					throw new InvalidOperationException("Internal error for WmpsQueueModel54Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>Return a copy of this instance</summary>
		public override IEntityInfo Copy()
		{
			return new WmpsQueueModel54Entity(this);
		}

		/// <summary>Return a copy of this instance, cast into the correct type</summary>
		public WmpsQueueModel54Entity Duplicate()
		{
			return new WmpsQueueModel54Entity(this);
		}

		#endregion

		#region IComparable Members...

		public override bool IsSame(IEntityInfo info)
		{
			return Equals(info);
		}

		/// <summary>Returns a hash code for this instance.</summary>
		/// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
		[Pure]
		public override int GetHashCode()
		{
			int hashcode = 0;
			hashcode ^= this.ModelId.GetHashCode();
			hashcode ^= this.DriverId.GetHashCode();
			hashcode ^= this.VendorId == null ? 0 : this.VendorId.GetHashCode();
			hashcode ^= this.Label == null ? 0 : this.Label.GetHashCode();
			hashcode ^= this.IsDefault.GetHashCode();
			hashcode ^= this.CanDuplex.GetHashCode();
			hashcode ^= this.CanColor.GetHashCode();
			return hashcode;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.VendorId == null) { fieldIndex = 2; return false; }
			fieldIndex = -1;
			return true;
		}

		/// <summary>Compares this instance to a specified entity and indicates whether they have the same value.</summary>
		public bool Equals(WmpsQueueModel54Entity? other)
		{
			return !ReferenceEquals(other, null)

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
			return info is WmpsQueueModel54Entity other && Equals(other);
		}

		public override bool Equals(object? obj)
		{
			if (ReferenceEquals(obj, this)) return true;
			return obj is WmpsQueueModel54Entity other && Equals(other);
		}

		public static bool operator ==(WmpsQueueModel54Entity? a, WmpsQueueModel54Entity? b)
		{
			if (a is not null) return a.Equals(b);
			return b is null;
		}

		public static bool operator !=(WmpsQueueModel54Entity? a, WmpsQueueModel54Entity? b)
		{
			if (a is not null) return !a.Equals(b);
			return b is not null;
		}

		#endregion

		#region IBinarySerializable

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));
			if (mode == BinarySerializationMode.Compact) SerializeToCompactBinary(writer);
			else SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity("WmpsQueueModel", 7);
			if (mode == BinarySerializationMode.Compact) DeserializeFromCompactBinary(reader);
			else DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary([NotNull] BinarySerializationWriter writer)
		{
			writer.BeginEntity( 7);
			writer.Write(this.ModelId);
			writer.Write(this.DriverId);
			writer.Write(this.VendorId);
			writer.Write(this.Label);
			writer.Write(this.IsDefault);
			writer.Write(this.CanDuplex);
			writer.Write(this.CanColor);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary([NotNull] BinarySerializationReader reader)
		{
			this.ModelId = reader.ReadFieldInt();
			this.DriverId = reader.ReadFieldInt();
			this.VendorId = reader.ReadFieldString();
			this.Label = reader.ReadFieldString();
			this.IsDefault = reader.ReadFieldBoolean();
			this.CanDuplex = reader.ReadFieldBoolean();
			this.CanColor = reader.ReadFieldBoolean();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary([NotNull] BinarySerializationWriter writer)
		{
			writer.BeginEntity( "WmpsQueueModel", 7);
			writer.WriteField(WmpsQueueModel54Type.AttributesDefinition[0].Name, this.ModelId);
			writer.WriteField(WmpsQueueModel54Type.AttributesDefinition[1].Name, this.DriverId);
			writer.WriteField(WmpsQueueModel54Type.AttributesDefinition[2].Name, this.VendorId);
			writer.WriteField(WmpsQueueModel54Type.AttributesDefinition[3].Name, this.Label);
			writer.WriteField(WmpsQueueModel54Type.AttributesDefinition[4].Name, this.IsDefault);
			writer.WriteField(WmpsQueueModel54Type.AttributesDefinition[5].Name, this.CanDuplex);
			writer.WriteField(WmpsQueueModel54Type.AttributesDefinition[6].Name, this.CanColor);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary([NotNull] BinarySerializationReader reader)
		{
			for(int i = 0; i < 7; i++)
			{
				var fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return; // EndEntity
				var attr = WmpsQueueModel54Type.Instance[fieldName];
				if (attr == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");
				switch(attr.Index)
				{
					case 0: { this.ModelId = reader.ReadFieldInt(); break; }
					case 1: { this.DriverId = reader.ReadFieldInt(); break; }
					case 2: { this.VendorId = reader.ReadFieldString(); break; }
					case 3: { this.Label = reader.ReadFieldString(); break; }
					case 4: { this.IsDefault = reader.ReadFieldBoolean(); break; }
					case 5: { this.CanDuplex = reader.ReadFieldBoolean(); break; }
					case 6: { this.CanColor = reader.ReadFieldBoolean(); break; }
					default: throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		[Pure, ContractAnnotation("=> notnull")]
		public override string ToString()
		{ return "WmpsQueueModel:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture); }

		[Pure, ContractAnnotation("=> notnull")]
		public override string GetTrackingId()
		{
			return ModelId.ToString(CultureInfo.InvariantCulture) + ":" + DriverId.ToString(CultureInfo.InvariantCulture) + ":" + VendorId + ":" + Label + ":" + IsDefault.ToString() + ":" + CanDuplex.ToString() + ":" + CanColor.ToString();
		}

		#endregion
	}

	#endregion
	#endregion

}
