/*
 * Parses and writes the visual property element of a visual brush, a container whose children go
 * into the Children collection of XpsContentWithChildrenElement rather than typed slots. Parse
 * accepts only attached properties as attributes, appends every canvas, glyphs or path child in
 * document order, and rejects other child types. Serialize writes the attached properties and then
 * the children.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [System.Diagnostics.DebuggerDisplay("XpsVisualBrushVisualContent")]
    public class XpsVisualBrushVisualContent : XpsContentWithChildrenElement
    {
        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public const int UniqueNumber = 38;

        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public override int ContentNumber
        {
            get { return UniqueNumber; }
        }

        public static readonly string ElementName = XpsNameTable.VisualBrush_Visual;
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        public static XpsVisualBrushVisualContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);

            var content = new XpsVisualBrushVisualContent();

            // Captured before the attributes are visited; a self-closing element adds no children.
            bool isEmptyElement = xpsParser.IsEmptyElement;

            while (xpsParser.MoveToNextAttribute(moveToOwner:true))
            {
                var attrName = xpsParser.LocalName;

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

                    // All three accepted types land in Children and repeats are kept, so two paths
                    // give two entries in their source order.
                    switch (xElt.ContentNumber)
                    {
                        case XpsCanvasContent.UniqueNumber:
                            content.Children.Add(xElt);
                            continue;

                        case XpsGlyphsContent.UniqueNumber:
                            content.Children.Add(xElt);
                            continue;

                        case XpsPathContent.UniqueNumber:
                            content.Children.Add(xElt);
                            continue;

                        // Other content types, including brush or transform elements, are reported
                        // as unexpected children.
                        default:
                            xpsParser.ThrowUnexpectedChildElement(xElt, ElementName, Namespace);
                            continue;
                    }
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Moves past this element so the parent's child loop resumes.
            xpsParser.MoveToNextElement();

            return content;
        }

        /// <summary>
        /// No attributes of its own are written, only the attached properties followed by the
        /// children.
        /// </summary>
        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            xpsSerializer
                .WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])

                .WriteAttachedProperties(AttachedProperties)

                .SerializeChildrenElements(this)
                .WriteEndElement()
                ;
        }
    }
}
