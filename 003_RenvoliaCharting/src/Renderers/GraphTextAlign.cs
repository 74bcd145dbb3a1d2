using System;

namespace Renvolia.Charting.Renderers
{

	/// <summary>Alignment of the text in the string</summary>
	[Flags]
	public enum GraphTextAlign
	{
		/// <summary>Baseline should be at the bottom of the text</summary>
		Bottom = Normal,

		/// <summary>Baseline should be at the middle of the text</summary>
		Middle = 1,

		/// <summary>Baseline should be at the top of the text</summary>
		Top = 2,

		/// <summary>Text should be centered vertically</summary>
		VCenter = Middle,

		/// <summary>Text should be aligned horizontally to the left</summary>
		Left = Normal,

		/// <summary>Text should be aligned horizontally to the center</summary>
		Center = 4,

		/// <summary>Text should be aligned horizontally to the right</summary>
		Right = 8,

		/// <summary>Text should be rotated at a 90 degrees angle</summary>
		Rotated = 16,

		/// <summary>Text should be cut to a maximum width (see MaxWidth property)</summary>
		Bounded = 32,

		/// <summary>Text should be kept inside the left and right edges of the surface</summary>
		HalfBounded = 64,

		/// <summary>Text should never be clipped by the edges of the surface</summary>
		ShallNeverClip = HalfBounded,

		/// <summary>Text sits above its line</summary>
		Overline = 128,

		/// <summary>Text sits under its line</summary>
		Underline = 256,

		/// <summary>Text should be aligned to the bottom-left corner</summary>
		BottomLeft = Bottom | Left,

		/// <summary>Text should be aligned to the top-left corner</summary>
		TopLeft = Top | Left,

		/// <summary>Text should be aligned to the top-right corner</summary>
		TopRight = Top | Right,

		/// <summary>Text should be aligned bellow the bottom-right corner</summary>
		BottomRight = Bottom | Right,

		/// <summary>Text should be centered on both axis</summary>
		DeadCenter = Middle | Center,

		/// <summary>Do not apply any alignment</summary>
		Normal = 0
	}

}
