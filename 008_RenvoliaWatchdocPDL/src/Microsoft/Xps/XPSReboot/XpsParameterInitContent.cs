/*
 * Parses and serializes a print-schema element with one name attribute, read through a static
 * attribute-to-assigner table. It accepts only children numbered 79, which go into the inherited
 * Children collection in document order. Each attribute is tried against the table first, then as
 * an attached property, and anything else goes to ThrowUnexpectedAttribute. Serialize writes the
 * start tag, the name attribute, attached properties and children in that order.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsParameterInitContent")]
    public class XpsParameterInitContent : XpsContentWithChildrenElement
    {
        public const int UniqueNumber = 75;
        public static readonly string ElementName = XpsNameTable.ParameterInit;
        public static readonly string Namespace = XpsXmlNamespaces.PrintSchemaFramework;

        /// <summary>
        /// Shared by all instances and keyed by attribute local name; each entry reads the current
        /// attribute's value into the element.
        /// </summary>
        static Dictionary<string, Action<XpsParameterInitContent, IXpsDOMParser>> AssignerActionByAttribute =
            new Dictionary<string, Action<XpsParameterInitContent, IXpsDOMParser>>
            {
                { XpsNameTable.name, (elt, parser) => elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.name, true) }
            };

        public override int ContentNumber => UniqueNumber;

        public static XpsParameterInitContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsParameterInitContent();

            var isEmptyElement = xpsParser.IsEmptyElement;
            // Taken from the element node before the attribute loop moves the parser.
            elt.Prefix = xpsParser.Prefix;
            while (xpsParser.MoveToNextAttribute())
            {
                var unknwonAttribute = xpsParser.LocalName;

                Action<XpsParameterInitContent, IXpsDOMParser> assigner;
                // The table lookup runs before the attached-property check, so a name listed here
                // is never stored as an attached property.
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

            // For a self-closing element, the child loop and the end-tag check are skipped.
            if (!isEmptyElement)
            {
                xpsParser.MoveToNextElement();
                while (xpsParser.IsStartElement())
                {
                    var unknwonElement = xpsParser.ParseContentElement();

                    switch (unknwonElement.ContentNumber)
                    {
                        // Only number 79 is accepted; any other child is fully parsed by
                        // ParseContentElement before it is passed to ThrowUnexpectedChildElement.
                        case 79:
                            elt.Children.Add(unknwonElement);

                            break;
                        default:
                            xpsParser.ThrowUnexpectedChildElement(unknwonElement, ElementName, Namespace);

                            break;
                    }
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Leaves the parser after this element so the parent's loop resumes at the next
            // sibling.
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
