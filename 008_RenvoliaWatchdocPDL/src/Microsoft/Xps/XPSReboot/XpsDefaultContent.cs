/*
 * Models a Default element of the package content-types part, which pairs a file Extension with a
 * ContentType, both as attribute values. Parse starts at the parser's current element and hands
 * each known attribute to an assigner from a lookup table. It keeps attached-property attributes
 * unless the parser is set to skip them, and throws on any other attribute or on any child
 * element. It always leaves the parser on the element after this one. Serialize writes the element
 * back with both attributes marked required, followed by the attached properties.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [System.Diagnostics.DebuggerDisplay("XpsDefaultContent")]
    public class XpsDefaultContent : XpsContentElement
    {
        #region Xml Content Schema

        ///  <summary>
        ///  Xml element name: Default
        ///  </summary>
        public static readonly string ElementName = XpsNameTable.Default;

        ///  <summary>
        ///  Xml namespace: http://schemas.openxmlformats.org/package/2006/content-types
        ///  </summary>
        public static readonly string Namespace = XpsXmlNamespaces.ContentTypes;

        /// <summary>
        /// ContentNumber returns this value to identify the element type.
        /// </summary>
        public const int UniqueNumber = 2;

        #endregion

        #region public properties

        public XpsAttributeValue ContentType { get; set; }

        public XpsAttributeValue Extension { get; set; }

        public override int ContentNumber
        {
            get { return UniqueNumber; }
        }

        #endregion

        #region Parse methods

        /// <summary>
        /// Precondition: the parser is on a Default start element in the content-types namespace,
        /// otherwise ThrowIfNotElement stops the parse.
        /// </summary>
        public static XpsDefaultContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);

            XpsDefaultContent xpsDefaultContent = new XpsDefaultContent();

            // This is read before stepping through the attributes, while the parser is still on
            // the element itself. A self-closing element then skips the child and end-tag checks.
            bool bSkipEndElementCheck = xpsParser.IsEmptyElement;

            while (xpsParser.MoveToNextAttribute(true))
            {
                string attributeName = xpsParser.LocalName;

                Action<XpsDefaultContent, IXpsDOMParser> assignerAction;

                // Known attribute names dispatch through the table, so supporting a new attribute
                // means adding an entry there.
                if (AssignerActionByAttribute.TryGetValue(attributeName, out assignerAction))
                {
                    assignerAction(xpsDefaultContent, xpsParser);
                }
                else if (XpsContentElement.IsAttachedProperty(attributeName))
                {
                    // When the parser skips attached properties, the attribute is consumed but not
                    // kept.
                    if (!xpsParser.SkipAttachedProperty)
                    {
                        XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
                        xpsAttachedProperty.Name = attributeName;
                        xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
                        xpsDefaultContent.AttachedProperties.Add(xpsAttachedProperty);
                    }
                }
                else
                {
                    // Any attribute that is neither in the table nor an attached property aborts
                    // the parse.
                    xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, ElementName, Namespace);
                }
            }

            if (!bSkipEndElementCheck)
            {
                xpsParser.MoveToNextElement();

                // Each child is parsed, so the reader moves past it, and is then rejected, since
                // this element allows no content.
                while (xpsParser.IsStartElement())
                {
                    XpsContentElement childElmt = xpsParser.ParseContentElement();

                    xpsParser.ThrowUnexpectedChildElement(childElmt, ElementName, Namespace);
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // The parser always advances past this element, so the caller continues from the next
            // sibling.
            xpsParser.MoveToNextElement();
            return xpsDefaultContent;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            // ContentType is written before Extension, and attached properties follow both.
            xpsSerializer
               .WriteStartElement(ElementName, Namespace)
               .WriteAttributeRequired(XpsNameTable.ContentType, ContentType)
               .WriteAttributeRequired(XpsNameTable.Extension, Extension)
               .WriteAttachedProperties(AttachedProperties)
               .WriteEndElement();
        }

        #endregion

        #region attribute Assigner Action Table

        /// <summary>
        /// The table is keyed by local name only, so an attribute matches whatever prefix it
        /// carries.
        /// </summary>
        private static readonly Dictionary<string, Action<XpsDefaultContent, IXpsDOMParser>> AssignerActionByAttribute =
        new Dictionary<string, Action<XpsDefaultContent, IXpsDOMParser>>
        {
            {XpsNameTable.ContentType , (elt,parser) => { elt.ContentType = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ContentType, false); } },
            {XpsNameTable.Extension , (elt,parser) => { elt.Extension = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Extension, false); } },
        };
        #endregion
    } //XpsDefaultContent
}
