/*
 * Adds a ToDynamic extension to XmlNode that returns a DynamicXmlNode wrapper, or the shared Null
 * instance for a null node.
 */
using System.Xml;

#pragma warning disable 1591

namespace Renvolia.Serialization.Xml
{
	#region Dynamic XML Wrappers...

	public static class DynamicXmlExtensions
	{
		public static dynamic? ToDynamic(this XmlNode node, XmlNamespaceManager? ns = null)
		{
			return DynamicXmlNode.ToDynamicObject(node, ns);
		}
	}

	#endregion

}
