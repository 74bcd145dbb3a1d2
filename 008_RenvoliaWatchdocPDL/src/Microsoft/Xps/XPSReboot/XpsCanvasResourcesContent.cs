/*
 * Parses and writes the resources wrapper of a canvas, which holds one resource-dictionary child
 * in a dedicated slot and has no attributes of its own. Parse keeps attached properties, reports
 * other attributes and child kinds, and stores the dictionary by its content number. Serialize
 * writes the start tag and attached properties, then the child through SerializeChildrenElements;
 * the overrides at the end expose the slot to the base class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
   [DebuggerDisplay ("XpsCanvasResourcesContent")]
   public class XpsCanvasResourcesContent : XpsContentWithSpecificChildrenElement
   {
       //-------------
       // CONSTRUCTOR
       //-------------
       public XpsCanvasResourcesContent ()
       {
       }

       #region Pre-Generated code: ContentModel = Undefined, HasSpecialChilds = True, HasChilds = True, HasWildChildsToBeRemoved = False
       /// <summary>
       /// The canvas parser's switch matches this value to fill its CanvasResources slot.
       /// </summary>
       public const int UniqueNumber = 51;

       public static readonly string ElementName = XpsNameTable.Canvas_Resources;
       public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

       public override int ContentNumber { get { return XpsCanvasResourcesContent.UniqueNumber; } }

       // Special childs :  ResourceDictionary   
       public XpsResourceDictionaryContent ResourceDictionary { get; set; }

       /// <summary>
       /// Needs the parser on the start tag and returns with it past the element.
       /// </summary>
       public static XpsCanvasResourcesContent Parse (IXpsDOMParser xpsParser)
       {
           //
           // Parse start element
           //

           xpsParser.ThrowIfNotElement (XpsCanvasResourcesContent.ElementName, XpsCanvasResourcesContent.Namespace);

           XpsCanvasResourcesContent xpsContentElement = new XpsCanvasResourcesContent ();
           // Saved on the start tag, before the attribute loop moves the parser.
           System.Boolean isEmptyElement = xpsParser.IsEmptyElement;

           //
           // Parse attributes
           //

           while (xpsParser.MoveToNextAttribute (true))
           {
               String xpsLocalNameAttribute = xpsParser.LocalName;

               // Attached properties are the only attributes allowed. They are stored unless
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

                   // Jumps past the unexpected-attribute report.
                   continue;
               }

               // Reached by any attribute that is not an attached property.
               xpsParser.ThrowUnexpectedAttribute (xpsLocalNameAttribute, xpsParser.Prefix, XpsCanvasResourcesContent.ElementName, XpsCanvasResourcesContent.Namespace);
           }

           //
           // Parse child elements
           //

           if (!isEmptyElement)
           {
               xpsParser.MoveToNextElement ();

               while (xpsParser.IsStartElement ())
               {
                   XpsContentElement xpsChildContentElement = xpsParser.ParseContentElement ();

                   // Children are dispatched by the number each parsed element reports.
                   switch (xpsChildContentElement.ContentNumber)
                   {
                       // special childs

                       case XpsResourceDictionaryContent.UniqueNumber:
                           // A second resource dictionary in the input overwrites the first.
                           xpsContentElement.ResourceDictionary = (XpsResourceDictionaryContent)xpsChildContentElement;
                           break;

                       default:
                           // Any other element kind is reported as unexpected, after it has been
                           // parsed.
                           xpsParser.ThrowUnexpectedChildElement (xpsChildContentElement, XpsCanvasResourcesContent.ElementName, XpsCanvasResourcesContent.Namespace);
                           break;
                   }
               }

               // The node that ends the child loop must be this element's end tag.
               xpsParser.ThrowIfNotEndElement (XpsCanvasResourcesContent.ElementName, XpsCanvasResourcesContent.Namespace);
           }

           // Moves past the element for the caller.
           xpsParser.MoveToNextElement ();

           return xpsContentElement;
       }

       protected override void Serialize (IXpsSerializer xpsSerializer)
       {
           xpsSerializer
           .WriteStartElement (XpsCanvasResourcesContent.ElementName, XpsCanvasResourcesContent.Namespace [xpsSerializer.DocumentMode])
           .WriteAttachedProperties (this.AttachedProperties)
           .SerializeChildrenElements (this)
           .WriteEndElement ();
       }
       protected override bool HaveChildren ()
       {
           // Adds the ResourceDictionary slot to the base result, so a wrapper holding only the
           // dictionary still counts as having children.
           return base.HaveChildren ()        // Attribute : ResourceDictionary
           || this.ResourceDictionary != null;
       }
       // Enumerate childs
       protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren ()
       {
           // Attribute : ResourceDictionary
           yield return this.ResourceDictionary;
       }
       #endregion // Pre-Generated code
   }
}
