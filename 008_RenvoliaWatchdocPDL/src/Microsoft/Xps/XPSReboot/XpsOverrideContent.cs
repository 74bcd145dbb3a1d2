using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Override entry of the content-types part, pairing a PartName with a ContentType. No child
	/// elements are allowed.
	/// </summary>
	[DebuggerDisplay("XpsOverrideContent")]
	public class XpsOverrideContent : XpsContentElement
	{
		public const int UniqueNumber = 3;
		/// <summary>0. Unique number of the element.</summary>
		public override int ContentNumber { get { return UniqueNumber; } }
        
		public static readonly string ElementName = XpsNameTable.Override;
		public static readonly string Namespace = XpsXmlNamespaces.ContentTypes;
		#region Parse

		/// <summary>
		/// Known attributes are matched by local name. A name listed here is never stored as an
		/// attached property.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsOverrideContent, IXpsDOMParser>> AssignerActionByAttribute = new ()
		{
			{ XpsNameTable.ContentType, (elt, parser) => elt.ContentType = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ContentType, false) },
			{ XpsNameTable.PartName, (elt, parser) => elt.PartName = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.PartName, false) },
		};

		/// <summary>Parses an Override element.</summary>
		public static XpsOverrideContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);

			XpsOverrideContent override_ = new XpsOverrideContent();
			// Captured while the parser still sits on the element, before the attribute loop moves
			// it on.
			bool isEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( /*allowLimitedXmlSpace*/ true ))
			{
				string attributeLocalName = xpsParser.LocalName;

				if (AssignerActionByAttribute.TryGetValue(attributeLocalName, out var read))
				{
					read(override_, xpsParser);
				}
				else if (IsAttachedProperty(attributeLocalName))
				{
					// if we are in the context of a preserved class, we do not want to store the attached prop
					if ( xpsParser.SkipAttachedProperty == false )
					{
						XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeLocalName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						override_.AttachedProperties.Add( xpsAttachedProperty );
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
				
				xpsParser.MoveToNextElement(); // skip the OverrideStart element tag
				// Each child is parsed first, so its own content is consumed, and then it is
				// rejected.
				while (xpsParser.IsStartElement())
				{
					// all these StartElement should be self parseable, and return right away
					XpsContentElement child = xpsParser.ParseContentElement();
					xpsParser.ThrowUnexpectedChildElement(child, ElementName, Namespace);
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
				///////////////////////////////////////////////////////////////////////
				// [CONSTRUCTOR_PARSER_GENERATOR: HOOK END_CHILDREN_ELEMENT_PARSING] 
				///////////////////////////////////////////////////////////////////////
			}
        
			// Leaves the parser past this element whether or not it was empty.
			xpsParser.MoveToNextElement(); // skip the end element
			return override_;
		}
		#endregion Parse
		#region Serialize

		/// <summary> Serializes the <see cref="XpsOverrideContent"/> whose parameters are provided by the <see paramref="xpsSerializer"/> </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// Both attributes are written as required. There is no children step, since the class
			// derives from XpsContentElement directly.
			xpsSerializer.WriteStartElement( ElementName, Namespace )
				.WriteAttributeRequired( XpsNameTable.ContentType, ContentType )
				.WriteAttributeRequired( XpsNameTable.PartName, PartName )
				.WriteAttachedProperties( AttachedProperties )
				.WriteEndElement();
		}
		#endregion //Serialize



		public XpsAttributeValue ContentType { get; set; }
		public XpsAttributeValue PartName { get; set; }
	}
}
