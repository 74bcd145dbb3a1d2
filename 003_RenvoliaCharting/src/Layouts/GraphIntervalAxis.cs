using System;
using System.Drawing;
using Renvolia.Charting.Renderers;

namespace Renvolia.Charting.Layouts
{

	/// <summary>Axe avec valeurs discrétes (non continues)</summary>
	public class GraphIntervalAxis : GraphAxis
	{
		// utilisé pour un graph axisX de type category, ou bar
		// soit m_textLabels == null : utilisation de values.Length
		// soit m_textLabels != null : utilisation de textLabels.Length

		// proxis pour axe continu
		// m_values[n]
		// pos = A*V + B
		// pdep = 1/2 m_axisLength + m_textOffset
		// pfin = m_axisLength - 1
		// v=0 -> 1/2 m_axisLength + m_textOffset = B  	pos sad
		// v=max v -> pos = pfin = Av + B - pos sad 	
		// pfin = A max + pd
		// A  = (pfin-pd) / max


		#region 

		// label de chaque entrée
		private string[] m_textLabels;

		#endregion

		#region Constructors...

		/// <summary>
		/// Blank labels let positions and ticks work before the texts are set.
		/// </summary>
		public GraphIntervalAxis(GraphCanvas canvas, int length, bool isVertical, int numItems)
			: this(canvas, length, isVertical, new string[numItems])
		{
			// <--  axis -->
			// x title
			//
			// ^
			// y
			// title
			//
			// <-- x -->
			// |
			// title
		}

		public GraphIntervalAxis(GraphCanvas canvas, int length, bool isVertical, string[] values)
			: base(canvas, length, isVertical)
		{
			m_textLabels = values;
			m_textAlign = isVertical ? GraphTextAlign.Left | GraphTextAlign.VCenter : GraphTextAlign.Left | GraphTextAlign.Top;
			this.TextOffset = 2;
			this.ValueMin = 0;
			// Null values throw NullReferenceException here, since Length is read directly.
			this.ValueMax = values.Length - 1;
		}

		#endregion

		public override bool IsDiscrete
		{
			get
			{
				return true;
			}
		}

		public void SetRange(double min, double max)
		{
			this.ValueMin = min;
			this.ValueMax = max;
		}

		#region Valeur -> Position sur l'axe...

		public override float MapValue(double value)
		{
			// Values round to an index and land at the middle of its slot. Length 101 with 4
			// labels puts index 1 at 1.5 × 100 / 4 = 37.5.
			value = (Math.Round(value) + 0.5) * (m_axisLength - 1) / m_textLabels.Length;
			return (float)(value);
		}

		#endregion

		public string[] TextLabels
		{
			get
			{
				return m_textLabels;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException(nameof(value));
				}
				if (value.Length == 0)
				{
					throw new ArgumentException("There must be at least one value", nameof(value));
				}
				m_textLabels = value;
				ValueMax = value.Length - 1;
			}
		}

		public override int TicksCount
		{
			get
			{
				// One tick per slot boundary, so both ends included.
				return m_textLabels.Length + 1;
			}
		}

		public override bool IsSubTick(int index)
		{
			// Every tick whose index is not a multiple of 3 is drawn as a sub-tick.
			return ((index % 3) > 0);
		}

		public override int GetTickPosition(int index)
		{
			int count = m_textLabels.Length;
			if (index < 0 || index > count)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "Tick index should be between 0 and " + count);
			}
			// Integer division: length 101 with 3 labels gives ticks at 0, 33, 66, 100.
			return index * (m_axisLength - 1) / count;
		}

		protected override void DrawText()
		{
			int span = AxisLength / m_textLabels.Length; // taille d'une portion de graph
			for (int i = 0; i < m_textLabels.Length; i++)
			{
				int p = GetTickPosition(i);
				string text = m_textLabels[i];
				if (IsVertical)
				{
					// Vertical texts are rotated -90° and sit offset plus text height left of the
					// axis.
					Rectangle rect = new Rectangle(m_position.X - m_textOffset - m_textHeight, m_position.Y + p, span, m_textHeight);
					m_canvas.WriteString(m_textFont, m_textBrush, text, rect, m_textAlign, -90.0f);
				}
				else
				{
					Rectangle rect = new Rectangle(m_position.X + p, m_position.Y - m_textOffset, span, m_textHeight);
					m_canvas.WriteString(m_textFont, m_textBrush, text, rect, m_textAlign, 0.0f);
				}
			}
		}

	}
}
