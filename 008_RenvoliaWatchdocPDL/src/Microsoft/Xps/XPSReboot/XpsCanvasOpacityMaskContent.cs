/*
 * Parses and writes the opacity-mask wrapper of a canvas. It has no attributes of its own and
 * keeps brush elements in an ordered Children list. Parse keeps attached properties and reports
 * other attributes. It accepts linear-gradient, radial-gradient, visual, image and solid-colour
 * brushes as children in source order and reports any other kind. Serialize writes the start tag,
 * the attached properties and the children through SerializeChildrenElements.
 */
using System;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
   [DebuggerDisplay ("XpsCanvasOpacityMaskContent")]
   public class XpsCanvasOpacityMaskContent : XpsContentWithChildrenElement
   {
       //-------------
       // CONSTRUCTOR
       //-------------
       public XpsCanvasOpacityMaskContent ()
       {
       }

       #region Pre-Generated code: ContentModel = InterleavingList, HasSpecialChilds = False, HasChilds = True, HasWildChildsToBeRemoved = False
       /// <summary>
       /// The canvas parser's switch matches this value to fill its CanvasOpacityMask slot.
       /// </summary>
       public const int UniqueNumber = 46;

       public static readonly string ElementName = XpsNameTable.Canvas_OpacityMask;
       public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

       public override int ContentNumber { get { return XpsCanvasOpacityMaskContent.UniqueNumber; } }

       /// <summary>
       /// Starts on this element's start tag and ends with the parser past its end tag. Nothing
       /// here limits the number of children: two brushes in the input are both added.
       /// </summary>
       public static XpsCanvasOpacityMaskContent Parse (IXpsDOMParser xpsParser)
       {
           //
           // Parse start element
           //

           xpsParser.ThrowIfNotElement (XpsCanvasOpacityMaskContent.ElementName, XpsCanvasOpacityMaskContent.Namespace);

           XpsCanvasOpacityMaskContent xpsContentElement = new XpsCanvasOpacityMaskContent ();
           // Saved while the parser is on the start tag, before the attribute loop moves it.
           System.Boolean isEmptyElement = xpsParser.IsEmptyElement;

           //
           // Parse attributes
           //

           while (xpsParser.MoveToNextAttribute (true))
           {
               String xpsLocalNameAttribute = xpsParser.LocalName;

               // Attached properties are the only valid attributes here. SkipAttachedProperty
               // makes them pass without being stored.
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

               // Any other attribute name is reported as unexpected.
               xpsParser.ThrowUnexpectedAttribute (xpsLocalNameAttribute, xpsParser.Prefix, XpsCanvasOpacityMaskContent.ElementName, XpsCanvasOpacityMaskContent.Namespace);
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

                   // All five brush cases do the same thing: append the child, keeping input
                   // order.
                   switch (xpsChildContentElement.ContentNumber)
                   {
                       // childs

                       case XpsLinearGradientBrushContent.UniqueNumber:
                           xpsContentElement.Children.Add (xpsChildContentElement);
                           break;
                       case XpsRadialGradientBrushContent.UniqueNumber:
                           xpsContentElement.Children.Add (xpsChildContentElement);
                           break;
                       case XpsVisualBrushContent.UniqueNumber:
                           xpsContentElement.Children.Add (xpsChildContentElement);
                           break;
                       case XpsImageBrushContent.UniqueNumber:
                           xpsContentElement.Children.Add (xpsChildContentElement);
                           break;
                       case XpsSolidColorBrushContent.UniqueNumber:
                           xpsContentElement.Children.Add (xpsChildContentElement);
                           break;

                       default:
                           // A child that is not one of the five brushes is reported, but only
                           // after it has been parsed.
                           xpsParser.ThrowUnexpectedChildElement (xpsChildContentElement, XpsCanvasOpacityMaskContent.ElementName, XpsCanvasOpacityMaskContent.Namespace);
                           break;
                   }
               }

               // Once the children run out, the current node must be this element's end tag.
               xpsParser.ThrowIfNotEndElement (XpsCanvasOpacityMaskContent.ElementName, XpsCanvasOpacityMaskContent.Namespace);
           }

           // Moves past the element for the caller.
           xpsParser.MoveToNextElement ();

           return xpsContentElement;
       }

       protected override void Serialize (IXpsSerializer xpsSerializer)
       {
           // There are no slots here, and neither HaveChildren nor EnumerateSpecialChildren is
           // overridden; all children are held in Children.
           xpsSerializer
           .WriteStartElement (XpsCanvasOpacityMaskContent.ElementName, XpsCanvasOpacityMaskContent.Namespace [xpsSerializer.DocumentMode])
           .WriteAttachedProperties (this.AttachedProperties)
           .SerializeChildrenElements (this)
           .WriteEndElement ();
       }
       #endregion // Pre-Generated code
   }
}
