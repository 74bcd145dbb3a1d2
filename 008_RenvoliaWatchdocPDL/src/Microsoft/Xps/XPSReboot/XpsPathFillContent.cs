/*
 * Models the Path.Fill property element in the XPS namespace. Parse accepts only attached-property
 * attributes and appends each child with content number 7 to 11 to the inherited Children list,
 * keeping document order and duplicates; any other child throws. Serialize writes the attached
 * properties and then those children inside tags whose namespace depends on the document mode.
 */
namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	using System.Diagnostics;
	
	
	[DebuggerDisplay( "XpsPathFillContent" )]
	public class XpsPathFillContent : XpsContentWithChildrenElement
	{
		/// <summary>
		/// XpsPathContent.Parse stores a parsed element with this number as its PathFill, in its
		/// case 48.
		/// </summary>
		public const int UniqueNumber = 48;
		public override int ContentNumber																					{ get { return UniqueNumber; } }
		
		static public readonly string ElementName = XpsNameTable.Path_Fill;

		static public readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		static public XpsPathFillContent Parse( IXpsDOMParser xpsParser )
		{
			xpsParser.ThrowIfNotElement( ElementName, Namespace );

			XpsPathFillContent Content = new XpsPathFillContent();

			bool IsEmptyElement = xpsParser.IsEmptyElement;

			while ( xpsParser.MoveToNextAttribute( true /*XmlNamespace*/ ) )
			{
				string localName = xpsParser.LocalName;
				
				if ( IsAttachedProperty( localName ) )
				{
					// With SkipAttachedProperty set, the attached property is dropped.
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
						
						// Cases 7 to 11 all append, and none is stored in a slot, so two fill
						// children both survive. For example, children numbered 8 then 7 give
						// Children in that order, 8 and then 7.
						case 8:
							Content.Children.Add( childContent );
							break;
						case 10:
							Content.Children.Add( childContent );
							break;
						case 11:
							Content.Children.Add( childContent );
							break;
						case 7:
							Content.Children.Add( childContent );
							break;
						case 9:
							Content.Children.Add( childContent );
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement( childContent, ElementName, Namespace );
							break;
					}
				}
				
				xpsParser.ThrowIfNotEndElement( ElementName, Namespace );
			}
			
			// Moves past the end tag, or past the self-closing tag when the element was empty.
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
	}
}
