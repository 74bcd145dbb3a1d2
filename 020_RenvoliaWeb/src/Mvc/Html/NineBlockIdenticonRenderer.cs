namespace Renvolia.Web.Mvc.Html
{
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;

	/// <summary>Draws an <see cref="Identicon"/> on a grid of 3x3 patches: the center, four sides and four corners, each side and corner turned a quarter further than the one before</summary>
	public class NineBlockIdenticonRenderer
	{

		/// <summary>Shapes of the patches, as polygons on a 4x4 grid</summary>
		protected static readonly PointF[][] Patches =
		{
			Shape(0, 0, 4, 0, 4, 4, 0, 4),
			Shape(0, 0, 4, 0, 0, 4),
			Shape(0, 0, 4, 0, 2, 4),
			Shape(0, 0, 2, 0, 2, 2, 0, 2),
			Shape(2, 0, 4, 2, 2, 4, 0, 2),
			Shape(0, 0, 4, 2, 4, 4, 2, 4),
			Shape(2, 0, 4, 4, 0, 4),
			Shape(0, 0, 2, 0, 2, 4, 0, 4),
			Shape(1, 1, 3, 1, 3, 3, 1, 3),
			Shape(0, 0, 4, 0, 4, 2, 2, 2, 2, 4, 0, 4),
			Shape(0, 2, 2, 0, 4, 2),
			Shape(0, 0, 2, 2, 0, 4),
			Shape(0, 0, 2, 2, 4, 0, 4, 4, 0, 4),
			Shape(1, 0, 3, 0, 4, 4, 0, 4),
			Shape(0, 0, 4, 0, 2, 2),
			Shape(1, 0, 3, 0, 3, 1, 4, 1, 4, 3, 3, 3, 3, 4, 1, 4, 1, 3, 0, 3, 0, 1, 1, 1),
		};

		/// <summary>The center takes only the shapes that look the same once turned</summary>
		protected static readonly int[] CenterPatches = { 0, 4, 8, 15 };

		public NineBlockIdenticonRenderer(int patchSize)
		{
			this.PatchSize = patchSize;
		}

		/// <summary>Size in pixels of a patch, when the size of the image is not given</summary>
		public int PatchSize { get; }

		public Color BackgroundColor { get; set; } = Color.White;

		/// <summary>Number of patches on each side of the image</summary>
		protected virtual int Blocks => 3;

		public Bitmap Render(uint code, int size, PixelFormat format)
		{
			return Render(Identicon.FromHash32(code), size, format);
		}

		/// <summary>Render the identicon into a new square bitmap of <paramref name="size"/> pixels (of <see cref="PatchSize"/> pixels a patch if 0), owned by the caller</summary>
		public Bitmap Render(Identicon identicon, int size, PixelFormat format)
		{
			if (size <= 0) size = this.PatchSize * this.Blocks;
			var bmp = format == PixelFormat.Undefined ? new Bitmap(size, size) : new Bitmap(size, size, format);
			using (var g = Graphics.FromImage(bmp))
			{
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.Clear(this.BackgroundColor);
				DrawPatches(g, identicon, (float) size / this.Blocks);
			}
			return bmp;
		}

		protected virtual void DrawPatches(Graphics g, Identicon identicon, float patch)
		{
			DrawPatch(g, 1, 1, patch, CenterPatches[identicon.CenterShape & 3], 0, identicon.CenterInverted, identicon.BaseColor);
			// top, right, bottom and left, each turned a quarter further
			int[] sides = { 1, 0, 2, 1, 1, 2, 0, 1 };
			int[] corners = { 0, 0, 2, 0, 2, 2, 0, 2 };
			for (int i = 0; i < 4; i++)
			{
				DrawPatch(g, sides[2 * i], sides[2 * i + 1], patch, identicon.SideShape, identicon.SideRotation + i, identicon.SideInverted, identicon.BaseColor);
				DrawPatch(g, corners[2 * i], corners[2 * i + 1], patch, identicon.CornerShape, identicon.CornerRotation + i, identicon.CornerInverted, identicon.BaseColor);
			}
		}

		/// <summary>Draw a shape in the patch at column <paramref name="x"/> and row <paramref name="y"/>, turned <paramref name="turns"/> quarters clockwise</summary>
		protected void DrawPatch(Graphics g, int x, int y, float patch, int shape, int turns, bool inverted, Color color)
		{
			var state = g.Save();
			g.TranslateTransform((x + 0.5f) * patch, (y + 0.5f) * patch);
			g.RotateTransform(90 * (turns & 3));
			g.ScaleTransform(patch / 4, patch / 4);
			g.TranslateTransform(-2, -2);
			using (var fore = new SolidBrush(inverted ? this.BackgroundColor : color))
			{
				if (inverted)
				{
					using (var back = new SolidBrush(color)) g.FillRectangle(back, 0, 0, 4, 4);
				}
				g.FillPolygon(fore, Patches[shape & 15]);
			}
			g.Restore(state);
		}

		private static PointF[] Shape(params float[] xy)
		{
			var points = new PointF[xy.Length / 2];
			for (int i = 0; i < points.Length; i++) points[i] = new PointF(xy[2 * i], xy[2 * i + 1]);
			return points;
		}

	}

}
