namespace Renvolia.Watchdoc.Configuration
{
	using System.Diagnostics.Contracts;
	using System.Linq;
	using System.Xml;
	using Renvolia.Tools;

	/// <summary>
	/// Comparateurs et vérifications des fichiers de configurations
	/// BEWARE: encoding of xml attributes can change whether they are interpreted as attribute or as element, thus causing misleading comparaison (will only check the items of a node if it interprets it as such).
	/// </summary>
	public static class FakesConfigChecker
	{

		/// <summary>
		/// Throws XmlException if either string is not well-formed XML. Only the two root elements
		/// are passed on to NodesAreEquivalent.
		/// </summary>
		public static bool ConfigAreEquivalent(string confA, string confB, bool countMustMatch = false)
		{
			var xml1 = new XmlDocument();
			xml1.LoadXml(confA);
			var xml2 = new XmlDocument();
			xml2.LoadXml(confB);
			if (false == NodesAreEquivalent(xml1.DocumentElement!, xml2.DocumentElement!, countMustMatch))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// One-sided walk: each element child of nodeA is matched to the first same-named child of
		/// nodeB and compared recursively. Attributes, text and children present only in nodeB are
		/// not compared.
		/// </summary>
		public static bool NodesAreEquivalent(XmlNode nodeA, XmlNode nodeB, bool countMustMatch = false)
		{
			if (countMustMatch && nodeA.ChildNodes.AsElements().Count() != nodeB.ChildNodes.AsElements().Count())
			{
				return false;
			}
			foreach (XmlNode childA in nodeA.ChildNodes)
			{
				var type = childA.NodeType;
				if (type == XmlNodeType.Element)
				{
					var childB = nodeB.SelectSingleNode("./" + childA.Name);
					if (childB == null || false == NodesAreEquivalent(childA, childB, countMustMatch))
					{
						return false;
					}
				}
			}
			return true;
		}

		[Pure]
		public static string GetChildNodesOuterXmlOnly(XmlNode node)
		{
			return $"<{node.Name}>"
				+ System.Environment.NewLine
				+ string.Join(System.Environment.NewLine, node.ChildNodes.AsElements().Select(RemoveNodeContent))
				+ System.Environment.NewLine
				+ $"</{node.Name}>";
		}

		[Pure]
		public static string RemoveNodeContent(XmlNode node)
		{
			// Replaces the inner XML with '...', e.g. <a x="1"><b/></a> becomes <a x="1">...</a>.
			// An empty element is returned unchanged.
			if (node.InnerXml.Length > 0)
				return node.OuterXml.Replace(node.InnerXml, "...");
			return node.OuterXml;
		}
	}
}
