/*
 * Maps one arc-segment element to and from its six attributes. Parse checks the start tag and
 * passes each attribute to a per-name assigner from a static table. Attached properties are kept
 * or dropped, any other attribute or child element is reported, and the parser is left on the node
 * after the element. Serialize writes the same attributes back in a fixed order, IsStroked as
 * optional and the other five as required, then the attached properties. The assigner table is
 * built once in the static constructor and shared by every instance.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
   // XpsElement :: ArcSegmentContent
   [DebuggerDisplay ("XpsArcSegmentContent")]
   public class XpsArcSegmentContent : XpsContentElement
   {
       //-------------
       // CONSTRUCTOR
       //-------------
       public XpsArcSegmentContent ()
       {
       }

       #region Pre-Generated code: ContentModel = Undefined, HasSpecialChilds = False, HasChilds = False, HasWildChildsToBeRemoved = False
       /// <summary>
       /// Returned by ContentNumber. Parent parsers switch on this constant to recognise an arc
       /// segment, so it has to differ from the number of every other element compared in the same
       /// switch.
       /// </summary>
       public const int UniqueNumber = 20;

       public static readonly string ElementName = XpsNameTable.ArcSegment;
       public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

       /// <summary>
       /// Keyed by attribute local name. Each action reads the current attribute through the parser
       /// and stores the result in the matching property. The static constructor is the only place
       /// that fills it; after that it is only read.
       /// </summary>
       private static readonly Dictionary<string, Action<XpsArcSegmentContent, IXpsDOMParser>> AssignerActionByAttribute
       = new Dictionary<string, Action<XpsArcSegmentContent, IXpsDOMParser>> ();

       /// <summary>
       /// Runs once, before the type is first used. Dictionary.Add throws on a repeated key, so
       /// registering the same attribute name twice would make type initialisation fail and leave
       /// the class unusable.
       /// </summary>
       static XpsArcSegmentContent ()
       {
           AssignerActionByAttribute.Add (XpsNameTable.IsLargeArc,
                   (XpsArcSegmentContent elt, IXpsDOMParser parser) => elt.IsLargeArc = parser.CreateAttributeValue (XpsArcSegmentContent.Namespace, XpsArcSegmentContent.ElementName, XpsNameTable.IsLargeArc, false));
           AssignerActionByAttribute.Add (XpsNameTable.IsStroked,
                   (XpsArcSegmentContent elt, IXpsDOMParser parser) => elt.IsStroked = parser.CreateAttributeValue (XpsArcSegmentContent.Namespace, XpsArcSegmentContent.ElementName, XpsNameTable.IsStroked, false));
           AssignerActionByAttribute.Add (XpsNameTable.Point,
                   (XpsArcSegmentContent elt, IXpsDOMParser parser) => elt.Point = parser.CreateAttributeValue (XpsArcSegmentContent.Namespace, XpsArcSegmentContent.ElementName, XpsNameTable.Point, false));
           AssignerActionByAttribute.Add (XpsNameTable.RotationAngle,
                   (XpsArcSegmentContent elt, IXpsDOMParser parser) => elt.RotationAngle = parser.CreateAttributeValue (XpsArcSegmentContent.Namespace, XpsArcSegmentContent.ElementName, XpsNameTable.RotationAngle, false));
           AssignerActionByAttribute.Add (XpsNameTable.Size,
                   (XpsArcSegmentContent elt, IXpsDOMParser parser) => elt.Size = parser.CreateAttributeValue (XpsArcSegmentContent.Namespace, XpsArcSegmentContent.ElementName, XpsNameTable.Size, false));
           AssignerActionByAttribute.Add (XpsNameTable.SweepDirection,
                   (XpsArcSegmentContent elt, IXpsDOMParser parser) => elt.SweepDirection = parser.CreateAttributeValue (XpsArcSegmentContent.Namespace, XpsArcSegmentContent.ElementName, XpsNameTable.SweepDirection, false));
       }

       /// <summary>
       /// Lets callers tell the element kind by number without a type test; the value is
       /// UniqueNumber.
       /// </summary>
       public override int ContentNumber { get { return XpsArcSegmentContent.UniqueNumber; } }

       // Required Attribute: IsLargeArc [Boolean]
       public XpsAttributeValue IsLargeArc { get; set; }

       // Optional Attribute: IsStroked [Boolean] defaultValue="true"
       public XpsAttributeValue IsStroked { get; set; }

       // Required Attribute: Point [string]
       public XpsAttributeValue Point { get; set; }

       // Required Attribute: RotationAngle [Double]
       public XpsAttributeValue RotationAngle { get; set; }

       // Required Attribute: Size [Size]
       public XpsAttributeValue Size { get; set; }

       // Required Attribute: SweepDirection [SweepDirection]
       public XpsAttributeValue SweepDirection { get; set; }

       /// <summary>
       /// Expects the parser on this element's start tag and returns with it moved past the
       /// element, so a parent's child loop can call IsStartElement straight after. No step here
       /// checks for required attributes: one missing from the input leaves its property null.
       /// </summary>
       public static XpsArcSegmentContent Parse (IXpsDOMParser xpsParser)
       {
           //
           // Parse start element
           //

           xpsParser.ThrowIfNotElement (XpsArcSegmentContent.ElementName, XpsArcSegmentContent.Namespace);

           XpsArcSegmentContent xpsContentElement = new XpsArcSegmentContent ();
           // Read while the parser is still on the start tag, before the attribute loop moves it
           // onto attribute nodes. The child step below depends on this saved value.
           System.Boolean isEmptyElement = xpsParser.IsEmptyElement;

           //
           // Parse attributes
           //

           while (xpsParser.MoveToNextAttribute (true))
           {
               String xpsLocalNameAttribute = xpsParser.LocalName;

               Action<XpsArcSegmentContent, IXpsDOMParser> parserAssignerAction;

               // For a known name the action both parses and assigns the value, so adding a name
               // to the table needs no change in this loop.
               if (AssignerActionByAttribute.TryGetValue (xpsLocalNameAttribute, out parserAssignerAction))
               {
                   parserAssignerAction (xpsContentElement, xpsParser);
               }
               else
               {
                   // A name the table does not know is kept only if it is an attached property.
                   // When the parser's SkipAttachedProperty flag is set, it is passed over without
                   // being stored.
                   if (XpsContentElement.IsAttachedProperty (xpsLocalNameAttribute))
                   {
                       if (!xpsParser.SkipAttachedProperty)
                       {
                           XpsAttachedProperty xpsAttachedProperty = new XpsAttachedProperty ();
                           xpsAttachedProperty.Name = xpsLocalNameAttribute;
                           xpsAttachedProperty.Value = xpsParser.CreateAttributeValue ();
                           xpsContentElement.AttachedProperties.Add (xpsAttachedProperty);
                       }
                   }
                   else
                   {
                       // Reached by any name that is neither in the table nor an attached
                       // property.
                       xpsParser.ThrowUnexpectedAttribute (xpsLocalNameAttribute, xpsParser.Prefix, XpsArcSegmentContent.ElementName, XpsArcSegmentContent.Namespace);
                   }
               }
           }

           //
           // Parse child elements
           //

           if (!isEmptyElement)
           {
               // Steps from the start tag to the first content node.
               xpsParser.MoveToNextElement ();

               while (xpsParser.IsStartElement ())
               {
                   XpsContentElement xpsChildContentElement = xpsParser.ParseContentElement ();

                   // The element takes no children. Each child is still parsed in full, so the
                   // parser moves past it, and is then reported as unexpected.
                   xpsParser.ThrowUnexpectedChildElement (xpsChildContentElement, XpsArcSegmentContent.ElementName, XpsArcSegmentContent.Namespace);
               }

               // The loop stops on the first node that is not a start tag; that node must be this
               // element's end tag.
               xpsParser.ThrowIfNotEndElement (XpsArcSegmentContent.ElementName, XpsArcSegmentContent.Namespace);
           }

           // Moves past the end tag, or past the self-closing tag when the element was empty, so
           // both shapes leave the parser in the same place.
           xpsParser.MoveToNextElement ();

           return xpsContentElement;
       }

       /// <summary>
       /// The namespace is taken from Namespace indexed by the serializer's document mode.
       /// Attributes follow in declaration order, then attached properties. No children are
       /// written, since this element holds none.
       /// </summary>
       protected override void Serialize (IXpsSerializer xpsSerializer)
       {
           xpsSerializer
           .WriteStartElement (XpsArcSegmentContent.ElementName, XpsArcSegmentContent.Namespace [xpsSerializer.DocumentMode])
           .WriteAttributeRequired (XpsNameTable.IsLargeArc, this.IsLargeArc)
           .WriteAttributeOptional (XpsNameTable.IsStroked, this.IsStroked)
           .WriteAttributeRequired (XpsNameTable.Point, this.Point)
           .WriteAttributeRequired (XpsNameTable.RotationAngle, this.RotationAngle)
           .WriteAttributeRequired (XpsNameTable.Size, this.Size)
           .WriteAttributeRequired (XpsNameTable.SweepDirection, this.SweepDirection)
           .WriteAttachedProperties (this.AttachedProperties)
           .WriteEndElement ();
       }
       #endregion // Pre-Generated code
   }
}
