/*
 * Parses and serializes a link-targets container whose only accepted children are elements
 * numbered 28. Those children are kept as XpsLinkTargetContent in their own list instead of in
 * Children. Parse accepts only attached-property attributes, collects the children in document
 * order and leaves the parser past the element. Serialize writes the start tag in the namespace
 * picked by the serializer's DocumentMode, then attached properties and children, with
 * HaveChildren and EnumerateSpecialChildren exposing the list.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsPageContentLinkTargetsContent")]
    public class XpsPageContentLinkTargetsContent : XpsContentWithSpecificChildrenElement
    {
        public const int UniqueNumber = 29;
        public static readonly string ElementName = XpsNameTable.PageContent_LinkTargets;
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        public override int ContentNumber => UniqueNumber;

        public static XpsPageContentLinkTargetsContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsPageContentLinkTargetsContent();

            // Read while the parser is still on the element, before the attribute loop moves it;
            // when true, the child loop is skipped.
            var isEmptyElement = xpsParser.IsEmptyElement;
            while (xpsParser.MoveToNextAttribute())
            {
                var unknwonAttribute = xpsParser.LocalName;

                if (IsAttachedProperty(unknwonAttribute))
                {
                    // With SkipAttachedProperty set, the attribute is consumed but dropped, so
                    // Serialize cannot write it back.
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
                        case 28:
                            // The list stays null until the first link target, so a childless
                            // element reports LinkTargetsCount 0 and HaveLinkTargets false.
                            if (elt.LinkTargets == null) elt.LinkTargets = new List<XpsLinkTargetContent>();
                            elt.LinkTargets.Add((XpsLinkTargetContent) unknwonElement);

                            break;
                        default:
                            xpsParser.ThrowUnexpectedChildElement(unknwonElement, ElementName, Namespace);

                            break;
                    }
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Moves past the end tag, or past the empty element, so the caller continues at the
            // next sibling.
            xpsParser.MoveToNextElement();

            return elt;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            xpsSerializer
                .WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
                .WriteAttachedProperties(AttachedProperties)
                .SerializeChildrenElements(this)
                .WriteEndElement();
        }

        public List<XpsLinkTargetContent> LinkTargets { get; set; }
        public bool HaveLinkTargets => LinkTargets != null && LinkTargets.Count > 0;
        public int LinkTargetsCount => LinkTargets == null ? 0 : LinkTargets.Count;

        protected override bool HaveChildren() => base.HaveChildren() || HaveLinkTargets;

        protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
        {
            // Lazy iterator that yields link targets in list order, or nothing while the list is
            // null.
            if (this.LinkTargets != null)
            {
                foreach (var linkTarget in this.LinkTargets)
                {
                    yield return linkTarget;
                }
            }
        }
    }
}
