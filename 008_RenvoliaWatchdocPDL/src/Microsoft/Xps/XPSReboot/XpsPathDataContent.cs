/*
 * Models the Path.Data property element in the XPS namespace. Parse reads it from an
 * IXpsDOMParser, allowing only attached-property attributes and one child slot, PathGeometry,
 * filled by content number 17. Serialize writes the attached properties and that child back, with
 * the namespace chosen by document mode. The parsing steps mirror the Path.Clip element and differ
 * only in element name and content number.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	using System.Collections.Generic;
	using System.Diagnostics;
	
	
	[DebuggerDisplay( "XpsPathDataContent" )]
	public class XpsPathDataContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// XpsPathContent.Parse stores the parsed element as its PathData when its case 49 sees
		/// this number.
		/// </summary>
		public const int UniqueNumber = 49;
		public override int ContentNumber																					{ get { return UniqueNumber; } }
		
		static public readonly string ElementName = XpsNameTable.Path_Data;

		static public readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		static public XpsPathDataContent Parse( IXpsDOMParser xpsParser )
		{
			xpsParser.ThrowIfNotElement( ElementName, Namespace );

			XpsPathDataContent Content = new XpsPathDataContent();

			bool IsEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( true /*XmlNamespace*/ ) )
			{
				string localName = xpsParser.LocalName;
				
				if ( IsAttachedProperty( localName ) )
				{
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
					// A Path.Data with any plain attribute that is not an attached property fails
					// here.
					xpsParser.ThrowUnexpectedAttribute( localName, xpsParser.Prefix, ElementName, Namespace );
				}
			}

			// A self-closing Path.Data skips child parsing and leaves PathGeometry null, so
			// HaveChildren then depends only on the base.
			if ( !IsEmptyElement )
			{
				xpsParser.MoveToNextElement();
				
				while ( xpsParser.IsStartElement() == true )
				{
					XpsContentElement childContent = xpsParser.ParseContentElement();
					
					switch ( childContent.ContentNumber )
					{
						
						// A second geometry child replaces the first.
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
			return base.HaveChildren() || PathGeometry != null;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// Yields a single item, which is null when no geometry was parsed.
			yield return PathGeometry;
		}
	}
}
