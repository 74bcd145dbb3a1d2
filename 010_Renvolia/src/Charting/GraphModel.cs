// ReSharper disable ClassNeverInstantiated.Global

// ReSharper disable ArrangeBraces_array_initializer

namespace Renvolia.Charting
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using Renvolia.Data;
	using Renvolia.Globalization.Wml;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Tools;
	using Renvolia.Charting.Renderers;

	/// <summary>
	/// Query settings shared by every graph model. Culture feeds each GraphContext and the language
	/// pack lookups. DateFrom and DateTo are the raw range strings that the daily usage and heat
	/// map images pass to KTL.Date2FromTo. IsAggregateStats switches the status graph from a dual
	/// pie to a single pie.
	/// </summary>
	public class GraphParameters
	{
		public string Culture { get; set; }
		public string DateFrom { get; set; }
		public string DateTo { get; set; }
		public bool IsAggregateStats { get; set; }
	}

	/// <summary>
	/// Base payload for the image methods in GraphCustom. Both properties start as fresh instances,
	/// so a model built with only Name set still has a collection and a parameters object to read
	/// from.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Name={" + nameof(Name) +"}")]
	public class GraphModel
	{
		public string Name { get; set; }

		public GraphCollection GraphCollection { get; set; } = new GraphCollection();

		public GraphParameters GraphParameters { get; set; } = new GraphParameters();
	}

	/// <summary>
	/// Model for the versus pie. StatsGraphVersusOthers applies Color and Label to the first value,
	/// and the second value becomes the uncolored "Others" slice.
	/// </summary>
	public sealed class VersusGraphModel : GraphModel
	{
		public GraphColor Color { get; set; }

		public string Label { get; set; }
	}

	/// <summary>
	/// Model for the pages tri-graph. Rt is passed to RenderTriGraph, while WorkingHours and
	/// WeekendDays go through the six-argument GraphContext constructor.
	/// </summary>
	public sealed class PagesGraphModel : GraphModel
	{
		public GraphRangeType Rt { get; set; }
		public string WorkingHours { get; set; }
		public WeekEndDays WeekendDays { get; set; }
	}

	/// <summary>
	/// Model for counter images. Style picks either a sparkline renderer or RenderSimpleGraphs in
	/// StatsGraphCountersImage, and DisplayStyle applies only to RenderSimpleGraphs. View sets how
	/// many points make up one day of a spark area.
	/// </summary>
	public sealed class CountersGraphModel : GraphModel
	{
		public string Color { get; set; }
		public ValueDisplayStyle DisplayStyle { get; set; }
		public string Style { get; set; }

		public string StyleOptions { get; set; }
		public string View { get; set; }
	}

	/// <summary>
	/// Model for area graphs. Map, Labels and View are passed to RenderAreaGraphs unchanged.
	/// </summary>
	public sealed class AreaGraphModel : GraphModel
	{
		public bool[] Map { get; set; }
		public string[] Labels { get; set; }
		public string View { get; set; }
	}

	/// <summary>
	/// Produces encoded image bytes for each statistics chart. Most charts come as a pair. An
	/// extension method assigns colors or labels in place to the values of the model's
	/// GraphCollection and returns the same model. An Image method calls it, builds a GraphContext
	/// from size, background and culture, renders with GraphHelper and encodes the result. Graphs
	/// are indexed directly, so each method expects the collection to hold as many graphs as it
	/// reads.
	/// </summary>
	public static class GraphCustom
	{

		/// <summary>
		/// Each thread gets its own stream, so concurrent requests never write into the same
		/// buffer. The stream keeps its capacity between calls, because SetLength(0) does not
		/// shrink it.
		/// </summary>
		[ThreadStatic]
		private static MemoryStream CachedMemoryStream;

		/// <summary>
		/// Format defaults to PNG. The capacity argument only sizes the stream on a thread's first
		/// call; later calls reuse the existing buffer whatever capacity they pass. The default 128
		/// &lt;&lt; 10 is 131072 bytes.
		/// </summary>
		public static byte[] EncodeImage(Image image, ImageFormat format = null, int capacity = 128 << 10)
		{
			format ??= ImageFormat.Png;

			// by reusing the same buffer, we can reduce memory usage and prevent deliberate large allocations on the LOH
			var stream = CachedMemoryStream ?? (CachedMemoryStream = new MemoryStream(capacity));
			// Resetting the length keeps bytes left over from a larger earlier image out of this
			// image's output.
			stream.SetLength(0);

			image.Save(stream, format);

			// ToArray copies the written bytes, so the returned array stays valid when the next
			// call on this thread reuses the stream.
			return stream.ToArray();
		}

		public static byte[] StatsGraphQueuesImage(GraphModel graphModel, bool groups, int width, int height, string background)
		{
			// return image of queues graph
			graphModel = StatsGraphQueues(graphModel, groups, width, height);
			var ctx = new GraphContext(width, height, background, graphModel.GraphParameters.Culture);

			var graphData = graphModel.GraphCollection[0];

			// The third RenderPieGraph argument depends on value count and height. For example, 30
			// values at height 150 give 5, 30 values at height 300 give 2, 80 at height 150 give
			// 2, and 80 at height 300 give 1.
			var radiusPie = graphData.Count <= 50 ? (height <= 200 ? 5f : 2f) : (height <= 200 ? 2f : 1f);

			// The using statement disposes the rendered image after EncodeImage has copied its
			// bytes out.
			using var img = GraphHelper.RenderPieGraph(graphData, ctx, radiusPie);
			return EncodeImage(img);
		}

		/// <summary>
		/// Rebuilds each value's brush from the value's own DrawColor through RevertColorPen, over
		/// the whole canvas. Every value therefore needs a non-null DrawColor.
		/// </summary>
		public static GraphModel StatsGraphQueues(this GraphModel graphModel, bool groups, int width, int height)
		{
			// Set data for queues graph
			var ctrlRect = GraphHelper.GetBrushRectangle(0, 0, width, height);

			var graphData = graphModel.GraphCollection[0];

			for (int valIndex = 0; valIndex < graphData.Count; valIndex++)
			{
				GraphHelper.SetBrushValueColor(graphData.Values, valIndex, GraphHelper.RevertColorPen(graphData.Values[valIndex].DrawColor.Color), ctrlRect);
			}

			return graphModel;
		}

		/// <summary>
		/// Draws the first graph with its existing colors, with no recoloring pass, using 5 as the
		/// pie argument.
		/// </summary>
		public static byte[] StatsGraphStationImage(GraphModel graphModel, int width, int height, string background)
		{
			var graphData = graphModel.GraphCollection[0];
			var ctx = new GraphContext(width, height, background, graphModel.GraphParameters.Culture);

			using var img = GraphHelper.RenderPieGraph(graphData, ctx, 5f);
			return EncodeImage(img);
		}

		public static byte[] StatsGraphVersusOthersImage(VersusGraphModel graphVersus, int width, int height, string background)
		{
			//set asper value color from list
			graphVersus = StatsGraphVersusOthers(graphVersus, width, height, graphVersus.Color, graphVersus.Label);
			var ctx = new GraphContext(width, height, background, graphVersus.GraphParameters.Culture);

			using var img = GraphHelper.RenderPieGraph(graphVersus.GraphCollection[0], ctx, 0f);
			// A null render returns an error image from RenderERROR, so EncodeImage is never
			// called with null.
			if (img == null) return GraphHelper.RenderERROR("NULL image", width, height, ImageFormat.Png);

			return EncodeImage(img);
		}

		/// <summary>
		/// Turns the first graph into a two-slice comparison. Slice 0 gets the caller's color and
		/// label. Slice 1 gets NoFill and the localized "Others" message, falling back to "Others".
		/// A non-empty graph must hold at least two values.
		/// </summary>
		public static VersusGraphModel StatsGraphVersusOthers(VersusGraphModel graphModel, int width, int height, GraphColor color, string label)
		{
			var graphData = graphModel.GraphCollection[0];
			if (graphData.IsEmpty)
			{ // in case graph has no value, we replace it with one that holds no data, drawn as an empty pie, otherwise images is completely transparent
				graphModel.GraphCollection[0] = new GraphData(0);
			}
			else
			{
				var lang = WmlMessages.CurrentApplication.GetLanguagePack(graphModel.GraphParameters.Culture, false);
				var ctrlRect = GraphHelper.GetBrushRectangle(0, 0, width, height);
				GraphHelper.SetGraphValueColor(graphData.Values, 0, color, ctrlRect);
				GraphHelper.SetGraphValueColor(graphData.Values, 1, GraphColor.NoFill, ctrlRect);
				graphData.Values[0].Label = label;
				graphData.Values[1].Label = lang.GetMessage("GRAPHS/LABELS/OTHERS", "Others");
			}

			return graphModel;
		}

		/// <summary>
		/// When IsAggregateStats is set, draws a single pie of the first graph. Otherwise it draws
		/// a dual pie of both graphs, with 2 as the last argument.
		/// </summary>
		public static byte[] StatsGraphStatusImage(GraphModel graphs, int width, int height, string background)
		{
			// return image of status graph
			graphs = StatsGraphStatus(graphs, width, height);
			var graphData = graphs.GraphCollection[0];
			var graphData2 = graphs.GraphCollection[1];
			var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture);

			using var img = graphs.GraphParameters.IsAggregateStats ? GraphHelper.RenderPieGraph(graphData, ctx, 1f) : GraphHelper.RenderDualPieGraph(graphData, graphData2, ctx, 2);
			if (img == null) return GraphHelper.RenderERROR("NULL image", width, height, ImageFormat.Png);

			return EncodeImage(img);
		}

		/// <summary>
		/// Colors the first graph by status name, with brushes spanning the left half of the
		/// canvas. Outside aggregate mode, it also colors the first three values of the second
		/// graph over the right half. For example, with width 301 both halves are 150 wide and the
		/// right half starts at x 150.
		/// </summary>
		public static GraphModel StatsGraphStatus(this GraphModel graphs, int width, int height)
		{
			// Set data for status graph
			var graphData = graphs.GraphCollection[0];
			var graphData2 = graphs.GraphCollection[1];

			var ctrlRect = GraphHelper.GetBrushRectangle(0, 0, width / 2, height);
			for (int valIndex = 0; valIndex < graphData.Count; valIndex++)
			{
				// The cast throws for Data that is not a string. A null string, or any status not
				// listed, takes the default Success_ color.
				switch ((string) graphData.Values[valIndex].Data)
				{
					case "Unblocked":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Success, ctrlRect);
						break;
					case "Printed":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Warning, ctrlRect);
						break;
					case "Archived":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Warning_, ctrlRect);
						break;
					case "Deleted":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Neutral_, ctrlRect);
						break;
					case "Cancelled":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Neutral, ctrlRect);
						break;
					case "Saved":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Save, ctrlRect);
						break;
					case "Timeout":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Blue_, ctrlRect);
						break;
					case "OverSize":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Warning__, ctrlRect);
						break;
					case "OverQuota":
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Error, ctrlRect);
						break;
					default:
						GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphColor.Success_, ctrlRect);
						break;
				}
			}

			if (graphData.HasAtLeastOneEmpty()) graphData = graphData.DiscardEmptyValues();

			// Set data for job's pages status, only if is not aggregate stats
			if (!graphs.GraphParameters.IsAggregateStats)
			{
				// The second graph must hold at least three values here. In aggregate mode it
				// keeps whatever colors it already carries.
				ctrlRect = GraphHelper.GetBrushRectangle(width / 2, 0, width / 2, height);
				GraphHelper.SetGraphValueColor(graphData2.Values, 0, GraphColor.Success_, ctrlRect);
				GraphHelper.SetGraphValueColor(graphData2.Values, 1, GraphColor.Neutral_, ctrlRect);
				GraphHelper.SetGraphValueColor(graphData2.Values, 2, GraphColor.Blue_, ctrlRect);
				if (graphData2.HasAtLeastOneEmpty()) graphData2 = graphData2.DiscardEmptyValues();
				if (graphData2.HasAtLeastOneEmpty()) graphData2 = graphData2.DiscardEmptyValues();
			}

			return graphs;
		}

		/// <summary>
		/// Recolors the values by job type, then draws the first graph with 2 as the pie argument.
		/// </summary>
		public static byte[] StatsGraphJobTypeImage(GraphModel graphModel, int width, int height, string background)
		{
			// return image of job type graph
			graphModel = StatsGraphJobType(graphModel, width, height);
			var graphVersus = graphModel.GraphCollection[0];
			var ctx = new GraphContext(width, height, background, graphModel.GraphParameters.Culture);

			using var img = GraphHelper.RenderPieGraph(graphVersus, ctx, 2f);
			return EncodeImage(img);
		}

		/// <summary>
		/// Each color comes from GetJobTypeColor on the value's Data, which the cast requires to be
		/// a string or null.
		/// </summary>
		public static GraphModel StatsGraphJobType(this GraphModel graphModel, int width, int height)
		{
			// Set data for job type graph
			var graphData = graphModel.GraphCollection[0];

			var ctrlRect = GraphHelper.GetBrushRectangle(0, 0, width, height);
			for (int valIndex = 0; valIndex < graphData.Count; valIndex++)
			{
				GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphHelper.GetJobTypeColor((string) graphData.Values[valIndex].Data), ctrlRect);
			}

			return graphModel;
		}

		public static byte[] StatsGraphFilterImage(GraphModel graphModel, int width, int height, string background)
		{
			// return image of media type graph
			graphModel = StatsGraphFilter(graphModel, width, height);
			var graphData = graphModel.GraphCollection[0];
			var ctx = new GraphContext(width, height, background, graphModel.GraphParameters.Culture);

			using var img = GraphHelper.RenderPieGraph(graphData, ctx, 0.5f);
			return EncodeImage(img);
		}

		/// <summary>
		/// Same recoloring pass as StatsGraphQueues: each brush is rebuilt from the value's own
		/// DrawColor over the whole canvas.
		/// </summary>
		public static GraphModel StatsGraphFilter(this GraphModel graphModel, int width, int height)
		{
			// Set data for media type graph
			var graphData = graphModel.GraphCollection[0];

			var ctrlRect = GraphHelper.GetBrushRectangle(0, 0, width, height);
			for (int valIndex = 0; valIndex < graphData.Count; valIndex++)
			{
				GraphHelper.SetBrushValueColor(graphData.Values, valIndex, GraphHelper.RevertColorPen(graphData.Values[valIndex].DrawColor.Color), ctrlRect);
			}

			return graphModel;
		}

		/// <summary>
		/// With show_color set, the format graph (index 1) is passed first and the color graph
		/// (index 0) second to a dual pie with argument 3, and both are then cleared with dispose
		/// true. Without it, a single pie of the first graph is drawn and cleared without dispose.
		/// </summary>
		public static byte[] StatsGraphFormatImage(GraphModel graphFormat, bool show_color, int width, int height, string background)
		{
			Image img = null;

			// return image of format and color type graph
			graphFormat = StatsGraphFormat(graphFormat, width, height, show_color);
			var ctx = new GraphContext(width, height, background, graphFormat.GraphParameters.Culture);

			if (show_color)
			{
				// Colors
				var graphData = graphFormat.GraphCollection[0]; // we display color only, inner of the pie
				var graphData2 = graphFormat.GraphCollection[1]; // we display format only, outer of the pie
																 // explode radiusPie = 3;
				img = GraphHelper.RenderDualPieGraph(graphData2, graphData, ctx, 3);
				graphData.ClearFillAndDraw(dispose: true);
				graphData2.ClearFillAndDraw(dispose: true);
			}
			else
			{
				// no need for background: we don't distinguish format from color
				var graphData = graphFormat.GraphCollection[0];
				img = GraphHelper.RenderPieGraph(graphData, ctx, 2f);
				graphData.ClearFillAndDraw(dispose: false);
			}

			return EncodeImage(img);
		}

		/// <summary>
		/// Only the show-color mode assigns colors. Otherwise the model comes back unchanged and
		/// the renderer uses the colors the values already carry.
		/// </summary>
		public static GraphModel StatsGraphFormat(this GraphModel graphFormat, int width, int height, bool showColor)
		{
			if (showColor)
			{
				// Set data for color type graph, with background shown
				var graphData = graphFormat.GraphCollection[0];
				var graphData2 = graphFormat.GraphCollection[1];

				// Color graph brushes span the right half of the canvas and format graph brushes
				// the left half.
				var ctrlRect = GraphHelper.GetBrushRectangle(width / 2, 0, width / 2, height);
				for (int valIndex = 0; valIndex < graphData.Count; valIndex++)
				{
					// The as operator turns Data that is not a string into null for GetMediaColor
					// instead of throwing.
					GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphHelper.GetMediaColor(graphData.Values[valIndex].Data as string), ctrlRect);
				}

				ctrlRect = GraphHelper.GetBrushRectangle(0, 0, width / 2, height);
				for (int valIndex = 0; valIndex < graphData2.Count; valIndex++)
				{
					// Format slices with a nonzero X get the Neutral color, and slices with X
					// equal to zero get NoFill.
					if (graphData2.Values[valIndex].X != 0)
						GraphHelper.SetGraphValueColor(graphData2.Values, valIndex, GraphColor.Neutral, ctrlRect);
					else
						GraphHelper.SetGraphValueColor(graphData2.Values, valIndex, GraphColor.NoFill, ctrlRect);
				}
			}

			return graphFormat;
		}

		public static byte[] StatsGraphPaperFinishingImage(GraphModel graphs, int width, int height, string background)
		{
			// return image of pages with paper and finishing graph
			graphs = StatsGraphPaperFinishing(graphs, width, height);
			var graphData = graphs.GraphCollection[0];
			var graphData2 = graphs.GraphCollection[1];
			var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture);

			using var img = GraphHelper.RenderDualPieGraph(graphData, graphData2, ctx, 0);
			return EncodeImage(img);
		}

		/// <summary>
		/// Paper values are colored over the left half and finishing values over the right half.
		/// Each color is read back from the value's DrawColor through the RevertColorPen overload
		/// that also takes default(GraphColor).
		/// </summary>
		public static GraphModel StatsGraphPaperFinishing(this GraphModel graphs, int width, int height)
		{
			// Set data for paper and finishing graph
			var graphData = graphs.GraphCollection[0];
			var graphData2 = graphs.GraphCollection[1];

			// Compute the color for the paper
			var ctrlRect = GraphHelper.GetBrushRectangle(0, 0, width / 2, height);
			for (int valIndex = 0; valIndex < graphData.Count; valIndex++)
			{
				// When a value has no DrawColor, the null-conditional passes a null color instead
				// of throwing.
				GraphHelper.SetGraphValueColor(graphData.Values, valIndex, GraphHelper.RevertColorPen(graphData.Values[valIndex].DrawColor?.Color, default(GraphColor)), ctrlRect);
			}

			// Compute the color for the finishing
			ctrlRect = GraphHelper.GetBrushRectangle(width / 2, 0, width / 2, height);
			for (int valIndex = 0; valIndex < graphData2.Count; valIndex++)
			{
				GraphHelper.SetGraphValueColor(graphData2.Values, valIndex, GraphHelper.RevertColorPen(graphData2.Values[valIndex].DrawColor?.Color, default(GraphColor)), ctrlRect);
			}
			return graphs;
		}

		/// <summary>
		/// Recolors through WithCanvasSize, then draws a single pie of the first graph with
		/// argument 1.
		/// </summary>
		public static byte[] RenderDevicePropertyImage(GraphModel graphModel, int width, int height, string background)
		{
			graphModel = WithCanvasSize(graphModel, width, height);
			var graphData = graphModel.GraphCollection[0];
			var ctx = new GraphContext(width, height, background, graphModel.GraphParameters.Culture);

			using var img = GraphHelper.RenderPieGraph(graphData, ctx, 1f);
			return EncodeImage(img);
		}

		/// <summary>
		/// Unlike StatsGraphQueues and StatsGraphFilter, this skips values without a DrawColor, so
		/// they keep their current brush. The loop bound is Values.Length rather than Count.
		/// </summary>
		public static GraphModel WithCanvasSize(this GraphModel graphModel, int width, int height)
		{
			var graphData = graphModel.GraphCollection[0];
			var ctrlRect = GraphHelper.GetBrushRectangle(0, 0, width, height);
			for (int valIndex = 0; valIndex < graphData.Values.Length; valIndex++)
			{
				if (graphData.Values[valIndex].DrawColor != null)
					GraphHelper.SetBrushValueColor(graphData.Values, valIndex, GraphHelper.RevertColorPen(graphData.Values[valIndex].DrawColor.Color), ctrlRect);
			}

			return graphModel;
		}

		/// <summary>
		/// Labels the hour slots, resolves the date range, then draws a radial graph from the first
		/// four graphs.
		/// </summary>
		public static byte[] StatsGraphDailyUsageImage(GraphModel graphs, int width, int height, string background)
		{
			// return image of daily usage graph
			graphs = StatsGraphDailyUsage(graphs, width, height);

			// Resolves the range strings against the current time, then moves dateMax with
			// KTL.Time2359.
			KTL.Date2FromTo(graphs.GraphParameters.DateFrom, graphs.GraphParameters.DateTo, DateTime.Now, true, out var dateMin, out var dateMax);
			dateMax = KTL.Time2359(dateMax);

			float specifiHour = -1;
			var now = DateTime.Now;
			// A DateTime.MaxValue end means no upper bound, so the span is measured up to now.
			var dMaxDate = dateMax == DateTime.MaxValue ? now : dateMax;
			double DayDifference = dMaxDate.Subtract(dateMin).TotalDays;
			// For spans up to 1.1 days, the current time of day is passed as a fraction of 24
			// hours: at 18:00 it is 1080 / 1440 = 0.75. Longer spans pass -1.
			if (DayDifference <= 1.1)
			{
				specifiHour = now.Hour * 60 + now.Minute;
				specifiHour = specifiHour / (24 * 60);
			}

			var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture);
			using var img = GraphHelper.RenderRadialGraph(graphs.GraphCollection[0], graphs.GraphCollection[1], graphs.GraphCollection[2], graphs.GraphCollection[3], specifiHour, true, ctx);
			return EncodeImage(img);
		}

		/// <summary>
		/// Labels slots of the first graph by index. The graph must hold at least 19 values, or 23
		/// when height exceeds 100.
		/// </summary>
		public static GraphModel StatsGraphDailyUsage(this GraphModel graphs, int width, int height)
		{
			var graphData = graphs.GraphCollection[0];

			// Add label to the data
			var isEN = graphs.GraphParameters.Culture != null && graphs.GraphParameters.Culture.StartsWith("EN", StringComparison.OrdinalIgnoreCase);

			// Below height 96 labels carry no suffix. Otherwise EN uses am or pm and other
			// cultures use h. For example, at height 120 index 18 reads "6pm" in EN and "18h"
			// otherwise.
			string SUFFIX_Time_AM = height < 96 ? string.Empty : isEN ? "am" : "h";
			string SUFFIX_Time_PM = height < 96 ? string.Empty : isEN ? "pm" : "h";

			graphData.Values[0].Label = (isEN ? "12" : "0") + SUFFIX_Time_AM;
			graphData.Values[6].Label = "6" + SUFFIX_Time_AM;
			graphData.Values[12].Label = "12" + SUFFIX_Time_PM;
			graphData.Values[18].Label = (isEN ? "6" : "18") + SUFFIX_Time_PM;
			// Heights 96 to 100 get suffixes but only the four quarter-day labels. Above 100,
			// every even hour is labeled.
			if (height > 100)
			{
				graphData.Values[2].Label = "2" + SUFFIX_Time_AM;
				graphData.Values[4].Label = "4" + SUFFIX_Time_AM;
				graphData.Values[8].Label = "8" + SUFFIX_Time_AM;
				graphData.Values[10].Label = "10" + SUFFIX_Time_AM;

				graphData.Values[14].Label = (isEN ? "2" : "14") + SUFFIX_Time_PM;
				graphData.Values[16].Label = (isEN ? "4" : "16") + SUFFIX_Time_PM;
				graphData.Values[20].Label = (isEN ? "8" : "20") + SUFFIX_Time_PM;
				graphData.Values[22].Label = (isEN ? "10" : "22") + SUFFIX_Time_PM;
			}

			return graphs;
		}

		/// <summary>
		/// Draws a yearly heat map of the whole collection, with month names taken from the year of
		/// the start date. The end of the range is discarded.
		/// </summary>
		public static byte[] StatsGraphHMapImage(GraphModel graphModel, int width, int height, string background)
		{
			// return image of yearly heat map graph
			KTL.Date2FromTo(graphModel.GraphParameters.DateFrom, graphModel.GraphParameters.DateTo, DateTime.Now, true, out var dateMin, out var _);

			// Get the lang
			var lang = WmlMessages.CurrentApplication.GetLanguagePack(graphModel.GraphParameters.Culture, false);

			// Get abbreviated month names
			var m_MonthNames = new string[12];
			// Moving the start to January 1 makes the twelve names run January to December of that
			// year. Widths of 600 or more use the "full" form, and narrower ones use "small".
			dateMin = new DateTime(dateMin.Year, 1, 1);
			for (int i = 0; i < m_MonthNames.Length; i++)
			{
				m_MonthNames[i] = GraphHelper.GetMonthName(lang, dateMin.AddMonths(i), width >= 600 ? "full" : "small");
			}

			// Render the graph
			var ctx = new GraphContext(width, height, background, graphModel.GraphParameters.Culture);
			using var img = GraphHelper.RenderHeightMapGraph(graphModel.GraphCollection, m_MonthNames, GraphRangeType.Yearly, ValueDisplayStyle.HMap, ctx);
			return EncodeImage(img);
		}

		/// <summary>
		/// Only this image puts working hours and weekend days into the context. The first three
		/// graphs and the model's range type go to RenderTriGraph.
		/// </summary>
		public static byte[] StatsGraphPagesImage(PagesGraphModel graphs, int width, int height, string background)
		{
			// return image of page graph
			var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture, graphs.WorkingHours, graphs.WeekendDays);
			using var img = GraphHelper.RenderTriGraph(ctx, graphs.GraphCollection[0], graphs.GraphCollection[1], graphs.GraphCollection[2], graphs.Rt);
			return EncodeImage(img);
		}

		/// <summary>
		/// RenderSimpleGraphs for Finishings
		/// </summary>
		public static byte[] StatsGraphFinishingImage(GraphModel graphs, int width, int height, string background)
		{
			// Draws every graph of the collection as vertical bars.
			var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture);
			using var img = GraphHelper.RenderSimpleGraphs(graphs.GraphCollection, ValueDisplayStyle.VBar, ctx);
			return EncodeImage(img);
		}

		/// <summary>
		/// RenderGraph from the framework
		/// </summary>
		public static byte[] StatsGraphCountersImage(CountersGraphModel graphs, int width, int height, string background)
		{
			// The seven "spark" styles go to a sparkline or spark area renderer. Any other style,
			// null included, goes to RenderSimpleGraphs with DisplayStyle.
			switch (graphs.Style)
			{
				case "spark":
				case "spark:line":
				case "spark:spectro":
				case "spark:cspectro":
				case "spark:bars":
				case "spark:cbars":
				case "spark:center":
				{
					Image img = null;
					try
					{
						var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture);
						// "spark:cbars" renders in the same Bars mode as "spark:bars". Plain
						// "spark" falls through to the default case and draws a spark area.
						switch (graphs.Style)
						{
							case "spark:spectro":
								img = GraphHelper.RenderSparkline(graphs.GraphCollection[0], SparkLineRenderMode.Spectro, graphs.StyleOptions, graphs.Color, ctx);
								break;
							case "spark:cspectro":
								img = GraphHelper.RenderSparkline(graphs.GraphCollection[0], SparkLineRenderMode.CSpectro, graphs.StyleOptions, graphs.Color, ctx);
								break;
							case "spark:bars":
							case "spark:cbars":
								img = GraphHelper.RenderSparkline(graphs.GraphCollection[0], SparkLineRenderMode.Bars, graphs.StyleOptions, graphs.Color, ctx);
								break;
							case "spark:center":
								img = GraphHelper.RenderSparkline(graphs.GraphCollection[0], SparkLineRenderMode.Center, graphs.StyleOptions, graphs.Color, ctx);
								break;
							case "spark:line":
								img = GraphHelper.RenderSparkline(graphs.GraphCollection[0], SparkLineRenderMode.Line,  graphs.StyleOptions, graphs.Color, ctx);
								break;
							default:
							{
								// Points per day depend on View: "month" gives 7 * 24 = 168,
								// "week" gives 24, and any other value gives 12.
								int displayHours = graphs.View == "month" ? 7 * 24 : (graphs.View == "week" ? 24 : 12);
								// Both operands are int, so the quotient is truncated before it
								// becomes a double. For example, 50 points in week view give 2.
								double nbdays = graphs.GraphCollection[0].Count / displayHours;
								img = GraphHelper.RenderSparkArea(graphs.GraphCollection[0], (int)nbdays, graphs.Color, ctx);
								break;
							}
						}
						// The 64 << 10 (65536 bytes) capacity only matters if this thread has no
						// cached stream yet.
						return EncodeImage(img, capacity: 64 << 10);
					}
					finally
					{
						// The finally block disposes the image even when rendering or encoding
						// throws. The null check covers a renderer that threw before img was
						// assigned.
						img?.Dispose();
					}
				}
				default:
				{
					var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture);
					using var img = GraphHelper.RenderSimpleGraphs(graphs.GraphCollection, graphs.DisplayStyle, ctx);
					return EncodeImage(img);
				}
			}
		}

		public static byte[] StatsGraphAreaImage(AreaGraphModel graphs, int width, int height, string background)
		{
			// A null model returns null instead of image bytes.
			if (graphs == null) return null;

			var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture);
			using var img = GraphHelper.RenderAreaGraphs(graphs.GraphCollection, graphs.Map, graphs.Labels, graphs.View, ctx);
			return EncodeImage(img);
		}

		/// <summary>
		/// RenderSimpleGraphs for bands
		/// </summary>
		public static byte[] StatsGraphBandsImage(GraphModel graphs, int width, int height, string background)
		{
			// Fixes the vertical range to 0 through 100 on the caller's collection before
			// rendering. The range stays set after this call returns.
			graphs.GraphCollection.YMax = 100;
			graphs.GraphCollection.YMin = 0;

			var ctx = new GraphContext(width, height, background, graphs.GraphParameters.Culture);
			using var img = GraphHelper.Render8TrackGraphs(graphs.GraphCollection, maxfixed: true, ctx);
			return EncodeImage(img);
		}

	}

}
