namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using System.Data.Common;
	using System.CodeDom.Compiler;
	using System.Diagnostics.CodeAnalysis;

	using Renvolia;
	using Renvolia.Collections;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	using JetBrains.Annotations;

	#region public sealed class Transactions42Table : IdentityBasedEntityStore

	/// <summary>Table containing the entities T:Renvolia.Watchdoc.Statistics.Entities.V42.Transaction42Entity</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema(@"transactions", SerializedSchema = @"#trID!|trDOMAIN|trUSER|trFROM|trCARDID|%trCOST|%trBEFORE|%trAFTER|trTO|@trDATE|#trCODE|trIP|trAGENT|#trCANCELED|?trBROKEN|trERROR|#trLINKED|trFULLNAME|#trMOVED|#trSOURCEID", Version = 10, FieldPrefix = @"tr")]
	public sealed class Transactions42Table : IdentityBasedEntityStore<Transaction42Entity>
	{
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Id"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyId = "trID";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Domain"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyDomain = "trDOMAIN";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.User"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyUser = "trUSER";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.From"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyFrom = "trFROM";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.CardId"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyCardId = "trCARDID";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Cost"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyCost = "trCOST";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Before"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyBefore = "trBEFORE";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.After"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyAfter = "trAFTER";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.To"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyTo = "trTO";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Date"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyDate = "trDATE";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Code"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyCode = "trCODE";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Ip"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyIp = "trIP";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Agent"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyAgent = "trAGENT";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Canceled"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyCanceled = "trCANCELED";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.IsBroken"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyIsBroken = "trBROKEN";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Error"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyError = "trERROR";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.Linked"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyLinked = "trLINKED";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.FullName"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyFullName = "trFULLNAME";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.MovedFlag"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertyMovedFlag = "trMOVED";
		/// <summary>Name of the column for field <see cref="Transaction42Entity.SourceId"/></summary>
		[PublicAPI]
		public const string ColumnNameForPropertySourceId = "trSOURCEID";

		/// <summary>List of columns of the table "Transaction"</summary>
		public static readonly string[] Columns = new[] { "trID", "trDOMAIN", "trUSER", "trFROM", "trCARDID", "trCOST", "trBEFORE", "trAFTER", "trTO", "trDATE", "trCODE", "trIP", "trAGENT", "trCANCELED", "trBROKEN", "trERROR", "trLINKED", "trFULLNAME", "trMOVED", "trSOURCEID" };

		/// <summary>Create a new repository of type <see cref="Transactions42Table"/></summary>
		/// <param name="repository">Repository that owns this instance</param>
		public Transactions42Table([JetBrains.Annotations.NotNull] EntitySqlRepository repository)
			: base(repository, "trID")
		{ }

		/// <summary>Create a repository of type <see cref="Transactions42Table"/> using an existing one as a template</summary>
		/// <param name="source">Source instance used to initialize the new repository</param>
		/// <param name="repository">Repository that owns this instance</param>
		internal Transactions42Table([JetBrains.Annotations.NotNull] Transactions42Table source, [JetBrains.Annotations.NotNull] EntitySqlRepository repository)
			: base(source, repository)
		{ }

		/// <summary>Get a <see cref="SqlSelectQuery">SELECT query</see> that returns the content of the row corresponding to this instance</summary>
		/// <param name="proxy">Proxy to the database used to create the database bo initialize the query. The query can later be executed with this instance</param>
		/// <param name="entity">Entity instance (bound or not) that contains the primary key for the row to select</param>
		/// <returns>SQL query correctly initialized and ready to be executed (but might not have been prepared yet).</returns>
		public override SqlSelectQuery GetSelectOneQuery([JetBrains.Annotations.NotNull] SqlProxy proxy, [JetBrains.Annotations.NotNull] Transaction42Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(Transactions42Table.ColumnNameForPropertyId, entity.Id);
			return query;
		}

		/// <summary>Get an <see cref="SqlInsertQuery">INSERT</see> command to inserts a new row using the content of this instance, using a pre-existing value for the primary key</summary>
		/// <param name="proxy">Proxy to the database used to create the database bo initialize the query. The query can later be executed with this instance</param>
		/// <param name="entity">Entity containing the data and primary key to insert</param>
		/// <returns>SQL query correctly initialized and ready to be executed (but might not have been prepared yet).</returns>
		public override SqlInsertQuery GetInsertQuery([JetBrains.Annotations.NotNull] SqlProxy proxy, [JetBrains.Annotations.NotNull] Transaction42Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 20;
			query.FirstIsSeed = true;
			query.AddValueAscii(entity.Domain, 64);
			query.AddValue(entity.User, 255);
			query.AddValueAscii(entity.From, 16);
			query.AddValue(entity.CardId, 255);
			query.AddValue(entity.Cost);
			query.AddValue(entity.Before);
			query.AddValue(entity.After);
			query.AddValueAscii(entity.To, 64);
			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.Code);
			query.AddValueAscii(entity.Ip, 16);
			query.AddValueAscii(entity.Agent, 255);
			query.AddValue(entity.Canceled);
			query.AddValue(entity.IsBroken);
			query.AddValue(entity.Error, 255);
			query.AddValue(entity.Linked);
			query.AddValue(entity.FullName, 255);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);
			return query;
		}

		/// <summary>Get an <see cref="SqlInsertQuery">INSERT</see> command to inserts a new row using the content of this instance, and returning the value of the new primary key.</summary>
		/// <param name="proxy">Proxy to the database used to create the database bo initialize the query. The query can later be executed with this instance</param>
		/// <param name="entity">Entity containing the data to insert</param>
		/// <returns>SQL query correctly initialized and ready to be executed (but might not have been prepared yet).</returns>
		public override SqlInsertQuery GetInsertWithIdentityQuery([JetBrains.Annotations.NotNull] SqlProxy proxy, [JetBrains.Annotations.NotNull] Transaction42Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 20;
			query.AddField(Transactions42Table.ColumnNameForPropertyId);
			query.AddField(Transactions42Table.ColumnNameForPropertyDomain);
			query.AddField(Transactions42Table.ColumnNameForPropertyUser);
			query.AddField(Transactions42Table.ColumnNameForPropertyFrom);
			query.AddField(Transactions42Table.ColumnNameForPropertyCardId);
			query.AddField(Transactions42Table.ColumnNameForPropertyCost);
			query.AddField(Transactions42Table.ColumnNameForPropertyBefore);
			query.AddField(Transactions42Table.ColumnNameForPropertyAfter);
			query.AddField(Transactions42Table.ColumnNameForPropertyTo);
			query.AddField(Transactions42Table.ColumnNameForPropertyDate);
			query.AddField(Transactions42Table.ColumnNameForPropertyCode);
			query.AddField(Transactions42Table.ColumnNameForPropertyIp);
			query.AddField(Transactions42Table.ColumnNameForPropertyAgent);
			query.AddField(Transactions42Table.ColumnNameForPropertyCanceled);
			query.AddField(Transactions42Table.ColumnNameForPropertyIsBroken);
			query.AddField(Transactions42Table.ColumnNameForPropertyError);
			query.AddField(Transactions42Table.ColumnNameForPropertyLinked);
			query.AddField(Transactions42Table.ColumnNameForPropertyFullName);
			query.AddField(Transactions42Table.ColumnNameForPropertyMovedFlag);
			query.AddField(Transactions42Table.ColumnNameForPropertySourceId);
			query.AddValueOrNULL(entity.Id, -1L);
			query.AddValueAscii(entity.Domain, 64);
			query.AddValue(entity.User, 255);
			query.AddValueAscii(entity.From, 16);
			query.AddValue(entity.CardId, 255);
			query.AddValue(entity.Cost);
			query.AddValue(entity.Before);
			query.AddValue(entity.After);
			query.AddValueAscii(entity.To, 64);
			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.Code);
			query.AddValueAscii(entity.Ip, 16);
			query.AddValueAscii(entity.Agent, 255);
			query.AddValue(entity.Canceled);
			query.AddValue(entity.IsBroken);
			query.AddValue(entity.Error, 255);
			query.AddValue(entity.Linked);
			query.AddValue(entity.FullName, 255);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.SourceId);
			return query;
		}

		/// <summary>Get an <see cref="SqlUpdateQuery">UPDATE</see> command to update all the modified fields of the table with the online content of the instance</summary>
		/// <param name="proxy">Proxy to the database used to create the database bo initialize the query. The query can later be executed with this instance</param>
		/// <param name="entity">Entity containing the data and primary key to update</param>
		/// <returns>SQL query correctly initialized and ready to be executed (but might not have been prepared yet).</returns>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery([JetBrains.Annotations.NotNull] SqlProxy proxy, [JetBrains.Annotations.NotNull] Transaction42Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, before: null);
		}

		/// <summary>Get an <see cref="SqlUpdateQuery">UPDATE</see> command to update all the modified fields of the table with the online content of the instance</summary>
		/// <param name="proxy">Proxy to the database used to create the database bo initialize the query. The query can later be executed with this instance</param>
		/// <param name="entity">Entity containing the data and primary key to update</param>
		/// <param name="previousState">Previous state of the entity, to compare and detect changes</param>
		/// <returns>SQL query correctly initialized and ready to be executed (but might not have been prepared yet).</returns>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery([JetBrains.Annotations.NotNull] SqlProxy proxy, [JetBrains.Annotations.NotNull] Transaction42Entity entity, [JetBrains.Annotations.NotNull] Transaction42Entity previousState)
		{
			Contract.NotNull(previousState);
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		/// <summary>Returns the SQL command used to update values in the database (all or only modified ones)</summary>
		/// <param name="proxy">Proxy to the database used to create the database bo initialize the query. The query can later be executed with this instance</param>
		/// <param name="entity">Entity functioning as the "online" state</param>
		/// <param name="before">Entity functioning as the "before" state (null to update all fields)</param>
		/// <returns>UPDATE SQL query that needs to be initialized and executed</returns>
		private SqlUpdateQuery CreateUpdateQuery([JetBrains.Annotations.NotNull] SqlProxy proxy, [JetBrains.Annotations.NotNull] Transaction42Entity entity, Transaction42Entity before)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateUpdateQuery(this);
			bool includeAll = before == null;
			query.ValuesCountHint = includeAll ? 20 : 5;
			if (includeAll || entity.Domain != before.Domain) query.AddSetValueAscii(Transactions42Table.ColumnNameForPropertyDomain, entity.Domain, 64);
			if (includeAll || entity.User != before.User) query.AddSetValue(Transactions42Table.ColumnNameForPropertyUser, entity.User, 255);
			if (includeAll || entity.From != before.From) query.AddSetValueAscii(Transactions42Table.ColumnNameForPropertyFrom, entity.From, 16);
			if (includeAll || entity.CardId != before.CardId) query.AddSetValue(Transactions42Table.ColumnNameForPropertyCardId, entity.CardId, 255);
			if (includeAll || entity.Cost != before.Cost) query.AddSetValue(Transactions42Table.ColumnNameForPropertyCost, entity.Cost);
			if (includeAll || entity.Before != before.Before) query.AddSetValue(Transactions42Table.ColumnNameForPropertyBefore, entity.Before);
			if (includeAll || entity.After != before.After) query.AddSetValue(Transactions42Table.ColumnNameForPropertyAfter, entity.After);
			if (includeAll || entity.To != before.To) query.AddSetValueAscii(Transactions42Table.ColumnNameForPropertyTo, entity.To, 64);
			if (includeAll || entity.Date != before.Date) query.AddSetValue(Transactions42Table.ColumnNameForPropertyDate, entity.Date);
			if (includeAll || entity.Code != before.Code) query.AddSetValue(Transactions42Table.ColumnNameForPropertyCode, entity.Code);
			if (includeAll || entity.Ip != before.Ip) query.AddSetValueAscii(Transactions42Table.ColumnNameForPropertyIp, entity.Ip, 16);
			if (includeAll || entity.Agent != before.Agent) query.AddSetValueAscii(Transactions42Table.ColumnNameForPropertyAgent, entity.Agent, 255);
			if (includeAll || entity.Canceled != before.Canceled) query.AddSetValue(Transactions42Table.ColumnNameForPropertyCanceled, entity.Canceled);
			if (includeAll || entity.IsBroken != before.IsBroken) query.AddSetValue(Transactions42Table.ColumnNameForPropertyIsBroken, entity.IsBroken);
			if (includeAll || entity.Error != before.Error) query.AddSetValue(Transactions42Table.ColumnNameForPropertyError, entity.Error, 255);
			if (includeAll || entity.Linked != before.Linked) query.AddSetValue(Transactions42Table.ColumnNameForPropertyLinked, entity.Linked);
			if (includeAll || entity.FullName != before.FullName) query.AddSetValue(Transactions42Table.ColumnNameForPropertyFullName, entity.FullName, 255);
			if (includeAll || entity.MovedFlag != before.MovedFlag) query.AddSetValue(Transactions42Table.ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (includeAll || entity.SourceId != before.SourceId) query.AddSetValue(Transactions42Table.ColumnNameForPropertySourceId, entity.SourceId);

			if (!query.HasValues)
			{ // nothing to update ?!
				return null;
			}

			if (before != null && entity.Id != before.Id)
			{
				throw new InvalidOperationException(String.Concat("Cannot update entity Transaction because primary key 'Id' has changed from '", before.Id.ToString(), "' to '", entity.Id.ToString(), "'!"));
			}
			query.AddWhereEQ(Transactions42Table.ColumnNameForPropertyId, entity.Id);


			return query;
		}

		/// <summary>Returns a new instance of an entity, deserialized from a DataReader</summary>
		public override Transaction42Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Returns a new instance of an entity, deserialized from a DataReader</summary>
		/// <returns>Item loaded from the DataReader</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="reader"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="reader"/> does not contain all the columns of the entity type</exception>
		public static Transaction42Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader);
			if (reader.FieldCount != 20) throw new ArgumentException("Expecting 20 fields (got " + reader.FieldCount + "). Check that you are reading from a Transaction table, and that the Database version is correct", nameof(reader));

			var entity = new Transaction42Entity();
			entity.Id = SqlHelper.GetFieldLong(reader, 0, -1L);
			entity.Domain = SqlHelper.GetFieldString(reader, 1, null);
			entity.User = SqlHelper.GetFieldString(reader, 2, null);
			entity.From = SqlHelper.GetFieldString(reader, 3, null);
			entity.CardId = SqlHelper.GetFieldString(reader, 4, null);
			entity.Cost = SqlHelper.GetFieldDouble(reader, 5, 0d);
			entity.Before = SqlHelper.GetFieldDouble(reader, 6, 0d);
			entity.After = SqlHelper.GetFieldDouble(reader, 7, 0d);
			entity.To = SqlHelper.GetFieldString(reader, 8, null);
			entity.Date = SqlHelper.GetFieldDate(reader, 9, DateTime.MinValue);
			entity.Code = SqlHelper.GetFieldInt(reader, 10, 0);
			entity.Ip = SqlHelper.GetFieldString(reader, 11, null);
			entity.Agent = SqlHelper.GetFieldString(reader, 12, null);
			entity.Canceled = SqlHelper.GetFieldLongNullable(reader, 13, default(long?));
			entity.IsBroken = SqlHelper.GetFieldBool(reader, 14, false);
			entity.Error = SqlHelper.GetFieldString(reader, 15, null);
			entity.Linked = SqlHelper.GetFieldLongNullable(reader, 16, default(long?));
			entity.FullName = SqlHelper.GetFieldString(reader, 17, null);
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 18, default(int?));
			entity.SourceId = SqlHelper.GetFieldLongNullable(reader, 19, default(long?));
			return entity;
		}

		/// <summary>Gets the column index (in the <see cref="Transactions42Table.Columns"/> array) for a column with a specific name</summary>
		/// <exception cref="ArgumentException">If <paramref name="columnName"/> is not valid</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName);
			switch (columnName)
			{
				case Transactions42Table.ColumnNameForPropertyId: return 0;
				case Transactions42Table.ColumnNameForPropertyDomain: return 1;
				case Transactions42Table.ColumnNameForPropertyUser: return 2;
				case Transactions42Table.ColumnNameForPropertyFrom: return 3;
				case Transactions42Table.ColumnNameForPropertyCardId: return 4;
				case Transactions42Table.ColumnNameForPropertyCost: return 5;
				case Transactions42Table.ColumnNameForPropertyBefore: return 6;
				case Transactions42Table.ColumnNameForPropertyAfter: return 7;
				case Transactions42Table.ColumnNameForPropertyTo: return 8;
				case Transactions42Table.ColumnNameForPropertyDate: return 9;
				case Transactions42Table.ColumnNameForPropertyCode: return 10;
				case Transactions42Table.ColumnNameForPropertyIp: return 11;
				case Transactions42Table.ColumnNameForPropertyAgent: return 12;
				case Transactions42Table.ColumnNameForPropertyCanceled: return 13;
				case Transactions42Table.ColumnNameForPropertyIsBroken: return 14;
				case Transactions42Table.ColumnNameForPropertyError: return 15;
				case Transactions42Table.ColumnNameForPropertyLinked: return 16;
				case Transactions42Table.ColumnNameForPropertyFullName: return 17;
				case Transactions42Table.ColumnNameForPropertyMovedFlag: return 18;
				case Transactions42Table.ColumnNameForPropertySourceId: return 19;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity Transaction", nameof(columnName));
			}
		}

		/// <summary>Gets the column name, in the Transaction table, for a column with a specific name</summary>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index"/> is not valid</exception>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return Columns[Transactions42Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var res = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				res[i] = Columns[Transactions42Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return res;
		}

	}

	#endregion

	#region public sealed class Transactions42Type : EntityType

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Transactions42Type : EntityType<Transaction42Entity>
	{
		private Transactions42Type()
			: base("Transactions", "Transaction", AttributesDefinition, RelationshipsDefinition)
		{ }

		#region Attributes...

		public sealed class AttributeNames
		{
			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Id
			{
				get { return AttributesDefinition[0]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Domain
			{
				get { return AttributesDefinition[1]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition User
			{
				get { return AttributesDefinition[2]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition From
			{
				get { return AttributesDefinition[3]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition CardId
			{
				get { return AttributesDefinition[4]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Cost
			{
				get { return AttributesDefinition[5]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Before
			{
				get { return AttributesDefinition[6]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition After
			{
				get { return AttributesDefinition[7]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition To
			{
				get { return AttributesDefinition[8]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Date
			{
				get { return AttributesDefinition[9]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Code
			{
				get { return AttributesDefinition[10]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Ip
			{
				get { return AttributesDefinition[11]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Agent
			{
				get { return AttributesDefinition[12]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Canceled
			{
				get { return AttributesDefinition[13]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition IsBroken
			{
				get { return AttributesDefinition[14]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Error
			{
				get { return AttributesDefinition[15]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition Linked
			{
				get { return AttributesDefinition[16]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition FullName
			{
				get { return AttributesDefinition[17]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition MovedFlag
			{
				get { return AttributesDefinition[18]; }
			}

			[JetBrains.Annotations.NotNull]
			public IEntityAttributeDefinition SourceId
			{
				get { return AttributesDefinition[19]; }
			}

			[JetBrains.Annotations.NotNull]
			public static readonly AttributeNames Instance = new AttributeNames();

		}

		[JetBrains.Annotations.NotNull]
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] {
			new EntityAttribute<long>(0, "Id", EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.Numeric, 8),
			new EntityAttribute<string>(1, "Domain", EntityAttributeProperties.Ascii, 64),
			new EntityAttribute<string>(2, "User", EntityAttributeProperties.None, 255),
			new EntityAttribute<string>(3, "From", EntityAttributeProperties.Ascii, 16),
			new EntityAttribute<string>(4, "CardId", EntityAttributeProperties.None, 255),
			new EntityAttribute<double>(5, "Cost", EntityAttributeProperties.Numeric, 8),
			new EntityAttribute<double>(6, "Before", EntityAttributeProperties.Numeric, 8),
			new EntityAttribute<double>(7, "After", EntityAttributeProperties.Numeric, 8),
			new EntityAttribute<string>(8, "To", EntityAttributeProperties.Ascii, 64),
			new EntityAttribute<System.DateTime>(9, "Date", EntityAttributeProperties.Numeric, 8),
			new EntityAttribute<int>(10, "Code", EntityAttributeProperties.Numeric, 4),
			new EntityAttribute<string>(11, "Ip", EntityAttributeProperties.Ascii, 16),
			new EntityAttribute<string>(12, "Agent", EntityAttributeProperties.Ascii, 255),
			new EntityAttribute<System.Nullable<long>>(13, "Canceled", EntityAttributeProperties.Nullable | EntityAttributeProperties.Numeric, 8),
			new EntityAttribute<bool>(14, "IsBroken", EntityAttributeProperties.Numeric, 1),
			new EntityAttribute<string>(15, "Error", EntityAttributeProperties.None, 255),
			new EntityAttribute<System.Nullable<long>>(16, "Linked", EntityAttributeProperties.Nullable | EntityAttributeProperties.Numeric, 8),
			new EntityAttribute<string>(17, "FullName", EntityAttributeProperties.None, 255),
			new EntityAttribute<System.Nullable<int>>(18, "MovedFlag", EntityAttributeProperties.Nullable | EntityAttributeProperties.Numeric, 4),
			new EntityAttribute<System.Nullable<long>>(19, "SourceId", EntityAttributeProperties.Nullable | EntityAttributeProperties.Numeric, 8),
		};

		[JetBrains.Annotations.NotNull]
		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}

		#endregion

		#region Relationships...

		public sealed class RelationshipNames
		{
			[JetBrains.Annotations.NotNull]
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		[JetBrains.Annotations.NotNull]
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

		[JetBrains.Annotations.NotNull]
		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}

		#endregion

		[JetBrains.Annotations.NotNull]
		public static readonly Transactions42Type Instance = new Transactions42Type();
	}

	#endregion

}
