/*
 * Rewrites raster images in a PCL XL stream as black outlines of the area they would cover.
 * SetCursor and SetCursorRel are passed through unchanged, and the converter keeps its own running
 * copy of the cursor in m_x and m_y. BeginImage then uses that copy plus the image's destination
 * size to emit a rectangle. The image data and the end marker are dropped, and every case returns
 * true.
 */
using System;
using System.Drawing;
using Renvolia.Diagnostics;
using Renvolia.Memory;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Convert
{
	/// <summary>Convert color document commands to black</summary>
	internal sealed class PCLXLBlackConverter : PCLXLConverter
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PCLXL", "PCLXLBlackConverter");

		/// <summary>Dithering mode</summary>
		public enum DitheringMode
		{
			GrayScale,
			Level,
			Dithered,
			ErrorDiffusion
		}

		#region Private Fields...

		#endregion

		#region Constructor...

		public PCLXLBlackConverter()
			: this(DitheringMode.GrayScale, 1f)
		{
		}

		/// <summary>Initilalize a new PCLXLBlackConverter instance</summary>
		/// <param name="dithering">The Dithering mode</param>
		/// <param name="param">The Dithering parameter</param>
		public PCLXLBlackConverter(DitheringMode dithering, float param)
		{
			this.m_dither = dithering;
			this.m_param = param;
		}
		#endregion

		private DitheringMode m_dither;
		private float m_param = 1f;
		private float m_x, m_y;
	  private static readonly PCLXLOperator[] ToBlackCommands =
	    new[]
	    {
	      PCLXLOperator.SetCursor,
	      PCLXLOperator.SetCursorRel,
	      PCLXLOperator.BeginImage,
	      PCLXLOperator.ReadImage,
	      PCLXLOperator.EndImage
	    };

	  /// <summary>
	  /// Only these five operators are listed for routing to Convert. The cursor operators must
	  /// stay in the list, or m_x and m_y would miss moves and the rectangles would land in the
	  /// wrong place.
	  /// </summary>
	  public override PCLXLOperator[] Commands { get { return ToBlackCommands; } }

    public override bool Convert(PCLXLOperator command, PCLXLStack stack, long position, PCLXLCompositer output)
		{
			switch (command)
			{
				case PCLXLOperator.SetCursor:
					PCLXLValue pos = stack[PCLXLAttribute.Point];
					m_x = pos.a;
					m_y = pos.b;
					output.WriteAttribute(PCLXLAttribute.Point, pos);
					output.WriteOperator(PCLXLOperator.SetCursor);
					break;
				case PCLXLOperator.SetCursorRel:
					PCLXLValue posRel = stack[PCLXLAttribute.Point];
					m_x += posRel.a;
					m_y += posRel.b;
					output.WriteAttribute(PCLXLAttribute.Point, posRel);
					output.WriteOperator(PCLXLOperator.SetCursorRel);
					break;
				case PCLXLOperator.BeginImage:
					PCLXLValue size = stack[PCLXLAttribute.DestinationSize];
					// The rectangle is drawn between PushGS and PopGS so that the gray color
					// space, black pen and null brush set here do not carry into later drawing.
					// The BeginImage attributes themselves are not forwarded.
					output.WriteOperator(PCLXLOperator.PushGS);
					output.WriteAttributeUByte(PCLXLAttribute.ColorSpace, 1); // eGray
					output.WriteOperator(PCLXLOperator.SetColorSpace);
					output.WriteAttributeUByte(PCLXLAttribute.GrayLevel, 0);
					output.WriteOperator(PCLXLOperator.SetPenSource);
					output.WriteAttributeUByte(PCLXLAttribute.NullBrush, 0);
					output.WriteOperator(PCLXLOperator.SetBrushSource);
					output.WriteOperator(PCLXLOperator.NewPath);
					// Coordinates are truncated to ints. A cursor at (100.7, 200) with a 50 x 30
					// destination gives the box 100,200,150,230.
					output.WriteAttributeSInt16Box(PCLXLAttribute.BoundingBox, (int)m_x, (int)m_y, (int)(m_x + size.a), (int)(m_y + size.b));
					output.WriteOperator(PCLXLOperator.RectanglePath);
					output.WriteOperator(PCLXLOperator.PaintPath);
					output.WriteOperator(PCLXLOperator.PopGS);
					break;
				case PCLXLOperator.ReadImage:
					// The raster bytes that follow ReadImage are consumed from the input and not
					// written.
					stack.SkipEmbeddedData();
					break;
				case PCLXLOperator.EndImage:
					break;
				default:
					break;
			}
			return true;
		}


	}
}
