using System.Drawing;

namespace Renvolia.Charting.Layouts
{

	/// <summary>Base interface of all charting components</summary>
	public interface IGraphComponent
	{
		/// <summary>Get the canvas the element is linked to</summary>
		GraphCanvas Canvas { get; }

		/// <summary>Get or set the position of the element on the canvas</summary>
		Point Position { get; set; }

		/// <summary>Generate the image of the element</summary>
		void Paint();

	}

}
