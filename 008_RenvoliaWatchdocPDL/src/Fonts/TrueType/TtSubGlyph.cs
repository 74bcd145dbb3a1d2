/*
 * Holds one component of a compound glyph: its flags, component glyph index, two arguments and the
 * A to D transform values. Glyph starts as null.
 */
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{

	[DebuggerDisplay("{ToString()}")]
	public struct TtSubGlyph
	{
		public TtCompoundFlags Flags;
		public int Index;
		public short Arg1;
		public short Arg2;
		public short A;
		public short B;
		public short C;
		public short D;
		public TtGlyph Glyph;

		public TtSubGlyph(TtCompoundFlags flags, int index, int arg1, int arg2, int a, int b, int c, int d)
		{
			this.Flags = flags;
			this.Index = index;
			// The int arguments are truncated to 16 bits, e.g. 40000 becomes -25536.
			this.Arg1 = (short)arg1;
			this.Arg2 = (short)arg2;
			this.A = (short)a;
			this.B = (short)b;
			this.C = (short)c;
			this.D = (short)d;
			this.Glyph = null;
		}

		public override string ToString()
		{
			return "(" + Index.ToString() + " -> " + Arg1.ToString() + "; " + Arg2.ToString() + "; " + A.ToString() + "/" + B.ToString() + "/" + C.ToString() + "/" + D.ToString() + " : " + this.Flags.ToString() + ")";
		}
	}
}
