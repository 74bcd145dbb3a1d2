/*
 * Models the Path.Clip property element of the XPS namespace, read by Parse from an IXpsDOMParser
 * and written back by Serialize. Parse accepts no plain attributes, keeps attached properties
 * unless the parser is set to skip them, and stores a child numbered 17 in PathGeometry; any other
 * child throws. Serialize emits the attached properties and then the children from
 * SerializeChildrenElements, inside tags whose namespace follows the serializer's document mode.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	using System.Collections.Generic;
	using System.Diagnostics;
	
	
	[DebuggerDisplay( "XpsPathClipContent" )]
	public class XpsPathClipContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// XpsPathContent.Parse matches this value in its case 42 to store the parsed element as
		/// its PathClip.
		/// </summary>
		public const int UniqueNumber = 42;
		public override int ContentNumber																					{ get { return UniqueNumber; } }
		
		static public readonly string ElementName = XpsNameTable.Path_Clip;

		static public readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		static public XpsPathClipContent Parse( IXpsDOMParser xpsParser )
		{
			xpsParser.ThrowIfNotElement( ElementName, Namespace );

			XpsPathClipContent Content = new XpsPathClipContent();

			// Captured before the attribute loop moves the parser, so the later branch still
			// reflects the element's own tag.
			bool IsEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( true /*XmlNamespace*/ ) )
			{
				string localName = xpsParser.LocalName;
				
				if ( IsAttachedProperty( localName ) )
				{
					// When SkipAttachedProperty is set, the attribute is passed over and nothing
					// is recorded.
					if ( xpsParser.SkipAttachedProperty == false )
					{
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
						
						// If a geometry child appears twice, the later one replaces the earlier
						// one.
						case 17:
							Content.PathGeometry =  ( XpsPathGeometryContent )childContent;
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement( childContent, ElementName, Namespace );
							break;
					}
				}
				
				xpsParser.ThrowIfNotEndElement( ElementName, Namespace );
			}
			
			// Leaves the parser past this element, which is the position the caller's child loop
			// expects when it next calls IsStartElement.
			xpsParser.MoveToNextElement();
			
			return Content;
		}

		protected override void Serialize( IXpsSerializer xpsSerializer )
		{
			xpsSerializer.WriteStartElement( ElementName, Namespace[xpsSerializer.DocumentMode] )
			             .WriteAttachedProperties( AttachedProperties )
			             .SerializeChildrenElements( this )
			             .WriteEndElement();
		}

		public XpsPathGeometryContent PathGeometry { get; set; }

		protected override bool HaveChildren()
		{
			// True when the base reports children or a geometry was parsed, so a self-closing
			// Path.Clip with no attached properties reports false unless the base says otherwise.
			return base.HaveChildren() || PathGeometry != null;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			yield return PathGeometry;
		}
	}
}
