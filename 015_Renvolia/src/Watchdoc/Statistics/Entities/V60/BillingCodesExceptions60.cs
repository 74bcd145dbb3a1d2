#pragma warning disable 1591
namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	#region BillingCodesExceptions60Table...

	/// <summary>Store that contains the entity
	/// <see cref="BillingCodesExceptions60Entity"/>
	/// </summary>
	/// <remarks>
	/// This store is protected against sql injections!<br></br>
	/// Do not remove those protections using <b>GetUnsafe...</b> methods unless you know what you are doing!
	/// </remarks>
    [global::System.Serializable]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    [global::Renvolia.Data.Entities.EntitySqlSchemaAttribute("billingcodesexceptions", Version = 10, FieldPrefix = "bce", SerializedSchema = "bceOBJECTNAME!|bceBILLINGCODE!|#bceOBJECTTYPE!|?bceALLOWED")]
	public sealed class BillingCodesExceptions60Table : global::Renvolia.Data.Entities.EntityStore<global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity>
	{

		/// <summary>
		/// These names carry the "bce" prefix declared as FieldPrefix in the schema attribute.
		/// Their order in Columns defines the column indexes 0 to 3 used throughout.
		/// </summary>
		public const string ColumnNameForPropertyObjectName = "bceOBJECTNAME";
		public const string ColumnNameForPropertyBillingCode = "bceBILLINGCODE";
		public const string ColumnNameForPropertyObjectType = "bceOBJECTTYPE";
		public const string ColumnNameForPropertyIsAllowed = "bceALLOWED";

		/// <summary>
		/// Create a new Billingcodesexceptions store in this repository
		/// </summary>
		/// <param name="repository">The repository that contains the store</param>
		public BillingCodesExceptions60Table(global::Renvolia.Data.Entities.EntitySqlRepository repository)
            : base(repository)
		{
		}

        internal BillingCodesExceptions60Table(BillingCodesExceptions60Table source, global::Renvolia.Data.Entities.EntitySqlRepository repository)
            : base(source, repository)
        {
        }

		#region Sql Methods...

		/// <summary>
		/// Prepares a query that will look up an entity using it's <see caption="Primary key">Primary key</see>
		/// </summary>
		/// <param name="proxy">Proxy that will be used to execute the query</param>
		/// <param name="entity">Instance of an entity that will provide the lookup values</param>
		/// <returns>Select query that can be customized. The query values should NOT be changed</returns>
		public override global::Renvolia.Data.SqlSelectQuery GetSelectOneQuery(global::Renvolia.Data.SqlProxy proxy, global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity entity)
		{
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			// "*" returns every column in table order. FromReader depends on that, requiring
			// exactly 4 fields in the order ObjectName, BillingCode, ObjectType, IsAllowed.
			global::Renvolia.Data.SqlSelectQuery query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			query.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			query.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);
			return query;
		}

		/// <summary>
		/// Prepares a query that will insert the values of the entity as a new row in database
		/// </summary>
		/// <param name="proxy">Proxy that will be used to execute the query</param>
		/// <param name="entity">Instance of an entity that will be used to populate the query values</param>
		/// <returns>Insert query that can be customized. All the values (Including unitialized ones) will be included in the query</returns>
		public override global::Renvolia.Data.SqlInsertQuery GetInsertQuery(global::Renvolia.Data.SqlProxy proxy, global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity entity)
		{
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			global::Renvolia.Data.SqlInsertQuery query = proxy.CreateInsertQuery(this);
			// Matches the four AddValue calls below; it must change if a column is added.
			query.FieldsCountHint = 4;
            // The values are added positionally in schema column order, so this order must match
            // Columns. The lengths 128 and 255 are the sizes declared for the two string keys.
            query.AddValue(entity.ObjectName, 128);
            query.AddValue(entity.BillingCode, 255);
            query.AddValue(entity.ObjectType);
            query.AddValue(entity.IsAllowed);
            return query;
		}

		/// <summary>
		/// Prepares a query that will delete the entity from the Database
		/// </summary>
		/// <param name="proxy">Proxy that will be used to execute the query</param>
		/// <param name="entity">Instance of an entity that will provide the lookup values</param>
		/// <returns>Delete query that can be customized. The query values should NOT be changed</returns>
		public override global::Renvolia.Data.SqlDeleteQuery GetDeleteQuery(global::Renvolia.Data.SqlProxy proxy, global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity entity)
		{
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			global::Renvolia.Data.SqlDeleteQuery query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			query.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			query.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);
            return query;
		}

		/// <summary>
		/// Prepares a query that will update ALL the fields of an existing entity in database, using it's primary key
		/// </summary>
		/// <param name="proxy"></param>
		/// <param name="entity"></param>
		/// <returns></returns>
		public override global::Renvolia.Data.SqlUpdateQuery GetUpdateAllFieldsQuery(global::Renvolia.Data.SqlProxy proxy, global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity entity)
		{
			// Passing null as the previous state makes CreateUpdateQuery set every non-key column.
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>
		/// Prepares a query that will update ONLY the fields of an existing entity in database, using it's primary key, that have changed
		/// </summary>
		/// <param name="proxy"></param>
		/// <param name="entity"></param>
		/// <param name="previousState">Previous state of the entity, used to determine if the field has changed</param>
		/// <returns></returns>
		public override global::Renvolia.Data.SqlUpdateQuery GetUpdateModifiedFieldsQuery(global::Renvolia.Data.SqlProxy proxy, global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity entity, global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity previousState)
		{
            // Checked here because a null previous state would otherwise turn this request into a
            // full update without notice.
            global::Renvolia.Diagnostics.Contracts.Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private global::Renvolia.Data.SqlUpdateQuery CreateUpdateQuery(global::Renvolia.Data.SqlProxy proxy, global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity entity, global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity before)
		{
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(proxy, "proxy");
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");

			global::Renvolia.Data.SqlUpdateQuery query = proxy.CreateUpdateQuery(this);
			// A null previous state means a full update, which sets IsAllowed unconditionally.
			// GetUpdateAllFieldsQuery is the only shown caller that passes null.
			bool isComplete = before == null;
			query.ValuesCountHint = 4;

			if (isComplete || entity.IsAllowed != before.IsAllowed)
			{
                query.AddSetValue(ColumnNameForPropertyIsAllowed, entity.IsAllowed);
			}

			// Check if there are actually any changes in this entity
			if (!query.HasValues)
            {
                return null;
            }
			// The key checks below run only after the early return above. With IsAllowed
			// unchanged, the method returns null even if a key field differs from the previous
			// state.
			if (before != null)
			{
				// The WHERE clause is built from the entity's current key values, so a changed key
				// would address a different row. The previous state is compared first so that case
				// throws instead.
				if (entity.ObjectName != before.ObjectName)
				{
					throw new global::System.InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'ObjectName' has changed from '" + before.ObjectName + "' to '" + entity.ObjectName + "'!");
				}
			}
			// The rows are filtered on all three key columns, in the same order as the select and
			// delete queries.
			query.AddWhereEQ(ColumnNameForPropertyObjectName, entity.ObjectName);
			if (before != null)
			{
				if (entity.BillingCode != before.BillingCode)
				{
					throw new global::System.InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'BillingCode' has changed from '" + before.BillingCode + "' to '" + entity.BillingCode + "'!");
				}
			}
			query.AddWhereEQ(ColumnNameForPropertyBillingCode, entity.BillingCode);
			if (before != null)
			{
				if (entity.ObjectType != before.ObjectType)
				{
					throw new global::System.InvalidOperationException("Cannot update entity BillingCodesExceptions because primary key 'ObjectType' has changed from '" + before.ObjectType.ToString() + "' to '" + entity.ObjectType.ToString() + "'!");
				}
			}
			query.AddWhereEQ(ColumnNameForPropertyObjectType, entity.ObjectType);

			return query;
		}

		#endregion

		#region Reader, Serializer, Converter, Json...

		public override global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity LoadItem(global::System.Data.Common.DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>
		/// Builds a new entity from a Database row
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity FromReader(global::System.Data.Common.DbDataReader reader)
		{
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(reader, "reader");

			// A reader with a different column count, such as another table or schema version, is
			// rejected here rather than read at the wrong positions.
			if (reader.FieldCount != 4)
			{
				throw new global::System.ArgumentException("Expecting 4 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a BillingCodesExceptions table, and that the Database version is correct", "reader");
			}

			global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity entity = new global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity();
			// The ordinals 0 to 3 follow the Columns order. A NULL column yields a null string, 0
			// for ObjectType or false for IsAllowed.
			entity.ObjectName = global::Renvolia.Data.SqlHelper.GetFieldString(reader, 0, null);
			entity.BillingCode = global::Renvolia.Data.SqlHelper.GetFieldString(reader, 1, null);
			entity.ObjectType = global::Renvolia.Data.SqlHelper.GetFieldInt(reader, 2, 0);
			entity.IsAllowed = global::Renvolia.Data.SqlHelper.GetFieldBool(reader, 3, false);
			return entity;
		}

		/// <summary>Column names of for this type of entities</summary>
        public static readonly string[] Columns = new string[]
        {
            ColumnNameForPropertyObjectName,
            ColumnNameForPropertyBillingCode,
            ColumnNameForPropertyObjectType,
            ColumnNameForPropertyIsAllowed,
        };

		/// <summary>
		/// Gives the index of a attribute (column name) in the entity's schema
		/// </summary>
		/// <param name="columnName">Name of the column (for example: "bceOBJECTNAME")</param>
		/// <returns>Index of the column (0-based), or <see langword="-1"/> if the name do not exist in the entity's schema</returns>
		/// <exception cref="System.ArgumentException">If <paramref name="columnName"/> is <see langword="null"/></exception>
		/// <exception cref="System.ArgumentException">If the <paramref name="columnName"/> does not exist for an entity of type BillingCodesExceptions</exception>
		public static int GetColumnIndex(string columnName)
		{
            global::Renvolia.Diagnostics.Contracts.Contract.NotNull(columnName, "columnName");
			switch (columnName)
			{
				case ColumnNameForPropertyObjectName: return 0;
				case ColumnNameForPropertyBillingCode: return 1;
				case ColumnNameForPropertyObjectType: return 2;
				case ColumnNameForPropertyIsAllowed: return 3;
				default: throw new global::System.ArgumentException("The column '" + columnName + "' does not exist in entity BillingCodesExceptions", "columnName");
			}
		}

		/// <summary>
		/// Gives the name of the column at the specified index
		/// </summary>
		/// <param name="index">Index of the column (0-based)</param>
		/// <returns>Name of the column (for example: "bceOBJECTNAME")</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If the <paramref name="index"/> is outside the range [0..3]</exception>
		public static string GetColumnName(int index)
		{
			// The bound comes from Columns.Length, so the valid range is 0 to 3.
			if (index < 0 || index >= Columns.Length)
			{
				throw new global::System.ArgumentOutOfRangeException("index", index, "Column index out of range");
			}
            return Columns[index];
		}

		/// <summary>
		/// Return the column name that match the specified entity's property
		/// </summary>
		/// <param name="attributeName">Name of a property of a entity of type BillingCodesExceptions60Type</param>
		/// <returns>Corresponding column name, or <see langword="null"/> if no match was found</returns>
		public static string MapToColumn(string attributeName)
		{
			// The attribute index from the type is used directly as a position in Columns, so both
			// arrays must keep the same order.
			return Columns[BillingCodesExceptions60Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>
		/// Return the column names that match the specified entity's properties
		/// </summary>
		/// <param name="attributeNames">Names of properties of a entity of type BillingCodesExceptions60Type</param>
		/// <returns>Corresponding column names, for each unknown property, <see langword="null"/> is returned in his place.</returns>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] columns = new string[attributeNames.Length];
			for(int i=0; i<attributeNames.Length; i++)
			{
				// Each name is mapped through the same position lookup as MapToColumn. The output
				// array has the same length and order as the input.
				columns[i] = Columns[BillingCodesExceptions60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion
	}
	#endregion

    #region BillingCodesExceptions60Type...

    /// <summary>Environment that describes how to map the entities of type <see cref="BillingCodesExceptions60Entity"/>
    /// </summary>
    /// <remarks>
    /// Usefull to build generic stores.
    /// </remarks>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    public sealed class BillingCodesExceptions60Type : global::Renvolia.Data.Entities.EntityType<global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity>
    {
        private BillingCodesExceptions60Type()
            : base("BillingCodesExceptions", "BillingCodesExceptions", AttributesDefinition, RelationshipsDefinition)
        {
        }

        /// <summary>
        /// Each attribute's index must equal its position in this array and in the table's Columns
        /// array. GetField, SetField, the serializers, MapToColumn and AttributeNames all index by
        /// that position. The sizes 128 and 255 match the lengths passed to AddValue in the insert
        /// query. The three PrimaryKey entries are the fields used by the WHERE clauses, IsSame,
        /// GetHashCode and GetTrackingId.
        /// </summary>
        internal static readonly global::Renvolia.Data.Entities.IEntityAttributeDefinition[] AttributesDefinition = new global::Renvolia.Data.Entities.IEntityAttributeDefinition[]
	    {
            new global::Renvolia.Data.Entities.EntityAttribute<string>(0, "ObjectName", global::Renvolia.Data.Entities.EntityAttributeProperties.PrimaryKey, 128),
            new global::Renvolia.Data.Entities.EntityAttribute<string>(1, "BillingCode", global::Renvolia.Data.Entities.EntityAttributeProperties.PrimaryKey, 255),
            new global::Renvolia.Data.Entities.EntityAttribute<int>(2, "ObjectType", global::Renvolia.Data.Entities.EntityAttributeProperties.PrimaryKey | global::Renvolia.Data.Entities.EntityAttributeProperties.ValueType, 4),
            new global::Renvolia.Data.Entities.EntityAttribute<bool>(3, "IsAllowed", global::Renvolia.Data.Entities.EntityAttributeProperties.ValueType, 1),
	    };

        internal static readonly global::Renvolia.Data.Entities.IEntityRelationship[] RelationshipsDefinition = new global::Renvolia.Data.Entities.IEntityRelationship[]
	    {
        };

        /// <summary>
        /// This must stay below AttributesDefinition and RelationshipsDefinition. Static field
        /// initializers run in textual order, and the constructor passes both arrays to the base
        /// class, so moving this line above them would hand the base null arrays.
        /// </summary>
        public static readonly BillingCodesExceptions60Type Instance = new BillingCodesExceptions60Type();

        public BillingCodesExceptions60Type.AttributeNames Attributes { get { return BillingCodesExceptions60Type.AttributeNames.Instance; } }
        public sealed class AttributeNames
        {
            public global::Renvolia.Data.Entities.IEntityAttributeDefinition ObjectName { get { return BillingCodesExceptions60Type.AttributesDefinition[0]; } }
            public global::Renvolia.Data.Entities.IEntityAttributeDefinition BillingCode { get { return BillingCodesExceptions60Type.AttributesDefinition[1]; } }
            public global::Renvolia.Data.Entities.IEntityAttributeDefinition ObjectType { get { return BillingCodesExceptions60Type.AttributesDefinition[2]; } }
            public global::Renvolia.Data.Entities.IEntityAttributeDefinition IsAllowed { get { return BillingCodesExceptions60Type.AttributesDefinition[3]; } }
            public AttributeNames() { }
            public static readonly BillingCodesExceptions60Type.AttributeNames Instance = new BillingCodesExceptions60Type.AttributeNames();
        }
        public BillingCodesExceptions60Type.RelationshipNames Relationships { get { return BillingCodesExceptions60Type.RelationshipNames.Instance; } }
        public sealed class RelationshipNames
        {
            public RelationshipNames() { }
            public static readonly BillingCodesExceptions60Type.RelationshipNames Instance = new BillingCodesExceptions60Type.RelationshipNames();
        }
    }
    #endregion

	#region BillingCodesExceptions60Entity...

	/// <summary>
	/// Entity that represents... a row in the <b>billingcodesexceptions</b> table<br></br>
	/// </summary>
	[global::System.Serializable]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodesExceptions60Entity : global::Renvolia.Data.Entities.TrackableEntityInfo, global::System.IEquatable<global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity>, global::Renvolia.Data.Entities.IBinarySerializable
	{
		public string ObjectName;
		public string BillingCode;
		public int ObjectType;
		public bool IsAllowed;

		/// <summary>Create a new, empty, Billingcodesexceptions entity</summary>
		public BillingCodesExceptions60Entity()
		{
        }

		/// <summary>Create a copy of a Billingcodesexceptions entity</summary>
		/// <param name="source">Instance to copy</param>
		public BillingCodesExceptions60Entity(BillingCodesExceptions60Entity source)
		{
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
			this.ObjectName = source.ObjectName;
			this.BillingCode = source.BillingCode;
			this.ObjectType = source.ObjectType;
			this.IsAllowed = source.IsAllowed;
        }

        /// <summary>Return a reference to the entity type description</summary>
        /// <returns>Corresponding type description</returns>
        public override global::Renvolia.Data.Entities.IEntityType GetEntityType()
        {
            return Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Type.Instance;
        }

        /// <summary>Environment that describes how to map the entities of type <see cref="BillingCodesExceptions60Entity"/></summary>
        /// <remarks>
        /// This property is ignored when using object serializers such as XML, or when performing operation such as <see cref="Duplicate"/>.
        /// Usefull to build generic stores.
        /// </remarks>
        [global::System.Xml.Serialization.XmlIgnoreAttribute]
        public Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Type EntityType
        {
            get { return Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Type.Instance; }
        }

        /// <summary>Return the name of the type (and table) for this entity</summary>
        /// <returns>"BillingCodesExceptions".</returns>
		public override string GetEntityName()
		{
			return "BillingCodesExceptions";
		}

        /// <summary>Return the number of fields in Eentity</summary>
		public override int GetFieldsCount()
		{
			return 4;
		}

        /// <summary>Return the name of a field, using it's index. (ObjectName, BillingCode, ObjectType, IsAllowed, )</summary>
        /// <param name="index">Index of the field to return</param>
		public override string GetFieldName(int index)
		{
			// The bound 4 is repeated in every index-based accessor and must follow any change to
			// the field count.
			if (index < 0 || index >= 4)
			{
				throw new global::System.ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");
			}
			return BillingCodesExceptions60Type.AttributesDefinition[index].Name;
		}

        /// <summary>Return the data type of a field, using it's index.</summary>
        /// <param name="index">Index of the field to return</param>
		public override global::System.Type GetFieldType(int index)
		{
			if (index < 0 || index >= 4)
			{
				throw new global::System.ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");
			}
			return BillingCodesExceptions60Type.AttributesDefinition[index].Type;
		}

        /// <summary>
        /// Basic reflection method that uses string lookup table to determine which field to read. Use of this method is highly discouraged.
        /// </summary>
        /// <param name="field">member name of the field</param>
        /// <returns><see langword="null"/> when the field has not been initialized.<br></br>
        /// To disginguish between <see langword="null"/> values and <see cref="System.DBNull"/>, use <see cref="EntityInfo.IsFieldNull(int)"/> or <see cref="EntityInfo.GetField(int)"/></returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="field"/> is <see langword="null"/></exception>
		/// <exception cref="System.ArgumentException"><paramref name="field"/> is not the name of a field in entity type BillingCodesExceptions</exception>
		public override object GetField(string field)
		{
			// The field name is resolved to its attribute index, and the value is then read
			// through the index-based accessor.
			return GetField(((BillingCodesExceptions60Type)this.GetEntityType()).GetAttributeIndex(field));
		}

        /// <summary>Basic reflection method used to retrieve the values of the entity's fields</summary>
        /// <param name="index">Index of the field (0-based)</param>
        /// <returns>Value of the <paramref name="index"/>th field.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is invalid (0 and 4).</exception>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 4)
			{
				throw new global::System.ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");
			}

			// Best case scenario: the attribute index is the same as the internal field order
			switch (index)
			{
				case 0: return this.ObjectName;
				case 1: return this.BillingCode;
				case 2: return this.ObjectType;
				case 3: return this.IsAllowed;
				// This is reachable only if the switch and the range check above fall out of step.
				default: throw new global::System.InvalidOperationException("Internal error for BillingCodesExceptions60Entity.GetField(" + index + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 4)
			{
				throw new global::System.ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");
			}
			switch (index)
			{
				case 0: return this.ObjectName;
				case 1: return this.BillingCode;
				// Formatted with XmlEntitySerializer to pair with the parsing in
				// SetFieldFromString.
				case 2: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(ObjectType);
				case 3: return Renvolia.Data.Entities.XmlEntitySerializer.ToString(IsAllowed);
				default: throw new global::System.InvalidOperationException("Internal error for BillingCodesExceptions60Entity.GetField(" + index + ")");
			}
		}

        /// <summary>
        /// Basic reflection method that uses string lookup table to determine which field to write.
        /// </summary>
        /// <param name="field">Name of the field</param>
        /// <param name="value">New value of the field. Use <see langword="null"/> to erase it.</param>
		/// <exception cref="System.ArgumentException">If <paramref name="field"/> is not the name of a field in entity type BillingCodesExceptions60Type</exception>
        public override void SetField(string field, object value)
		{
			// The name is resolved to an index the same way as in GetField, so the same casting
			// rules apply.
			this.SetField(((BillingCodesExceptions60Type)this.GetEntityType()).GetAttributeIndex(field), value);
		}

        /// <summary>Basic reflection method used to set the values of the entity's fields</summary>
        /// <param name="index">Index of the field (0-based)</param>
        /// <param name="value">New value of the field. Use <see langword="null"/> to erase it.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is invalid (0 and 4).</exception>
		/// <exception cref="InvalidCastException"><paramref name="value"/> is of the wrong type.</exception>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 4)
			{
				throw new global::System.ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");
			}

            switch (index)
            {
                case 0: 
                {
                    this.ObjectName = (string)value;
					break;
				}
                case 1: 
                {
                    this.BillingCode = (string)value;
					break;
				}
                case 2: 
                {
                    // A null value resets the field to 0 or false. Any other value must be a boxed
                    // int or bool of exactly that type. A boxed long, for example, throws
                    // InvalidCastException on unboxing.
                    this.ObjectType = (value == null ? 0 : (int)value);
					break;
				}
                case 3: 
                {
					this.IsAllowed = (value == null ? false : (bool)value);
					break;
				}
                default: throw new global::System.InvalidOperationException("Internal error for BillingCodesExceptions60Entity.GetField(" + index + ")");
            }
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 4)
			{
				throw new global::System.ArgumentOutOfRangeException("index", index, "There is only 4 fields in entity BillingCodesExceptions");
			}
			// Null is routed through SetField so that the value-type fields reset to 0 or false
			// instead of being parsed.
			if (value == null)
			{
				this.SetField(index, null);
			}
			else
			{
				switch (index)
				{
					#pragma warning disable 219
					case 0: 
						this.ObjectName = value;
						break;
					case 1: 
						this.BillingCode = value;
						break;
					case 2: 
						// Parsing uses the same serializer as the formatting in GetFieldAsString,
						// so the string conversions round-trip. Both sides must be changed
						// together.
						this.ObjectType = Renvolia.Data.Entities.XmlEntitySerializer.ToInt(value);
						break;
					case 3: 
						this.IsAllowed = Renvolia.Data.Entities.XmlEntitySerializer.ToBool(value);
						break;
					#pragma warning restore 219
					default: throw new global::System.InvalidOperationException("Internal error for BillingCodesExceptions60Entity.SetFieldFromString(" + index + ")");
				}
			}
		}

        /// <summary>
        /// The copy constructor copies each field. Strings are immutable, so sharing their
        /// references does not let one copy change the other.
        /// </summary>
        public override global::Renvolia.Data.Entities.IEntityInfo Copy() { return new global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity(this); }

		/// <summary>Create a copy of this instance</summary>
		/// <returns>New instance identical to this one</returns>
		public global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity Duplicate()
		{
			return new global::Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity(this);
		}

        #region IsSame(...)...

        /// <summary>Tests if an entity is the same as this one.</summary>
        /// <param name="info">Instance to test</param>
		/// <returns><see langword="true"/> if the instances have the same values; otherwise, <see langword="false"/>.</returns>
		/// <remarks>
		/// This method only check the primary key!
		/// </remarks>
        public override bool IsSame(Renvolia.Data.Entities.IEntityInfo info)
        {
			if (info == null)
			{
				return false;
			}
			if (object.ReferenceEquals(this, info))
			{
				return true;
			}
            // Only the three key fields are compared. Two entries that differ only in IsAllowed
            // are the same row here, but they are not Equal.
            BillingCodesExceptions60Entity e = info as BillingCodesExceptions60Entity;
			if ((object)e == null)
			{
				return false;
			}
			if (this.ObjectName != e.ObjectName)
			{
				return false;
			}
			if (this.BillingCode != e.BillingCode)
			{
				return false;
			}
			if (this.ObjectType != e.ObjectType)
			{
				return false;
			}
			return true;
        }
        #endregion

		public override int GetHashCode()
		{
            int hash = 0;
			// The hash uses only the key fields. Entities that are Equal or IsSame therefore share
			// a hash, even when IsAllowed differs. XOR makes the order of the terms irrelevant.
			// ObjectType 3 contributes exactly 3, because an int's hash is its value.
			hash ^= (this.ObjectName == null ? 0 : this.ObjectName.GetHashCode());
			hash ^= (this.BillingCode == null ? 0 : this.BillingCode.GetHashCode());
			hash ^= this.ObjectType.GetHashCode();
            return hash;
		}

        /// <summary>
        /// Check if all of the non-nullable fields have been set
        /// </summary>
		/// <param name="fieldIndex">If the method returns <H>false</H>, the index of the first non-nullable field that was found unset</param>
		/// <returns><see langword="true"/> if all the fields are ok, otherwise <P><see langword="false"/></P></returns>
		/// <seealso cref="EntityInfo.CheckNotNullConstraints()"/>
        protected override bool CheckNotNullConstraints(out int fieldIndex)
        {
			// Only the two string keys are checked, and an empty string counts as unset.
			// ObjectType and IsAllowed are value types and always hold a value. On success
			// fieldIndex is -1.
			if (string.IsNullOrEmpty(this.ObjectName))
			{
				fieldIndex = 0;
				return false;
			}
			if (string.IsNullOrEmpty(this.BillingCode))
			{
				fieldIndex = 1;
				return false;
			}

			fieldIndex = -1;
			return true;
		}

		#region Equals etc...

		/// <summary>Tests if an entity is equal to this one.</summary>
		/// <param name="other">Instance to test</param>
		/// <returns><see langword="true"/> if the instances have the same values; otherwise, <see langword="false"/>.</returns>
		/// <remarks>
		/// This method compare all the entities properties, not just the ids!
		/// </remarks>
		public bool Equals(Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity other)
		{
			// All four fields are compared, unlike IsSame. String == is ordinal and
			// case-sensitive, so "Abc" and "abc" count as different object names.
			return (object)other == (object)this || (
				(object)other != null &&
				this.ObjectName == other.ObjectName &&
				this.BillingCode == other.BillingCode &&
				this.ObjectType == other.ObjectType &&
				this.IsAllowed == other.IsAllowed
			);
		}

		/// <summary>Tests if an entity is the same as in an instance</summary>
		/// <param name="info">Instance to test</param>
		/// <returns>True if the instances have the same values; otherwise, False.</returns>
		public override bool Equals(Renvolia.Data.Entities.IEntityInfo info)
		{
			// Only an instance of this exact entity type can be equal. Any other IEntityInfo, or
			// null, yields false.
			if (object.ReferenceEquals(info, this)) return true;
			Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity e = info as Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity;
			return (object)e != null && this.Equals(e);
		}

		/// <summary>Tests if other instance is equal to this one.</summary>
		/// <param name="obj">Instance to test</param>
		/// <returns>True if the instances have the same values; otherwise, False.</returns>
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj)) return true;
			Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity e = obj as Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity;
			return (object)e != null && this.Equals(e);
		}

		/// <summary>Compares two instances of type <see cref="Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity">BillingCodesExceptions60Entity</see> for equality</summary>
		/// <returns>True if the instances have the same values; otherwise, False.</returns>
		public static bool operator ==(Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity a, Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity b)
		{
			// A null left operand is equal only to a null right operand. Otherwise the comparison
			// goes to the member Equals, which handles a null argument.
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		/// <summary>Compares two instances of type <see cref="Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity">BillingCodesExceptions60Entity</see> for inequality</summary>
		/// <returns>True if the instances have different values; otherwise, False.</returns>
		public static bool operator !=(Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity a, Renvolia.Watchdoc.Statistics.Entities.V60.BillingCodesExceptions60Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}
		#endregion

		#region Serialization...

		void global::Renvolia.Data.Entities.IBinarySerializable.SerializeToBinary(global::Renvolia.Data.Entities.BinarySerializationWriter writer, global::Renvolia.Data.Entities.BinarySerializationMode mode)
		{
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(writer, "writer");
			switch(mode)
			{
				// Compact writes bare values whose position alone identifies the field. Every
				// other mode falls back to the full format, which writes field names.
				case global::Renvolia.Data.Entities.BinarySerializationMode.Compact: SerializeToCompactBinary(writer); break;
				default: SerializeToFullBinary(writer); break;
			}
		}

		void global::Renvolia.Data.Entities.IBinarySerializable.DeserializeFromBinary(global::Renvolia.Data.Entities.BinarySerializationReader reader)
		{
			global::Renvolia.Diagnostics.Contracts.Contract.NotNull(reader, "reader");
			// The mode is taken from the stream rather than from the caller, so an entity is read
			// back in whatever format it was written.
			switch(reader.OpenEntity("BillingCodesExceptions", 4))
			{
				case global::Renvolia.Data.Entities.BinarySerializationMode.Compact: this.DeserializeFromCompactBinary(reader); break;
				default: this.DeserializeFromFullBinary(reader); break;
			}
		}

		private void SerializeToCompactBinary(global::Renvolia.Data.Entities.BinarySerializationWriter writer)
		{
			// The write order here must match the read order in DeserializeFromCompactBinary
			// exactly. Compact data carries no field names to realign on.
			writer.BeginEntity(4);
			writer.Write(this.ObjectName);
			writer.Write(this.BillingCode);
			writer.Write(this.ObjectType);
			writer.Write(this.IsAllowed);
            writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(global::Renvolia.Data.Entities.BinarySerializationReader reader)
		{
			// This read order mirrors SerializeToCompactBinary.
			this.ObjectName = reader.ReadFieldString();
			this.BillingCode = reader.ReadFieldString();
			this.ObjectType = reader.ReadFieldInt();
			this.IsAllowed = reader.ReadFieldBoolean();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(global::Renvolia.Data.Entities.BinarySerializationWriter writer)
		{
			writer.BeginEntity("BillingCodesExceptions", 4);
			writer.WriteField(BillingCodesExceptions60Type.AttributesDefinition[0].Name, this.ObjectName);
			writer.WriteField(BillingCodesExceptions60Type.AttributesDefinition[1].Name, this.BillingCode);
			writer.WriteField(BillingCodesExceptions60Type.AttributesDefinition[2].Name, this.ObjectType);
			// Each field is written under its attribute name, which lets DeserializeFromFullBinary
			// accept the fields in any order.
			writer.WriteField(BillingCodesExceptions60Type.AttributesDefinition[3].Name, this.IsAllowed);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(global::Renvolia.Data.Entities.BinarySerializationReader reader)
		{
            // In the full format, fields are matched by name, so they may arrive in any order. At
            // most 4 are read, and a field absent from the stream keeps its current value on this
            // instance.
            for (int i= 0; i < 4; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null)
				{ // null = EndOfEntity
					return;
				}
				// Field names are resolved through the type's attribute definitions. A name not
				// defined there throws rather than being skipped.
				global::Renvolia.Data.Entities.IEntityAttributeDefinition attr = BillingCodesExceptions60Type.Instance[fieldName];
				if (attr == null)
				{
					throw new global::System.InvalidOperationException("Unknown field '" + fieldName + "'");
				}

				switch(attr.Index)
				{
					case 0:
					{
		                this.ObjectName = reader.ReadFieldString();
						break;
					}
					case 1:
					{
		                this.BillingCode = reader.ReadFieldString();
						break;
					}
					case 2:
					{
		                this.ObjectType = reader.ReadFieldInt();
						break;
					}
					case 3:
					{
						this.IsAllowed = reader.ReadFieldBoolean();
						break;
					}
					default: throw new global::System.InvalidOperationException("Unknown field '" + attr.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion
		#region ToString, GetTrackingId, etc...

		/// <summary>Returns a short representation of this instance</summary>
		/// <returns>String "BillingCodesExceptions:H#" followed by the hash code of the instance</returns>
		public override string ToString()
		{
			// This text is built from the key-only hash, so it does not identify an entity.
			// Different keys can produce the same text.
			return "BillingCodesExceptions:H#" + this.GetHashCode().ToString(global::System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns the unique identifier for this entity instance
		/// </summary>
		/// <returns>Value formated like this "ObjectName:BillingCode:ObjectType"</returns>
		/// <seealso cref="TrackableEntityInfo.GetTrackingId()"/>
		/// <seealso cref="EntityTrackingContext"/>
		public override string GetTrackingId()
		{
			// The id is made from the three key fields joined with ':'. For example, "P1", "B42"
			// and 2 give "P1:B42:2". ObjectType is formatted with the invariant culture so the id
			// does not vary with the thread culture.
			return this.ObjectName + ":" + this.BillingCode + ":" + this.ObjectType.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
		}
		#endregion
	}
	#endregion
}
#pragma warning restore 1591
