namespace Renvolia.Charting
{
	using System.Diagnostics;
	using System.Drawing;

	/// <summary>Represents a data point that can appear in a chart</summary>
	[DebuggerDisplay("Y={Y}, X={X}, Label={Label}, Data={Data}")]
	public struct GraphValue
	{
		/// <summary>Value of the X coordinate, or the index of the data point in the collection</summary>
		public double X;
		/// <summary>Value of the Y coordinate</summary>
		public double Y;
		/// <summary>Label to apply at the end of a bar or limit</summary>
		public string Label;
		/// <summary>Extra data that is associated with this data point</summary>
		public object Data;
		/// <summary>Override the brush used to fill this individual value in the current chart.</summary>
		/// <remarks>To prevent this point from being filled, you can provide <see cref="System.Drawing.Brushes.Transparent"/></remarks>
		public Brush FillColor;
		/// <summary>Override the pen used to draw the line or limit of this individual value in the current chart.</summary>
		/// <remarks>To prevent this point from being drawn, you can provide <see cref="System.Drawing.Pens.Transparent"/></remarks>
		public Pen DrawColor;

		/// <summary>Initialize a data point that is present in a collection, and does not have an explicit X coordinate defined</summary>
		/// <param name="data">Extra data to associated with the point</param>
		/// <param name="y">Value on the Y axis</param>
		/// <param name="label">Optional label</param>
		public void Set(object data, double y, string label)
		{
			// X, FillColor and DrawColor are left as they were. GraphValue is a struct, so calling
			// Set on a copy (a local or a foreach variable) does not change the array element.
			// Call it through the array index.
			this.Y = y;
			this.Data = data;
			this.Label = label;
		}

		/// <summary>Initialize a data point that has an explicit X coordinate defined</summary>
		/// <param name="data">Extra data to associated with the point</param>
		/// <param name="x">Value on the X axis</param>
		/// <param name="y">Value on the Y axis</param>
		/// <param name="label">Optional label</param>
		public void Set(object data, double x, double y, string label)
		{
			// Brushes and pens already on the point are kept.
			this.X = x;
			this.Y = y;
			this.Data = data;
			this.Label = label;
		}

	}

}
