using System;
using System.Drawing;

using Renvolia.Watchdoc.PDL.HP.PCL5.Render;

namespace Renvolia.Watchdoc.PDL.HP.PCL5.Render
{
	/// <summary>
	/// PCL5 raster graphic
	/// </summary>
	internal sealed class PCL5RasterObject : IDisposable
	{
		/// <summary>
		/// Rows drawn since Start, relative to the state's Y. A width or height of -1 means
		/// unknown.
		/// </summary>
		private int m_y;
		private bool m_transfering;
		private int m_width = -1;
		private int m_height = -1;
		private int m_compression;
		private int m_margin;

		private PCL5GraphicState m_gs;

		/// <summary>
		/// Constructor
		/// </summary>
		public PCL5RasterObject(PCL5GraphicState gs)
		{
			m_gs = gs;
		}

		public int CompressionMode
		{
			get { return m_compression; }
			set { m_compression = value; }
		}

		public int GraphicsMargin
		{
			get { return m_margin; }
			set { m_margin = value; }
		}

		/// <summary>
		/// Size setters are ignored while a transfer is open, so width and height must be set
		/// before Start.
		/// </summary>
		public void Start(int graphicsMargin)
		{
			m_margin = graphicsMargin;

			// always transfer from start
			m_y = 0;

			// modification possible à faire selon généricité du format de données
			m_transfering = true;
		}

		public void AddYOffset(int rows)
		{
			if (!m_transfering)
				return;

			m_y += rows;
		}

		public void AddRaster(int count, byte[] data)
		{
			// Rows beyond a known height are dropped. An unknown height never limits.
			if (m_height != -1 && m_y >= m_height)
			{
				return;
			}

			float y = m_gs.Y + m_y;
			// An unknown width fills to the right edge of the source surface.
			float width = m_width == -1 ? m_gs.SourceWidth - m_gs.X : m_width;

			// Rows are painted as silver placeholders and the data is not decoded. Mode 1009
			// paints the whole height in one call.
			if (m_compression == 1009)
			{
				m_gs.Graphics.FillRectangle(Brushes.Silver, m_gs.X, y, width, m_height);
				m_y += m_height; // le compteur de ligne peut sauter d'un cran ici, mais c'est sans conséquence, il revient à limite supérieure au prochain AddRaster
			}
			else
			{
				m_gs.Graphics.FillRectangle(Brushes.Silver, m_gs.X, y, width, 1);
				m_y++;
			}
		}

		public void EndRaster()
		{
			// With a known height, the row count ends at that height whatever was received.
			if (m_height > 0)
				m_y = m_height; //	forcer la position verticale après le traçage du raster à sa fin didactique

			m_transfering = false;
		}

		public int SrcY
		{
			get { return m_y; }
		}

		public int SrcWidth
		{
			get { return m_width; }
			set { if (!m_transfering) m_width = value; }
		}

		public int SrcHeight
		{
			get { return m_height; }
			set { if (!m_transfering) m_height = value; }
		}

		public bool IsTransfering
		{
			get { return m_transfering; }
		}

		#region IDisposable Members

		public void Dispose()
		{
			// dispose
			Dispose(true);

			// tell the GB it needs to continue finalization work, if any
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only drops the reference to the graphic state, which is not disposed here.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// Get rid of managed resources
			// Get rid of unmanaged resources, if any
			m_gs = null;
		}

		#endregion
	}
}
