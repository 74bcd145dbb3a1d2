/*
 * Holds the fonts known to one PCL XL job by name and receives downloaded soft fonts. Lookups take
 * the read side of m_lock, and a name that is not found is filled with a PCLXLInternalFont under
 * the write side. Font downloads follow the operator order: BeginFontHeader, then ReadFontHeader
 * calls that buffer bytes, then EndFontHeader, which builds a TrueType or bitmap font. BeginChar,
 * ReadChar calls and EndChar then route glyph data to the font named in BeginChar. After Dispose,
 * m_fonts is null and lookups throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Renvolia.Threading;
using Renvolia.Diagnostics;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Fonts
{
	/// <summary>Représente un processeur de fonts PCLXL</summary>
	internal sealed class PCLXLFontProcessor : IDisposable
	{
		#region Private Constants...

		private static readonly SiouxSink Sioux = new SiouxSink("PCLXL", "PCLXLFontProcessor");

		#endregion

		#region Private Fields...

		private Dictionary<string, IPCLXLFont> m_fonts = new Dictionary<string, IPCLXLFont>(StringComparer.Ordinal);
		private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
		private string m_fontName;
		private IPCLXLFont m_currentFont;
		private MemoryStream m_data;

		#endregion

		#region Constructor...

		/// <summary>Initialise une nouvelle instance</summary>
		public PCLXLFontProcessor()
		{
		}

		~PCLXLFontProcessor()
		{
			Dispose(false);
		}

		#endregion

		#region Methods...

		public IPCLXLFont GetFont(string name)
		{
			IPCLXLFont font;

			using (var scope = ThreadMaster.GetReadLock(m_lock))
			{
				var fonts = m_fonts;
				if (fonts == null) throw new ObjectDisposedException(GetType().Name);
				if (fonts.TryGetValue(name, out font)) return font;
			}

			return GetMissingFont(name);
		}

		private IPCLXLFont GetMissingFont(string name)
		{
			using (var scope = ThreadMaster.GetWriteLock(m_lock))
			{
				var fonts = m_fonts;
				if (fonts == null) throw new ObjectDisposedException(GetType().Name);

				// search again
				IPCLXLFont font;
				// Another thread may have added the name between the release of the read lock and
				// the taking of the write lock, so the lookup is repeated before a font is
				// created.
				if (!fonts.TryGetValue(name, out font))
				{ // create a new internal font
					font = new PCLXLInternalFont(name);
					fonts[name] = font;
				}
				return font;
			}
		}

		public void RemoveFont(string name)
		{
		}

		public void ClearCache()
		{
			using (var scope = ThreadMaster.GetReadLock(m_lock))
			{
				var fonts = m_fonts;
				if (fonts == null || fonts.Count == 0) return;

				foreach (var font in fonts.Values)
				{
					font?.ClearCache();
				}
			}
		}

		#endregion

		#region Font Download...

		public void BeginFontHeader(string name, int format)
		{
			// Here we can recieve some others Font Header which we won't use
			if (m_fontName != null) return;
			// Only format 0 headers are collected. The earlier check also ignores a header that
			// arrives before the current one has ended.
			if (format != 0) return; // internal font
			m_fontName = name;
			m_data = new MemoryStream(8192);
		}


		public void ReadFontHeader(Slice data)
		{
			if (data.Count > 0) m_data.Write(data.Array, data.Offset, data.Count);
		}

		public void EndFontHeader()
		{
			try
			{
				byte[] data = m_data.ToArray();
				byte format = data[0];
				byte colorDepth = data[1];
				// Header layout: byte 0 format, 1 color depth, 2-3 big-endian mapping, 4 font
				// type, 5 style, 6-7 big-endian character count. Bytes 01 2C at 6-7 give 300.
				int mapping = data[2] * 256 + data[3];
				byte fontType = data[4];
				byte styleMSB = data[5];
				int noc = data[6] * 256 + data[7];
				using (ThreadMaster.GetWriteLock(m_lock))
				{
					var fonts = m_fonts;
					// Any other font type is dropped, and a name already registered keeps its
					// first font.
					switch (fontType)
					{
						case 0x01:
							// TrueType soft font
							if (!fonts.ContainsKey(m_fontName)) fonts.Add(m_fontName, new PCLXLTrueTypeSoftFont(m_fontName, mapping, noc, data));
							break;
						case 0xFE:
							// GlyphBitmap soft font
							if (!fonts.ContainsKey(m_fontName)) fonts.Add(m_fontName, new PCLXLBitmapFont(m_fontName, mapping, noc, data));
							break;
					}
				}
			}
			finally
			{
				m_data.Close();
				m_data = null;
				// Reset in finally so that the next BeginFontHeader is accepted even when building
				// the font throws.
				m_fontName = null;
			}
		}

		/// <summary>Begin new Soft Font Charater</summary>
		public void BeginChar(string name)
		{
			m_currentFont = null;
			using (ThreadMaster.GetWriteLock(m_lock))
			{
				IPCLXLFont font;
				// An unknown name leaves m_currentFont null, and ReadChar then ignores that
				// character's data.
				if (m_fonts.TryGetValue(name, out font)) m_currentFont = font;
			}
		}

		/// <summary>Read soft font character data</summary>
		public void ReadChar(int code, Slice data, long position)
		{
			if (m_currentFont == null) return;
			// Non-fatal errors from one glyph, such as a bitmap header that fails its check, are
			// swallowed so the rest of the download continues.
			try
			{
				// Charge le glyph dans la font
				m_currentFont.ReadChar(code, data, position);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
			}
		}

		/// <summary>End PCLXL Font Character</summary>
		public void EndChar()
		{
			m_currentFont = null;
		}

		#endregion

		#region IDisposable...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Fonts are disposed under the write lock before the lock itself is disposed.
				using (ThreadMaster.GetWriteLock(m_lock))
				{
					if (m_fonts?.Count > 0)
					{
						foreach (IPCLXLFont font in m_fonts.Values)
						{
							font?.Dispose();
						}
					}
				}
				m_data?.Dispose();
				m_lock.Dispose();
			}
			m_fonts = null;
			m_fontName = null;
			m_currentFont = null;
			m_data = null;
		}

		#endregion
	}
}
