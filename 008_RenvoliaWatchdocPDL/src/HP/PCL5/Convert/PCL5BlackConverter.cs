namespace Renvolia.Watchdoc.PDL.HP.PCL5.Convert
{
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.PDL.HP.PCL5.Parse;

	/// <summary>
	/// PCL5 Converter intended to convert all color indication as black
	/// 
	/// This may be used for Color Free Printer. The conversion is not implemented: nothing is written to the output.
	/// </summary>
	public sealed class PCL5BlackConverter : IPCL5Converter
	{
		/// <summary>Dithering mode</summary>
		public enum DitheringMode 
		{ 
			/// <summary>Create Gray-Scale Structure by combining Max 16 colors</summary>
			GrayScale, 
			/// <summary>Convert colros as Black or White, using color(Lab)'s "Lightness" element</summary>
			Level, 
			/// <summary>Create Dithered image by Multilevel thresholding</summary>
			Dithered, 
			/// <summary>Convert using fast Error-diffusion(Floyd–Steinberg algorithm) as like Level</summary>
			ErrorDiffusion	//Floyd–Steinberg algorithm 
		};

#pragma warning disable IDE0051
		/// <summary>The default (ctor) method which provide "GrayScale" derivative</summary>
		public PCL5BlackConverter() : this(DitheringMode.GrayScale, 1.0f) { }
#pragma warning restore IDE0051

		/// <summary>
		/// These defaults equal what the parameterless constructor passes, and the chained
		/// constructor overwrites both.
		/// </summary>
		private DitheringMode m_dither = DitheringMode.GrayScale;
		private float m_param = 1.0f;

		/// <summary>Create black converter with specified dithering mode, parameter</summary>
		/// <param name="dithering">Dithering mode</param>
		/// <param name="param">Convertion algorithm (Float value between 0 - 2.0)</param>
		public PCL5BlackConverter(DitheringMode dithering, float param)
		{
			// Both values are stored without validation, so a param outside the documented range
			// is accepted as given.
			m_dither = dithering;
			m_param = param;
		}

		/// <summary>
		/// Start
		/// </summary>
		/// <param name="document"></param>
		public void Start(JobDocument document)
		{
			//Do Nothing
		}
		/// <summary>
		/// End
		/// </summary>
		/// <param name="document"></param>
		public void End(JobDocument document)
		{
			//Do Nothing
		}

		/// <summary>
		/// Every callback ignores its output argument, so a stream routed through this converter
		/// produces no bytes at all.
		/// </summary>
		public void ConvertPCL5(PCL5Operator command, char[] val, int count, byte[] data, long position, PCL5Compositer output)
		{
		}

		public void ConvertHPGL2(HPGL2Operator command, char[] buffer, int count, long position, PCL5Compositer output)
		{
		}

		public void ConvertText(char[] text, int count, long position, PCL5Compositer output)
		{
		}

		public void ConvertSpecial(char code, long position, PCL5Compositer output)
		{
		}
	}
}
