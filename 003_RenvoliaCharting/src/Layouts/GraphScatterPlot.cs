/*
 * Plots (X, Y) pairs as separate markers with no connecting line. DrawData maps each pair through
 * the x and y axes, rounds half away from zero and adds the plot position. It then draws the
 * marker chosen by DotStyle. DataSource is read without a null check, so it must be assigned
 * before drawing; its setter rejects null.
 */
using System;
using System.Drawing;

namespace Renvolia.Charting.Layouts
{

	public class GraphScatterPlot : Graph2DPlot
	{
		protected ScatterDotStyle m_dotStyle;
		/// <summary>
		/// Unlike the line plot, x comes from the data and not from the index, so pairs may come in
		/// any order and may repeat.
		/// </summary>
		protected (double X, double Y)[] m_dataSource;

		protected Brush m_dotBrush = Brushes.Blue;
		protected Pen m_dotPen = Pens.Blue;

		public GraphScatterPlot(GraphCanvas canvas, GraphAxis xAxis, GraphAxis yAxis)
			: base(canvas, xAxis, yAxis)
		{ }

		public (double X, double Y)[] DataSource
		{
			get { return m_dataSource; }
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				m_dataSource = value;
			}
		}

		public ScatterDotStyle DotStyle
		{
			get { return m_dotStyle; }
			set { m_dotStyle = value; }
		}

		public Brush DotBrush
		{
			get { return m_dotBrush; }
			set { m_dotBrush = value; }
		}

		public Pen DotPen
		{
			get { return m_dotPen; }
			set { m_dotPen = value; }
		}

		protected override void DrawData()
		{
			int len = m_dataSource.Length;

			for (int i = 0; i < len; i++)
			{
				var (x, y) = m_dataSource[i];
				// Rounding uses AwayFromZero, so a mapped 2.5 becomes 3 and -2.5 becomes -3,
				// instead of the default banker's rounding to 2.
				Point pt = new Point(
					m_position.X + (int) Math.Round(m_xAxis.MapValue(x), MidpointRounding.AwayFromZero),
					m_position.Y + (int) Math.Round(m_yAxis.MapValue(y), MidpointRounding.AwayFromZero)
				);
				// DotStyle defaults to Dot, the enum's zero member. ScatterDotStyle has no None
				// member, so each defined style draws a marker.
				switch (m_dotStyle)
				{
					case ScatterDotStyle.Dot:
						m_canvas.DrawDot(m_dotPen, pt, 1);
						break;
					// Pixel takes only the pen's color and sets a single pixel, ignoring the pen's
					// width.
					case ScatterDotStyle.Pixel:
						m_canvas.SetPixel(m_dotPen.Color, pt.X, pt.Y);
						break;
					case ScatterDotStyle.Cross:
						m_canvas.DrawDot(m_dotPen, pt, 2);
						break;
					case ScatterDotStyle.X:
						m_canvas.DrawLine(m_dotPen, pt.X - 2, pt.Y - 2, pt.X + 2, pt.Y + 2);
						m_canvas.DrawLine(m_dotPen, pt.X - 2, pt.Y + 2, pt.X + 2, pt.Y - 2);
						break;
					case ScatterDotStyle.Plus:
						m_canvas.DrawDot(m_dotPen, pt, 3);
						break;
					case ScatterDotStyle.Triangle:
						m_canvas.DrawLine(m_dotPen, pt.X - 2, pt.Y - 2, pt.X + 2, pt.Y - 2);
						m_canvas.DrawLine(m_dotPen, pt.X - 2, pt.Y - 2, pt.X, pt.Y + 2);
						m_canvas.DrawLine(m_dotPen, pt.X + 2, pt.Y - 2, pt.X, pt.Y + 2);
						break;
					case ScatterDotStyle.SmallSquare:
						m_canvas.DrawSquare(m_dotPen, m_dotBrush, pt, 1);
						break;
					case ScatterDotStyle.Square:
						m_canvas.DrawSquare(m_dotPen, m_dotBrush, pt, 2);
						break;
					// Disc ignores DotPen and uses a size of 1.5f, against 2f in the line plot.
					case ScatterDotStyle.Disc:
						m_canvas.FillCircle(m_dotBrush, pt, 1.5f);
						break;
				}
			}
		}

	}
}
