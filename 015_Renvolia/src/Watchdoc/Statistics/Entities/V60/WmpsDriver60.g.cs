/* Renvolia.Data.Designer (v6.1.0.0) */
namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;
	using System.Data.SqlTypes;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;


	#region Data Table

	/// <summary>Table <c>WmpsDriver</c></summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), System.SerializableAttribute, EntitySqlSchemaAttribute("pnp_driver", Version = 10, FieldPrefix="drv", SerializedSchema="#drvID|drvVENDORID|drvWESID|#drvSECURITYTYPE|drvLABEL|drvQUALITY|?drvISCOLOR|?drvISDUPLEX|drvINFPATHV3|drvINFPATHV4|?drvISWATCHDOC|?drvISRAW")]
	public sealed class WmpsDriver60Table : Renvolia.Data.Entities.EntityStore<WmpsDriver60Entity>
	{
        /// <summary>Nom de la colonne 'drvID'</summary>
		public const string ColumnNameForPropertyDriverId = "drvID";
        /// <summary>Nom de la colonne 'drvVENDORID'</summary>
		public const string ColumnNameForPropertyVendorId = "drvVENDORID";
        /// <summary>Nom de la colonne 'drvWESID'</summary>
		public const string ColumnNameForPropertyWesId = "drvWESID";
        /// <summary>Nom de la colonne 'drvSECURITYTYPE'</summary>
		public const string ColumnNameForPropertySecurityType = "drvSECURITYTYPE";
        /// <summary>Nom de la colonne 'drvLABEL'</summary>
		public const string ColumnNameForPropertyLabel = "drvLABEL";
        /// <summary>Nom de la colonne 'drvQUALITY'</summary>
		public const string ColumnNameForPropertyQuality = "drvQUALITY";
        /// <summary>Nom de la colonne 'drvISCOLOR'</summary>
		public const string ColumnNameForPropertyIsColor = "drvISCOLOR";
        /// <summary>Nom de la colonne 'drvISDUPLEX'</summary>
		public const string ColumnNameForPropertyIsDuplex = "drvISDUPLEX";
        /// <summary>Nom de la colonne 'drvINFPATHV3'</summary>
		public const string ColumnNameForPropertyInfPathV3 = "drvINFPATHV3";
        /// <summary>Nom de la colonne 'drvINFPATHV4'</summary>
		public const string ColumnNameForPropertyInfPathV4 = "drvINFPATHV4";
        /// <summary>Nom de la colonne 'drvISWATCHDOC'</summary>
		public const string ColumnNameForPropertyIsWatchdoc = "drvISWATCHDOC";
        /// <summary>Nom de la colonne 'drvISRAW'</summary>
		public const string ColumnNameForPropertyIsRaw = "drvISRAW";

		/// <summary>Noms de colonnes de la table pour référence directe</summary>
		public static readonly string[] Columns = new string[] { ColumnNameForPropertyDriverId, ColumnNameForPropertyVendorId, ColumnNameForPropertyWesId, ColumnNameForPropertySecurityType, ColumnNameForPropertyLabel, ColumnNameForPropertyQuality, ColumnNameForPropertyIsColor, ColumnNameForPropertyIsDuplex, ColumnNameForPropertyInfPathV3, ColumnNameForPropertyInfPathV4, ColumnNameForPropertyIsWatchdoc, ColumnNameForPropertyIsRaw };

        public WmpsDriver60Table(Renvolia.Data.Entities.EntitySqlRepository repository)
            : base(repository)
        { }

        internal WmpsDriver60Table(WmpsDriver60Table source, Renvolia.Data.Entities.EntitySqlRepository repository)
            : base(source, repository)
        { }

		#region Commands SQL

		#region Insert

		public override Renvolia.Data.SqlInsertQuery GetInsertQuery(Renvolia.Data.SqlProxy proxy, WmpsDriver60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 12;
			q.AddValue(entity.DriverId);
			q.AddValue(entity.VendorId);
			q.AddValue(entity.WesId);
			q.AddValue(entity.SecurityType);
			q.AddValue(entity.Label, 64);
			q.AddValue(entity.Quality);
			q.AddValue(entity.IsColor);
			q.AddValue(entity.IsDuplex);
			q.AddValue(entity.InfPathV3);
			q.AddValue(entity.InfPathV4);
			q.AddValue(entity.IsWatchdoc);
			q.AddValue(entity.IsRaw);

			return q;
		} // GetInsertQuery

		#endregion

		#region Delete ...

		public override Renvolia.Data.SqlDeleteQuery GetDeleteQuery(Renvolia.Data.SqlProxy proxy, WmpsDriver60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateDeleteQuery(this);
			q.AddWhereEQ(ColumnNameForPropertyDriverId, entity.DriverId);

			return q;
		} // GetDeleteQuery
		#endregion

		#region Update ...

		public override Renvolia.Data.SqlUpdateQuery GetUpdateAllFieldsQuery(Renvolia.Data.SqlProxy proxy, WmpsDriver60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		} // GetUpdateAllFieldsQuery

		public override Renvolia.Data.SqlUpdateQuery GetUpdateModifiedFieldsQuery(Renvolia.Data.SqlProxy proxy, WmpsDriver60Entity entity, WmpsDriver60Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		} // GetUpdateModifiedFieldsQuery

		private Renvolia.Data.SqlUpdateQuery CreateUpdateQuery(Renvolia.Data.SqlProxy proxy, WmpsDriver60Entity entity, WmpsDriver60Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateUpdateQuery(this);
            bool isNew = (before == null);
			q.ValuesCountHint = 12;

            // Update Set clause
			if (isNew || entity.DriverId != before.DriverId)
			{
				q.AddSetValue(ColumnNameForPropertyDriverId, entity.DriverId);
			}
			if (isNew || entity.VendorId != before.VendorId)
			{
				q.AddSetValue(ColumnNameForPropertyVendorId, entity.VendorId);
			}
			if (isNew || entity.WesId != before.WesId)
			{
				q.AddSetValue(ColumnNameForPropertyWesId, entity.WesId);
			}
			if (isNew || entity.SecurityType != before.SecurityType)
			{
				q.AddSetValue(ColumnNameForPropertySecurityType, entity.SecurityType);
			}
			if (isNew || entity.Label != before.Label)
			{
				q.AddSetValue(ColumnNameForPropertyLabel, entity.Label, 64);
			}
			if (isNew || entity.Quality != before.Quality)
			{
				q.AddSetValue(ColumnNameForPropertyQuality, entity.Quality);
			}
			if (isNew || entity.IsColor != before.IsColor)
			{
				q.AddSetValue(ColumnNameForPropertyIsColor, entity.IsColor);
			}
			if (isNew || entity.IsDuplex != before.IsDuplex)
			{
				q.AddSetValue(ColumnNameForPropertyIsDuplex, entity.IsDuplex);
			}
			if (isNew || entity.InfPathV3 != before.InfPathV3)
			{
				q.AddSetValue(ColumnNameForPropertyInfPathV3, entity.InfPathV3);
			}
			if (isNew || entity.InfPathV4 != before.InfPathV4)
			{
				q.AddSetValue(ColumnNameForPropertyInfPathV4, entity.InfPathV4);
			}
			if (isNew || entity.IsWatchdoc != before.IsWatchdoc)
			{
				q.AddSetValue(ColumnNameForPropertyIsWatchdoc, entity.IsWatchdoc);
			}
			if (isNew || entity.IsRaw != before.IsRaw)
			{
				q.AddSetValue(ColumnNameForPropertyIsRaw, entity.IsRaw);
			}
			if (!q.HasValues)
			{ // rien a mettre a jour!?
				return null;
			}
			q.AddWhereEQ(ColumnNameForPropertyDriverId, entity.DriverId);

			return q;
		} // CreateUpdateQuery

		#endregion

		#endregion

		#region Mapping ...

		public override WmpsDriver60Entity LoadItem(System.Data.Common.DbDataReader reader)
		{
			return FromReader(reader);
		} // LoadItem
		 
		/// <summary>Charge une instance de WmpsDriver depuis un reader</summary>
		public static WmpsDriver60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			if (reader.FieldCount != 12)
			{
				throw new ArgumentException("Expecting 12 fields (got " + reader.FieldCount + "). Check that you are reading from a WmpsDriver table, and that the Database version is correct", nameof(reader));
			}

			var row = new WmpsDriver60Entity();
			
			row.DriverId = SqlHelper.GetFieldInt(reader, 0, 0);
			
			row.VendorId = SqlHelper.GetFieldString(reader, 1, null);
			
			row.WesId = SqlHelper.GetFieldString(reader, 2, null);
			
			row.SecurityType = SqlHelper.GetFieldInt(reader, 3, 0);
			
			row.Label = SqlHelper.GetFieldString(reader, 4, null);
			
			row.Quality = SqlHelper.GetFieldString(reader, 5, null);
			
			row.IsColor = SqlHelper.GetFieldBool(reader, 6, false);
			
			row.IsDuplex = SqlHelper.GetFieldBool(reader, 7, false);
			
			row.InfPathV3 = SqlHelper.GetFieldString(reader, 8, null);
			
			row.InfPathV4 = SqlHelper.GetFieldString(reader, 9, null);
			
			row.IsWatchdoc = SqlHelper.GetFieldBool(reader, 10, false);
			
			row.IsRaw = SqlHelper.GetFieldBool(reader, 11, false);
			

			return row;
		} // FromReader

		/// <summary>Retourne l'index d'une colonne dans le tableau</summary>
		/// <param name="columnName">Nom de la Colonne</param>
		/// <returns>Index dans le tableau</returns>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
            switch(columnName) 
			{
				case ColumnNameForPropertyDriverId: return 0;
				case ColumnNameForPropertyVendorId: return 1;
				case ColumnNameForPropertyWesId: return 2;
				case ColumnNameForPropertySecurityType: return 3;
				case ColumnNameForPropertyLabel: return 4;
				case ColumnNameForPropertyQuality: return 5;
				case ColumnNameForPropertyIsColor: return 6;
				case ColumnNameForPropertyIsDuplex: return 7;
				case ColumnNameForPropertyInfPathV3: return 8;
				case ColumnNameForPropertyInfPathV4: return 9;
				case ColumnNameForPropertyIsWatchdoc: return 10;
				case ColumnNameForPropertyIsRaw: return 11;
            }
            throw new ArgumentException("The column '" + columnName + "' does not exist in entity WmpsDriver", nameof(columnName));
		} // GetColumnIndex

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");

			return Columns[index];
		} // GetColumnName


		public static string MapToColumn(string attributeName)
		{
			return Columns[WmpsDriver60Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Retourne le nom des colonnes associés aux propriétés</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var names = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				names[i] = Columns[WmpsDriver60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return names;
		}

		#endregion

	}
	#endregion

	#region Entity Type Info...

	/// <summary>Type Information for entity <c>WmpsDriver</c></summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsDriver60Type : EntityType<WmpsDriver60Entity>
	{
		private WmpsDriver60Type() : base("WmpsDrivers", "WmpsDriver", AttributesDefinition, RelationshipsDefinition) 
		{}

		#region Attributes...

        #region AttributesDefinition

		internal static readonly Renvolia.Data.Entities.IEntityAttributeDefinition[] AttributesDefinition = new Renvolia.Data.Entities.IEntityAttributeDefinition[]
		{
			new EntityAttribute<int>(0, "DriverId", EntityAttributeProperties.NotNull, 4),
			new EntityAttribute<string>(1, "VendorId", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(2, "WesId", EntityAttributeProperties.None, 0),
			new EntityAttribute<int>(3, "SecurityType", EntityAttributeProperties.NotNull, 4),
			new EntityAttribute<string>(4, "Label", EntityAttributeProperties.MaxLength, 64),
			new EntityAttribute<string>(5, "Quality", EntityAttributeProperties.None, 0),
			new EntityAttribute<bool>(6, "IsColor", EntityAttributeProperties.NotNull, 1),
			new EntityAttribute<bool>(7, "IsDuplex", EntityAttributeProperties.NotNull, 1),
			new EntityAttribute<string>(8, "InfPathV3", EntityAttributeProperties.None, 0),
			new EntityAttribute<string>(9, "InfPathV4", EntityAttributeProperties.None, 0),
			new EntityAttribute<bool>(10, "IsWatchdoc", EntityAttributeProperties.NotNull, 1),
			new EntityAttribute<bool>(11, "IsRaw", EntityAttributeProperties.NotNull, 1),
		};
        
        #endregion

		public AttributeNames Attributes => AttributeNames.Instance;

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new();

			
			public Renvolia.Data.Entities.IEntityAttributeDefinition DriverId => AttributesDefinition[0];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition VendorId => AttributesDefinition[1];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition WesId => AttributesDefinition[2];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition SecurityType => AttributesDefinition[3];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition Label => AttributesDefinition[4];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition Quality => AttributesDefinition[5];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition IsColor => AttributesDefinition[6];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition IsDuplex => AttributesDefinition[7];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition InfPathV3 => AttributesDefinition[8];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition InfPathV4 => AttributesDefinition[9];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition IsWatchdoc => AttributesDefinition[10];
			
			public Renvolia.Data.Entities.IEntityAttributeDefinition IsRaw => AttributesDefinition[11];
		}

		#endregion

		#region Relationships...

		public RelationshipNames Relationships => RelationshipNames.Instance;

        #region RelationshipsDefinition

		internal static readonly Renvolia.Data.Entities.IEntityRelationship[] RelationshipsDefinition = new Renvolia.Data.Entities.IEntityRelationship[0];

		public static readonly WmpsDriver60Type Instance = new();

		#endregion

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new();

		}

		#endregion

	}
	#endregion
}
