/*
 * Parses and serializes a print-schema element with a name attribute and children drawn from four
 * content numbers: 76, 77, 78 and 79. Because 78 is this type's own number, scored properties can
 * nest, while 77 and 76 admit the property and parameter-reference types shown alongside it. Parse
 * fills Name through a static table, keeps attached properties unless the parser skips them, and
 * stores children in Children in document order. Serialize writes the start tag, name, attached
 * properties and children.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsScoredPropertyContent")]
    public class XpsScoredPropertyContent : XpsContentWithChildrenElement
    {
        public const int UniqueNumber = 78;
        public static readonly string ElementName = XpsNameTable.ScoredProperty;
        public static readonly string Namespace = XpsXmlNamespaces.PrintSchemaFramework;

        /// <summary>
        /// Keyed by attribute local name; the lambda passes true as the last argument, as the
        /// property and parameter-init parsers do.
        /// </summary>
        static Dictionary<string, Action<XpsScoredPropertyContent, IXpsDOMParser>> AssignerActionByAttribute =
            new Dictionary<string, Action<XpsScoredPropertyContent, IXpsDOMParser>>
            {
                { XpsNameTable.name, (elt, parser) => elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.name, true) }
            };

        public override int ContentNumber => UniqueNumber;

        public static XpsScoredPropertyContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsScoredPropertyContent();

            // Read while the parser is on the element node, before the attribute loop moves it;
            // when true, the child loop is skipped.
            var isEmptyElement = xpsParser.IsEmptyElement;
            while (xpsParser.MoveToNextAttribute())
            {
                var unknwonAttribute = xpsParser.LocalName;

                Action<XpsScoredPropertyContent, IXpsDOMParser> assigner;
                // Name is matched first, so the attached-property branch never sees it.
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
                        // All four accepted numbers are handled alike: the child is appended to
                        // Children, keeping its position relative to siblings of other kinds.
                        case XpsParameterRefContent.UniqueNumber:
                            elt.Children.Add(unknwonElement);

                            break;
                        case XpsScoredPropertyContent.UniqueNumber:
                            elt.Children.Add(unknwonElement);

                            break;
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

                // After the last child, the parser should sit on this element's end tag.
                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Steps past the end tag or the empty element so the caller's loop resumes at the next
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

        public XpsAttributeValue Name { get; set; }
    }
}
