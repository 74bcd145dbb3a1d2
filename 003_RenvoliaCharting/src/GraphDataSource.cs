/*
 * Holds a fixed-length array of values with parallel per-point arrays for indexes, labels, fill
 * brushes, pens and text brushes. Both constructors set the length and then call Init. Values,
 * Brushes, Pens and TextBrushes hand out the live arrays, so callers fill them in place, while
 * Labels and Indexes can be replaced by arrays whose length Count does not follow.
 */
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Charting
{
	using System.Drawing;

	public class GraphDataSource
	{
		private readonly int m_length;
		private readonly double[] m_values;

		private double[] m_indexes;
		private string[] m_labels;

		private Brush[] m_brushes;
		private Pen[] m_pens;
		private Brush[] m_textBrushes;

		public GraphDataSource(int length)
		{
			m_length = length;
			m_values = new double[length];
			Init();
		}

		/// <summary>
		/// The caller's array is stored as is, so writes through the indexer change it.
		/// </summary>
		public GraphDataSource(double[] values)
		{
			Contract.NotNull(values, nameof(values));

			m_values = values;
			m_length = values.Length;
			Init();
		}

		/// <summary>
		/// Allocates only the arrays still null, each sized to m_length.
		/// </summary>
		private void Init()
		{
			if (m_indexes == null) m_indexes = new double[m_length];
			if (m_labels == null) m_labels = new string[m_length];
			if (m_brushes == null) m_brushes = new Brush[m_length];
			if (m_textBrushes == null) m_textBrushes = new Brush[m_length];
			if (m_pens == null) m_pens = new Pen[m_length];
		}

		public int Count
		{
			get { return m_length; }
		}

		public double this[int index]
		{
			get { return m_values[index]; }
			set { m_values[index] = value; }
		}

		public double[] Values
		{
			get { return m_values; }
		}

		public string[] Labels
		{
			get { return m_labels; }
			set { m_labels = value; }
		}

		public double[] Indexes
		{
			get { return m_indexes; }
			set { m_indexes = value; }
		}

		public Brush[] Brushes
		{
			get { return m_brushes; }
		}

		public Pen[] Pens
		{
			get { return m_pens; }
		}

		public Brush[] TextBrushes
		{
			get { return m_textBrushes; }
		}

	}

}
