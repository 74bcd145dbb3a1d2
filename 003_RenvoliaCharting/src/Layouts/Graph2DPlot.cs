/*
 * Abstract base for chart layers drawn over a shared GraphCanvas. It holds the canvas, the two
 * axes, a position and text styling. Its Paint only delegates to DrawData, which does nothing
 * unless a subclass overrides it. Text font and brush fall back to the canvas defaults when left
 * null.
 */
using System;
using System.Drawing;
using Renvolia.Charting.Renderers;

// ReSharper disable once CheckNamespace
namespace Renvolia.Charting.Layouts
{
	/// <summary>Zone de graphe contenant des donnés superposées. C'est un composant abstrait, qui doit être implémenté par les plots concrets</summary>
	public abstract class Graph2DPlot : IGraphComponent
	{
		protected GraphCanvas m_canvas;

		protected GraphTextAlign m_textAlign = GraphTextAlign.DeadCenter;
		protected Point m_position;
		protected Font m_textFont;
		protected Brush m_textBrush;

		protected GraphAxis m_xAxis;
		protected GraphAxis m_yAxis;

		/// <summary>
		/// Only the canvas is checked; the axes are stored as given.
		/// </summary>
		protected Graph2DPlot(GraphCanvas canvas, GraphAxis xAxis, GraphAxis yAxis)
		{
			if (canvas == null) throw new ArgumentNullException("surface");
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

		#region IGraphComponent Members ...

		public virtual void Paint()
		{
			DrawData();
		}

		protected virtual void DrawData()
		{ }
		#endregion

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

		/// <summary>
		/// Resolved on every read, so it picks up a canvas default set later, such as the font the
		/// canvas assigns on its first Paint when none was set.
		/// </summary>
		protected Font ActualTextFont
		{
			get { return m_textFont ?? m_canvas.DefaultTextFont; }
		}

		public Brush TextBrush
		{
			get { return m_textBrush; }
			set { m_textBrush = value; }
		}

		protected Brush ActualTextBrush
		{
			get { return m_textBrush ?? this.Canvas.DefaultTextBrush; }
		}

		#endregion
	}
}
