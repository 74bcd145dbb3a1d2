/*
 * Reads and writes a PageContent element. Parse validates the element and reads Height, Source and
 * Width through the attribute table. It keeps attached properties unless SkipAttachedProperty is
 * set, and throws on any other attribute. At most one kind of child is accepted: content number
 * 29, stored in PageContentLinkTargets; any other child throws. Serialize writes Source as
 * required and the two sizes as optional, then attached properties and children, in the namespace
 * chosen by DocumentMode. The HaveChildren and EnumerateSpecialChildren overrides expose the
 * link-targets child.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsPageContentContent")]
	public class XpsPageContentContent : XpsContentWithSpecificChildrenElement
	{
		public const int UniqueNumber = 25;
		/// <summary>0. Unique number of the element.</summary>
		public override int ContentNumber { get { return UniqueNumber; } }

		public static readonly string ElementName = XpsNameTable.PageContent;
		/// <summary>
		/// Indexed by DocumentMode when serializing, while Parse passes it whole to
		/// ThrowIfNotElement.
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;
		#region Parse

		/// <summary>
		/// Lookup is by local name. An attribute that is not present leaves its property null, and
		/// Serialize later writes Source as required and Height and Width as optional.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsPageContentContent, IXpsDOMParser>> AssignerActionByAttribute = new ()
		{
			{ XpsNameTable.Height, (elt, parser) => elt.Height = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Height, false) },
			{ XpsNameTable.Source, (elt, parser) => elt.Source = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Source, false) },
			{ XpsNameTable.Width, (elt, parser) => elt.Width = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Width, false) },
		};

		/// <summary>Parses a PageContent element.</summary>
		public static XpsPageContentContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);

			XpsPageContentContent pageContent = new XpsPageContentContent();
			// Read before the attributes are visited, while the parser is on the start tag.
			bool isEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( /*allowLimitedXmlSpace*/ true ))
			{
				string attributeLocalName = xpsParser.LocalName;

				if (AssignerActionByAttribute.TryGetValue(attributeLocalName, out var read))
				{
					read(pageContent, xpsParser);
				}
				else if (IsAttachedProperty(attributeLocalName))
				{
					// if we are in the context of a preserved class, we do not want to store the attached prop
					if ( xpsParser.SkipAttachedProperty == false )
					{
						XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeLocalName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						pageContent.AttachedProperties.Add( xpsAttachedProperty );
					}
				}
				else
				{
					// Any attribute that is neither in the table nor an attached property ends the
					// parse here.
					xpsParser.ThrowUnexpectedAttribute(attributeLocalName, xpsParser.Prefix, ElementName, Namespace);
				}
			}

			if (isEmptyElement == false)
			{
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK BEGIN_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
				
				xpsParser.MoveToNextElement(); // skip the PageContentStart element tag
				while (xpsParser.IsStartElement())
				{
					// all these StartElement should be self parseable, and return right away
					XpsContentElement child = xpsParser.ParseContentElement();
					switch (child.ContentNumber)
					{
						// A child with content number 29 is cast and kept in
						// PageContentLinkTargets. A second such child replaces the first.
						case 29:
							pageContent.PageContentLinkTargets = (XpsPageContentLinkTargetsContent) child;
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(child, ElementName, Namespace);
							break;
					}
				}
				// After the last child, the parser must be on the PageContent end tag or this
				// throws.
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK END_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
			}
        
			xpsParser.MoveToNextElement(); // skip the end element
			return pageContent;
		}
		#endregion Parse
		#region Serialize

		/// <summary> Serializes the <see cref="XpsPageContentContent"/> whose parameters are provided by the <see paramref="xpsSerializer"/> </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// The attribute order is fixed here, so a round trip may reorder the attributes
			// relative to the source markup.
			xpsSerializer.WriteStartElement( ElementName, Namespace[ xpsSerializer.DocumentMode ] )
				.WriteAttributeOptional( XpsNameTable.Height, Height )
				.WriteAttributeRequired( XpsNameTable.Source, Source )
				.WriteAttributeOptional( XpsNameTable.Width, Width )
				.WriteAttachedProperties( AttachedProperties )
				.SerializeChildrenElements( this )
				.WriteEndElement();
		}
		#endregion //Serialize




		public XpsAttributeValue Height { get; set; }
		public XpsAttributeValue Source { get; set; }
		public XpsAttributeValue Width { get; set; }
		public XpsPageContentLinkTargetsContent PageContentLinkTargets { get; set; }
		/// <summary>
		/// A PageContent whose only child is the link-targets element still counts as having
		/// children.
		/// </summary>
		protected override bool HaveChildren() { return base.HaveChildren() || PageContentLinkTargets != null; }
		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren() { yield return PageContentLinkTargets; }
	}
}
