/*
 * Reads and writes a FixedPage element. Parse validates the element and assigns BleedBox,
 * ContentBox, Height, Name, Width and lang through the attribute table. It stores or skips
 * attached properties according to SkipAttachedProperty, and throws on any other attribute.
 * Children with content numbers 12, 13 and 14 go into the inherited Children list in order, while
 * a child numbered 52 is kept separately in FixedPageResources; anything else throws. Serialize
 * writes the attributes in a fixed order, with lang in the XML namespace, then attached properties
 * and children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsFixedPageContent")]
	public class XpsFixedPageContent : XpsContentWithChildrenElement
	{
		/// <summary>
		/// ContentNumber returns this value for parent parsers that dispatch on it.
		/// </summary>
		public const int UniqueNumber = 23;
		/// <summary>0. Unique number of the element.</summary>
		public override int ContentNumber { get { return UniqueNumber; } }



		public static readonly string ElementName = XpsNameTable.FixedPage;
		/// <summary>
		/// An XpsXmlNamespace, which Serialize indexes by DocumentMode.
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;
		#region Parse

		/// <summary>
		/// Keyed by local name only. The lang entry therefore assigns Lang without checking the
		/// attribute's namespace, even though Serialize writes it in the XML namespace.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsFixedPageContent, IXpsDOMParser>> AssignerActionByAttribute = new ()
		{
			{ XpsNameTable.BleedBox, (elt, parser) => elt.BleedBox = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.BleedBox, false) },
			{ XpsNameTable.ContentBox, (elt, parser) => elt.ContentBox = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ContentBox, false) },
			{ XpsNameTable.Height, (elt, parser) => elt.Height = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Height, false) },
			{ XpsNameTable.Name, (elt, parser) => elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Name, false) },
			{ XpsNameTable.Width, (elt, parser) => elt.Width = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Width, false) },
			{ XpsNameTable.lang, (elt, parser) => elt.Lang = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.lang, false) },
		};

		/// <summary>Parses a FixedPage element.</summary>
		public static XpsFixedPageContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);

			XpsFixedPageContent fixedPage = new XpsFixedPageContent();
			// Read before the attribute loop moves the parser away from the element.
			bool isEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( /*allowLimitedXmlSpace*/ true ))
			{
				string attributeLocalName = xpsParser.LocalName;

				if (AssignerActionByAttribute.TryGetValue(attributeLocalName, out var read))
				{
					read(fixedPage, xpsParser);
				}
				else if (IsAttachedProperty(attributeLocalName))
				{
					// if we are in the context of a preserved class, we do not want to store the attached prop
					if ( xpsParser.SkipAttachedProperty == false )
					{
						XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeLocalName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						fixedPage.AttachedProperties.Add( xpsAttachedProperty );
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(attributeLocalName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
        
			if ( isEmptyElement == false )
			{
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK BEGIN_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
				
				xpsParser.MoveToNextElement(); // skip the FixedPageStart element tag
				while (xpsParser.IsStartElement())
				{
					// all these StartElement should be self parseable, and return right away
					XpsContentElement child = xpsParser.ParseContentElement();
					// Numbers 12, 13 and 14 all share the Children list, so their relative
					// document order is kept. The resources child is handled separately.
					switch (child.ContentNumber)
					{
						case 14:
							fixedPage.Children.Add(child);
							break;

						case 12:
							fixedPage.Children.Add(child);
							break;

						case 13:
							fixedPage.Children.Add(child);
							break;

						case XpsFixedPageResourcesContent.UniqueNumber: // 52
							// Assigned rather than added, so if two such children appear, the
							// later one replaces the earlier.
							fixedPage.FixedPageResources = (XpsFixedPageResourcesContent) child;
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(child, ElementName, Namespace);
							break;
					}
				}
				// Throws unless the parser has reached the FixedPage end tag once the start
				// elements run out.
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK END_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
			}
        
			xpsParser.MoveToNextElement(); // skip the end element
			return fixedPage;
		}
		#endregion Parse
		#region Serialize

		/// <summary> Serializes the <see cref="XpsFixedPageContent"/> whose parameters are provided by the <see paramref="xpsSerializer"/> </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// The attributes are written in this fixed order whatever order Parse met them in.
			// Height, Width and lang go through the required writer, and the others through the
			// optional one.
			xpsSerializer.WriteStartElement( ElementName, Namespace[ xpsSerializer.DocumentMode ] )
				.WriteAttributeOptional( XpsNameTable.BleedBox, BleedBox )
				.WriteAttributeOptional( XpsNameTable.ContentBox, ContentBox )
				.WriteAttributeRequired( XpsNameTable.Height, Height )
				.WriteAttributeOptional( XpsNameTable.Name, Name )
				.WriteAttributeRequired( XpsNameTable.Width, Width )
				.WriteAttributeRequired( XpsNameTable.lang, XpsXmlNamespaces.Xml, Lang )
				.WriteAttachedProperties( AttachedProperties )
				.SerializeChildrenElements( this )
				.WriteEndElement();
		}
		#endregion //Serialize




		public XpsAttributeValue BleedBox { get; set; }
		public XpsAttributeValue ContentBox { get; set; }
		public XpsAttributeValue Height { get; set; }
		public XpsAttributeValue Name { get; set; }
		public XpsAttributeValue Width { get; set; }
		public XpsAttributeValue Lang { get; set; }
		public XpsFixedPageResourcesContent FixedPageResources { get; set; }
		/// <summary>
		/// A page whose only child is the resources element still counts as having children.
		/// </summary>
		protected override bool HaveChildren() { return base.HaveChildren() || FixedPageResources != null; }
		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren() { yield return FixedPageResources; }
	}
}
