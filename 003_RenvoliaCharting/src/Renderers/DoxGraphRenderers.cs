using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Tools;

namespace Renvolia.Charting.Renderers
{
	/// <summary>Generic base renderer that can generate charts</summary>
	[DebuggerDisplay("Width={Width}, Height={Height}")]
	public abstract class GraphRenderer : IDisposable
	{
		// Current Bitmap, where we are drawing the graph
		// may be null until we generate it, or if we are using a DC not owned by the renderer, which in that case you have to keep it for the whole lifetime of the renderer
		protected Bitmap m_bmp;

		// String format for WriteHGrads (all centered on one point)
		private StringFormat m_typographicStringFormat;

		/// <summary>Current DC being used for rendering</summary>
		public Image DC { get { return m_bmp; } }

		/// <summary>Current Rendering context (either from the DC, or created from an Image)</summary>
		public Graphics Surface { get; protected set; }

		/// <summary>Current width of the surface (in pixels)</summary>
		public long Width { get; protected set; }

		/// <summary>Current height of the surface (in pixels)</summary>
		public long Height { get; protected set; }

		/// <summary>Title of the graph</summary>
		public GraphText Title { get; protected set; }

		/// <summary>Sets the title of the graph</summary>
		public void SetTitle(string title)
		{
			// Binding Parent lets the title be measured with the renderer's font.
			this.Title = title == null ? null : new GraphText(title) { Parent = this };
		}

		/// <summary>Sets the title of the graph</summary>
		public void SetTitle(GraphText title)
		{
			if (title != null) title.Parent = this;
			this.Title = title;
		}

		/// <summary>Current default font used by text functions (for labels, title, grid text, ...)</summary>
		public Font Font { get; set; }

		/// <summary>Current color used for lines</summary>
		public Pen DrawColor { get; set; }

		/// <summary>Current color used for text</summary>
		public Brush FontColor { get; set; } = Brushes.Black;

		/// <summary>Current color used for fills</summary>
		public Brush FillColor { get; set; }

		public void CreateDC(int width, int height, Color background)
		{
			this.Width = width;
			this.Height = height;
			// ARGB keeps the alpha channel, so a transparent background and unpainted heat map
			// cells stay transparent in the output.
			m_bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			this.Surface = Graphics.FromImage(m_bmp);
			this.Surface.Clear(background);

			// Smoothing doesn't work on narrow graphs
			this.Surface.SmoothingMode = this.Height <= 32 ? SmoothingMode.HighQuality : SmoothingMode.AntiAlias;
			this.Surface.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
		}

		public void SetDC(Image dc)
		{
			//note: no Dispose if an DC is being passed in. Caller is responsible for that
			Contract.NotNull(dc, nameof(dc));
			this.Width = dc.Width;
			this.Height = dc.Height;
			// The cast throws InvalidCastException for images that are not bitmaps. Unlike
			// CreateDC, the existing pixels are kept and no smoothing or text hint is set.
			m_bmp = (Bitmap)dc;
			this.Surface = Graphics.FromImage(m_bmp);
		}

		public void DrawLine(long x1, long y1, long x2, long y2)
		{
			if (this.DrawColor != null)
			{
				// Callers give y upwards from the bottom edge, and every drawing method flips it
				// with Height - y.
				this.Surface.DrawLine(this.DrawColor, x1, this.Height - y1, x2, this.Height - y2);
			}
		}

		public void FillRectangle(double x1, double y1, double width, double height)
		{
			if (this.FillColor != null)
			{
				// Example: with Height 100, y1 10 and height 20, the top lands at 71, one pixel
				// below the plain flip.
				this.Surface.FillRectangle(this.FillColor, (float)x1, (float)(this.Height - y1 - height + 1), (float)width, (float)height);
			}
		}

		public void DrawOrthoAxis(long x, long y, long width, long height)
		{
			if (this.FillColor != null)
			{
				this.Surface.FillRectangle(this.FillColor, x, this.Height - y - height, width, height);
			}
			if (this.DrawColor != null)
			{
				this.Surface.DrawRectangle(this.DrawColor, x, this.Height - y - height, width, height);
			}
		}

		public void FillGrid(long x, long y, long width, long height)
		{
			if (this.FillColor != null)
			{
				this.Surface.FillRectangle(this.FillColor, x, this.Height - y - height, width, height);
			}
		}

		public void DrawHGrid(long x, long y, long width, long height, int steps)
		{
			if (this.DrawColor == null || steps == 0) return;

			var pen = this.DrawColor;
			var g = this.Surface;
			// The steps + 1 lines cover both edges. Example: height 100 with 4 steps puts lines at
			// y, y+25, y+50, y+75 and y+100.
			for (int i = 0; i <= steps; i++)
			{
				float yy = height * i / (float)steps + y;
				g.DrawLine(pen, x, this.Height - yy, x + width, this.Height - yy);
			}
		}

		public void WriteVGrads(long x, long y, long width, long height, double min, double max, int steps, ValueDisplayStyle displayStyle)
		{
			var brush = this.FontColor;
			if (brush == null) return;

			var g = this.Surface;
			var font = this.Font;

			for (int i = 0; i <= steps; i++)
			{
				// With steps 0, a single label showing min is written at the top of the area.
				double v = steps == 0 ? min : (((max - min) * i) / steps) + min;

				string text;
				switch (displayStyle)
				{
					case ValueDisplayStyle.Bytes:
						text = KTL.FormatSize((long)Math.Round(v, MidpointRounding.AwayFromZero)) + "b";
						break;
					case ValueDisplayStyle.Percent:
						text = Math.Round(v, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "%";
						break;
					case ValueDisplayStyle.PerTenThousand:
						// Values are in hundredths of a percent, so 2550 is shown as "25.5%".
						text = Math.Round(v/100, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "%";
						break;
					case ValueDisplayStyle.Hours:
						text = Math.Round(v, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "h";
						break;
					case ValueDisplayStyle.Seconds:
						text = TimeSpan.FromSeconds(v).FormatDuration();
						break;
					default:
						// Example: 25,000,000,000 shows as "25g", 12,500,000 as "12m" and 15,000
						// as "15k". 10,000 itself stays "10000" because the k test is strict.
						// Scaled values are floored. Smaller ones use Math.Round's default to-even
						// rounding, so 2.5 shows as "2". Negative values always take the last
						// branch.
						text =
							v >= 10000000000 ? Math.Floor(v / 1000000000).ToString(CultureInfo.InvariantCulture) + "g"
							: v >= 10000000 ? Math.Floor(v / 1000000).ToString(CultureInfo.InvariantCulture) + "m"
							: v > 10000 ? Math.Floor(v / 1000).ToString(CultureInfo.InvariantCulture) + "k"
							: Math.Round(v).ToString(CultureInfo.InvariantCulture)
							;
						break;
				}

				var sz = g.MeasureString(text, font);

				float yy = steps == 0 ? height + y : (height * i / (float)steps) + y;
				// Labels wider than the column start at x and run over to the right.
				float xx = sz.Width > width ? x : x + width - sz.Width - 1; // right-justified
				// Centres the label vertically on its grid line.
				yy = this.Height - yy - sz.Height / 2;
				// Keeps the top label from rising more than two pixels above the bitmap.
				if (yy < -2) yy = -2f; //HACKHACK: correction for 3D.
				g.DrawString(text, font, brush, xx, yy);
			}
		}

		public void DrawVGrid(long x, long y, long width, long height, long oddHeight, int steps)
		{
			var pen = this.DrawColor;
			if (pen == null || steps == 0) return;

			var g = this.Surface;
			for (int i = 0; i <= steps; i++)
			{
				// Odd-numbered ticks use oddHeight, so alternate ticks can differ in length. Every
				// tick hangs down from the top edge of the area.
				bool odd = (i & 1) == 1;

				float xx = width * i / (float)steps;
				float yy = odd ? oddHeight : height;
				if (yy > 0)
				{ //si yy <= 0, ça n'a pas de sens de tracer une ligne pour "rien"
					g.DrawLine(pen, x + xx, this.Height - y - height, x + xx, this.Height - y - height + yy);
				}
			}
		}

		// String format used by WriteHGrads
		private StringFormat TypographicStringFormat
		{
			// Cached so one instance is reused, and it is disposed with the renderer.
			get { return m_typographicStringFormat ?? (m_typographicStringFormat = StringFormat.GenericTypographic); } //prevents some negative overhang, clipping on both sides of string.
		}

		public void WriteHGrads(long x, long y, long width, string[] labels, GraphTextAlign align, bool lastIncluded, bool truncate)
		{
			Contract.NotNull(labels, nameof(labels));
			var g = this.Surface;
			if (this.FontColor == null) return;

			// prevents some negative overhang, clipping on both sides of string.
			var sf = TypographicStringFormat;

			var font = this.Font;
			var brush = this.FontColor;

			// Handling last column (1/2 label)
			int count = labels.Length;
			// When the last label sits on the right edge, it takes no column of its own. Example:
			// 5 labels over 200 pixels give 4 columns of 50, and the last label lands at x + 200.
			if (lastIncluded) --count;

			float gap = width / (float)count;
			for (int i = 0; i < labels.Length; i++)
			{
				var text = labels[i];

				if (String.IsNullOrEmpty(text)) continue;

				float xx = (width * i) / (float)count;
				var sz = g.MeasureString(text, font, SizeF.Empty, sf);

				if (truncate)
				{ // Cut off too-big strings to make them fit
					bool cut = false;
					// At least one character is kept, and the ellipsis is added after the fitting.
					while (text.Length > 1 && sz.Width > gap)
					{
						text = text.Substring(0, text.Length - 1);
						sz = g.MeasureString(text, font);
						cut = true;
					}
					if (cut) text += "…";
				}

				// Example with a 50-pixel column and a 20-pixel label: Center starts it 15 pixels
				// into the column, Right centres it on the column's right boundary (40), and the
				// default centres it on the left boundary (-10).
				if ((align & GraphTextAlign.Center) > 0)
				{
					xx += (gap - sz.Width) / 2;
				}
				else if ((align & GraphTextAlign.Right) > 0)
				{
					xx += gap - (sz.Width / 2);
				}
				else
				{
					xx -= (sz.Width / 2);
				}

				// HalfBounded pulls labels that would stick out of the bitmap back inside its left
				// or right edge.
				if ((align & GraphTextAlign.HalfBounded) > 0)
				{
					if (x + xx < 0)
						xx = -x;
					else if (x + xx + sz.Width > this.Width)
						xx = this.Width - sz.Width - x;
				}

				// The text's top edge is placed at y, so labels hang below that line.
				g.DrawString(text, font, brush, x + xx, this.Height - y, sf);
			}
		}

		public void DrawHMask(int idx, long x, long y, long width, long height, int steps)
		{
			var brush = this.FillColor;
			if (brush != null)
			{
				// idx counts columns from x, and steps must be non-zero. The extra pixel of width
				// avoids a seam with the next column.
				float gap = width / (float)steps;
				float xx = (width * idx) / (float)steps;

				this.Surface.FillRectangle(brush, x + xx, this.Height - y - height, gap + 1, height);
			}
		}

		public void WriteString(string text, long x, long y)
		{
			var brush = this.FontColor;
			if (brush == null) return;

			this.Surface.DrawString(text, this.Font, brush, x, this.Height - y);
		}

		public SizeF MeasureString(string text, Font font)
		{
			return this.Surface.MeasureString(text, font);
		}

		public void SetPenBrush(Pen pen, Brush brush)
		{
			this.DrawColor = pen;
			this.FillColor = brush;
		}

		public void SetPenBrush(Color pen, Color brush)
		{
			// Color.Empty turns the pen or brush off, which makes the matching drawing calls do
			// nothing.
			this.DrawColor = pen == Color.Empty ? null : new Pen(pen);
			this.FillColor = brush == Color.Empty ? null : new SolidBrush(brush);
		}

		/// <summary>Render a single serie</summary>
		public virtual Image Render(GraphData graph, int x, int y, int width, int height, string culture)
		{
			// Each renderer overrides only the overload it supports, and calling the other one
			// throws.
			throw new NotImplementedException("Render(GraphData) not implemented!");
		}

		/// <summary>Render multiple series as a single graph</summary>
		public virtual Image Render(GraphCollection graphs, int x, int y, int width, int height, string culture)
		{
			throw new NotImplementedException("Render(GraphCollection) not implemented!");
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{ // dispose managed resources
				// Only the Graphics is disposed here. The bitmap is just released, so an image
				// returned by Render stays usable after Dispose, and whoever holds it has to
				// dispose it.
				this.Surface?.Dispose();
				m_typographicStringFormat?.Dispose();
			}

			this.Surface = null;
			m_bmp = null;
			this.DrawColor = null;
			this.FillColor = null;
			this.Font = null;
			this.FontColor = null;
			this.Title = null;
			m_typographicStringFormat = null;
		}

	}

	public sealed class GraphText
	{

		private string m_text;

		public GraphText(string text, Font font = null)
		{
			this.Text = text ?? String.Empty;
			this.Font = font;
		}

		public GraphRenderer Parent { get; internal set; }

		public string Text
		{
			get { return m_text; }
			set { m_text = value ?? String.Empty; }
		}

		public Font Font { get; set; }

		public SizeF Measure()
		{
			// Uses the label's font, else the renderer's, and returns an empty size if neither is
			// set.
			if (this.Parent == null) throw new InvalidOperationException("Label must be bound to a renderer");

			var font = this.Font ?? this.Parent.Font;
			return font != null ? this.Parent.MeasureString(m_text, font) : SizeF.Empty;
		}

	}

	/// <summary>Base class of Histogram Renderers</summary>
	public class GraphHALRenderer : GraphRenderer
	{

		public bool Mirrored { get; set; }

		public void FillInside(Brush brush, Pen pen, int x, int y, int width, int height)
		{
			var surface = this.Surface;
			if (brush != null) surface.FillEllipse(brush, x, y, width, height);
			if (pen != null) surface.DrawEllipse(pen, x, y, width, height);
		}

		public override Image Render(GraphData graph, int x, int y, int width, int height, string culture)
		{
			float centerX = 0.5f * width + x;
			float centerY = 0.5f * height + y;
			float radius = Math.Min(0.5f * height, 0.5f * width);
			// Example: a 64x64 area gives radius 32 and inner radius 8. Areas up to 24 pixels high
			// use a fixed inner radius of 1 or 2.
			float innerRadius = height <= 12 ? 1 : height <= 24 ? 2 : Math.Max(radius / 4, 2);
			// The first value is a percentage turned into degrees: 25 becomes a 90° sweep starting
			// at 12 o'clock. The series needs at least one value.
			float value = (float)(graph[0] * 3.6f);

			// The outer arc's box is width by width while the centre uses height, so the ring is
			// only round and centred in a square area.
			using (var path = new GraphicsPath())
			{
				// Positive values fill clockwise from the top, negative ones the same angle
				// counter-clockwise.
				if (value < 0)
				{
					value = Math.Abs(value);
					path.AddArc(centerX - innerRadius, centerY - innerRadius, innerRadius * 2, innerRadius * 2, -90, 360 - value);
					path.AddArc(x, y, width, width, 360 - value - 90, value);
				}
				else
				{
					path.AddArc(x, y, width, width, -90, value);
					path.AddArc(centerX - innerRadius, centerY - innerRadius, innerRadius * 2, innerRadius * 2, value - 90, 360 - value);
				}
				path.CloseAllFigures();

				var g = this.Surface;
				// Fill and outline path
				if (this.FillColor != null)
				{
					g.FillPath(this.FillColor, path);
					// Clipping to the shape keeps the wide translucent silver stroke inside it,
					// which gives an inner edge highlight.
					g.SetClip(path, CombineMode.Replace);
					g.DrawPath(new Pen(Color.FromArgb(height <= 32 ? 32 : 96, Color.Silver), height <= 16 ? 1.66f : (height <= 32 ? 2f : 4f)), path);
					g.ResetClip();
				}
				if (this.DrawColor != null)
				{
					g.DrawPath(this.DrawColor, path);
				}

			}
			return m_bmp;
		}

	}

	/// <summary>Heightmap (Surface) Renderer</summary>
	public sealed class GraphHeightMapRenderer : GraphRenderer
	{

		#region scaleColorMode

		/// <summary>Spécifie Comment les couleurs sont calculées</summary>
		public enum ColorScaleMode
		{
			/// <summary>From Blank (0) to Black (last index)</summary>
			WhiteToBlack = 0,

			/// <summary>From Black (0) to Blank (Last index)</summary>
			BlackToWhite,

			/// <summary>From Blank (0) to red (last index)</summary>
			WhiteToRed,

			/// <summary>From Blank (0) to orange (intermediate index) to red (last index)</summary>
			WhiteToRedOverdrive,

			/// <summary>From Blank to Blue (small slow) to Orange (middle) to Red (Big fast)</summary>
			WhiteToBlueToRed,

			/// <summary>Green (0) to Yellow (half) to Red (full) to Black (stuck)</summary>
			Temperature,

			/// <summary>Green to red through yellow (the temperature scale)</summary>
			GraduatedGreenRed = Temperature,

		}

		#endregion

		/// <summary>Creates a new HeightMap renderer with the specified modes</summary>
		public GraphHeightMapRenderer(ScaleFunctionMode scaleFunction, ColorScaleMode scaleColor)
		{
			this.ScaleFunction = scaleFunction;
			this.ColorScale = scaleColor;
			this.IsTransparent = true;
		}

		private static Color Interpolate(Color from, Color to, int index, int max)
		{
			// Integer blend with full alpha: index 0 gives from and index max gives to, so max
			// must not be zero. Example: White to Red at 128 of 255 gives green and blue of
			// 255*127/255 = 127.
			return Color.FromArgb(
				(to.R * index + from.R * (max - index)) / max
				, (to.G * index + from.G * (max - index)) / max
				, (to.B * index + from.B * (max - index)) / max
			);
		}

		public ColorScaleMode ColorScale { get; set; }

		public ScaleFunctionMode ScaleFunction { get; set; }

		/// <summary>Should transparent pixels be rendered a transparent color</summary>
		public bool IsTransparent { get; set; }

		#region scaleFunctionMode

		/// <summary>Spécifit comme sont les valeurs sont calculées</summary>
		public enum ScaleFunctionMode
		{
			/// <summary>Pas de calcul flou.. y = X</summary>
			LinearAbsolute = 0,

			/// <summary>Calcul floutée pour étirer les données</summary>
			LinearWindowed,

			/// <summary>Linear, stretched between the lowest and highest values (windowed)</summary>
			Dynamic = LinearWindowed,

			/// <summary>Calcul en racine carrée</summary>
			SqrtAbsolute,

			/// <summary>Calcul en racine carrée</summary>
			SqrtWindowed,

			/// <summary>Calcul floutée logarithmiquement</summary>
			LogAbsolute,

			/// <summary>Calcul floutée logarithmiquement</summary>
			LogWindowed,

			BlackOrWhite
		}

		#endregion

		private double GetValue(double value, double range)
		{
			switch (this.ScaleFunction)
			{
				case ScaleFunctionMode.LinearAbsolute:
				case ScaleFunctionMode.LinearWindowed:
					return value;
				// ReSharper disable RedundantCaseLabel
				case ScaleFunctionMode.SqrtAbsolute:
				case ScaleFunctionMode.SqrtWindowed:
					// ReSharper restore RedundantCaseLabel
					return Math.Sqrt(value);
				// ReSharper disable RedundantCaseLabel
				case ScaleFunctionMode.LogAbsolute:
				case ScaleFunctionMode.LogWindowed:
					// ReSharper restore RedundantCaseLabel
					return Math.Log(value);
				case ScaleFunctionMode.BlackOrWhite:
					// Values below half the range map to 0 and the rest to the full range, so
					// cells end up at index 0 or 255.
					return 2 * value < range ? 0 : range;
				default:
					return value;
			}
		}

		private int GetIndex(double value, double floor, double range)
		{
			if (value <= floor) return 0;
			int index = (int)((255 * GetValue(value - floor, range)) / range);
			// Keeps the index within the 256-entry brush table.
			index &= 255;
			// Index 0 means no brush, so nothing is painted. With IsTransparent, a value just
			// above the floor that rounds to 0 is moved to 1 so it stays visible.
			return index != 0 || !this.IsTransparent ? index : 1;
		}

		private Brush[] ComputeBrushes()
		{
			// Trouve le gradient de couleurs
			var brushes = new Brush[256];
			// ReSharper disable TooWideLocalVariableScope
			int i;
			// ReSharper restore TooWideLocalVariableScope

			switch (this.ColorScale)
			{
				case ColorScaleMode.WhiteToRed:
					for (i = 1; i < 256; i++)
					{
						brushes[i] = new SolidBrush(Interpolate(Color.White, Color.Red, i, 255));
					}
					break;

				case ColorScaleMode.WhiteToRedOverdrive:
					for (i = 1; i < 128; i++)
					{
						brushes[i] = new SolidBrush(Color.FromArgb(255, 255 - (i * 2), 255 - (i * 2)));
					}
					for (i = 0; i < 128; i++)
					{
						brushes[i + 128] = new SolidBrush(Color.FromArgb(255 - i, i, i * 2));
					}
					break;

				case ColorScaleMode.WhiteToBlueToRed:
					Color medium = Color.FromArgb(132, 162, 248);
					for (i = 1; i < 128; i++)
					{
						brushes[i] = new SolidBrush(Interpolate(Color.White, medium, i, 128));
					}
					for (i = 0; i < 64; i++)
					{
						brushes[128 + i] = new SolidBrush(Interpolate(medium, Color.OrangeRed, i, 64));
					}
					for (i = 0; i < 64; i++)
					{
						brushes[192 + i] = new SolidBrush(Interpolate(Color.OrangeRed, Color.Gold, i, 64));
					}
					break;

				case ColorScaleMode.BlackToWhite:
					for (i = 1; i < 256; i++)
					{
						brushes[i] = new SolidBrush(Interpolate(Color.Black, Color.White, i, 255));
					}
					break;

				case ColorScaleMode.WhiteToBlack:
					for (i = 0; i < 256; i++)
					{
						brushes[i] = new SolidBrush(Interpolate(Color.White, Color.Black, i, 255));
					}
					break;

				case ColorScaleMode.Temperature:
					for (i = 1; i < 64; i++)
					{
						brushes[i] = new SolidBrush(Interpolate(Color.Green, Color.Yellow, i, 64));
					}
					for (i = 0; i < 64; i++)
					{
						brushes[i + 64] = new SolidBrush(Interpolate(Color.Yellow, Color.Orange, i, 64));
					}
					for (i = 0; i < 64; i++)
					{
						brushes[128 + i] = new SolidBrush(Interpolate(Color.Orange, Color.Red, i, 64));
					}
					for (i = 0; i < 64; i++)
					{
						brushes[192 + i] = new SolidBrush(Interpolate(Color.Red, Color.Black, i, 64));
					}
					break;

				default:
					throw new InvalidOperationException(String.Format("Unknown scale type '{0}'", this.ColorScale));
			}

			// l'indice 0 est transparent
			brushes[0] = null;

			return brushes;
		}

		public override Image Render(GraphCollection graphs, int x, int y, int width, int height, string culture)
		{
			Contract.NotNull(graphs, nameof(graphs));
			Brush white = null;
			Brush[] brushes = null;

			try
			{
				white = new SolidBrush(Color.FromArgb(240, 240, 255));
				brushes = ComputeBrushes();

				float yRef = this.Height - y;
				float step = height;

				float stepWidth = width/(float) graphs.Count;
				// Series are columns and points are rows, with the row height taken from the first
				// series only.
				float stepHeight = height/(float) graphs[0].Count;

				this.Surface.SetClip(new RectangleF(x, yRef - height, width, height));

				// This clears the pen on the renderer itself, so later drawing calls have none
				// either.
				this.DrawColor = null;

				double itemMin = double.MaxValue;
				double itemMax = double.MinValue;

				//NOTE: optimized version of (from x in graph from y in x select y).min(), which does allocations!
				var active = new bool[graphs.Count];
				for (int k = 0; k < graphs.Count; k++)
				{
					var g = graphs[k];
					// This overwrites each series' YMin and YMax as a side effect.
					g.YMin = g.ComputeYMin();
					g.YMax = g.ComputeYMax();

					if (g.YMin < itemMin) itemMin = g.YMin;
					if (g.YMax > itemMax) itemMax = g.YMax;

					// check if at least one point has a non-zero value
					active[k] = g.YMax != 0 || g.YMin != 0;
				}

				// on prend en compte la valeur la plus élevé trouvée pour optimiser l'utilisation de l'image
				// => si l'on voit pas la surface pour une série, écarter le mode "relative".
				// Additionnel : si l'on calcule une valeur relative (avec une "fenêtre"), pour les graphe
				// qui n'ont pas de valeur, il faut boucher le resultat avec la couleur
				// de base et pas l'initialisation.
				double floor = this.ScaleFunction == ScaleFunctionMode.LinearAbsolute || this.ScaleFunction == ScaleFunctionMode.SqrtAbsolute || this.ScaleFunction == ScaleFunctionMode.LogAbsolute ? 0 : itemMin;
				// The range goes through the same scale function as the values, so the largest
				// value always maps to index 255. Example: SqrtAbsolute with a maximum of 400
				// gives range 20, and a value of 100 maps to 255*10/20 = 127.
				double range = GetValue(itemMax - floor, itemMax - floor);

				float xx, yy;
				// Row 0 is at the bottom and rows go upwards. The half-pixel offset here and the
				// half pixel added to each cell size make neighbouring cells overlap, so no seams
				// show.
				yy = yRef - stepHeight - 0.5f;

				// service d'impression pour les graphes vides
				Brush onNull = white;

				// Routine d'impression du surface...
				for (int j = 0; j < graphs.Count; j++)
				{
					xx = (stepWidth * j) + x;

					if (active[j])
					{
						// Selectionne la colonne de données
						var data = graphs[j];
						for (int i = 0; i < data.Count; i++)
						{
							double g = data[i];

							// selectionne le brosse associée au
							// pourcentage d'occupation des donnees
							var br = brushes[GetIndex(g, floor, range)];

							if (br != null)
							{
								// Remplace dans le DC global des series de donnée
								this.Surface.FillRectangle(
									br,
									xx,
									yy - (stepHeight * i),
									stepWidth + 0.5f,
									stepHeight + 0.5f
								);
							}
						}
					}
					else
					{
						// A series holding only zeros is painted as one full-height pale column
						// instead of cells.
						this.Surface.FillRectangle(onNull,
							xx,
							yRef - step,
							stepWidth + 0.5f,
							height
						);
					}
				}

				this.Surface.ResetClip();

				return this.DC;
			}
			finally
			{
				// Brushes made here are disposed even if rendering throws. The returned bitmap is
				// not disposed.
				if (white != null) white.Dispose();
				if (brushes != null)
				{
					foreach (var b in brushes)
					{
						if (b != null) b.Dispose();
					}
				}
			}
		}

	}

	/// <summary>Represents a renderer that can convert a GraphData into a Line Chart or Column Chart</summary>
	[DebuggerDisplay("Tension={Tension}, Ghost={GhostEffect}, ClipCrop={ClipCrop}")]
	public sealed class GraphLineRenderer : GraphRenderer
	{
		/// <summary>
		/// Defaults to sharp lines with the ghost effect.
		/// </summary>
		public GraphLineRenderer()
			: this(-1, true)
		{ }

		public GraphLineRenderer(float tension, bool ghostEffect)
		{
			this.Tension = tension;
			this.FillColor = Brushes.White;
			this.DrawColor = Pens.Black;
			this.GhostEffect = ghostEffect;
		}

		/// <summary>Values of the generated bezier curve. Less than 0 makes the line sharp.</summary>
		public float Tension { get; set; }

		/// <summary>If true, we draw an glass background behind the line</summary>
		public bool GhostEffect { get; set; }

		/// <summary>How many pixels we want to crop inwards on each side</summary>
		public long ClipCrop { get; set; }

		///<summary>Render a single serie, as a Line Chart</summary>
		public override Image Render(GraphData graph, int x, int y, int width, int height, string culture)
		{
			Contract.NotNull(graph, nameof(graph));
			var g = this.Surface;
			if (g == null) throw new InvalidOperationException("A valid DC must be created before rendering");

			int count = graph.Count;
			long xx = x;
			long yy = this.Height - y;
			long w = width;
			long h = height;
			// The clip shrinks by ClipCrop on each side, and the extra row keeps the baseline
			// pixels inside. Example: width 100 with ClipCrop 2 leaves 96 pixels.
			var clipping = new Region(new RectangleF(
					xx + ClipCrop,
					yy - h + ClipCrop,
					w - (ClipCrop << 1),
					h - (ClipCrop << 1) + 1
				));
			g.Clip = clipping;

			// Vertical factor
			float max = (float)graph.YMax;
			// YMin and YMax are read as already stored on the series; they are not recomputed
			// here.
			float floor = (float)graph.YMin;
			float range = max - floor;

			// Horizontal factors
			float barw = (w - 1f) / (count == 0 ? 1 : count);
			float barw3 = barw / 3f;
			float barw2 = barw / 2f;
			float barw23 = 2 * barw3;

			float barw8 = barw / 8f;
			float barw78 = 7f * barw / 8f;

			// Pixels per unit, so a flat series (range 0) is drawn on the baseline. Example: h 101
			// and range 50 give 2 pixels per unit.
			float fi = range == 0 ? 0 : ((h - 1) / range);

			// Path de remplissage
			using (var path = new GraphicsPath())
			{
				float xi = 0; // position horizontale du point
				float yi = 0; // position verticale du point

				// Each value adds one or two points, so twice the count is the most needed. icount
				// tracks how many are used.
				var pts = new PointF[count * 2];

				// current, prev = current and next
				double current = 0; // valeur du point

				int icount = 0;
				// Création des points
				for (int i = 0; i < count; i++)
				{
					xi = i * barw;
					double prev = current;
					current = graph[i];
					yi = fi * (float)(current - floor);

					// On a besoin de créer des points en plus, qui de coordonnées intermédiaires entre deux points réels.
					// Plein de code pour gérer les cas 'dents' pour les cas de points '0';


					if (i == 0)
					{
						// The first value is a flat step from the left edge to two thirds of its
						// slot.
						pts[icount++] = new PointF(xx + xi, yy - yi);
						pts[icount++] = new PointF(xx + xi + barw23, yy - yi);

					}
					else if (i + 1 == count)
					{
						// The last value runs flat to the right end of the area. xi is moved there
						// so the fill closes at that edge.
						pts[icount++] = new PointF(xx + xi + barw3, yy - yi);
						pts[icount++] = new PointF(xx + xi + barw, yy - yi);
						xi += barw;
					}
					else
					{
						// Calcule la différence entre le point courant et les points précédents et suivants, afin de procéder
						// à un adoucissement des courbes de tendance avec interpolation des intermédiaires
						double diffWithPrev = (current - prev);
						double diffWithNext = graph[i + 1] - graph[i];

						// Values at or below the floor get a flat step in the middle of their
						// slot, so dips to the bottom keep their shape.
						if (current <= floor)
						{ // Si similaire on dessine une ligne plate
							pts[icount++] = new PointF(xx + xi + barw8, yy - yi);
							pts[icount++] = new PointF(xx + xi + barw78, yy - yi);
						}
						else if ((diffWithPrev > 0 && diffWithPrev < diffWithNext) || (diffWithPrev < 0 && diffWithPrev > diffWithNext))
						{
							// "Rattrapage" vers le n+1. On ne dessine qu'un point, intermédiaire, pour la liaison avec n+1
							pts[icount++] = new PointF(xx + xi + barw23, yy - yi);
						}
						else if ((diffWithNext > 0 && diffWithNext < diffWithPrev) || (diffWithNext < 0 && diffWithNext > diffWithPrev))
						{
							// "Raclage" du n-1. On ne dessine qu'un point, intermédiaire, pour la liaison avec n-1.
							pts[icount++] = new PointF(xx + xi + barw3, yy - yi);
						}
						else
						{ // Same Value
							pts[icount++] = new PointF(xx + xi + barw2, yy - yi);
						}
					}
				}

				// A negative tension joins the points with straight segments. Otherwise they form
				// a cardinal spline with that tension.
				if (this.Tension < 0)
				{
					for (int i = 0; i < icount - 1; i++)
						path.AddLine(pts[i], pts[i + 1]);
				}
				else
				{
					path.AddCurve(pts, 0, icount - 1, this.Tension);
				}

				if (this.FillColor != null)
				{
					// These closing lines go into the same path. Whenever there is a fill, the
					// outline drawn below therefore also traces the right edge and the baseline.
					path.AddLine(xx + xi, yy - yi, xx + xi, yy);
					path.AddLine(xx + xi, yy, xx, yy);
					path.CloseFigure();
					g.FillPath(this.FillColor, path);
					if (this.GhostEffect)
					{
						// Intersecting with the filled area keeps the 4-pixel white stroke inside
						// it, giving the glass edge.
						g.SetClip(path, CombineMode.Intersect);
						g.DrawPath(new Pen(Color.FromArgb(96, Color.White), 4), path);
						// Restores the crop clip, which stays on the surface after Render returns.
						g.Clip = clipping;
					}
				}

				if (this.DrawColor != null)
				{
					g.DrawPath(this.DrawColor, path);
				}

			}
			return this.DC;
		}
	}
}
