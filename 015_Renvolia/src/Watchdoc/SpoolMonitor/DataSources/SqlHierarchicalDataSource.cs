/*
 * Serves billing codes stored as a nested-set tree in a SQL table, where each row's left/right
 * bounds enclose those of its descendants, and writes changes through stored procedures. Read
 * paths build T-SQL text in stages: GetUserBasedSecurityCte opens an availableCodes CTE holding
 * the codes the user may see, GetRawResults adds a filtered rawResults CTE, and a builder appends
 * the final SELECT inside a transaction with a lock timeout. The public search methods run a count
 * query and then a page query. Rows are mapped by column position in the order GetSelectFields
 * emits them. RefreshInternal must run before any query, because it creates the SQL proxy that
 * every member uses.
 */
using System.Linq;
using Renvolia.Configuration;
using Renvolia.Monitoring;
using Renvolia.Security;
using Renvolia.Web;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Text;
	using Renvolia.Authentication;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Serialization.Xml;

    /// <summary>
    /// Hierarchical data source over a nested-set table. A node's subtree is every row whose left
    /// and right fall inside the node's own left and right, and depth is 0 for top-level codes.
    /// Security exceptions live in a second table whose bce* column names are written directly into
    /// the queries rather than taken from configuration.
    /// </summary>
    public class SqlHierarchicalDataSource : DataSourceBase, IHierarchicalDataSource
    {
        /// <summary>
        /// Shared log sink for the class. It records the Init failure and, when debug logging and
        /// the manager's SQL debug flag are both on, the generated search SQL.
        /// </summary>
        protected static readonly SiouxSink Sioux = new SiouxSink("DATASOURCES", "SqlHierarchicalDataSource");
        /// <summary>
        /// Milliseconds passed to SET LOCK_TIMEOUT at the head of each read batch, so a statement
        /// that waits on a lock for more than 2.5 seconds fails with an error instead of blocking.
        /// </summary>
        private const int LOCK_TIMEOUT = 2500;

        /// <summary>
        /// Created by RefreshInternal and null before the first refresh. Init checks it for null,
        /// but every query method assumes it is set.
        /// </summary>
        protected SqlProxy m_sqlProxy;
        /// <summary>
        /// Cached parse of the configured security mode. Undefined means it has not been parsed
        /// yet, and RefreshInternal sets it back to Undefined.
        /// </summary>
        private SecurityMode m_securityMode;
        /// <summary>
        /// Lazily cached table and column names read from configuration by the properties below.
        /// Null means not read yet. RefreshInternal does not clear them, so they keep the first
        /// value read.
        /// </summary>
        private string m_dbTableName, m_dbExceptionTableName, m_dbColumnValue, m_dbColumnLabel, m_dbColumnSelectable, m_dbColumnDeleted, m_dbColumnHasAnyParentDeleted, m_dbColumnLeft, m_dbColumnRight, m_dbColumnDepth;
        /// <summary>
        /// Cached names of the five reserved columns. They follow the same lazy pattern and are
        /// carried through every select as reserved1 to reserved5.
        /// </summary>
        private string m_dbColumnReserved1, m_dbColumnReserved2, m_dbColumnReserved3, m_dbColumnReserved4, m_dbColumnReserved5;

        /// <summary>
        /// Passes "sql" as the source type key to the base class. No configuration is read until
        /// the properties or RefreshInternal are used.
        /// </summary>
        public SqlHierarchicalDataSource(DataSourceManager manager, string xpath)
            : base(manager, xpath, "sql")
        {}

        public override SourceType SourceType { get { return SourceType.SqlHierarchical; } }

        /// <summary>
        /// Parses "sql/security-mode" case-insensitively and defaults to "blacklist". Enum.Parse
        /// throws for a name that is not a SecurityMode member. The result is cached until
        /// RefreshInternal resets the field to Undefined.
        /// </summary>
        public SecurityMode SecurityMode { get { if (m_securityMode == SecurityMode.Undefined) { m_securityMode = (SecurityMode) Enum.Parse(typeof(SecurityMode), m_config.GetString("sql/security-mode", "blacklist"), true); } return m_securityMode; } }

        /// <summary>
        /// Name of the security-exceptions table, with default "billingcodesexceptions". Its
        /// bceBILLINGCODE, bceOBJECTNAME, bceOBJECTTYPE and bceALLOWED columns are written directly
        /// into the queries.
        /// </summary>
        protected virtual string DbExceptionTableName { get { return m_dbExceptionTableName ?? (m_dbExceptionTableName = m_config.GetString("sql/rules", "billingcodesexceptions")); } }

        /// <summary>
        /// Name of the nested-set codes table. Like every Db* name here, it is pasted verbatim into
        /// the SQL text, so it must be a valid identifier for the target server.
        /// </summary>
        protected virtual string DbTableName { get { return m_dbTableName ?? (m_dbTableName = m_config.GetString("sql/from", "billingcodes")); } }

        /// <summary>
        /// Column holding the code value. The queries use it as the key for joins, lookups and the
        /// exception match on bceBILLINGCODE.
        /// </summary>
        protected virtual string DbColumnValue { get { return m_dbColumnValue ?? (m_dbColumnValue = m_config.GetString("sql/value", "bcVALUE")); } }

        /// <summary>
        /// Column holding the display label. MapCode and LoadResults fall back to the value when
        /// the label is NULL.
        /// </summary>
        protected virtual string DbColumnLabel { get { return m_dbColumnLabel ?? (m_dbColumnLabel = m_config.GetString("sql/label", "bcLABEL")); } }

        /// <summary>
        /// Selectable flag. GetSelectFields exposes it as 'selectable', and the searches can keep
        /// only rows where it is 1.
        /// </summary>
        protected virtual string DbColumnSelectable { get { return m_dbColumnSelectable ?? (m_dbColumnSelectable = m_config.GetString("sql/selectable", "bcSELECTABLE")); } }

        /// <summary>
        /// Own deletion flag. GetSelectFields ORs it with the inherited flag, so 'deleted' is 1
        /// when the row or any ancestor is deleted.
        /// </summary>
        protected virtual string DbColumnDeleted { get { return m_dbColumnDeleted ?? (m_dbColumnDeleted = m_config.GetString("sql/deleted", "bcDELETED")); } }

        /// <summary>
        /// Inherited deletion flag. ImportDeleteCodesNotIn sets it on each row that has a deleted
        /// strict ancestor.
        /// </summary>
        protected virtual string DbColumnHasAnyParentDeleted { get { return m_dbColumnHasAnyParentDeleted ?? (m_dbColumnHasAnyParentDeleted = m_config.GetString("sql/hasanyparentdeleted", "bcHASANYPARENTDELETED")); } }

        /// <summary>
        /// Nested-set left bound. A leaf has right equal to left + 1, which is how hasChildren is
        /// computed.
        /// </summary>
        protected virtual string DbColumnLeft { get { return m_dbColumnLeft ?? (m_dbColumnLeft = m_config.GetString("sql/left", "bcLEFT")); } }

        /// <summary>
        /// Depth from the top, with 0 for top-level codes. It limits non-deep searches to one level
        /// and orders paths top-down.
        /// </summary>
        protected virtual string DbColumnDepth { get { return m_dbColumnDepth ?? (m_dbColumnDepth = m_config.GetString("sql/depth", "bcDEPTH")); } }

        /// <summary>
        /// Nested-set right bound. A descendant's range lies strictly inside its ancestor's range.
        /// </summary>
        protected virtual string DbColumnRight { get { return m_dbColumnRight ?? (m_dbColumnRight = m_config.GetString("sql/right", "bcRIGHT")); } }

        /// <summary>
        /// The reserved columns are passed through unchanged as reserved1 to reserved5 and become
        /// the last five ToCode arguments.
        /// </summary>
        protected virtual string DbColumnReserved1 { get { return m_dbColumnReserved1 ?? (m_dbColumnReserved1 = m_config.GetString("sql/reserved1", "bcRESERVED1")); } }

        protected virtual string DbColumnReserved2 { get { return m_dbColumnReserved2 ?? (m_dbColumnReserved2 = m_config.GetString("sql/reserved2", "bcRESERVED2")); } }

        protected virtual string DbColumnReserved3 { get { return m_dbColumnReserved3 ?? (m_dbColumnReserved3 = m_config.GetString("sql/reserved3", "bcRESERVED3")); } }

        protected virtual string DbColumnReserved4 { get { return m_dbColumnReserved4 ?? (m_dbColumnReserved4 = m_config.GetString("sql/reserved4", "bcRESERVED4")); } }

        protected virtual string DbColumnReserved5 { get { return m_dbColumnReserved5 ?? (m_dbColumnReserved5 = m_config.GetString("sql/reserved5", "bcRESERVED5")); } }
        
        /// <summary>
        /// Manager-wide switch which, together with Sioux.IsDebug, decides whether the generated
        /// SQL is logged before it runs.
        /// </summary>
        protected bool IsDebugSQL { get { return this.Manager.IsDebugSql; } }

        public override DataSourceKind Kind { get { return DataSourceKind.Hierarchical; } }

        /// <summary>
        /// Reloads this source's configuration and rebuilds the SQL proxy. Queries built before a
        /// refresh keep the old proxy's SQL dialect type, because the SQL is encoded when the query
        /// is built.
        /// </summary>
        protected override void RefreshInternal()
        {
            // Updated first so that the link attribute and the sourcedb node read below reflect
            // the current configuration.
            ConfigNode.Update();

            var link = ConfigNode.GetString("sql/sourcedb/@link");
            // A link of "stats" reuses the statistics database connection settings instead of this
            // source's own sql/sourcedb node.
            if (link == "stats")
            {
                m_sqlProxy = new SqlProxy(Manager.ConfigProvider.GetConfigNode("stats/stats-config/statssql", false), Manager.SecureConfig);
            }
            else
            {
                m_sqlProxy = new SqlProxy(ConfigNode.GetConfigNode("sql/sourcedb"), Manager.SecureConfig);
            }
            // Forces the next SecurityMode read to parse the refreshed configuration.
            m_securityMode = SecurityMode.Undefined;
        }

        /// <summary>
        /// Returns Missing for a null or empty value, NotFound when no visible code matches, and
        /// NotSelectable when the code is not selectable or is deleted, including through a deleted
        /// ancestor. Because GetValueQuery applies the user's security rules, a code the user may
        /// not see also comes back NotFound.
        /// </summary>
        protected override ValidationError ValidateInternal(string value, IDataSourceView userView)
        {
            //ok if found
            //not_found if not found
            //missing if null or empty

            if (string.IsNullOrEmpty(value))
                return ValidationError.Missing;
            
            // Checked only after the empty-value test, so an empty value yields Missing even when
            // the view is null.
            Contract.NotNull(userView, "userView");
            // The view must be an IHierarchicalDataSourceView, or the cast throws
            // InvalidCastException.
            SqlRawQuery query = this.GetValueQuery(value, (IHierarchicalDataSourceView) userView);

            // CloseConnection closes the connection when the reader is disposed at the end of the
            // using block. The retry covers only opening the reader.
            using (var reader = SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteReader(query, CommandBehavior.CloseConnection)))
            {
                if (!reader.Read())
                {
                    return ValidationError.NotFound;
                }

                // The columns are read by alias and unboxed with (bool), so a NULL in either
                // column would throw instead of counting as false.
                if ((bool) reader["selectable"] == false || (bool) reader["deleted"] == true)
                {
                    return ValidationError.NotSelectable;
                }
            }
            return ValidationError.None;
        }

        /// <summary>
        /// Read from configuration on each access, with default false. When false,
        /// GetUserBasedSecurityCte adds no exception joins and every user sees the whole table.
        /// </summary>
        public override bool CanFilterCodesPerUser { get { return m_config.GetBoolean("sql/can-filter-user", false); } }

        /// <summary>
        /// Runs the base initialisation and then tells the manager whether the codes table has any
        /// rows. The result is used for statistics.
        /// </summary>
        public override void Init() 
        {
            base.Init();

            bool hasCodes = false;
            // The row count is only attempted on Microsoft SQL Server. With no proxy yet, or
            // another server type, the flag stays false.
            if (m_sqlProxy != null && m_sqlProxy.IsMSSQL)
            {
                try
                {
                    SqlSelectQuery query = m_sqlProxy.CreateSelectQuery("COUNT(*)", DbTableName);
                    // COUNT(*) comes back as an int on SQL Server, which this direct cast relies
                    // on.
                    var rowCount = (int) m_sqlProxy.ExecuteScalar(query);
                    hasCodes = rowCount > 0;
                }
                catch (Exception exception)
                {
                    // Any failure is logged and treated as an empty table, so Init itself does not
                    // throw here.
                    Sioux.Error("Couldn't check if there is codes in the hierarchical datasource. Will assume there isn't for statistics ...", exception);
                }
            }

            Manager.HasHierarchicalBillingCodes = hasCodes;
        }

        #region Builder

        /// <summary>
        /// Builds "WITH availableCodes AS (...)" without a closing semicolon, so callers can append
        /// ", rawResults AS (...)" or a final SELECT. parentCode limits rows to a subtree, and
        /// includeParent decides whether the parent row itself is kept. isDeepSearch false limits
        /// rows to one level. userName and groups select which exception rules apply.
        /// </summary>
        private string GetUserBasedSecurityCte(string parentCode, bool isDeepSearch, string userName, string[] groups, bool includeParent, IHierarchicalDataSourceView userView)
        {
            string groupString = string.Empty;
            // Null when there is no user name, which leaves the user half of the exception filters
            // out. Otherwise it holds the encoded SQL literal.
            string userString = string.IsNullOrEmpty(userName) ? null : SqlHelper.SQLEncode(userName, m_sqlProxy.Type);

            if (groups != null && groups.Any())
            {
                // Turns the groups into an inline row set for IN (...). For groups g1 and g2 it
                // yields "SELECT <g1> UNION ALL SELECT <g2>", each name encoded. A null or empty
                // array leaves groupString empty.
                groupString = "SELECT " + string.Join(" UNION ALL SELECT ", groups.Select(grp => SqlHelper.SQLEncode(grp, m_sqlProxy.Type)));
            }

            // The CTE reads the physical columns and aliases them (value, label, hasChildren, and
            // so on), so every later query refers only to the aliases.
            StringBuilder queryBuilder = new StringBuilder()
                .AppendLine("WITH ")
                .AppendLine(" availableCodes AS (")
                .AppendLine(GetSelectFields("bc", true, null, userView))
                .AppendLine("FROM " + DbTableName + " bc");

            // Restricts rows to the parent's subtree. For a parent with left 2 and right 9,
            // includeParent keeps rows with 2 <= left and right <= 9, which includes the parent.
            // Otherwise it keeps 2 < left and right < 9, which is descendants only.
            if (!string.IsNullOrEmpty(parentCode))
                queryBuilder.AppendLine("JOIN " + DbTableName + " p ON p." + DbColumnLeft + (includeParent ? " <= " : " < ") + "bc." + DbColumnLeft + " AND bc." + DbColumnRight + (includeParent ? " <= " : " < ") + "p." + DbColumnRight + " AND p." + DbColumnValue + " = " + SqlHelper.SQLEncode(parentCode, m_sqlProxy.Type));

            List<string> conditions = new List<string>();

            // Exception filtering is skipped for the account named "root" and whenever per-user
            // filtering is disabled.
            if (CanFilterCodesPerUser && userName != "root")
            {
                // It is also skipped when neither a user nor any group was supplied, so calls that
                // pass null for both, such as GetPathQuery, see every code.
                if (!string.IsNullOrEmpty(userString) || !string.IsNullOrEmpty(groupString))
                {
                    bool hasUserString = !string.IsNullOrEmpty(userString);
                    bool hasGroupString = !string.IsNullOrEmpty(groupString);

                    switch (this.SecurityMode)
                    {
                        // In blacklist mode each code is visible unless its winning rule denies
                        // it. The inner query collects the rules matching the user (type 1) or the
                        // groups (type 2) on the code or any ancestor. Per code and object type it
                        // takes the distance to the closest matching rule (MAX of a depth
                        // difference that is never positive, then ABS) and the MIN of bceALLOWED
                        // across that type's rules. RANK keeps the type with the closest rule, and
                        // ties go to the lower type number.
                        case SecurityMode.BlackList:
                            queryBuilder.AppendLine("LEFT JOIN (")
                                .AppendLine("SELECT c." + DbColumnValue + " AS BillingCodeValue, MIN(CAST(e.bceALLOWED AS TINYINT)) AS Allowed, RANK() over (PARTITION by c." + DbColumnValue + " ORDER BY ABS(MAX(p." + DbColumnDepth + " - c." + DbColumnDepth + ")), bceOBJECTTYPE) as rnk")
                                .AppendLine("FROM " + DbTableName + " p")
                                .AppendLine("JOIN " + DbExceptionTableName + " e ON p." + DbColumnValue + " = e.bceBILLINGCODE")
                                .AppendLine("JOIN " + DbTableName + " c ON p." + DbColumnLeft + " <= c." + DbColumnLeft + " AND c." + DbColumnRight + " <= p." + DbColumnRight);

                                // The WHERE clause matches only the identities present: user and
                                // groups, the user alone, or the groups alone. The enclosing check
                                // guarantees at least one of them exists.
                                if (hasUserString && hasGroupString)
                                    queryBuilder.AppendLine("WHERE (bceOBJECTNAME = " + userString + " AND bceOBJECTTYPE = 1) OR (bceOBJECTNAME IN (" + groupString + ") AND bceOBJECTTYPE = 2)");
                                else if (hasUserString)
                                    queryBuilder.AppendLine("WHERE (bceOBJECTNAME = " + userString + " AND bceOBJECTTYPE = 1)");
                                else if (hasGroupString)
                                    queryBuilder.AppendLine("WHERE (bceOBJECTNAME IN (" + groupString + ") AND bceOBJECTTYPE = 2)");

                                // The LEFT JOIN attaches a row only when the top-ranked type
                                // denies access. For example, a user allow one level up plus a
                                // group deny three levels up ranks the user row first with Allowed
                                // = 1, so nothing joins and the code stays visible.
                                queryBuilder.AppendLine("GROUP BY c." + DbColumnValue + ", e.bceOBJECTTYPE")
                                .AppendLine(") Permissions_CTE ON bc." + DbColumnValue + " = Permissions_CTE.BillingCodeValue AND Permissions_CTE.Allowed = 0 AND Permissions_CTE.rnk = 1");

                            // Keeps only codes that got no denying row from the LEFT JOIN.
                            conditions.Add("Permissions_CTE.BillingCodeValue IS NULL");
                            break;
                        // In whitelist mode the inner join keeps only codes that carry an
                        // exception on the code itself, with no inheritance from ancestors. RANK
                        // ranks per code by object type, so a user rule outranks group rules. The
                        // code is visible only when that type's MIN of bceALLOWED is 1, and codes
                        // with no matching rule disappear.
                        case SecurityMode.WhiteList:
                                queryBuilder.AppendLine("JOIN (")
                                    .AppendLine("SELECT e.bceBILLINGCODE AS BillingCodeValue, MIN(CAST(e.bceALLOWED AS TINYINT)) AS Allowed, RANK() over (PARTITION by e.bceBILLINGCODE ORDER BY bceOBJECTTYPE) as rnk")
                                    .AppendLine("FROM " + DbExceptionTableName + " e ");

                                if (hasUserString && hasGroupString)
                                    queryBuilder.AppendLine("WHERE (bceOBJECTNAME = " + userString + " AND bceOBJECTTYPE = 1) OR (bceOBJECTNAME IN (" + groupString + ") AND bceOBJECTTYPE = 2)");
                                else if (hasUserString)
                                    queryBuilder.AppendLine("WHERE (bceOBJECTNAME = " + userString + " AND bceOBJECTTYPE = 1)");
                                else if (hasGroupString)
                                    queryBuilder.AppendLine("WHERE (bceOBJECTNAME IN (" + groupString + ") AND bceOBJECTTYPE = 2)");

                                queryBuilder.AppendLine("GROUP BY e.bceBILLINGCODE, e.bceOBJECTTYPE")
                                    .AppendLine(") Permissions_CTE ON bc." + DbColumnValue + " = Permissions_CTE.BillingCodeValue AND Permissions_CTE.Allowed = 1 AND Permissions_CTE.rnk = 1");
                                break;
                        default:
                            // Any other mode throws, but only when filtering would actually apply:
                            // per-user filtering on, the user not "root", and a user or groups
                            // given.
                            throw new NotSupportedException("The security mode " + this.SecurityMode + " is not supported for the hierarchical datasource");
                    }
                }
            }

            // These tree-view limits apply only when a parent is given and the view is not flat.
            // Flat views keep the whole subtree found by the parent join.
            if (!string.IsNullOrEmpty(parentCode) && userView.IsFlat == false)
            {
                // With the parent included, the parent row survives only if it is itself
                // selectable. The CASE yields the parent's selectable flag and 1 for every other
                // row.
                if (includeParent)
                    conditions.Add("CASE WHEN bc." + DbColumnValue + " = p." + DbColumnValue + " THEN CAST(bc." + DbColumnSelectable + " AS TINYINT) ELSE 1 END = 1");

                // A non-deep search keeps the parent and its direct children, for example depths 2
                // and 3 under a parent at depth 2.
                if (!isDeepSearch)
                    conditions.Add("bc." + DbColumnDepth + " <= p." + DbColumnDepth + " + 1");
            }
            else if (!isDeepSearch)
            {
                // Reached when there is no parent code or the view is flat. A non-deep search then
                // keeps only depth-0 rows.
                conditions.Add("bc." + DbColumnDepth + " = 0");
            }

            // The exception filter and the depth limits are combined with AND. With no conditions,
            // no WHERE clause is written.
            if (conditions.Any())
                queryBuilder.AppendLine("WHERE " + string.Join(Environment.NewLine + " AND ", conditions));

            // Closes the availableCodes CTE body. The WITH clause stays open for callers to
            // extend.
            queryBuilder.AppendLine(")");

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Emits the SELECT list in a fixed order: value, label, hasChildren, selectable, deleted,
        /// left, right, depth, then reserved1 to reserved5. The readers in this class read columns
        /// by these positions (0 to 12), so the order must not change. originalTableColumnNames
        /// true reads the physical table, while false reads the aliases of a CTE.
        /// </summary>
        private string GetSelectFields(string prefix, bool originalTableColumnNames, string parentCode, IHierarchicalDataSourceView userView)
        {
            // An empty prefix produces unqualified columns, as GetValueQuery needs when it selects
            // straight from availableCodes.
            prefix = string.IsNullOrEmpty(prefix) ? string.Empty : prefix + ".";
            if (originalTableColumnNames)
            {
                // hasChildren is 0 exactly when right = left + 1: left 4 and right 5 is a leaf,
                // while left 4 and right 9 has children. deleted uses a bitwise OR, so an
                // inherited deletion makes the row count as deleted.
                return "SELECT " + prefix + DbColumnValue + " AS 'value', " + prefix + DbColumnLabel + " AS 'label', CASE WHEN " + prefix + DbColumnLeft + " + 1 = " + prefix + DbColumnRight + " THEN 0 ELSE 1 END AS 'hasChildren', " + prefix + DbColumnSelectable + " AS 'selectable'" + Environment.NewLine + ", " + prefix + DbColumnDeleted + " | " + prefix + DbColumnHasAnyParentDeleted + " AS 'deleted'" + Environment.NewLine + ", " + prefix + DbColumnLeft + " AS 'left', " + prefix + DbColumnRight + " AS 'right', " + prefix + DbColumnDepth + " AS 'depth', " + prefix + DbColumnReserved1 + " AS 'reserved1', " + prefix + DbColumnReserved2 + " AS 'reserved2', " + prefix + DbColumnReserved3 + " AS 'reserved3', " + prefix + DbColumnReserved4 + " AS 'reserved4', " + prefix + DbColumnReserved5 + " AS 'reserved5'";
            }

            // For a tree view with a parent code, the row whose left equals the parent's left is
            // the parent itself. If that row is selectable, its hasChildren is reported as 0.
            // Otherwise the aliased hasChildren is passed through.
            return "SELECT " + prefix + "[value], " + prefix + "[label]" +
                (!string.IsNullOrEmpty(parentCode) && userView.IsFlat == false ? Environment.NewLine +
                 ", CASE WHEN " + prefix + "[hasChildren] = 1 AND " + prefix + "[left] = (SELECT " + DbColumnLeft + " FROM " + DbTableName + " WHERE " + DbColumnValue + " = " + SqlHelper.SQLEncode(parentCode, m_sqlProxy.Type) + ") AND " + prefix + "[selectable] = 1 THEN 0 ELSE " + prefix + "[hasChildren] END AS 'hasChildren'" + Environment.NewLine : ", " + prefix + "[hasChildren]") +

                ", " + prefix + "[selectable], " + prefix + "[deleted], " + prefix + "[left], " + prefix + "[right], " + prefix + "[depth], " + prefix + "[reserved1], " + prefix + "[reserved2], " + prefix + "[reserved3], " + prefix + "[reserved4], " + prefix + "[reserved5]";
        }

        /// <summary>
        /// Groups on all thirteen aliased columns, so rows multiplied by a range join collapse back
        /// to one per code and aggregates such as COUNT can be added. It must list the same columns
        /// as the alias form of GetSelectFields.
        /// </summary>
        private string GetGroupByFields(string prefix)
        {
            return "GROUP BY " + prefix + ".[value], " + prefix + ".[label], " + prefix + ".[hasChildren], " + prefix + ".[selectable], " + prefix + ".[deleted], " + prefix + ".[left], " + prefix + ".[right], " + prefix + ".[depth], " + prefix + ".[reserved1], " + prefix + ".[reserved2], " + prefix + ".[reserved3], " + prefix + ".[reserved4], " + prefix + ".[reserved5]";
        }

        /// <summary>
        /// Builds the body of the rawResults CTE. It selects from availableCodes and adds the
        /// selectability, deletion and text-match filters, joined with AND.
        /// </summary>
        private string GetRawResults(DataSourceSearchOptions options, IHierarchicalDataSourceView userView, SelectableStatus selectableStatus, bool nonDeletedOnly)
        {
            List<string> whereConditions = new List<string>();

            StringBuilder rawResultsBuilder = new StringBuilder()
                .AppendLine(GetSelectFields("result", false, null, userView))
                .AppendLine("FROM availableCodes AS result");

            // SelectableOnly keeps selectable rows. SelectableOrHasChild also keeps non-selectable
            // rows that have children, so branches stay reachable. Any other status adds no
            // filter.
            if (selectableStatus == SelectableStatus.SelectableOnly)
            {
                whereConditions.Add("result.[selectable] = 1");
            }
            else if (selectableStatus == SelectableStatus.SelectableOrHasChild)
            {
                whereConditions.Add("(result.[selectable] = 1 OR result.[hasChildren] = 1)");
            }
            
            if (nonDeletedOnly)
            {
                // deleted is already ORed with the inherited flag in availableCodes, so this also
                // drops codes under a deleted ancestor.
                whereConditions.Add("result.[deleted] = 0");
            }

            if (!string.IsNullOrEmpty(options.Matching))
            {
                // A trailing '%' is always appended, so the match is a prefix search unless the
                // method is Contains. For "AB", Contains yields LIKE '%' + 'AB' + '%', and any
                // other method yields LIKE '' + 'AB' + '%'.
                var likeWild = (options.FilterMethod == DataSourceSearchOptions.SearchMethod.Contains ? "%" : string.Empty);

                // When both lookups are enabled, a row matches on either column. Otherwise the
                // value column is used if WillLookupValues is set, and the label column in every
                // other case.
                if (options.WillLookupValues && options.WillLookupLabels)
                {
                    whereConditions.Add("(result.[value] LIKE '" + likeWild + "' + " + SqlHelper.SQLEncode(options.Matching, m_sqlProxy.Type, false) + " + '%' OR result.[label] LIKE '" + likeWild + "' + " + SqlHelper.SQLEncode(options.Matching, m_sqlProxy.Type, false) + " + '%')");
                }
                else
                {
                    whereConditions.Add("result.[" + (options.WillLookupValues ? "value" : "label") + "] LIKE '" + likeWild + "' + " + SqlHelper.SQLEncode(options.Matching, m_sqlProxy.Type, false) + " + '%' ");
                }
            }
            if (whereConditions.Any())
            {
                rawResultsBuilder.AppendLine("WHERE " + string.Join(Environment.NewLine + "AND ", whereConditions));
            }

            return rawResultsBuilder.ToString();
        }

        /// <summary>
        /// Lists every non-leaf code visible to the user (left + 1 &lt; right), each with
        /// nbChildren. No parent and deep search mean the whole visible tree is considered.
        /// </summary>
        private SqlRawQuery GetHierarchyQuery(DataSourceSearchOptions options, IHierarchicalDataSourceView userView, bool nonDeletedOnly, string userName, string[] groups)
        {
            string tName = "hierarchy";
            StringBuilder queryBuilder = new StringBuilder();
            // Each read batch opens a transaction and sets the lock timeout before the CTEs, and
            // the matching COMMIT is appended at the end.
            queryBuilder.AppendLine(String.Format("BEGIN TRANSACTION;SET LOCK_TIMEOUT {0};", LOCK_TIMEOUT))
                .AppendLine(GetUserBasedSecurityCte(null, true, userName, groups, true, userView))
                .AppendLine(", rawResults AS (" + Environment.NewLine + GetRawResults(options, userView, SelectableStatus.SelectableOnly, nonDeletedOnly) + ")")
                .AppendLine(Environment.NewLine)
                .AppendLine(GetSelectFields(tName, false, null, userView))
                .AppendLine(", COUNT(rr.[value]) AS 'nbChildren'")
                .AppendLine("FROM availableCodes " + tName)
                .AppendLine("LEFT JOIN rawResults rr ON " + tName + ".[left] <= rr.[Left] AND rr.[Right] <= " + tName + ".[right]")
                .AppendLine("WHERE " + tName + ".[left] + 1 < " + tName + ".[right]");

            if (nonDeletedOnly)
            {
                queryBuilder.AppendLine("AND " + tName + ".[deleted] = 0");
            }
            // Grouping collapses the joined rows so each branch appears once with its count in
            // column 13, which GetHierarchy reads.
            queryBuilder.AppendLine(GetGroupByFields(tName));
            
            queryBuilder.AppendLine("COMMIT TRANSACTION;");
            return m_sqlProxy.CreateRawQuery(queryBuilder);
        }

        /// <summary>
        /// Flat list of matching codes under parentCode. includeParent false excludes the parent
        /// row. With countOnly true the batch returns one scalar, and otherwise it returns
        /// rawResults rows in the requested order and page.
        /// </summary>
        private SqlRawQuery GetFlatQuery(string parentCode, DataSourceSearchOptions options, IHierarchicalDataSourceView userView, int offset, int count, bool isDeepSearch, SelectableStatus selectableStatus, bool nonDeletedOnly, bool countOnly, string userName, string[] groups)
        {
            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.AppendLine(String.Format("BEGIN TRANSACTION;SET LOCK_TIMEOUT {0};", LOCK_TIMEOUT));
            queryBuilder
                .AppendLine(GetUserBasedSecurityCte(parentCode, isDeepSearch, userName, groups, false, userView))
                .AppendLine(", rawResults AS (" + Environment.NewLine + GetRawResults(options, userView, selectableStatus, nonDeletedOnly) + ")")
                .AppendLine(Environment.NewLine);
            // SELECT * keeps the GetSelectFields column order, which LoadResults relies on.
            queryBuilder.Append("SELECT").Append(countOnly ? " COUNT(*) " : " * ").AppendLine("FROM rawResults");
            if (!countOnly)
            {
                // Paging is added only when offset >= 0 and count > 0. For offset 40 and count 20
                // it returns rows 41 to 60. Otherwise every row is returned.
                var queryOffset = (offset >= 0 && count > 0) ? string.Format("OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY ", offset, count) : string.Empty;

                string orderFieldsString = "";
                switch (options.OrderBy)
                {
                    // None and Label both sort by label then value. LabelDescending reverses both
                    // keys.
                    case DataSourceSearchOptions.SearchOrder.None: orderFieldsString = "'label', 'value'"; break;
                    case DataSourceSearchOptions.SearchOrder.Value: orderFieldsString = "'value'"; break;
                    case DataSourceSearchOptions.SearchOrder.ValueDescending: orderFieldsString = "'value' DESC"; break;
                    case DataSourceSearchOptions.SearchOrder.Label: orderFieldsString = "'label', 'value'"; break;
                    case DataSourceSearchOptions.SearchOrder.LabelDescending: orderFieldsString = "'label' DESC, 'value' DESC"; break;
                }

                // OFFSET/FETCH is only valid after an ORDER BY, which is why the order clause is
                // always written on the non-count path.
                queryBuilder.AppendLine("ORDER BY " + orderFieldsString + " " + queryOffset);
            }

            queryBuilder.AppendLine("COMMIT TRANSACTION;");
            return m_sqlProxy.CreateRawQuery(queryBuilder);
        }

        /// <summary>
        /// Tree search. Unless the view is flat and only non-deleted codes are wanted, each
        /// matching row is mapped to its enclosing branches. Only branches at the top level, or at
        /// most one level below parentCode, are kept, so the result lists the branches that contain
        /// matches rather than the matches themselves.
        /// </summary>
        private SqlRawQuery GetQuery(string parentCode, DataSourceSearchOptions options, IHierarchicalDataSourceView userView, int offset, int count, bool isDeepSearch, SelectableStatus selectableStatus, bool nonDeletedOnly, bool countOnly, string userName, string[] groups)
        {
            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.AppendLine(String.Format("BEGIN TRANSACTION;SET LOCK_TIMEOUT {0};", LOCK_TIMEOUT));
            queryBuilder
                .AppendLine(GetUserBasedSecurityCte(parentCode, isDeepSearch, userName, groups, true, userView))
                .AppendLine(", rawResults AS (" + Environment.NewLine + GetRawResults(options, userView, selectableStatus, nonDeletedOnly) + ")")
                .AppendLine(Environment.NewLine);

            if (countOnly)
            {
                queryBuilder.AppendLine("SELECT COUNT(*) FROM (");
            }

            // For a flat view with non-deleted only, the matching rows are returned directly
            // without being rolled up to branches.
            if (userView.IsFlat && nonDeletedOnly)
                queryBuilder.AppendLine(GetSelectFields("child", false, null, userView)).AppendLine("FROM rawResults child");
            else
                queryBuilder.AppendLine(GetSelectFields("parents", false, parentCode, userView))
                            .AppendLine("FROM rawResults child").AppendLine("JOIN availableCodes parents ON parents.[left] <= child.[left] AND child.[right] <= parents.[right]")
                            .AppendLine("WHERE parents.[depth] <= " + (string.IsNullOrEmpty(parentCode) ? "0" : "(SELECT " + DbColumnDepth + " + 1 FROM " + DbTableName + " WHERE " + DbColumnValue + " = " + SqlHelper.SQLEncode(parentCode, m_sqlProxy.Type) + ")"))
                            .AppendLine(GetGroupByFields("parents"));

            if (!countOnly)
            {
                // Uses the same paging rule as GetFlatQuery: paging only when offset >= 0 and
                // count > 0.
                var queryOffset = (offset >= 0 && count > 0) ? string.Format("OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY ", offset, count) : string.Empty;

                string orderFieldsString = "";
                switch (options.OrderBy)
                {
                    case DataSourceSearchOptions.SearchOrder.None: orderFieldsString = "'label', 'value'"; break;
                    case DataSourceSearchOptions.SearchOrder.Value: orderFieldsString = "'value'"; break;
                    case DataSourceSearchOptions.SearchOrder.ValueDescending: orderFieldsString = "'value' DESC"; break;
                    case DataSourceSearchOptions.SearchOrder.Label: orderFieldsString = "'label', 'value'"; break;
                    case DataSourceSearchOptions.SearchOrder.LabelDescending: orderFieldsString = "'label' DESC, 'value' DESC"; break;
                }

                queryBuilder.AppendLine("ORDER BY " + orderFieldsString + " " + queryOffset);
            }
            else
            {
                queryBuilder.AppendLine(") AS DATA");
            }

            queryBuilder.AppendLine("COMMIT TRANSACTION;");
            return m_sqlProxy.CreateRawQuery(queryBuilder);
        }

        /// <summary>
        /// Looks up a single code among those visible to the token's user and groups. It returns
        /// zero rows when the code is absent or hidden by exception rules.
        /// </summary>
        private SqlRawQuery GetValueQuery(string value, IHierarchicalDataSourceView userView)
        {
            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.AppendLine(String.Format("BEGIN TRANSACTION;SET LOCK_TIMEOUT {0};", LOCK_TIMEOUT));

            // No parent with deep search means the whole visible tree is searched before the WHERE
            // picks the value.
            queryBuilder
                .AppendLine(this.GetUserBasedSecurityCte(null, true, userView.Token.Name, userView.Token.Groups, true, userView))
                .AppendLine(Environment.NewLine)
                .AppendLine(GetSelectFields(string.Empty, false, null, userView))
                .AppendLine("FROM availableCodes")
                .AppendLine("WHERE [value] = " + SqlHelper.SQLEncode(value, m_sqlProxy.Type));

            queryBuilder.AppendLine("COMMIT TRANSACTION;");

            return m_sqlProxy.CreateRawQuery(queryBuilder);
        }

        /// <summary>
        /// Returns the code and all its ancestors, ordered from depth 0 down to the code. It
        /// returns zero rows when the value does not exist.
        /// </summary>
        private SqlRawQuery GetPathQuery(string value, IHierarchicalDataSourceView userView)
        {
            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.AppendLine(String.Format("BEGIN TRANSACTION;SET LOCK_TIMEOUT {0};", LOCK_TIMEOUT));
            string tNameChild = "child";
            string tNameParents = "parents";

            // The null user and groups mean no exception rules apply, so the path is built from
            // the whole table whatever the caller may see.
            queryBuilder
                .AppendLine(this.GetUserBasedSecurityCte(null, true, null, null, true, userView))
                .AppendLine(Environment.NewLine)
                .AppendLine(GetSelectFields(tNameParents, false, null, userView))
                .AppendLine("FROM availableCodes AS " + tNameChild + " JOIN availableCodes AS " + tNameParents + " ON " + tNameParents + ".[Left] <= " + tNameChild + ".[Left] AND " + tNameChild + ".[Right] <= " + tNameParents + ".[Right]")
                .AppendLine("WHERE " + tNameChild + ".[value] = " + SqlHelper.SQLEncode(value, m_sqlProxy.Type) + "")
                .AppendLine("ORDER BY " + tNameParents + ".[Depth] ASC");

            queryBuilder.AppendLine("COMMIT TRANSACTION;");

            return m_sqlProxy.CreateRawQuery(queryBuilder);
        }

        /// <summary>
        /// Returns up to 20 codes the token's user used most recently. For each code, the latest
        /// docDATEOPERATION for that user and domain is taken from the documents table, then joined
        /// to visible, non-deleted, selectable codes, newest first.
        /// </summary>
        private SqlRawQuery GetLastUsedCodesQuery(IHierarchicalDataSourceView userView)
        {
            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.AppendLine(String.Format("BEGIN TRANSACTION;SET LOCK_TIMEOUT {0};", LOCK_TIMEOUT));

            queryBuilder
                .AppendLine(this.GetUserBasedSecurityCte(null, true, userView.Token.Name, userView.Token.Groups, true, userView))
                .AppendLine(", Documents_CTE AS(")
                .AppendLine("SELECT MAX(docDATEOPERATION) AS maxDateOperation, docCODE")
                .AppendLine("FROM documents")
                .AppendLine("WHERE docCODE IS NOT NULL")
                .AppendLine("AND docDOMAIN = " + SqlHelper.SQLEncode(userView.Token.Domain, m_sqlProxy.Type, false) + " AND docUSER = " + SqlHelper.SQLEncode(userView.Token.Name, m_sqlProxy.Type, true))
                .AppendLine("GROUP BY docCODE)")
                .AppendLine(Environment.NewLine)
                .AppendLine(GetSelectFields("BC", false, null, userView))
                .AppendLine("FROM availableCodes AS BC JOIN Documents_CTE ON BC.[Value] = Documents_CTE.docCODE")
                .AppendLine("WHERE BC.[Deleted] = 0 AND BC.[Selectable] = 1")
                .AppendLine("ORDER BY Documents_CTE.maxDateOperation DESC")
                .AppendLine("OFFSET 0 ROWS FETCH NEXT 20 ROWS ONLY;");

            queryBuilder.AppendLine("COMMIT TRANSACTION;");
            return m_sqlProxy.CreateRawQuery(queryBuilder);
        }

        #endregion

        /// <summary>
        /// Returns null for an empty value. For an unknown or hidden code, it returns a code with
        /// the input as both value and label, false in the third argument, depth 0, and left and
        /// right -1. Otherwise it maps the stored row. The whole read sits inside the retry, so a
        /// retry repeats the complete read.
        /// </summary>
        public override BillingCode MapCode(string value, IDataSourceView userView)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            SqlRawQuery query = this.GetValueQuery(value, (IHierarchicalDataSourceView)userView);

            return SQLProxyHelper.RetryHelper(() =>
            {
                using (var reader = m_sqlProxy.ExecuteReader(query, CommandBehavior.CloseConnection))
                {
                    if (!reader.Read())
                    {
                        return ToCode(value, value, false, false, false, false, 0, -1, -1);
                    }

                    // Columns are read by position in GetSelectFields order (0 value, 1 label, 2
                    // hasChildren, 3 selectable, 4 deleted, 5 left, 6 right, 7 depth, 8 to 12
                    // reserved), so reordering the select changes what each local receives. The
                    // stored value replaces the input, which is kept only if the column is NULL.
                    value = SqlHelper.GetFieldString(reader, 0, value);
                    // A NULL label falls back to the value.
                    string label = SqlHelper.GetFieldString(reader, 1, value);
                    bool deleted = SqlHelper.GetFieldBool(reader, 2, false);
                    bool selectable = SqlHelper.GetFieldBool(reader, 3, true);
                    bool hasRowChild = SqlHelper.GetFieldBool(reader, 4, false);
                    int left = SqlHelper.GetFieldInt(reader, 5, -1);
                    int right = SqlHelper.GetFieldInt(reader, 6, -1);
                    int depth = SqlHelper.GetFieldInt(reader, 7, -1);
                    string r1 = SqlHelper.GetFieldString(reader, 8, string.Empty);
                    string r2 = SqlHelper.GetFieldString(reader, 9, string.Empty);
                    string r3 = SqlHelper.GetFieldString(reader, 10, string.Empty);
                    string r4 = SqlHelper.GetFieldString(reader, 11, string.Empty);
                    string r5 = SqlHelper.GetFieldString(reader, 12, string.Empty);

                    return ToCode(value, label, true, deleted, selectable, hasRowChild, depth, left, right, r1, r2, r3, r4, r5);
                }
            });
        }

        /// <summary>
        /// Tree search as the token's own user and groups. Null options become the defaults. It
        /// returns null instead of an empty list when nothing matches or offset is past the total,
        /// and totalCount is set in both cases.
        /// </summary>
        public List<BillingCodeHierarchical> ListCodesUnder(string parentCode, DataSourceSearchOptions options, IHierarchicalDataSourceView userView, int offset, int count, out int totalCount, bool isDeepSearch, SelectableStatus selectableStatus, bool nonDeletedOnly)
        {
            options = options ?? DataSourceSearchOptions.Default;
            return Search(parentCode, options, userView, false, offset, count, out totalCount, isDeepSearch, selectableStatus, nonDeletedOnly, userView.Token.Name, userView.Token.Groups);
        }

        /// <summary>
        /// Same tree search, but under an explicitly given user name and groups instead of the
        /// view's token.
        /// </summary>
        public List<BillingCodeHierarchical> ListCodesUnder(string parentCode, DataSourceSearchOptions options, IHierarchicalDataSourceView userView, int offset, int count, out int totalCount, bool isDeepSearch, SelectableStatus selectableStatus, bool nonDeletedOnly, string userName, string[] userGroups)
        {
            options = options ?? DataSourceSearchOptions.Default;
            return Search(parentCode, options, userView, false, offset, count, out totalCount, isDeepSearch, selectableStatus, nonDeletedOnly, userName, userGroups);
        }

        /// <summary>
        /// Flat search of the subtree as the token's user. It has the same null-result rules as
        /// ListCodesUnder.
        /// </summary>
        public List<BillingCodeHierarchical> ListCodesFlatUnder(string parentCode, DataSourceSearchOptions options, IHierarchicalDataSourceView userView, int offset, int count, out int totalCount, bool isDeepSearch, SelectableStatus selectableStatus, bool nonDeletedOnly)
        {
            options = options ?? DataSourceSearchOptions.Default;
            return SearchFlat(parentCode, options, userView, false, offset, count, out totalCount, isDeepSearch, selectableStatus, nonDeletedOnly, userView.Token.Name, userView.Token.Groups);
        }

        /// <summary>
        /// Flat search under an explicitly given user name and groups.
        /// </summary>
        public List<BillingCodeHierarchical> ListCodesFlatUnder(string parentCode, DataSourceSearchOptions options, IHierarchicalDataSourceView userView, int offset, int count, out int totalCount, bool isDeepSearch, SelectableStatus selectableStatus, bool nonDeletedOnly, string userName, string[] userGroups)
        {
            options = options ?? DataSourceSearchOptions.Default;
            return SearchFlat(parentCode, options, userView, false, offset, count, out totalCount, isDeepSearch, selectableStatus, nonDeletedOnly, userName, userGroups);
        }

        /// <summary>
        /// Runs GetHierarchyQuery and maps each branch row like LoadResults, plus column 13 as
        /// NbChildren. Null options become the defaults.
        /// </summary>
        public List<BillingCodeHierarchical> GetHierarchy(DataSourceSearchOptions options, IHierarchicalDataSourceView userView, bool nonDeletedOnly, string userName, string[] userGroups)
        {
            options = options ?? DataSourceSearchOptions.Default;
            SqlRawQuery selectQuery = GetHierarchyQuery(options, userView, nonDeletedOnly, userName, userGroups);

            if (Sioux.IsDebug && IsDebugSQL)
            {
                Sioux.Debug("Get Hierarchy codes: " + selectQuery.RawSql);
            }

            List<BillingCodeHierarchical> codes = new List<BillingCodeHierarchical>();

            return SQLProxyHelper.RetryHelper(() =>
            {
                using (var reader = m_sqlProxy.ExecuteReader(selectQuery, CommandBehavior.CloseConnection))
                {
                    while (reader.Read())
                    {
                        // Positions follow GetSelectFields: depth is column 7, left and right are
                        // 5 and 6, and the label falls back to the value when NULL.
                        var code = ToCode(SqlHelper.GetFieldString(reader, 0), SqlHelper.GetFieldString(reader, 1, SqlHelper.GetFieldString(reader, 0)), true, 
                            SqlHelper.GetFieldBool(reader, 2, false), SqlHelper.GetFieldBool(reader, 3, false), SqlHelper.GetFieldBool(reader, 4, false),  
                            SqlHelper.GetFieldInt(reader, 7, 0), SqlHelper.GetFieldInt(reader, 5, 0), SqlHelper.GetFieldInt(reader, 6, 0), 
                            SqlHelper.GetFieldString(reader, 8, string.Empty), SqlHelper.GetFieldString(reader, 9, string.Empty),
                            SqlHelper.GetFieldString(reader, 10, string.Empty), SqlHelper.GetFieldString(reader, 11, string.Empty), SqlHelper.GetFieldString(reader, 12, string.Empty));
                        code.NbChildren = SqlHelper.GetFieldInt(reader, 13, 0);
                        codes.Add(code);
                    }
                }
                return codes;
            });
        }

        /// <summary>
        /// A null code becomes an empty value, which yields a path holding only the synthetic root.
        /// </summary>
        public List<BillingCodeHierarchical> GetCodePath(BillingCodeHierarchical parentCode, IHierarchicalDataSourceView userView)
        {
            return GetCodePath(parentCode == null ? string.Empty : parentCode.Value, userView);
        }

        /// <summary>
        /// Returns a list that starts with a synthetic root entry followed by the code's ancestors
        /// top-down, ending with the code. An empty value or an unknown code gives just the root.
        /// </summary>
        public List<BillingCodeHierarchical> GetCodePath(string parentCode, IHierarchicalDataSourceView userView)
        {
            SqlRawQuery pathQuery;
            List<BillingCodeHierarchical> codes = new List<BillingCodeHierarchical>();

            if (!string.IsNullOrEmpty(parentCode))
            {
                pathQuery = GetPathQuery(parentCode, userView);
                // The list is filled by reference inside the retry, so the helper's return value
                // is not needed here.
                SQLProxyHelper.RetryHelper(() =>
                {
                    using (var reader = m_sqlProxy.ExecuteReader(pathQuery, CommandBehavior.CloseConnection))
                    {
                        LoadResults(reader, codes);
                    }
                    return codes;
                });
            }

            // Inserted after loading so the root always precedes the depth-0 ancestor. Its value
            // and left/right/depth of -1 mark it as not being a stored row.
            codes.Insert(0, new BillingCodeHierarchical("", "", "Root", false, true, false, false, -1, -1, -1));

            return codes;
        }

        /// <summary>
        /// Returns up to 20 recently used codes, newest first. Any non-fatal exception yields null,
        /// which callers can tell apart from an empty list, meaning none used. The method is
        /// virtual so subclasses can replace the lookup.
        /// </summary>
        public virtual List<BillingCodeHierarchical> LastUsedCodes(IHierarchicalDataSourceView userView)
        {
            List<BillingCodeHierarchical> lastUsedCodes = new List<BillingCodeHierarchical>();
            SqlRawQuery lastUsedCodesQuery = this.GetLastUsedCodesQuery(userView);

            try
            {
                return SQLProxyHelper.RetryHelper(() =>
                {

                    using (var reader = m_sqlProxy.ExecuteReader(lastUsedCodesQuery, CommandBehavior.CloseConnection))
                    {
                        LoadResults(reader, lastUsedCodes);
                    }
                    return lastUsedCodes;
                });
            }
            catch (Exception x) when (x.IsFatalError() == false)
            {
                return null;
            }
        }

        /// <summary>
        /// Fills the view's counters from two result rows: the first covers non-deleted visible
        /// codes (count, selectable count, max depth), the second all visible codes. The empty
        /// parent string means no parent join, so the whole visible tree is counted.
        /// </summary>
        public void GatherUserInfo(IHierarchicalDataSourceView userView)
        {
            StringBuilder query = new StringBuilder()
                .AppendLine(String.Format("BEGIN TRANSACTION;SET LOCK_TIMEOUT {0};", LOCK_TIMEOUT))
                .AppendLine(GetUserBasedSecurityCte(string.Empty, true, userView.Token.Name, userView.Token.Groups, true, userView))
                .AppendLine("SELECT COUNT(*) AS 'active', SUM(CASE WHEN [selectable] = 1 THEN 1 ELSE 0 END) AS 'selectable', MAX([depth]) AS 'depth'")
                .AppendLine("FROM availableCodes")
                .AppendLine("WHERE [deleted] = 0")
                .AppendLine("UNION ALL")
                .AppendLine("SELECT COUNT(*), SUM(CASE WHEN [selectable] = 1 THEN 1 ELSE 0 END), MAX([depth])")
                .AppendLine("FROM availableCodes")
	            .AppendLine("COMMIT;");

            try
            {
                SQLProxyHelper.RetryHelper(() =>
                {
                    using (var reader = m_sqlProxy.ExecuteReader(m_sqlProxy.CreateRawQuery(query), CommandBehavior.CloseConnection))
                    {
                        // The first row sets CodesCount and NumberOfActiveNode to the same value,
                        // and the second row supplies NumberOfNode.
                        if (reader.HasRows && reader.Read())
                        {
                            userView.CodesCount = userView.NumberOfActiveNode = SqlHelper.GetFieldInt(reader, 0, -1);
                            userView.NumberOfActiveSelectableNode = SqlHelper.GetFieldInt(reader, 1, -1);
                            userView.MaxActiveDepth = SqlHelper.GetFieldInt(reader, 2, -1);
                            if (reader.Read())
                            {
                                userView.NumberOfNode = SqlHelper.GetFieldInt(reader, 0, -1);
                            }
                        }

                        return true;
                    }
                });
            }
            catch (Exception)
            {
                // On any failure the active count, CodesCount and depth become -1.
                // NumberOfActiveSelectableNode and NumberOfNode are left as they were.
                userView.CodesCount = userView.NumberOfActiveNode = -1;
                userView.NumberOfActiveNode = -1;
                userView.MaxActiveDepth = -1;
            }
        }

        #region Search

        /// <summary>
        /// Makes two round trips with identical filters: first the total count, then the requested
        /// page. It returns null when the total is 0, when only a count was asked for, or when
        /// offset exceeds the total. An offset equal to the total still runs the page query and
        /// yields an empty list.
        /// </summary>
        private List<BillingCodeHierarchical> SearchFlat(string parentCode, DataSourceSearchOptions options, IHierarchicalDataSourceView userView, bool countOnly, int offset, int count, out int totalCount, bool isDeepSearch, SelectableStatus selectableStatus, bool activeOnly, string userName, string[] userGroups)
        {
            SqlRawQuery countQuery = GetFlatQuery(parentCode, options, userView, offset, count, isDeepSearch, selectableStatus, activeOnly, true, userName, userGroups);

            if (Sioux.IsDebug && IsDebugSQL)
            {
                Sioux.Debug("Searching codes under parent '" + parentCode + "' (1): " + countQuery.RawSql);
            }

            // A NULL or unconvertible scalar becomes 0 and is treated as no results. totalCount is
            // not capped by MaxItems or paging.
            totalCount = SQLProxyHelper.RetryHelper(() => SqlHelper.ObjectToInt(m_sqlProxy.ExecuteScalar(countQuery), 0));

            if (totalCount == 0 || countOnly || offset > totalCount)
            {
                return null;
            }

            if (options.MaxItems > 0)
            {
                // MaxItems caps the page size: a count of 50 with MaxItems 20 fetches 20. Because
                // Math.Min is used, a count of 0 stays 0 and the page query returns every row.
                count = Math.Min(options.MaxItems, count);
            }

            SqlRawQuery selectQuery = GetFlatQuery(parentCode, options, userView, offset, count, isDeepSearch, selectableStatus, activeOnly, false, userName, userGroups);

            if (Sioux.IsDebug && IsDebugSQL)
            {
                Sioux.Debug("Searching codes under parent '" + parentCode + "' (2): " + selectQuery.RawSql);
            }

            List<BillingCodeHierarchical> codes = new List<BillingCodeHierarchical>();
            return SQLProxyHelper.RetryHelper(() =>
            {
                using (var reader = m_sqlProxy.ExecuteReader(selectQuery, CommandBehavior.CloseConnection))
                {
                    LoadResults(reader, codes);
                }
                return codes;
            });
        }

        /// <summary>
        /// Same two-step flow as SearchFlat, but with GetQuery, so totalCount and the page count
        /// branch rows that contain matches, not the matches themselves.
        /// </summary>
        private List<BillingCodeHierarchical> Search(string parentCode, DataSourceSearchOptions options, IHierarchicalDataSourceView userView, bool countOnly, int offset, int count, out int totalCount, bool isDeepSearch, SelectableStatus selectableStatus, bool activeOnly, string userName, string[] userGroups)
        {
            SqlRawQuery countQuery = GetQuery(parentCode, options, userView, offset, count, isDeepSearch, selectableStatus, activeOnly, true, userName, userGroups);

            if (Sioux.IsDebug && IsDebugSQL)
            {
                Sioux.Debug("Searching codes under parent '" + parentCode + "' (1): " + countQuery.RawSql);
            }
            
            totalCount = SQLProxyHelper.RetryHelper(() => SqlHelper.ObjectToInt(m_sqlProxy.ExecuteScalar(countQuery), 0));

            if (totalCount == 0 || countOnly || offset > totalCount)
            {
                return null;
            }

            if (options.MaxItems > 0)
            {
                count = Math.Min(options.MaxItems, count);
            }

            SqlRawQuery selectQuery = GetQuery(parentCode, options, userView, offset, count, isDeepSearch, selectableStatus, activeOnly, false, userName, userGroups);

            if (Sioux.IsDebug && IsDebugSQL)
            {
                Sioux.Debug("Searching codes under parent '" + parentCode + "' (2): " + selectQuery.RawSql);
            }

            List<BillingCodeHierarchical> codes = new List<BillingCodeHierarchical>();
            return SQLProxyHelper.RetryHelper(() =>
            {
                using (var reader = m_sqlProxy.ExecuteReader(selectQuery, CommandBehavior.CloseConnection))
                {
                    LoadResults(reader, codes);
                }
                return codes;
            });
        }

        /// <summary>
        /// Adds one code per row, reading columns by GetSelectFields position. The label falls back
        /// to the value, missing flags become false, and missing ints become 0. The third argument
        /// is true because each row is a stored code. The method is virtual so a subclass can read
        /// extra columns.
        /// </summary>
        protected virtual void LoadResults(DbDataReader reader, List<BillingCodeHierarchical> results)
        {
            while (reader.Read())
            {
                results.Add(ToCode(
                    SqlHelper.GetFieldString(reader, 0), 
                    SqlHelper.GetFieldString(reader, 1, SqlHelper.GetFieldString(reader, 0)),
                    true,
                    SqlHelper.GetFieldBool(reader, 2, false),
                    SqlHelper.GetFieldBool(reader, 3, false),
                    SqlHelper.GetFieldBool(reader, 4, false),
                    SqlHelper.GetFieldInt(reader, 7, 0),
                    SqlHelper.GetFieldInt(reader, 5, 0), 
                    SqlHelper.GetFieldInt(reader, 6, 0),
                    SqlHelper.GetFieldString(reader, 8, string.Empty),
                    SqlHelper.GetFieldString(reader, 9, string.Empty),
                    SqlHelper.GetFieldString(reader, 10, string.Empty),
                    SqlHelper.GetFieldString(reader, 11, string.Empty),
                    SqlHelper.GetFieldString(reader, 12, string.Empty)
                ));
            }
        }
        #endregion

        #region SQL transactions

        /// <summary>
        /// Inserts under a parent without an outer transaction.
        /// </summary>
        public bool InsertBillingCode(string parent, string value, string label, bool selectable, bool deleted, string reserved1, string reserved2, string reserved3, string reserved4, string reserved5, Token byUser)
        {
            return InsertBillingCode(parent, value, label, selectable, deleted, reserved1, reserved2, reserved3, reserved4, reserved5, null, byUser);
        }

        /// <summary>
        /// Inserts through USP_BILLINGCODES_INSERT_BYPARENT. An empty parent is sent as NULL, and
        /// every text argument is HTML-encoded before SQL encoding, so the stored text is
        /// HTML-encoded. The procedure takes deleted before selectable, the reverse of this
        /// method's parameter order. The result is true only when the server reports affected rows.
        /// </summary>
        public bool InsertBillingCode(string parent, string value, string label, bool selectable, bool deleted, string reserved1, string reserved2, string reserved3, string reserved4, string reserved5, DbTransaction transaction, Token byUser)
        {
            Contract.NotNullOrEmpty(value, "value");
            Contract.NotNullOrEmpty(label, "label");

            string v_parent = !string.IsNullOrEmpty(parent) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(parent), m_sqlProxy.Type) : "NULL";
            string v_value = SqlHelper.SQLEncode(HtmlEncoder.Encode(value), m_sqlProxy.Type);
            string v_label = SqlHelper.SQLEncode(HtmlEncoder.Encode(label), m_sqlProxy.Type);
            string r1 = !string.IsNullOrEmpty(reserved1) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved1), m_sqlProxy.Type) : "NULL";
            string r2 = !string.IsNullOrEmpty(reserved2) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved2), m_sqlProxy.Type) : "NULL";
            string r3 = !string.IsNullOrEmpty(reserved3) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved3), m_sqlProxy.Type) : "NULL";
            string r4 = !string.IsNullOrEmpty(reserved4) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved4), m_sqlProxy.Type) : "NULL";
            string r5 = !string.IsNullOrEmpty(reserved5) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved5), m_sqlProxy.Type) : "NULL";

            // A missing user is recorded as "Maintenance", which is the path the import methods
            // take when called without a token.
            string by = SqlHelper.SQLEncode(HtmlEncoder.Encode(byUser?.Account ?? "Maintenance"), m_sqlProxy.Type);
            SqlRawQuery insertQuery = new SqlRawQuery(m_sqlProxy.Type, "EXEC USP_BILLINGCODES_INSERT_BYPARENT " + v_parent + ", " + v_value + ", " + v_label + ", " + (deleted ? "1" : "0") + ", " + (selectable ? "1" : "0") + ", " + r1 + ", " + r2 + ", " + r3 + ", " + r4 + ", " + r5 + ", " + by);
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(insertQuery, transaction)) > 0;
        }

        /// <summary>
        /// Inserts through USP_BILLINGCODES_INSERT at a position. A null afterPosition is sent as
        /// NULL. Unlike the by-parent overload, a user token is required and the call never joins
        /// an outer transaction.
        /// </summary>
        public bool InsertBillingCode(int? afterPosition, string value, string label, bool selectable, bool deleted, string reserved1, string reserved2, string reserved3, string reserved4, string reserved5, Token byUser)
        {
            Contract.NotNullOrEmpty(value, "value");
            Contract.NotNullOrEmpty(label, "label");
            Contract.NotNull(byUser, "byUser");

            string pos = afterPosition.HasValue ? afterPosition.ToString() : "NULL";
            string v_value = SqlHelper.SQLEncode(HtmlEncoder.Encode(value), m_sqlProxy.Type);
            string v_label = SqlHelper.SQLEncode(HtmlEncoder.Encode(label), m_sqlProxy.Type);
            string r1 = !string.IsNullOrEmpty(reserved1) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved1), m_sqlProxy.Type) : "NULL";
            string r2 = !string.IsNullOrEmpty(reserved2) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved2), m_sqlProxy.Type) : "NULL";
            string r3 = !string.IsNullOrEmpty(reserved3) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved3), m_sqlProxy.Type) : "NULL";
            string r4 = !string.IsNullOrEmpty(reserved4) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved4), m_sqlProxy.Type) : "NULL";
            string r5 = !string.IsNullOrEmpty(reserved5) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved5), m_sqlProxy.Type) : "NULL";
            string by = SqlHelper.SQLEncode(byUser.Account, m_sqlProxy.Type);

            SqlRawQuery insertQuery = new SqlRawQuery(m_sqlProxy.Type, "EXEC USP_BILLINGCODES_INSERT " + pos + ", " + v_value + ", " + v_label + ", " + (deleted ? "1" : "0") + ", " + (selectable ? "1" : "0") + ", " + r1 + ", " + r2 + ", " + r3 + ", " + r4 + ", " + r5 + ", " + by);
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(insertQuery, null)) > 0;
        }

        /// <summary>
        /// Rewrites a code's fields through USP_BILLINGCODES_UPDATE, with the same argument layout
        /// as the positional insert, including deleted before selectable and NULL for empty
        /// reserved values.
        /// </summary>
        public bool UpdateBillingCode(int? afterPosition, string value, string label, bool selectable, bool deleted, string reserved1, string reserved2, string reserved3, string reserved4, string reserved5, Token byUser)
        {
            Contract.NotNullOrEmpty(value, "value");
            Contract.NotNullOrEmpty(label, "label");
            Contract.NotNull(byUser, "byUser");

            string pos = afterPosition.HasValue ? afterPosition.ToString() : "NULL";
            string v_value = SqlHelper.SQLEncode(HtmlEncoder.Encode(value), m_sqlProxy.Type);
            string v_label = SqlHelper.SQLEncode(HtmlEncoder.Encode(label), m_sqlProxy.Type);
            string r1 = !string.IsNullOrEmpty(reserved1) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved1), m_sqlProxy.Type) : "NULL";
            string r2 = !string.IsNullOrEmpty(reserved2) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved2), m_sqlProxy.Type) : "NULL";
            string r3 = !string.IsNullOrEmpty(reserved3) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved3), m_sqlProxy.Type) : "NULL";
            string r4 = !string.IsNullOrEmpty(reserved4) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved4), m_sqlProxy.Type) : "NULL";
            string r5 = !string.IsNullOrEmpty(reserved5) ? SqlHelper.SQLEncode(HtmlEncoder.Encode(reserved5), m_sqlProxy.Type) : "NULL";
            string by = SqlHelper.SQLEncode(byUser.Account, m_sqlProxy.Type);
            SqlRawQuery updateQuery = new SqlRawQuery(m_sqlProxy.Type, "EXEC USP_BILLINGCODES_UPDATE " + pos + ", " + v_value + ", " + v_label + ", " + (deleted ? "1" : "0") + ", " + (selectable ? "1" : "0") + ", " + r1 + ", " + r2 + ", " + r3 + ", " + r4 + ", " + r5 + ", " + by);
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(updateQuery, null)) > 0;
        }

        /// <summary>
        /// Unpacks a code object into the field-wise update, which applies the same encoding.
        /// </summary>
        public bool UpdateBillingCode(int? afterPosition, BillingCodeHierarchical code, Token byUser)
        {
            Contract.NotNull(code, "code");
            Contract.NotNull(byUser, "byUser");

            return UpdateBillingCode(afterPosition, code.Value, code.Label, code.Selectable, code.Deleted, code.Reserved1, code.Reserved2, code.Reserved3, code.Reserved4, code.Reserved5, byUser);
        }

        /// <summary>
        /// Moves a code through USP_BILLINGCODES_UPDATEPOSITION, sending the target position, the
        /// HTML-encoded value and the user account in that order.
        /// </summary>
        public bool UpdateBillingCode(string value, int after, Token byUser)
        {
            Contract.NotNull(byUser, "byUser");

            SqlRawQuery updateQuery = new SqlRawQuery(m_sqlProxy.Type, string.Format("EXEC USP_BILLINGCODES_UPDATEPOSITION {0}, {1}, {2}", after, SqlHelper.SQLEncode(HtmlEncoder.Encode(value), m_sqlProxy.Type), SqlHelper.SQLEncode(byUser.Account, m_sqlProxy.Type)));
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(updateQuery, null)) > 0;
        }

        /// <summary>
        /// Moves a code under another parent through USP_BILLINGCODES_UPDATEPOSITION_BYPARENT. An
        /// empty parent is how the import moves a code to the top level. A missing token is
        /// recorded as "Maintenance", and the optional transaction lets it join an import batch.
        /// </summary>
        public bool UpdateBillingCode(string value, string parent, Token byUser, DbTransaction transaction = null)
        {
            SqlRawQuery updateQuery = new SqlRawQuery(
                m_sqlProxy.Type,
                "EXEC USP_BILLINGCODES_UPDATEPOSITION_BYPARENT " + SqlHelper.SQLEncode(HtmlEncoder.Encode(parent), m_sqlProxy.Type) + ", " + SqlHelper.SQLEncode(HtmlEncoder.Encode(value), m_sqlProxy.Type) + ", " + SqlHelper.SQLEncode(byUser?.Account ?? "Maintenance", m_sqlProxy.Type));
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(updateQuery, transaction)) > 0;
        }

        /// <summary>
        /// Deletes through USP_BILLINGCODES_DELETE. The value is SQL-encoded only, and a token is
        /// required.
        /// </summary>
        public bool DeleteBillingCode(string value, Token byUser)
        {
            Contract.NotNullOrEmpty(value, "value");
            Contract.NotNull(byUser, "byUser");

            SqlRawQuery deleteQuery = new SqlRawQuery(m_sqlProxy.Type, "EXEC USP_BILLINGCODES_DELETE " + SqlHelper.SQLEncode(value, m_sqlProxy.Type) + ", " + SqlHelper.SQLEncode(byUser.Account, m_sqlProxy.Type));
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(deleteQuery, null)) > 0;
        }

        /// <summary>
        /// Marks every code absent from the list as deleted in one batch. First all deletion flags
        /// are cleared, so codes back in the list revive. Then the missing codes are flagged. Last,
        /// the inherited flag is set on each row with a deleted strict ancestor, which depends on
        /// the second step's flags. The result is true when any row was updated.
        /// </summary>
        public bool ImportDeleteCodesNotIn(DbTransaction transaction, List<string> codes)
        {
            Contract.NotNullOrEmpty(codes, "codes");

            if (codes.Count > 0)
            {
                SqlRawQuery updatequery = new SqlRawQuery(m_sqlProxy.Type, "UPDATE " + DbTableName + " SET " + DbColumnDeleted + " = 0, " + DbColumnHasAnyParentDeleted + " = 0; UPDATE " + DbTableName + " SET " + DbColumnDeleted + " = 1 WHERE " + DbColumnValue + " NOT IN (" + string.Join(", ", codes.Select((c) => m_sqlProxy.SQLEncode(c, true)).ToList()) + "); UPDATE c SET " + DbColumnHasAnyParentDeleted + " = 1 FROM " + DbTableName + " c JOIN " + DbTableName + " p ON p." + DbColumnLeft + " < c." + DbColumnLeft + " AND c." + DbColumnRight + " < p." + DbColumnRight + " AND p." + DbColumnDeleted + " = 1");
                return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(updatequery, transaction)) > 0;
            }

            return true;
        }

        /// <summary>
        /// Brings one imported code to the requested place and content. It inserts the code if
        /// absent and moves it if its parent differs. It then updates the label and selectable flag
        /// only when they differ. The return value of each step is ignored, so the method returns
        /// true whenever no exception is thrown.
        /// </summary>
        public bool ImportInsertOrUpdateBillingCode(DbTransaction transaction, string value, string label, Token byUser, string parent = null, bool selectable = true)
        {
            string v_value = m_sqlProxy.SQLEncode(value, true);

            if (string.IsNullOrEmpty(parent))
            {
                // Returns -1 when the value is absent and the stored depth otherwise. A depth of 0
                // means the code is already at the top level.
                SqlRawQuery depthQuery = m_sqlProxy.CreateRawQuery("IF NOT EXISTS(SELECT * FROM " + DbTableName + " WHERE " + DbColumnValue + " = " + v_value + ") SELECT -1 ELSE SELECT " + DbColumnDepth + " FROM " + DbTableName + " WHERE " + DbColumnValue + " = " + v_value);
                var actualDepth = SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteScalarInt32(depthQuery, 0, transaction));

                if (actualDepth == -1)
                {
                    // It doesn't exist -> Insert it
                    InsertBillingCode(parent, value, label, selectable, false, null, null, null, null, null, transaction, byUser);
                }
                else if (actualDepth >= 0)
                {
                    // A code found deeper than the top level is moved to the top by passing an
                    // empty parent.
                    if (actualDepth > 0)
                    {
                        // It exists but under another parent -> Update it
                        UpdateBillingCode(value, string.Empty, byUser, transaction);
                    }

                    // The conditional UPDATE writes only when the label or selectable flag
                    // differs, so an unchanged code causes no write.
                    SqlRawQuery updateIfDifferentQuery = m_sqlProxy.CreateRawQuery("IF NOT EXISTS(SELECT * FROM " + DbTableName + " WHERE " + DbColumnValue + " = " + v_value + " AND " + DbColumnLabel + " = " + m_sqlProxy.SQLEncode(label, true) + " AND " + DbColumnSelectable + " = " + (selectable ? "1" : "0") + ") UPDATE " + DbTableName + " SET " + DbColumnLabel + " = " + m_sqlProxy.SQLEncode(label, true) + ", " + DbColumnSelectable + " = " + (selectable ? "1" : "0") + " WHERE " + DbColumnValue + " = " + v_value);
                    SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(updateIfDifferentQuery, transaction));
                }
            }
            else
            {
                // The code must be inserted under a parent
                SqlRawQuery parentQuery = m_sqlProxy.CreateRawQuery("SELECT c." + DbColumnValue + ", p." + DbColumnValue + " FROM " + DbTableName + " c LEFT JOIN " + DbTableName + " p on p." + DbColumnLeft + " < c." + DbColumnLeft + " AND c." + DbColumnRight + " < p." + DbColumnRight + " AND c." + DbColumnDepth + " - 1 = p." + DbColumnDepth + " WHERE c." + DbColumnValue + " = " + v_value);
                // The preceding query returns the code with its direct parent, the enclosing row
                // exactly one level up, or NULL as the parent for a top-level code. No rows means
                // the code does not exist.
                DataSet parentCodes = SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteDataSet(parentQuery, transaction));

                if (parentCodes != null && parentCodes.Tables.Count > 0 && parentCodes.Tables[0].Rows.Count > 0)
                {
                    // A move is made when the code has no parent or the stored parent value
                    // differs from the requested one by exact string comparison.
                    if (parentCodes.Tables[0].Rows[0][1] == DBNull.Value || parentCodes.Tables[0].Rows[0][1].ToString() != parent)
                    {
                        UpdateBillingCode(value, parent, byUser, transaction);
                    }

                    SqlRawQuery updateIfDifferentQuery = m_sqlProxy.CreateRawQuery("IF NOT EXISTS(SELECT * FROM " + DbTableName + " WHERE " + DbColumnValue + " = " + v_value + " AND " + DbColumnLabel + " = " + m_sqlProxy.SQLEncode(label, true) + " AND " + DbColumnSelectable + " = " + (selectable ? "1" : "0") + ") UPDATE " + DbTableName + " SET " + DbColumnLabel + " = " + m_sqlProxy.SQLEncode(label, true) + ", " + DbColumnSelectable + " = " + (selectable ? "1" : "0") + " WHERE " + DbColumnValue + " = " + v_value);
                    SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(updateIfDifferentQuery, transaction));
                }
                else
                {
                    // The code doesn't exist -> Insert it
                    InsertBillingCode(parent, value, label, selectable, false, null, null, null, null, null, transaction, byUser);
                }
            }

            return true;
        }

        #endregion
        #region Transaction

        /// <summary>
        /// Opens a connection and begins a transaction on it. The caller owns both: it must commit
        /// or roll back, then dispose them, and it can pass the transaction to the import and
        /// exception methods to group their changes.
        /// </summary>
        public (DbConnection, DbTransaction) StartTransaction(IsolationLevel level = IsolationLevel.Unspecified)
        {
            var conn = m_sqlProxy.Connect(true);
            return (conn, m_sqlProxy.CreateNewTransaction(conn, level));
        }

        /// <summary>
        /// Returns the proxy's connection string, which the SqlClient-based security-object queries
        /// below also use.
        /// </summary>
        public string GetConnectionString()
        {
            return m_sqlProxy.ConnectionString;
        }

        #endregion

        #region BillingCodeSecurityException Manips

        /// <summary>
        /// Adds an exception through USP_BILLINGCODES_SECURITYEXCEPTIONADD. The code value and
        /// object name are HTML-encoded, then SQL-encoded. The object type is sent as its byte
        /// value and isAllowed as 1 or 0.
        /// </summary>
        public bool AddBillingCodeSecurityException(string billingCodeValue, string objectName, SecurityObjectType objectType, bool isAllowed, DbTransaction transaction = null)
        {
            Contract.NotNullOrEmpty(billingCodeValue, "billingCodeValue");
            Contract.NotNullOrEmpty(objectName, "objectName");

            string v_billingCodeValue = SqlHelper.SQLEncode(HtmlEncoder.Encode(billingCodeValue), m_sqlProxy.Type);
            string v_objectName = SqlHelper.SQLEncode(HtmlEncoder.Encode(objectName), m_sqlProxy.Type);

            SqlRawQuery insertQuery = new SqlRawQuery(m_sqlProxy.Type, string.Format("EXEC USP_BILLINGCODES_SECURITYEXCEPTIONADD {0}, {1}, {2}, {3}", v_billingCodeValue, v_objectName, (byte)objectType, isAllowed ? "1" : "0"));
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(insertQuery, transaction)) > 0;
        }

        /// <summary>
        /// Changes an existing exception through USP_BILLINGCODES_SECURITYEXCEPTIONUPDATE, with the
        /// same argument encoding as the add.
        /// </summary>
        public bool UpdateBillingCodeSecurityException(string billingCodeValue, string objectName, SecurityObjectType objectType, bool isAllowed, DbTransaction transaction = null)
        {
            Contract.NotNullOrEmpty(billingCodeValue, "billingCodeValue");
            Contract.NotNullOrEmpty(objectName, "objectName");

            string v_billingCodeValue = SqlHelper.SQLEncode(HtmlEncoder.Encode(billingCodeValue), m_sqlProxy.Type);
            string v_objectName = SqlHelper.SQLEncode(HtmlEncoder.Encode(objectName), m_sqlProxy.Type);

            SqlRawQuery deleteQuery = new SqlRawQuery(m_sqlProxy.Type, string.Format("EXEC USP_BILLINGCODES_SECURITYEXCEPTIONUPDATE {0}, {1}, {2}, {3}", v_billingCodeValue, v_objectName, (byte)objectType, isAllowed ? "1" : "0"));
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(deleteQuery, transaction)) > 0;
        }

        /// <summary>
        /// Deletes the exception row matching code, object name and object type through a built
        /// DELETE with three equality filters. The result is true when a row was removed.
        /// </summary>
        public bool DeleteBillingCodeSecurityException(string billingCodeValue, string objectName, SecurityObjectType objectType, DbTransaction transaction = null)
        {
            Contract.NotNullOrEmpty(billingCodeValue, "billingCodeValue");
            Contract.NotNullOrEmpty(objectName, "objectName");


            SqlDeleteQuery deleteQuery = new SqlDeleteQuery(m_sqlProxy.Type, this.DbExceptionTableName).AddWhereEQ("bceBILLINGCODE", billingCodeValue).AddWhereEQ("bceOBJECTNAME", objectName).AddWhereEQ("bceOBJECTTYPE", (byte)objectType);
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(deleteQuery, transaction)) > 0;
        }

        /// <summary>
        /// Clears the whole exceptions table. An already empty table returns false because no rows
        /// were affected.
        /// </summary>
        public bool RemoveAllBillingCodeSecurityExceptions(DbTransaction transaction = null)
        {
            SqlRawQuery deleteExceptionsQuery = new SqlRawQuery(m_sqlProxy.Type, "DELETE FROM " + DbExceptionTableName);
            return SQLProxyHelper.RetryHelper(() => m_sqlProxy.ExecuteNonQuery(deleteExceptionsQuery, transaction)) > 0;
        }

        /// <summary>
        /// Calls USP_BILLINGCODES_SECURITY directly through SqlClient with real parameters. It
        /// returns null when no row comes back, and otherwise reads the first row's columns 1 and 2
        /// as object name and type. Enum.Parse also accepts the numeric text of the type.
        /// </summary>
        public BillingCodeSecurityObject GetBillingCodeSecurityObject(string billingCodeValue, string objectName, SecurityObjectType objectType)
        {
            BillingCodeSecurityObject secObj = null;

            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(m_sqlProxy.ConnectionString))
            {
                var cmd = new System.Data.SqlClient.SqlCommand("USP_BILLINGCODES_SECURITY", connection) { CommandType = System.Data.CommandType.StoredProcedure };
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bcVALUE", HtmlEncoder.Encode(billingCodeValue)));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bceOBJECTNAME", HtmlEncoder.Encode(objectName)));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bceOBJECTTYPE", (byte)objectType));

                // The connection is opened before the retry, so a retry reuses the same open
                // connection and command.
                connection.Open();

                return SQLProxyHelper.RetryHelper(() =>
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            secObj = new BillingCodeSecurityObject { ObjectName = reader[1].ToString(), ObjectType = (SecurityObjectType)Enum.Parse(typeof(SecurityObjectType), reader[2].ToString()) };
                        }
                    }

                    return secObj;
                });
            }
        }

        /// <summary>
        /// Pages the exceptions that apply to a code through USP_BILLINGCODES_SECURITYEXCEPTIONLIST
        /// and returns the overall and filtered totals through out parameters. offsetPage is
        /// 1-based: page 3 with a count of 25 gives an offset of 50.
        /// </summary>
        public List<BillingCodeSecurityObject> GetBillingCodeSecurityObjects(string billingCodeValue, string objectName, SecurityObjectType objectType, int offsetPage, int count, bool? isAllowed, out int total, out int filterTotal)
        {
            List<BillingCodeSecurityObject> securityObjects = new List<BillingCodeSecurityObject>();

            int totalTmp = 0, filterTotalTmp = 0;

            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(m_sqlProxy.ConnectionString))
            {
                var cmd = new System.Data.SqlClient.SqlCommand("USP_BILLINGCODES_SECURITYEXCEPTIONLIST", connection) { CommandType = System.Data.CommandType.StoredProcedure };
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bcVALUE", billingCodeValue));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bceOBJECTNAME", objectName));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bceOBJECTTYPE", (byte)objectType));
                // The groups parameter is always sent as an empty string.
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GROUPS", string.Empty));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@OFFSET", (offsetPage - 1) * count));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@COUNT", count));
                // A null isAllowed is sent as DBNull.
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bceALLOWED", isAllowed.HasValue ? isAllowed.Value : DBNull.Value));
                // Inherited exceptions are requested only in blacklist mode, matching the
                // visibility rule where ancestor rules apply.
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@INCLUDEINHERITED", this.SecurityMode == SecurityMode.BlackList));

                // The two output parameters are seeded with 0 and receive the totals from the
                // procedure.
                var totalResults = new System.Data.SqlClient.SqlParameter("@TOTALOUTPUT", SqlDbType.Int) { Direction = ParameterDirection.Output, Value = 0 };
                var filterTotalResults = new System.Data.SqlClient.SqlParameter("@FILTERTOTALOUTPUT", SqlDbType.Int) { Direction = ParameterDirection.Output, Value = 0};
                cmd.Parameters.Add(totalResults);
                cmd.Parameters.Add(filterTotalResults);

                connection.Open();

                SQLProxyHelper.RetryHelper(() =>
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // Column 2 holds the code the rule is inherited from, or NULL for
                                // a rule on the code itself. Column 3 holds a semicolon-separated
                                // group list, split into a List, or NULL.
                                securityObjects.Add(new BillingCodeSecurityObject
                                {
                                    ObjectName = reader[0].ToString(),
                                    ObjectType = (SecurityObjectType)Enum.Parse(typeof(SecurityObjectType), reader[1].ToString()),
                                    InheritedFromCode = reader[2] == DBNull.Value ? null : reader[2].ToString(),
                                    GroupInheritance = reader[3] == DBNull.Value ? null : reader[3].ToString().Split(';').ToList(),
                                    Allowed = (bool)reader[4]
                                });
                            }
                        }
                    }

                    return securityObjects;
                });

                // Output parameters are read only after the reader is disposed, because SqlClient
                // fills them once the result set has been consumed and closed.
                totalTmp = ((int?) totalResults.Value) ?? 0;
                filterTotalTmp = ((int?) filterTotalResults.Value) ?? 0;
            }

            total = totalTmp;
            filterTotal = filterTotalTmp;

            return securityObjects;
        }

        #endregion
    }
}
