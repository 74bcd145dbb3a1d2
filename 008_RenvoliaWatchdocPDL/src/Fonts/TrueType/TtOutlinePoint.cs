/*
 * Small TrueType helpers: a table directory entry, conversions for font date and version fields
 * and for outline cache keys, and a glyph outline point with an on-curve flag.
 */
using System;
using System.Drawing;

using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{

	internal sealed class TtTableHeader
	{
		public string Tag;
		public long Crc;
		public long Offset;
		public long Length;
	}

	internal static class TtTools
	{
		/// <summary>
		/// Counts seconds from DateOrigin; a value above the cap returns DateTime.MaxValue instead
		/// of going through AddSeconds.
		/// </summary>
		internal static DateTime ToLongDateTime(ulong seconds)
		{
			if (seconds > 34359738367ul)
				return DateTime.MaxValue;

			return DateOrigin.AddSeconds(seconds);
		}

		internal static Version ToVersion(int version)
		{
			// The top 16 bits give the major number, the next byte the minor number and the low
			// byte the build; for example, 0x00010203 gives 1.2.3.
			return new Version((version >> 16), (version >> 8) & 0xFF, version & 0xFF);
		}

		/// <summary>
		/// Copies the bit patterns of the two floats into the 8 bytes of one long, sizeX first in
		/// memory, so equal size pairs give equal keys.
		/// </summary>
		internal static unsafe long GetOutlineKey(float sizeX, float sizeY)
		{
			long key = 0;
			float* p = (float*)&key;
			*p++ = sizeX;
			*p = sizeY;
			return key;
		}

		private static readonly DateTime DateOrigin = new DateTime(1904, 1, 1);

	}

	[System.Diagnostics.DebuggerDisplay("X={X}, Y={Y}, OnCurve={OnCurve}")]
	public struct TtPoint
	{
		public short X;
		public short Y;
		public bool OnCurve;

		public TtPoint(short x, short y, bool onCurve)
		{
			X = x;
			Y = y;
			OnCurve = onCurve;
		}

		public System.Drawing.Point Point { get { return new System.Drawing.Point(X, Y); } }

		/// <summary>
		/// The average is computed in int, so adding two shorts cannot overflow. The shift rounds
		/// toward negative infinity; for example, X values -3 and 0 give -2.
		/// </summary>
		public System.Drawing.Point GetMidPoint(TtPoint other)
		{
			return new System.Drawing.Point((X + other.X) >> 1, (Y + other.Y) >> 1);
		}

		public override string ToString()
		{
			return "(" + X.ToString() + "; " + Y.ToString() + "; " + (OnCurve ? "ON)" : "OFF)");
		}
	}

}
