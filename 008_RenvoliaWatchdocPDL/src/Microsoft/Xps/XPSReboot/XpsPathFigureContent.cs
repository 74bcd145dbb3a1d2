/*
 * Models an XPS PathFigure element. Parse sets IsClosed, IsFilled and StartPoint through the
 * AssignerActionByAttribute table, keeps attached properties unless they are skipped, and rejects
 * other attributes. It appends each child numbered 19 to 22 to the inherited Children list in
 * document order and throws on any other child. Serialize writes the three attributes, the
 * attached properties and the children, with the namespace chosen by the serializer's document
 * mode. Unlike the Path.* property elements, this element keeps an open-ended ordered child list
 * instead of fixed slots.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	
	
	[DebuggerDisplay( "XpsPathFigureContent" )]
	public class XpsPathFigureContent : XpsContentWithChildrenElement
	{
		public const int UniqueNumber = 18;
		public override int ContentNumber																					{ get { return UniqueNumber; } }
		
		static public readonly string ElementName = XpsNameTable.PathFigure;

		static public readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Every entry reads its attribute with IsRequired false, so a PathFigure without
		/// StartPoint still parses and leaves StartPoint null.
		/// </summary>
		static private readonly Dictionary<string, Action<XpsPathFigureContent, IXpsDOMParser>> AssignerActionByAttribute = new Dictionary<string, Action<XpsPathFigureContent, IXpsDOMParser>>() {
		
			 {
			 	XpsNameTable.IsClosed,
			 	( elt, parser ) => elt.IsClosed = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.IsClosed, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.IsFilled,
			 	( elt, parser ) => elt.IsFilled = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.IsFilled, /*IsRequired=*/false )
			 },
			 {
			 	XpsNameTable.StartPoint,
			 	( elt, parser ) => elt.StartPoint = parser.CreateAttributeValue( Namespace, ElementName 
			 	                             , XpsNameTable.StartPoint, /*IsRequired=*/false )
			 }

		};

		static public XpsPathFigureContent Parse( IXpsDOMParser xpsParser )
		{
			xpsParser.ThrowIfNotElement( ElementName, Namespace );

			XpsPathFigureContent Content = new XpsPathFigureContent();

			// Captured before the attribute loop moves the parser, so a self-closing PathFigure
			// ends with an empty Children list.
			bool IsEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( true /*XmlNamespace*/ ) )
			{
				string localName = xpsParser.LocalName;
				
				Action<XpsPathFigureContent, IXpsDOMParser> action;
				// Table names are matched before attached properties are considered.
				if ( AssignerActionByAttribute.TryGetValue( localName, out action ) ) {
					action( Content, xpsParser );
				} else if ( IsAttachedProperty( localName ) ) {
					if ( xpsParser.SkipAttachedProperty == false ) {
						XpsAttachedProperty AttachedProperty = new XpsAttachedProperty();
						
						AttachedProperty.Name = localName;
						AttachedProperty.Value = xpsParser.CreateAttributeValue();
						
						Content.AttachedProperties.Add( AttachedProperty );
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute( localName, xpsParser.Prefix, ElementName, Namespace );
				}
			}

			if ( !IsEmptyElement )
			{
				xpsParser.MoveToNextElement();
				
				while ( xpsParser.IsStartElement() == true )
				{
					XpsContentElement childContent = xpsParser.ParseContentElement();
					
					switch ( childContent.ContentNumber )
					{
						
						// The four accepted numbers share one action, and repeats are all kept.
						// For example, two children numbered 20 followed by one numbered 19 give
						// Children a count of 3, in that order.
						case 20:
							Content.Children.Add( childContent );
							break;
						case 21:
							Content.Children.Add( childContent );
							break;
						case 19:
							Content.Children.Add( childContent );
							break;
						case 22:
							Content.Children.Add( childContent );
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement( childContent, ElementName, Namespace );
							break;
					}
				}
				
				xpsParser.ThrowIfNotEndElement( ElementName, Namespace );
			}
			
			// Moves past the end tag, or past the self-closing tag, so the parent's loop continues
			// with the next sibling.
			xpsParser.MoveToNextElement();
			
			return Content;
		}

		protected override void Serialize( IXpsSerializer xpsSerializer )
		{
			// StartPoint goes through WriteAttributeRequired, while IsClosed and IsFilled use the
			// optional writer; the parse side does not enforce StartPoint.
			xpsSerializer.WriteStartElement( ElementName, Namespace[xpsSerializer.DocumentMode] )
			             .WriteAttributeOptional( XpsNameTable.IsClosed, IsClosed )
			             .WriteAttributeOptional( XpsNameTable.IsFilled, IsFilled )
			             .WriteAttributeRequired( XpsNameTable.StartPoint, StartPoint )
			             .WriteAttachedProperties( AttachedProperties )
			             .SerializeChildrenElements( this )
			             .WriteEndElement();
		}
		
		public XpsAttributeValue IsClosed { get; set; }

		public XpsAttributeValue IsFilled { get; set; }

		public XpsAttributeValue StartPoint { get; set; }
	}
}
