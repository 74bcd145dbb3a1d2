/*
 * Abstract base for one chart axis, horizontal or vertical, drawn onto a GraphCanvas that all axes
 * share. It holds the axis start point, its length in pixels, the value range and the drawing
 * settings for the line, ticks, text and label. Subclasses supply the value-to-pixel mapping, the
 * tick count and positions, which ticks are sub-ticks, and the text. Paint draws the line, then
 * the ticks unless hidden, then the text, then the label if one is set. Tick lengths on each side
 * of the line come from TicksPosition and the tick sizes.
 */
using System;
using System.Drawing;
using Renvolia.Charting.Renderers;

namespace Renvolia.Charting.Layouts
{

	/// <summary>Axe horizontal ou verticale</summary>
	public abstract class GraphAxis : IGraphComponent
	{
		// le canvas est stocké ici pour des raisons de facilité, le canvas étant partagé par tous les axes (horizontaux et verticaux).
		// les coordonnées des points dans le canvas n'ont pas de rapport avec la position de l'axe dans le graphe !
		// à la limite, on pourrait utiliser cette instance de canvaz pour rendre juste un axe, mais il faudrait réafecter le canvas
		// si on veut rendre juste l'axe horizontal et pas le vertical.

		#region Private Members...

		// | graph
		// - axis 
		// x title
		//
		// ^
		// y
		// title
		//
		// <-- x -->
		// |
		// title

		protected GraphCanvas m_canvas;

		// Position du début de l'axe
		protected Point m_position;
		// Longueur de l'axe (pas le nombre de ticks)
		protected int m_axisLength;

		// Valeur min et max à représenter sur l'axe
		protected double m_valueMin;
		/// <summary>
		/// Together with m_valueMin, this sets the span that MapValue maps onto the axis length.
		/// </summary>
		protected double m_valueMax;
		/// <summary>
		/// Cached as max minus min. The ValueMin and ValueMax setters keep it in step, but a
		/// subclass that writes the protected fields directly must also set it.
		/// </summary>
		protected double m_valueRange;

		// Axe
		private bool m_isVertical;     // true si l'axe est vertical, false si horizontal
		private bool m_axisHidden;

		// Axe : paramètres de dessins
		private Pen m_axisPen = Pens.Black;
		private Brush m_backgroundBrush;
		private int m_axisOffset;

		// Label
		private string m_label = null;
		private Font m_labelFont = null;
		private Brush m_labelBrush = Brushes.Black;
		private int m_labelOffset = 20;
		private int m_labelHeight = 10;

		// Ticks
		private bool m_ticksHidden;
		private GraphTicksPosition m_ticksPosition;
		private int m_subTicksSize = 3;
		private int m_ticksSize = 5;

		// Textes
		private GraphTextPosition m_textPosition;
		protected Font m_textFont;
		protected Brush m_textBrush = Brushes.Black;
		protected GraphTextAlign m_textAlign = GraphTextAlign.DeadCenter;
		protected int m_textOffset = 6;
		protected int m_textHeight = 10;

		#endregion

		#region Constructors...

		/// <summary>
		/// The canvas is required and throws ArgumentNullException when null. Position starts at
		/// (0,0) and the value range at zero until it is set.
		/// </summary>
		protected GraphAxis(GraphCanvas canvas, int axisLength, bool isVertical)
		{
			if (canvas == null)
			{
				throw new ArgumentNullException(nameof(canvas));
			}
			m_canvas = canvas;
			m_axisLength = axisLength;
			m_isVertical = isVertical;

		}

		#endregion

		public abstract bool IsDiscrete { get; }

		public GraphCanvas Canvas
		{
			get
			{
				return m_canvas;
			}
		}

		/// <summary>
		/// Returns the pixel offset of a value from Position along the axis, as a float.
		/// MapValueRounded and the subclasses' drawing code build on it.
		/// </summary>
		public abstract float MapValue(double value);

		#region Position...

		/// <summary>Coordonnées du début de l'axe horizontal (gauche) ou vertical (bas)</summary>
		public Point Position
		{
			get
			{
				return m_position;
			}
			set
			{
				m_position = value;
			}
		}

		/// <summary>Coordonnées de la fin de l'axe (droite pour horizontal, haut pour vertical)</summary>
		/// <remarks>Cette coordonnée est inclusive dans l'axe !</remarks>
		public Point EndPoint
		{
			get
			{
				if (!m_isVertical)
				{
					// The end point is inclusive, so it lies length minus one pixels from the
					// start. For example, a horizontal axis of length 100 at (10,20) ends at
					// (109,20).
					return new Point(m_position.X + m_axisLength - 1, m_position.Y);
				}
				else
				{
					return new Point(m_position.X, m_position.Y + m_axisLength - 1);
				}
			}
		}

		#endregion

		#region Valeurs...

		public double ValueMin
		{
			get
			{
				return m_valueMin;
			}
			set
			{
				m_valueMin = value;
				// Each bound setter recomputes the range against the other bound, so setting min
				// and max in either order leaves the correct range once both are set.
				m_valueRange = m_valueMax - value;
			}
		}

		public double ValueMax
		{
			get
			{
				return m_valueMax;
			}
			set
			{
				m_valueMax = value;
				m_valueRange = value - m_valueMin;
			}
		}

		public double ValueRange
		{
			get
			{
				return m_valueRange;
			}
		}

		public int MapValueRounded(double value)
		{
			// AwayFromZero sends 2.5 to 3 and -2.5 to -3, instead of the banker's rounding that
			// would give 2 and -2.
			return (int)Math.Round(MapValue(value), MidpointRounding.AwayFromZero);
		}

		public bool IsOutOfRange(double value)
		{
			// Both bounds are inclusive. If min is greater than max, every value counts as out of
			// range.
			return value < m_valueMin || value > m_valueMax;
		}
		#endregion

		#region Display parameters

		/// <summary>Direction de l'axe</summary>
		/// <remarks>FALSE si horizontal, TRUE si vertical</remarks>
		public bool IsVertical
		{
			get
			{
				return m_isVertical;
			}
			// Changing the direction after construction changes EndPoint, the tick layout and the
			// label layout on the next Paint.
			set
			{
				m_isVertical = value;
			}
		}

		public int AxisLength
		{
			get
			{
				return m_axisLength;
			}
			set
			{
				m_axisLength = value;
			}
		}

		public bool AxisHidden
		{
			get
			{
				return m_axisHidden;
			}
			set
			{
				m_axisHidden = value;
			}
		}

		public int AxisOffset
		{
			get
			{
				return m_axisOffset;
			}
			set
			{
				m_axisOffset = value;
			}
		}

		public Pen AxisPen
		{
			get
			{
				return m_axisPen;
			}
			set
			{
				m_axisPen = value;
			}
		}

		#endregion

		#region Ticks Attributes...

		/// <summary>
		/// With the default of zero, DrawTicks draws nothing unless a subclass overrides this.
		/// </summary>
		public virtual int TicksCount
		{
			get
			{
				return 0;
			}
		}

		public virtual bool IsSubTick(int index)
		{
			return false;
		}

		/// <summary>
		/// Must return the pixel offset from Position for each index from 0 to TicksCount - 1,
		/// because DrawTicks calls it for each of them.
		/// </summary>
		public abstract int GetTickPosition(int index);

		public bool TicksHidden
		{
			get
			{
				return m_ticksHidden;
			}
			set
			{
				m_ticksHidden = value;
			}
		}

		/// <summary>Position des ticks sur l'axe</summary>
		public GraphTicksPosition TicksPosition
		{
			get
			{
				return m_ticksPosition;
			}
			set
			{
				m_ticksPosition = value;
			}
		}

		public GraphTextPosition TextPosition
		{
			get
			{
				return m_textPosition;
			}
			set
			{
				m_textPosition = value;
			}
		}

		public int TicksSize
		{
			get
			{
				return m_ticksSize;
			}
			set
			{
				m_ticksSize = value;
			}
		}

		protected int OffsetTicksUp
		{
			get
			{
				// Offsets across the axis line: Centered spans -size to +size, Inside spans -size
				// to 0, and any other position spans 0 to +size. With the default size of 5, a
				// centered tick is a 10 pixel line from -5 to +5.
				if (m_ticksPosition == GraphTicksPosition.Centered) return -m_ticksSize;
				if (m_ticksPosition == GraphTicksPosition.Inside) return -m_ticksSize;
				return 0;
			}
		}

		protected int OffsetTicksDown
		{
			get
			{
				if (m_ticksPosition == GraphTicksPosition.Centered) return m_ticksSize;
				if (m_ticksPosition == GraphTicksPosition.Inside) return 0;
				return m_ticksSize;
			}
		}

		public int SubTicksSize
		{
			get
			{
				return m_subTicksSize;
			}
			set
			{
				m_subTicksSize = value;
			}
		}

		/// <summary>
		/// Uses the same rule as the tick offsets but with SubTicksSize, so with the default of 3 a
		/// centered sub-tick runs from -3 to +3.
		/// </summary>
		protected int OffsetSubTicksUp
		{
			get
			{
				if (m_ticksPosition == GraphTicksPosition.Centered) return -m_subTicksSize;
				if (m_ticksPosition == GraphTicksPosition.Inside) return -m_subTicksSize;
				return 0;
			}
		}

		protected int OffsetSubTicksDown
		{
			get
			{
				if (m_ticksPosition == GraphTicksPosition.Centered) return m_subTicksSize;
				if (m_ticksPosition == GraphTicksPosition.Inside) return 0;
				return m_subTicksSize;
			}
		}

		#endregion

		#region Label Attributes...

		public string Label
		{
			get
			{
				return m_label;
			}
			set
			{
				m_label = value;
			}
		}

		public Font LabelFont
		{
			get
			{
				return m_labelFont;
			}
			set
			{
				m_labelFont = value;
			}
		}

		public Brush LabelBrush
		{
			get
			{
				return m_labelBrush;
			}
			set
			{
				m_labelBrush = value;
			}
		}

		public int LabelOffset
		{
			get
			{
				return m_labelOffset;
			}
			set
			{
				m_labelOffset = value;
			}
		}

		public int LabelHeight
		{
			get
			{
				return m_labelHeight;
			}
			set
			{
				m_labelHeight = value;
			}
		}

		#endregion

		#region Text Attributes...

		public GraphTextAlign TextAlign
		{
			get
			{
				return m_textAlign;
			}
			set
			{
				m_textAlign = value;
			}
		}

		public Font TextFont
		{
			get
			{
				return m_textFont;
			}
			set
			{
				m_textFont = value;
			}
		}

		public Brush TextBrush
		{
			get
			{
				return m_textBrush;
			}
			set
			{
				m_textBrush = value;
			}
		}

		public int TextOffset
		{
			get
			{
				return m_textOffset;
			}
			set
			{
				m_textOffset = value;
			}
		}

		public int TextHeight
		{
			get
			{
				return m_textHeight;
			}
			set
			{
				m_textHeight = value;
			}
		}

		public Brush BackgroundBrush
		{
			get
			{
				return m_backgroundBrush;
			}
			set
			{
				m_backgroundBrush = value;
			}
		}

		#endregion

		#region Paint...

		public virtual void Paint()
		{
			// The order sets what overlaps: the line first, the ticks over it, then the text and
			// the label on top.
			DrawAxis();
			if (!m_ticksHidden) DrawTicks();
			DrawText();
			// The label is only drawn when it is non-null and non-empty. DrawLabel checks this
			// again because overrides may call it directly.
			if (m_label != null && m_label.Length > 0) DrawLabel();
		}

		protected virtual void DrawAxis()
		{
			m_canvas.DrawLine(m_axisPen, Position, EndPoint);
		}

		protected virtual void DrawTicks()
		{
			int count = this.TicksCount;
			for (int i = 0; i < count; i++)
			{
				// The offset p moves along the axis: it is added to Y for a vertical axis and to X
				// for a horizontal one. The up and down offsets are added to the other coordinate.
				int p = GetTickPosition(i);
				if (IsVertical)
				{
					if (IsSubTick(i)) //subticks
					{
						// On a vertical axis each tick is a horizontal line at Y + p, running from
						// X plus the down offset to X plus the up offset.
						m_canvas.DrawLine(this.AxisPen, m_position.X + OffsetSubTicksDown, m_position.Y + p, m_position.X + OffsetSubTicksUp, m_position.Y + p);
					}
					else //ticks
					{
						m_canvas.DrawLine(this.AxisPen, m_position.X + OffsetTicksDown, m_position.Y + p, m_position.X + OffsetTicksUp, m_position.Y + p);
					}
				}
				else
				{
					if (IsSubTick(i)) //subticks
					{
						// On a horizontal axis each tick is a vertical line at X + p, running from
						// Y plus the up offset to Y plus the down offset.
						m_canvas.DrawLine(this.AxisPen, m_position.X + p, m_position.Y + OffsetSubTicksUp, m_position.X + p, m_position.Y + OffsetSubTicksDown);
					}
					else //ticks
					{
						m_canvas.DrawLine(this.AxisPen, m_position.X + p, m_position.Y + OffsetTicksUp, m_position.X + p, m_position.Y + OffsetTicksDown);
					}
				}
			}
		}

		/// <summary>
		/// Draws nothing by default, and subclasses override it to write the tick values.
		/// </summary>
		protected virtual void DrawText()
		{
		}

		protected virtual void DrawLabel()
		{
			if (m_label == null || m_label.Length == 0) return;
			if (IsVertical)
			{
				// The vertical label is rotated -90 degrees inside a box that starts LabelOffset
				// to the left of the axis, is as long as the axis and LabelHeight thick.
				m_canvas.WriteString(m_labelFont, m_labelBrush, m_label, new Rectangle(m_position.X - m_labelOffset, m_position.Y, m_axisLength, m_labelHeight), GraphTextAlign.DeadCenter, -90.0f);
			}
			else
			{
				// The horizontal label box's top lies at Y - LabelOffset + LabelHeight; with the
				// defaults of 20 and 10 that is Y - 10.
				m_canvas.WriteString(m_labelFont, m_labelBrush, m_label, new Rectangle(m_position.X, m_position.Y - m_labelOffset + m_labelHeight, m_axisLength, m_labelHeight), GraphTextAlign.DeadCenter, 0.0f);
			}
		}

		#endregion

	}
}
