using System;
using System.Drawing;
using System.IO;

using Renvolia.Tools;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	/// <summary>
	/// Represents a 48x48 icon (as an indexed 256 color image)
	/// </summary>
	public class KmIcon
	{
		public readonly byte[] Data;
		public readonly int Width;
		public readonly int Height;
		public readonly int BitDepth;
		public readonly int ColorTone = 1;
		public readonly int PaletteNo = 1;

		/// <summary>
		/// Only 48x48 at 8 bits is accepted. Data keeps the caller's array reference.
		/// </summary>
		internal KmIcon(byte[] data, int width, int height, int bitDepth)
		{
			if (data == null) throw new ArgumentNullException("data");
			if (width != 48 || height != 48) throw new InvalidOperationException("Invalid image size (" + width.ToString() + "x" + height.ToString() + "). Icons must be in 48x48x8 format");
			if (bitDepth != 8) throw new InvalidOperationException("Invalid image color depth (" + bitDepth.ToString() + "). Icons must be in 48x48x8 format");

			this.Data = data;
			this.Width = width;
			this.Height = height;
			this.BitDepth = bitDepth;
		}

		/// <summary>
		/// Create a KmIcon from raw data. The icon must already be in 48x48x8 format.
		/// </summary>
		public static KmIcon FromData(byte[] data)
		{
			if (data == null) throw new ArgumentNullException("data");
			// The dimensions are passed as fixed values, so any non-null array is accepted without
			// reading a header.
			return new KmIcon(data, 48, 48, 8);
		}

		public static KmIcon FromFile(string filePath)
		{
			if (filePath == null) throw new ArgumentNullException("filePath");

			string fileName = Path.GetFileNameWithoutExtension(filePath);
			var data = File.ReadAllBytes(filePath);

			// data must contain at least 16 bytes
			if (data.Length < 16) throw new ArgumentException("File seems too small to be a valid Icon", "filePath");

			int width = BitFlobuler.ToInt16BE(data, 0);
			int height = BitFlobuler.ToInt16BE(data, 2);
			int bitDepth = data[4];

			return new KmIcon(data, width, height, bitDepth);
		}

		/// <summary>
		/// Create a KmIcon from a Bitmap. The image is converted to indexed 256 color 48x48 image, if necessary
		/// </summary>
		public static KmIcon FromImage(Bitmap image)
		{
			if (image == null) throw new ArgumentNullException("image");
			// Fixed dimensions are passed, so the size check relies on the converter's output.
			var data = KmBitmapConverter.ConvertToIcon(image);
			return new KmIcon(data, 48, 48, 8);
		}

	}

}
