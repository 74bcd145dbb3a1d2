/*
 * Parses and serializes the print-ticket element. It keeps its own prefix, a version attribute,
 * any namespace declarations and children numbered 72, 75 or 77 in document order. Attributes are
 * visited with MoveToNextAttribute(false), and each is tried as version, then as a namespace
 * declaration, then as an attached property, before ThrowUnexpectedAttribute. Serialize reuses the
 * parsed prefix and writes the namespace declarations ahead of the version attribute.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    [DebuggerDisplay("XpsPrintTicketContent")]
    public class XpsPrintTicketContent : XpsContentWithChildrenElement
    {
        public const int UniqueNumber = 81;
        /// <summary>
        /// A string literal, whereas the other element names in these types come from XpsNameTable.
        /// </summary>
        public const string ElementName = "PrintTicket";
        public static readonly string Namespace = XpsXmlNamespaces.PrintSchemaFramework;

        public override int ContentNumber => UniqueNumber;

        public static XpsPrintTicketContent Parse(IXpsDOMParser xpsParser)
        {
            xpsParser.ThrowIfNotElement(ElementName, Namespace);
            var elt = new XpsPrintTicketContent();

            var isEmptyElement = xpsParser.IsEmptyElement;
            // Stored so that Serialize can emit the start tag with the same prefix the document
            // used.
            elt.Prefix = xpsParser.Prefix;
            while (xpsParser.MoveToNextAttribute(false))
            {
                var unknwonAttribute = xpsParser.LocalName;

                // Compared by reference, not by value, so it matches only when LocalName returns
                // the very string instance held in XpsNameTable.
                if (ReferenceEquals(unknwonAttribute, XpsNameTable.version))
                {
                    elt.Version = xpsParser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.version, false);
                    continue;
                }

                // Tests the qualified name, so both a bare xmlns attribute and prefixed forms such
                // as xmlns:psf match; the local name is stored as the declaration's prefix.
                if (xpsParser.Name.StartsWith("xmlns", StringComparison.Ordinal))
                {
                    // Created on the first declaration; it stays null when the ticket declares
                    // none.
                    if (elt.NamespaceDeclarations == null) elt.NamespaceDeclarations = new HashSet<XmlNamespaceDeclaration>();

                    elt.NamespaceDeclarations.Add(new XmlNamespaceDeclaration() { Prefix = xpsParser.LocalName, Value = xpsParser.CreateAttributeValue().GetFullValue() });

                    continue;
                }

                if (IsAttachedProperty(unknwonAttribute))
                {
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
                        // Numbers 72, 75 and 77 are accepted alike and kept in one Children list
                        // in the order they appear.
                        case 72:
                            elt.Children.Add(unknwonElement);

                            break;
                        case XpsParameterInitContent.UniqueNumber:
                            elt.Children.Add(unknwonElement);

                            break;
                        case XpsPropertyContent.UniqueNumber:
                            elt.Children.Add(unknwonElement);

                            break;
                        default:
                            xpsParser.ThrowUnexpectedChildElement(unknwonElement, ElementName, Namespace);

                            break;
                    }
                }

                xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
            }

            xpsParser.MoveToNextElement();

            return elt;
        }

        protected override void Serialize(IXpsSerializer xpsSerializer)
        {
            xpsSerializer
                .WriteStartElement(Prefix, ElementName, Namespace)
                .WriteNamespaces(NamespaceDeclarations)
                .WriteAttributeRequired(XpsNameTable.version, Version)
                .WriteAttachedProperties(AttachedProperties)
                .SerializeChildrenElements(this)
                .WriteEndElement();
        }

        public string Prefix { get; set; }
        public XpsAttributeValue Version { get; set; }
        public HashSet<XmlNamespaceDeclaration> NamespaceDeclarations { get; set; }
    }
}
