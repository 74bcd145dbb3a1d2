namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Transformation of the parsed content of a part</summary>
	public interface IXpsElementTransformationDOMBased : IXpsElementTransformation
	{
		XpsContentElement Transform(XpsStructuralElement xpsStructuralElement, XpsTransformationParams transformationParams, XpsContentElement input);
	}
}
