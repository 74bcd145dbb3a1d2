/*
 * Parses and writes the transform property element of a radial gradient brush, which holds at most
 * one matrix transform child. Parse stores attached properties, rejects every other attribute,
 * keeps a matrix transform child in MatrixTransform and rejects other child types. Serialize
 * writes the attached properties and then the child that EnumerateSpecialChildren yields.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    using System.Collections.Generic;

    [System.Diagnostics.DebuggerDisplay("XpsRadialGradientBrushTransformContent")]
    public class XpsRadialGradientBrushTransformContent : XpsContentWithSpecificChildrenElement
    {
        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public const int UniqueNumber = 33;

        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public override int ContentNumber
        {
            get { return UniqueNumber; }
        }

        public static readonly string ElementName = XpsNameTable.RadialGradientBrush_Transform;
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        public static XpsRadialGradientBrushTransformContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);

            var content = new XpsRadialGradientBrushTransformContent();

            bool isEmptyElement = xpsParser.IsEmptyElement;

            while (xpsParser.MoveToNextAttribute(moveToOwner:true))
            {
                var attrName = xpsParser.LocalName;

                // Only attached properties are allowed on this element; every other attribute name
                // is reported as unexpected.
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



            // A self-closing element has no child loop and no separate end tag to check.
            if (!isEmptyElement)
            {
                xpsParser.MoveToNextElement();

                while (xpsParser.IsStartElement())
                {
                    var xElt = xpsParser.ParseContentElement();

                    switch (xElt.ContentNumber)
                    {
                        case XpsMatrixTransformContent.UniqueNumber:
                            // Assignment, not append: with two matrix transform children only the
                            // last one survives.
                            content.MatrixTransform = (XpsMatrixTransformContent)xElt;
                            continue;

                        default:
                            xpsParser.ThrowUnexpectedChildElement(xElt, ElementName, Namespace);
                            continue;
                    }
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Leaves the parser past this element so the parent's child loop can continue on the
            // next sibling.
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
            /// Null when the element had no matrix transform child.
            /// </summary>
            public XpsMatrixTransformContent MatrixTransform { get; set; }

        /// <summary>
        /// Check if this element instance contains reference to child element
        /// </summary>
        protected override bool HaveChildren()
        {
            // True when the base reports children or a matrix transform is present.
            return base.HaveChildren()
            || MatrixTransform != null
                ;
        }

        /// <summary>
        /// Get all reference to child element
        /// </summary>
        protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
        {
            // Yields the slot even when it is null.
            yield return MatrixTransform;
        }
    }
}
