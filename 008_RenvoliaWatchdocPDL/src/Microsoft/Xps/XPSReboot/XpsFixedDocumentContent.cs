/*
 * Reads and writes a FixedDocument element whose only accepted children are PageContent elements.
 * Parse checks the element and admits only attached-property attributes; any other attribute
 * throws. It collects each child with content number 25 into the PageContents list, which it
 * creates on first use, then steps past the end tag. Serialize picks the namespace for the
 * serializer's DocumentMode and writes the attached properties and children. HaveChildren adds
 * PageContents to the base test, and EnumerateSpecialChildren yields the pages in order.
 */
using System.Collections.Generic;
using System.Diagnostics;
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsFixedDocumentContent")]
	public class XpsFixedDocumentContent : XpsContentWithSpecificChildrenElement
	{
		public const int UniqueNumber = 24;
		/// <summary>0. Unique number of the element.</summary>
		public override int ContentNumber { get { return UniqueNumber; } }
        
		public static readonly string ElementName = XpsNameTable.FixedDocument;
		/// <summary>
		/// This is an XpsXmlNamespace rather than a string. Serialize indexes it by DocumentMode,
		/// so the namespace written out is chosen per mode instead of being fixed.
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;
		#region Parse

		/// <summary>Parses a FixedDocument element.</summary>
		public static XpsFixedDocumentContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);

			XpsFixedDocumentContent fixedDocument = new XpsFixedDocumentContent();
			// Captured before the attributes are visited. It decides whether there is a child list
			// to read at all.
			bool isEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( /*allowLimitedXmlSpace*/ true ))
			{
				string attributeLocalName = xpsParser.LocalName;

				// This element has no named attributes of its own, so only attached properties get
				// through. Anything else reaches ThrowUnexpectedAttribute.
				if ( IsAttachedProperty( attributeLocalName ) )
				{
					// if we are in the context of a preserved class, we do not want to store the attached prop
					if ( xpsParser.SkipAttachedProperty == false )
					{
						XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeLocalName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						fixedDocument.AttachedProperties.Add( xpsAttachedProperty );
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
				
				xpsParser.MoveToNextElement(); // skip the FixedDocumentStart element tag
				while (xpsParser.IsStartElement())
				{
					// all these StartElement should be self parseable, and return right away
					XpsContentElement child = xpsParser.ParseContentElement();
					switch (child.ContentNumber)
					{
						case XpsPageContentContent.UniqueNumber: // 25
							// The list stays null until the first PageContent arrives. A
							// FixedDocument with no children therefore leaves PageContents null
							// rather than an empty list.
							if ( fixedDocument.PageContents == null ) fixedDocument.PageContents = new List<XpsPageContentContent>();
							fixedDocument.PageContents.Add( (XpsPageContentContent) child );
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(child, ElementName, Namespace);
							break;
					}
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK END_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
			}
        
			xpsParser.MoveToNextElement(); // skip the end element
			return fixedDocument;
		}
		#endregion Parse
		#region Serialize

		/// <summary> Serializes the <see cref="XpsFixedDocumentContent"/> whose parameters are provided by the <see paramref="xpsSerializer"/> </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement( ElementName, Namespace[ xpsSerializer.DocumentMode ] )
				.WriteAttachedProperties( AttachedProperties )
				.SerializeChildrenElements( this )
				.WriteEndElement();
		}
		#endregion //Serialize
		public List<XpsPageContentContent> PageContents { get; set; }
		/// <summary>
		/// True only when the list is both non-null and non-empty. For example, a self-closing
		/// FixedDocument leaves the list null, so this returns false and PageContentsCount returns
		/// 0.
		/// </summary>
		public bool HavePageContents { get { return PageContents != null && PageContents.Count > 0; } }
		public int PageContentsCount { get { return PageContents == null ? 0 : PageContents.Count; } }
		protected override bool HaveChildren() { return base.HaveChildren() || HavePageContents; }
		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// Yields the pages in the order Parse appended them, and yields nothing when the list
			// is null.
			if ( PageContents != null ) foreach (XpsPageContentContent xpsPageContentContent in PageContents) yield return xpsPageContentContent;
		}
	}
}
