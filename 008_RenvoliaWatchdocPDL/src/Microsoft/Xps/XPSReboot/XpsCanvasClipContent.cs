/*
 * Parses and writes the clip wrapper of a canvas, which has no attributes of its own and keeps one
 * path-geometry child in a dedicated slot. Parse accepts only attached properties as attributes,
 * sends each parsed child by its content number into the slot and reports any other kind.
 * Serialize hands the child to SerializeChildrenElements; the HaveChildren and
 * EnumerateSpecialChildren overrides at the end expose the slot to the base class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
   [DebuggerDisplay ("XpsCanvasClipContent")]
   public class XpsCanvasClipContent : XpsContentWithSpecificChildrenElement
   {
       //-------------
       // CONSTRUCTOR
       //-------------
       public XpsCanvasClipContent ()
       {
       }

       #region Pre-Generated code: ContentModel = Undefined, HasSpecialChilds = True, HasChilds = True, HasWildChildsToBeRemoved = False
       /// <summary>
       /// The canvas parser's switch matches this value to put the element into its CanvasClip
       /// slot.
       /// </summary>
       public const int UniqueNumber = 43;

       public static readonly string ElementName = XpsNameTable.Canvas_Clip;
       public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

       public override int ContentNumber { get { return XpsCanvasClipContent.UniqueNumber; } }

       // Special childs :  PathGeometry   
       public XpsPathGeometryContent PathGeometry { get; set; }

       /// <summary>
       /// Called with the parser on the start tag. Returns with the parser past the element's end
       /// tag or self-closing tag.
       /// </summary>
       public static XpsCanvasClipContent Parse (IXpsDOMParser xpsParser)
       {
           //
           // Parse start element
           //

           xpsParser.ThrowIfNotElement (XpsCanvasClipContent.ElementName, XpsCanvasClipContent.Namespace);

           XpsCanvasClipContent xpsContentElement = new XpsCanvasClipContent ();
           System.Boolean isEmptyElement = xpsParser.IsEmptyElement;

           //
           // Parse attributes
           //

           while (xpsParser.MoveToNextAttribute (true))
           {
               String xpsLocalNameAttribute = xpsParser.LocalName;

               // This element declares no attributes, so an attached property is the only
               // attribute it keeps. With SkipAttachedProperty set, even that is passed over
               // without being stored.
               if (XpsContentElement.IsAttachedProperty (xpsLocalNameAttribute))
               {
                   if (!xpsParser.SkipAttachedProperty)
                   {
                       XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty ();
                       xpsAttachedProperty.Name = xpsLocalNameAttribute;
                       xpsAttachedProperty.Value = xpsParser.CreateAttributeValue ();
                       xpsContentElement.AttachedProperties.Add (xpsAttachedProperty);
                   }

                   // Jumps past the unexpected-attribute report below.
                   continue;
               }

               xpsParser.ThrowUnexpectedAttribute (xpsLocalNameAttribute, xpsParser.Prefix, XpsCanvasClipContent.ElementName, XpsCanvasClipContent.Namespace);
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

                   // Children are routed by the ContentNumber each element class exposes.
                   switch (xpsChildContentElement.ContentNumber)
                   {
                       // special childs

                       case XpsPathGeometryContent.UniqueNumber:
                           // If the input holds two path geometries, the later one overwrites the
                           // earlier, so only the last is kept.
                           xpsContentElement.PathGeometry = (XpsPathGeometryContent)xpsChildContentElement;
                           break;

                       default:
                           // Any other element kind is reported as unexpected, after it has been
                           // parsed.
                           xpsParser.ThrowUnexpectedChildElement (xpsChildContentElement, XpsCanvasClipContent.ElementName, XpsCanvasClipContent.Namespace);
                           break;
                   }
               }

               // The loop ends on the first node that is not a start tag, and that node must be
               // this element's end tag.
               xpsParser.ThrowIfNotEndElement (XpsCanvasClipContent.ElementName, XpsCanvasClipContent.Namespace);
           }

           // Moves past the closing or self-closing tag for the caller.
           xpsParser.MoveToNextElement ();

           return xpsContentElement;
       }

       protected override void Serialize (IXpsSerializer xpsSerializer)
       {
           // Writes no attributes besides the attached properties. The geometry child is written
           // by SerializeChildrenElements, not directly here.
           xpsSerializer
           .WriteStartElement (XpsCanvasClipContent.ElementName, XpsCanvasClipContent.Namespace [xpsSerializer.DocumentMode])
           .WriteAttachedProperties (this.AttachedProperties)
           .SerializeChildrenElements (this)
           .WriteEndElement ();
       }
       /// <summary>
       /// Adds the PathGeometry slot to what the base reports, so an element whose only child is
       /// the geometry still counts as having children.
       /// </summary>
       protected override bool HaveChildren ()
       {
           return base.HaveChildren ()        // Attribute : PathGeometry
           || this.PathGeometry != null;
       }
       // Enumerate childs
       protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren ()
       {
           // Attribute : PathGeometry
           yield return this.PathGeometry;
       }
       #endregion // Pre-Generated code
   }
}
