/*
 * Parses and writes a Types element from the content-types namespace. Its children are Default and
 * Override entries, kept in source order. Parse keeps only attached properties as attributes and
 * reports any other child kind. Namespace here is a plain string rather than a per-mode namespace
 * object, so Serialize writes it unchanged instead of choosing it by document mode.
 */
using System;
using System.Diagnostics;
using Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
   [DebuggerDisplay ("XpsTypesContent")]
   public class XpsTypesContent : XpsContentWithChildrenElement
   {
       //-------------
       // CONSTRUCTOR
       //-------------
       public XpsTypesContent()
       {
       }

       #region Pre-Generated code: ContentModel = InterleavingList, HasSpecialChilds = False, HasChilds = True, HasWildChildsToBeRemoved = False
       /// <summary>
       /// Content number a parent parser's switch compares to recognise this element. It must
       /// differ from the other numbers compared there.
       /// </summary>
       public const int UniqueNumber = 1;

       public static readonly string ElementName = XpsNameTable.Types;
       /// <summary>
       /// A plain string rather than an XpsXmlNamespace, which is why Serialize passes it directly.
       /// </summary>
       public static readonly string Namespace = XpsXmlNamespaces.ContentTypes;

       public override int ContentNumber { get { return UniqueNumber; } }

       /// <summary>
       /// Requires the parser on the Types start tag. Returns with it after the end tag, or after
       /// the tag itself when the element is self-closing.
       /// </summary>
       public static XpsTypesContent Parse(IXpsDOMParser xpsParser)
       {
           //
           // Parse start element
           //

           xpsParser.ThrowIfNotElement(XpsTypesContent.ElementName, XpsTypesContent.Namespace);

           XpsTypesContent xpsContentElement = new XpsTypesContent();
           // Saved before the attribute loop moves the parser off the start tag.
           System.Boolean isEmptyElement = xpsParser.IsEmptyElement;

           //
           // Parse attributes
           //

           while (xpsParser.MoveToNextAttribute(true))
           {
               String xpsLocalNameAttribute = xpsParser.LocalName;

               // Attached properties are the only attributes kept, and only while
               // SkipAttachedProperty is off.
               if (XpsContentElement.IsAttachedProperty(xpsLocalNameAttribute))
               {
                   if (!xpsParser.SkipAttachedProperty)
                   {
                       XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty();
                       xpsAttachedProperty.Name = xpsLocalNameAttribute;
                       xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
                       xpsContentElement.AttachedProperties.Add(xpsAttachedProperty);
                   }

                   continue;
               }

               xpsParser.ThrowUnexpectedAttribute(xpsLocalNameAttribute, xpsParser.Prefix, XpsTypesContent.ElementName, XpsTypesContent.Namespace);
           }

           //
           // Parse child elements
           //

           if (!isEmptyElement)
           {
               xpsParser.MoveToNextElement();

               while (xpsParser.IsStartElement())
               {
                   XpsContentElement xpsChildContentElement = xpsParser.ParseContentElement();

                   // Default and Override children are appended in the order read. Mixed input
                   // such as Default, Override, Default keeps that sequence.
                   switch (xpsChildContentElement.ContentNumber)
                   {
                       case XpsDefaultContent.UniqueNumber:
                           xpsContentElement.Children.Add(xpsChildContentElement);
                           break;
                       case XpsOverrideContent.UniqueNumber:
                           xpsContentElement.Children.Add(xpsChildContentElement);
                           break;

                       default:
                           // Any other element is reported as unexpected, after it has been
                           // parsed.
                           xpsParser.ThrowUnexpectedChildElement(xpsChildContentElement, XpsTypesContent.ElementName, XpsTypesContent.Namespace);
                           break;
                   }
               }

               // The loop stops on the first node that is not a start tag, which must be this
               // element's end tag.
               xpsParser.ThrowIfNotEndElement(XpsTypesContent.ElementName, XpsTypesContent.Namespace);
           }

           xpsParser.MoveToNextElement();

           return xpsContentElement;
       }

       protected override void Serialize(IXpsSerializer xpsSerializer)
       {
           // The namespace string is written as is, with no DocumentMode lookup.
           xpsSerializer
           .WriteStartElement(XpsTypesContent.ElementName, XpsTypesContent.Namespace)
           .WriteAttachedProperties(this.AttachedProperties)
           .SerializeChildrenElements(this)
           .WriteEndElement();
       }
       #endregion // Pre-Generated code
   }
}
