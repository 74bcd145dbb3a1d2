using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Rule that tells which parts of a package are deleted or changed, and by which transformation</summary>
	public interface IXpsTransformationElementClassifierRule
	{
		IEnumerable<Type> EnumerateXpsElementTypesConcerned();
		bool NeedToDelete(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams);
		bool NeedToModify(XpsStructuralElement xpsElement, XpsTransformationParams transformationParams);
		IXpsElementTransformation Transformation { get; }
	}
}
