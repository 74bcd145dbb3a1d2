/*
 * Unpacks a 32-bit hash into the shape, rotation, inversion and color fields of an identicon. The
 * int overload reinterprets the bits as unsigned and forwards to the uint overload, so equal bit
 * patterns give equal identicons.
 */
namespace Renvolia.Web.Mvc.Html
{
	using System.Drawing;

	/// <summary>Identicon</summary>
	public sealed class Identicon
	{

		public int CenterShape { get; set; }
		public bool CenterInverted { get; set; }

		public int SideShape { get; set; }
		public int SideRotation { get; set; }
		public bool SideInverted { get; set; }

		public int CornerShape { get; set; }
		public int CornerRotation { get; set; }
		public bool CornerInverted { get; set; }

		public int Red { get; set; }
		public int Green { get; set; }
		public int Blue { get; set; }

		public Color BaseColor
		{
			// Each channel lies in 0..217, which Color.FromArgb accepts, and the color is opaque.
			get { return Color.FromArgb(this.Red, this.Green, this.Blue); }
		}

		/// <summary>Create an Identicon for the given Hash code</summary>
		/// <param name="code">Hash to analyze</param>
		public static Identicon FromHash32(int code)
		{
			// Unchecked keeps the bit pattern, so -1 becomes 0xFFFFFFFF.
			return FromHash32(unchecked((uint) code));
		}

		/// <summary>Create an Identicon for the given Hash code</summary>
		/// <param name="code">Hash to analyze</param>
		public static Identicon FromHash32(uint code)
		{
			var identicon = new Identicon();
			// Each channel takes five bits scaled by 7, so all ones gives 31 * 7 = 217.
			identicon.Blue = unchecked((int) (((code >> 16) & 31) * 7));
			identicon.Green = unchecked((int) (((code >> 21) & 31) * 7));
			identicon.Red = unchecked((int) (((code >> 27) & 31) * 7));
			// The low two bits pick one of four center shapes, and bit 2 inverts it.
			identicon.CenterShape = unchecked((int) (code & 3));
			identicon.CenterInverted = (((code >> 2) & 1) == 1);
			// The side takes bits 10-13 for its shape (0..15), bit 14 for inversion and bits 15-16
			// for rotation.
			identicon.SideShape = unchecked((int) ((code >> 10) & 15));
			identicon.SideRotation = unchecked((int) ((code >> 15) & 3));
			identicon.SideInverted = (((code >> 14) & 1) == 1);
			// The corner takes bits 3-6 for its shape, bit 7 for inversion and bits 8-9 for
			// rotation.
			identicon.CornerShape = unchecked((int) ((code >> 3) & 15));
			identicon.CornerRotation = unchecked((int) ((code >> 8) & 3));
			identicon.CornerInverted = (((code >> 7) & 1) == 1);
			return identicon;
		}

}

}
