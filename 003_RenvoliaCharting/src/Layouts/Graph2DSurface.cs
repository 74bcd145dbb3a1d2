/*
 * Draws the rectangular backdrop of a two-axis chart on a shared GraphCanvas: an optional
 * background fill, a grid line at every tick of each axis, then an optional border. The rectangle
 * starts at Position, and its size comes from the X and Y axis lengths, so both axes must be set
 * before Paint. The text font and brush fall back to the canvas defaults when unset.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Renvolia.Charting.Renderers;

// ReSharper disable once CheckNamespace
namespace Renvolia.Charting.Layouts
{
	public class Graph2DSurface : IGraphComponent
	{
		protected GraphCanvas m_canvas;

		/// <summary>
		/// Both are optional; when either is null, Paint skips the background fill or the border.
		/// </summary>
		private Brush m_backgroundBrush;
		private Pen m_borderPen;

		protected GraphTextAlign m_textAlign = GraphTextAlign.DeadCenter;
		protected Point m_position;
		protected Font m_textFont;
		protected Brush m_textBrush;

		protected GraphAxis m_xAxis;
		protected GraphAxis m_yAxis;

		/// <summary>
		/// The canvas must not be null; the axes are stored unchecked, but Paint and
		/// DrawGraduations dereference both.
		/// </summary>
		public Graph2DSurface(GraphCanvas canvas, GraphAxis xAxis, GraphAxis yAxis)
		{
			if (canvas == null) throw new ArgumentNullException("canvas");
			m_canvas = canvas;
			m_xAxis = xAxis;
			m_yAxis = yAxis;
		}

		public GraphCanvas Canvas
		{
			get { return m_canvas; }
		}

		public Point Position
		{
			get { return m_position; }
			set { m_position = value; }
		}

		public GraphAxis XAxis
		{
			get { return m_xAxis; }
			set { m_xAxis = value; }
		}

		public GraphAxis YAxis
		{
			get { return m_yAxis; }
			set { m_yAxis = value; }
		}

		public virtual void Paint()
		{
			if (m_backgroundBrush != null)
				m_canvas.FillRectangle(m_backgroundBrush, m_position.X, m_position.Y, m_xAxis.AxisLength, m_yAxis.AxisLength);

			// The grid is drawn after the fill and before the border, so the border stays on top
			// of the grid lines.
			DrawGraduations();

			if (m_borderPen != null)
				m_canvas.DrawRectangle(m_borderPen, m_position.X, m_position.Y, m_xAxis.AxisLength, m_yAxis.AxisLength);
		}

		protected virtual void DrawGraduations()
		{
			// Light grey is shared by the main X grid pen and both hatched sub-tick pens; these
			// pens come from the canvas cache, so repeated paints reuse the same instances.
			var gridPenColor = Color.FromArgb(230, 230, 230);

			int n = m_xAxis.TicksCount;
			var pen = m_canvas.GetPen(gridPenColor);
			var subPen = m_canvas.GetHatchedPen(HatchStyle.DarkHorizontal, gridPenColor, Color.Transparent, 1.0f);
			for (int i = 0; i < n; i++)
			{
				int x = m_xAxis.GetTickPosition(i);
				Pen p = m_xAxis.IsSubTick(i) ? subPen : pen;
				// Draws a vertical line at each X tick, running up from the axis origin for the Y
				// axis length minus one, so it ends on the last row inside the surface.
				m_canvas.DrawLine(p, m_xAxis.Position.X + x, m_xAxis.Position.Y, m_xAxis.Position.X + x, m_xAxis.Position.Y + m_yAxis.AxisLength - 1);
			}

			n = m_yAxis.TicksCount;
			pen = System.Drawing.Pens.Silver;
			subPen = m_canvas.GetHatchedPen(HatchStyle.DarkVertical, gridPenColor, Color.Transparent, 1.0f);
			for (int i = 0; i < n; i++)
			{
				int y = m_yAxis.GetTickPosition(i);
				// Main Y ticks use the stock Silver pen, and sub-ticks use the vertical hatch.
				Pen p = m_yAxis.IsSubTick(i) ? subPen : pen;
				m_canvas.DrawLine(p, m_xAxis.Position.X, m_xAxis.Position.Y + y, m_xAxis.Position.X + m_xAxis.AxisLength - 1, m_yAxis.Position.Y + y);
			}
		}

		#region Text...

		public GraphTextAlign TextAlign
		{
			get { return m_textAlign; }
			set { m_textAlign = value; }
		}

		public Font TextFont
		{
			get { return m_textFont; }
			set { m_textFont = value; }
		}

		public Font ActualTextFont
		{
			get { return m_textFont ?? m_canvas.DefaultTextFont; }
  		}

		public Brush TextBrush
		{
			get { return m_textBrush; }
			set { m_textBrush = value; }
		}

		public Brush ActualTextBrush
		{
			get { return m_textBrush ?? m_canvas.DefaultTextBrush; }
		}

		#endregion

		#region Background...

		public Brush BackgroundBrush
		{
			get { return m_backgroundBrush; }
			set { m_backgroundBrush = value; }
		}

		public Pen BorderPen
		{
			get { return m_borderPen; }
			set { m_borderPen = value; }
		}

		#endregion

	}
}
