using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Data;
using Renvolia.Data.Entities;
using System.Data.Common;

using Renvolia.Serialization.Json;

using Renvolia.Diagnostics.Contracts;



namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	[System.Serializable]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("billingcodes", Version = 10, FieldPrefix = "bc", SerializedSchema = @"bcVALUE!|bcLABEL|?bcDELETED|?bcHASANYPARENTDELETED|?bcSELECTABLE|#bcLEFT|#bcRIGHT|#bcDEPTH|bcRESERVED1|bcRESERVED2|bcRESERVED3|bcRESERVED4|bcRESERVED5|bcLOGINCREATION|@bcDATECREATION|bcLOGINLASTUPDATE|@bcDATELASTUPDATE|#bcMOVED")]
	public sealed class BillingCodes54Table : EntityStore<BillingCodes54Entity> 
	{ // default base class

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Value on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyValue = "bcVALUE";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Label on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyLabel = "bcLABEL";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property IsDeleted on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyIsDeleted = "bcDELETED";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property HasParentDeleted on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyHasParentDeleted = "bcHASANYPARENTDELETED";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property IsSelectable on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyIsSelectable = "bcSELECTABLE";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Left on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyLeft = "bcLEFT";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Right on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyRight = "bcRIGHT";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Depth on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyDepth = "bcDEPTH";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Reserved1 on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyReserved1 = "bcRESERVED1";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Reserved2 on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyReserved2 = "bcRESERVED2";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Reserved3 on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyReserved3 = "bcRESERVED3";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Reserved4 on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyReserved4 = "bcRESERVED4";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property Reserved5 on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyReserved5 = "bcRESERVED5";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property LoginCreation on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyLoginCreation = "bcLOGINCREATION";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property DateCreation on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyDateCreation = "bcDATECREATION";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property LoginLastUpdate on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyLoginLastUpdate = "bcLOGINLASTUPDATE";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property DateLastUpdate on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyDateLastUpdate = "bcDATELASTUPDATE";

		/// <summary>Indicates which column in this database table that is mapped to the CLR property MovedFlag on the entity class BillingCodes54Entity</summary>
		public const string ColumnNameForPropertyMovedFlag = "bcMOVED";

		/// <summary>List of columns used in this database table</summary>
		public static readonly string[] Columns = new string[18]
		{
			ColumnNameForPropertyValue,
			ColumnNameForPropertyLabel,
			ColumnNameForPropertyIsDeleted,
			ColumnNameForPropertyHasParentDeleted,
			ColumnNameForPropertyIsSelectable,
			ColumnNameForPropertyLeft,
			ColumnNameForPropertyRight,
			ColumnNameForPropertyDepth,
			ColumnNameForPropertyReserved1,
			ColumnNameForPropertyReserved2,
			ColumnNameForPropertyReserved3,
			ColumnNameForPropertyReserved4,
			ColumnNameForPropertyReserved5,
			ColumnNameForPropertyLoginCreation,
			ColumnNameForPropertyDateCreation,
			ColumnNameForPropertyLoginLastUpdate,
			ColumnNameForPropertyDateLastUpdate,
			ColumnNameForPropertyMovedFlag
		};


		public BillingCodes54Table(EntitySqlRepository repository)
			: base(repository)
		{}

		internal BillingCodes54Table(BillingCodes54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{}

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, BillingCodes54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var cmd = proxy.CreateSelectQuery("*", this);
			cmd.AddWhereEQ(ColumnNameForPropertyValue, entity.Value);
			return cmd;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, BillingCodes54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var cmd = proxy.CreateInsertQuery(this);
			cmd.FieldsCountHint = 18;

			cmd.AddValue(entity.Value, 255);
			cmd.AddValue(entity.Label, 255);
			cmd.AddValue(entity.IsDeleted);
			cmd.AddValue(entity.HasParentDeleted);
			cmd.AddValue(entity.IsSelectable);
			cmd.AddValue(entity.Left);
			cmd.AddValue(entity.Right);
			cmd.AddValue(entity.Depth);
			cmd.AddValue(entity.Reserved1, 255);
			cmd.AddValue(entity.Reserved2, 255);
			cmd.AddValue(entity.Reserved3, 255);
			cmd.AddValue(entity.Reserved4, 255);
			cmd.AddValue(entity.Reserved5, 255);
			cmd.AddValue(entity.LoginCreation, 255);
			cmd.AddValueOrNULL(entity.DateCreation, DateTime.MinValue);
			cmd.AddValue(entity.LoginLastUpdate, 255);
			cmd.AddValue(entity.DateLastUpdate);
			cmd.AddValue(entity.MovedFlag);
			return cmd;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, BillingCodes54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var cmd = proxy.CreateDeleteQuery(this);

			cmd.AddWhereEQ(ColumnNameForPropertyValue, entity.Value);
			return cmd;
		}

		/// <summary>Construit une requête SQL UPDATE qui mets à jour tous les champs d'une entité BillingCodes existante</summary>
		/// <param name="proxy">Proxy SQL sur la base ou la transaction courante</param>
		/// <param name="entity">Instance de l'entité qui contient les valeurs actuelles</param>
		/// <returns>Requête SQL complète</returns>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, BillingCodes54Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, default(BillingCodes54Entity));
		}

		/// <summary>Construit une requête SQL UPDATE qui mets à jour uniquement les champs d'une entité BillingCodes qui ont changés</summary>
		/// <param name="proxy">Proxy SQL sur la base ou la transaction courante</param>
		/// <param name="entity">Instance de l'entité qui contient les valeurs actuelles</param>
		/// <param name="previousState">Instance de l'entité avec les anciennes valeurs</param>
		/// <returns>Requête SQL complète (ou null si l'entité n'a pas besoin d'être mise a jour)</returns>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, BillingCodes54Entity entity, BillingCodes54Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");

			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, BillingCodes54Entity entity, BillingCodes54Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var cmd = proxy.CreateUpdateQuery(this);

			bool full = (null == before);

			cmd.ValuesCountHint = full ? 18 : 4;

			if (full || entity.Label != before.Label)
			{
				cmd.AddSetValue(ColumnNameForPropertyLabel, entity.Label, 255);
			}

			if (full || entity.IsDeleted != before.IsDeleted)
			{
				cmd.AddSetValue(ColumnNameForPropertyIsDeleted, entity.IsDeleted);
			}

			if (full || entity.HasParentDeleted != before.HasParentDeleted)
			{
				cmd.AddSetValue(ColumnNameForPropertyHasParentDeleted, entity.HasParentDeleted);
			}

			if (full || entity.IsSelectable != before.IsSelectable)
			{
				cmd.AddSetValue(ColumnNameForPropertyIsSelectable, entity.IsSelectable);
			}

			if (full || entity.Left != before.Left)
			{
				cmd.AddSetValue(ColumnNameForPropertyLeft, entity.Left);
			}

			if (full || entity.Right != before.Right)
			{
				cmd.AddSetValue(ColumnNameForPropertyRight, entity.Right);
			}

			if (full || entity.Depth != before.Depth)
			{
				cmd.AddSetValue(ColumnNameForPropertyDepth, entity.Depth);
			}

			if (full || entity.Reserved1 != before.Reserved1)
			{
				cmd.AddSetValue(ColumnNameForPropertyReserved1, entity.Reserved1, 255);
			}

			if (full || entity.Reserved2 != before.Reserved2)
			{
				cmd.AddSetValue(ColumnNameForPropertyReserved2, entity.Reserved2, 255);
			}

			if (full || entity.Reserved3 != before.Reserved3)
			{
				cmd.AddSetValue(ColumnNameForPropertyReserved3, entity.Reserved3, 255);
			}

			if (full || entity.Reserved4 != before.Reserved4)
			{
				cmd.AddSetValue(ColumnNameForPropertyReserved4, entity.Reserved4, 255);
			}

			if (full || entity.Reserved5 != before.Reserved5)
			{
				cmd.AddSetValue(ColumnNameForPropertyReserved5, entity.Reserved5, 255);
			}

			if (full || entity.LoginCreation != before.LoginCreation)
			{
				cmd.AddSetValue(ColumnNameForPropertyLoginCreation, entity.LoginCreation, 255);
			}

			if (full || entity.DateCreation != before.DateCreation)
			{
				cmd.AddSetValue(ColumnNameForPropertyDateCreation, entity.DateCreation);
			}

			if (full || entity.LoginLastUpdate != before.LoginLastUpdate)
			{
				cmd.AddSetValue(ColumnNameForPropertyLoginLastUpdate, entity.LoginLastUpdate, 255);
			}

			if (full || entity.DateLastUpdate != before.DateLastUpdate)
			{
				cmd.AddSetValue(ColumnNameForPropertyDateLastUpdate, entity.DateLastUpdate);
			}

			if (full || entity.MovedFlag != before.MovedFlag)
			{
				cmd.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}

			if (!cmd.HasValues)
				return null; // nothing to update!

			if (before != null && entity.Value != before.Value)
				throw new InvalidOperationException(String.Format("Cannot update entity BillingCodes because primary key 'Value' has changed from '{0}' to '{1}'!", before.Value, entity.Value));

			cmd.AddWhereEQ(ColumnNameForPropertyValue, entity.Value);

			return cmd;
		}

		public override BillingCodes54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static BillingCodes54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if (reader.FieldCount != 18) throw new ArgumentException(String.Format("Expecting {0} fields (got {1}). Check that you are reading from a {2} table, and that the Database version is correct", 18, reader.FieldCount, "BillingCodes"), "reader");

			var item = new BillingCodes54Entity();

			item.Value = SqlHelper.GetFieldString(reader, 0, null);
			item.Label = SqlHelper.GetFieldString(reader, 1, null);
			item.IsDeleted = SqlHelper.GetFieldBool(reader, 2, false);
			item.HasParentDeleted = SqlHelper.GetFieldBool(reader, 3, false);
			item.IsSelectable = SqlHelper.GetFieldBool(reader, 4, false);
			item.Left = SqlHelper.GetFieldInt(reader, 5, 0);
			item.Right = SqlHelper.GetFieldInt(reader, 6, 0);
			item.Depth = SqlHelper.GetFieldInt(reader, 7, 0);
			item.Reserved1 = SqlHelper.GetFieldString(reader, 8, null);
			item.Reserved2 = SqlHelper.GetFieldString(reader, 9, null);
			item.Reserved3 = SqlHelper.GetFieldString(reader, 10, null);
			item.Reserved4 = SqlHelper.GetFieldString(reader, 11, null);
			item.Reserved5 = SqlHelper.GetFieldString(reader, 12, null);
			item.LoginCreation = SqlHelper.GetFieldString(reader, 13, null);
			item.DateCreation = SqlHelper.GetFieldDate(reader, 14, DateTime.MinValue);
			item.LoginLastUpdate = SqlHelper.GetFieldString(reader, 15, null);
			item.DateLastUpdate = SqlHelper.GetFieldDateNullable(reader, 16, default(DateTime?));
			item.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 17, default(int?));

			return item;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
			switch(columnName)
			{
				case ColumnNameForPropertyValue: return 0;
				case ColumnNameForPropertyLabel: return 1;
				case ColumnNameForPropertyIsDeleted: return 2;
				case ColumnNameForPropertyHasParentDeleted: return 3;
				case ColumnNameForPropertyIsSelectable: return 4;
				case ColumnNameForPropertyLeft: return 5;
				case ColumnNameForPropertyRight: return 6;
				case ColumnNameForPropertyDepth: return 7;
				case ColumnNameForPropertyReserved1: return 8;
				case ColumnNameForPropertyReserved2: return 9;
				case ColumnNameForPropertyReserved3: return 10;
				case ColumnNameForPropertyReserved4: return 11;
				case ColumnNameForPropertyReserved5: return 12;
				case ColumnNameForPropertyLoginCreation: return 13;
				case ColumnNameForPropertyDateCreation: return 14;
				case ColumnNameForPropertyLoginLastUpdate: return 15;
				case ColumnNameForPropertyDateLastUpdate: return 16;
				case ColumnNameForPropertyMovedFlag: return 17;
			}
			throw new ArgumentException(String.Format("The column '{0}' does not exist in entity {1}", columnName, "BillingCodes"), "columnName");
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", (object)index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Retourne le nom de la colonne d'un attribut</summary>
		/// <param name="attributeName">Nom de l'attribut</param>
		/// <returns>Nom de la colonne dans la table SQL</returns>
		public static string MapToColumn(string attributeName)
		{
			return Columns[BillingCodes54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Retourne la liste des colonnes d'une liste d'attributs</summary>
		/// <param name="attributeNames">Noms de attributs</param>
		/// <returns>Liste des colonnes dans la table SQL</returns>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i=0;i<attributeNames.Length;i++)
			{
				columns[i] = Columns[BillingCodes54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

	} // class BillingCodes54Table

	[System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodes54Type : EntityType<BillingCodes54Entity>
	{ // default base class

		/// <summary>List of all attributes for entity type BillingCodes</summary>
		/// <remarks>Attributes, indexed by their order of definition</remarks>
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[18]
		{
			new EntityAttribute<string>(0, "Value", EntityAttributeProperties.Readonly, 255),
			new EntityAttribute<string>(1, "Label", EntityAttributeProperties.None, 255),
			new EntityAttribute<bool>(2, "IsDeleted", EntityAttributeProperties.HasDefaultValue, 1),
			new EntityAttribute<bool>(3, "HasParentDeleted", EntityAttributeProperties.HasDefaultValue, 1),
			new EntityAttribute<bool>(4, "IsSelectable", EntityAttributeProperties.HasDefaultValue, 1),
			new EntityAttribute<int>(5, "Left", EntityAttributeProperties.HasDefaultValue, 4),
			new EntityAttribute<int>(6, "Right", EntityAttributeProperties.HasDefaultValue, 4),
			new EntityAttribute<int>(7, "Depth", EntityAttributeProperties.HasDefaultValue, 4),
			new EntityAttribute<string>(8, "Reserved1", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(9, "Reserved2", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(10, "Reserved3", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(11, "Reserved4", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(12, "Reserved5", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(13, "LoginCreation", EntityAttributeProperties.None, 255),
			new EntityAttribute<System.DateTime>(14, "DateCreation", EntityAttributeProperties.HasDefaultValue, 8),
			new EntityAttribute<string>(15, "LoginLastUpdate", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<System.DateTime?>(16, "DateLastUpdate", EntityAttributeProperties.Nullable|EntityAttributeProperties.HasDefaultValue, 8),
			new EntityAttribute<int?>(17, "MovedFlag", EntityAttributeProperties.Nullable|EntityAttributeProperties.HasDefaultValue, 4)
		};

		/// <summary>List of all relationships for entity type BillingCodes</summary>
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

		public static readonly BillingCodes54Type Instance = new BillingCodes54Type();

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Value { get { return AttributesDefinition[0]; } }

			public IEntityAttributeDefinition Label { get { return AttributesDefinition[1]; } }

			public IEntityAttributeDefinition IsDeleted { get { return AttributesDefinition[2]; } }

			public IEntityAttributeDefinition HasParentDeleted { get { return AttributesDefinition[3]; } }

			public IEntityAttributeDefinition IsSelectable { get { return AttributesDefinition[4]; } }

			public IEntityAttributeDefinition Left { get { return AttributesDefinition[5]; } }

			public IEntityAttributeDefinition Right { get { return AttributesDefinition[6]; } }

			public IEntityAttributeDefinition Depth { get { return AttributesDefinition[7]; } }

			public IEntityAttributeDefinition Reserved1 { get { return AttributesDefinition[8]; } }

			public IEntityAttributeDefinition Reserved2 { get { return AttributesDefinition[9]; } }

			public IEntityAttributeDefinition Reserved3 { get { return AttributesDefinition[10]; } }

			public IEntityAttributeDefinition Reserved4 { get { return AttributesDefinition[11]; } }

			public IEntityAttributeDefinition Reserved5 { get { return AttributesDefinition[12]; } }

			public IEntityAttributeDefinition LoginCreation { get { return AttributesDefinition[13]; } }

			public IEntityAttributeDefinition DateCreation { get { return AttributesDefinition[14]; } }

			public IEntityAttributeDefinition LoginLastUpdate { get { return AttributesDefinition[15]; } }

			public IEntityAttributeDefinition DateLastUpdate { get { return AttributesDefinition[16]; } }

			public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[17]; } }
		}

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}

		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}

		private BillingCodes54Type():
			base("BillingCodes", "BillingCodes", BillingCodes54Type.AttributesDefinition, BillingCodes54Type.RelationshipsDefinition)
		{}
	} // class BillingCodes54Type
}
