/*
 * Reads and writes a print-schema Option element. Parse records the element's prefix and reads
 * constrained and name through the attribute table. It stores attached properties unless
 * SkipAttachedProperty is set, and throws on any other attribute. It accepts children with content
 * numbers 77 and 78 into the inherited Children list and throws on any other child. Serialize
 * writes constrained and name as optional attributes, then attached properties and children, using
 * the plain string namespace with no DocumentMode lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsOptionContent")]
	public class XpsOptionContent : XpsContentWithChildrenElement
	{
		/// <summary>
		/// The Feature parser's switch matches this value, which is how an Option is accepted
		/// inside a Feature.
		/// </summary>
		public const int UniqueNumber = 73;
		/// <summary>0. Unique number of the element.</summary>
		public override int ContentNumber { get { return UniqueNumber; } }

		public static readonly string ElementName = XpsNameTable.Option;
		public static readonly string Namespace = XpsXmlNamespaces.PrintSchemaFramework;
		#region Parse

		/// <summary>
		/// Either attribute may be absent; the property for a missing attribute is never assigned
		/// and stays null.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsOptionContent, IXpsDOMParser>> AssignerActionByAttribute = new ()
		{
			{ XpsNameTable.constrained, (elt, parser) => elt.Constrained = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.constrained, false) },
			{ XpsNameTable.name, (elt, parser) => elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.name, true) },
		};

		/// <summary>Parses an Option element.</summary>
		public static XpsOptionContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);

			XpsOptionContent option = new XpsOptionContent();
			bool isEmptyElement = xpsParser.IsEmptyElement;
			// Taken before MoveToNextAttribute, because afterwards xpsParser.Prefix reports the
			// current attribute's prefix, as its use in ThrowUnexpectedAttribute shows.
			option.Prefix = xpsParser.Prefix;
			while ( xpsParser.MoveToNextAttribute( /*allowLimitedXmlSpace*/ true ))
			{
				string attributeLocalName = xpsParser.LocalName;

				if (AssignerActionByAttribute.TryGetValue(attributeLocalName, out var read))
				{
					read(option, xpsParser);
				}
				else if (IsAttachedProperty(attributeLocalName))
				{
					// if we are in the context of a preserved class, we do not want to store the attached prop
					if ( xpsParser.SkipAttachedProperty == false )
					{
						XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeLocalName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						option.AttachedProperties.Add( xpsAttachedProperty );
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(attributeLocalName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
        
			// Skipped for a self-closing Option, which then has no children and an empty Children
			// list.
			if ( isEmptyElement == false )
			{
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK BEGIN_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
				
				xpsParser.MoveToNextElement(); // skip the OptionStart element tag
				while (xpsParser.IsStartElement())
				{
					// all these StartElement should be self parseable, and return right away
					XpsContentElement child = xpsParser.ParseContentElement();
					// Numbers 77 and 78 share one list in document order. Unlike Feature, an
					// Option does not accept a nested Feature or Option.
					switch (child.ContentNumber)
					{
						case 77:
							option.Children.Add(child);
							break;

						case 78:
							option.Children.Add(child);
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
        
			// Steps past the end tag, or past the whole element when it was self-closing. This
			// leaves the caller's child loop at the next sibling.
			xpsParser.MoveToNextElement(); // skip the end element
			return option;
		}
		#endregion Parse
		#region Serialize

		/// <summary> Serializes the <see cref="XpsOptionContent"/> whose parameters are provided by the <see paramref="xpsSerializer"/> </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement( ElementName, Namespace )
				.WriteAttributeOptional( XpsNameTable.constrained, Constrained )
				.WriteAttributeOptional( XpsNameTable.name, Name )
				.WriteAttachedProperties( AttachedProperties )
				.SerializeChildrenElements( this )
				.WriteEndElement();
		}
		#endregion //Serialize

		public string Prefix { get; set; }
		public XpsAttributeValue Constrained { get; set; }
		public XpsAttributeValue Name { get; set; }
	}
}
