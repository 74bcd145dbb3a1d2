/*
 * Reads and writes the radial gradient brush element of the XPS markup tree. Parse is called with
 * the parser on the element's start tag. It routes each attribute through a name-to-setter table
 * and keeps attached properties unless the parser is set to skip them. Any other attribute is
 * rejected, and of the child elements only the transform and gradient-stops content types are
 * kept, matched by content number. Serialize writes the same data back out: attributes first, then
 * attached properties, then the child slots that EnumerateSpecialChildren supplies. Attribute
 * values stay as XpsAttributeValue objects and are not interpreted here.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    using System;
    using System.Collections.Generic;

    [System.Diagnostics.DebuggerDisplay("XpsRadialGradientBrushContent")]
    public class XpsRadialGradientBrushContent : XpsContentWithSpecificChildrenElement
    {
        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public const int UniqueNumber = 11;

        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public override int ContentNumber
        {
            // Parent Parse methods switch on this value to recognise a parsed child as this type,
            // so two content types sharing a number would be confused there.
            get { return UniqueNumber; }
        }

        /// <summary>
        /// Local name checked on entry to Parse and written by Serialize; Namespace below is
        /// indexed by document mode when writing.
        /// </summary>
        public static readonly string ElementName = XpsNameTable.RadialGradientBrush;
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        public static XpsRadialGradientBrushContent Parse(IXpsDOMParser xpsParser)
        {
            // Fails unless the parser currently sits on this element in the XPS namespace, so
            // callers must dispatch here only on a matching start tag.
            xpsParser.ThrowIfNotElement(ElementName, Namespace);

            var content = new XpsRadialGradientBrushContent();

            // Captured before the attribute loop moves the parser onto attribute nodes; for a
            // self-closing tag the whole child section below is skipped.
            bool isEmptyElement = xpsParser.IsEmptyElement;

            // Each attribute is handled by the first matching rule: a known brush attribute, then
            // an attached property, otherwise an error.
            while (xpsParser.MoveToNextAttribute(moveToOwner:true))
            {
                var attrName = xpsParser.LocalName;

                Action<XpsRadialGradientBrushContent, IXpsDOMParser> assigner;
                // Lookup uses the local name with the dictionary's default ordinal comparer, so
                // the prefix is ignored but case matters: "opacity" does not match Opacity and
                // falls through to the attached-property check.
                if (AssignerActionByAttribute.TryGetValue(attrName, out assigner)) 
                {
                    assigner(content, xpsParser);
                    continue; 
                }

                // Attached properties are appended in the order they are read, and Serialize
                // writes them back through WriteAttachedProperties.
                if (IsAttachedProperty(attrName))
                {
                    // When the parser is set to skip them, attached properties are dropped instead
                    // of stored, so Serialize will not write them back.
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

                // A name that is neither a known attribute nor an attached property is reported,
                // with its prefix, as unexpected on this element.
                xpsParser.ThrowUnexpectedAttribute(attrName, xpsParser.Prefix, ElementName, Namespace);
            }



            if (!isEmptyElement)
            {
                // Steps past the start tag to the first child or to the closing tag.
                xpsParser.MoveToNextElement();

                // The loop ends once the parser no longer sits on a start tag, which after the
                // last child is expected to be this element's end tag.
                while (xpsParser.IsStartElement())
                {
                    var xElt = xpsParser.ParseContentElement();

                    // Children are matched by ContentNumber; a repeated transform or
                    // gradient-stops child replaces the earlier one rather than raising an error.
                    switch (xElt.ContentNumber)
                    {
                        case XpsRadialGradientBrushTransformContent.UniqueNumber:
                            content.RadialGradientBrushTransform = (XpsRadialGradientBrushTransformContent)xElt;
                            continue;

                        case XpsRadialGradientBrushGradientStopsContent.UniqueNumber:
                            content.RadialGradientBrushGradientStops = (XpsRadialGradientBrushGradientStopsContent)xElt;
                            continue;

                        default:
                            // Any other child content type goes to ThrowUnexpectedChildElement,
                            // with this element as context.
                            xpsParser.ThrowUnexpectedChildElement(xElt, ElementName, Namespace);
                            continue;
                    }
                }

                // Confirms the child loop stopped on this element's own end tag.
                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Moves past the end tag, or past the self-closing start tag, so the caller's child
            // loop resumes on the next sibling.
            xpsParser.MoveToNextElement();

            return content;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            // Center, GradientOrigin, MappingMode, RadiusX and RadiusY go through
            // WriteAttributeRequired and the other five through WriteAttributeOptional. Key is
            // written in the resource-dictionary key namespace for the serializer's DocumentMode.
            // The attached properties and then the children follow the attributes, since an
            // element's attributes must be emitted before its content.
            xpsSerializer
                .WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
                .WriteAttributeRequired(XpsNameTable.Center, Center)
                .WriteAttributeOptional(XpsNameTable.ColorInterpolationMode, ColorInterpolationMode)
                .WriteAttributeRequired(XpsNameTable.GradientOrigin, GradientOrigin)
                .WriteAttributeOptional(XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key)
                .WriteAttributeRequired(XpsNameTable.MappingMode, MappingMode)
                .WriteAttributeOptional(XpsNameTable.Opacity, Opacity)
                .WriteAttributeRequired(XpsNameTable.RadiusX, RadiusX)
                .WriteAttributeRequired(XpsNameTable.RadiusY, RadiusY)
                .WriteAttributeOptional(XpsNameTable.SpreadMethod, SpreadMethod)
                .WriteAttributeOptional(XpsNameTable.Transform, Transform)

                .WriteAttachedProperties(AttachedProperties)

                .SerializeChildrenElements(this)
                .WriteEndElement()
                ;
        }



        /// <summary>
        /// Each attribute property stays at its default when the attribute was absent from the
        /// parsed element.
        /// </summary>
        public XpsAttributeValue Center { get; set; }

        public XpsAttributeValue ColorInterpolationMode { get; set; }

        public XpsAttributeValue GradientOrigin { get; set; }

        public XpsAttributeValue Key { get; set; }

        public XpsAttributeValue MappingMode { get; set; }

        public XpsAttributeValue Opacity { get; set; }

        public XpsAttributeValue RadiusX { get; set; }

        public XpsAttributeValue RadiusY { get; set; }

        public XpsAttributeValue SpreadMethod { get; set; }

        public XpsAttributeValue Transform { get; set; }

        /// <summary>
        /// Child slots filled by Parse; each holds at most one element.
        /// </summary>
        public XpsRadialGradientBrushGradientStopsContent RadialGradientBrushGradientStops { get; set; }

        public XpsRadialGradientBrushTransformContent RadialGradientBrushTransform { get; set; }

        /// <summary>
        /// Check if this element instance contains reference to child element
        /// </summary>
        protected override bool HaveChildren()
        {
            // True when the base class reports children or either child slot is set; attribute
            // values are not consulted.
            return base.HaveChildren()
                || RadialGradientBrushGradientStops != null
                || RadialGradientBrushTransform != null
                ;
        }

        /// <summary>
        /// Get all reference to child element
        /// </summary>
        protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
        {
            // Both slots are yielded even when null, the transform first as the schema orders them.
            yield return RadialGradientBrushTransform;
            yield return RadialGradientBrushGradientStops;
        }

        /// <summary>
        /// Maps each attribute local name to a setter that builds the value from the current
        /// attribute and stores it on the element; Parse checks it before the attached-property
        /// test. Adding an attribute needs an entry here, a property and a write in Serialize.
        /// </summary>
        private static readonly Dictionary<string, Action<XpsRadialGradientBrushContent, IXpsDOMParser>> AssignerActionByAttribute = new Dictionary<string, Action<XpsRadialGradientBrushContent, IXpsDOMParser>>
        {
            {   XpsNameTable.Center, (elt,parser) => elt.Center = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Center, false) },
            {   XpsNameTable.ColorInterpolationMode, (elt,parser) => elt.ColorInterpolationMode = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ColorInterpolationMode, false) },
            {   XpsNameTable.GradientOrigin, (elt,parser) => elt.GradientOrigin = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.GradientOrigin, false) },
            {   XpsNameTable.Key, (elt,parser) => elt.Key = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Key, false) },
            {   XpsNameTable.MappingMode, (elt,parser) => elt.MappingMode = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.MappingMode, false) },
            {   XpsNameTable.Opacity, (elt,parser) => elt.Opacity = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Opacity, false) },
            {   XpsNameTable.RadiusX, (elt,parser) => elt.RadiusX = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.RadiusX, false) },
            {   XpsNameTable.RadiusY, (elt,parser) => elt.RadiusY = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.RadiusY, false) },
            {   XpsNameTable.SpreadMethod, (elt,parser) => elt.SpreadMethod = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.SpreadMethod, false) },
            {   XpsNameTable.Transform, (elt,parser) => elt.Transform = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Transform, false) },
        };
    }
}
