/*
 * Reads and writes a print-schema Feature element as an XpsFeatureContent. Parse checks that the
 * parser is on this element and reads the name attribute through the static attribute table. It
 * keeps attached properties unless the parser's SkipAttachedProperty flag is set, and throws on
 * any other attribute. It then collects children with content numbers 72, 73 or 77 into the
 * inherited Children list in document order, and leaves the parser past the end tag. Serialize
 * writes the same shape back: name, then attached properties, then children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsFeatureContent")]
	public class XpsFeatureContent : XpsContentWithChildrenElement
	{
		/// <summary>
		/// ContentNumber returns this value, and parsers switch on it to dispatch. Parse below
		/// matches it too, which is how a Feature can nest inside another Feature.
		/// </summary>
		public const int UniqueNumber = 72;
		/// <summary>0. Unique number of the element.</summary>
		public override int ContentNumber { get { return UniqueNumber; } }

		public static readonly string ElementName = XpsNameTable.Feature;
		public static readonly string Namespace = XpsXmlNamespaces.PrintSchemaFramework;

		#region Parse

		/// <summary>
		/// Maps an attribute's local name to the setter that reads its value. The lookup ignores
		/// the attribute's namespace, and a name not found here falls through to the
		/// attached-property check.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsFeatureContent, IXpsDOMParser>> AssignerActionByAttribute = new ()
		{
			{ XpsNameTable.name, (elt, parser) => elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.name, true) },
		};

		/// <summary>Parses a Feature element.</summary>
		public static XpsFeatureContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);

			XpsFeatureContent feature = new XpsFeatureContent();
			// Read while the parser is still on the element itself, before the attribute loop
			// moves it onto attributes.
			bool isEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( /*allowLimitedXmlSpace*/ true ))
			{
				string attributeLocalName = xpsParser.LocalName;

				if (AssignerActionByAttribute.TryGetValue(attributeLocalName, out var read))
				{
					read(feature, xpsParser);
				}
				else if (IsAttachedProperty(attributeLocalName))
				{
					// if we are in the context of a preserved class, we do not want to store the attached prop
					if ( xpsParser.SkipAttachedProperty == false )
					{
						XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeLocalName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						feature.AttachedProperties.Add( xpsAttachedProperty );
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(attributeLocalName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
        
			// For a self-closing element such as <Feature name="x"/> this block is skipped, and
			// the final MoveToNextElement alone steps past the element.
			if ( isEmptyElement == false )
			{
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK BEGIN_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
				
				xpsParser.MoveToNextElement(); // skip the FeatureStart element tag
				while (xpsParser.IsStartElement())
				{
					// all these StartElement should be self parseable, and return right away
					XpsContentElement child = xpsParser.ParseContentElement();
					// Every accepted child is appended to the same Children list, so mixed
					// Feature, Option and 77 children keep their document order. Any other content
					// number throws through ThrowUnexpectedChildElement.
					switch (child.ContentNumber)
					{
						case UniqueNumber: // 72
							feature.Children.Add(child);
							break;

						case XpsOptionContent.UniqueNumber: // 73
							feature.Children.Add(child);
							break;

						case 77:
							feature.Children.Add(child);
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
			return feature;
		}
		#endregion Parse
		#region Serialize

		/// <summary> Serializes the <see cref="XpsFeatureContent"/> whose parameters are provided by the <see paramref="xpsSerializer"/> </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement( ElementName, Namespace )
				.WriteAttributeRequired( XpsNameTable.name, Name )
				.WriteAttachedProperties( AttachedProperties )
				.SerializeChildrenElements( this )
				.WriteEndElement();
		}
		#endregion //Serialize


		public XpsAttributeValue Name { get; set; }
	}
}
