/*
 * Reads and writes a FixedDocumentSequence element that holds a list of document references. Parse
 * validates the element, keeps attached properties unless SkipAttachedProperty is set, and throws
 * on any other attribute. It gathers children with content number 27 into DocumentReferences,
 * which it creates lazily, and throws on any other child. The parser ends up past the end tag.
 * Serialize writes the element in the namespace chosen by DocumentMode, followed by attached
 * properties and children. The HaveChildren and EnumerateSpecialChildren overrides make the
 * reference list visible alongside the base class's own children.
 */
using System.Collections.Generic;
using System.Diagnostics;
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsFixedDocumentSequenceContent")]
	public class XpsFixedDocumentSequenceContent : XpsContentWithSpecificChildrenElement
	{
		public const int UniqueNumber = 26;
		/// <summary>0. Unique number of the element.</summary>
		public override int ContentNumber { get { return UniqueNumber; } }
        
		public static readonly string ElementName = XpsNameTable.FixedDocumentSequence;
		/// <summary>
		/// Serialize indexes this by the serializer's DocumentMode instead of writing a single
		/// fixed namespace.
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;
		#region Parse

		/// <summary>Parses a FixedDocumentSequence element.</summary>
		public static XpsFixedDocumentSequenceContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);

			XpsFixedDocumentSequenceContent fixedDocumentSequence = new XpsFixedDocumentSequenceContent();
			// Taken while the parser still sits on the start tag, before any attribute is visited.
			bool isEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( /*allowLimitedXmlSpace*/ true ))
			{
				string attributeLocalName = xpsParser.LocalName;

				// With no attribute table here, every attribute must be an attached property.
				// Otherwise the parse stops at ThrowUnexpectedAttribute.
				if ( IsAttachedProperty( attributeLocalName ) )
				{
					// if we are in the context of a preserved class, we do not want to store the attached prop
					if ( xpsParser.SkipAttachedProperty == false )
					{
						XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeLocalName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						fixedDocumentSequence.AttachedProperties.Add( xpsAttachedProperty );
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
				
				xpsParser.MoveToNextElement(); // skip the FixedDocumentSequenceStart element tag
				while (xpsParser.IsStartElement())
				{
					// all these StartElement should be self parseable, and return right away
					XpsContentElement child = xpsParser.ParseContentElement();
					switch (child.ContentNumber)
					{
						// Children with content number 27 are cast to XpsDocumentReferenceContent
						// and appended. The list is created with the first one, so a sequence
						// without references keeps DocumentReferences null.
						case 27:
							if ( fixedDocumentSequence.DocumentReferences == null ) fixedDocumentSequence.DocumentReferences = new List<XpsDocumentReferenceContent>();
							fixedDocumentSequence.DocumentReferences.Add( (XpsDocumentReferenceContent) child );
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(child, ElementName, Namespace);
							break;
					}
				}
				// Once no more start elements remain, the parser must be on this element's end
				// tag. Anything else throws here.
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK END_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
			}
        
			xpsParser.MoveToNextElement(); // skip the end element
			return fixedDocumentSequence;
		}
		#endregion Parse
		#region Serialize

		/// <summary> Serializes the <see cref="XpsFixedDocumentSequenceContent"/> whose parameters are provided by the <see paramref="xpsSerializer"/> </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement( ElementName, Namespace[ xpsSerializer.DocumentMode ] )
				.WriteAttachedProperties( AttachedProperties )
				.SerializeChildrenElements( this )
				.WriteEndElement();
		}
		#endregion //Serialize
		public List<XpsDocumentReferenceContent> DocumentReferences { get; set; }
		public bool HaveDocumentReferences { get { return DocumentReferences != null && DocumentReferences.Count > 0; } }
		/// <summary>
		/// Gives 0 both for a null list and for an empty one.
		/// </summary>
		public int DocumentReferencesCount { get { return DocumentReferences == null ? 0 : DocumentReferences.Count; } }
		protected override bool HaveChildren() { return base.HaveChildren() || HaveDocumentReferences; }
		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			if ( DocumentReferences != null ) foreach (XpsDocumentReferenceContent xpsDocumentReferenceContent in DocumentReferences) yield return xpsDocumentReferenceContent;
		}
	}
}
