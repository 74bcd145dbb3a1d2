using System.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Transformation of the raw bytes of a part</summary>
	public interface IXpsElementTransformationStreamBased : IXpsElementTransformation
	{
		Stream Transform(XpsStructuralElement xpsStructuralElement, XpsTransformationParams transformationParams, Stream input);
	}
}
