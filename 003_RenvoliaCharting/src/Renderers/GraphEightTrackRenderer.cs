/*
 * Draws one band per graph, all of equal height, each band made of one-pixel vertical lines whose
 * alpha follows the value at that column. The collection overload checks that the graph count
 * equals Tracks, sets CurrentColor for each track and calls the single-graph overload, which reads
 * that color; Surface must exist before drawing.
 */
using System;
using System.Drawing;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Charting.Renderers
{
	/// <summary>Renderer that draws a series of graphs stacked on top of each others, with equal height</summary>
	public sealed class GraphEightTrackRenderer : GraphRenderer
	{
		/// <summary>Number of tracks that will be rendered</summary>
		public int Tracks { get; }

		/// <summary>List of colors used to render each track</summary>
		public Color[] Colors { get; }

		/// <summary>Color used to fill any value that is invalid or missing</summary>
		public Color Unknown { get; }

		/// <summary>
		/// Set per track by the collection overload just before each single-graph call.
		/// </summary>
		private Color CurrentColor { get; set; }

		public GraphEightTrackRenderer(int tracks, Color[] colors, Color unknown)
		{
			this.Tracks = tracks;
			this.Colors = colors;
			this.Unknown = unknown;
		}

		public override System.Drawing.Image Render(GraphCollection graphs, int x, int y, int width, int height, string culture)
		{
			Contract.NotNull(graphs, nameof(graphs));
			if (graphs.Count != this.Tracks) throw new ArgumentException("tracks count does not match!", nameof(graphs));

			// E.g. height 100 with 4 tracks gives 25 per band; the band origin is truncated to
			// int.
			float trackHeight = height / (float)this.Tracks;

			DrawColor = null;
			for (int i = 0; i < this.Tracks; i++)
			{
				CurrentColor = this.Colors[i];
				float ty = y + (i * trackHeight);
				Render(graphs[i], x, (int)ty, width, (int)trackHeight, culture);
			}

			return m_bmp;
		}

		public override System.Drawing.Image Render(GraphData graph, int x, int y, int width, int height, string culture)
		{
			Contract.NotNull(graph, nameof(graph));
			if (this.Surface == null) throw new InvalidOperationException("A valid DC must be created before rendering");

			long px = x;
			// Turns y into a top-down coordinate; the band spans py - ph to py.
			long py = this.Height - y;
			long pw = width;
			long ph = height;

			// Clips drawing to this band so lines cannot spill into neighbours.
			Surface.Clip = new Region(new RectangleF(px, py - ph, pw, ph));

			float max = (float)graph.YMax;
			float min = (float)graph.YMin;
			float d = max - min;
			// A flat graph would divide by zero; with d = 1 every value maps to alpha 0.
			if (d == 0) d = 1;
			// Pixels per data point; e.g. width 101 with 11 points gives s = 10, so column 37
			// reads point 3.
			float s = ((float)pw - 1) / (graph.Count == 1 ? 1 : (graph.Count - 1));

			var c = CurrentColor;
			for (int i = 0; i < width; i++)
			{
				int n = Math.Min((int)Math.Floor(i / s), graph.Count - 1);
				float v = (float)(graph.Values[n].Y - min) / d;
				// Alpha is floor(v*255.9) capped at 255, e.g. v 0.5 gives 127; values below YMin
				// or NaN use Unknown, and each pen is disposed after its line.
				using (var pen = new Pen(v < 0 || float.IsNaN(v) ? this.Unknown : Color.FromArgb((int)Math.Floor(Math.Min(v, 1f) * 255.9), c)))
				{
					Surface.DrawLine(pen, px + i, py - ph, px + i, py);
				}
			}

			return DC;
		}

	}
}
