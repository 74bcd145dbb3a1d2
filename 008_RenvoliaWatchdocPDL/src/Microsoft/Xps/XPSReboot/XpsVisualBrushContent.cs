/*
 * Parses and writes the visual brush element: nine attributes (key, opacity, tile mode, transform,
 * viewbox, viewport, their units and visual), attached properties, and two optional
 * property-element children. Parse handles attributes through the name-to-setter table, then the
 * attached-property check, and rejects other names. It then keeps a transform child and a visual
 * child by content number and rejects the rest. Serialize writes the start tag, the attributes in
 * a fixed order, the attached properties, then the two child slots from EnumerateSpecialChildren.
 * Values are not checked against each other, so a Visual attribute and a visual child can both be
 * held.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    using System;
    using System.Collections.Generic;

    [System.Diagnostics.DebuggerDisplay("XpsVisualBrushContent")]
    public class XpsVisualBrushContent : XpsContentWithSpecificChildrenElement
    {
        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public const int UniqueNumber = 9;

        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public override int ContentNumber
        {
            get { return UniqueNumber; }
        }

        public static readonly string ElementName = XpsNameTable.VisualBrush;
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        public static XpsVisualBrushContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);

            var content = new XpsVisualBrushContent();

            // Read before the attribute loop, so a self-closing element goes straight to the final
            // MoveToNextElement.
            bool isEmptyElement = xpsParser.IsEmptyElement;

            while (xpsParser.MoveToNextAttribute(moveToOwner:true))
            {
                var attrName = xpsParser.LocalName;

                Action<XpsVisualBrushContent, IXpsDOMParser> assigner;
                // Table hits win over the attached-property check, so a name found in both would
                // be stored as a brush attribute.
                if (AssignerActionByAttribute.TryGetValue(attrName, out assigner)) 
                {
                    assigner(content, xpsParser);
                    continue; 
                }

                // Attached properties are appended in the order read, unless the parser is set to
                // skip them.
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

                // Names matching neither rule are reported, with their prefix, against this
                // element.
                xpsParser.ThrowUnexpectedAttribute(attrName, xpsParser.Prefix, ElementName, Namespace);
            }



            if (!isEmptyElement)
            {
                xpsParser.MoveToNextElement();

                while (xpsParser.IsStartElement())
                {
                    var xElt = xpsParser.ParseContentElement();

                    // Transform and visual children each fill one slot; repeating either one
                    // overwrites the earlier value.
                    switch (xElt.ContentNumber)
                    {
                        case XpsVisualBrushTransformContent.UniqueNumber:
                            content.VisualBrushTransform = (XpsVisualBrushTransformContent)xElt;
                            continue;

                        case XpsVisualBrushVisualContent.UniqueNumber:
                            content.VisualBrushVisual = (XpsVisualBrushVisualContent)xElt;
                            continue;

                        default:
                            // Any other content type, such as a canvas placed directly under the
                            // brush, is reported as unexpected.
                            xpsParser.ThrowUnexpectedChildElement(xElt, ElementName, Namespace);
                            continue;
                    }
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Moves past the end tag or the self-closing tag so the caller's loop resumes on the
            // next sibling.
            xpsParser.MoveToNextElement();

            return content;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            // Viewbox, ViewboxUnits, Viewport and ViewportUnits go through WriteAttributeRequired
            // and the other five through WriteAttributeOptional. Key is written in the
            // resource-dictionary key namespace for the serializer's DocumentMode. Children follow
            // the attached properties, and then the end tag closes the element.
            xpsSerializer
                .WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
                .WriteAttributeOptional(XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key)
                .WriteAttributeOptional(XpsNameTable.Opacity, Opacity)
                .WriteAttributeOptional(XpsNameTable.TileMode, TileMode)
                .WriteAttributeOptional(XpsNameTable.Transform, Transform)
                .WriteAttributeRequired(XpsNameTable.Viewbox, Viewbox)
                .WriteAttributeRequired(XpsNameTable.ViewboxUnits, ViewboxUnits)
                .WriteAttributeRequired(XpsNameTable.Viewport, Viewport)
                .WriteAttributeRequired(XpsNameTable.ViewportUnits, ViewportUnits)
                .WriteAttributeOptional(XpsNameTable.Visual, Visual)

                .WriteAttachedProperties(AttachedProperties)

                .SerializeChildrenElements(this)
                .WriteEndElement()
                ;
        }



        /// <summary>
        /// Each attribute property stays at its default when its attribute was absent.
        /// </summary>
        public XpsAttributeValue Key { get; set; }

        public XpsAttributeValue Opacity { get; set; }

        public XpsAttributeValue TileMode { get; set; }

        public XpsAttributeValue Transform { get; set; }

        public XpsAttributeValue Viewbox { get; set; }

        public XpsAttributeValue ViewboxUnits { get; set; }

        public XpsAttributeValue Viewport { get; set; }

        public XpsAttributeValue ViewportUnits { get; set; }

        public XpsAttributeValue Visual { get; set; }

        /// <summary>
        /// Child slots, each holding at most one element.
        /// </summary>
        public XpsVisualBrushTransformContent VisualBrushTransform { get; set; }

        public XpsVisualBrushVisualContent VisualBrushVisual { get; set; }

        /// <summary>
        /// Check if this element instance contains reference to child element
        /// </summary>
        protected override bool HaveChildren()
        {
            // True when the base reports children or either slot is set.
            return base.HaveChildren()
                || VisualBrushTransform != null
                || VisualBrushVisual != null
                ;
        }

        /// <summary>
        /// Get all reference to child element
        /// </summary>
        protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
        {
            // Both slots are yielded even when null, the transform first and then the visual.
            yield return VisualBrushTransform;
            yield return VisualBrushVisual;
        }

        /// <summary>
        /// Attribute table: each setter reads the current attribute and stores it on the matching
        /// property. A new attribute needs an entry here, a property and a write in Serialize.
        /// </summary>
        private static readonly Dictionary<string, Action<XpsVisualBrushContent, IXpsDOMParser>> AssignerActionByAttribute = new Dictionary<string, Action<XpsVisualBrushContent, IXpsDOMParser>>
        {
            {   XpsNameTable.Key, (elt,parser) => elt.Key = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Key, false) },
            {   XpsNameTable.Opacity, (elt,parser) => elt.Opacity = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Opacity, false) },
            {   XpsNameTable.TileMode, (elt,parser) => elt.TileMode = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.TileMode, false) },
            {   XpsNameTable.Transform, (elt,parser) => elt.Transform = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Transform, false) },
            {   XpsNameTable.Viewbox, (elt,parser) => elt.Viewbox = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Viewbox, false) },
            {   XpsNameTable.ViewboxUnits, (elt,parser) => elt.ViewboxUnits = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ViewboxUnits, false) },
            {   XpsNameTable.Viewport, (elt,parser) => elt.Viewport = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Viewport, false) },
            {   XpsNameTable.ViewportUnits, (elt,parser) => elt.ViewportUnits = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ViewportUnits, false) },
            {   XpsNameTable.Visual, (elt,parser) => elt.Visual = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Visual, false) },
        };
    }
}
