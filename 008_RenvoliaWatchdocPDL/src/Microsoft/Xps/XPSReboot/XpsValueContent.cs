/*
 * Parses and writes a Value element from the print-schema framework namespace: a type attribute
 * plus an optional text body. Parse takes the type attribute, keeps attached properties, reports
 * other attributes, reads at most one text node as the value and then requires the end tag.
 * Serialize writes the attached properties, then the type attribute in the XML Schema instance
 * namespace, then the text value.
 */
using System;
using System.Diagnostics;
using Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
   // Xps :: ValueContent
   [DebuggerDisplay ("XpsValueContent")]
   public class XpsValueContent : XpsContentElement
   {
       //-------------
       // CONSTRUCTOR
       //-------------
       public XpsValueContent ()
       {
       }

       #region Pre-Generated code: ContentModel = Text, HasSpecialChilds = False, HasChilds = False, HasWildChildsToBeRemoved = False
       public const int UniqueNumber = 79;

       public const String ElementName = "Value";
       public static readonly string Namespace = XpsXmlNamespaces.PrintSchemaFramework;

       public override int ContentNumber { get { return XpsValueContent.UniqueNumber; } }

       // String Value = TEXT
       public XpsAttributeValue Value { get; set; }

       // Optional Attribute: type [string]
       public XpsAttributeValue XsiType { get; set; }

       /// <summary>
       /// Needs the parser on the start tag and returns with it past the end tag. With no text
       /// node, Value stays null; this is also the result for an empty or self-closing element.
       /// </summary>
       public static XpsValueContent Parse (IXpsDOMParser xpsParser)
       {
           //
           // Parse start element
           //

           xpsParser.ThrowIfNotElement (XpsValueContent.ElementName, XpsValueContent.Namespace);

           XpsValueContent xpsContentElement = new XpsValueContent ();
           // Saved on the start tag, before the attribute loop moves the parser.
           System.Boolean isEmptyElement = xpsParser.IsEmptyElement;

           //
           // Parse attributes
           //

           while (xpsParser.MoveToNextAttribute (true))
           {
               String xpsLocalNameAttribute = xpsParser.LocalName;


               // The object cast makes this a reference comparison. It matches only when LocalName
               // returns the same string instance as XpsNameTable.type; an equal string held
               // elsewhere falls through to the attached-property check.
               if (xpsLocalNameAttribute == (object)XpsNameTable.type)
               {
                   xpsContentElement.XsiType = xpsParser.CreateAttributeValue (XpsValueContent.Namespace, XpsValueContent.ElementName, XpsNameTable.type, true);
                   continue;
               }

               // A name other than type is kept only as an attached property, unless
               // SkipAttachedProperty is set.
               if (XpsContentElement.IsAttachedProperty (xpsLocalNameAttribute))
               {
                   if (!xpsParser.SkipAttachedProperty)
                   {
                       XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty ();
                       xpsAttachedProperty.Name = xpsLocalNameAttribute;
                       xpsAttachedProperty.Value = xpsParser.CreateAttributeValue ();
                       xpsContentElement.AttachedProperties.Add (xpsAttachedProperty);
                   }
                   continue;
               }

               // Reached by any attribute that is neither type nor an attached property.
               xpsParser.ThrowUnexpectedAttribute (xpsLocalNameAttribute, xpsParser.Prefix, XpsValueContent.ElementName, XpsValueContent.Namespace);
           }

           //
           // Parse child elements
           //

           if (!isEmptyElement)
           {
               xpsParser.MoveToNextElement ();

               // Only a text node is taken as content. Any other node leaves Value null and meets
               // the end-tag check below.
               if (xpsParser.NodeType == System.Xml.XmlNodeType.Text)
               {
                   xpsContentElement.Value = xpsParser.CreateAttributeValueForText ();
                   // Steps past the text so the end-tag check sees the closing tag.
                   xpsParser.MoveToNextElement ();
               }

               // A child element instead of text, or text followed by more nodes, reaches this
               // check with something other than the end tag.
               xpsParser.ThrowIfNotEndElement (XpsValueContent.ElementName, XpsValueContent.Namespace);
           }

           // Moves past the closing or self-closing tag for the caller.
           xpsParser.MoveToNextElement ();

           return xpsContentElement;
       }

       protected override void Serialize (IXpsSerializer xpsSerializer)
       {
           // In this chain the attached properties come before the type attribute. The type
           // attribute is written through WriteAttributeRequired with the XML Schema instance
           // namespace, and WriteValue writes the text body.
           xpsSerializer
           .WriteStartElement (XpsValueContent.ElementName, XpsValueContent.Namespace)
           .WriteAttachedProperties (this.AttachedProperties)
           .WriteAttributeRequired ("type", XpsXmlNamespaces.XmlSchemaInstance, this.XsiType)
           .WriteValue (this.Value)
           .WriteEndElement ();
       }
       #endregion // Pre-Generated code
   }
}
