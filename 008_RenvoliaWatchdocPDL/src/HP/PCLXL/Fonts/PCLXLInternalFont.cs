using System;
using System.Drawing;
using Renvolia.Memory;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Render;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Fonts
{
	/// <summary>Font resident in the printer, that no font header downloaded: text is drawn with a system font of the same size</summary>
	internal sealed class PCLXLInternalFont : IPCLXLFont
	{
		private readonly string m_fontName;

		public PCLXLInternalFont(string fontName)
		{
			m_fontName = fontName;
		}

		public string Name { get { return m_fontName; } }

		/// <summary>A resident font takes no downloaded character</summary>
		public bool ReadChar(int code, Slice data, long position)
		{
			return false;
		}

		public void Text(PCLXLGraphicState gs, PCLXLValue text, PCLXLValue xSpacing, PCLXLValue ySpacing, long position)
		{
			float size = Math.Abs(gs.CharSize);
			if (size <= 0 || text == null || text.Count == 0) return;
			bool fixedPitch = m_fontName != null && m_fontName.StartsWith("Courier", StringComparison.OrdinalIgnoreCase);
			using (var font = new Font(fixedPitch ? FontFamily.GenericMonospace : FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
			using (var brush = new SolidBrush(gs.TextColor))
			{
				for (int i = 0; i < text.Count; i++)
				{
					string s = ((char)text[i]).ToString();
					// the cursor is on the base line of the character
					gs.Surface.DrawString(s, font, brush, gs.X, gs.Y - size * 0.8f, StringFormat.GenericTypographic);
					gs.X += xSpacing != null ? xSpacing[i] : size * 0.6f;
					if (ySpacing != null) gs.Y += ySpacing[i];
				}
			}
		}

		public void ClearCache()
		{
		}

		public void Dispose()
		{
		}
	}
}
