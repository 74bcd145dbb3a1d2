namespace Renvolia.Web.Mvc.Html
{
	using System.Drawing;

	/// <summary>Draws an <see cref="Identicon"/> on a grid of 4x4 patches: four corners, two sides on each edge and a center of four patches</summary>
	public class SixteenBlockIdenticonRenderer : NineBlockIdenticonRenderer
	{

		public SixteenBlockIdenticonRenderer(int patchSize)
			: base(patchSize)
		{ }

		protected override int Blocks => 4;

		protected override void DrawPatches(Graphics g, Identicon identicon, float patch)
		{
			// corners, then the sides of each edge and the center, going round clockwise from the top left
			int[] corners = { 0, 0, 3, 0, 3, 3, 0, 3 };
			int[] sides = { 1, 0, 2, 0, 3, 1, 3, 2, 2, 3, 1, 3, 0, 2, 0, 1 };
			int[] centers = { 1, 1, 2, 1, 2, 2, 1, 2 };
			for (int i = 0; i < 4; i++)
			{
				DrawPatch(g, corners[2 * i], corners[2 * i + 1], patch, identicon.CornerShape, identicon.CornerRotation + i, identicon.CornerInverted, identicon.BaseColor);
				DrawPatch(g, sides[4 * i], sides[4 * i + 1], patch, identicon.SideShape, identicon.SideRotation + i, identicon.SideInverted, identicon.BaseColor);
				DrawPatch(g, sides[4 * i + 2], sides[4 * i + 3], patch, identicon.SideShape, identicon.SideRotation + i, identicon.SideInverted, identicon.BaseColor);
				DrawPatch(g, centers[2 * i], centers[2 * i + 1], patch, CenterPatches[identicon.CenterShape & 3], i, identicon.CenterInverted, identicon.BaseColor);
			}
		}

	}

}
