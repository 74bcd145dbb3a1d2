/*
 * Draws a series of values as a polyline or curve on the plot's axes, optionally marking each
 * point and printing its value. DrawData maps each index through the x axis and each value through
 * the y axis, then adds the plot position. It draws the line first, then the markers, then the
 * labels, so each layer paints over the one before. DrawData reads DataSource without a null
 * check, so DataSource must be assigned before drawing; its setter rejects null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Renvolia.Charting.Layouts
{
	using Renvolia.Charting.Renderers;

	public class GraphLinePlot : Graph2DPlot
	{

		protected LineDotStyle m_dotStyle;
		protected ValueDisplayStyle m_valueStyle;
		protected double[] m_dataSource;

		protected Pen m_linePen = Pens.Blue;
		protected Brush m_dotBrush = Brushes.LightBlue;
		protected Pen m_dotPen = Pens.Blue;
		/// <summary>
		/// A value of zero or below (the default is -1) draws straight segments; a positive value
		/// makes DrawData call DrawCurves with that tension.
		/// </summary>
		protected float m_lineTension = -1f;

		public GraphLinePlot(GraphCanvas canvas, GraphAxis xAxis, GraphAxis yAxis)
			: base(canvas, xAxis, yAxis)
		{ }

		public double[] DataSource
		{
			get { return m_dataSource; }
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				m_dataSource = value;
			}
		}

		public LineDotStyle DotStyle
		{
			get { return m_dotStyle; }
			set { m_dotStyle = value; }
		}

		public ValueDisplayStyle ValueDisplayStyle
		{
			get { return m_valueStyle; }
			set { m_valueStyle = value; }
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

		public Pen LinePen
		{
			get { return m_linePen; }
			set { m_linePen = value; }
		}

		public float LineTension
		{
			get { return m_lineTension; }
			set { m_lineTension = value; }
		}

		protected override void DrawData()
		{
			// The x position comes from the index i and not from any data, so values are plotted
			// at positions 0 to n-1.
			var points = new Point[m_dataSource.Length];
			for (int i = 0; i < points.Length; i++)
			{
				points[i].X = m_position.X + m_xAxis.MapValueRounded(i);
				points[i].Y = m_position.Y + m_yAxis.MapValueRounded(m_dataSource[i]);
			}

			if (m_lineTension <= 0) m_canvas.DrawLines(m_linePen, points);
			else m_canvas.DrawCurves(m_linePen, points, m_lineTension);

			if (m_dotStyle != LineDotStyle.None)
			{
				for (int i = 0; i < points.Length; i++)
				{
					// Dot, Cross and Plus share DrawDot and differ only in size, 1, 2 and 3.
					switch (m_dotStyle)
					{
						case LineDotStyle.Dot:
							m_canvas.DrawDot(m_dotPen, points[i], 1);
							break;
						case LineDotStyle.Cross:
							m_canvas.DrawDot(m_dotPen, points[i], 2);
							break;
						// X draws two diagonals, one from (x-2, y-2) to (x+2, y+2) and the other
						// mirrored.
						case LineDotStyle.X:
							m_canvas.DrawLine(m_dotPen, points[i].X - 2, points[i].Y - 2, points[i].X + 2, points[i].Y + 2);
							m_canvas.DrawLine(m_dotPen, points[i].X - 2, points[i].Y + 2, points[i].X + 2, points[i].Y - 2);
							break;
						case LineDotStyle.Plus:
							m_canvas.DrawDot(m_dotPen, points[i], 3);
							break;
						// Triangle draws an edge at y-2 from x-2 to x+2, with its apex at (x,
						// y+2).
						case LineDotStyle.Triangle:
							m_canvas.DrawLine(m_dotPen, points[i].X - 2, points[i].Y - 2, points[i].X + 2, points[i].Y - 2);
							m_canvas.DrawLine(m_dotPen, points[i].X - 2, points[i].Y - 2, points[i].X, points[i].Y + 2);
							m_canvas.DrawLine(m_dotPen, points[i].X + 2, points[i].Y - 2, points[i].X, points[i].Y + 2);
							break;
						case LineDotStyle.SmallSquare:
							m_canvas.DrawSquare(m_dotPen, m_dotBrush, points[i], 1);
							break;
						case LineDotStyle.Square:
							m_canvas.DrawSquare(m_dotPen, m_dotBrush, points[i], 2);
							break;
						case LineDotStyle.Disc:
							// Disc ignores DotPen and fills with DotBrush only.
							m_canvas.FillCircle(m_dotBrush, points[i], 2f);
							break;
					}
				}
			}

			// Labels use the invariant culture, so 1.5 prints as "1.5" in every locale.
			if (m_valueStyle != ValueDisplayStyle.None)
			{
				Font font = this.ActualTextFont;
				Brush brush = this.ActualTextBrush;

				for (int i = 0; i < points.Length; i++)
				{
					double value = m_dataSource[i];
					string text = value.ToString(CultureInfo.InvariantCulture);
					bool top = false;
					int xOffset = 0;
					if (i == 0)
					{ // first value
						// With a single value this check is skipped, so the lone label takes the
						// non-top placement.
						if (points.Length > 1 && m_dataSource[1] > value)
						{
							top = true;
						}
					}
					else if (i == points.Length - 1)
					{ // last value
						if (points.Length > 1 && m_dataSource[i - 1] > value)
						{
							top = true;
						}
					}
					else
					{ // middle values
						double delta1 = value - m_dataSource[i - 1];
						double delta2 = value - m_dataSource[i + 1];
						if (delta1 < 0 && delta2 < 0)
						{
							top = true;
						}
						else if (delta1 < 0 && -delta1 > delta2 * 4)
						{
							top = true;
						}
						// The slope across the two neighbours is measured per mapped x unit, and
						// the label shifts by 10 times it, with the sign flipped when not on top.
						// For example, neighbours 2 and 6 at mapped x 0 and 40 give slope 0.1, so
						// xOffset is 1 on top and -1 otherwise. The first and last labels keep an
						// offset of 0.
						double slope = (m_dataSource[i + 1] - m_dataSource[i - 1]) / (m_xAxis.MapValue(i + 1) - m_xAxis.MapValue(i - 1));
						const double distance = 10;
						int direction = top ? 1 : -1;
						xOffset = (int)Math.Round(direction * distance * slope, MidpointRounding.AwayFromZero);
					}
					// Top placement passes Top|Center and anchors at y-2; the other case passes
					// Center alone at the point's own y.
					if (top)
						m_canvas.WriteString(font, brush, text, points[i].X + xOffset, points[i].Y - 2, GraphTextAlign.Top | GraphTextAlign.Center);
					else
						m_canvas.WriteString(font, brush, text, points[i].X + xOffset, points[i].Y, GraphTextAlign.Center);
				}
			}
		}

	}

}
