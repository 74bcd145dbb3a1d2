/*
 * Adds a duplex binding attribute to each BeginPage in a PCL XL stream. Any DuplexPage attribute
 * already on the stack is removed first. The DuplexPageMode chosen at construction is then
 * written: 1 for long edge, 0 for short edge, nothing for Simplex. The remaining stack attributes
 * follow, then the BeginPage operator, in that order, so the new attribute sits in the same
 * attribute list as the original ones.
 */
using System;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Convert
{
	/// <summary>Convert Simplex documents to Duplex</summary>
	internal sealed class PCLXLDuplexConverter : PCLXLConverter
	{
    private static readonly SiouxSink Sioux = new SiouxSink("PCLXL", "PCLXLBlackConverter");

    /// <summary>Duplex mode</summary>
    public enum DuplexMode
		{
			Simplex,
			DuplexLongEdge,
			DuplexSmallEdge
		}

		#region Private Fields...

    private PCLXLDuplexConverter.DuplexMode m_mode;
    private static readonly PCLXLOperator[] ToDuplexCommands =
      new[]
    {
      PCLXLOperator.BeginPage
    };

    #endregion

		#region Constructor...

		/// <summary>Initialise a new instance</summary>
		/// <param name="mode">The Duplex mode</param>
		public PCLXLDuplexConverter(PCLXLDuplexConverter.DuplexMode mode)
		{
			this.m_mode = mode;
		}

		#endregion

		public override PCLXLOperator[] Commands { get { return ToDuplexCommands; } }

    public override bool Convert(PCLXLOperator command, PCLXLStack stack, long position, PCLXLCompositer output)
		{
			switch(command) {
				case PCLXLOperator.BeginPage:
					// Duplex unsupported by the printer ?
					var val = stack[PCLXLAttribute.DuplexPage];
					if (val != null)
					{
						// Remove the attribute
						stack.RemoveValue(PCLXLAttribute.DuplexPage);
					}
					// Simplex matches no case here, so the page is re-emitted with its DuplexPage
					// attribute removed and no binding attribute added.
					switch(m_mode) {
						case DuplexMode.DuplexLongEdge: 
							output.WriteAttributeUByte(PCLXLAttribute.DuplexPageMode, 1); // Binding Longedge
							break;
						case DuplexMode.DuplexSmallEdge: 
							output.WriteAttributeUByte(PCLXLAttribute.DuplexPageMode, 0); // Binding Short edge
							break;
					}
					output.CopyStack(stack);
					output.WriteOperator(PCLXLOperator.BeginPage);
					break;
				default:
					break;
			}
			return true;
		}
	}
}
