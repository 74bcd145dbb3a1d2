/*
 * Parses and writes the solid colour brush element, whose data lives entirely in its Color, Key
 * and Opacity attributes plus any attached properties. It derives from XpsContentElement rather
 * than a children-bearing base, so Parse rejects every child element it meets and Serialize writes
 * no child content. Attributes are routed through the name-to-setter table, then the
 * attached-property check, and anything else is reported as unexpected.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    using System;
    using System.Collections.Generic;

    [System.Diagnostics.DebuggerDisplay("XpsSolidColorBrushContent")]
    public class XpsSolidColorBrushContent : XpsContentElement
    {
        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public const int UniqueNumber = 7;

        /// <summary>
        /// <see cref="XpsContentElement.ContentNumber"/>
        /// </summary>
        public override int ContentNumber
        {
            get { return UniqueNumber; }
        }

        public static readonly string ElementName = XpsNameTable.SolidColorBrush;
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        public static XpsSolidColorBrushContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);

            var content = new XpsSolidColorBrushContent();

            // Captured before the attributes are visited; for a self-closing brush the child loop
            // below is skipped.
            bool isEmptyElement = xpsParser.IsEmptyElement;

            while (xpsParser.MoveToNextAttribute(moveToOwner:true))
            {
                var attrName = xpsParser.LocalName;

                Action<XpsSolidColorBrushContent, IXpsDOMParser> assigner;
                // Case-sensitive lookup on the local name only, so a prefixed attribute with a
                // matching local name is handled the same as an unprefixed one.
                if (AssignerActionByAttribute.TryGetValue(attrName, out assigner)) 
                {
                    assigner(content, xpsParser);
                    continue; 
                }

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

                // No child is allowed here: each one is parsed and then handed to
                // ThrowUnexpectedChildElement.
                while (xpsParser.IsStartElement())
                {
                    var xElt = xpsParser.ParseContentElement();

                    xpsParser.ThrowUnexpectedChildElement(xElt, ElementName, Namespace);
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // Moves past this element so the parent's child loop resumes on the next sibling.
            xpsParser.MoveToNextElement();

            return content;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            // Color goes through WriteAttributeRequired, while Key and Opacity are optional. No
            // SerializeChildrenElements call follows, so the written element never has children.
            xpsSerializer
                .WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
                .WriteAttributeRequired(XpsNameTable.Color, Color)
                .WriteAttributeOptional(XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key)
                .WriteAttributeOptional(XpsNameTable.Opacity, Opacity)

                .WriteAttachedProperties(AttachedProperties)

                .WriteEndElement()
                ;
        }

        /// <summary>
        /// Left at its default when the Color attribute was absent from the parsed element.
        /// </summary>
        public XpsAttributeValue Color { get; set; }

        public XpsAttributeValue Key { get; set; }

        public XpsAttributeValue Opacity { get; set; }

        /// <summary>
        /// Attribute table for the three brush attributes; each setter reads the current attribute
        /// into the matching property.
        /// </summary>
        private static readonly Dictionary<string, Action<XpsSolidColorBrushContent, IXpsDOMParser>> AssignerActionByAttribute = new Dictionary<string, Action<XpsSolidColorBrushContent, IXpsDOMParser>>
        {
            {   XpsNameTable.Color, (elt,parser) => elt.Color = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Color, false) },
            {   XpsNameTable.Key, (elt,parser) => elt.Key = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Key, false) },
            {   XpsNameTable.Opacity, (elt,parser) => elt.Opacity = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Opacity, false) },
        };
    }
}
