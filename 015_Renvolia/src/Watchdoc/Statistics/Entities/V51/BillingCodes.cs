using System; 
using System.Linq; 
using System.Data.Common; 
using Renvolia.Serialization; 
using JetBrains.Annotations; 
using Renvolia; 
using Renvolia.Diagnostics.Contracts; 
using Renvolia.Data; 
using Renvolia.Data.Entities; 

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	/// <summary>Description d'une entité de type BillingCodes</summary>
	[System.Serializable]
	[Renvolia.Data.Entities.EntitySqlSchema("billingcodes", Version = 10, FieldPrefix = "bc", SerializedSchema = "bcVALUE!|bcLABEL|?bcDELETED|?bcHASANYPARENTDELETED|?bcSELECTABLE|#bcLEFT|#bcRIGHT|#bcDEPTH|bcRESERVED1|bcRESERVED2|bcRESERVED3|bcRESERVED4|bcRESERVED5|bcLOGINCREATION|@bcDATECREATION|bcLOGINLASTUPDATE|@bcDATELASTUPDATE|#bcMOVED")]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodes51Table : Renvolia.Data.Entities.EntityStore<Renvolia.Watchdoc.Statistics.Entities.V51.BillingCodes51Entity>
	{

		/// <summary>Nom de colonne utilisé pour persister la propriété "Value"</summary>
		/// <remarks>bcVALUE</remarks>
		public const string ColumnNameForPropertyValue = @"bcVALUE";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Label"</summary>
		/// <remarks>bcLABEL</remarks>
		public const string ColumnNameForPropertyLabel = @"bcLABEL";

		/// <summary>Nom de colonne utilisé pour persister la propriété "IsDeleted"</summary>
		/// <remarks>bcDELETED</remarks>
		public const string ColumnNameForPropertyIsDeleted = @"bcDELETED";

		/// <summary>Nom de colonne utilisé pour persister la propriété "HasParentDeleted"</summary>
		/// <remarks>bcHASANYPARENTDELETED</remarks>
		public const string ColumnNameForPropertyHasParentDeleted = @"bcHASANYPARENTDELETED";

		/// <summary>Nom de colonne utilisé pour persister la propriété "IsSelectable"</summary>
		/// <remarks>bcSELECTABLE</remarks>
		public const string ColumnNameForPropertyIsSelectable = @"bcSELECTABLE";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Left"</summary>
		/// <remarks>bcLEFT</remarks>
		public const string ColumnNameForPropertyLeft = @"bcLEFT";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Right"</summary>
		/// <remarks>bcRIGHT</remarks>
		public const string ColumnNameForPropertyRight = @"bcRIGHT";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Depth"</summary>
		/// <remarks>bcDEPTH</remarks>
		public const string ColumnNameForPropertyDepth = @"bcDEPTH";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Reserved1"</summary>
		/// <remarks>bcRESERVED1</remarks>
		public const string ColumnNameForPropertyReserved1 = @"bcRESERVED1";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Reserved2"</summary>
		/// <remarks>bcRESERVED2</remarks>
		public const string ColumnNameForPropertyReserved2 = @"bcRESERVED2";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Reserved3"</summary>
		/// <remarks>bcRESERVED3</remarks>
		public const string ColumnNameForPropertyReserved3 = @"bcRESERVED3";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Reserved4"</summary>
		/// <remarks>bcRESERVED4</remarks>
		public const string ColumnNameForPropertyReserved4 = @"bcRESERVED4";

		/// <summary>Nom de colonne utilisé pour persister la propriété "Reserved5"</summary>
		/// <remarks>bcRESERVED5</remarks>
		public const string ColumnNameForPropertyReserved5 = @"bcRESERVED5";

		/// <summary>Nom de colonne utilisé pour persister la propriété "LoginCreation"</summary>
		/// <remarks>bcLOGINCREATION</remarks>
		public const string ColumnNameForPropertyLoginCreation = @"bcLOGINCREATION";

		/// <summary>Nom de colonne utilisé pour persister la propriété "DateCreation"</summary>
		/// <remarks>bcDATECREATION</remarks>
		public const string ColumnNameForPropertyDateCreation = @"bcDATECREATION";

		/// <summary>Nom de colonne utilisé pour persister la propriété "LoginLastUpdate"</summary>
		/// <remarks>bcLOGINLASTUPDATE</remarks>
		public const string ColumnNameForPropertyLoginLastUpdate = @"bcLOGINLASTUPDATE";

		/// <summary>Nom de colonne utilisé pour persister la propriété "DateLastUpdate"</summary>
		/// <remarks>bcDATELASTUPDATE</remarks>
		public const string ColumnNameForPropertyDateLastUpdate = @"bcDATELASTUPDATE";

		/// <summary>Nom de colonne utilisé pour persister la propriété "MovedFlag"</summary>
		/// <remarks>bcMOVED</remarks>
		public const string ColumnNameForPropertyMovedFlag = @"bcMOVED";


		/// <summary>Liste des noms de colonne pour la table 'BillingCodes'</summary>
		[JetBrains.Annotations.NotNull]
		public static readonly string[] Columns =
		{
			ColumnNameForPropertyValue /* Value */, 
			ColumnNameForPropertyLabel /* Label */, 
			ColumnNameForPropertyIsDeleted /* IsDeleted */, 
			ColumnNameForPropertyHasParentDeleted /* HasParentDeleted */, 
			ColumnNameForPropertyIsSelectable /* IsSelectable */, 
			ColumnNameForPropertyLeft /* Left */, 
			ColumnNameForPropertyRight /* Right */, 
			ColumnNameForPropertyDepth /* Depth */, 
			ColumnNameForPropertyReserved1 /* Reserved1 */, 
			ColumnNameForPropertyReserved2 /* Reserved2 */, 
			ColumnNameForPropertyReserved3 /* Reserved3 */, 
			ColumnNameForPropertyReserved4 /* Reserved4 */, 
			ColumnNameForPropertyReserved5 /* Reserved5 */, 
			ColumnNameForPropertyLoginCreation /* LoginCreation */, 
			ColumnNameForPropertyDateCreation /* DateCreation */, 
			ColumnNameForPropertyLoginLastUpdate /* LoginLastUpdate */, 
			ColumnNameForPropertyDateLastUpdate /* DateLastUpdate */, 
			ColumnNameForPropertyMovedFlag /* MovedFlag */, 
		};

		/// <summary>Instancie la table pour l'entité BillingCodes</summary>
		/// <param name="repository">Repository propriétaire de la table</param>
		public BillingCodes51Table([NotNull] Renvolia.Data.Entities.EntitySqlRepository repository)
			: base(repository)
		{
		}

		/// <summary>Instancie la table pour l'entité BillingCodes</summary>
		internal BillingCodes51Table([NotNull] BillingCodes51Table source, [NotNull] Renvolia.Data.Entities.EntitySqlRepository repository) 
			: base(source, repository)
		{
		}

		/// <summary>Charge une requête de lecture d'une entité BillingCodes</summary>
		/// <param name="proxy">Proxy SQL utilisé pour construire la requête</param>
		/// <param name="entity">Entité désignée par la requête SQL</param>
		/// <returns>Instance d'une requête de lecture (non exécutée)</returns>
		public override Renvolia.Data.SqlSelectQuery GetSelectOneQuery(Renvolia.Data.SqlProxy proxy, BillingCodes51Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, nameof(proxy));
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery("*", (IEntitySqlStore)this);
			query.AddWhereEQ(BillingCodes51Table.ColumnNameForPropertyValue, entity.Value);

			return query;
		}

		/// <summary>Charge une requête de création d'une entité BillingCodes</summary>
		/// <param name="proxy">Proxy SQL utilisé pour construire la requête</param>
		/// <param name="entity">Entité désignée par la requête SQL</param>
		/// <returns>Instance d'une requête de création (non exécutée)</returns>
		public override Renvolia.Data.SqlInsertQuery GetInsertQuery(Renvolia.Data.SqlProxy proxy, BillingCodes51Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, nameof(proxy));
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery((IEntitySqlStore)this);
			query.FieldsCountHint = 18;

			query.AddValue(entity.Value, 255);
			query.AddValue(entity.Label, 255);
			query.AddValue(entity.IsDeleted);
			query.AddValue(entity.HasParentDeleted);
			query.AddValue(entity.IsSelectable);
			query.AddValue(entity.Left);
			query.AddValue(entity.Right);
			query.AddValue(entity.Depth);
			query.AddValue(entity.Reserved1, 255);
			query.AddValue(entity.Reserved2, 255);
			query.AddValue(entity.Reserved3, 255);
			query.AddValue(entity.Reserved4, 255);
			query.AddValue(entity.Reserved5, 255);
			query.AddValue(entity.LoginCreation, 255);
			query.AddValueOrNULL(entity.DateCreation, DateTime.MinValue);
			query.AddValue(entity.LoginLastUpdate, 255);
			query.AddValue(entity.DateLastUpdate);
			query.AddValue(entity.MovedFlag);

			return query;
		}

		/// <summary>Charge une requête de suppression d'une entité BillingCodes</summary>
		/// <param name="proxy">Proxy SQL utilisé pour construire la requête</param>
		/// <param name="entity">Entité désignée par la requête SQL</param>
		/// <returns>Instance d'une requête de suppression (non exécutée)</returns>
		public override Renvolia.Data.SqlDeleteQuery GetDeleteQuery(Renvolia.Data.SqlProxy proxy, BillingCodes51Entity entity)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, nameof(proxy));
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery((IEntitySqlStore)this);
			query.AddWhereEQ(BillingCodes51Table.ColumnNameForPropertyValue, entity.Value);

			return query;
		}

		/// <summary>Charge une requête de mise à jour de l'ensemble des champs d'une entité BillingCodes</summary>
		/// <param name="proxy">Proxy SQL utilisé pour construire la requête</param>
		/// <param name="entity">Entité désignée par la requête SQL</param>
		/// <returns>Instance d'une requête de mise à jour (non exécutée)</returns>
		public override Renvolia.Data.SqlUpdateQuery GetUpdateAllFieldsQuery(Renvolia.Data.SqlProxy proxy, BillingCodes51Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Charge une requête de mise à jour des champs modifiés d'une entité BillingCodes</summary>
		/// <param name="proxy">Proxy SQL utilisé pour construire la requête</param>
		/// <param name="entity">Entité désignée par la requête SQL</param>
		/// <param name="previousState">Etat de l'entité avant modification des champs.</param>
		/// <returns>Instance d'une requête de mise à jour (non exécutée), ou bien null si aucun champ n'a été changé.</returns>
		public override Renvolia.Data.SqlUpdateQuery GetUpdateModifiedFieldsQuery(Renvolia.Data.SqlProxy proxy, BillingCodes51Entity entity, BillingCodes51Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private Renvolia.Data.SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, BillingCodes51Entity entity, BillingCodes51Entity before)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, nameof(proxy));
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery((IEntitySqlStore)this);

			bool onlyModified = before != null;
			query.ValuesCountHint = onlyModified ? 4 : 18;
			if (!onlyModified || entity.Label != before.Label)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyLabel, entity.Label, 255);
			}
			if (!onlyModified || entity.IsDeleted != before.IsDeleted)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyIsDeleted, entity.IsDeleted);
			}
			if (!onlyModified || entity.HasParentDeleted != before.HasParentDeleted)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyHasParentDeleted, entity.HasParentDeleted);
			}
			if (!onlyModified || entity.IsSelectable != before.IsSelectable)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyIsSelectable, entity.IsSelectable);
			}
			if (!onlyModified || entity.Left != before.Left)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyLeft, entity.Left);
			}
			if (!onlyModified || entity.Right != before.Right)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyRight, entity.Right);
			}
			if (!onlyModified || entity.Depth != before.Depth)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyDepth, entity.Depth);
			}
			if (!onlyModified || entity.Reserved1 != before.Reserved1)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyReserved1, entity.Reserved1, 255);
			}
			if (!onlyModified || entity.Reserved2 != before.Reserved2)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyReserved2, entity.Reserved2, 255);
			}
			if (!onlyModified || entity.Reserved3 != before.Reserved3)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyReserved3, entity.Reserved3, 255);
			}
			if (!onlyModified || entity.Reserved4 != before.Reserved4)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyReserved4, entity.Reserved4, 255);
			}
			if (!onlyModified || entity.Reserved5 != before.Reserved5)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyReserved5, entity.Reserved5, 255);
			}
			if (!onlyModified || entity.LoginCreation != before.LoginCreation)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyLoginCreation, entity.LoginCreation, 255);
			}
			if (!onlyModified || entity.DateCreation != before.DateCreation)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyDateCreation, entity.DateCreation);
			}
			if (!onlyModified || entity.LoginLastUpdate != before.LoginLastUpdate)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyLoginLastUpdate, entity.LoginLastUpdate, 255);
			}
			if (!onlyModified || entity.DateLastUpdate != before.DateLastUpdate)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyDateLastUpdate, entity.DateLastUpdate);
			}
			if (!onlyModified || entity.MovedFlag != before.MovedFlag)
			{
				query.AddSetValue(BillingCodes51Table.ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}

			if (!query.HasValues) return null; // aucun champ n'a changé...
			if (before != null && entity.Value != before.Value)
			{
				throw new InvalidOperationException("Cannot update entity BillingCodes because primary key 'Value' has changed from '" + before.Value + "' to '" + entity.Value + "'!");
			}
			
			query.AddWhereEQ(BillingCodes51Table.ColumnNameForPropertyValue, entity.Value);

			return query;
		}

		/// <summary>Génère une instance d'entité BillingCodes à partir d'un reader SQL</summary>
		/// <param name="reader">Reader contenant les champs de l'entité</param>
		/// <returns>Instance mappé à partir du reader</returns>
		public override Renvolia.Watchdoc.Statistics.Entities.V51.BillingCodes51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Génère une instance d'entité BillingCodes à partir d'un reader SQL</summary>
		/// <param name="reader">Reader contenant les champs de l'entité</param>
		/// <returns>Instance mappé à partir du reader</returns>
		[NotNull]
		public static Renvolia.Watchdoc.Statistics.Entities.V51.BillingCodes51Entity FromReader([NotNull] DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			if (reader.FieldCount != 18)
			{
				throw new ArgumentException("Expecting 18 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a BillingCodes table, and that the Database version is correct", nameof(reader));
			}

			return new Renvolia.Watchdoc.Statistics.Entities.V51.BillingCodes51Entity()
			{
				Value = reader.GetFieldString(0),
				Label = reader.GetFieldString(1),
				IsDeleted = reader.GetFieldBool(2),
				HasParentDeleted = reader.GetFieldBool(3),
				IsSelectable = reader.GetFieldBool(4),
				Left = reader.GetFieldInt(5),
				Right = reader.GetFieldInt(6),
				Depth = reader.GetFieldInt(7),
				Reserved1 = reader.GetFieldString(8),
				Reserved2 = reader.GetFieldString(9),
				Reserved3 = reader.GetFieldString(10),
				Reserved4 = reader.GetFieldString(11),
				Reserved5 = reader.GetFieldString(12),
				LoginCreation = reader.GetFieldString(13),
				DateCreation = reader.GetFieldDate(14, DateTime.MinValue),
				LoginLastUpdate = reader.GetFieldString(15),
				DateLastUpdate = reader.GetFieldDateNullable(16),
				MovedFlag = reader.GetFieldIntNullable(17),
			};
		}

		/// <summary>Retourne l'index du champ correspondant à une colonne de la table</summary>
		/// <param name="columnName">Nom de la colonne (sensible à la casse)</param>
		/// <returns>Index du champ correspondant dans la table (0-based)</returns>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch (columnName)
			{
				case ColumnNameForPropertyValue /* bcVALUE */: return 0;
				case ColumnNameForPropertyLabel /* bcLABEL */: return 1;
				case ColumnNameForPropertyIsDeleted /* bcDELETED */: return 2;
				case ColumnNameForPropertyHasParentDeleted /* bcHASANYPARENTDELETED */: return 3;
				case ColumnNameForPropertyIsSelectable /* bcSELECTABLE */: return 4;
				case ColumnNameForPropertyLeft /* bcLEFT */: return 5;
				case ColumnNameForPropertyRight /* bcRIGHT */: return 6;
				case ColumnNameForPropertyDepth /* bcDEPTH */: return 7;
				case ColumnNameForPropertyReserved1 /* bcRESERVED1 */: return 8;
				case ColumnNameForPropertyReserved2 /* bcRESERVED2 */: return 9;
				case ColumnNameForPropertyReserved3 /* bcRESERVED3 */: return 10;
				case ColumnNameForPropertyReserved4 /* bcRESERVED4 */: return 11;
				case ColumnNameForPropertyReserved5 /* bcRESERVED5 */: return 12;
				case ColumnNameForPropertyLoginCreation /* bcLOGINCREATION */: return 13;
				case ColumnNameForPropertyDateCreation /* bcDATECREATION */: return 14;
				case ColumnNameForPropertyLoginLastUpdate /* bcLOGINLASTUPDATE */: return 15;
				case ColumnNameForPropertyDateLastUpdate /* bcDATELASTUPDATE */: return 16;
				case ColumnNameForPropertyMovedFlag /* bcMOVED */: return 17;
			}

			throw new System.ArgumentException("The column '" + columnName + "' does not exist in entity BillingCodes", nameof(columnName));
		}

		/// <summary>Retourne la colonne de la table correspondant à un index de champ</summary>
		/// <param name="index">Index du champ dans la table (0-based)</param>
		/// <returns>Nom de la colonne à l'index qui correspond</returns>
		[NotNull]
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Retourne la colonne de la table correspondant à l'attribut fourni</summary>
		/// <param name="attributeName">Nom de l'attribut (case-sensitive)</param>
		/// <returns>Nom de la colonne correspondante</returns>
		[NotNull]
		public static string MapToColumn([NotNull] string attributeName)
		{
			return Columns[BillingCodes51Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Retourne les colonnes de la table correspondantes aux attributs fournis</summary>
		/// <param name="attributeNames">Liste de noms des attributs à mapper (case-sensitive)</param>
		/// <returns>Noms de la colonnes correspondantes, dans le même ordre</returns>
		[NotNull]
		public static string[] MapToColumns([NotNull] params string[] attributeNames)
		{
			var results = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				results[i] = Columns[BillingCodes51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return results;
		}

	}
	
}

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	/// <summary>Définition du type d'entité 'BillingCodes'</summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodes51Type : Renvolia.Data.Entities.EntityType<Renvolia.Watchdoc.Statistics.Entities.V51.BillingCodes51Entity>
	{
		// Singleton!
		private BillingCodes51Type()
			: base("BillingCodes", @"BillingCodes", AttributesDefinition, RelationshipsDefinition)
		{ }

		/// <summary>Index de chaque attribut dans <see cref="AttributesDefinition"/></summary>
		public static class AttributeIndices
		{
			public const int ValueIndex = 0;
			public const int LabelIndex = 1;
			public const int IsDeletedIndex = 2;
			public const int HasParentDeletedIndex = 3;
			public const int IsSelectableIndex = 4;
			public const int LeftIndex = 5;
			public const int RightIndex = 6;
			public const int DepthIndex = 7;
			public const int Reserved1Index = 8;
			public const int Reserved2Index = 9;
			public const int Reserved3Index = 10;
			public const int Reserved4Index = 11;
			public const int Reserved5Index = 12;
			public const int LoginCreationIndex = 13;
			public const int DateCreationIndex = 14;
			public const int LoginLastUpdateIndex = 15;
			public const int DateLastUpdateIndex = 16;
			public const int MovedFlagIndex = 17;
		}

		/// <summary>Métadonnées représentant les attributs de l'entité</summary>
		public AttributeNames Attributes => AttributeNames.Instance;

		/// <summary>Métadonnées représentant les relations de parenté de l'entité</summary>
		public RelationshipNames Relationships => RelationshipNames.Instance;

		internal static readonly Renvolia.Data.Entities.IEntityAttributeDefinition[] AttributesDefinition = new Renvolia.Data.Entities.IEntityAttributeDefinition[]
		{
			new Renvolia.Data.Entities.EntityAttribute<string>(0, "Value", Renvolia.Data.Entities.EntityAttributeProperties.PrimaryKey, 255),
			new Renvolia.Data.Entities.EntityAttribute<string>(1, "Label", Renvolia.Data.Entities.EntityAttributeProperties.None, 255),
			new Renvolia.Data.Entities.EntityAttribute<bool>(2, "IsDeleted", Renvolia.Data.Entities.EntityAttributeProperties.Required, 1),
			new Renvolia.Data.Entities.EntityAttribute<bool>(3, "HasParentDeleted", Renvolia.Data.Entities.EntityAttributeProperties.Required, 1),
			new Renvolia.Data.Entities.EntityAttribute<bool>(4, "IsSelectable", Renvolia.Data.Entities.EntityAttributeProperties.Required, 1),
			new Renvolia.Data.Entities.EntityAttribute<int>(5, "Left", Renvolia.Data.Entities.EntityAttributeProperties.Required, 4),
			new Renvolia.Data.Entities.EntityAttribute<int>(6, "Right", Renvolia.Data.Entities.EntityAttributeProperties.Required, 4),
			new Renvolia.Data.Entities.EntityAttribute<int>(7, "Depth", Renvolia.Data.Entities.EntityAttributeProperties.Required, 4),
			new Renvolia.Data.Entities.EntityAttribute<string>(8, "Reserved1", Renvolia.Data.Entities.EntityAttributeProperties.AllowNull, 255),
			new Renvolia.Data.Entities.EntityAttribute<string>(9, "Reserved2", Renvolia.Data.Entities.EntityAttributeProperties.AllowNull, 255),
			new Renvolia.Data.Entities.EntityAttribute<string>(10, "Reserved3", Renvolia.Data.Entities.EntityAttributeProperties.AllowNull, 255),
			new Renvolia.Data.Entities.EntityAttribute<string>(11, "Reserved4", Renvolia.Data.Entities.EntityAttributeProperties.AllowNull, 255),
			new Renvolia.Data.Entities.EntityAttribute<string>(12, "Reserved5", Renvolia.Data.Entities.EntityAttributeProperties.AllowNull, 255),
			new Renvolia.Data.Entities.EntityAttribute<string>(13, "LoginCreation", Renvolia.Data.Entities.EntityAttributeProperties.None, 255),
			new Renvolia.Data.Entities.EntityAttribute<System.DateTime>(14, "DateCreation", Renvolia.Data.Entities.EntityAttributeProperties.Required, 8),
			new Renvolia.Data.Entities.EntityAttribute<string>(15, "LoginLastUpdate", Renvolia.Data.Entities.EntityAttributeProperties.AllowNull, 255),
			new Renvolia.Data.Entities.EntityAttribute<System.DateTime?>(16, "DateLastUpdate", Renvolia.Data.Entities.EntityAttributeProperties.AllowNull | Renvolia.Data.Entities.EntityAttributeProperties.Required, 8),
			new Renvolia.Data.Entities.EntityAttribute<int?>(17, "MovedFlag", Renvolia.Data.Entities.EntityAttributeProperties.AllowNull | Renvolia.Data.Entities.EntityAttributeProperties.Required, 4),
		};

		internal static readonly Renvolia.Data.Entities.IEntityRelationship[] RelationshipsDefinition = new Renvolia.Data.Entities.IEntityRelationship[]
		{
		};

		/// <summary>Sous-Type d'entité pour l'entité 'BillingCodes'</summary>
		public sealed class AttributeNames
		{

			/// <summary>Métadonnées pour l'attribut BillingCodes.Value</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Value => AttributesDefinition[0];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Label</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Label => AttributesDefinition[1];
			/// <summary>Métadonnées pour l'attribut BillingCodes.IsDeleted</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition IsDeleted => AttributesDefinition[2];
			/// <summary>Métadonnées pour l'attribut BillingCodes.HasParentDeleted</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition HasParentDeleted => AttributesDefinition[3];
			/// <summary>Métadonnées pour l'attribut BillingCodes.IsSelectable</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition IsSelectable => AttributesDefinition[4];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Left</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Left => AttributesDefinition[5];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Right</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Right => AttributesDefinition[6];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Depth</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Depth => AttributesDefinition[7];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Reserved1</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Reserved1 => AttributesDefinition[8];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Reserved2</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Reserved2 => AttributesDefinition[9];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Reserved3</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Reserved3 => AttributesDefinition[10];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Reserved4</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Reserved4 => AttributesDefinition[11];
			/// <summary>Métadonnées pour l'attribut BillingCodes.Reserved5</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition Reserved5 => AttributesDefinition[12];
			/// <summary>Métadonnées pour l'attribut BillingCodes.LoginCreation</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition LoginCreation => AttributesDefinition[13];
			/// <summary>Métadonnées pour l'attribut BillingCodes.DateCreation</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition DateCreation => AttributesDefinition[14];
			/// <summary>Métadonnées pour l'attribut BillingCodes.LoginLastUpdate</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition LoginLastUpdate => AttributesDefinition[15];
			/// <summary>Métadonnées pour l'attribut BillingCodes.DateLastUpdate</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition DateLastUpdate => AttributesDefinition[16];
			/// <summary>Métadonnées pour l'attribut BillingCodes.MovedFlag</summary>
			public Renvolia.Data.Entities.IEntityAttributeDefinition MovedFlag => AttributesDefinition[17];

			public static readonly AttributeNames Instance = new AttributeNames();
			public AttributeNames()
			{ }
		}

		/// <summary>Sous-Type d'entité pour l'entité 'BillingCodes'</summary>
		public sealed class RelationshipNames
		{

			public static readonly RelationshipNames Instance = new RelationshipNames();
			public RelationshipNames()
			{ }
		}
	
		public static readonly BillingCodes51Type Instance = new BillingCodes51Type();
	}

}
