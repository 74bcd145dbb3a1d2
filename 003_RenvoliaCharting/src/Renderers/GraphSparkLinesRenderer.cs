/*
 * Renders a small sparkline for a GraphData series into a rectangle of the renderer's bitmap, in
 * one of the line, bar or spectrogram modes chosen by RenderMode. It first scales each value to a
 * pixel height above a baseline and records the indices of the minimum and maximum. The line mode
 * draws a path, may fill the area under it and marks the minimum, maximum and last points. The bar
 * modes draw one vertical bar per point with a colour chosen by priority. The spectrogram modes
 * draw one column per pixel and hatch the points that fall below the minimum.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Charting.Renderers
{

	public class GraphSparkLinesRenderer : GraphRenderer
	{

		/// <summary>
		/// The pen width for bars drawn from the indicator or fill brushes. Per-value DrawColor
		/// pens are used at their own width.
		/// </summary>
		public float BarWidth { get; set; } = 1f;

		#region Constructors...

		public GraphSparkLinesRenderer(SparkLineRenderMode mode)
		{
			this.RenderMode = mode;
		}

		#endregion

		/// <summary>Rendu d'un spark-line qui tient dans un rectangle rectangle </summary>
		public SparkLineRenderMode RenderMode { get; set; }

		/// <summary>Options pour le spark-line</summary>
		public string Options { get; set; }

		/// <summary>Couleur pour le dernier point du graph (null = pas d'indicateur)</summary>
		public Brush LastColor { get; set; }

		/// <summary>Couleur pour le max du graph (null = pas d'indicateur)</summary>
		public Brush MaxColor { get; set; }

		/// <summary>Couleur pour le min du graph (null = pas d'indicateur)</summary>
		public Brush MinColor { get; set; }

		/// <summary>Couleur pour marquer les données manquantes (null = transparent)</summary>
		public Pen MissingData { get; set; }

		/// <summary>Rendu d'un Spark-Line</summary>
		public override Image Render(GraphData graph, int x, int y, int width, int height, string culture)
		{
			Contract.NotNull(graph, nameof(graph));

			if (Surface == null)
			{
				throw new InvalidOperationException("A valid DC must be created before rendering");
			}

			int count = graph.Count;
			// Fewer than two points throws ArgumentException.
			if (count < 2)
			{
				throw new ArgumentException("There must be at least 2 points in the graph!", nameof(graph));
			}

			// Heights are subtracted from the baseline l, which is taken from the renderer's
			// Height minus y minus one, so larger values rise higher.
			float o = x, l = this.Height - y - 1.0f, w = width, h = height;
			GraphValue[] values = graph.Values;
			double max = graph.YMax;
			double min = graph.YMin;
			// Each point gets a slot of w / count. For example, a width of 100 with 4 points gives
			// a slot of 25, and the last point sits at 75, not at the right edge.
			float dx = w / count;

			// Calcule le facteur d'échelle verticale
			double scale = max == min ? 0.0 : ((float)h) / (max - min);

			// Pré-calcul des hauteurs des colonnes
			float[] vals = new float[count];
			// The extremes are tracked through the graph indexer, while the heights come from
			// values[i].Y.
			double minValue = Double.MaxValue, maxValue = Double.MinValue;
			int minIndex = -1, maxIndex = -1;
			for (int i = 0; i < count; i++)
			{
				double v = graph[i];
				// The >= and <= comparisons send ties to the latest index. For values 3, 5, 5 the
				// maximum index is 2.
				if (maxIndex < 0 || v >= maxValue) { maxIndex = i; maxValue = v; }
				if (minIndex < 0 || v <= minValue) { minIndex = i; minValue = v; }
				float vv = (float)(scale * (values[i].Y - min));
				// A value below YMin gets a height of -1 instead of a negative scaled height.
				vals[i] = vv < 0 ? -1.0f : vv;
			}

			// Dessine les points




			switch (RenderMode)
			{
				case SparkLineRenderMode.Line:
				{
					float lx = 0, ly = 0;

					using (GraphicsPath path = new GraphicsPath())
					{

						for (int i = 0; i < count; i++)
						{
							float x1 = i * dx, y1 = vals[i];
							if (i > 0)
							{

								// A segment is added only from the second point on, because the
								// first point just seeds lx and ly.
								path.AddLine(o + lx, l - ly, o + x1, l - y1);
							}
							lx = x1;
							ly = y1;
						}

						{
							if (FillColor != null)
							{

								using (var p = new GraphicsPath())
								{
									// The fill shape repeats the line and then closes down to one
									// pixel below the baseline and back to the left edge.
									p.AddPath(path, true);
									p.AddLine(o + lx, l - ly,  o + lx, l + 1);
									p.AddLine(o + lx, l + 1, o, l + 1);
									p.CloseAllFigures();
									Surface.FillPath(FillColor, p);
								}

							}

							if (DrawColor != null)
							{
								Surface.DrawPath(DrawColor, path);
							}
						}
					}

					// Draw indicators for last/min/max value
					{
						if (minIndex >= 0 && MinColor != null)
						{
							// Each indicator is a 3 by 3 square centred on its point.
							Surface.FillRectangle(MinColor, o + minIndex * dx - 1.0f,  l - vals[minIndex] - 1.0f, 3.0f, 3.0f);
						}
						if (maxIndex >= 0 && MaxColor != null)
						{
							Surface.FillRectangle(MaxColor, o + maxIndex * dx - 1.0f, l - vals[maxIndex] - 1.0f, 3.0f, 3.0f);
						}
						if (LastColor != null)
						{
							// After the loop, lx and ly hold the last point.
							Surface.FillRectangle(LastColor, o + lx - 1.0f, l - ly - 1.0f, 3.0f, 3.0f);
						}
					}

					break;
				}
				case SparkLineRenderMode.Bars:
				case SparkLineRenderMode.CenteredBars:
				{
					bool centered = RenderMode == SparkLineRenderMode.CenteredBars;
					for (int i = 0; i < count; i++)
					{
						float x1 = o + i * dx, y1, y2;
						// calculate y1/y2
						if (centered)
						{
							// A centered bar sits in the middle of the box. For example, with a
							// height of 20 and a bar of 8, the offset is 6, giving y1 = l - 14.25
							// and y2 = l - 5.75.
							float offset = (height - vals[i]) / 2.0f;
							y1 = l - vals[i] - offset - 0.25f;
							y2 = l - offset + 0.25f;
						}
						else
						{
							y1 = l - vals[i];
							y2 = l;
						}

						// Colour priority: maximum, then minimum, then last point, then the
						// value's pen, then the value's fill brush, then the renderer's pen or
						// black.
						if (i == maxIndex && MaxColor != null)
						{
							using (var pen = new Pen(MaxColor, BarWidth))
							{
								Surface.DrawLine(pen, x1, y1, x1, y2);
							}
						}
						else if (i == minIndex && MinColor != null)
						{
							using (var pen = new Pen(MinColor, BarWidth))
							{
								Surface.DrawLine(pen, x1, y1, x1, y2);
							}
						}
						else if (i == count - 1 && LastColor != null)
						{
							using (var pen = new Pen(LastColor, BarWidth))
							{
								Surface.DrawLine(pen, x1, y1, x1, y2);
							}
						}
						else if (values[i].DrawColor != null)
						{
							Surface.DrawLine(values[i].DrawColor, x1, y1, x1, y2);
						}
						else if (values[i].FillColor != null)
						{
							using (var pen = new Pen(values[i].FillColor, BarWidth))
							{
								Surface.DrawLine(pen, x1, y1, x1, y2);
							}
						}
						else
						{
							Surface.DrawLine(this.DrawColor ?? Pens.Black, x1, y1, x1, y2);
						}
					}
					break;
				}
				case SparkLineRenderMode.Spectro:
				case SparkLineRenderMode.CenteredSpectro:
				{
					bool centered = RenderMode == SparkLineRenderMode.CenteredSpectro;
					// le pinceau des valeurs manquantes
					Pen nanPen = null;

					for (int i = 0; i < width; i++)
					{
						// Each pixel column takes the point under it. For example, with a width of
						// 200 and 50 points, column 7 maps to 350 / 200 = 1, and the index is
						// clamped to the last point.
						int vi = Math.Min((i * count) / width, count - 1);
						float v = vals[vi];
						float x1 = o + i;
						float y1, y2;
						if (centered)
						{
							float offset = (height - v) / 2.0f;
							y1 = l - v - offset - 0.25f;
							y2 = l - offset + 0.25f;
						}
						else
						{
							y1 = l - v - 0.25f;
							y2 = l + 1.0f;
						}

						// Values below the minimum are treated as missing data and fill the whole
						// height with a hatch. The hatch pen is made once on first need and
						// disposed after the loop.
						if (values[vi].Y < min)
						{
							// missing data
							Pen pen = values[vi].DrawColor ?? (nanPen ?? (nanPen = new Pen(new HatchBrush(HatchStyle.BackwardDiagonal, Color.FromArgb(0xFF, 0xFA, 0xFA), Color.FromArgb(0xE8, 0xE8, 0xE8)))));
							Surface.DrawLine(pen, x1, l - h, x1, l + 1.0f);
						}
						else
						{
							// With no pen for the value or the renderer, the column is left empty.
							var pen = values[vi].DrawColor ?? this.DrawColor;
							if (pen != null)
							{
								Surface.DrawLine(pen, x1, y1, x1, y2);
							}
						}
					}

					nanPen?.Dispose();

					break;
				}
				default:
				{
					// Any other render mode throws NotSupportedException.
					throw new NotSupportedException($"Invalid render mode: {RenderMode}");
				}
			}
			return m_bmp;
		}

		/// <summary>
		/// Disposes the MissingData pen when disposing, then drops the property references. The
		/// base is called in finally so its cleanup always runs.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					MissingData?.Dispose();
				}

				this.MissingData = null;
				this.LastColor = null;
				this.MaxColor = null;
				this.MaxColor = null;
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

	}

}
