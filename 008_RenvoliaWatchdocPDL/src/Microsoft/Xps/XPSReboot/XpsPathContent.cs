/*
 * Models an XPS Path element: Parse turns the current element of an IXpsDOMParser into an
 * XpsPathContent, and Serialize writes it back. Known attributes are routed through the static
 * AssignerActionByAttribute table, each setting one XpsAttributeValue property; other names are
 * kept as attached properties or rejected. Property-element children are matched by content number
 * and stored in six single-valued slots, which HaveChildren and EnumerateSpecialChildren expose to
 * the shared child serialization. Parse must start on the Path start tag and returns with the
 * parser moved past the whole element.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	
	
	[DebuggerDisplay( "XpsPathContent" )]
	public class XpsPathContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// Returned through ContentNumber so that a parent's switch can recognise a parsed Path.
		/// </summary>
		public const int UniqueNumber = 13;
		public override int ContentNumber																					{ get { return UniqueNumber; } }
		
		static public readonly string ElementName = XpsNameTable.Path;

		static public readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Maps an attribute local name to a setter that reads the current attribute with
		/// IsRequired false and stores it on the matching property. Parse looks names up here
		/// first, so a new attribute needs an entry here, a property and a write in Serialize to
		/// survive a round trip.
		/// </summary>
		static private readonly Dictionary<string, Action<XpsPathContent, IXpsDOMParser>> AssignerActionByAttribute = new Dictionary<string, Action<XpsPathContent, IXpsDOMParser>>() {
		
			 {
			 	XpsNameTable.AutomationProperties_HelpText,
			 	( elt, parser ) => elt.AutomationPropertiesHelpText = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.AutomationProperties_HelpText, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.AutomationProperties_Name,
			 	( elt, parser ) => elt.AutomationPropertiesName = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.AutomationProperties_Name, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.Clip,
			 	( elt, parser ) => elt.Clip = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.Clip, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.Data,
			 	( elt, parser ) => elt.Data = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.Data, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.Fill,
			 	( elt, parser ) => elt.Fill = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.Fill, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.FixedPage_NavigateUri,
			 	( elt, parser ) => elt.FixedPageNavigateUri = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.FixedPage_NavigateUri, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.Key,
			 	( elt, parser ) => elt.Key = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.Key, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.Name,
			 	( elt, parser ) => elt.Name = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.Name, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.Opacity,
			 	( elt, parser ) => elt.Opacity = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.Opacity, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.OpacityMask,
			 	( elt, parser ) => elt.OpacityMask = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.OpacityMask, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.RenderTransform,
			 	( elt, parser ) => elt.RenderTransform = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.RenderTransform, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.SnapsToDevicePixels,
			 	( elt, parser ) => elt.SnapsToDevicePixels = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.SnapsToDevicePixels, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.Stroke,
			 	( elt, parser ) => elt.Stroke = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.Stroke, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StrokeDashArray,
			 	( elt, parser ) => elt.StrokeDashArray = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StrokeDashArray, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StrokeDashCap,
			 	( elt, parser ) => elt.StrokeDashCap = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StrokeDashCap, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StrokeDashOffset,
			 	( elt, parser ) => elt.StrokeDashOffset = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StrokeDashOffset, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StrokeEndLineCap,
			 	( elt, parser ) => elt.StrokeEndLineCap = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StrokeEndLineCap, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StrokeLineJoin,
			 	( elt, parser ) => elt.StrokeLineJoin = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StrokeLineJoin, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StrokeMiterLimit,
			 	( elt, parser ) => elt.StrokeMiterLimit = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StrokeMiterLimit, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StrokeStartLineCap,
			 	( elt, parser ) => elt.StrokeStartLineCap = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StrokeStartLineCap, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StrokeThickness,
			 	( elt, parser ) => elt.StrokeThickness = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StrokeThickness, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.lang,
			 	( elt, parser ) => elt.Lang = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.lang, /*IsRequired=*/false )
			 }

		};

		static public XpsPathContent Parse( IXpsDOMParser xpsParser )
		{
			// Checks that the parser sits on a Path start tag in the XPS namespace before anything
			// is read.
			xpsParser.ThrowIfNotElement( ElementName, Namespace );

			XpsPathContent Content = new XpsPathContent();

			// Read before the attribute loop repositions the parser; for a self-closing Path the
			// whole child section below is skipped.
			bool IsEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( true /*XmlNamespace*/ ) )
			{
				string localName = xpsParser.LocalName;
				
				Action<XpsPathContent, IXpsDOMParser> action;
				// The table lookup runs before IsAttachedProperty, so a name listed in the table,
				// such as Fill, is always stored in its property and never treated as an attached
				// property.
				if ( AssignerActionByAttribute.TryGetValue( localName, out action ) ) {
					// The action reads the attribute the parser is on now, so it has to run before
					// the loop advances to the next attribute.
					action( Content, xpsParser );
				} else if ( IsAttachedProperty( localName ) ) {
					// With SkipAttachedProperty set, the attribute is passed over and not
					// recorded.
					if ( xpsParser.SkipAttachedProperty == false ) {
						XpsAttachedProperty AttachedProperty = new XpsAttachedProperty();
						
						// Only the local name is stored here, not the prefix.
						AttachedProperty.Name = localName;
						AttachedProperty.Value = xpsParser.CreateAttributeValue();
						
						Content.AttachedProperties.Add( AttachedProperty );
					}
				}
				else
				{
					// Any name that is neither in the table nor an attached property ends the
					// parse here.
					xpsParser.ThrowUnexpectedAttribute( localName, xpsParser.Prefix, ElementName, Namespace );
				}
			}

			if ( !IsEmptyElement )
			{
				// Steps off the start tag so that IsStartElement tests the first child or reaches
				// the end tag.
				xpsParser.MoveToNextElement();
				
				while ( xpsParser.IsStartElement() == true )
				{
					// The child is parsed in full before its type is checked, so an unexpected
					// element reaches ThrowUnexpectedChildElement as parsed content.
					XpsContentElement childContent = xpsParser.ParseContentElement();
					
					// Each case number equals the UniqueNumber of the class it casts to, for
					// example 42 for the clip, 49 for the data and 48 for the fill. A repeated
					// child overwrites the earlier one, and nothing here stops an attribute such
					// as Fill and a Path.Fill child from both being set.
					switch ( childContent.ContentNumber )
					{
						
						case 42:
							Content.PathClip =  ( XpsPathClipContent )childContent;
							break;
						case 49:
							Content.PathData =  ( XpsPathDataContent )childContent;
							break;
						case 48:
							Content.PathFill =  ( XpsPathFillContent )childContent;
							break;
						case 45:
							Content.PathOpacityMask =  ( XpsPathOpacityMaskContent )childContent;
							break;
						case 36:
							Content.PathRenderTransform =  ( XpsPathRenderTransformContent )childContent;
							break;
						case 50:
							Content.PathStroke =  ( XpsPathStrokeContent )childContent;
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement( childContent, ElementName, Namespace );
							break;
					}
				}
				
				// After the last child the parser has to be on the Path end tag.
				xpsParser.ThrowIfNotEndElement( ElementName, Namespace );
			}
			
			// Moves past the end tag, or past the self-closing tag when the element had no
			// children.
			xpsParser.MoveToNextElement();
			
			return Content;
		}

		protected override void Serialize( IXpsSerializer xpsSerializer )
		{
			// Attributes are written in this fixed order, whatever order they were read in. Key is
			// written under the resource-dictionary key namespace picked by the document mode and
			// Lang under the XML namespace; attached properties and then children follow.
			xpsSerializer.WriteStartElement( ElementName, Namespace[xpsSerializer.DocumentMode] )
			             .WriteAttributeOptional( XpsNameTable.AutomationProperties_HelpText, AutomationPropertiesHelpText )
			             .WriteAttributeOptional( XpsNameTable.AutomationProperties_Name, AutomationPropertiesName )
			             .WriteAttributeOptional( XpsNameTable.Clip, Clip )
			             .WriteAttributeOptional( XpsNameTable.Data, Data )
			             .WriteAttributeOptional( XpsNameTable.Fill, Fill )
			             .WriteAttributeOptional( XpsNameTable.FixedPage_NavigateUri, FixedPageNavigateUri )
			             .WriteAttributeOptional( XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key )
			             .WriteAttributeOptional( XpsNameTable.Name, Name )
			             .WriteAttributeOptional( XpsNameTable.Opacity, Opacity )
			             .WriteAttributeOptional( XpsNameTable.OpacityMask, OpacityMask )
			             .WriteAttributeOptional( XpsNameTable.RenderTransform, RenderTransform )
			             .WriteAttributeOptional( XpsNameTable.SnapsToDevicePixels, SnapsToDevicePixels )
			             .WriteAttributeOptional( XpsNameTable.Stroke, Stroke )
			             .WriteAttributeOptional( XpsNameTable.StrokeDashArray, StrokeDashArray )
			             .WriteAttributeOptional( XpsNameTable.StrokeDashCap, StrokeDashCap )
			             .WriteAttributeOptional( XpsNameTable.StrokeDashOffset, StrokeDashOffset )
			             .WriteAttributeOptional( XpsNameTable.StrokeEndLineCap, StrokeEndLineCap )
			             .WriteAttributeOptional( XpsNameTable.StrokeLineJoin, StrokeLineJoin )
			             .WriteAttributeOptional( XpsNameTable.StrokeMiterLimit, StrokeMiterLimit )
			             .WriteAttributeOptional( XpsNameTable.StrokeStartLineCap, StrokeStartLineCap )
			             .WriteAttributeOptional( XpsNameTable.StrokeThickness, StrokeThickness )
			             .WriteAttributeOptional( XpsNameTable.lang, XpsXmlNamespaces.Xml, Lang )
			             .WriteAttachedProperties( AttachedProperties )
			             .SerializeChildrenElements( this )
			             .WriteEndElement();
		}
		
		/// <summary>
		/// Each XpsAttributeValue property stays null unless its attribute was present when the
		/// element was parsed.
		/// </summary>
		public XpsAttributeValue AutomationPropertiesHelpText { get; set; }

		public XpsAttributeValue AutomationPropertiesName { get; set; }

		public XpsAttributeValue Clip { get; set; }

		public XpsAttributeValue Data { get; set; }

		public XpsAttributeValue Fill { get; set; }

		public XpsAttributeValue FixedPageNavigateUri { get; set; }

		public XpsAttributeValue Key { get; set; }

		public XpsAttributeValue Name { get; set; }

		public XpsAttributeValue Opacity { get; set; }

		public XpsAttributeValue OpacityMask { get; set; }

		public XpsAttributeValue RenderTransform { get; set; }

		public XpsAttributeValue SnapsToDevicePixels { get; set; }

		public XpsAttributeValue Stroke { get; set; }

		public XpsAttributeValue StrokeDashArray { get; set; }

		public XpsAttributeValue StrokeDashCap { get; set; }

		public XpsAttributeValue StrokeDashOffset { get; set; }

		public XpsAttributeValue StrokeEndLineCap { get; set; }

		public XpsAttributeValue StrokeLineJoin { get; set; }

		public XpsAttributeValue StrokeMiterLimit { get; set; }

		public XpsAttributeValue StrokeStartLineCap { get; set; }

		public XpsAttributeValue StrokeThickness { get; set; }

		public XpsAttributeValue Lang { get; set; }

		/// <summary>
		/// These slots are filled from Path.* property-element children; a slot stays null when its
		/// child was absent.
		/// </summary>
		public XpsPathClipContent PathClip { get; set; }

		public XpsPathDataContent PathData { get; set; }

		public XpsPathFillContent PathFill { get; set; }

		public XpsPathOpacityMaskContent PathOpacityMask { get; set; }

		public XpsPathRenderTransformContent PathRenderTransform { get; set; }

		public XpsPathStrokeContent PathStroke { get; set; }

		/// <summary>
		/// True when the base has children or any of the six slots is set; for example, a Path with
		/// only a Path.Data child returns true.
		/// </summary>
		protected override bool HaveChildren()
		{
			return base.HaveChildren() || PathClip != null || PathData != null || PathFill != null || PathOpacityMask != null 
			       || PathRenderTransform != null || PathStroke != null;
		}

		/// <summary>
		/// The yield order is fixed as render transform, clip, opacity mask, fill, stroke, data (the
		/// schema's order), whatever the read order was. Unset slots yield null.
		/// </summary>
		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren() {
			yield return PathRenderTransform;
			yield return PathClip;
			yield return PathOpacityMask;
			yield return PathFill;
			yield return PathStroke;
			yield return PathData;
		}
	}
}
