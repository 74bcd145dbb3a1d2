using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Element whose children the serializer writes</summary>
	public interface IXpsContentWithChildrenElement
	{
		bool HaveChildren { get; }
		IEnumerable<XpsContentElement> EnumerateChildren();
	}
}
