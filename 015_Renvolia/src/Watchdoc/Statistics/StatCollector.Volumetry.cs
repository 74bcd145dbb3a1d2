/*
 * Builds SQL select queries over document events and queue counters and returns statistics as XML
 * strings or as QueueVolumetry objects. Each public method follows the same path. It builds a
 * cache key from the filter plus a prefix and suffix that encode the call's options. A non-null
 * cached value is returned at once. Otherwise the method builds the query with a private Create
 * method, runs it, and stores the result for the filter's CachingLifeTime. The monthly consumption
 * report differs: the cache holds only an open-ended fragment of past months, and the current
 * month and closing tag are appended on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Renvolia.Collections.Caching;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.SpoolMonitor.EcoEstimator;

namespace Renvolia.Watchdoc.Statistics
{
	/// <summary>Classe d'encapsulation de l'acc?s aux informations statistiques pour Watchdoc</summary>
	public partial class StatCollector
	{
		#region Statistiques en g?n?ral

		#region Volum?trie

		#region Pages / Feuilles d?gradation par type de m?dia

		/// <summary>
		/// Builds a query that returns one row per documents_events field/flag pair, with summed
		/// previous values, new values and savings. It can change the caller's filter: when a login
		/// is given without a domain, the default directory is written into filter.UserDomain
		/// itself.
		/// </summary>
		private SqlSelectQuery VolumetryGetTransformationsQuery(SearchFiltersQuery filter)
		{
			// A login alone is matched together with a domain, so the default directory stands in
			// for the missing one. It is then applied as a docDOMAIN condition further down.
			if (!string.IsNullOrEmpty(filter.UserLogin) && string.IsNullOrEmpty(filter.UserDomain))
			{
				filter.UserDomain = Context.Directories.DefaultDirectory;
			}
			// COALESCE makes a null previous or new value count as zero inside its sum.
			SqlSelectQuery query = SQLProxy.CreateSelectQuery("documents_events.docevtFIELD as 'trans_event', " +
															  "documents_events.docevtFLAG as 'trans_type', " + "SUM(COALESCE(documents_events.docevtPREVIOUS, 0)) as 'trans_oldvalue', " +
															  "SUM(COALESCE(documents_events.docevtVALUE, 0)) as 'trans_newvalue', " + "SUM(documents_events.docevtSAVINGS) AS 'trans_savings'", Tables.Documents);
			// The selected columns all come from documents_events, so this join must be added
			// before the query can run.
			SearchFiltersQuery.AddDocumentsEventsJoin(this, query);
			// Grouping on both columns gives one row for each transformation field and flag.
			query.GroupBy = "documents_events.docevtFIELD, documents_events.docevtFLAG";
			if (!String.IsNullOrEmpty(filter.Role))
			{ SearchFiltersQuery.AddRoleJoin(this, query, filter.Role); }

			if (filter.HasDateFrom)
				query.AddWhereGE("docDATEOPERATION", filter.DateFrom);
			// The upper date bound goes through Time2359 here. The counters queries below compare
			// DateTo as given.
			if (filter.HasDateTo)
				query.AddWhereLE("docDATEOPERATION", filter.DateTo.Time2359());
			if (!String.IsNullOrEmpty(filter.Server))
				query.AddWhereEQ("docQSITE", filter.Server, true);
			if (!string.IsNullOrEmpty(filter.QueueGroup))
				query.AddWhereEQ("docQGROUP", filter.QueueGroup, true);
			if (!String.IsNullOrEmpty(filter.Queue))
				query.AddWhereEQ("docQUEUE", filter.Queue, true);
			// Station, Title and Code use LIKE patterns built by SqlHelper.LikeMatch. The other
			// text filters use equality conditions.
			if (!String.IsNullOrEmpty(filter.Station))
				query.AddWhereLK("docSTATION", SqlHelper.LikeMatch(filter.Station));
			if (!String.IsNullOrEmpty(filter.UserLogin))
				query.AddWhereEQ("docUSER", filter.UserLogin);
			if (!String.IsNullOrEmpty(filter.UserDomain))
				query.AddWhereEQ("docDOMAIN", filter.UserDomain, true);
			if (!string.IsNullOrEmpty(filter.Title))
				query.AddWhereLK("docTITLE", SqlHelper.LikeMatch(filter.Title));
			if (!string.IsNullOrEmpty(filter.Status))
				query.AddWhereEQ("docSTATUS", filter.Status, true);
			if (!string.IsNullOrEmpty(filter.Type))
				query.AddWhereEQ("docTYPE", filter.Type);
			if (!string.IsNullOrEmpty(filter.Code))
			{
				// This marker value selects documents whose docCODE is null instead of matching a
				// pattern.
				if (filter.Code == "@@@NULL@@@")
				{
					query.AddWhereNULL("docCODE");
				}
				else
				{
					query.AddWhereLK("docCODE", SqlHelper.LikeMatch(filter.Code));
				}
			}

			// These two conditions apply whatever the filter holds: only rows with docPRINTED = 1
			// and evtTYPE = 1 are counted.
			query.AddWhereEQ("docPRINTED", 1);
			query.AddWhereEQ("evtTYPE", 1);

			// The query text is logged only when both the global debug switch and IsDebugStats are
			// on.
			if (Sioux.IsDebug && IsDebugStats)
				Sioux.Debug("VolumetryGetByTransformations: " + query);

			return query;
		}

		#endregion

		#region Disponibilit? par files

		/// <summary>
		/// Returns availability counters as XML. When global is true, all queues are folded into
		/// one row. Otherwise there is one row per queue.
		/// </summary>
		public String AvailabilityGetByQueuesAsXML(SearchFiltersQuery filter, bool global, PrecisionLevel scale)
		{
			Contract.NotNull(filter, nameof(filter));
			// Caching needs both the filter's permission and the collector-wide XML cache switch.
			bool useCache = filter.IsCachingAllowed && this.IsXmlQueryCacheEnabled;
			string key = null;
			if (useCache)
			{
				// Both global and scale go into the key prefix, so results for different modes or
				// precision levels never share a cache entry.
				key = filter.GetCachingKey(global ? "availAll-" + scale.ToString() + "-" : "availByQueues-" + scale.ToString() + "-", "-AsXml");
				string value;
				// A cached null counts as a miss, and the query runs again.
				if (this.s_xmlQueryCache.Check(key, out value) && value != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("AvailabilityGetByQueuesAsXML Hit  :) " + key);
					return value;
				}
				if (Sioux.IsProfile) Sioux.Profile("AvailabilityGetByQueuesAsXML Miss :( " + key);
			}

			var query = CreateAvailabilityGetByQueuesQuery(filter, global, scale);
			// The result uses Availability and Queue as the names passed for the document and its
			// rows.
			var xml = ExecuteXMLQuery(query, "Availability", "Queue", true);

			// The key is only set when useCache is true, so this write happens only on the same
			// path that computed it.
			if (useCache) this.s_xmlQueryCache.Set(key, xml, filter.CachingLifeTime);
			return xml;
		}

		/// <summary>
		/// Builds the availability query. sheets is the spread of the cumulative cntSHEETSTOTAL
		/// counter over the matching rows: samples of 1200 and 1450 give 250. The status columns
		/// are summed and nb counts the samples.
		/// </summary>
		private SqlSelectQuery CreateAvailabilityGetByQueuesQuery(SearchFiltersQuery filter, bool global, PrecisionLevel scale)
		{
			Contract.NotNull(filter, nameof(filter));

			var query = SQLProxy.CreateSelectQuery(
				(global ? string.Empty : "cntQUEUE as queue, ") +
				"max(cntSHEETSTOTAL)-min(cntSHEETSTOTAL) as 'sheets', " +
				"sum(dltSTATUSUNREACHABLE) as 'unreachable', " +
				"sum(dltSTATUSERROR) as 'error', " +
				"sum(dltSTATUSOFFLINE) as 'offline', " +
				"sum(dltSTATUSPAUSED) as 'paused', " +
				"sum(dltSTATUSPOWERSAVE) as 'powersave', " +
				"sum(dltSTATUSREADY) as 'ready', " +
				"sum(dltSTATUSWARMINGUP) as 'warmingup', " +
				"sum(dltSTATUSPROCESSING) as 'processing', " +
				"count(*) as 'nb'",
				Tables.QueuesCounters);
			// In global mode the queue column is also left out of the select list, so without
			// grouping the query returns a single aggregate row.
			if (!global)
				query.GroupBy = "cntQUEUE";

			//****		Filtres		****
			if (filter.HasDateFrom)
				query.AddWhereGE("cntDATE", filter.DateFrom);
			if (filter.HasDateTo)
				query.AddWhereLE("cntDATE", filter.DateTo);
			// Only samples stored at the requested precision level are aggregated, which is why
			// scale also appears in the cache key.
			query.AddWhereEQ("cntLEVEL", (int)scale);
			if (!String.IsNullOrEmpty(filter.Server))
				query.AddWhereEQ("cntSERVER", filter.Server, true);
			if (!String.IsNullOrEmpty(filter.QueueGroup))
				query.AddWhereEQ("cntQGROUP", filter.QueueGroup, true);
			if (!String.IsNullOrEmpty(filter.Queue))
				query.AddWhereEQ("cntQUEUE", filter.Queue, true);
			//****************************

			if (Sioux.IsDebug && IsDebugStats)
				Sioux.Debug("AvailabilityGetByQueues: " + query);

			return query;
		}

		#endregion

		#region Compteurs par files

		/// <summary>Retire un rapport xml contenant les compteurs agr?g?s par file d'impression ? partir de donn?es SNMP</summary>
		/// <param name="filter">Filtres de la requête</param>
		/// <param name="fine">True = pr?cision fine (10 minutes), False = pr?cicion 2 heures</param>
		/// <returns></returns>
		[Obsolete("Utiliser ReportCountersByQueueAsXml")]
		public String PageCountersGetByQueuesAsXML(SearchFiltersQuery filter, bool fine)
		{
			// The key prefix tells the fine and coarse variants apart, so the two never return
			// each other's cached XML.
			Contract.NotNull(filter, nameof(filter));
			bool useCache = filter.IsCachingAllowed && this.IsXmlQueryCacheEnabled;
			string key = null;
			if (useCache)
			{
				key = filter.GetCachingKey("countersByQueues-" + (fine ? "Fine-" : "Hour-"), "-AsXml");
				string value;
				if (this.s_xmlQueryCache.Check(key, out value) && value != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("PageCountersGetByQueuesAsXML Hit  :) " + key);
					return value;
				}
				if (Sioux.IsProfile) Sioux.Profile("PageCountersGetByQueuesAsXML Miss :( " + key);
			}

			var query = CreatePageCountersGetByQueuesQuery(filter, fine);
			var xml = ExecuteXMLQuery(query, "Counters", "Queue", true);

			if (useCache) this.s_xmlQueryCache.Set(key, xml, filter.CachingLifeTime);
			return xml;
		}

		/// <summary>Retire un rapport xml contenant les compteurs agr?g?s par file d'impression ? partir de donn?es SNMP</summary>
		/// <param name="filter">Filtres de la requête</param>
		/// <param name="fine">True = pr?cision fine (10 minutes), False = pr?cicion 2 heures</param>
		/// <returns></returns>
		[Obsolete]
		private SqlSelectQuery CreatePageCountersGetByQueuesQuery(SearchFiltersQuery filter, bool fine)
		{
			Contract.NotNull(filter, nameof(filter));

			// Returns the minimum and maximum of each cumulative counter per queue, plus the
			// number of seconds between the first and last sample. A caller can derive volumes
			// from these as max minus min.
			var query = SQLProxy.CreateSelectQuery(
				"cntQUEUE as queue, " +
				SQLProxy.KeywordDiffSeconds("min(cntDATE)", "max(cntDATE)") + " as duration, " +
				"min(cntSHEETSTOTAL) as min_sheets, max(cntSHEETSTOTAL) as max_sheets, " +
				"min(cntSHEETSBLACK) as min_black, max(cntSHEETSBLACK) as max_black, " +
				"min(cntSHEETSCOLOR) as min_color, max(cntSHEETSCOLOR) as max_color, " +
				"min(cntSHEETSDUPLEX) as min_duplex, max(cntSHEETSDUPLEX) as max_duplex, " +
				"min(cntSHEETSA4) as min_a4, max(cntSHEETSA4) as max_a4, " +
				"min(cntSHEETSA3) as min_a3, max(cntSHEETSA3) as max_a3, " +
				"min(cntSHEETSPRINT) as min_print, max(cntSHEETSPRINT) as max_print, " +
				"min(cntSHEETSCOPY) as min_copy, max(cntSHEETSCOPY) as max_copy, " +
				"min(cntSHEETSSCAN) as min_scan, max(cntSHEETSSCAN) as max_scan, " +
				"min(cntSHEETSFAX) as min_fax, max(cntSHEETSFAX) as max_fax, " +
				"min(cntSHEETSBLACKPRINT) as min_blackprint, max(cntSHEETSBLACKPRINT) as max_blackprint, " +
				"min(cntSHEETSCOLORPRINT) as min_colorprint, max(cntSHEETSCOLORPRINT) as max_colorprint, " +
				"min(cntSHEETSBLACKCOPY) as min_blackcopy, max(cntSHEETSBLACKCOPY) as max_blackcopy, " +
				"min(cntSHEETSCOLORCOPY) as min_colorcopy, max(cntSHEETSCOLORCOPY) as max_colorcopy, " +
				"count(*) as nb",
				Tables.QueuesCounters);

			// One row per queue, matching the queue column selected first.
			query.GroupBy = "cntQUEUE";

			//****		Filtres		****
			if (filter.HasDateFrom)
				query.AddWhereGE("cntDATE", filter.DateFrom);
			if (filter.HasDateTo)
				query.AddWhereLE("cntDATE", filter.DateTo);

			// Fine maps to the Store level and anything else maps to Crunch. No other level can
			// be requested here.
			query.AddWhereEQ("cntLEVEL", fine ? (int)PrecisionLevel.Store : (int)PrecisionLevel.Crunch);
			// Only SNMP-sourced samples with a non-null sheet total are used, so every min and max
			// comes from a real reading.
			query.AddWhereEQ("cntSNMP", true);
			query.AddWhereNOTNULL("cntSHEETSTOTAL");

			if (!String.IsNullOrEmpty(filter.Server))
				query.AddWhereEQ("cntSERVER", filter.Server, true);
			if (!string.IsNullOrEmpty(filter.QueueGroup))
				query.AddWhereEQ("cntQGROUP", filter.QueueGroup, true);
			if (!String.IsNullOrEmpty(filter.Queue))
				query.AddWhereEQ("cntQUEUE", filter.Queue, true);
			//****************************

			if (Sioux.IsDebug && IsDebugStats)
				Sioux.Debug("AvailabilityGetByQueues: " + query);

			return query;
		}

		#endregion

		#region R?cup?ration du volume global par files

		/// <summary>
		/// Returns per-queue volumetry as XML. The decomposed flag changes both the query and the
		/// key suffix.
		/// </summary>
		public string VolumetryGetByQueuesAsXML(SearchFiltersQuery filter, bool decomposed)
		{
			Contract.NotNull(filter, nameof(filter));
			bool useCache = filter.IsCachingAllowed && this.IsXmlQueryCacheEnabled;
			string key = null;
			if (useCache)
			{
				key = filter.GetCachingKey("volumByQueues-", (decomposed ? "-Decomposed" : "-Combined") + "-AsXml");
				string value;
				if (this.s_xmlQueryCache.Check(key, out value) && value != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("VolumetryGetByQueuesAsXML Hit  :) " + key);
					return value;
				}
				if (Sioux.IsProfile) Sioux.Profile("VolumetryGetByQueuesAsXML Miss :( " + key);
			}

			var query = CreateVolumetryGetByQueuesQuery(decomposed, filter);
			var xml = ExecuteXMLQuery(query, "Volumetry", "Queue", true);

			if (useCache) this.s_xmlQueryCache.Set(key, xml, filter.CachingLifeTime);
			return xml;
		}

		/// <summary>
		/// Returns the same volumetry as a list of objects. It uses the separate object cache, and
		/// the only check here is filter.IsCachingAllowed; the XML cache switch plays no part.
		/// </summary>
		public List<QueueVolumetry> VolumetryGetByQueuesAsObject(SearchFiltersQuery filter, bool decomposed)
		{
			Contract.NotNull(filter, nameof(filter));
			string key = null;
			if (filter.IsCachingAllowed)
			{
				key = filter.GetCachingKey("volumByQueues-", (decomposed ? "-Decomposed" : "-Combined") + "-AsObject");
				object value;
				if (this.s_objectQueryCache.Check(key, out value) && value != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("VolumetryGetByQueuesAsObject Hit  :) " + key);
					// The stored list is cast back directly, so the key suffix "-AsObject" must
					// keep this entry apart from the XML entries.
					return (List<QueueVolumetry>)value;
				}
				if (Sioux.IsProfile) Sioux.Profile("VolumetryGetByQueuesAsObject Miss :( " + key);
			}

			var query = CreateVolumetryGetByQueuesQuery(decomposed, filter);

			var res = new List<QueueVolumetry>();
			// CloseConnection means disposing the reader at the end of the using block also closes
			// its connection.
			using (var rdr = ExecuteReader(query, CommandBehavior.CloseConnection))
			{
				if (rdr.HasRows)
				{
					while (rdr.Read() && rdr.HasRows)
					{
						// In decomposed mode the data columns start at index 2 and Queue is left
						// empty. In combined mode column 0 holds the queue name and the data
						// starts at index 1.
						int startIndex = decomposed ? 2 : 1;
						// On databases newer than Version51 the result has more columns before the
						// outbound block, so every outbound index shifts. In combined mode,
						// OutboundPages is read from column 1 + 17 = 18 instead of 1 + 10 = 11.
						bool bigRequestPages = DatabaseVersion > StatDbVersion.Version51;
						var item = new QueueVolumetry
						{
							Queue = decomposed ? "" : SqlHelper.GetFieldString(rdr, 0, ""),
							InboundPages = SqlHelper.GetFieldInt(rdr, startIndex, 0),
							InboundColorPages = SqlHelper.GetFieldInt(rdr, startIndex + 2, 0),
							InboundLargePages = SqlHelper.GetFieldInt(rdr, startIndex + 3, 0),
							InboundDuplexPages = SqlHelper.GetFieldInt(rdr, startIndex + 4, 0),
							InboundOddSimplexPages = SqlHelper.GetFieldInt(rdr, startIndex + 5, 0),
							InboundDocs = SqlHelper.GetFieldInt(rdr, startIndex + 6, 0),
							InboundSize = SqlHelper.GetFieldLong(rdr, startIndex + 9, 0),
							OutboundPages = SqlHelper.GetFieldInt(rdr, bigRequestPages ? startIndex + 17 : startIndex + 10, 0),
							OutboundColorPages = SqlHelper.GetFieldInt(rdr, bigRequestPages ? startIndex + 21 : startIndex + 12, 0),
							OutboundLargePages = SqlHelper.GetFieldInt(rdr, bigRequestPages ? startIndex + 22 : startIndex + 13, 0),
							OutboundDuplexPages = SqlHelper.GetFieldInt(rdr, bigRequestPages ? startIndex + 23 : startIndex + 14, 0),
							OutboundOddSimplexPages = SqlHelper.GetFieldInt(rdr, bigRequestPages ? startIndex + 24 : startIndex + 15, 0),
							OutboundDocs = SqlHelper.GetFieldInt(rdr, bigRequestPages ? startIndex + 25 : startIndex + 16, 0),
							OutboundSize = SqlHelper.GetFieldLong(rdr, bigRequestPages ? startIndex + 28 : startIndex + 19, 0),
						};
						res.Add(item);
					}
				}
			}

			// An empty list is cached too, so a filter that matches nothing is not queried again
			// until the entry expires.
			if (filter.IsCachingAllowed) this.s_objectQueryCache.Set(key, res, filter.CachingLifeTime);
			return res;
		}

		#endregion

		#region R?cup?ration du volume des suppressions de pages par files

		/// <summary>
		/// Same pattern as the volume report, with its own key prefix and PagesDeletion as the row
		/// name passed to ExecuteXMLQuery.
		/// </summary>
		public string VolumetryGetPagesDeletionByQueuesAsXML(SearchFiltersQuery filter, bool decomposed)
		{
			Contract.NotNull(filter, nameof(filter));
			bool useCache = filter.IsCachingAllowed && this.IsXmlQueryCacheEnabled;
			string key = null;
			if (useCache)
			{
				key = filter.GetCachingKey("volumPagesDeletionByQueues-", (decomposed ? "-Decomposed" : "-Combined") + "-AsXml");
				string value;
				if (this.s_xmlQueryCache.Check(key, out value) && value != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("VolumetryGetPagesDeletionByQueuesAsXML Hit  :) " + key);
					return value;
				}
				if (Sioux.IsProfile) Sioux.Profile("VolumetryGetPagesDeletionByQueuesAsXML Miss :( " + key);
			}

			var query = CreateVolumetryGetPagesDeletionByQueuesQuery(decomposed, filter);
			var xml = ExecuteXMLQuery(query, "Volumetry", "PagesDeletion", true);

			if (useCache) this.s_xmlQueryCache.Set(key, xml, filter.CachingLifeTime);
			return xml;
		}
		#endregion

		/// <summary>
		/// Builds a consumptionsByMonth XML document with one consumption element per month. Past
		/// months come from the cache when possible, while the current month is always fetched
		/// fresh.
		/// </summary>
		internal string ConsumptionsGetByMonthAsXML(SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, nameof(filter));
			bool useCache =   filter.IsCachingAllowed && this.IsXmlQueryCacheEnabled;
			string key = null;

			if (useCache)
			{
				//C'est faux : les informations sur les ?conomies d'encre ne seront pas ? jour. Ces donn?es sont en cache.
				key = filter.GetCachingKey("consumptionsByMonth-" , "-AsXml");
				string value;
				if (this.s_xmlQueryCache.Check(key, out value) && value != null)
				{
					if (Sioux.IsProfile) Sioux.Profile("ConsumptionsGetByMonthAsXML Hit :) " + key);
					// The cached text holds the opening tag and past months but no closing tag.
					// That is why this branch appends the latest month and then closes the root
					// itself.
					var sb = new StringBuilder(value);
					var currentMonth = Context.Statistics.GetConsumptionForLastMonth();
					if (currentMonth != null)
					{
						sb.Append("<awd:consumption ");
						WriteAttribute(sb, "Year", currentMonth.Year.ToString());
						WriteAttribute(sb, "Month", currentMonth.Month.ToString());
						WriteAttribute(sb, "PageCount", currentMonth.PageCount.ToString());
						WriteAttribute(sb, "SheetCount", currentMonth.SheetCount.ToString());
						// Cost is formatted with the invariant culture so its decimal separator
						// does not depend on the server's culture.
						WriteAttribute(sb, "Cost", currentMonth.Cost.ToString(CultureInfo.InvariantCulture));
						sb.AppendLine("/>");
					}
					sb.Append("</awd:consumptionsByMonth>");
					return sb.ToString();
				}
				if (Sioux.IsProfile) Sioux.Profile("ConsumptionsGetByMonthAsXML Miss :(" + key);
			}

			// On a miss all months are fetched once. The list is used both for the cached past
			// months and for the current month appended after caching.
			var consumptions = Context.Statistics.GetConsumptionsByMonth();
			var builder = new StringBuilder();
			builder.AppendLine("<awd:consumptionsByMonth>");

			// Entries for the current year and month are left out here so that they never end up
			// in the cache.
			foreach (var consumption in consumptions.Where(c => (c.Year != DateTime.Now.Year || c.Month != DateTime.Now.Month)))
			{
				builder.Append("<awd:consumption ");
				WriteAttribute(builder, "Year", consumption.Year.ToString());
				WriteAttribute(builder, "Month", consumption.Month.ToString());
				WriteAttribute(builder, "PageCount", consumption.PageCount.ToString());
				WriteAttribute(builder, "SheetCount", consumption.SheetCount.ToString());
				WriteAttribute(builder, "Cost", consumption.Cost.ToString(CultureInfo.InvariantCulture));
				builder.AppendLine("/>");
			}

			// The snapshot is taken before the current month and closing tag are added. It is this
			// open-ended fragment that the hit branch later completes.
			var xml = builder.ToString();

			if (useCache) this.s_xmlQueryCache.Set(key, xml, filter.CachingLifeTime);

			// Appended after the cache write, so the current month's figures are rebuilt on each
			// miss rather than stored.
			var currentMonthVariable = consumptions.FirstOrDefault(c => (c.Year == DateTime.Now.Year && c.Month == DateTime.Now.Month));
			if (currentMonthVariable != null)
			{
				builder.Append("<awd:consumption ");
				WriteAttribute(builder, "Year", currentMonthVariable.Year.ToString());
				WriteAttribute(builder, "Month", currentMonthVariable.Month.ToString());
				WriteAttribute(builder, "PageCount", currentMonthVariable.PageCount.ToString());
				WriteAttribute(builder, "SheetCount", currentMonthVariable.SheetCount.ToString());
				WriteAttribute(builder, "Cost", currentMonthVariable.Cost.ToString(CultureInfo.InvariantCulture));
				builder.AppendLine("/>");
			}

			// Closes the root element that the cached fragment leaves open.
			builder.Append("</awd:consumptionsByMonth>");

			return builder.ToString();
		}

		/// <summary>
		/// Appends name="value" followed by a space, so consecutive calls build an attribute list.
		/// For example, "PageCount" with "42" appends PageCount="42" and a space. The value is
		/// inserted exactly as passed.
		/// </summary>
		private static void WriteAttribute(StringBuilder sb, string attribute, string value)
		{
			sb.Append(attribute+"=\"" + value + "\" ");
		}
		#endregion

		#endregion
	}
}
