/*
 * Models an XPS DocumentReference element, whose only own attribute is Source. Parse checks the
 * element name and namespace and sends Source to its assigner. It keeps attached-property
 * attributes unless the parser skips them, and throws on any other attribute or child element. It
 * finishes with the parser on the next element. Serialize writes Source as a required attribute
 * under the namespace URI chosen by the serializer's document mode.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [System.Diagnostics.DebuggerDisplay("XpsDocumentReferenceContent")]
    public class XpsDocumentReferenceContent : XpsContentElement
    {
        #region Xml Content Schema

        ///  <summary>
        ///  Xml element name: DocumentReference
        ///  </summary>
        public static readonly string ElementName = XpsNameTable.DocumentReference;

        ///  <summary>
        ///  Xml namespace: http://schemas.microsoft.com/xps/2005/06
        ///  </summary>
        public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

        /// <summary>
        /// ContentNumber returns this value to identify the element type.
        /// </summary>
        public const int UniqueNumber = 27;

        #endregion

        #region public properties

        public override int ContentNumber
        {
            get { return UniqueNumber; }
        }

        public XpsAttributeValue Source { get; set; }

        #endregion

        #region Parse methods

        /// <summary>
        /// Precondition: the parser is on a DocumentReference start element in the XPS namespace,
        /// otherwise ThrowIfNotElement stops the parse.
        /// </summary>
        public static XpsDocumentReferenceContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);

            XpsDocumentReferenceContent xpsDocumentReferenceContent = new XpsDocumentReferenceContent();

            // This is read before the attributes are visited, while the parser is still on the
            // element. A self-closing element then needs no end-tag check.
            bool bSkipEndElementCheck = xpsParser.IsEmptyElement;

            while (xpsParser.MoveToNextAttribute(true))
            {
                string attributeName = xpsParser.LocalName;

                Action<XpsDocumentReferenceContent, IXpsDOMParser> assignerAction;

                if (AssignerActionByAttribute.TryGetValue(attributeName, out assignerAction))
                {
                    assignerAction(xpsDocumentReferenceContent, xpsParser);
                }
                else if (XpsContentElement.IsAttachedProperty(attributeName))
                {
                    // When the parser skips attached properties, these attributes are consumed and
                    // dropped.
                    if (!xpsParser.SkipAttachedProperty)
                    {
                        XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
                        xpsAttachedProperty.Name = attributeName;
                        xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
                        xpsDocumentReferenceContent.AttachedProperties.Add(xpsAttachedProperty);
                    }
                }
                else
                {
                    xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, ElementName, Namespace);
                }
            }

            if (!bSkipEndElementCheck)
            {
                xpsParser.MoveToNextElement();

                // Any child element is parsed so the reader moves past it, and then rejected.
                while (xpsParser.IsStartElement())
                {
                    XpsContentElement childElmt = xpsParser.ParseContentElement();

                    xpsParser.ThrowUnexpectedChildElement(childElmt, ElementName, Namespace);
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            // The parser always moves past this element, whether it was self-closing or not.
            xpsParser.MoveToNextElement();
            return xpsDocumentReferenceContent;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            // Namespace is an XpsXmlNamespace indexed by DocumentMode, so the written URI depends
            // on the serializer's mode, unlike the fixed string used by XpsDefaultContent.
            xpsSerializer
               .WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
               .WriteAttributeRequired(XpsNameTable.Source, Source)
               .WriteAttachedProperties(AttachedProperties)
               .WriteEndElement();
        }

        #endregion

        #region attribute Assigner Action Table

        /// <summary>
        /// The table is keyed by local name, so Source matches regardless of prefix.
        /// </summary>
        private static readonly Dictionary<string, Action<XpsDocumentReferenceContent, IXpsDOMParser>> AssignerActionByAttribute =
        new Dictionary<string, Action<XpsDocumentReferenceContent, IXpsDOMParser>>
        {
            {XpsNameTable.Source , (elt,parser) => { elt.Source = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Source, false); } },
        };
        #endregion
    } //XpsDocumentReferenceContent
}
