/*
 * Parses and serializes a single relationship entry from the relationships namespace, carrying Id,
 * Target, TargetMode and Type attributes and no child content. Each attribute is dispatched by
 * local name through a static table of assigners. Attached properties are kept unless the parser
 * skips them, and other attributes go to ThrowUnexpectedAttribute. The relationships container
 * parser collects these entries by matching their content number, 5. Serialize writes Id, Target,
 * TargetMode, Type, then attached properties.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsRelationshipContent")]
    public class XpsRelationshipContent : XpsContentElement
    {
        public const int UniqueNumber = 5;
        public static readonly string ElementName = XpsNameTable.Relationship;
        public static readonly string Namespace = XpsXmlNamespaces.Relationships;

        /// <summary>
        /// One assigner per known attribute; each sets its matching property, so an attribute that
        /// is absent leaves that property null.
        /// </summary>
        static Dictionary<string, Action<XpsRelationshipContent, IXpsDOMParser>> AssignerActionByAttribute =
            new Dictionary<string, Action<XpsRelationshipContent, IXpsDOMParser>>
            {
                { XpsNameTable.Id, (elt, parser) => elt.Id = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Id, false) },
                { XpsNameTable.Target, (elt, parser) => elt.Target = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Target, false) },
                { XpsNameTable.TargetMode, (elt, parser) => elt.TargetMode = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.TargetMode, false) },
                { XpsNameTable.Type, (elt, parser) => elt.Type = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Type, false) }
            };

        public override int ContentNumber => UniqueNumber;

        public static XpsRelationshipContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsRelationshipContent();

            // Read before the loop moves the parser off the element node.
            var isEmptyElement = xpsParser.IsEmptyElement;
            while (xpsParser.MoveToNextAttribute())
            {
                var unknwonAttribute = xpsParser.LocalName;

                Action<XpsRelationshipContent, IXpsDOMParser> assigner;
                // Known attributes are matched before the attached-property test, so Id, Target,
                // TargetMode and Type are never stored as attached properties.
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
                    // Each child is fully parsed before ThrowUnexpectedChildElement is called with
                    // it, since no child element is accepted here.
                    var unknwonElement = xpsParser.ParseContentElement();

                    xpsParser.ThrowUnexpectedChildElement(unknwonElement, ElementName, Namespace);
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Leaves the parser past this element so the container's loop can read the next entry.
            xpsParser.MoveToNextElement();

            return elt;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            // TargetMode is the only attribute written with WriteAttributeOptional; the other
            // three use WriteAttributeRequired.
            xpsSerializer
                .WriteStartElement(ElementName, Namespace)
                .WriteAttributeRequired(XpsNameTable.Id, Id)
                .WriteAttributeRequired(XpsNameTable.Target, Target)
                .WriteAttributeOptional(XpsNameTable.TargetMode, TargetMode)
                .WriteAttributeRequired(XpsNameTable.Type, Type)
                .WriteAttachedProperties(AttachedProperties)
                .WriteEndElement();
        }

        public XpsAttributeValue Id { get; set; }
        public XpsAttributeValue Target { get; set; }
        public XpsAttributeValue TargetMode { get; set; }
        public XpsAttributeValue Type { get; set; }
    }
}
