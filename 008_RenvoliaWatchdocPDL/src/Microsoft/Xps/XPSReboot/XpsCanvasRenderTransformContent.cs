/*
 * Parses and writes the render-transform wrapper of a canvas, whose only allowed content is one
 * matrix-transform child held in a dedicated slot. Parse keeps attached properties, reports other
 * attributes and child kinds, and stores the matrix transform by its content number. Serialize
 * writes the start tag and attached properties, then the child through SerializeChildrenElements;
 * the two overrides at the end expose the slot to the base class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
   [DebuggerDisplay ("XpsCanvasRenderTransformContent")]
   public class XpsCanvasRenderTransformContent : XpsContentWithSpecificChildrenElement
   {
       //-------------
       // CONSTRUCTOR
       //-------------
       public XpsCanvasRenderTransformContent ()
       {
       }

       #region Pre-Generated code: ContentModel = Undefined, HasSpecialChilds = True, HasChilds = True, HasWildChildsToBeRemoved = False
       /// <summary>
       /// The canvas parser's switch matches this value to fill its CanvasRenderTransform slot.
       /// </summary>
       public const int UniqueNumber = 37;

       public static readonly string ElementName = XpsNameTable.Canvas_RenderTransform;
       public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

       public override int ContentNumber { get { return XpsCanvasRenderTransformContent.UniqueNumber; } }

       // Special childs :  MatrixTransform   
       public XpsMatrixTransformContent MatrixTransform { get; set; }

       /// <summary>
       /// Called with the parser on the start tag. Returns with it after the end tag, or after the
       /// tag itself when the element is self-closing.
       /// </summary>
       public static XpsCanvasRenderTransformContent Parse (IXpsDOMParser xpsParser)
       {
           //
           // Parse start element
           //

           xpsParser.ThrowIfNotElement (XpsCanvasRenderTransformContent.ElementName, XpsCanvasRenderTransformContent.Namespace);

           XpsCanvasRenderTransformContent xpsContentElement = new XpsCanvasRenderTransformContent ();
           // Read before the attribute loop, while the parser still sits on the start tag.
           System.Boolean isEmptyElement = xpsParser.IsEmptyElement;

           //
           // Parse attributes
           //

           while (xpsParser.MoveToNextAttribute (true))
           {
               String xpsLocalNameAttribute = xpsParser.LocalName;

               // This element declares no attributes, so only attached properties are kept, and
               // only when SkipAttachedProperty is off.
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

               xpsParser.ThrowUnexpectedAttribute (xpsLocalNameAttribute, xpsParser.Prefix, XpsCanvasRenderTransformContent.ElementName, XpsCanvasRenderTransformContent.Namespace);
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

                   // Routing uses the content number the parsed child reports.
                   switch (xpsChildContentElement.ContentNumber)
                   {
                       // special childs

                       case XpsMatrixTransformContent.UniqueNumber:
                           // If the input holds two matrix transforms, the later one replaces the
                           // earlier.
                           xpsContentElement.MatrixTransform = (XpsMatrixTransformContent)xpsChildContentElement;
                           break;

                       default:
                           // Any other child is reported as unexpected, after being parsed.
                           xpsParser.ThrowUnexpectedChildElement (xpsChildContentElement, XpsCanvasRenderTransformContent.ElementName, XpsCanvasRenderTransformContent.Namespace);
                           break;
                   }
               }

               // The loop ends on the first node that is not a start tag, which must be this
               // element's end tag.
               xpsParser.ThrowIfNotEndElement (XpsCanvasRenderTransformContent.ElementName, XpsCanvasRenderTransformContent.Namespace);
           }

           // Leaves the parser on the following node for the caller.
           xpsParser.MoveToNextElement ();

           return xpsContentElement;
       }

       protected override void Serialize (IXpsSerializer xpsSerializer)
       {
           // The matrix child is written through SerializeChildrenElements, not directly in this
           // chain.
           xpsSerializer
           .WriteStartElement (XpsCanvasRenderTransformContent.ElementName, XpsCanvasRenderTransformContent.Namespace [xpsSerializer.DocumentMode])
           .WriteAttachedProperties (this.AttachedProperties)
           .SerializeChildrenElements (this)
           .WriteEndElement ();
       }
       /// <summary>
       /// Adds the MatrixTransform slot to the base result, so a wrapper holding only the matrix
       /// still reports having children.
       /// </summary>
       protected override bool HaveChildren ()
       {
           return base.HaveChildren ()        // Attribute : MatrixTransform
           || this.MatrixTransform != null;
       }
       // Enumerate childs
       protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren ()
       {
           // Attribute : MatrixTransform
           yield return this.MatrixTransform;
       }
       #endregion // Pre-Generated code
   }
}
