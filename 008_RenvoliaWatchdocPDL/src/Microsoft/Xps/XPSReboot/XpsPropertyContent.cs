/*
 * Parses and serializes a print-schema element with a name attribute. Its accepted children are
 * elements of this same type, numbered 77, and elements numbered 79, so properties can nest. Parse
 * fills Name through a static attribute table, keeps attached properties unless told to skip them,
 * and stores accepted children in Children in document order. Serialize writes the start tag,
 * name, attached properties and children in that order.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsPropertyContent")]
    public class XpsPropertyContent : XpsContentWithChildrenElement
    {
        public const int UniqueNumber = 77;
        public static readonly string ElementName = XpsNameTable.Property;
        public static readonly string Namespace = XpsXmlNamespaces.PrintSchemaFramework;

        /// <summary>
        /// Keyed by attribute local name and shared by all instances; the lambda passes true as the
        /// last argument, as the parameter-init parser does.
        /// </summary>
        static Dictionary<string, Action<XpsPropertyContent, IXpsDOMParser>> AssignerActionByAttribute =
            new Dictionary<string, Action<XpsPropertyContent, IXpsDOMParser>>
            {
                { XpsNameTable.name, (elt, parser) => elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.name, true) }
            };

        public override int ContentNumber => UniqueNumber;

        public static XpsPropertyContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsPropertyContent();

            var isEmptyElement = xpsParser.IsEmptyElement;
            // Stored from the element node before the attribute loop moves the parser.
            elt.Prefix = xpsParser.Prefix;
            while (xpsParser.MoveToNextAttribute())
            {
                var unknwonAttribute = xpsParser.LocalName;

                Action<XpsPropertyContent, IXpsDOMParser> assigner;
                // Name is matched first, so it never lands among the attached properties.
                if (AssignerActionByAttribute.TryGetValue(unknwonAttribute, out assigner))
                {
                    assigner(elt, xpsParser);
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
                        // A nested element of this same type (number 77) is kept as an ordinary
                        // child, interleaved with those numbered 79 in document order.
                        case XpsPropertyContent.UniqueNumber:
                            elt.Children.Add(unknwonElement);

                            break;
                        case 79:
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

            // Moves past the end tag or the empty element, handing the parser back positioned for
            // the parent.
            xpsParser.MoveToNextElement();

            return elt;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            xpsSerializer
                .WriteStartElement(ElementName, Namespace)
                .WriteAttributeRequired(XpsNameTable.name, Name)
                .WriteAttachedProperties(AttachedProperties)
                .SerializeChildrenElements(this)
                .WriteEndElement();
        }

        public string Prefix { get; set; }
        public XpsAttributeValue Name { get; set; }
    }
}
