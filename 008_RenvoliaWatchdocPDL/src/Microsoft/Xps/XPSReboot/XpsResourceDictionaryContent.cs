/*
 * Parses and serializes a resource dictionary in the XPS namespace. It holds an optional Source
 * attribute, any xmlns-prefixed namespace declarations, attached properties, and children from a
 * fixed set of ten content numbers kept in Children in document order. Attributes are visited with
 * MoveToNextAttribute(false) and tried as Source, then as a namespace declaration, then as an
 * attached property, with anything else sent to ThrowUnexpectedAttribute. Serialize writes the
 * start tag in the namespace chosen by the serializer's DocumentMode, then the declarations,
 * Source, attached properties and children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsResourceDictionaryContent")]
    public class XpsResourceDictionaryContent : XpsContentWithChildrenElement
    {
        public const int UniqueNumber = 16;
        public static readonly string ElementName = XpsNameTable.ResourceDictionary;
        /// <summary>
        /// An XpsXmlNamespace that Serialize indexes by DocumentMode, rather than a plain string as
        /// in the print-schema elements.
        /// </summary>
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        /// <summary>
        /// Keyed by local name; Source is matched before the namespace-declaration check.
        /// </summary>
        static Dictionary<string, Action<XpsResourceDictionaryContent, IXpsDOMParser>> AssignerActionByAttribute =
            new Dictionary<string, Action<XpsResourceDictionaryContent, IXpsDOMParser>>
            {
                { XpsNameTable.Source, (elt, parser) => elt.Source = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Source, false) }
            };

        public override int ContentNumber => UniqueNumber;

        public static XpsResourceDictionaryContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsResourceDictionaryContent();

            var isEmptyElement = xpsParser.IsEmptyElement;
            while (xpsParser.MoveToNextAttribute(false))
            {
                var unknwonAttribute = xpsParser.LocalName;

                Action<XpsResourceDictionaryContent, IXpsDOMParser> assigner;
                if (AssignerActionByAttribute.TryGetValue(unknwonAttribute, out assigner))
                {
                    assigner(elt, xpsParser);
                    continue;
                }

                // Compares the prefix ordinally with xmlns, so it matches prefixed declarations
                // such as xmlns:x; unlike the print-ticket parser, the full qualified name is not
                // tested.
                if (string.Equals(xpsParser.Prefix, "xmlns", StringComparison.Ordinal))
                {
                    // Created on the first declaration and left null when none appear; the local
                    // name becomes the declaration's prefix, and the value is stored through
                    // GetFullValue.
                    if (elt.NamespaceDeclarations == null) elt.NamespaceDeclarations = new HashSet<XmlNamespaceDeclaration>();
                    elt.NamespaceDeclarations.Add(new XmlNamespaceDeclaration() { Prefix = xpsParser.LocalName, Value = xpsParser.CreateAttributeValue().GetFullValue() });
                    continue;
                }


                if (IsAttachedProperty(unknwonAttribute))
                {
                    if (!xpsParser.SkipAttachedProperty)
                    {
                        var attachedProperty = new XpsAttachedProperty() {Name = unknwonAttribute, Value = xpsParser.CreateAttributeValue()};
                        elt.AttachedProperties.Add(attachedProperty);
                    }
                    continue;
                }

                xpsParser.ThrowUnexpectedAttribute(unknwonAttribute, xpsParser.Prefix, ElementName, Namespace);
            }

            if (!isEmptyElement)
            {
                xpsParser.MoveToNextElement();
                while (xpsParser.IsStartElement())
                {
                    var unknwonElement = xpsParser.ParseContentElement();

                    switch (unknwonElement.ContentNumber)
                    {
                        // The accepted numbers are 6 to 14 and 17, each added to Children as is;
                        // 16, this type's own number, is not among them, so a nested dictionary
                        // goes to ThrowUnexpectedChildElement.
                        case 14:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 12:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 8:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 10:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 6:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 13:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 17:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 11:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 7:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 9:
                            elt.Children.Add(unknwonElement);

                            break;
                        default:
                            xpsParser.ThrowUnexpectedChildElement(unknwonElement, ElementName, Namespace);

                            break;
                    }
                }

                // Reached once the next node is not a start element; after the last child, that
                // should be this element's end tag.
                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Moves past the element so the parent's loop continues with the next sibling.
            xpsParser.MoveToNextElement();

            return elt;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            xpsSerializer
                .WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
                .WriteNamespaces(NamespaceDeclarations)
                .WriteAttributeOptional(XpsNameTable.Source, Source)
                .WriteAttachedProperties(AttachedProperties)
                .SerializeChildrenElements(this)
                .WriteEndElement();
        }

        public XpsAttributeValue Source { get; set; }
        public HashSet<XmlNamespaceDeclaration> NamespaceDeclarations { get; set; }
    }
}
