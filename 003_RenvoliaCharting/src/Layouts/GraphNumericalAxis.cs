using Renvolia.Charting.Renderers;

namespace Renvolia.Charting.Layouts
{
	/// <summary>Axe de valeurs continues (pouvant être positives ou négatives)</summary>
	public class GraphNumericalAxis : GraphAxis
	{
		#region Private Members...

		// le pas entre deux extrémités des axes (!= nombre de ticks, étant donné qu'il manque la dernière)
		private int m_steps;

		// le nombre de sous-pas par pas
		private int m_subTicks = 1; // pas de sous-pas par défaut.

		#endregion

		#region Constructors...

		public GraphNumericalAxis(GraphCanvas canvas, int length, bool isVertical, double valueMin, double valueMax, int steps, int subTicks)
			: base(canvas, length, isVertical)
		{
			// proxis pour axe continu pour le label
			// m_values[n]
			// pos = A*V + B

			m_valueMin = valueMin;
			m_valueMax = valueMax;
			m_valueRange = valueMax - valueMin;
			m_steps = steps;
			m_subTicks = subTicks;
		}

		#endregion

		public override bool IsDiscrete
		{
			get
			{
				return false;
			}
		}

		#region Valeur -> Position sur l'axe...

		public override float MapValue(double value)
		{
			if (m_valueRange == 0d)
			{
				return 0;
			}
			// Linear map onto 0 to length-1. Min 0, max 50 and length 101 send 25 to 50. A zero
			// range sends every value to 0.
			value = (value - m_valueMin) * (m_axisLength - 1) / m_valueRange;
			return (float)(value);
		}

		public override int TicksCount
		{
			get
			{
				return m_steps + 1;
			}
		}

		public override bool IsSubTick(int index)
		{
			// Every subTicks-th tick is full and the rest are sub-ticks. Steps 10 with subTicks 5
			// makes 0, 5 and 10 full; 1 or less makes all full.
			return m_subTicks > 1 && ((index % m_subTicks) > 0);
		}

		public override int GetTickPosition(int index)
		{
			// steps must be non-zero, since integer division throws otherwise. Length 101 with 4
			// steps gives 0, 25, 50, 75, 100.
			return index * (m_axisLength - 1) / m_steps;
		}

		protected override void DrawText()
		{
			bool oppositeText = this.TextPosition == GraphTextPosition.Opposite;
			for (int i = 0; i <= m_steps; i++)
			{
				// The interpolated value is printed unrounded with the current culture, so min 0,
				// max 1 and 3 steps print long thirds.
				string s = (m_valueMin + (m_valueMax - m_valueMin) * i / m_steps).ToString();
				int d = GetTickPosition(i);
				if (IsVertical)
				{
					if (oppositeText)
					{
						// Opposite flips the text side by adding the offset instead of subtracting
						// it.
						m_canvas.WriteString(this.TextFont, this.TextBrush, s, m_position.X + m_textOffset, m_position.Y + d, GraphTextAlign.Middle);
					}
					else
					{
						m_canvas.WriteString(this.TextFont, this.TextBrush, s, m_position.X - m_textOffset, m_position.Y + d, GraphTextAlign.Middle | GraphTextAlign.Right);
					}
				}
				else
				{
					if (oppositeText)
					{
						m_canvas.WriteString(this.TextFont, this.TextBrush, s, m_position.X + d, m_position.Y + m_textOffset, GraphTextAlign.Center);
					}
					else
					{
						m_canvas.WriteString(this.TextFont, this.TextBrush, s, m_position.X + d, m_position.Y - m_textOffset, GraphTextAlign.Top | GraphTextAlign.Center);
					}
				}
			}
		}

		#endregion

	}
}
