/*
 * Collects the filters, date range, paging, sort and caching settings for a statistics search in a
 * mutable object with chainable setters. Filters can also come from a "&key=value" string:
 * DecodeQueryFilters splits it into lowercase keys and decoded values, and AddQueryFilters maps
 * those keys onto the properties. GetCachingKey flattens the state into one string for use as a
 * cache key. The static helpers add table joins and WHERE conditions for the role, document event
 * and billing code filters to an SqlSelectQuery, resolving role names through the given
 * StatCollector.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Authentication;
using Renvolia.Data;
using Renvolia.Serialization;
using Renvolia.Web;
using static Renvolia.Watchdoc.Statistics.StatCollector;

namespace Renvolia.Watchdoc.Statistics
{
    [DebuggerDisplay("date={DateFrom}...{DateTo}, q={Queue}, grp={QueueGroup}, srv={Server}, dom={UserDomain}, usr={UserLogin}, role={Role}, code={Code}, type={Type}")]
    public sealed class SearchFiltersQuery
    {

        public string? Queue { get; set; }

        public bool IncludeRedirectedFrom { get; set; } = false;

        public string? QueueGroup { get; set; }

        public string? Server { get; set; }

        public string? UserDomain { get; set; }

        public string? UserLogin { get; set; }

        public string? Role { get; set; }

        public string? UserFullName { get; set; }

        public string? Station { get; set; }

        public string? Title { get; set; }

        public string? Code { get; set; }

        public string? Type { get; set; }

        public string? Status { get; set; }

        public string? Finishing { get; set; }

        /// <summary>
        /// Every listed property is overwritten, so passing null clears a filter that was set
        /// earlier.
        /// </summary>
        public SearchFiltersQuery SetGenericFilters(string? filter_server, string? filter_queuegroup, string? filter_queue, string? filter_station, string? filter_domain, string? filter_user, string? filter_role)
        {
            this.Server = filter_server;
            this.QueueGroup = filter_queuegroup;
            this.Queue = filter_queue;
            this.Station = filter_station;
            this.UserDomain = filter_domain;
            this.UserLogin = filter_user;
            this.Role = filter_role;
            return this;
        }

        public SearchFiltersQuery SetJobFilters(string? filter_title, string? filter_status, string? filter_type, string? filter_code)
        {
            this.Title = filter_title;
            this.Status = filter_status;
            this.Type = filter_type;
            this.Code = filter_code;
            return this;
        }

        public SearchFiltersQuery WhereUserIs(string? domain, string? login)
        {
            this.UserDomain = domain;
            this.UserLogin = login;
            return this;
        }

        /// <summary>
        /// A null token leaves the user filters untouched, whereas the string overload given nulls
        /// clears them.
        /// </summary>
        public SearchFiltersQuery WhereUserIs(Token? token)
        {
            if (token == null) return this;
            this.UserDomain = token.Domain;
            this.UserLogin = token.Name;
            return this;
        }

        public SearchFiltersQuery WhereQueueIs(string queueId)
        {
            this.Queue = queueId;
            return this;
        }

        public SearchFiltersQuery WithSort(string? sort)
        {
            this.Sort = sort;
            return this;
        }

        public DateTime DateFrom { get; set; } = DateTime.MinValue;

        public bool HasDateFrom => this.DateFrom != DateTime.MinValue;

        public DateTime DateTo { get; set; } = DateTime.MaxValue;

        /// <summary>
        /// MinValue also counts as unset here, so both the default MaxValue and default(DateTime)
        /// mean no upper bound; DateFrom treats only MinValue as unset.
        /// </summary>
        public bool HasDateTo => this.DateTo != DateTime.MaxValue && this.DateTo != DateTime.MinValue;

        public SearchFiltersQuery WhereDateInRange(DateTime from, DateTime to)
        {
            this.DateFrom = from;
            this.DateTo = to;
            return this;
        }

        public int Start { get; set; } = 0;

        public int Count { get; set; } = 0;

        public string? Sort { get; set; } = null;

        /// <summary>
        /// This also replaces Sort, so a sort set through WithSort is lost unless it is passed
        /// again.
        /// </summary>
        public SearchFiltersQuery WithPaging(int start, int count, string? sort)
        {
            this.Start = start;
            this.Count = count;
            this.Sort = sort;
            return this;
        }

        public bool IsCachingAllowed { get; set; }

        /// <summary>
        /// Setting the lifetime turns caching on for any non-zero span and off for TimeSpan.Zero;
        /// setting IsCachingAllowed afterwards overrides that.
        /// </summary>
        public TimeSpan CachingLifeTime
        {
            get => this.m_cachingLifeTime;
            set
            {
                this.m_cachingLifeTime = value;
                this.IsCachingAllowed = value != TimeSpan.Zero;
            }
        }
        private TimeSpan m_cachingLifeTime;

        public bool AutoRefresh
        {
            get => this.m_autoRefresh;
            set => this.m_autoRefresh = value;
        }
        private bool m_autoRefresh;


        /// <summary>
        /// Null properties add nothing, so an all-default query gives the prefix, thirteen '|'
        /// separators, then "min-max|0,0|-" and the suffix. The caching settings and AutoRefresh
        /// are not part of the key.
        /// </summary>
        public string GetCachingKey(string prefix, string suffix)
        {
            return prefix
                 + this.Queue + (this.IncludeRedirectedFrom == true ? ",all" : String.Empty)
                 + "|" + this.QueueGroup + "|" + this.Server
                 + "|" + this.UserDomain + "|" + this.UserLogin + "|" + this.Role + "|" + this.UserFullName + "|" + this.Station
                 + "|" + this.Title + "|" + this.Code + "|" + this.Type + "|" + this.Status + "|" + this.Finishing
                 + "|" + (this.DateFrom == DateTime.MinValue ? "min" : this.DateFrom.ToDateTimeString()) + "-" + (this.DateTo == DateTime.MaxValue ? "max" : this.DateTo.ToDateTimeString())
                 + "|" + this.Start + "," + this.Count
                 + "|" + this.Sort + "-" + this.Culture + suffix;
        }

        public string? Culture { get; set; }

        public static void AddRoleJoin(StatCollector statistics, SqlSelectQuery query, string? role)
        {
            // A null or empty role adds no join and no condition.
            if (String.IsNullOrEmpty(role)) return;

            // The "@@@NULL@@@" marker selects documents that have no members row at all, through a
            // correlated count(*) subquery required to equal 0.
            if (role == "@@@NULL@@@")
            {
                SqlSelectQuery roleExists = query.Proxy.CreateSelectQuery("count(*)", Tables.Members);
                roleExists.AddWhere("documents.docID = members.mbrDOC");
                query.AddWhereEQ(roleExists.ToSubQuery(), 0);
            }
            else
            {
                // Members is comma-joined onto From and tied to documents by the condition below;
                // the role name is turned into an id through the statistics collector.
                query.From += ", " + Tables.Members;
                query.AddWhere("documents.docID=members.mbrDOC");
                long rid = statistics.RolesGetIdOrCreate(role);
                query.AddWhereEQ("members.mbrROLE", rid);
            }
        }

        public static void AddDocumentsEventsJoin(StatCollector statistics, SqlSelectQuery query)
        {
            // Comma-joins documents_events onto From and ties it to documents by document id.
            query.From += ", " + Tables.DocumentsEvents;
            query.AddWhere("documents.docID=documents_events.docID");
        }

        public static void AddCodeJoin(StatCollector statistics, SqlSelectQuery query, string? tablePrefix, string? code)
        {
            // With a null prefix the column is written as a bare docCODE; a prefix such as
            // "documents." gives documents.docCODE.
            if (tablePrefix == null) tablePrefix = String.Empty;
            if (code == "@@@NULL@@@")
            {
                // The "@@@NULL@@@" marker matches documents that have no code.
                query.AddWhereNULL(tablePrefix + "docCODE");
            }
            else if (statistics.DatabaseVersion < StatDbVersion.Version51 || !statistics.SQLProxy.IsMSSQL || !statistics.Context.DataSources.HasHierarchicalBillingCodes)
            {
                // A plain LIKE on the code is used when the database is older than Version51, is
                // not MS-SQL, or has no hierarchical billing codes.
                query.AddWhereLK(tablePrefix + "docCODE", Renvolia.Data.SqlHelper.LikeMatchStrict(code));
            }
            else
            {
                //note: MS-SQL only feature
                string join = " LEFT JOIN " + StatCollector.Tables.BillingCodes + " AS c JOIN " + StatCollector.Tables.BillingCodes + " AS p ON p.bcLEFT <= c.bcLEFT AND c.bcRIGHT <= p.bcRIGHT ON " + tablePrefix + "docCODE=c.bcVALUE";

                // The join's ON clause refers to docCODE, so the join goes right after the
                // documents table, before the first comma that follows it; a From of documents
                // then members becomes documents, the LEFT JOIN, then ", members". When documents
                // is missing or is the last table, the join is appended at the end.
                int pos = query.From.IndexOf(StatCollector.Tables.Documents, StringComparison.Ordinal);
                if (pos > -1) pos = query.From.IndexOf(',', pos);
                if (pos > -1)
                    query.From = query.From.Insert(pos, join);
                else
                    query.From += join;

                // c is the document's own billing code row and p is every row whose left and right
                // bounds enclose it, c included. With a non-empty code, a document matches when
                // its own code or any enclosing code matches the pattern; an empty code adds only
                // the join.
                if (!String.IsNullOrEmpty(code))
                {
                    // Both conditions are raw SQL text, so the pattern goes through SQLEncode for
                    // query.Type.
                    query.AddWhereOR
                    (
                        "p.bcVALUE LIKE " + Renvolia.Data.SqlHelper.SQLEncode(Renvolia.Data.SqlHelper.LikeMatchStrict(code), query.Type, true),
                        tablePrefix + "docCODE LIKE " + Renvolia.Data.SqlHelper.SQLEncode(Renvolia.Data.SqlHelper.LikeMatchStrict(code), query.Type, true)
                    );
                }
            }
        }

        /// <summary>Décode une chaîne de filtres, de la forme "&amp;key1=value1&amp;key2=value2&amp;..."</summary>
        /// <param name="query">Chaîne contenant les paramètres du filtre, numériques ou encodés pour les chaînes</param>
        public static ICollection<KeyValuePair<string, string>> DecodeQueryFilters(string query)
        {
            // Null or empty input yields an empty list rather than an error.
            if (String.IsNullOrEmpty(query))
            {
                return new List<KeyValuePair<string, string>>(0);
            }

            // pas de XML?
            if (query.StartsWith("<", StringComparison.Ordinal))
            {
                throw new ArgumentException("The XML syntax for graph filters is not yet implemented. Please use the '&key=value&...' syntax", nameof(query));
            }

            // pas de JSON?
            if (query.StartsWith("{", StringComparison.Ordinal))
            {
                throw new ArgumentException("The JSON syntax for graph filters is not yet implemented. Please use the '&key=value&...' syntax", nameof(query));
            }

            // Syntaxe CGI "&key=value&key2=value2&..."

            if (query.StartsWith("&", StringComparison.Ordinal))
            {
                // Splits after the leading '&'; an input of just "&", or one with a trailing '&',
                // yields an empty pair that fails the '=' check below.
                string[] pairs = query.Substring(1).Split('&');
                var filters = new List<KeyValuePair<string, string>>(pairs.Length);
                for (int i = 0; i < pairs.Length; i++)
                {

                    // Only the first '=' separates key from value, so "&code=a=b" gives key "code"
                    // and value "a=b" before decoding.
                    int p = pairs[i].IndexOf('=');
                    if (p < 0) throw new ArgumentException("Missing '=' separator for '" + pairs[i] + "' in graph query '" + query + "'", nameof(query));
                    if (p == 0) throw new ArgumentException("Missing key for '" + pairs[i] + "' in graph query '" + query + "'", nameof(query));
                    // Keys are lowercased to match the switch in AddQueryFilters, values are
                    // trimmed, and only non-empty values are URL-decoded; duplicate keys are all
                    // kept, in input order.
                    string key = pairs[i].Substring(0, p).ToLowerInvariant();
                    string value = pairs[i].Substring(p + 1).Trim();
                    if (value.Length > 0)
                    {
                        value = UrlEncoding.Decode(value, null);
                    }
                    filters.Add(new KeyValuePair<string, string>(key, value));
                }
                return filters;
            }

            throw new ArgumentException("Invalid filter query syntax (missing starting '&'). Expected format: &key1=value1&key2=value2&...", nameof(query));
        }

        public SearchFiltersQuery AddQueryFilters(string query)
        {
            var filters = DecodeQueryFilters(query);
            if (filters == null || filters.Count == 0) return this;
            foreach (var item in filters)
            {
                // Empty values are skipped, so they never clear an earlier filter, and an unknown
                // key with an empty value is ignored instead of throwing.
                if (!String.IsNullOrEmpty(item.Value))
                {
                    // Keys are applied in order, so a repeated key keeps its last value, and a bad
                    // key throws after the earlier keys are already applied.
                    switch (item.Key)
                    {
                        case "queue":
                            // A leading '$' marks a queue group: "queue=$Sales" sets QueueGroup to
                            // "Sales" and leaves Queue unchanged.
                            if (item.Value[0] == '$')
                                this.QueueGroup = item.Value.Substring(1);
                            else
                                this.Queue = item.Value;
                            break;
                        case "group":
                            this.QueueGroup = item.Value;
                            break;
                        case "server": 
                            this.Server = item.Value; 
                            break;
                        case "station": 
                            this.Station = item.Value;
                            break;
                        case "domain": 
                            this.UserDomain = item.Value; 
                            break;
                        case "user": 
                            this.UserLogin = item.Value; 
                            break;
                        case "role": 
                            this.Role = item.Value;
                            break;
                        case "title": 
                            this.Title = item.Value; 
                            break;
                        case "status": 
                            this.Status = item.Value; 
                            break;
                        // The "jobtype" key fills Type.
                        case "jobtype": 
                            this.Type = item.Value; 
                            break;
                        case "code": 
                            this.Code = item.Value; 
                            break;
                        case "finishing": 
                            this.Finishing = item.Value; 
                            break;
                        default: 
                            throw new ArgumentException($"Invalid key '{item.Key}' in graph query '{query}'", nameof(query));
                    }
                }
            }

            return this;
        }

    }

}
