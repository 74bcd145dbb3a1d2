/*
 * Parses and serializes the relationships container. It accepts only attached-property attributes
 * and only children numbered 5, each cast to XpsRelationshipContent and kept in a lazily created
 * list. Parse leaves the parser after the container's end tag. Serialize writes the start tag,
 * attached properties and the children, which HaveChildren and EnumerateSpecialChildren expose
 * from the Relationships list.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsRelationshipsContent")]
    public class XpsRelationshipsContent : XpsContentWithSpecificChildrenElement
    {
        public const int UniqueNumber = 4;
        public static readonly string ElementName = XpsNameTable.Relationships;
        public static readonly string Namespace = XpsXmlNamespaces.Relationships;

        public override int ContentNumber => UniqueNumber;

        public static XpsRelationshipsContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsRelationshipsContent();

            // Saved before the attribute loop; for a self-closing container, the child loop and
            // end-tag check are skipped and Relationships stays null.
            var isEmptyElement = xpsParser.IsEmptyElement;
            while (xpsParser.MoveToNextAttribute())
            {
                var unknwonAttribute = xpsParser.LocalName;

                if (IsAttachedProperty(unknwonAttribute))
                {
                    // When SkipAttachedProperty is set, the attribute is read past but not kept,
                    // so it is absent on serialization.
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
                        // Matches XpsRelationshipContent.UniqueNumber, which is 5; entries are
                        // appended in document order.
                        case XpsRelationshipContent.UniqueNumber:
                            if (elt.Relationships == null) elt.Relationships = new List<XpsRelationshipContent>();
                            elt.Relationships.Add((XpsRelationshipContent) unknwonElement);

                            break;
                        default:
                            xpsParser.ThrowUnexpectedChildElement(unknwonElement, ElementName, Namespace);

                            break;
                    }
                }

                // Reached once the next node is not a start element; after the last entry, this
                // should be the container's end tag.
                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            xpsParser.MoveToNextElement();

            return elt;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            xpsSerializer
                .WriteStartElement(ElementName, Namespace)
                .WriteAttachedProperties(AttachedProperties)
                .SerializeChildrenElements(this)
                .WriteEndElement();
        }

        public List<XpsRelationshipContent> Relationships { get; set; }
        /// <summary>
        /// False both when the list is null and when it has been set to an empty list.
        /// </summary>
        public bool HaveRelationships => Relationships != null && Relationships.Count > 0;
        public int RelationshipsCount => Relationships == null ? 0 : Relationships.Count;

        protected override bool HaveChildren() => base.HaveChildren() || HaveRelationships;

        protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
        {
            // Lazy iterator that yields entries in list order, and nothing while Relationships is
            // null.
            if (this.Relationships != null)
            {
                foreach (var relationship in this.Relationships)
                {
                    yield return relationship;
                }
            }
        }
    }
}
