/*
 * Draws radial charts onto the renderer's Surface: rings, ring labels, spokes, sectors, rays,
 * dots, outer labels and a filled star plot, all sized from a fixed diameter. Each method finds
 * the centre of its box at x + width/2, y + height/2. Angle zero lies left of centre because the
 * cosine is subtracted, and angles grow clockwise on screen. Label methods measure text with the
 * inherited Font and clamp it inside the m_bmp bitmap. Render builds the star plot from GraphData
 * values scaled against YMax, optionally through a square-root curve.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Charting.Renderers
{
	[DebuggerDisplay("Diameter={m_diameter}, LabelDiameter={m_labelDiameter}, LogScale={m_logScale}")]
	public class GraphRadialRenderer : GraphRenderer
	{
		#region Private Members...

		private float m_diameter;
		private float m_labelDiameter;
		private bool m_logScale;

		/// <summary>
		/// A 4 pixel semi-transparent white pen that Render uses inside a clip to give the star
		/// shape an inner glow.
		/// </summary>
		private Pen m_penGlow = new Pen(Color.FromArgb(96, Color.White), 4f);
		/// <summary>
		/// A semi-transparent white fill drawn behind ring and outer labels so that they stay
		/// readable over lines.
		/// </summary>
		private SolidBrush m_brushLabelBackground = new SolidBrush(Color.FromArgb(128, Color.White));

		#endregion

		#region Constructors...

		/// <summary>
		/// Defaults to a white fill and a black outline, which the inherited properties can replace
		/// later.
		/// </summary>
		public GraphRadialRenderer(float diameter, float labelDiameter, bool logScale)
		{
			m_diameter = diameter;
			m_labelDiameter = labelDiameter;
			m_logScale = logScale;
			FillColor = Brushes.White;
			DrawColor = Pens.Black;
		}

		/// <summary>
		/// Disposes its own pen and brush only when disposing, always drops the references, and
		/// calls the base in finally so base cleanup runs even if disposal throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					m_penGlow?.Dispose();
					m_brushLabelBackground?.Dispose();
				}
				m_penGlow = null;
				m_brushLabelBackground = null;
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		#endregion

		#region Rendering...

		public void DrawRings(int count, int x, int y, int width, int height, bool logScale)
		{

			Graphics dc = this.Surface;
			Pen pen = this.DrawColor;
			if (dc == null)
			{
				throw new InvalidOperationException("A valid DC must be created before rendering");
			}
			if (pen == null)
			{
				throw new InvalidOperationException("No drawing brush selected");
			}

			float radius = m_diameter;

			for (int i = 1; i <= count; i++)
			{
				// Linear mode gives evenly spaced diameters, for example 25%, 50%, 75% and 100% of
				// m_diameter when count is 4. Log mode uses sin(90° * i / count), giving about
				// 38%, 71%, 92% and 100%, so the rings crowd toward the outside.
				float dia = logScale ? (radius * (float) Math.Sin(Math.PI / 2 / count * i)) : (radius * i / count);
				// Each ellipse is centred in the box by offsetting half of the spare width and
				// height.
				dc.DrawEllipse(pen, x + (width - dia) / 2, y + (height - dia) / 2, dia, dia);
			}
		}

		public void DrawRingLabel(string label, int idx, int count, int x, int y, int width, int height, bool logScale)
		{

			Graphics dc = this.Surface;
			Pen pen = this.DrawColor;
			if (dc == null)
			{
				throw new InvalidOperationException("A valid DC must be created before rendering");
			}
			if (pen == null)
			{
				throw new InvalidOperationException("No drawing brush selected");
			}
			float radius = m_diameter;

			// Uses the same diameter formula as DrawRings, so the label sits on ring idx.
			float dia = logScale ? (radius * (float)Math.Sin(Math.PI / 2 / count * idx)) : (radius * idx / count);

			SizeF textSize = dc.MeasureString(label, this.Font);

			double a = 0.0; // top

			// With a = 0 this puts the anchor half a ring diameter left of centre at the centre's
			// height. The text is then moved left by half its width plus 2 pixels and up by half
			// its height.
			double xx = x + 0.5 * width - Math.Cos(a) * (0.5 * dia);
			double yy = y + 0.5 * height - Math.Sin(a) * (0.5 * dia);
			xx -= 0.5 * textSize.Width + 2;
			yy -= 0.5 * textSize.Height;

			Bitmap bmp = this.m_bmp;

			if (xx < 0) xx = 0;
			// Clamping keeps the label box inside the bitmap, but the right edge may go one pixel
			// past its width.
			if (xx + textSize.Width > bmp.Width + 1) xx = bmp.Width + 1 - textSize.Width;
			if (yy < 0) yy = 0;
			if (yy + textSize.Height > bmp.Height) yy = bmp.Height - textSize.Height;

			dc.FillRectangle(this.m_brushLabelBackground, (float)xx, (float)yy, textSize.Width, textSize.Height);
			dc.DrawString(label, this.Font, this.FontColor, (float)xx, (float)yy);
		}

		public void DrawBlimp(float index, int count, float distance, float power, int x, int y, int width, int height)
		{
			// The radius is capped at 4, so a dot is at most 8 pixels across.
			if (power > 4f) power = 4f;

			// The index is a float, so fractional indices place dots between sectors.
			float phi = (float)(2 * Math.PI / count * index);
			float xx = x + 0.5f * width - ((float)Math.Cos(phi)) * distance;
			float yy = y + 0.5f * height - ((float)Math.Sin(phi)) * distance;

			// The outline is drawn before the fill, so the fill covers the inner half of the
			// outline stroke.
			if (this.DrawColor != null)
			{
				Surface.DrawEllipse(this.DrawColor, xx - power, yy - power, power * 2, power * 2);
			}
			if (this.FillColor != null)
			{
				Surface.FillEllipse(this.FillColor, xx - power, yy - power, power * 2, power * 2);
			}
		}

		public void DrawRadiants(GraphData graph, int x, int y, int width, int height, int tick)
		{
			Contract.NotNull(graph, nameof(graph));

			Graphics dc = this.Surface;
			Pen pen = this.DrawColor;
			Brush bg = this.FillColor;
			GraphValue[] values = graph.Values;

			if (dc == null)
			{
				throw new InvalidOperationException("A valid DC must be created before rendering");
			}
			if (values == null)
			{
				throw new InvalidOperationException("Graph values cannot be null");
			}

			int count = graph.Count;
			float cx = x + 0.5f * width;
			float cy = y + 0.5f * height;
			for (int i = 0; i < count; i++)
			{
				float a = (float)(2 * Math.PI * i / count);
				// Even indices get a spoke that is tick pixels longer than half the diameter,
				// because (i+1) & 1 is 1 only for even i.
				float d = m_diameter / 2 + (((i+1) & 0x1) * tick);
				float px = (cx - ((float)Math.Cos(a)) * d);
				float py = (cy - ((float)Math.Sin(a)) * d);
				// The GDI+ pie angle starts at 180 degrees, which is left, to match angle zero.
				// The sector is filled with FillColor when the value is zero and with white
				// otherwise.
				if (bg != null) dc.FillPie(values[i].Y == 0 ? bg : Brushes.White, x, y, m_diameter, m_diameter, 180.0f + a * (180.0f / (float)Math.PI), 360.0f / count);
				if (pen != null) dc.DrawLine(pen, cx, cy, px, py);
			}
		}

		public void DrawRadiantMask(float start, float end, int count, int x, int y, int width, int height)
		{
			if (Surface == null)
			{
				throw new InvalidOperationException("A valid DC must be created before rendering");
			}

			float a = (float)(2 * Math.PI * start / count);
			// Sweeps from sector start to sector end in index units. The 0.0001 added makes a
			// sweep with start equal to end slightly positive instead of zero.
			if (FillColor != null) Surface.FillPie(this.FillColor, x, y, m_diameter, m_diameter, 180.0f + a * (180.0f / (float)Math.PI), 360.0f / count * ((end-start) + 0.0001f));
		}

		public void DrawRay(float index, int count, float distance, int x, int y, int width, int height)
		{
			// A distance of zero or less means a ray out to the edge of the circle.
			if (distance <= 0) distance = m_diameter / 2;
			float phi = (float)(2 * Math.PI / count * index);
			float cx = x + 0.5f * width;
			float cy = y + 0.5f * height;
			float x2 = cx - ((float)Math.Cos(phi)) * distance;
			float y2 = cy - ((float)Math.Sin(phi)) * distance;
			if (this.DrawColor != null)
			{
				Surface.DrawLine(this.DrawColor, cx, cy, x2, y2);
			}
		}

		public void WriteLabel(int index, int count, string label, int x, int y, int width, int height)
		{

			double a = (2 * Math.PI * index / count);

			// The horizontal radius uses 0.55 of the label diameter and the vertical 0.5, so
			// labels at the sides sit a little further out than those at top and bottom.
			double xx = (x + 0.5 * width - Math.Cos(a) * (0.55 * m_labelDiameter));
			double yy = (y + 0.5 * height - Math.Sin(a) * (0.5 * m_labelDiameter));

			Graphics dc = this.Surface;
			Bitmap bmp = this.m_bmp;

			SizeF textSize = dc.MeasureString(label, this.Font);

			xx -= 0.5 * textSize.Width;
			yy -= 0.5 * textSize.Height;

			if (xx < 0) xx = 0;
			if (xx + textSize.Width > bmp.Width + 1) xx = bmp.Width + 1 - textSize.Width;
			if (yy < 0) yy = 0;
			if (yy + textSize.Height > bmp.Height) yy = bmp.Height - textSize.Height;

			dc.FillRectangle(this.m_brushLabelBackground, (float)xx, (float)yy, textSize.Width, textSize.Height);
			dc.DrawString(label, this.Font, this.FontColor, (float)xx, (float)yy);
		}

		private double GetNormalizedValue(double value, double max)
		{
			// In log mode, values of 1 or more are scaled by the square root. For example, with
			// max 100 a value of 25 reaches 0.5 of the radius instead of 0.25.
			return m_logScale && value >= 1.0 ? Math.Sqrt(value / max) : value / max;
		}

		public override Image Render(GraphData graph, int x, int y, int width, int height, string culture)
		{
			Contract.NotNull(graph, nameof(graph));

			Graphics dc = Surface;
			if (dc == null)
			{
				throw new InvalidOperationException("A valid DC must be created before rendering");
			}

			double cx = 0.5 * width + x;
			double cy = 0.5 * height + y;
			double max = graph.YMax;
			// Maxima of 1 or less are raised to 1, which avoids dividing by zero and also stops
			// small values from being scaled up.
			if (max <= 1)
			{ // avoid divide by zero exceptions
				max = 1;
			}

			using (var path = new GraphicsPath())
			{
				// display a star plot
				int i = 0;
				int count = graph.Count;
				PointF[] pts = new PointF[graph.Count * 5];
				// A quarter is a quarter of one value's sector. Each value places five points from
				// 0.5 to 3.5 quarters at its own radius, so its sector becomes a flat arc and the
				// path steps to the next radius in the gap.
				double quarter = Math.PI * 2.0 / (4 * count);
				double radius = 0.5 * m_diameter;
				foreach (GraphValue v in graph.Values)
				{
					Double xx, yy;
					Double rayon = GetNormalizedValue(v.Y, max) * radius;
					double alpha = Math.PI * 2.0 * i / count;

					xx = cx - Math.Cos(alpha + 0.5 * quarter) * rayon;
					yy = cy - Math.Sin(alpha + 0.5 * quarter) * rayon;
					pts[5 * i] = new PointF((float)xx, (float)yy);

					xx = cx - Math.Cos(alpha + 1 * quarter) * rayon;
					yy = cy - Math.Sin(alpha + 1 * quarter) * rayon;
					pts[5 * i + 1] = new PointF((float)xx, (float)yy);

					xx = cx - Math.Cos(alpha + 2 * quarter) * rayon;
					yy = cy - Math.Sin(alpha + 2 * quarter) * rayon;
					pts[5 * i + 2] = new PointF((float)xx, (float)yy);

					xx = cx - Math.Cos(alpha + 3 * quarter) * rayon;
					yy = cy - Math.Sin(alpha + 3 * quarter) * rayon;
					pts[5 * i + 3] = new PointF((float)xx, (float)yy);

					xx = cx - Math.Cos(alpha + 3.5 * quarter) * rayon;
					yy = cy - Math.Sin(alpha + 3.5 * quarter) * rayon;
					pts[5 * i + 4] = new PointF((float)xx, (float)yy);

					i++;
				}

				path.AddLines(pts);
				path.CloseAllFigures();

				if (FillColor != null)
				{
					dc.FillPath(this.FillColor, path);
					// The glow pen is clipped to the path, so only the inner half of its 4 pixel
					// stroke shows. The clip is reset afterwards so later drawing is not limited.
					dc.SetClip(path, CombineMode.Replace);
					dc.DrawPath(this.m_penGlow, path);
					dc.ResetClip();
				}
				if (DrawColor != null)
				{
					dc.DrawPath(this.DrawColor, path);
				}

				// Returns the renderer's own bitmap, not a copy.
				return m_bmp;
			}
		}

		#endregion

	}

}
