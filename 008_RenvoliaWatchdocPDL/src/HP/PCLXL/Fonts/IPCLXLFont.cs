using System;
using Renvolia.Memory;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Render;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Fonts
{
	/// <summary>Soft font downloaded in a PCL XL stream, that draws text on a page</summary>
	internal interface IPCLXLFont : IDisposable
	{
		string Name { get; }

		/// <summary>Adds the definition of a character, read at the given position of the stream</summary>
		bool ReadChar(int code, Slice data, long position);

		/// <summary>Draws the text at the cursor of the graphic state, and moves the cursor past it</summary>
		void Text(PCLXLGraphicState gs, PCLXLValue text, PCLXLValue xSpacing, PCLXLValue ySpacing, long position);

		void ClearCache();
	}
}
