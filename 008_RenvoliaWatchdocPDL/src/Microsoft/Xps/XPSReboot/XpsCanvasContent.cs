/*
 * Reads and writes a canvas element with eleven optional attributes, four single-instance slots
 * (clip, opacity mask, render transform, resources) and an ordered list of nested canvases, paths
 * and glyphs. Parse sets attributes through a static name-to-action table and falls back to
 * attached properties. It then sends each parsed child, by its content number, either to a slot or
 * to the Children list. Serialize writes the attributes in a fixed order whatever the input order,
 * then attached properties, then the children through SerializeChildrenElements. Nested canvases
 * are parsed through ParseContentElement, so canvases can nest to any depth.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
   // Xps :: CanvasContent
   [DebuggerDisplay ("XpsCanvasContent")]
   public class XpsCanvasContent : XpsContentWithChildrenElement
   {
       //-------------
       // CONSTRUCTOR
       //-------------
       public XpsCanvasContent ()
       {
       }

       #region Pre-Generated code: ContentModel = InterleavingList, HasSpecialChilds = True, HasChilds = True, HasWildChildsToBeRemoved = False
       /// <summary>
       /// Used by a parent's switch and also by this class's own switch, where a nested canvas is
       /// added to Children.
       /// </summary>
       public const int UniqueNumber = 14;

       public static readonly string ElementName = XpsNameTable.Canvas;
       public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

       /// <summary>
       /// Maps an attribute local name to a parse-and-assign action. The static constructor builds
       /// it once; after that it is only read and is shared by all instances. Names in it are
       /// matched before the attached-property check in Parse.
       /// </summary>
       private static readonly Dictionary<string, Action<XpsCanvasContent, IXpsDOMParser>> AssignerActionByAttribute
       = new Dictionary<string, Action<XpsCanvasContent, IXpsDOMParser>> ();

       /// <summary>
       /// Eleven registrations, one for each optional attribute. Dictionary.Add throws on a
       /// repeated key, so adding a name twice would make type initialisation fail.
       /// </summary>
       static XpsCanvasContent ()
       {
           AssignerActionByAttribute.Add (XpsNameTable.AutomationProperties_HelpText,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.AutomationPropertiesHelpText = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.AutomationProperties_HelpText, false));
           AssignerActionByAttribute.Add (XpsNameTable.AutomationProperties_Name,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.AutomationPropertiesName = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.AutomationProperties_Name, false));
           AssignerActionByAttribute.Add (XpsNameTable.Clip,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.Clip = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.Clip, false));
           AssignerActionByAttribute.Add (XpsNameTable.FixedPage_NavigateUri,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.FixedPageNavigateUri = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.FixedPage_NavigateUri, false));
           // Matched by bare local name. The namespace plays no part in this lookup; it is used
           // only when Serialize writes the attribute.
           AssignerActionByAttribute.Add (XpsNameTable.Key,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.Key = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.Key, false));
           AssignerActionByAttribute.Add (XpsNameTable.Name,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.Name = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.Name, false));
           AssignerActionByAttribute.Add (XpsNameTable.Opacity,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.Opacity = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.Opacity, false));
           AssignerActionByAttribute.Add (XpsNameTable.OpacityMask,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.OpacityMask = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.OpacityMask, false));
           AssignerActionByAttribute.Add (XpsNameTable.RenderOptions_EdgeMode,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.RenderOptionsEdgeMode = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.RenderOptions_EdgeMode, false));
           AssignerActionByAttribute.Add (XpsNameTable.RenderTransform,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.RenderTransform = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.RenderTransform, false));
           // Matched by local name only. Serialize writes this attribute back in the XML
           // namespace.
           AssignerActionByAttribute.Add (XpsNameTable.lang,
                   (XpsCanvasContent elt, IXpsDOMParser parser) => elt.Lang = parser.CreateAttributeValue (XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsNameTable.lang, false));
       }

       public override int ContentNumber { get { return XpsCanvasContent.UniqueNumber; } }

       // Optional Attribute: AutomationProperties_HelpText [string]
       public XpsAttributeValue AutomationPropertiesHelpText { get; set; }

       // Optional Attribute: AutomationProperties_Name [string]
       public XpsAttributeValue AutomationPropertiesName { get; set; }

       // Optional Attribute: Clip [string]
       public XpsAttributeValue Clip { get; set; }

       // Optional Attribute: FixedPage.NavigateUri [string]
       public XpsAttributeValue FixedPageNavigateUri { get; set; }

       // Optional Attribute: x:Key [string]
       public XpsAttributeValue Key { get; set; }

       // Optional Attribute: Name [string]
       public XpsAttributeValue Name { get; set; }

       // Optional Attribute: Opacity [Double] defaultValue="1.0"
       public XpsAttributeValue Opacity { get; set; }

       // Optional Attribute: OpacityMask [string]
       public XpsAttributeValue OpacityMask { get; set; }

       // Optional Attribute: RenderOptions.EdgeMode [String] defaultValue="Aliased"
       public XpsAttributeValue RenderOptionsEdgeMode { get; set; }

       // Optional Attribute: RenderTransform [string]
       public XpsAttributeValue RenderTransform { get; set; }

       // Optional Attribute: lang [StringTable]
       public XpsAttributeValue Lang { get; set; }

       // Special childs :  CanvasClip   
       public XpsCanvasClipContent CanvasClip { get; set; }

       // Special childs :  CanvasOpacityMask   
       public XpsCanvasOpacityMaskContent CanvasOpacityMask { get; set; }

       // Special childs :  CanvasRenderTransform   
       public XpsCanvasRenderTransformContent CanvasRenderTransform { get; set; }

       // Special childs :  CanvasResources   
       public XpsCanvasResourcesContent CanvasResources { get; set; }

       /// <summary>
       /// Needs the parser on a canvas start tag and leaves it after the end tag. Attributes, slots
       /// and list children are set only when they appear in the input. An empty canvas therefore
       /// returns with every attribute and slot null and nothing added to Children.
       /// </summary>
       public static XpsCanvasContent Parse (IXpsDOMParser xpsParser)
       {
           //
           // Parse start element
           //

           xpsParser.ThrowIfNotElement (XpsCanvasContent.ElementName, XpsCanvasContent.Namespace);

           XpsCanvasContent xpsContentElement = new XpsCanvasContent ();
           // Captured on the start tag, before the attribute loop moves the parser. It decides
           // whether a child section is read at all.
           System.Boolean isEmptyElement = xpsParser.IsEmptyElement;

           //
           // Parse attributes
           //

           while (xpsParser.MoveToNextAttribute (true))
           {
               String xpsLocalNameAttribute = xpsParser.LocalName;

               Action<XpsCanvasContent, IXpsDOMParser> parserAssignerAction;

               // For a known name the action parses the value and stores it on the new canvas.
               if (AssignerActionByAttribute.TryGetValue (xpsLocalNameAttribute, out parserAssignerAction))
               {
                   parserAssignerAction (xpsContentElement, xpsParser);
               }
               else
               {
                   // An unknown name is kept as an attached property, unless the parser is set to
                   // skip attached properties.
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
                       // Reached by any name that is neither declared nor an attached property.
                       xpsParser.ThrowUnexpectedAttribute (xpsLocalNameAttribute, xpsParser.Prefix, XpsCanvasContent.ElementName, XpsCanvasContent.Namespace);
                   }
               }
           }

           //
           // Parse child elements
           //

           if (!isEmptyElement)
           {
               // Steps from the start tag to the first child node.
               xpsParser.MoveToNextElement ();

               while (xpsParser.IsStartElement ())
               {
                   // Each turn takes in one complete child element, so the next IsStartElement
                   // check looks at the following sibling.
                   XpsContentElement xpsChildContentElement = xpsParser.ParseContentElement ();

                   // The four wrapper kinds go to their slots and the three drawable kinds go to
                   // Children. Case labels are compile-time constants, so two of these classes
                   // sharing a number would stop this switch from compiling.
                   switch (xpsChildContentElement.ContentNumber)
                   {
                       // special childs

                       case XpsCanvasClipContent.UniqueNumber:
                           // A second CanvasClip in the input replaces the first. The same holds
                           // for the other three slots.
                           xpsContentElement.CanvasClip = (XpsCanvasClipContent)xpsChildContentElement;
                           break;
                       case XpsCanvasOpacityMaskContent.UniqueNumber:
                           xpsContentElement.CanvasOpacityMask = (XpsCanvasOpacityMaskContent)xpsChildContentElement;
                           break;
                       case XpsCanvasRenderTransformContent.UniqueNumber:
                           xpsContentElement.CanvasRenderTransform = (XpsCanvasRenderTransformContent)xpsChildContentElement;
                           break;
                       case XpsCanvasResourcesContent.UniqueNumber:
                           xpsContentElement.CanvasResources = (XpsCanvasResourcesContent)xpsChildContentElement;
                           break;
                       // Nested canvases, paths and glyphs share Children in source order. For
                       // example, Path, Canvas, Glyphs in the input stay Path, Canvas, Glyphs in
                       // the list.
                       case XpsCanvasContent.UniqueNumber:
                           xpsContentElement.Children.Add (xpsChildContentElement);
                           break;
                       case XpsPathContent.UniqueNumber:
                           xpsContentElement.Children.Add (xpsChildContentElement);
                           break;
                       case XpsGlyphsContent.UniqueNumber:
                           xpsContentElement.Children.Add (xpsChildContentElement);
                           break;

                       default:
                           // Any other element kind is reported as unexpected, after it has been
                           // parsed.
                           xpsParser.ThrowUnexpectedChildElement (xpsChildContentElement, XpsCanvasContent.ElementName, XpsCanvasContent.Namespace);
                           break;
                   }
               }

               // The loop stops on the first node that is not a start tag, and that node must be
               // the canvas end tag.
               xpsParser.ThrowIfNotEndElement (XpsCanvasContent.ElementName, XpsCanvasContent.Namespace);
           }

           // Leaves the parser on the node after the canvas for the caller.
           xpsParser.MoveToNextElement ();

           return xpsContentElement;
       }

       protected override void Serialize (IXpsSerializer xpsSerializer)
       {
           // The output attribute order is set by this chain, not by the input. Only Key and lang
           // get an explicit namespace: the resource-dictionary key namespace for the current
           // document mode, and the XML namespace.
           xpsSerializer
           .WriteStartElement (XpsCanvasContent.ElementName, XpsCanvasContent.Namespace [xpsSerializer.DocumentMode])
           .WriteAttributeOptional (XpsNameTable.AutomationProperties_HelpText, this.AutomationPropertiesHelpText)
           .WriteAttributeOptional (XpsNameTable.AutomationProperties_Name, this.AutomationPropertiesName)
           .WriteAttributeOptional (XpsNameTable.Clip, this.Clip)
           .WriteAttributeOptional (XpsNameTable.FixedPage_NavigateUri, this.FixedPageNavigateUri)
           .WriteAttributeOptional (XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey [xpsSerializer.DocumentMode], this.Key)
           .WriteAttributeOptional (XpsNameTable.Name, this.Name)
           .WriteAttributeOptional (XpsNameTable.Opacity, this.Opacity)
           .WriteAttributeOptional (XpsNameTable.OpacityMask, this.OpacityMask)
           .WriteAttributeOptional (XpsNameTable.RenderOptions_EdgeMode, this.RenderOptionsEdgeMode)
           .WriteAttributeOptional (XpsNameTable.RenderTransform, this.RenderTransform)
           .WriteAttributeOptional (XpsNameTable.lang, XpsXmlNamespaces.Xml, this.Lang)
           .WriteAttachedProperties (this.AttachedProperties)
           .SerializeChildrenElements (this)
           .WriteEndElement ();
       }
       /// <summary>
       /// True when any of the four slots is set, in addition to what the base reports.
       /// EnumerateSpecialChildren yields the four slots in a fixed order (resources, render
       /// transform, clip, opacity mask: the schema's), whatever their source order, and yields
       /// null for unset ones. A new slot needs a property, a parse case, a term here and an entry there.
       /// </summary>
       protected override bool HaveChildren ()
       {
           return base.HaveChildren ()        // Attribute : CanvasClip
           || this.CanvasClip != null         // Attribute : CanvasOpacityMask
           || this.CanvasOpacityMask != null         // Attribute : CanvasRenderTransform
           || this.CanvasRenderTransform != null         // Attribute : CanvasResources
           || this.CanvasResources != null;
       }
       // Enumerate childs
       protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren ()
       {
           // Attribute : CanvasResources
           yield return this.CanvasResources;
           // Attribute : CanvasRenderTransform
           yield return this.CanvasRenderTransform;
           // Attribute : CanvasClip
           yield return this.CanvasClip;
           // Attribute : CanvasOpacityMask
           yield return this.CanvasOpacityMask;
       }
       #endregion // Pre-Generated code
   }
}
