/*
 * Parses and writes the gradient-stops property element of a radial gradient brush, which has no
 * attributes of its own beyond attached properties and holds a list of gradient stop children.
 * Parse accepts only attached properties, collects every gradient stop child in document order
 * into GradientStops and rejects any other child type. Serialize writes the attached properties
 * and then the stops that EnumerateSpecialChildren yields.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    using System.Collections.Generic;

    [System.Diagnostics.DebuggerDisplay("XpsRadialGradientBrushGradientStopsContent")]
    public class XpsRadialGradientBrushGradientStopsContent : XpsContentWithSpecificChildrenElement
    {
        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public const int UniqueNumber = 40;

        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public override int ContentNumber
        {
            get { return UniqueNumber; }
        }

        public static readonly string ElementName = XpsNameTable.RadialGradientBrush_GradientStops;
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        public static XpsRadialGradientBrushGradientStopsContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);

            var content = new XpsRadialGradientBrushGradientStopsContent();

            // Read before the attributes are visited, so a self-closing element skips the child
            // loop.
            bool isEmptyElement = xpsParser.IsEmptyElement;

            while (xpsParser.MoveToNextAttribute(moveToOwner:true))
            {
                var attrName = xpsParser.LocalName;

                // No element-specific attributes exist here, so each attribute is either an
                // attached property or rejected.
                if (IsAttachedProperty(attrName))
                {
                    if (xpsParser.SkipAttachedProperty)
                        continue;

                    var attachProp = new XpsAttachedProperty
                    {
                        Name = attrName,
                        Value = xpsParser.CreateAttributeValue(),
                    };
                    content.AttachedProperties.Add(attachProp);
                    continue;
                }

                xpsParser.ThrowUnexpectedAttribute(attrName, xpsParser.Prefix, ElementName, Namespace);
            }



            if (!isEmptyElement)
            {
                xpsParser.MoveToNextElement();

                while (xpsParser.IsStartElement())
                {
                    var xElt = xpsParser.ParseContentElement();

                    switch (xElt.ContentNumber)
                    {
                        case XpsGradientStopContent.UniqueNumber:
                            // The list is created only on the first stop, so an element with no
                            // stops leaves GradientStops null rather than empty.
                            if (content.GradientStops == null)
                            {
                                content.GradientStops = new List<XpsGradientStopContent>();
                            }
                            // Stops are appended in document order, and that order is kept when
                            // enumerating children.
                            content.GradientStops.Add((XpsGradientStopContent)xElt);
                            break;

                        default:
                            xpsParser.ThrowUnexpectedChildElement(xElt, ElementName, Namespace);
                            continue;
                    }
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            xpsParser.MoveToNextElement();

            return content;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            xpsSerializer
                .WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])

                .WriteAttachedProperties(AttachedProperties)

                .SerializeChildrenElements(this)
                .WriteEndElement()
                ;
        }
        
        /// <summary>
        /// Null when Parse saw no stops; HaveGradientStops and GradientStopsCount both treat null
        /// as empty.
        /// </summary>
        public List<XpsGradientStopContent> GradientStops { get; set; }

        public bool HaveGradientStops
        {
            // False for both a null list and an empty list, for example after parsing an element
            // with no children.
            get { return GradientStops != null && GradientStops.Count > 0; }
        }

        public int GradientStopsCount
        {
            // Zero for a null list, otherwise the list's count; three parsed stops give 3.
            get { return GradientStops == null ? 0 : GradientStops.Count; }
        }

        /// <summary>
        /// Check if this element instance contains reference to child element
        /// </summary>
        protected override bool HaveChildren()
        {
            // True when the base reports children or at least one stop exists; an empty but
            // non-null list does not count.
            return base.HaveChildren()
                || HaveGradientStops
                ;
        }

        /// <summary>
        /// Get all reference to child element
        /// </summary>
        protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
        {
                // Unlike the single-slot elements, nothing is yielded when the list is null, and
                // stops come out in list order.
                if (GradientStops != null)
                {
                    foreach (var gstops in GradientStops)
                    {
                        yield return gstops;
                    }
                }
        }
    }
}
