using System.Collections.Generic;
using System.Diagnostics;
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Resources element of a FixedPage. Its single allowed child, ContentNumber 16, is stored in
	/// ResourceDictionary.
	/// </summary>
	[DebuggerDisplay("XpsFixedPageResourcesContent")]
	public class XpsFixedPageResourcesContent : XpsContentWithSpecificChildrenElement
	{
		public const int UniqueNumber = 52;
		/// <summary>0. Unique number of the element.</summary>
		public override int ContentNumber { get { return UniqueNumber; } }
        
		public static readonly string ElementName = XpsNameTable.FixedPage_Resources;
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;
		#region Parse

		/// <summary>Parses a FixedPageResources element.</summary>
		public static XpsFixedPageResourcesContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);

			XpsFixedPageResourcesContent fixedPageResources = new XpsFixedPageResourcesContent();
			// Captured while the parser still sits on the element, before the attribute loop moves
			// it on.
			bool isEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( /*allowLimitedXmlSpace*/ true ))
			{
				string attributeLocalName = xpsParser.LocalName;

				// No named attributes are accepted. Only attached properties get through.
				if ( IsAttachedProperty( attributeLocalName ) )
				{
					// if we are in the context of a preserved class, we do not want to store the attached prop
					if ( xpsParser.SkipAttachedProperty == false )
					{
						XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeLocalName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						fixedPageResources.AttachedProperties.Add( xpsAttachedProperty );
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
				
				xpsParser.MoveToNextElement(); // skip the FixedPageResourcesStart element tag
				while (xpsParser.IsStartElement())
				{
					// all these StartElement should be self parseable, and return right away
					XpsContentElement child = xpsParser.ParseContentElement();
					switch (child.ContentNumber)
					{
						// 16 is matched as a literal, and the cast relies on it being
						// XpsResourceDictionaryContent's number. When several appear, the last one
						// is kept.
						case 16:
							fixedPageResources.ResourceDictionary = (XpsResourceDictionaryContent) child;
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
        
			// Leaves the parser past this element whether or not it was empty.
			xpsParser.MoveToNextElement(); // skip the end element
			return fixedPageResources;
		}
		#endregion Parse
		#region Serialize

		/// <summary> Serializes the <see cref="XpsFixedPageResourcesContent"/> whose parameters are provided by the <see paramref="xpsSerializer"/> </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// The namespace is picked by the serializer's DocumentMode.
			xpsSerializer.WriteStartElement( ElementName, Namespace[ xpsSerializer.DocumentMode ] )
				.WriteAttachedProperties( AttachedProperties )
				.SerializeChildrenElements( this )
				.WriteEndElement();
		}
		#endregion //Serialize
		public XpsResourceDictionaryContent ResourceDictionary { get; set; }
		/// <summary>
		/// Children exist if the base has some or a dictionary is set.
		/// </summary>
		protected override bool HaveChildren() { return base.HaveChildren() || ResourceDictionary != null; }
		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren() { yield return ResourceDictionary; }
	}
}
