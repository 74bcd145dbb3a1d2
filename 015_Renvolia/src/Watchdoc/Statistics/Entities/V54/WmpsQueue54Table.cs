namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
    #region Usings

#pragma warning disable 1591

        using System;
        using System.Diagnostics.CodeAnalysis;
        using System.Diagnostics.Contracts;
        using System.Data.Common;
        using System.ComponentModel;
        using System.Linq;
        using System.Linq.Expressions;
        using Renvolia;
        using Renvolia.Data;
        using Renvolia.Diagnostics.Contracts;
        using Renvolia.Data.Entities;
        using Contract = Renvolia.Diagnostics.Contracts.Contract;

#pragma warning restore 1591

        #endregion


    /// <summary>
    /// The order of names in SerializedSchema is the column order that Columns, GetColumnIndex,
    /// GetInsertQuery and FromReader all use by position. Reordering or inserting a column here
    /// means updating every one of them. The #, ? and @ markers are not part of the column names;
    /// Columns and the ColumnNameFor constants hold the bare names.
    /// </summary>
    [EntitySqlSchema("pnp_queue", Version = 10, FieldPrefix = "que", SerializedSchema = "queID|#queMODELID|#queDRIVERID|queVENDORID|queWDQUEUEID|queWESID|#queSTATUSID|queSERVERID|queSERVERFQDN|queNAME|queFQDN|queIPADDRESS|queLOCATION|queCOMMENT|quePORTNAME|queQUEUENAME|quePRINTINGMODE|queQUALITY|?queISCOLOR|?queISDUPLEX|#queSECURITYMODE|?queISSYNC|@queCREATIONDATE|queCREATIONOPE|@queMODIFICATIONDATE|queMODIFICATIONOPE|@queMOVEDATE|queMOVEOPE|@queSYNCHRONISATIONDATE|queSYNCHRONISATIONOPE|@queDELETIONDATE|queDELETIONOPE")]
    [System.Serializable, System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    public sealed class WmpsQueue54Table : EntityStore<WmpsQueue54Entity>
    {

        #region ColumnNameFor.../ColumnIndexFor...

        /// <summary>Name of the SQL column that stores the queID field (for queries, ...)</summary>
        public const string ColumnNameForPropertyQueueId = "queID";

        /// <summary>Name of the SQL column that stores the queMODELID field (for queries, ...)</summary>
        public const string ColumnNameForPropertyModelId = "queMODELID";

        /// <summary>Name of the SQL column that stores the queDRIVERID field (for queries, ...)</summary>
        public const string ColumnNameForPropertyDriverId = "queDRIVERID";

        /// <summary>Name of the SQL column that stores the queVENDORID field (for queries, ...)</summary>
        public const string ColumnNameForPropertyVendorId = "queVENDORID";

        /// <summary>Name of the SQL column that stores the queWDQUEUEID field (for queries, ...)</summary>
        public const string ColumnNameForPropertyWatchdocQueueId = "queWDQUEUEID";

        /// <summary>Name of the SQL column that stores the queWESID field (for queries, ...)</summary>
        public const string ColumnNameForPropertyWesId = "queWESID";

        /// <summary>Name of the SQL column that stores the queSTATUSID field (for queries, ...)</summary>
        public const string ColumnNameForPropertyStatusId = "queSTATUSID";

        /// <summary>Name of the SQL column that stores the queSERVERID field (for queries, ...)</summary>
        public const string ColumnNameForPropertyServerId = "queSERVERID";

        /// <summary>Name of the SQL column that stores the queSERVERFQDN field (for queries, ...)</summary>
        public const string ColumnNameForPropertyServerFqdn = "queSERVERFQDN";

        /// <summary>Name of the SQL column that stores the queNAME field (for queries, ...)</summary>
        public const string ColumnNameForPropertyName = "queNAME";

        /// <summary>Name of the SQL column that stores the queFQDN field (for queries, ...)</summary>
        public const string ColumnNameForPropertyFqdn = "queFQDN";

        /// <summary>Name of the SQL column that stores the queIPADDRESS field (for queries, ...)</summary>
        public const string ColumnNameForPropertyIpAddress = "queIPADDRESS";

        /// <summary>Name of the SQL column that stores the queLOCATION field (for queries, ...)</summary>
        public const string ColumnNameForPropertyLocation = "queLOCATION";

        /// <summary>Name of the SQL column that stores the queCOMMENT field (for queries, ...)</summary>
        public const string ColumnNameForPropertyComment = "queCOMMENT";

        /// <summary>Name of the SQL column that stores the quePORTNAME field (for queries, ...)</summary>
        public const string ColumnNameForPropertyPortName = "quePORTNAME";

        /// <summary>Name of the SQL column that stores the queQUEUENAME field (for queries, ...)</summary>
        public const string ColumnNameForPropertyQueueName = "queQUEUENAME";

        /// <summary>Name of the SQL column that stores the quePRINTINGMODE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyPrintingMode = "quePRINTINGMODE";

        /// <summary>Name of the SQL column that stores the queQUALITY field (for queries, ...)</summary>
        public const string ColumnNameForPropertyQuality = "queQUALITY";

        /// <summary>Name of the SQL column that stores the queISCOLOR field (for queries, ...)</summary>
        public const string ColumnNameForPropertyIsColor = "queISCOLOR";

        /// <summary>Name of the SQL column that stores the queISDUPLEX field (for queries, ...)</summary>
        public const string ColumnNameForPropertyIsDuplex = "queISDUPLEX";

        /// <summary>Name of the SQL column that stores the queSECURITYMODE field (for queries, ...)</summary>
        public const string ColumnNameForPropertySecurityMode = "queSECURITYMODE";

        /// <summary>Name of the SQL column that stores the queISSYNC field (for queries, ...)</summary>
        public const string ColumnNameForPropertyIsSync = "queISSYNC";

        /// <summary>Name of the SQL column that stores the queCREATIONDATE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyCreationDate = "queCREATIONDATE";

        /// <summary>Name of the SQL column that stores the queCREATIONOPE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyCreationOperation = "queCREATIONOPE";

        /// <summary>Name of the SQL column that stores the queMODIFICATIONDATE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyModificationDate = "queMODIFICATIONDATE";

        /// <summary>Name of the SQL column that stores the queMODIFICATIONOPE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyModificationOperation = "queMODIFICATIONOPE";

        /// <summary>Name of the SQL column that stores the queMOVEDATE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyMoveDate = "queMOVEDATE";

        /// <summary>Name of the SQL column that stores the queMOVEOPE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyMoveOperation = "queMOVEOPE";

        /// <summary>Name of the SQL column that stores the queSYNCHRONISATIONDATE field (for queries, ...)</summary>
        public const string ColumnNameForPropertySynchronisationDate = "queSYNCHRONISATIONDATE";

        /// <summary>Name of the SQL column that stores the queSYNCHRONISATIONOPE field (for queries, ...)</summary>
        public const string ColumnNameForPropertySynchronisationOperation = "queSYNCHRONISATIONOPE";

        /// <summary>Name of the SQL column that stores the queDELETIONDATE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyDeletionDate = "queDELETIONDATE";

        /// <summary>Name of the SQL column that stores the queDELETIONOPE field (for queries, ...)</summary>
        public const string ColumnNameForPropertyDeletionOperation = "queDELETIONOPE";

        // name (possibly quoted) of each columns in the SQL table, ordered by index
        public static readonly string[] Columns = new string[]{"queID", "queMODELID", "queDRIVERID", "queVENDORID", "queWDQUEUEID", "queWESID", "queSTATUSID", "queSERVERID", "queSERVERFQDN", "queNAME", "queFQDN", "queIPADDRESS", "queLOCATION", "queCOMMENT", "quePORTNAME", "queQUEUENAME", "quePRINTINGMODE", "queQUALITY", "queISCOLOR", "queISDUPLEX", "queSECURITYMODE", "queISSYNC", "queCREATIONDATE", "queCREATIONOPE", "queMODIFICATIONDATE", "queMODIFICATIONOPE", "queMOVEDATE", "queMOVEOPE", "queSYNCHRONISATIONDATE", "queSYNCHRONISATIONOPE", "queDELETIONDATE", "queDELETIONOPE"};

        /// <summary>Gets the 0-based index of a column in entity 'WmpsQueue' from a SQL column name (from attribute 'SqlSchemaAttribute' via the mapping 'SerializedSchema')</summary>
        /// <param name="columnName">Name of the SQL column</param>
        /// <returns>Index of the column in the SQL entity's schema</returns>
        public static int GetColumnIndex(string columnName)
        {
            // A null name is rejected here before the switch, so it fails as a null argument
            // rather than as an unknown column.
            Contract.NotNull(columnName, nameof(columnName));
            // The match is exact and case-sensitive, following Columns. For example, "queNAME"
            // returns 9, while "QUENAME" throws.
            switch (columnName)
            {
                case "queID": return 0;
                case "queMODELID": return 1;
                case "queDRIVERID": return 2;
                case "queVENDORID": return 3;
                case "queWDQUEUEID": return 4;
                case "queWESID": return 5;
                case "queSTATUSID": return 6;
                case "queSERVERID": return 7;
                case "queSERVERFQDN": return 8;
                case "queNAME": return 9;
                case "queFQDN": return 10;
                case "queIPADDRESS": return 11;
                case "queLOCATION": return 12;
                case "queCOMMENT": return 13;
                case "quePORTNAME": return 14;
                case "queQUEUENAME": return 15;
                case "quePRINTINGMODE": return 16;
                case "queQUALITY": return 17;
                case "queISCOLOR": return 18;
                case "queISDUPLEX": return 19;
                case "queSECURITYMODE": return 20;
                case "queISSYNC": return 21;
                case "queCREATIONDATE": return 22;
                case "queCREATIONOPE": return 23;
                case "queMODIFICATIONDATE": return 24;
                case "queMODIFICATIONOPE": return 25;
                case "queMOVEDATE": return 26;
                case "queMOVEOPE": return 27;
                case "queSYNCHRONISATIONDATE": return 28;
                case "queSYNCHRONISATIONOPE": return 29;
                case "queDELETIONDATE": return 30;
                case "queDELETIONOPE": return 31;
                default:
                {
                    // Unknown names throw instead of returning -1, so callers never receive an
                    // index that has not been checked.
                    throw new ArgumentException($"The column '{columnName}' does not exist in entity WmpsQueue", nameof(columnName));
                }
            }
        }

        /// <summary>Gets the name of a column from its 0-based index</summary>
        /// <param name="index">Position of the column (0-based)</param>
        /// <returns>Name of the SQL column</returns>
        public static string GetColumnName(int index)
        {
            // The valid range is 0 to Columns.Length - 1, which is 0 to 31. GetColumnName(9)
            // returns "queNAME", the inverse of GetColumnIndex.
            if ((index < 0) || (index >= Columns.Length))
                throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");

            return Columns[index];
        }

        /// <summary>Map the name of an attribute to the name of its associated column, using the relational mapping defined in the table's SerializedSchema</summary>
        /// <param name="attributeName">Attribute name</param>
        /// <returns>Name of the corresponding column in the entity's table</returns>
        public static string MapToColumn(string attributeName)
        {
            // This lookup assumes the attribute index from WmpsQueue54Type is the same as the
            // column's position in Columns. An index outside 0..31 would make the array access
            // throw IndexOutOfRangeException.
            return Columns[WmpsQueue54Type.Instance.GetAttributeIndex(attributeName)];
        }

        /// <summary>Map the name of a set of attribute to the name of their associated columns, using the relational mapping defined in the table's SerializedSchema</summary>
        /// <param name="attributeNames">Attributes names</param>
        /// <returns>Names of the corresponding columns in the entity's table, in the same order as the <paramref name="attributeNames"/> parameter</returns>
        public static string[] MapToColumns(params string[] attributeNames)
        {
            // The result keeps the input's order and length, so duplicate attribute names give
            // duplicate column names. An empty argument list gives an empty array, and a null
            // array fails at Length.
            string[] columns = new string[attributeNames.Length];
            for(int i = 0; i < attributeNames.Length; i++)
            {
                // This uses the same index mapping as MapToColumn, so both methods must change
                // together if attribute and column order ever diverge.
                columns[i] = Columns[WmpsQueue54Type.Instance.GetAttributeIndex(attributeNames[i])];
            }
            return columns;
        }

        #endregion

        /// <summary>
        /// The repository is passed to EntityStore, and this class stores no state of its own.
        /// </summary>
        public WmpsQueue54Table(EntitySqlRepository repository)
            : base(repository)
        {
        }

        /// <summary>Clone constructor (used when migration a SqlRepository to a SqlRepositoryAccessLayer)</summary>
        /// <param name="source">Schema to clone</param>
        /// <param name="repository">Target repository</param>
        internal WmpsQueue54Table(WmpsQueue54Table source, EntitySqlRepository repository)
            : base(source, repository)
        {
        }

        /// <summary>Returns an SQL query to add an entity to the database</summary>
        /// <param name="proxy">SqlProxy used to create the cached queries</param>
        /// <param name="entity">Entity that must be inserted</param>
        /// <returns>SQL query</returns>
        public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, WmpsQueue54Entity entity)
        {
            #region Pre-conditions

            // Both arguments are checked before the proxy creates any query.
            Contract.NotNull(proxy, nameof(proxy));
            Contract.NotNull(entity, nameof(entity));

            #endregion

            SqlInsertQuery query = proxy.CreateInsertQuery(this);
            // This is a hint for the 32 values added below. It should equal Columns.Length.
            query.FieldsCountHint = 32;

            // Values are added by position with no column name, so this sequence must follow
            // Columns exactly. Swapping two lines would write each value into the other's column
            // without any error.
            query.AddValue(entity.QueueId);
            query.AddValue(entity.ModelId);
            query.AddValue(entity.DriverId);
            query.AddValue(entity.VendorId);
            query.AddValue(entity.WatchdocQueueId);
            query.AddValue(entity.WesId);
            query.AddValue(entity.StatusId);
            query.AddValue(entity.ServerId);
            query.AddValue(entity.ServerFqdn);
            // The 64 passed for Name must match the value used in CreateUpdateQuery, or inserted
            // and updated rows would be handled differently.
            query.AddValue(entity.Name, 64);
            query.AddValue(entity.Fqdn);
            query.AddValue(entity.IpAddress);
            query.AddValue(entity.Location);
            query.AddValue(entity.Comment);
            query.AddValue(entity.PortName);
            query.AddValue(entity.QueueName);
            query.AddValue(entity.PrintingMode);
            query.AddValue(entity.Quality);
            query.AddValue(entity.IsColor);
            query.AddValue(entity.IsDuplex);
            query.AddValue(entity.SecurityMode);
            query.AddValue(entity.IsSync);
            // A date equal to DateTime.MinValue is written as SQL NULL. FromReader turns a NULL
            // date back into MinValue, so an unset date survives an insert and reload unchanged.
            query.AddValueOrNULL(entity.CreationDate, DateTime.MinValue);
            query.AddValue(entity.CreationOperation);
            query.AddValueOrNULL(entity.ModificationDate, DateTime.MinValue);
            query.AddValue(entity.ModificationOperation);
            query.AddValueOrNULL(entity.MoveDate, DateTime.MinValue);
            query.AddValue(entity.MoveOperation);
            query.AddValueOrNULL(entity.SynchronisationDate, DateTime.MinValue);
            query.AddValue(entity.SynchronisationOperation);
            query.AddValueOrNULL(entity.DeletionDate, DateTime.MinValue);
            query.AddValue(entity.DeletionOperation);

            return query;
        }

        /// <summary>Returns an SQL query to delete an existing entity in the database</summary>
        /// <param name="proxy">SqlProxy used to create the cached queries</param>
        /// <param name="entity">Entity that must be deleted</param>
        /// <returns>SQL query</returns>
        public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, WmpsQueue54Entity entity)
        {
            #region Pre-conditions

            Contract.NotNull(proxy, nameof(proxy));
            Contract.NotNull(entity, nameof(entity));

            #endregion

            SqlDeleteQuery query = proxy.CreateDeleteQuery(this);
            query.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId);

            return query;
        }

        /// <summary>Returns an SQL query to update all the fields of an existing entity in the database</summary>
        /// <param name="proxy">SqlProxy used to create the cached queries</param>
        /// <param name="entity">Entity that must be updated</param>
        /// <returns>SQL query</returns>
        public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, WmpsQueue54Entity entity)
        {
            // Passing null as the before-state makes CreateUpdateQuery emit a SET for all 32
            // columns, whether or not they changed.
            return CreateUpdateQuery(proxy, entity, null);
        }

        /// <summary>Returns an SQL query to update the modified field of an existing entity in the database</summary>
        /// <param name="proxy">SqlProxy used to create the cached queries</param>
        /// <param name="entity">Entity that must be updated</param>
        /// <param name="previousState">Entity before the modifications that must be persisted</param>
        /// <returns>SQL query</returns>
        public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, WmpsQueue54Entity entity, WmpsQueue54Entity previousState)
        {
            #region Pre-conditions

            // This check is required because CreateUpdateQuery treats a null previous state as a
            // request for a full update. Without it, a missing snapshot would silently rewrite all
            // 32 columns.
            Contract.NotNull(previousState, nameof(previousState));

            #endregion

            return CreateUpdateQuery(proxy, entity, previousState);
        }

        private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, WmpsQueue54Entity entity, WmpsQueue54Entity before)
        {
            #region Pre-conditions

            // Both callers reach this point, so proxy and entity are checked here once for the
            // full and the partial update.
            Contract.NotNull(proxy, nameof(proxy));
            Contract.NotNull(entity, nameof(entity));

            #endregion

            var query = proxy.CreateUpdateQuery(this);

            // A null before-state selects the full update, and in that mode every comparison below
            // is skipped. The comparisons never dereference before when it is null, because full
            // short-circuits the || first.
            bool full = before == null;
            // This value is only a capacity hint. 32 is the column count, and 8 is a guess for a
            // partial update. If only Name and Comment changed, the query carries 2 SET values,
            // which stays within the 8 reserved.
            query.ValuesCountHint = full ? 32 : 8;

            // Each column is included only when its value differs from the before-state. With the
            // string properties, != compares content, so a change between null and an empty string
            // still counts as a difference and produces a SET.
            if (full || entity.QueueId != before.QueueId)
            {
                query.AddSetValue(ColumnNameForPropertyQueueId, entity.QueueId);
            }

            if (full || entity.ModelId != before.ModelId)
            {
                query.AddSetValue(ColumnNameForPropertyModelId, entity.ModelId);
            }

            if (full || entity.DriverId != before.DriverId)
            {
                query.AddSetValue(ColumnNameForPropertyDriverId, entity.DriverId);
            }

            if (full || entity.VendorId != before.VendorId)
            {
                query.AddSetValue(ColumnNameForPropertyVendorId, entity.VendorId);
            }

            if (full || entity.WatchdocQueueId != before.WatchdocQueueId)
            {
                query.AddSetValue(ColumnNameForPropertyWatchdocQueueId, entity.WatchdocQueueId);
            }

            if (full || entity.WesId != before.WesId)
            {
                query.AddSetValue(ColumnNameForPropertyWesId, entity.WesId);
            }

            if (full || entity.StatusId != before.StatusId)
            {
                query.AddSetValue(ColumnNameForPropertyStatusId, entity.StatusId);
            }

            if (full || entity.ServerId != before.ServerId)
            {
                query.AddSetValue(ColumnNameForPropertyServerId, entity.ServerId);
            }

            if (full || entity.ServerFqdn != before.ServerFqdn)
            {
                query.AddSetValue(ColumnNameForPropertyServerFqdn, entity.ServerFqdn);
            }

            if (full || entity.Name != before.Name)
            {
                // Name is the only column given the extra 64 argument, and GetInsertQuery passes
                // the same number. Keep the two in step so that inserts and updates treat Name
                // alike.
                query.AddSetValue(ColumnNameForPropertyName, entity.Name, 64);
            }

            if (full || entity.Fqdn != before.Fqdn)
            {
                query.AddSetValue(ColumnNameForPropertyFqdn, entity.Fqdn);
            }

            if (full || entity.IpAddress != before.IpAddress)
            {
                query.AddSetValue(ColumnNameForPropertyIpAddress, entity.IpAddress);
            }

            if (full || entity.Location != before.Location)
            {
                query.AddSetValue(ColumnNameForPropertyLocation, entity.Location);
            }

            if (full || entity.Comment != before.Comment)
            {
                query.AddSetValue(ColumnNameForPropertyComment, entity.Comment);
            }

            if (full || entity.PortName != before.PortName)
            {
                query.AddSetValue(ColumnNameForPropertyPortName, entity.PortName);
            }

            if (full || entity.QueueName != before.QueueName)
            {
                query.AddSetValue(ColumnNameForPropertyQueueName, entity.QueueName);
            }

            if (full || entity.PrintingMode != before.PrintingMode)
            {
                query.AddSetValue(ColumnNameForPropertyPrintingMode, entity.PrintingMode);
            }

            if (full || entity.Quality != before.Quality)
            {
                query.AddSetValue(ColumnNameForPropertyQuality, entity.Quality);
            }

            if (full || entity.IsColor != before.IsColor)
            {
                query.AddSetValue(ColumnNameForPropertyIsColor, entity.IsColor);
            }

            if (full || entity.IsDuplex != before.IsDuplex)
            {
                query.AddSetValue(ColumnNameForPropertyIsDuplex, entity.IsDuplex);
            }

            if (full || entity.SecurityMode != before.SecurityMode)
            {
                query.AddSetValue(ColumnNameForPropertySecurityMode, entity.SecurityMode);
            }

            if (full || entity.IsSync != before.IsSync)
            {
                query.AddSetValue(ColumnNameForPropertyIsSync, entity.IsSync);
            }

            if (full || entity.CreationDate != before.CreationDate)
            {
                query.AddSetValue(ColumnNameForPropertyCreationDate, entity.CreationDate);
            }

            if (full || entity.CreationOperation != before.CreationOperation)
            {
                query.AddSetValue(ColumnNameForPropertyCreationOperation, entity.CreationOperation);
            }

            if (full || entity.ModificationDate != before.ModificationDate)
            {
                query.AddSetValue(ColumnNameForPropertyModificationDate, entity.ModificationDate);
            }

            if (full || entity.ModificationOperation != before.ModificationOperation)
            {
                query.AddSetValue(ColumnNameForPropertyModificationOperation, entity.ModificationOperation);
            }

            if (full || entity.MoveDate != before.MoveDate)
            {
                query.AddSetValue(ColumnNameForPropertyMoveDate, entity.MoveDate);
            }

            if (full || entity.MoveOperation != before.MoveOperation)
            {
                query.AddSetValue(ColumnNameForPropertyMoveOperation, entity.MoveOperation);
            }

            if (full || entity.SynchronisationDate != before.SynchronisationDate)
            {
                query.AddSetValue(ColumnNameForPropertySynchronisationDate, entity.SynchronisationDate);
            }

            if (full || entity.SynchronisationOperation != before.SynchronisationOperation)
            {
                query.AddSetValue(ColumnNameForPropertySynchronisationOperation, entity.SynchronisationOperation);
            }

            if (full || entity.DeletionDate != before.DeletionDate)
            {
                query.AddSetValue(ColumnNameForPropertyDeletionDate, entity.DeletionDate);
            }

            if (full || entity.DeletionOperation != before.DeletionOperation)
            {
                query.AddSetValue(ColumnNameForPropertyDeletionOperation, entity.DeletionOperation);
            }

            // When no field differs, the method returns null instead of an empty UPDATE.
            // GetUpdateModifiedFieldsQuery can therefore return null, and callers must handle
            // that. The full update always adds 32 values, so it never reaches this branch.
            if (!query.HasValues)
                return null;
            query.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId);

            return query;
        }

        /// <summary>Load an entity from a table row</summary>
        /// <param name="reader">Table row with the values</param>
        /// <returns>New instance of an entity with the associated values</returns>
        public override WmpsQueue54Entity LoadItem(DbDataReader reader)
        {
            // This delegates to the static FromReader, so rows can be mapped without a table
            // instance and both paths share one mapping.
            return FromReader(reader);
        }

        /// <summary>Load an entity from a table row</summary>
        /// <param name="reader">Table row with the values</param>
        /// <returns>New instance of an entity with the associated values</returns>
        public static WmpsQueue54Entity FromReader(DbDataReader reader)
        {
            #region Pre-conditions

            Contract.NotNull(reader, nameof(reader));

            #endregion

            // Every read below is by ordinal, so a row from another table or schema version would
            // fill the wrong properties. Checking the count of 32 is the only guard against that,
            // and it cannot catch a reordered column set of the same width.
            if (reader.FieldCount != 32)
                throw new ArgumentException($"Expecting 32 fields (got {reader.FieldCount}). Check that you are reading from a WmpsQueue table, and that the Database version is correct", nameof(reader));

            // A new entity is created for each row, so entities returned from earlier rows are
            // never overwritten by later reads.
            var entity = new WmpsQueue54Entity();
            // The GetFieldInt and GetFieldBool calls below fall back to default when the column is
            // NULL. A NULL ModelId loads as 0 and cannot be told apart from a stored 0. The string
            // columns fall back to null.
            entity.QueueId = SqlHelper.GetFieldGuid(reader, 0);
            entity.ModelId = SqlHelper.GetFieldInt(reader, 1, default);
            entity.DriverId = SqlHelper.GetFieldInt(reader, 2, default);
            entity.VendorId = SqlHelper.GetFieldString(reader, 3, null);
            entity.WatchdocQueueId = SqlHelper.GetFieldString(reader, 4, null);
            entity.WesId = SqlHelper.GetFieldString(reader, 5, null);
            entity.StatusId = SqlHelper.GetFieldInt(reader, 6, default);
            entity.ServerId = SqlHelper.GetFieldString(reader, 7, null);
            entity.ServerFqdn = SqlHelper.GetFieldString(reader, 8, null);
            entity.Name = SqlHelper.GetFieldString(reader, 9, null);
            entity.Fqdn = SqlHelper.GetFieldString(reader, 10, null);
            entity.IpAddress = SqlHelper.GetFieldString(reader, 11, null);
            entity.Location = SqlHelper.GetFieldString(reader, 12, null);
            entity.Comment = SqlHelper.GetFieldString(reader, 13, null);
            entity.PortName = SqlHelper.GetFieldString(reader, 14, null);
            entity.QueueName = SqlHelper.GetFieldString(reader, 15, null);
            entity.PrintingMode = SqlHelper.GetFieldString(reader, 16, null);
            entity.Quality = SqlHelper.GetFieldString(reader, 17, null);
            entity.IsColor = SqlHelper.GetFieldBool(reader, 18, default);
            entity.IsDuplex = SqlHelper.GetFieldBool(reader, 19, default);
            entity.SecurityMode = SqlHelper.GetFieldInt(reader, 20, default);
            entity.IsSync = SqlHelper.GetFieldBool(reader, 21, default);
            // A NULL date reads as DateTime.MinValue, which is the counterpart of AddValueOrNULL
            // in GetInsertQuery. A stored MinValue and a NULL therefore load identically.
            entity.CreationDate = SqlHelper.GetFieldDate(reader, 22, DateTime.MinValue);
            entity.CreationOperation = SqlHelper.GetFieldGuid(reader, 23);
            entity.ModificationDate = SqlHelper.GetFieldDate(reader, 24, DateTime.MinValue);
            entity.ModificationOperation = SqlHelper.GetFieldGuid(reader, 25);
            entity.MoveDate = SqlHelper.GetFieldDate(reader, 26, DateTime.MinValue);
            entity.MoveOperation = SqlHelper.GetFieldGuid(reader, 27);
            entity.SynchronisationDate = SqlHelper.GetFieldDate(reader, 28, DateTime.MinValue);
            entity.SynchronisationOperation = SqlHelper.GetFieldGuid(reader, 29);
            entity.DeletionDate = SqlHelper.GetFieldDate(reader, 30, DateTime.MinValue);
            // The six Guid columns use GetFieldGuid without a fallback argument, unlike the int,
            // bool, string and date reads above.
            entity.DeletionOperation = SqlHelper.GetFieldGuid(reader, 31);

            return entity;
        }
    }
}
