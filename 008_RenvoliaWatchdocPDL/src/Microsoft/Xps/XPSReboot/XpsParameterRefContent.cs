/*
 * Parses and serializes a print-schema element with a name attribute and no child content. Parse
 * checks the element and fills Name through the attribute table. It keeps attached properties
 * unless the parser skips them and sends any other attribute to ThrowUnexpectedAttribute.
 * Serialize writes only the start tag, the name attribute and attached properties; unlike its
 * siblings, it makes no SerializeChildrenElements call.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsParameterRefContent")]
    public class XpsParameterRefContent : XpsContentElement
    {
        /// <summary>
        /// Referenced by the scored-property parser's child switch, which accepts this element as a
        /// child.
        /// </summary>
        public const int UniqueNumber = 76;
        public static readonly string ElementName = XpsNameTable.ParameterRef;
        public static readonly string Namespace = XpsXmlNamespaces.PrintSchemaFramework;

        /// <summary>
        /// Keyed by attribute local name; the lambda reads the current attribute's value into Name,
        /// passing false where the parameter-init and property parsers pass true.
        /// </summary>
        static Dictionary<string, Action<XpsParameterRefContent, IXpsDOMParser>> AssignerActionByAttribute =
            new Dictionary<string, Action<XpsParameterRefContent, IXpsDOMParser>>
            {
                { XpsNameTable.name, (elt, parser) => elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.name, false) }
            };

        public override int ContentNumber => UniqueNumber;

        public static XpsParameterRefContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsParameterRefContent();

            // Saved before attributes are visited, since the loop moves the parser away from the
            // element node.
            var isEmptyElement = xpsParser.IsEmptyElement;
            elt.Prefix = xpsParser.Prefix;
            while (xpsParser.MoveToNextAttribute())
            {
                var unknwonAttribute = xpsParser.LocalName;

                Action<XpsParameterRefContent, IXpsDOMParser> assigner;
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

            // Any nested element is parsed and then handed to ThrowUnexpectedChildElement, because
            // no child number is accepted here.
            if (!isEmptyElement)
            {
                xpsParser.MoveToNextElement();
                while (xpsParser.IsStartElement())
                {
                    var unknwonElement = xpsParser.ParseContentElement();

                    xpsParser.ThrowUnexpectedChildElement(unknwonElement, ElementName, Namespace);
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Moves past this element so the caller's loop sees what follows.
            xpsParser.MoveToNextElement();

            return elt;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            xpsSerializer
                .WriteStartElement(ElementName, Namespace)
                .WriteAttributeRequired(XpsNameTable.name, Name)
                .WriteAttachedProperties(AttachedProperties)
                .WriteEndElement();
        }

        public string Prefix { get; set; }
        public XpsAttributeValue Name { get; set; }
    }
}
