#pragma warning disable 0618

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Math = System.Math;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{

	/// <summary>
	/// Renders a glyph into a bitmap, rebuilt lazily on the next Raster access after any setting
	/// changes.
	/// </summary>
	[DebuggerDisplay("Glyph={m_glyph.Code}@{m_glyph.Position}, EmSize={m_size} pt, DPI={m_dpiX} x {m_dpiY}")]
	[Obsolete("Experimental - Do Not Use")]
	public sealed class TtGlyphRaster : IDisposable
	{
		#region Private Members...

		private TtGlyph m_glyph;
		/// <summary>Taille en <text>em</text></summary>
		private float m_size;
		/// <summary>Résolution horizontale en dpi</summary>
		private float m_dpiX;
		/// <summary>Résolution verticale en dpi</summary>
		private float m_dpiY;
		/// <summary>Couleur de remplissage des polygones de la fonte</summary>
		private Color m_color;
		/// <summary>Le rendu doit être regénéré</summary>
		private bool m_dirty;
		/// <summary>
		/// Type de lissage vectoriel appliqué pour le rendu.
		/// <para>
		/// La qualité est un ensemble de réglage de paramètres graphiques (SmoothingMode, PixelOffsetMode, etc...)
		/// associé à une certaine taille / résolution de la bitmap intermédiaire.
		/// </para>
		/// </summary>
		private TtRasterQuality m_quality;
		private TtRasterFlags m_flags;
		private Bitmap m_raster;
		/// <summary>Position de l'origine dans la bitmap (offset en pixels)</summary>
		private float m_offX;
		/// <summary>Position de l'origine dans la bitmap (offset en pixels)</summary>
		private float m_offY;

		#endregion

		#region Public Constructors...

		/// <summary>
		/// Permet d'instancier un TtGlyphRaster générique sans l'initialiser.
		/// </summary>
		/// <remarks>
		/// Le glyphe doit être défini avant toute utilisation via la propriété <see cref="Glyph"/>.
		/// Toutes les informations relatives au raster (<see cref="FontSize"/>, <see cref="Quality"/>,
		/// <see cref="DpiX"/> ou <see cref="DpiY"/>) doivent être modifiées avant l'accès à <see cref="Raster"/> !
		/// </remarks>
		public TtGlyphRaster()
		{
			// Utilise toutes les valeurs par défaut et dirty = true :
			m_dirty = true;
			m_color = Color.Black;
		}

		/// <summary>
		/// Leaves m_dirty false, but m_raster starts null so the first Raster access still renders.
		/// </summary>
		internal TtGlyphRaster(TtGlyph glyph, float size, float dpiX, float dpiY, Color color, TtRasterFlags flags)
		{
			if (glyph == null) throw new ArgumentNullException("glyph");
			if (!glyph.IsValid) throw new ArgumentException("Specified glyph is invalid", "glyph");

			m_glyph = glyph;
			m_size = size;
			m_dpiX = dpiX;
			m_dpiY = dpiY;
			m_color = color;
			m_flags = flags;
		}


		#endregion
		#region Public Members...

		internal void Render()
		{
			if (m_glyph == null) throw new InvalidOperationException("Must specify a Glyph before calling Prepare");
			// A zero dpi or size would give a zero-pixel bitmap, which the Bitmap constructor
			// rejects.
			if (m_dpiX == 0) throw new InvalidOperationException("X dpi not set");
			if (m_dpiY == 0) throw new InvalidOperationException("Y dpi not set");
			if (m_size == 0) throw new InvalidOperationException("Font size not set");

			// Bounds are inclusive, so a glyph with XMin equal to XMax is still one unit wide.
			float gw = m_glyph.XMax - m_glyph.XMin + 1;
			float gh = m_glyph.YMax - m_glyph.YMin + 1;

			// taille du glyph 'design units' => pixels
			float fw = (float)Math.Ceiling(gw * m_dpiX * m_size / (72.0f * m_glyph.Font.UnitsPerEm));
			float fh = (float)Math.Ceiling(gh * m_dpiY * m_size / (72.0f * m_glyph.Font.UnitsPerEm));
			// taille en pixels
			int width = (int)fw;
			int height = (int)fh;

			// le rendu en qualité maximum sera combiné à partir d'une bitmap 4 fois plus grand
			if (m_quality == TtRasterQuality.HighQuality)
			{
				// High quality draws at four times the size, then is reduced to fw x fh after
				// drawing.
				width *= 4;
				height *= 4;
			}

			m_raster = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			using (Graphics gfx = Graphics.FromImage(m_raster))
			{
				switch (m_quality)
				{
					case TtRasterQuality.LowQuality:
						gfx.SmoothingMode = SmoothingMode.HighSpeed;
						gfx.CompositingQuality = CompositingQuality.HighSpeed;
						gfx.PixelOffsetMode = PixelOffsetMode.HighSpeed;
						break;

					case TtRasterQuality.MidQuality:
					case TtRasterQuality.HighQuality:
						gfx.SmoothingMode = SmoothingMode.HighQuality;
						gfx.CompositingQuality = CompositingQuality.HighQuality;
						gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
						break;
				}

				// calcul du ratio conversion
				float scaleX = width / gw;
				float scaleY = height / gh;

				// on recalcule la nouvelle position de l'origine dans la bitmap !
				m_offX = scaleX * m_glyph.XMin;
				m_offY = scaleY * m_glyph.YMin;

				// on dessine le cadre
				if ((m_flags & TtRasterFlags.Border) > 0)
				{
					gfx.DrawRectangle(Pens.Gray, 0, 0, scaleX * (m_glyph.XMax - m_glyph.XMin + 1), scaleY * (m_glyph.YMax - m_glyph.YMin + 1));
				}

				using (GraphicsPath p = m_glyph.GetPath(-m_offX, height - m_offY, scaleX, scaleY))
				{
					// on dessine la forme
					if (p != null)
					{
						if ((m_flags & TtRasterFlags.Outline) > 0)
						{
							gfx.DrawPath(Pens.Black, p);
						}
						else
						{
							using (SolidBrush brush = new SolidBrush(m_color))
							{
								gfx.FillPath(brush, p);
							}
						}

						// on dessine les points du contour
						if ((m_flags & TtRasterFlags.DrawPoints) > 0)
						{
							float sx = 1.0f / (float)scaleX;
							float sy = 1.0f / (float)scaleY;
							foreach (TtPoint pnt in m_glyph.Points)
							{
								gfx.DrawRectangle(pnt.OnCurve ? Pens.Red : Pens.Blue, pnt.X - sx, pnt.Y - sy, 3 * sx, 3 * sy);
							}
						}
					}
				}
			}

			// en qualité maximum, on réduit la bitmap intermédiaire à la taille finale en la lissant
			if (m_quality == TtRasterQuality.HighQuality)
			{
				// Reduced with bicubic interpolation to the unscaled rounded-up size, in a
				// pre-multiplied format unlike the intermediate bitmap.
				Bitmap filtered = new Bitmap((int)fw, (int)fh, PixelFormat.Format32bppPArgb);
				using (Graphics gfx = Graphics.FromImage(filtered))
				{
					gfx.CompositingQuality = CompositingQuality.HighSpeed;
					gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
					gfx.DrawImage(m_raster, 0, 0, filtered.Width, filtered.Height);
				}
				// on remplace le raster
				m_raster.Dispose();
				m_raster = filtered;
				m_offX /= 4;
				m_offY /= 4;
			}
			// Cleared only once the final bitmap is in place.
			m_dirty = false;
		}

		public void Draw(Graphics gfx, float x, float y)
		{
			if (gfx == null) throw new NullReferenceException("gfx");

			Bitmap bmp = this.Raster;
			// Subtracting the bitmap height puts its bottom edge at y + OffsetY.
			gfx.DrawImage(bmp, x + m_offX, y + m_offY - bmp.Height);
		}

		#region Properties...
		public Bitmap Raster
		{
			get
			{
				// A stale bitmap is disposed here, so a reference obtained earlier becomes
				// unusable once a setting changes and Raster is read again.
				if (m_dirty && m_raster != null) { m_raster.Dispose(); m_raster = null; }
				if (m_raster == null) Render();
				return m_raster;
			}
		}

		public float OffsetX
		{
			get { return m_offX; }
		}

		public float OffsetY
		{
			get { return m_offY; }
		}

		public TtGlyph Glyph
		{
			get { return m_glyph; }
			// Setters only mark the raster stale; nothing is redrawn until Raster is read.
			set { m_glyph = value; m_dirty = true; }
		}

		public float FontSize
		{
			get { return m_size; }
			set { m_size = value; m_dirty = true; }
		}

		public float DpiX
		{
			get { return m_dpiX; }
			set { m_dpiX = value; m_dirty = true; }
		}

		public float DpiY
		{
			get { return m_dpiY; }
			set { m_dpiY = value; m_dirty = true; }
		}

		public Color Color
		{
			get { return m_color; }
			set { m_color = value; m_dirty = true; }
		}

		public TtRasterFlags Flags
		{
			get { return m_flags; }
			set { m_flags = value; m_dirty = true; }
		}

		public TtRasterQuality Quality
		{
			get { return m_quality; }
			set { m_quality = value; m_dirty = true; }
		}

		#endregion
		#endregion
		#region Destructeur IDisposable...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Clearing the glyph makes any later render throw InvalidOperationException.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing && m_raster != null) m_raster.Dispose();
			m_raster = null;
			m_glyph = null;
		}

		#endregion
	}
}
