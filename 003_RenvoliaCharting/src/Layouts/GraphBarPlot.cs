using System;
using System.Drawing;
using Renvolia.Charting.Renderers;

// ReSharper disable once CheckNamespace
namespace Renvolia.Charting.Layouts
{
	/// <summary>Affiche un diagramme en baton pour un axe X discret, et un axe Y numérique</summary>
	public class GraphBarPlot : Graph2DPlot
	{
		protected ValueDisplayStyle m_valueStyle = ValueDisplayStyle.None;
		protected float m_barWidth = 0.8f;
		protected float m_groupWidth = 1.0f;
		protected int m_groupIndex = 0;
		protected int m_groupCount = 1;
		protected Brush m_barBrush;
		protected Pen m_barPen;
		protected GraphDataSource m_dataSource;

		public GraphBarPlot(GraphCanvas canvas, GraphAxis xAxis, GraphAxis yAxis, GraphDataSource dataSource)
			: this(canvas, xAxis, yAxis)
		{
			if (dataSource == null) throw new ArgumentNullException("dataSource");
			m_dataSource = dataSource;
		}

		public GraphBarPlot(GraphCanvas canvas, GraphAxis xAxis, GraphAxis yAxis)
			: base(canvas, xAxis, yAxis)
		{
			// X must be discrete and Y numeric. The check sits here, so the data-source
			// constructor gets it too.
			if (!xAxis.IsDiscrete) throw new ArgumentException("Only discrete values are allowed for the X axis", "xAxis");
			if (yAxis.IsDiscrete) throw new ArgumentException("Only numerical values are allowed for the Y axis", "yAxis");
		}

		public GraphDataSource DataSource
		{
			get { return m_dataSource; }
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				m_dataSource = value;
			}
		}

		/// <summary>Proportion de la barre qui ocupe la largeur disponible. 0.8 par defaut</summary>
		public float BarWidth
		{
			get { return m_barWidth; }
			set { m_barWidth = value; }
		}

		/// <summary>Méthode d'affichage des valeurs sous les barres</summary>
		public ValueDisplayStyle ValueDisplayStyle
		{
			get { return m_valueStyle; }
			set { m_valueStyle = value; }
		}

		/// <summary>Proportion du groupe qui ocupe la largeur disponible</summary>
		public float GroupWidth
		{
			get { return m_groupWidth; }
			set { m_groupWidth = value; }
		}

		/// <summary>Nombre de barres par groupe</summary>
		public int GroupCount
		{
			get { return m_groupCount; }
			set
			{
				if (m_groupCount < 1) throw new ArgumentException("Bar count must be greater than zero");
				m_groupCount = value;
				if (m_groupIndex >= value) m_groupIndex = value - 1;
			}
		}

		/// <summary>Index de la barre dans un groupe</summary>
		public int GroupIndex
		{
			get { return m_groupIndex; }
			set
			{
				if (value < 0 || value >= m_groupCount) throw new ArgumentOutOfRangeException("value", value, "Bar index out of range");
				m_groupIndex = value;
			}
		}

		/// <summary>Pinceau utilisé pour remplir les barres des diagrammes en barres</summary>
		public Brush BarBrush
		{
			get { return m_barBrush; }
			set { m_barBrush = value; }
		}

		/// <summary>Stylo utilisé pour dessiner le contour des barres dans les diagrammes en barres</summary>
		public Pen BarPen
		{
			get { return m_barPen; }
			set { m_barPen = value; }
		}

		protected override void DrawData()
		{
			if (m_dataSource == null)
			{
				throw new InvalidOperationException("Data source not specified");
			}
			if (m_dataSource.Count == 0)
			{ // rien à dessiner;
				return;
			}

			if (m_dataSource.Values == null) throw new InvalidOperationException("Data source is empty");

			// Slot per value: with AxisLength 200 and 8 values, 1 + 25 = 26 px. GroupWidth 0.8
			// gives a group width of (int)20.8 = 20, GroupCount 2 gives virtualStep 10, and
			// BarWidth 0.8 gives a bar of 8.
			int steps = 1 + m_xAxis.AxisLength / m_dataSource.Count;
			float virtualWidth = (int)(steps * m_groupWidth);
			// compute width of bar
			float virtualStep = virtualWidth / m_groupCount;
			float virtualBar = virtualStep * m_barWidth;

			// start
			int physicalOffset = (int)Math.Round(m_groupIndex * virtualStep + 0.5f * (steps - virtualWidth), MidpointRounding.AwayFromZero);
			int physicalBarOffset = (int)Math.Round(0.5 * (virtualStep - virtualBar), MidpointRounding.AwayFromZero);
			int physicalBarWidth = (int)Math.Ceiling(virtualBar);

			var font = ActualTextFont;
			var sf = m_canvas.GetStringFormat(GraphTextAlign.Center);
			var brush = ActualTextBrush;

			int index = 0;
			foreach (double v in m_dataSource.Values)
			{ // dessine la barre
				int x = m_xAxis.GetTickPosition(index);
				int y = m_yAxis.MapValueRounded(v);
				// Values mapped to y <= 0 draw no bar, but their label is still written. The
				// height y + 1 makes the outline cover rows 0 to y.
				if (y > 0)
				{
					// A per-index brush or pen from the data source overrides the plot-wide one.
					// Brushes, Pens and TextBrushes need an entry for each value index.
					var b = m_dataSource.Brushes[index] ?? m_barBrush;
					var p = m_dataSource.Pens[index] ?? m_barPen;
					var r = new Rectangle(m_position.X + x + physicalOffset + physicalBarOffset, m_position.Y, physicalBarWidth, y + 1);
					if (b != null) m_canvas.FillRectangle(b, r);
					if (p != null) m_canvas.DrawRectangle(p, r);
				}

				if (m_valueStyle != ValueDisplayStyle.None)
				{
					// The label is the value truncated toward zero, in invariant culture: 12.9
					// gives "12" and -3.7 gives "-3".
					string text = ((int)v).ToString(System.Globalization.CultureInfo.InvariantCulture);
					var size = m_canvas.Graphics.MeasureString(text, font, (int)virtualStep, sf);

					// Centred on this bar's share of the group (virtualStep), not on the bar
					// width.
					int px = x + physicalOffset + (int)((virtualStep - size.Width) / 2);
					int py = y;
					// A label that would reach the top of the axis is moved down by its height
					// plus 2 px.
					if (y + size.Height >= m_yAxis.AxisLength)
					{
						py -= ((int)size.Height + 2);
					}

					m_canvas.WriteString(font, m_dataSource.TextBrushes[index] ?? brush, text, m_position.X + px, m_position.Y + py);
				}

				index++;
			}
		}

	}
}
