using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Charting.Renderers
{
	/// <summary>Graph renderer that shows a stacked area chart</summary>
	public class GraphAreaMapRenderer : GraphRenderer
	{
		private bool m_filled;
		private readonly Color[] m_colors;
		private bool[] m_masks;


		/// <summary>Optional mask that can indicate if a certain portion of the timeline should be rendered differently</summary>
		/// <example>A true mask at index 4 indicates that the portion of the map that ends at index 4 (included) should be rendered differently.</example>
		public bool[] Masks
		{
			get { return m_masks; }
			set { m_masks = value; }
		}

		/// <summary>Create a new renderer that will used the given set of colors</summary>
		/// <param name="colors">List of non-null colors</param>
		/// <param name="filled">Must be true: only filled rendering is supported</param>
		public GraphAreaMapRenderer(Color[] colors, bool filled)
		{
			Contract.NotNull(colors, nameof(colors));

			if (!filled) throw new NotImplementedException("Non-filled GraphAreaMapRenderer NYI!");

			m_colors = colors;
			m_filled = filled;
		}

		/// <summary>
		/// Every graph needs at least graphs[0].Count points, and colors needs one entry per layer.
		/// </summary>
		public override System.Drawing.Image Render(GraphCollection graphs, int x, int y, int width, int height, string culture)
		{
			Contract.NotNull(graphs, nameof(graphs));
			if (graphs.Count == 0) throw new ArgumentException("graphs cannot be empty", nameof(graphs));

			int layers = graphs.Count;
			int cols = graphs[0].Count;
			// - cr[i, n] = stores the stacked sum value (from the graph) for the graph at layer i, at index n, normalized to the destination image height
			// - prv[i, n] = stores the stacked sum value (from the graph) for the graph at layer i-1, at index n, normalized to the destination image height
			float[,] cr = new float[layers, cols];
			float[,] prv = new float[layers, cols];
			var has_value = new bool[cols];
			float xf = x;
			// y counts up from the bottom, and subtracting from Height converts it to the top-down
			// surface.
			float yf = Height - y;
			float fw = width;
			float fh = height;

			// precompute stacked sums at every index for every layer
			for (int n = 0; n < cols; n++)
			{
				float sum = 0;
				bool is_empty_col = false;
				for (int i = 0; i < layers; i++)
				{
					prv[i, n] = sum;
					float v = (float)(graphs[i])[n];
					// Negative values are missing and add nothing. Despite its name, is_empty_col
					// becomes true once any layer has a value.
					if (v >= 0)
					{
						sum += v;
						is_empty_col = true;
					}
					cr[i, n] = sum;
				}

				has_value[n] = is_empty_col;

				// normalize the y values so they fit in [0..height)
				if (sum > 0)
					for (int i = 0; i < layers; i++)
					{
						// Each column is scaled to the full height, so layers show shares. Values
						// 1 and 3 at height 100 give boundaries at 25 and 100.
						prv[i, n] = prv[i, n] * fh / sum;
						cr[i, n] = cr[i, n] * fh / sum;
					}
				else if (!is_empty_col)
				{ // all the values in this column are empty
					for (int i = 0; i < layers; i++)
						cr[i, n] = prv[i, n] = -1;
				}
			}

			float xe = (float)(fw / (cols - 1f));

			// pre-compute horizontal coordinates for each "pixel"
			var xi = new float[cols];
			for (int u = 0; u < cols; u++)
				xi[u] = xf + xe * u;

			var back = new Pen(
				new HatchBrush(
					HatchStyle.BackwardDiagonal,
					Color.FromArgb(255, 128, 128),
					Color.FromArgb(128, 96, 96)
				)
			);

			// normal pen
			var pens = new Pen[layers];
			for (int i = 0; i < layers; i++)
				pens[i] = new Pen(m_colors[i]);

			// no data
			var under = new Pen(
				new HatchBrush(
					HatchStyle.Percent50,
					Color.Gray,
					Color.FromArgb(96, 96, 96)
				)
			);

			var underPens = new Pen[layers];
			for (int i = 0; i < layers; i++)
				underPens[i] = new Pen(Color.FromArgb(224, m_colors[i]));

			for (x = 0; x < fw; x++)
			{
				// Maps a pixel to a data index: 200 pixels over 50 columns gives 4 pixels per
				// index.
				int n = (int)Math.Floor((double)((x * cols) / fw));
				if ((n < 0) || (n >= has_value.Length)) continue; // happens when renderer > interval

				// The mask is read at the pixel's own index, before any neighbour substitution
				// below.
				bool masked = m_masks != null && n < m_masks.Length && m_masks[n];

				// If there us no info for this column, search for a replacement
				if (!has_value[n])
				{
					// A single missing column borrows its left neighbour first, then its right.
					// Wider gaps are hatched.
					if (n > 0 && has_value[n - 1])
					{
						n--;
					}
					else if (n < (cols - 1) && has_value[n + 1])
					{
						n++;
					}
				}

				if (has_value[n])
				{ // some values were actually rendered
					for (int i = 0; i < layers; i++)
					{
						float r = cr[i, n];
						float p = prv[i, n];
						// Layers with zero height at this index draw nothing.
						if (r != p)
						{
							// Masked columns use the layer colors at alpha 224.
							Surface.DrawLine(masked ? underPens[i] : pens[i], xf + x, yf - p, xf + x, yf - r);
						}
					}
				}
				else if (masked)
				{
					// Masked gaps use the gray pattern, and unmasked gaps use the red diagonal
					// hatch.
					Surface.DrawLine(under, xf + x + 0.5f, yf - fh, xf + x + 0.5f, yf);
				}
				else
				{ // dither render empty portion
					Surface.DrawLine(back, xf + x + 0.5f, yf - fh, xf + x + 0.5f, yf);
				}
			}

			// The pens created for this call are disposed here. The bitmap is returned to the
			// caller.
			back.Dispose();
			under.Dispose();
			foreach (var pen in pens) { pen.Dispose(); }
			foreach (var pen in underPens) { pen.Dispose(); }

			return m_bmp;
		}
	}
}
