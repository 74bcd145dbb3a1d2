/*
 * Turns statistics requests into encoded chart images, and also handles a few administration calls
 * for the statistics database and the document preview configuration. Each graph method follows
 * the same path: it resolves the culture from the session token and fetches a graph model from
 * Context.Statistics. Some methods then let GraphCustom adjust the model to the requested size.
 * The model's GraphCollection entries go to a GraphHelper renderer with a GraphContext built from
 * size, background and culture, and GraphCustom.EncodeImage turns the image into the returned
 * bytes. Any exception is wrapped by ReportError with a comma-separated summary of the arguments
 * and rethrown, while several methods return a rendered error image when the statistics store is
 * not ready.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Charting;
	using Renvolia.Charting.Renderers;
	using Renvolia.Collections.Caching;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization;
	using Renvolia.Globalization.Wml;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Tools;
	using Renvolia.Tools.Crystal;
	using Renvolia.Web.Hosting;
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;
	using System.Linq;
	using System.Security.Principal;
	using System.Web;
	using System.Xml;

	/// <summary>Point d'entrée (backend) du <see cref="PrintMonitorWebService"/></summary>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		/// <summary>Génère le graphique pour les indicateurs de status</summary>
		public byte[] StatsGraphStatus(string session_id, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			// The try covers every step, including the token lookup, so any failure is reported
			// through ReportError with the call's arguments.
			try
			{
				// The culture passed in is replaced by the value returned for the session token,
				// and every later step uses that value.
				culture = GetCultureFromToken(session_id, culture);
				var model = Context.Statistics.DataGraphStatus(filter_query, date_from, date_to, culture);

				// GraphCustom returns the model to render, so the assignment matters: the
				// following lines read the returned instance.
				model = GraphCustom.StatsGraphStatus(model, width, height);

				// Both graphs are read before the renderer is chosen, so the model is expected to
				// hold at least two entries even when only the first is drawn.
				var graph1 = model.GraphCollection[0];
				var graph2 = model.GraphCollection[1];
				var ctx = new GraphContext(width, height, background, culture);
				// Aggregate statistics draw one pie with factor 1f; otherwise both graphs are
				// drawn side by side with factor 2f. The using disposes the image once it is
				// encoded.
				using (var image = model.GraphParameters.IsAggregateStats ? GraphHelper.RenderPieGraph(graph1, ctx, 1f) : GraphHelper.RenderDualPieGraph(graph1, graph2, ctx, 2f))
				{
					// A null image becomes a PNG error image of the requested size instead of an
					// exception; a using block accepts a null resource.
					if (image == null) return GraphHelper.RenderERROR("NULL image", width, height, System.Drawing.Imaging.ImageFormat.Png);

					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				// The size appears as width x height, for example width 300 and height 200 give
				// "300x200"; the session id is not part of the summary.
				throw ReportError(String.Format("StatsGraphStatus,{0},{1},{2},{3},{4}x{5},{6},{7}", filter_query, view, date_from, date_to, width, height, background, culture), e);
			}
		}

		/// <summary>Génère le graphique pour la répartition par type de data d'un travail</summary>
		public byte[] StatsGraphJobType(string session_id, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string overlays, string culture)
		{
			try
			{
				culture = GetCultureFromToken(session_id, culture);
				var model = Context.Statistics.DataGraphJobType(filter_query, date_from, date_to, culture);

				// The adjusted model replaces the fetched one before rendering, as in the status
				// graph.
				model = GraphCustom.StatsGraphJobType(model, width, height);

				var graph1 = model.GraphCollection[0];
				var ctx = new GraphContext(width, height, background, culture);
				// A single pie with factor 2f; the image is disposed after encoding.
				using (var image = GraphHelper.RenderPieGraph(graph1, ctx, 2f))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphJobType,{0},{1},{2},{3},{4}x{5},{6},{7},{8}", filter_query, view, date_from, date_to, width, height, background, overlays, culture), e);
			}
		}

		/// <summary>Génère le graphique pour la répartition de jobs par filtre manuel</summary>
		public byte[] StatsGraphFilter(string session_id, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				culture = GetCultureFromToken(session_id, culture);
				var model = Context.Statistics.DataGraphFilter(filter_query, date_from, date_to, culture);

				model = GraphCustom.StatsGraphFilter(model, width, height);

				var graph1 = model.GraphCollection[0];
				// Unlike the status and job type graphs, the context takes its culture from the
				// model's GraphParameters rather than from the token-resolved culture.
				var ctx = new GraphContext(width, height, background, model.GraphParameters.Culture);
				// Single pie with factor 0.5f.
				using (var image = GraphHelper.RenderPieGraph(graph1, ctx, 0.5f))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphFilter,{0},{1},{2},{3},{4}x{5},{6},{7}", filter_query, view, date_from, date_to, width, height, background, culture), e);
			}
		}

		/// <summary>Génère le graphique pour la répartition des Format et des Media</summary>
		public byte[] StatsGraphFormat(string session_id, string filter_query, string date_from, string date_to, int width, int height, bool show_color, string background, string filters, string culture)
		{
			try
			{
				// The profiling string is only built when profiling is enabled, so normal calls
				// skip the formatting work.
				if (Sioux.IsProfile)
				{
					// Doubled braces print literal braces, so a filter "a=1" is logged as "{a=1}".
					Sioux.Profile(string.Format("StatsGraphFormat({{{0}}},{1},{2},{3}x{4},{5},{6},{7},{8})", filter_query, date_from, date_to, width, height, show_color, background, filters, culture));
				}

				culture = GetCultureFromToken(session_id, culture);
				// The image is declared outside the inner try so the finally block can dispose
				// whatever was rendered, even when encoding or ClearFillAndDraw throws.
				Image image = null;
				try
				{
					// show_color and filters are passed to the data layer as well as shaping the
					// rendering below.
					var model = Context.Statistics.DataGraphFormat(filter_query, date_from, date_to, show_color, filters, culture);
					model = GraphCustom.StatsGraphFormat(model, width, height, show_color);
					var ctx = new GraphContext(width, height, background, model.GraphParameters.Culture);

					// With colours, two graphs are drawn as a dual pie; without, only the first
					// graph is drawn.
					if (show_color)
					{
						var graph1 = model.GraphCollection[0];
						var graph2 = model.GraphCollection[1];
						// The second graph is passed first here, the reverse of the other dual pie
						// calls, with factor 3f.
						image = GraphHelper.RenderDualPieGraph(graph2, graph1, ctx, 3f);
						// ClearFillAndDraw runs after rendering, with true on both graphs in the
						// colour case and false on the single graph otherwise.
						graph1.ClearFillAndDraw(true);
						graph2.ClearFillAndDraw(true);
					}
					else
					{
						var graph1 = model.GraphCollection[0];
						image = GraphHelper.RenderPieGraph(graph1, ctx, 2f);
						graph1.ClearFillAndDraw(false);
					}
					// Encoding happens inside the inner try, so the image is still alive while it
					// is encoded and disposed only afterwards.
					var bytes = GraphCustom.EncodeImage(image);

					return bytes;
				}
				finally
				{
					// The finally runs before the outer catch, so the image is disposed before
					// ReportError wraps the exception.
					if (image != null) image.Dispose();
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphFormat,{{{0}}},{1},{2},{3}x{4},{5},{6},{7},{8}", filter_query, date_from, date_to, width, height, show_color, background, filters, culture), e);
			}
		}

		/// <summary>Génère le graphique pour la répartition du papier et des finitions</summary>
		public byte[] StatsGraphPaperFinishing(string session_id, string style, string filter_query, string date_from, string date_to, int width, int height, bool show_color, string background, string culture)
		{
			try
			{
				if (Sioux.IsProfile)
				{
					// The profiling string includes the style argument, which is also sent to the
					// data layer.
					Sioux.Profile(string.Format("StatsGraphPaperFinishing({0},{{{1}}},{2},{3},{4}x{5},{6},{7},{8})", style, filter_query, date_from, date_to, width, height, show_color, background, culture));
				}

				culture = GetCultureFromToken(session_id, culture);
				// style and show_color shape the data query; the following GraphCustom call
				// receives only the size.
				var model = Context.Statistics.DataGraphPaperFinishing(style, filter_query, date_from, date_to, show_color, culture);

				model = GraphCustom.StatsGraphPaperFinishing(model, width, height);

				var graph1 = model.GraphCollection[0];
				var graph2 = model.GraphCollection[1];
				var ctx = new GraphContext(width, height, background, culture);
				// Dual pie with factor 0f, drawing the first graph then the second.
				using (var image = GraphHelper.RenderDualPieGraph(graph1, graph2, ctx, 0f))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphPaperFinishing,{0},{{{1}}},{2},{3},{4}x{5},{6},{7},{8}", style, filter_query, date_from, date_to, width, height, show_color, background, culture), e);
			}
		}

		/// <summary>Génère le graphique pour les propriétés des périphériques</summary>
		public byte[] StatsGraphDeviceProperty(string session_id, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				culture = GetCultureFromToken(session_id, culture);
				// view is passed to the data layer here, unlike most other pie graphs.
				var model = Context.Statistics.DataGraphDeviceProperty(filter_query, view, date_from, date_to, culture);
				// Rendering and encoding both happen inside GraphCustom.RenderDevicePropertyImage,
				// so no GraphContext is built and the culture is used only for the data query.
				return GraphCustom.RenderDevicePropertyImage(model, width, height, background);
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphDeviceProperty,{0},{1},{2},{3},{4}x{5},{6},{7}", filter_query, view, date_from, date_to, width, height, background, culture), e);
			}
		}

		/// <summary>Génère le graphique pour l'utilisation quotidienne des imprimantes</summary>
		public byte[] StatsGraphDailyUsage(string session_id, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile(string.Format("StatsGraphDailyUsage({{{0}{1}}},{2},{3},{4}x{5},{6},{7}", filter_query, view, date_from, date_to, width, height, background, culture));
				}

				// Size checks throw before the readiness check; the exception goes through
				// ReportError, so a too-small request yields a wrapped error rather than an error
				// image.
				if (width < 64) throw new ArgumentException("The width is too small (64 pixels minimum)", "width");
				if (height < 32) throw new ArgumentException("The height is too small (32 pixels minimum)", "height");

				// When the store is not ready a PNG error image of the requested size is returned,
				// before the token is even looked up.
				if (!Context.Statistics.IsReady) return GraphHelper.RenderERROR("Database not ready", width, height, System.Drawing.Imaging.ImageFormat.Png);

				culture = GetCultureFromToken(session_id, culture);
				// The last argument is true only when height exceeds 128: 129 gives true, 128
				// gives false.
				var model = Context.Statistics.DataGraphDailyUsage(filter_query, date_from, date_to, culture, height > 128);

				model = GraphCustom.StatsGraphDailyUsage(model, width, height);

				// One captured now is used both to resolve the date range and to compute the day
				// length, so the two agree.
				var now = DateTime.Now;
				DateTime dtFrom, dtTo;
					 // Resolves the date strings into dtFrom and dtTo relative to now.
					 KTL.Date2FromTo(date_from, date_to, now, true, out dtFrom, out dtTo);
				// roll the dtTo to 23:59:59 for the day...
				dtTo = KTL.Time2359(dtTo);

				// calculate the length of the day (or when to stop draughtsboard...)
				float dayLength = -1;
				// An open end (dtTo equal to DateTime.MaxValue) is measured up to now. When the
				// range spans at most 1.1 days, dayLength becomes the elapsed fraction of today;
				// otherwise it stays -1.
				if ((((dtTo == DateTime.MaxValue) ? now : dtTo) - dtFrom).TotalDays <= 1.1)
				{
					// For example at 06:30 this gives 6 * 60 + 30 = 390 minutes.
					dayLength = (now.Hour * 60 + now.Minute); // in minutes
					// dayLength is a float, so the division keeps the fraction: 390 / 1440 is
					// about 0.27, and 18:00 gives 1080 / 1440 = 0.75.
					dayLength /= (24 * 60); // as a fraction of the day...
				}

				var ctx = new GraphContext(width, height, background, culture);
				// The four graphs are taken by index 0 to 3, so the model must hold at least four
				// entries.
				using (var image = GraphHelper.RenderRadialGraph(model.GraphCollection[0], model.GraphCollection[1], model.GraphCollection[2], model.GraphCollection[3], dayLength, true, ctx))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphDailyUsage,{{{0}}},{1},{2},{3},{4}x{5},{6},{7}", filter_query, view, date_from, date_to, width, height, background, culture), e);
			}
		}

		/// <summary>Génère le graphique pour les habitudes mensuelles et horaires des utilisateurs</summary>
		public byte[] StatsGraphHMap(string session_id, string filter_query, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{

				// The readiness check comes before the token lookup, so a store that is not ready
				// returns a PNG error image without resolving the culture.
				if (!Context.Statistics.IsReady) return GraphHelper.RenderERROR("Database not ready", width, height, System.Drawing.Imaging.ImageFormat.Png);

				culture = GetCultureFromToken(session_id, culture);
				// The language pack is used only to build the month labels below.
				var messages = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);

				// Les dates 'from' et 'to' ne représentent pas les bornes réelle pour le calcul du graphe: il s'agit juste des bornes de l'historique
				KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out var leftDate, out var rightDate);
				rightDate = KTL.Time2359(rightDate);

				// The raw date strings are passed to the data layer, not the resolved dates.
				var model = Context.Statistics.DataGraphHMap(filter_query, date_from, date_to, culture, view);

				// Labels always start at January of leftDate's year and run through December,
				// whatever the requested range.
				var dtYearStart = new DateTime(leftDate.Year, 1, 1);
				var labels = new string[12];
				for (int i = 0; i < labels.Length; i++)
				{
					// Widths of 600 or more get full month names; 599 or less gets the short form.
					labels[i] = GraphHelper.GetMonthName(messages, dtYearStart.AddMonths(i), width >= 600 ? "full" : "small");
				}

				var ctx = new GraphContext(width, height, background, culture);
				// The whole collection is drawn as a height map with a blank range type and values
				// centred on Y.
				using (var image = GraphHelper.RenderHeightMapGraph(model.GraphCollection, labels, GraphRangeType.Blank, ValueDisplayStyle.YCenterValue, ctx))
				{
					return GraphCustom.EncodeImage(image);
				}

			}
			catch (Exception e)
			{
				// The culture is not part of this error summary.
				throw ReportError(String.Format("StatsGraphHMap,{0},{1},{2},{3},{4}x{5},{6}", filter_query, view, date_from, date_to, width, height, background), e);
			}
		}

		/// <summary>Génère le graphique pour les indicateurs de pages et de finitions</summary>
		public byte[] StatsGraphPages(string session_id, string filter_query, string view, string date_to, int width, int height, string background, string overlays, string culture)
		{
			try
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile
					(
						$"StatsGraphPages({{{filter_query}}},{view},{date_to},{width},{height},{background},{overlays},{culture})"
					);
				}

				// A null, empty or "today" view is mapped to "day" before the data request.
				if (string.IsNullOrEmpty(view) || view == "today") view = "day";
				// The minimums here are 60 by 16 pixels, smaller than the 64 by 32 of the daily
				// usage graph.
				if (width < 60) throw new ArgumentException("The width is too small (60px minimum)", "width");
				if (height < 16) throw new ArgumentException("The height is too small (16px minimum)", "height");

				if (!Context.Statistics.IsReady) return GraphHelper.RenderERROR("Database not ready", width, height, System.Drawing.Imaging.ImageFormat.Png);

				culture = GetCultureFromToken(session_id, culture);
				var model = Context.Statistics.DataGraphPages(filter_query, view, date_to, culture);

				// Only this graph passes the configured working hours and weekend days to the
				// context.
				var ctx = new GraphContext(width, height, background, culture, Context.ConfigWorkingHours, Context.ConfigWeekEndDays);

				// Three graphs plus the model's own range type Rt are drawn together.
				using (var image = GraphHelper.RenderTriGraph(ctx, model.GraphCollection[0], model.GraphCollection[1], model.GraphCollection[2], model.Rt))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphPages,{{{0}}},{1},{2},{3}x{4},{5},{6}", filter_query, view, date_to, width, height, overlays, background), e);
			}
		}

		/// <summary>Génère le graphique pour les coûts</summary>
		public byte[] StatsGraphCosts(string session_id, string filter_query, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("StatsGraphPages({" + filter_query + "}," + date_from + "," + date_to + "," + width.ToString() + "," + height.ToString() + "," + background + "," + culture + ")");
				}

				if (width < 60) throw new ArgumentException("The width is too small (60px minimum)", "width");
				if (height < 16) throw new ArgumentException("The height is too small (16px minimum)", "height");

				if (!Context.Statistics.IsReady) return GraphHelper.RenderERROR("Database not ready", width, height, System.Drawing.Imaging.ImageFormat.Png);

				culture = GetCultureFromToken(session_id, culture);
				// Costs are fetched as a monthly model through GraphGetModelByMonth with the Cost
				// content type.
				var model = Context.Statistics.GraphGetModelByMonth(GraphContentType.Cost, filter_query, date_from, date_to, culture);

				var ctx = new GraphContext(width, height, background, culture);
				// Only the first value of the collection is drawn; the other two series are null
				// and the range type is blank.
				using (var image = GraphHelper.RenderTriGraph(ctx, model.GraphCollection.Values[0], null, null, GraphRangeType.Blank))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphPages,{{{0}}},{1},{2},{3}x{4},{5}", filter_query, date_from, date_to, width, height, background), e);
			}
		}

		/// <summary>Génère le graphique pour les utilisateurs</summary>
		public byte[] StatsGraphUsers(string session_id, string filter_query, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("StatsGraphPages({" + filter_query + "}," + date_from + "," + date_to + "," + width.ToString() + "," + height.ToString() + "," + background + "," + culture + ")");
				}

				if (width < 60) throw new ArgumentException("The width is too small (60px minimum)", "width");
				if (height < 16) throw new ArgumentException("The height is too small (16px minimum)", "height");

				if (!Context.Statistics.IsReady) return GraphHelper.RenderERROR("Database not ready", width, height, System.Drawing.Imaging.ImageFormat.Png);

				culture = GetCultureFromToken(session_id, culture);
				// Same monthly model and rendering as the costs graph, with the Users content
				// type.
				var model = Context.Statistics.GraphGetModelByMonth(GraphContentType.Users, filter_query, date_from, date_to, culture);

				var ctx = new GraphContext(width, height, background, culture);
				using (var image = GraphHelper.RenderTriGraph(ctx, model.GraphCollection.Values[0], null, null, GraphRangeType.Blank))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphPages,{{{0}}},{1},{2},{3}x{4},{5}", filter_query, date_from, date_to, width, height, background), e);
			}
		}

		/// <summary>Génère le graphique pour les indicateurs de pages et de finitions</summary>
		public byte[] StatsGraphFinishing(string session_id, string filter_query, string view, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile
					(
						$"StatsGraphFinishing({{{filter_query}}},{view},{date_to},{width}x{height},{background},{culture})"
					);
				}

				// Only a null or empty view defaults to "day"; "today" is not remapped here,
				// unlike StatsGraphPages.
				if (string.IsNullOrEmpty(view)) view = "day";
				// The minimums here are 64 by 32 pixels.
				if (width < 64) throw new ArgumentException("La largeur est trop petite (64px minimum)", "width");
				if (height < 32) throw new ArgumentException("La hauteur est trop petite (32px minimum)", "height");

				culture = GetCultureFromToken(session_id, culture);
				// There is no readiness check before this query, unlike the pages and costs
				// graphs.
				var model = Context.Statistics.DataGraphFinishing(filter_query, view, date_to, culture);

				var ctx = new GraphContext(width, height, background, culture);
				// The whole model is passed to RenderSimpleGraphs with Y values displayed.
				using (var image = GraphHelper.RenderSimpleGraphs(model, ValueDisplayStyle.YValue, ctx))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphFinishing,{{{0}}},{1},{2},{3}x{4},{5},{6}", filter_query, view, date_to, width, height, background, culture), e);
			}
		}

		/// <summary>Génère le graphique pour les compteurs historiques</summary>
		public byte[] StatsGraphCounters(string session_id, string table, string type, string filter_server, string filter_queue, string filter_queuegroup, string view, string style, string date_from, string date_to, int width, int height, string background, string culture)
		{
			// This check runs before the try, so these views log a warning and return null rather
			// than an image or a reported error.
			if (view == "range" || view == "none" || view == "thisweek" || view == "today")
			{
				if (Sioux.IsWarning) Sioux.Warning(string.Format("Trying to get graph counter with unsupported view: '{0}' No graph will be generated: StatsGraphCounters,{1},{2},{3},{4},{5},{6},{7},{8}x{9},{10}", view, table, type, filter_server, filter_queue, filter_queuegroup, view, date_to, width, height, background));
				return null;
			}

			try
			{
				culture = GetCultureFromToken(session_id, culture);
				// The data layer receives the width, not the culture; the culture resolved above
				// is used only for the rendering context.
				var model = Context.Statistics.DataGraphCounters(table, type, filter_server, filter_queue, filter_queuegroup, view, style, date_from, date_to, width);

				// Style particulier
				switch (model.Style)
				{
					// Every spark style shares this block; any other style falls through to the
					// simple graphs renderer with the model's DisplayStyle.
					case "spark":
					case "spark:line":
					case "spark:cbars":
					case "spark:center":
					case "spark:bars":
					case "spark:spectro":
					case "spark:cspectro":
						{
							// Held outside the inner try so the finally can dispose it once
							// encoding is done or has failed.
							Image image = null;
							try
							{
								var ctx = new GraphContext(width, height, background, culture);

								// Le nombre d'éléments par unité de temps dépend de la vue demandée...
								int elemsPerUnit;
								// Each named spark style maps to a SparkLineRenderMode;
								// "spark:center" and "spark:cbars" both draw two bar graphs, and
								// "spark:line" draws a single spectrometer.
								switch (model.Style)
								{
									case "spark:spectro":
										image = GraphHelper.RenderSparkline(model.GraphCollection[0], SparkLineRenderMode.Spectrometer, model.StyleOptions, model.Color, ctx);
										break;
									case "spark:cspectro":
										image = GraphHelper.RenderSparkline(model.GraphCollection[0], SparkLineRenderMode.TwoSpectrometers, model.StyleOptions, model.Color, ctx);
										break;
									case "spark:bars":
										image = GraphHelper.RenderSparkline(model.GraphCollection[0], SparkLineRenderMode.Bars, model.StyleOptions, model.Color, ctx);
										break;
									case "spark:center":
									case "spark:cbars":
										image = GraphHelper.RenderSparkline(model.GraphCollection[0], SparkLineRenderMode.TwoBarGraphs, model.StyleOptions, model.Color, ctx);
										break;
									case "spark:line":
										image = GraphHelper.RenderSparkline(model.GraphCollection[0], SparkLineRenderMode.SingleSpectrometer, model.StyleOptions, model.Color, ctx);
										break;
									default:
										// Only the plain "spark" style reaches this branch,
										// because every other spark style has its own case above.
										// The graph's point count is divided by 168 for month, 24
										// for week and 12 otherwise, and integer division
										// truncates. For example, 48 points in week view give 2,
										// and fewer points than the divisor give 0.
										elemsPerUnit = view == "month" ? (7 * 24) : (view == "week" ? 24 : 12);
										image = GraphHelper.RenderSparkArea(model.GraphCollection[0], model.GraphCollection[0].Count / elemsPerUnit, model.Color, ctx);
										break;
								}

								// Encoding happens inside the try, so the image is disposed only
								// after its bytes are produced.
								return GraphCustom.EncodeImage(image);
							}
							finally
							{
								// The null-conditional call covers a renderer that threw before
								// the image was assigned.
								image?.Dispose();
							}
						}

					default:
						{
							var ctx = new GraphContext(width, height, background, culture);
							// Non-spark styles render the whole collection with the display style
							// the data layer chose.
							using (var image = GraphHelper.RenderSimpleGraphs(model.GraphCollection, model.DisplayStyle, ctx))
							{
								return GraphCustom.EncodeImage(image);
							}
						}
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphCounters,{0},{1},{2},{3},{4},{5},{6},{7}x{8},{9}", table, type, filter_server, filter_queue, filter_queuegroup, view, date_to, width, height, background), e);
			}
		}

		/// <summary>Génère le graphique pour les Area charts des Report Views</summary>
		public byte[] StatsGraphArea(string session_id, string table, string type, string filter_server, string filter_queue, string filter_queuegroup, string view, string date_from, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				culture = GetCultureFromToken(session_id, culture);
				var dt = WmlMessages.CurrentApplication.GetLanguagePack(culture, false);
				// The label size is chosen by exact width: 256 gives "medium", 160 gives "small"
				// and any other width, such as 200, gives "big".
				var area_labels = (width == 256 ? "medium" : (width == 160 ? "small" : "big"));
				// The background and the language pack are passed to the data layer, which builds
				// the labels and map used below.
				var model = Context.Statistics.DataGraphArea(table, type, filter_server, filter_queue, filter_queuegroup, view, date_from, date_to, background, dt, area_labels);

				var ctx = new GraphContext(width, height, background, culture);
				// The model supplies the graphs, map, labels and view that drive the area
				// rendering.
				using (var image = GraphHelper.RenderAreaGraphs(model.GraphCollection, model.Map, model.Labels, model.View, ctx))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphArea,{0},{1},{2},{3},{4},{5},{6},{7}x{8},{9}", table, type, filter_server, filter_queue, filter_queuegroup, view, date_to, width, height, background), e);
			}
		}

		/// <summary>Génère le graphique pour les Band charts des Report Views</summary>
		public byte[] StatsGraphBands(string session_id, string table, string type, string filter_server, string filter_queue, string filter_queuegroup, string view, string date_to, int width, int height, string background, string culture)
		{
			try
			{
				culture = GetCultureFromToken(session_id, culture);
				var model = Context.Statistics.DataGraphBands(table, type, filter_server, filter_queue, filter_queuegroup, view, date_to);
				// The Y axis is forced to 0 to 100 whatever range the data layer set, before
				// rendering.
				model.YMax = 100;
				model.YMin = 0;

				var ctx = new GraphContext(width, height, background, culture);
				// The band model is drawn with the second argument set to true.
				using (var image = GraphHelper.Render8TrackGraphs(model, true, ctx))
				{
					return GraphCustom.EncodeImage(image);
				}
			}
			catch (Exception e)
			{
				throw ReportError(String.Format("StatsGraphBands,{0},{1},{2},{3},{4},{5},{6},{7}x{8},{9}", table, type, filter_server, filter_queue, filter_queuegroup, view, date_to, width, height, background), e);
			}
		}

		#region Administration Service

		/// <summary>Vérifie de nouveau si la base de données en cours d'import est bien prête</summary>
		public void AdminServiceRecheckDatabase(string session_id)
		{
			try
			{
				// Only an administrator for all products passes; the returned token is used for
				// the log line.
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);
				if (Sioux.IsVerbose) Sioux.Verbose($"AdminServiceRecheckDatabase() by {token}");

				// On recheck la base de données
				Context.Statistics.CheckIfDatabaseNeedsReboot();
			}
			catch (Exception e)
			{
				// Failures of the security check or the recheck are wrapped by ReportError with
				// only the method name.
				throw ReportError("AdminServiceRecheckDatabase", e);
			}
		}

		/// <summary>Retourne les infos pour la page "Admin/Preview" (configuration des Document Preview)</summary>
		public string AdminPreviewGetConfig(string session_id)
		{
			try
			{
				// The check here is limited to the TAKEAWAY product, so administrators of that
				// product can read the preview configuration.
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY); // TAKEAWAY properties only!
				if (Sioux.IsVerbose) Sioux.Verbose($"AdminPreviewGetConfig() by {token}");

				// The response is opened and closed through s_builder; the session, server,
				// license and roles blocks are appended in this order before the configuration.
				var builder = s_builder.OpenResponse(null);
				OutputSessionInfo(builder, token);
				OutputServerInfo(builder, true);
				OutputLicenseInfo(builder, false);
				OutputRolesInfo(builder, token);

				var node = this.Context.ConfigPreview.Node;
				// The preview node is appended as raw XML, including its own element.
				builder.Append(node.OuterXml);

				return s_builder.CloseResponse(builder);
			}
			catch (Exception e)
			{
				throw ReportError("AdminPreviewGetConfig", e);
			}
		}

		/// <summary>Sets the content of the document preview configuration</summary>
		public bool AdminPreviewSetConfig(string session_id, string xml)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY); // TAKEAWAY properties only!
				if (Sioux.IsInfo) Sioux.Info($"AdminPreviewSetConfig() by {token}");

				// Parsing errors are wrapped in an ArgumentException naming xml, with the original
				// exception kept as the inner one; fatal errors pass through unchanged.
				var doc = new XmlDocument();
				try
				{
					doc.LoadXml(xml);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					throw new ArgumentException($"Invalid XML Data: {e.Message}", nameof(xml), e);
				}
				// The root element must be named "preview"; the document is rejected before
				// anything is changed.
				if (doc.DocumentElement.Name != "preview")
				{
					throw new ArgumentException("root node 'preview' expected", nameof(xml));
				}

				var node = this.Context.ConfigPreview.Node;
				// Only the children are copied, so the stored node keeps its own attributes and
				// the root attributes of the input are ignored.
				node.InnerXml = doc.DocumentElement.InnerXml;
				// The configuration is saved before the audit and the cache restart, so it stays
				// saved even if cache activation then throws.
				Config.Save();

				// The change is audited with the administrator's token.
				this.Context.AuditConfigChanged("Document preview configuration changed", token);

				var cache = this.Context.PreviewCache;
				// Without a cache, one is created only when the preview cache module is enabled;
				// otherwise the call fails after the configuration has been saved.
				if (cache == null)
				{
					if (this.Context.Modules.PreviewCacheEnabled)
					{
						// The new cache is initialised before it is stored in the context, so the
						// context only receives a cache whose Init returned.
						cache = new PreviewCache(Context);
						cache.Init();
						this.Context.PreviewCache = cache;
					}
					else
					{
						throw new InvalidOperationException("The cache could not be activated");
					}
				}
				else
				{
					// Locking on the cache instance keeps the shutdown and restart together for
					// any other code that locks the same object.
					lock (cache)
					{
						cache.Shutdown();
						cache.Init();
					}
				}

				// Success always returns true; every failure surfaces as an exception through
				// ReportError.
				return true;
			}
			catch (Exception e)
			{
				throw ReportError("AdminPreviewSetConfig", e);
			}
		}
		#endregion

	}

}
