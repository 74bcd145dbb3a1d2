/*
 * Draws a compact sparkline: an optional background fill and border sized by the two axis lengths,
 * then the series as a line or curve, then an optional dot on the last value. Each index is mapped
 * through the x axis and each value through the y axis, offset by the plot position. Coordinates
 * stay unrounded floats, unlike the line plot's rounded integers. DataSource must be assigned
 * before drawing.
 */
using System.Drawing;
using Renvolia.Charting.Renderers;

namespace Renvolia.Charting.Layouts
{
	public enum SparkLineStyle
	{
		/// <summary>Simple line</summary>
		Classic = 0,

		/// <summary>Lines separated vertically</summary>
		Filled = 1,

		/// <summary>Ticks</summary>
		Ticks = 2
	}

	public class GraphSparkLinePlot : Graph2DPlot
	{
		private SparkLineStyle m_style;
		/// <summary>
		/// Null by default, which leaves out the end dot; DrawData also needs DotSize above zero.
		/// </summary>
		private Brush m_dotBrush;
		private float m_dotSize = 1.5f;

		protected double[] m_dataSource;

		private Pen m_linePen = Pens.Blue;
		/// <summary>
		/// A value of zero or below (the default is -1) draws straight segments; a positive value
		/// draws curves with that tension.
		/// </summary>
		private float m_lineTension = -1f;
		/// <summary>
		/// The background brush and the border pen are both null by default, and each is drawn only
		/// when set.
		/// </summary>
		private Brush m_backgroundBrush;
		private Pen m_borderPen;

		public GraphSparkLinePlot(GraphCanvas canvas, GraphAxis xAxis, GraphAxis yAxis)
			: base(canvas, xAxis, yAxis)
		{ }

		public double[] DataSource
		{
			get { return m_dataSource; }
			set
			{
				if (value == null) throw new System.ArgumentNullException("value");
				m_dataSource = value;
			}
		}

		public SparkLineStyle Style
		{
			get { return m_style; }
			set { m_style = value; }
		}

		public float LineTension
		{
			get { return m_lineTension; }
			set { m_lineTension = value; }
		}

		public Brush DotBrush
		{
			get { return m_dotBrush; }
			set { m_dotBrush = value; }
		}

		public float DotSize
		{
			get { return m_dotSize; }
			set { m_dotSize = value; }
		}

		public Pen LinePen
		{
			get { return m_linePen; }
			set { m_linePen = value; }
		}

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

		protected override void DrawData()
		{
			// The background is painted first so the border and the line appear over it.
			if (m_backgroundBrush != null)
			{ // paint background
				m_canvas.FillRectangle(m_backgroundBrush, m_position.X, m_position.Y, m_xAxis.AxisLength, m_yAxis.AxisLength);
			}
			if (m_borderPen != null)
			{ // paint border
				m_canvas.DrawRectangle(m_borderPen, m_position.X, m_position.Y, m_xAxis.AxisLength, m_yAxis.AxisLength);
			}

			// PointF keeps fractional positions, so a mapped 12.6 stays 12.6 instead of becoming
			// 13.
			PointF[] points = new PointF[m_dataSource.Length];
			for (int i = 0; i < m_dataSource.Length; i++)
			{
				points[i].X = m_position.X + m_xAxis.MapValue(i);
				points[i].Y = m_position.Y + m_yAxis.MapValue(m_dataSource[i]);
			}
			if (m_lineTension <= 0) m_canvas.DrawLines(m_linePen, points);
			else m_canvas.DrawCurves(m_linePen, points, m_lineTension);
			// Only the last value gets a dot, taken from points[Length - 1], so this needs at
			// least one value.
			if (m_dotBrush != null && m_dotSize > 0)
				m_canvas.FillCircle(m_dotBrush, points[points.Length - 1], m_dotSize);
		}

	}
}
