/*
 * Mutable record of one logical page, filled in by the parser that created it: page format,
 * resolution, byte positions in the spool and color detection results. JobDocument reads Format,
 * ColorFound and BlackForced to compute its color and surface totals.
 */
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Diagnostics;
using System;

namespace Renvolia.Watchdoc.PDL
{
	public sealed class JobPage : IDisposable
	{
		public string Parser;
		public PageFormat Format;
		public int NbCopies;
		public int XDPI;
		public int YDPI;
		public long PosStart;
		public long PosEnd;
		public double ImagesSurface;
		public int TextLength;
		public object ParserParams;
		public bool ColorFound;
		public bool BlackForced;
		public string CreateReason;
		public string ColorReason;
		public bool MaybeEmpty;
		public long BeginPageStackStart;
		public long RealStartPosition;
		public long EndPageStackStart;
		public long RealEndPosition;

		public JobPage(string parserClass, PageFormat format, int xdpi, int ydpi)
		{
			this.Parser = parserClass;
			this.Format = format;
			this.XDPI = xdpi;
			this.YDPI = ydpi;
			// -1 marks a start position not yet set; the other positions stay 0 until assigned.
			this.PosStart = -1;
		}

		public void Dispose()
		{
			this.ParserParams = null;
		}
	}
}
