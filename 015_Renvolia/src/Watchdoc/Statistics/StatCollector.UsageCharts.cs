/*
 * Builds the chart models for the statistics pages: the duplex and simplex split with its savings,
 * a per-device breakdown, daily usage, a yearly heat map, page counts over a chosen period, and
 * finishing shares. Each method turns its date strings into a range, loads the caller's filters
 * into a fresh SearchFiltersQuery, and sets that query's cache lifetime and culture. It then
 * passes the query to a GraphGet or Compute helper of this class and wraps the graphs it gets
 * back. The culture goes into the returned GraphParameters, and the language pack for the same
 * culture supplies the labels.
 */
namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Charting;
	using Renvolia.Diagnostics;
	using Renvolia.Globalization.Wml;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Tools;

	public partial class StatCollector
	{

		/// <summary>
		/// Returns two graphs: a sum graph of duplexed against simplexed sheets, and a main graph
		/// whose bars depend on style. The style may be "simple", "analytic" or "potential", in any
		/// letter case. An empty style falls back to "analytic". Any other style throws
		/// ArgumentException.
		/// </summary>
		internal GraphModel DataGraphPaperFinishing(string style, string filter_query, string date_from, string date_to, bool show_color, string culture)
		{
			DateTime datefrom, dateto;
			date_from.Date2FromTo(date_to, DateTime.Now, true, out datefrom, out dateto);

			// The end bound is passed through Time2359 before it is used, both for the query range
			// and for choosing the cache lifetime below.
			dateto = dateto.Time2359();

			SearchFiltersQuery q = new SearchFiltersQuery();
			q.AddQueryFilters(filter_query);
			q.WhereDateInRange(datefrom, dateto);

			// Cache lifetime depends on where the end bound lies. An end already in the past gets
			// 4 hours. An end of DateTime.MaxValue gets 1 hour. Any other end, meaning one still
			// in the future, gets 15 minutes.
			q.CachingLifeTime = dateto < DateTime.Now
				? TimeSpan.FromHours(4)
				: dateto == DateTime.MaxValue
					? TimeSpan.FromHours(1)
					: TimeSpan.FromMinutes(15);
			q.Culture = culture;

			// All bars below come from this one result, so the duplex potential is computed only
			// once per call.
			DataDuplexPotential pot = ComputeDuplexPotential(q);

			var pack = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);

			var sumgraph = new GraphData(2);
			sumgraph.Values[0].Set(/*id*/"duplex", pot.DuplexedSheets, /*label*/pack.GetMessage("stats/finishing/duplex", "Duplex"));
			sumgraph.Values.SetPenValueColor(0, GraphColor.Duplex);
			sumgraph.Values[1].Set(/*id*/"simplex", pot.SimplexedSheets, /*label*/pack.GetMessage("stats/finishing/simplex", "Simplex"));
			sumgraph.Values.SetPenValueColor(1, GraphColor.Simplex);
			// A graph whose values are all empty becomes a zero-length GraphData. If only some
			// values are empty, those are dropped. YMax is computed after this pruning, so it
			// reflects only the bars that remain.
			if (sumgraph.IsEmpty) sumgraph = new GraphData(0);
			else if (sumgraph.HasAtLeastOneEmpty(0)) sumgraph = sumgraph.DiscardEmptyValues(0);
			sumgraph.YMax = sumgraph.ComputeYMax();

			if (string.IsNullOrEmpty(style)) style = "analytic";

			GraphData mainGraph;
			switch (style.ToLowerInvariant())
			{
				case "simple":
					mainGraph = new GraphData(3);
					mainGraph.Values[0].Set(/*id*/"currentgain", pot.DuplexedSheets, /*label*/pack.GetMessage("stats/finishing/currentgain", "Déjà en\néconomisé"));
					mainGraph.Values.SetPenValueColor(0, GraphColor.Duplex);

					mainGraph.Values[1].Set(/*id*/"potentialgain", pot.PotentialGain, /*label*/pack.GetMessage("stats/finishing/potentialgain", "Economie\npotentielle"));
					mainGraph.Values.SetPenValueColor(1, GraphColor.Potential);

					// The optimum bar is the sum of three counts. For example, 100 potential gain,
					// 300 duplexed and 20 odd pages give 420.
					mainGraph.Values[2].Set(/*id*/"optimium", pot.PotentialGain + pot.DuplexedSheets + pot.OddPages, label: pack.GetMessage("stats/finishing/optimum", "Consommation\noptimale"));
					mainGraph.Values.SetPenValueColor(2, GraphColor.Optimum);
					break;

				case "analytic":
					mainGraph = new GraphData(4);
					mainGraph.Values[0].Set(/*id*/"alreadyduplex", pot.DuplexedSheets, /*label*/pack.GetMessage("stats/finishing/alreadyduplex", "Déjà en\nrecto-verso"));
					mainGraph.Values.SetPenValueColor(0, GraphColor.Duplex);

					mainGraph.Values[1].Set(/*id*/"odd", pot.OddPages, /*label*/pack.GetMessage("stats/finishing/odd", "Recto-verso\nimpossible"));
					mainGraph.Values.SetPenValueColor(1, GraphColor.OddPage);

					mainGraph.Values[2].Set(/*id*/"willbeduplex", pot.PotentialGain, /*label*/pack.GetMessage("stats/finishing/willbeduplex", "Recto-verso\natteignable"));
					mainGraph.Values.SetPenValueColor(2, GraphColor.Optimum);

					mainGraph.Values[3].Set(/*id*/"potentialgain", pot.PotentialGain, /*label*/pack.GetMessage("stats/finishing/potentialgain", "Economie\npotentielle"));
					mainGraph.Values.SetPenValueColor(3, GraphColor.Potential);
					break;

				case "potential":
					mainGraph = new GraphData(3);
					mainGraph.Values[0].Set(/*id*/"alreadyduplex", pot.DuplexedSheets, /*label*/pack.GetMessage("stats/finishing/alreadyduplex", "Déjà en\nrecto-verso"));
					mainGraph.Values.SetPenValueColor(0, GraphColor.Neutral);

					mainGraph.Values[1].Set(/*id*/"odd", pot.OddPages, /*label*/pack.GetMessage("stats/finishing/odd", "Recto-verso\nimpossible"));
					mainGraph.Values.SetPenValueColor(1, GraphColor.OddPage);

					mainGraph.Values[2].Set(/*id*/"potentialduplex", pot.PotentialDuplex, /*label*/pack.GetMessage("stats/finishing/potentialduplex", "Recto-verso\npossible"));
					mainGraph.Values.SetPenValueColor(2, GraphColor.Duplex);
					break;

				default:
					throw new ArgumentException("Invalid view mode", "view");
			}

			// Same pruning as the sum graph. It has to run after the switch because the number of
			// values differs per style.
			if (mainGraph.IsEmpty) mainGraph = new GraphData(0);
			else if (mainGraph.HasAtLeastOneEmpty(0)) mainGraph = mainGraph.DiscardEmptyValues(0);
			mainGraph.YMax = mainGraph.ComputeYMax();

			return new GraphModel
			{
				Name = "PaperFinishing",
				GraphCollection = new GraphCollection(
					sumgraph,
					mainGraph
				),
				GraphParameters = new GraphParameters()
				{
					Culture = q.Culture
				}
			};
		}

		/// <summary>
		/// Groups per-queue usage into buckets by a device property chosen by view, such as brand,
		/// colour or duplex ability, and returns them as one graph. Each view has a "-nb" twin that
		/// counts devices instead of summing their usage.
		/// </summary>
		internal GraphModel DataGraphDeviceProperty(string filter_query, string view, string date_from, string date_to, string culture)
		{
			// A null or empty view is rejected up front because view is read in both switches and
			// by EndsWith below.
			if (string.IsNullOrEmpty(view)) throw new ArgumentNullException(nameof(view));

			if (SiouxLog.IsProfile) Sioux.Profile($"StatsGraphDeviceProperty({{{filter_query}}},v={view},f={date_from},t={date_to})");

			DateTime datefrom, dateto;
			date_from.Date2FromTo(date_to, DateTime.Now, true, out datefrom, out dateto);
			dateto = dateto.Time2359();

			SearchFiltersQuery q = new SearchFiltersQuery();
			q.AddQueryFilters(filter_query);
			// Queue is cleared after the caller's filters are loaded, so a queue filter in
			// filter_query does not narrow the result and every queue's usage is read.
			q.Queue = null;
			q.WhereDateInRange(datefrom, dateto);

			q.CachingLifeTime = dateto < DateTime.Now
				? TimeSpan.FromHours(4)
				: dateto == DateTime.MaxValue
					? TimeSpan.FromHours(1)
					: TimeSpan.FromMinutes(15);
			q.Culture = culture;

			// Each returned value carries a queue id in Data. The loop below resolves that id and
			// folds the value into a bucket keyed by the chosen property.
			var graph = GraphGetDataByQueue(false, true, true, q);

			var dict = new Dictionary<string, double>(StringComparer.Ordinal);
			foreach (var gv in graph.Values)
			{
				string id = gv.Data as string;
				var queue = string.IsNullOrEmpty(id) ? null : this.Context.GetQueue(id, false);
				// A value with no id, or whose id does not resolve to a queue, goes into the
				// shared "unknown" bucket whatever the view.
				if (queue == null)
				{
					id = "unknown";
				}
				else
				{
					switch (view)
					{
						case "brands":
						case "brands-nb":
							id = queue.Brand.ToLowerInvariant();
							break;

						case "type":
						case "type-nb":
							id = (queue.IsColorCapable ? "color-" : "bw-") + queue.Kind;
							break;

						case "color":
						case "color-nb":
							id = queue.IsColorCapable ? "color" : "bw";
							break;

						case "duplex":
						case "duplex-nb":
							id = queue.IsDuplexCapable ? "duplex" : "simplex";
							break;

						case "large":
						case "large-nb":
							id = queue.IsLargeCapable ? "large" : "small";
							break;

						case "status":
						case "status-nb":
							id = queue.Status.ToString();
							break;

						default:
							throw new ArgumentException("Invalid view mode '" + view + "'", nameof(view));
					}
				}

				// In "-nb" views each queue adds 1 and its usage is ignored. For example, three
				// queues of one brand with usage 10, 20 and 5 give 35 under "brands" but 3 under
				// "brands-nb".
				double y = (view.EndsWith("-nb", StringComparison.Ordinal) ? 1d : gv.Y);
				double value;
				if (dict.TryGetValue(id, out value))
				{
					dict[id] = value + y;
				}
				else
				{
					dict[id] = y;
				}
			}

			// The grouped dictionary is rebuilt into a new graph with one value per bucket, filled
			// in the order the keys are enumerated.
			graph = new GraphData(dict.Count);
			var values = graph.Values;
			int i = 0;

			var pack = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);
			foreach (var id in dict.Keys)
			{
				values[i].Y = dict[id];

				// The unknown bucket gets a localized label and the Unknown colour in every view,
				// before the view-specific switch is reached.
				if (string.Equals(id, "unknown"))
				{
					values[i].Label = pack.GetMessage("stats/unknown", "Unknown");
					values.SetPenValueColor(i, GraphColor.Unknown);
				}
				else
				{
					switch (view)
					{
						case "brands":
						case "brands-nb":
							values[i].Label = id.FullNamize();
							values.SetPenValueColor(i, GraphHelper.GetQueueBrandColor(id));
							break;

						case "type":
						case "type-nb":
							values[i].Label = pack.GetMessage("stats/devtypes/" + id, id);
							values.SetPenValueColor(i, GraphHelper.GetDeviceTypeColor(id));
							break;

						case "color":
						case "color-nb":
							values[i].Label = pack.GetMessage("stats/colors/" + id, id);
							values.SetPenValueColor(i, id == "color" ? GraphColor.Details : GraphColor.OddPage);
							break;

						case "duplex":
						case "duplex-nb":
							values[i].Label = pack.GetMessage("stats/duplex/" + id, id);
							values.SetPenValueColor(i, id == "duplex" ? GraphColor.Duplex : GraphColor.OddPage);
							break;

						case "large":
						case "large-nb":
							values[i].Label = pack.GetMessage("stats/large/" + id, id);
							values.SetPenValueColor(i, id == "large" ? GraphColor.Optimum : GraphColor.Incoming);
							break;

						// Status buckets get a label but no pen colour is set for them here.
						case "status":
						case "status-nb":
							values[i].Label = id.FullNamize();
							break;
					}
				}

				++i;
			}

			return new GraphModel()
			{
				Name = "DeviceProperty:" + view,
				GraphCollection = new GraphCollection(
					graph
				),
				GraphParameters = new GraphParameters()
				{
					Culture = q.Culture
				}
			};
		}

		/// <summary>
		/// Returns the job, page and sheet series from GraphGetDailyUsages, and adds an error
		/// series only when no user-side filter is present. isLarge selects per-minute data for
		/// both the usage and the error helpers.
		/// </summary>
		internal GraphModel DataGraphDailyUsage(string filter_query, string date_from, string date_to, string culture, bool isLarge)
		{
#pragma warning disable CA1416
			var now = DateTime.Now;
			DateTime datefrom, dateto;
			date_from.Date2FromTo(date_to, now, true, out datefrom, out dateto);
			dateto = dateto.Time2359();
			if (!string.IsNullOrEmpty(date_from))
			{
				// When a start string is given, its length picks the precision. Strings longer
				// than 8 characters are rounded to 5 minutes. Shorter ones are moved by Time0000.
				datefrom = date_from.Length > 8 ? datefrom.RoundTime(TimeSpan.FromMinutes(5)) : datefrom.Time0000();
			}

			SearchFiltersQuery q = new SearchFiltersQuery();
			q.AddQueryFilters(filter_query);
			q.WhereDateInRange(datefrom, dateto);

			// An open start (DateTime.MinValue) or a past end gets 1 hour. An end of
			// DateTime.MaxValue gets 3 minutes. Anything else gets 15 minutes. The start test
			// comes first, so an open start wins even when the end is MaxValue.
			q.CachingLifeTime = datefrom == DateTime.MinValue || dateto < now
				? TimeSpan.FromHours(1)
				: dateto == DateTime.MaxValue
					? TimeSpan.FromMinutes(3)
					: TimeSpan.FromMinutes(15);

			q.Culture = culture;

			var ret = GraphGetDailyUsages(
				q,
				pages: false,
				perMinute: isLarge
			);
			GraphData gJobs = ret.Item1;
			GraphData gPages = ret.Item2;
			GraphData gShts = ret.Item3;
			GraphData gErrs = null;

			// The error series is fetched only when none of the domain, login, role, station, code
			// or type filters is set. Any one of them skips the call and leaves gErrs null.
			bool errorsApplicable = string.IsNullOrEmpty(q.UserDomain)
			                        && string.IsNullOrEmpty(q.UserLogin)
			                        && string.IsNullOrEmpty(q.Role)
			                        && string.IsNullOrEmpty(q.Station)
			                        && string.IsNullOrEmpty(q.Code)
			                        && string.IsNullOrEmpty(q.Type);
			if (errorsApplicable) gErrs = GraphGetDailyErrors(isLarge, q);

			// Labels are cleared on the jobs series only. The pages and sheets series keep
			// whatever labels the helper gave them.
			for (int i = 0; i < gJobs.Count; i++) gJobs.Values[i].Label = null;

			var graphCollection = new GraphCollection(gJobs, gPages, gShts);
			// The error graph is appended last, so the collection holds three graphs or four
			// depending on the filters.
			if (gErrs != null) graphCollection.Add(gErrs);
			return new GraphModel()
			{
				Name = "DailyUsage",
				GraphCollection = graphCollection,
				GraphParameters = new GraphParameters()
				{
					Culture = q.Culture
				}
			};
#pragma warning restore CA1416
		}

		/// <summary>
		/// Builds a yearly heat map of one measure. view picks the StatUnit and defaults to
		/// "lpages" when null. Unknown views throw before any data is read.
		/// </summary>
		internal GraphModel DataGraphHMap(string filter_query, string date_from, string date_to, string culture, string view)
		{
#pragma warning disable CA1416
			var now = DateTime.Now;
			DateTime datefrom, dateto;
			date_from.Date2FromTo(date_to, now, true, out datefrom, out dateto);
			dateto = dateto.Time2359();
			// The null default applies only to null. An empty string still reaches the switch and
			// throws.
			view = view ?? "lpages";

			SearchFiltersQuery q = new SearchFiltersQuery();
			q.AddQueryFilters(filter_query);
			q.WhereDateInRange(datefrom, dateto);

			q.CachingLifeTime = datefrom == DateTime.MinValue || dateto < now
				? TimeSpan.FromHours(1)
				: dateto == DateTime.MaxValue
					? TimeSpan.FromMinutes(3)
					: TimeSpan.FromMinutes(15);
			q.Culture = culture;
			StatUnit unit;
			switch (view)
			{
				case "lpages":
					unit = StatUnit.LogicalPages;
					break;
				case "docs":
					unit = StatUnit.Jobs;
					break;
				case "cpages":
					unit = StatUnit.ColorPages;
					break;
				case "largepages":
					unit = StatUnit.LargePages;
					break;
				case "sheets":
					unit = StatUnit.Sheets;
					break;
				case "price":
					unit = StatUnit.Price;
					break;
				case "rcost":
					unit = StatUnit.RealCost;
					break;
				case "vcost":
					unit = StatUnit.VirtualCost;
					break;
				default:
					throw new ArgumentException("Unknown view mode", nameof(view));
			}

			// The period is always "year" here. Only the measure varies with view.
			var graphCollection = GraphGetHMapUsage(
				unit,
				"year",
				q);
			return new GraphModel()
			{
				Name = "HMap:" + view,
				GraphCollection = graphCollection,
				GraphParameters = new GraphParameters()
				{
					Culture = q.Culture
				}
			};
#pragma warning restore CA1416
		}

		/// <summary>
		/// Returns main, colour and large series over a period chosen by view, ending at a bound
		/// derived from date_to. Rt tells the chart the range type. The working hours and weekend
		/// days come from the context configuration.
		/// </summary>
		internal PagesGraphModel DataGraphPages(string filter_query, string view, string date_to, string culture)
		{
#pragma warning disable CA1416
			DateTime t;
			if (!string.IsNullOrEmpty(date_to))
			{
				DateTime it;
				// An 8-character value ending in "XX" stands for a whole month. The first six
				// characters plus "01" are parsed, then the date is moved to that month's last
				// day, for example the 29th in a leap-year February.
				if (date_to.Length == 8 && date_to.EndsWith("XX", StringComparison.Ordinal))
				{
					it = Renvolia.Serialization.StringConverters.ParseDateTime(date_to.Substring(0, 6) + "01", DateTime.MaxValue);
					// ParseDateTime is given DateTime.MaxValue as its fallback. A failed parse is
					// therefore detected by comparing with it, and the month-end step is skipped.
					if (DateTime.MaxValue != it)
					{
						it = new DateTime(it.Year, it.Month, DateTime.DaysInMonth(it.Year, it.Month));
					}
				}
				else
				{
					it = Renvolia.Serialization.StringConverters.ParseDateTime(date_to, DateTime.MaxValue);
				}

				// A failed parse keeps MaxValue as the end. Otherwise "day" ends at the start of
				// the following day and every other view ends at Time2359 of the parsed date.
				t = (it == DateTime.MaxValue) ? it :
					view == "day" ? it.Time0000().AddDays(1) : it.Time2359();
			}
			else
			{
				t = DateTime.Now;
				// Without date_to, "day" and "12h" end at the next whole hour; for example 14:20
				// becomes 15:20 and is then rounded to the hour. "year" ends on the current
				// month's last day. Other views end today.
				t = view == "day" || view == "12h" ? t.AddHours(1d).RoundTime(TimeSpan.FromHours(1)) :
					view == "year" ? new DateTime(t.Year, t.Month, DateTime.DaysInMonth(t.Year, t.Month)).Time2359() :
					t.Time2359();
			}

			GraphData gMain = null, gColor = null, gLarge = null;
			GraphRangeType rt = GraphRangeType.Month;

			SearchFiltersQuery q = new SearchFiltersQuery();
			q.AddQueryFilters(filter_query);
			q.DateTo = t;
			q.Culture = culture;
			// Each case sets q.Count, the number of hour, day, week or month periods requested
			// from a helper. It then fetches three series from that helper using the same query,
			// with the second and third boolean flags set differently.
			switch (view)
			{
				case "24h":
				case "day":
					q.Count = 24;
					q.CachingLifeTime = TimeSpan.FromMinutes(4);
					gMain = GraphGetDataByHour(true, false, false, q);
					gColor = GraphGetDataByHour(true, true, false, q);
					gLarge = GraphGetDataByHour(true, true, true, q);
					rt = GraphRangeType.H24;
					break;
				case "yesterday":
					q.Count = 24;
					// "yesterday" keeps 24 hourly periods but moves the end bound back one day.
					t = t.AddDays(-1);
					q.DateTo = t;
					q.CachingLifeTime = TimeSpan.FromHours(1);
					gMain = GraphGetDataByHour(true, false, false, q);
					gColor = GraphGetDataByHour(true, true, false, q);
					gLarge = GraphGetDataByHour(true, true, true, q);
					rt = GraphRangeType.H24;
					break;
				case "4h":
					q.Count = 4;
					q.CachingLifeTime = TimeSpan.FromMinutes(1);
					gMain = GraphGetDataByHour(true, false, false, q);
					gColor = GraphGetDataByHour(true, true, false, q);
					gLarge = GraphGetDataByHour(true, true, true, q);
					rt = GraphRangeType.H24;
					break;
				case "8h":
					q.Count = 8;
					q.CachingLifeTime = TimeSpan.FromMinutes(2);
					gMain = GraphGetDataByHour(true, false, false, q);
					gColor = GraphGetDataByHour(true, true, false, q);
					gLarge = GraphGetDataByHour(true, true, true, q);
					rt = GraphRangeType.H24;
					break;
				case "12h":
					q.Count = 12;
					q.CachingLifeTime = TimeSpan.FromMinutes(3);
					gMain = GraphGetDataByHour(true, false, false, q);
					gColor = GraphGetDataByHour(true, true, false, q);
					gLarge = GraphGetDataByHour(true, true, true, q);
					rt = GraphRangeType.H24;
					break;
				case "7dx":
				case "weekx":
					// The "x" variants leave out the latest period. They move DateTo back one unit
					// and request one period less: here six days ending the day before t.
					q.Count = 6;
					t = t.AddDays(-1);
					q.DateTo = t;
					// The cache test uses the already shifted t. An end at or before now caches
					// for 1 hour. A future end caches for 15 minutes.
					q.CachingLifeTime = t <= DateTime.Now ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15);
					gMain = GraphGetDataByDay(true, false, false, q);
					gColor = GraphGetDataByDay(true, true, false, q);
					gLarge = GraphGetDataByDay(true, true, true, q);
					rt = GraphRangeType.W7D;
					break;
				case "7d":
				case "week":
					q.Count = 7;
					q.CachingLifeTime = t <= DateTime.Now ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(15);
					gMain = GraphGetDataByDay(true, false, false, q);
					gColor = GraphGetDataByDay(true, true, false, q);
					gLarge = GraphGetDataByDay(true, true, true, q);
					rt = GraphRangeType.W7D;
					break;
				case "monthx":
					// Count is taken from t's month before the 7-day shift. For example, a 30-day
					// month gives 23 days ending a week before t.
					q.Count = DateTime.DaysInMonth(t.Year, t.Month) - 7;
					t = t.AddDays(-7);
					q.DateTo = t;
					q.CachingLifeTime = t <= DateTime.Now ? TimeSpan.FromHours(4) : TimeSpan.FromMinutes(30);
					gMain = GraphGetDataByDay(true, false, false, q);
					gColor = GraphGetDataByDay(true, true, false, q);
					gLarge = GraphGetDataByDay(true, true, true, q);
					rt = GraphRangeType.Month;
					break;
				case "month":
					q.Count = DateTime.DaysInMonth(t.Year, t.Month);
					q.CachingLifeTime = t <= DateTime.Now ? TimeSpan.FromHours(4) : TimeSpan.FromMinutes(30);
					gMain = GraphGetDataByDay(true, false, false, q);
					gColor = GraphGetDataByDay(true, true, false, q);
					gLarge = GraphGetDataByDay(true, true, true, q);
					rt = GraphRangeType.Month;
					break;
				case "365dx":
				case "yeardaysx":
					// The leap-year test also uses t before the shift, so a leap year asks for 365
					// days ending one day earlier.
					q.Count = (DateTime.IsLeapYear(t.Year) ? 366 : 365) - 1;
					t = t.AddDays(-1);
					q.DateTo = t;
					q.CachingLifeTime = TimeSpan.FromHours(4);
					gMain = GraphGetDataByDay(true, false, false, q);
					gColor = GraphGetDataByDay(true, true, false, q);
					gLarge = GraphGetDataByDay(true, true, true, q);
					rt = GraphRangeType.Year365D;
					break;
				case "365d":
				case "yeardays":
					q.Count = DateTime.IsLeapYear(t.Year) ? 366 : 365;
					q.CachingLifeTime = TimeSpan.FromHours(4);
					gMain = GraphGetDataByDay(true, false, false, q);
					gColor = GraphGetDataByDay(true, true, false, q);
					gLarge = GraphGetDataByDay(true, true, true, q);
					rt = GraphRangeType.Year365D;
					break;
				case "yearweeks":
					q.Count = 53;
					q.CachingLifeTime = TimeSpan.FromHours(4);
					gMain = GraphGetDataByWeek(true, false, false, q);
					gColor = GraphGetDataByWeek(true, true, false, q);
					gLarge = GraphGetDataByWeek(true, true, true, q);
					rt = GraphRangeType.Year52W;
					break;
				case "monthhours":
					// Hourly periods across the whole month: a 30-day month asks for 720 hours.
					q.Count = DateTime.DaysInMonth(t.Year, t.Month) * 24;
					q.CachingLifeTime = TimeSpan.FromHours(4);
					gMain = GraphGetDataByHour(true, false, false, q);
					gColor = GraphGetDataByHour(true, true, false, q);
					gLarge = GraphGetDataByHour(true, true, true, q);
					rt = GraphRangeType.Month30D;
					break;
				case "yearx":
					q.Count = 11;
					t = t.AddMonths(-1);
					q.DateTo = t;
					q.CachingLifeTime = TimeSpan.FromHours(4);
					gMain = GraphGetDataByMonth(GraphContentType.Documents, false, false, q);
					gColor = GraphGetDataByMonth(GraphContentType.Documents, true, false, q);
					gLarge = GraphGetDataByMonth(GraphContentType.Documents, true, true, q);
					rt = GraphRangeType.Year;
					break;
				case "year":
					q.Count = 12;
					q.CachingLifeTime = TimeSpan.FromHours(4);
					gMain = GraphGetDataByMonth(GraphContentType.Documents, false, false, q);
					gColor = GraphGetDataByMonth(GraphContentType.Documents, true, false, q);
					gLarge = GraphGetDataByMonth(GraphContentType.Documents, true, true, q);
					rt = GraphRangeType.Year;
					break;
				default:
					throw new ArgumentException("View mode '" + view + "' is not supported", nameof(view));
			}

			var graphCollection = new GraphCollection(gMain, gColor, gLarge);
			return new PagesGraphModel()
			{
				Name = "Pages:" + view,
				GraphCollection = graphCollection,
				GraphParameters = new GraphParameters()
				{
					Culture = q.Culture
				},
				Rt = rt,
				WorkingHours = this.Context.ConfigWorkingHours,
				WeekendDays = this.Context.ConfigWeekEndDays
			};
#pragma warning restore CA1416
		}

		/// <summary>
		/// Returns one graph per requested finishing, such as colour or duplex. Each graph gives
		/// that finishing's share, in percent, of the unfiltered total for every period. The total
		/// itself is used only as the divisor and is not returned.
		/// </summary>
		internal GraphCollection DataGraphFinishing(string filter_query, string view, string date_to, string culture)
		{
#pragma warning disable CA1416
			var now = DateTime.Now;
			DateTime t;
			if (!string.IsNullOrEmpty(date_to))
			{
				// Unlike the pages method, a date that cannot be parsed falls back to now rather
				// than to a sentinel.
				t = (view == "day") ? Renvolia.Serialization.StringConverters.ParseDateTime(date_to, now).Time0000().AddDays(1) :
					Renvolia.Serialization.StringConverters.ParseDateTime(date_to, now).Time2359();
			}
			else
			{
				t = (view == "day") ? now.AddHours(1) :
					view == "year" ? new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month)).Time2359() :
					now.Time2359();
			}

			SearchFiltersQuery q = new SearchFiltersQuery();
			q.AddQueryFilters(filter_query);
			q.DateTo = t;
			q.Culture = culture;

			if (string.IsNullOrEmpty(q.Finishing))
			{
				// With no finishing filter, colour and duplex are charted.
				q.Finishing = "color|duplex";
			}
			string[] arr = q.Finishing.Split('|');

			var dict = new GraphCollection(arr.Length);
			GraphData totalgraph = null;

			// Pass 0 runs with the finishing filter cleared and yields the total. Passes 1 to n
			// each set one finishing from the list, so the loop runs one more time than the list
			// has entries. The shared query is reused and its Finishing field changes on every
			// pass.
			for (int k = 0; k < (arr.Length + 1); ++k)
			{
				q.Finishing = (k == 0) ? null : arr[k - 1];

				GraphData graph = null;
				switch (view)
				{
					case "day":
						q.Count = 24;
						q.CachingLifeTime = TimeSpan.FromMinutes(5);
						graph = GraphGetDataByHour(true, true, false, q);
						break;
					case "48h":
						q.Count = 48;
						q.CachingLifeTime = TimeSpan.FromMinutes(5);
						graph = GraphGetDataByHour(true, true, false, q);
						break;
					case "week":
						q.Count = 7;
						q.CachingLifeTime = TimeSpan.FromHours(1);
						graph = GraphGetDataByDay(true, true, false, q);
						break;
					case "month":
						q.Count = DateTime.DaysInMonth(t.Year, t.Month);
						q.CachingLifeTime = TimeSpan.FromHours(4);
						graph = GraphGetDataByDay(true, true, false, q);
						break;
					case "yearweeks":
						q.Count = 53;
						q.CachingLifeTime = TimeSpan.FromHours(4);
						graph = GraphGetDataByWeek(true, true, false, q);
						break;
					case "year":
						q.Count = 12;
						q.CachingLifeTime = TimeSpan.FromHours(4);
						graph = GraphGetDataByMonth(GraphContentType.Documents, true, false, q);
						break;
					default:
						throw new ArgumentException("Invalid view '" + view + "'", nameof(view));
				}

				if (graph != null)
				{
					if (k == 0)
					{
						totalgraph = graph;
					}
					else
					{
						var fordict = new GraphData(graph.Count);
						var srcv = graph.Values;
						var dstv = fordict.Values;
						for (int i = 0; i < srcv.Length; ++i)
						{
							if (i > totalgraph.Count) break;
							double total = totalgraph[i];
							dstv[i] = srcv[i];
							// Each period becomes a percentage of the total for the same period.
							// For example, 10 duplex jobs out of 40 give 25. A zero total gives 0
							// instead of a division by zero.
							dstv[i].Y = (total == 0) ? 0 : (srcv[i].Y * 100) / total;
						}
						// A series whose largest value is not positive, such as one with no
						// matching jobs, is left out. Kept series are pinned to a 0 to 100 scale
						// and tagged with their finishing name.
						if (fordict.ComputeYMax() > 0)
						{
							fordict.YMin = 0d;
							fordict.YMax = 100d;
							fordict.Tag = q.Finishing;
							dict.Add(fordict);
						}
					}
				}
			}

			return dict;
#pragma warning restore CA1416
		}
	}
}
