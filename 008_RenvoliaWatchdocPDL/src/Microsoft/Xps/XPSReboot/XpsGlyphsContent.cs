/*
 * Parses and serializes a Glyphs element with twenty known attributes, any attached properties,
 * and up to four property-element children: clip, fill, opacity mask and render transform. Parse
 * sends each attribute through a static name-to-setter table and routes each child by its
 * ContentNumber into a typed slot. The child classes' own Parse methods leave the parser on the
 * next sibling, which is what lets this loop simply re-test IsStartElement. Serialize writes the
 * stored values back, and HaveChildren plus EnumerateSpecialChildren expose the four slots as
 * base-class overrides.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	[DebuggerDisplay("XpsGlyphsContent")]
	public class XpsGlyphsContent : XpsContentWithSpecificChildrenElement
	{
		public const int			UniqueNumber =	12;
		public static readonly string		ElementName =	XpsNameTable.Glyphs;
		public static readonly XpsXmlNamespace	Namespace =	XpsXmlNamespaces.Xps;

		/// <summary>
		/// Shared by every Parse call and only read through TryGetValue; each entry stores the
		/// parsed value in the property of the same name. Adding an attribute therefore means a row
		/// here, a property below and a write in Serialize. For example, the XpsNameTable.lang
		/// entry fills Lang and FixedPage_NavigateUri fills FixedPageNavigateUri.
		/// </summary>
		static readonly Dictionary<string , System.Action<XpsGlyphsContent , IXpsDOMParser>> AssignerActionByAttribute =
			new Dictionary<string, System.Action<XpsGlyphsContent , IXpsDOMParser>>()
				{
					{XpsNameTable.BidiLevel , (elt , parser) => elt.BidiLevel = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.BidiLevel)},
					{XpsNameTable.CaretStops , (elt , parser) => elt.CaretStops = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.CaretStops)},
					{XpsNameTable.Clip , (elt , parser) => elt.Clip = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Clip)},
					{XpsNameTable.DeviceFontName , (elt , parser) => elt.DeviceFontName = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.DeviceFontName)},
					{XpsNameTable.Fill , (elt , parser) => elt.Fill = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Fill)},
					{XpsNameTable.FixedPage_NavigateUri , (elt , parser) => elt.FixedPageNavigateUri = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.FixedPage_NavigateUri)},
					{XpsNameTable.FontRenderingEmSize , (elt , parser) => elt.FontRenderingEmSize = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.FontRenderingEmSize)},
					{XpsNameTable.FontUri , (elt , parser) => elt.FontUri = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.FontUri)},
					{XpsNameTable.Indices , (elt , parser) => elt.Indices = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Indices)},
					{XpsNameTable.IsSideways , (elt , parser) => elt.IsSideways = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.IsSideways)},
					{XpsNameTable.Key , (elt , parser) => elt.Key = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Key)},
					{XpsNameTable.Name , (elt , parser) => elt.Name = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Name)},
					{XpsNameTable.Opacity , (elt , parser) => elt.Opacity = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Opacity)},
					{XpsNameTable.OpacityMask , (elt , parser) => elt.OpacityMask = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.OpacityMask)},
					{XpsNameTable.OriginX , (elt , parser) => elt.OriginX = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.OriginX)},
					{XpsNameTable.OriginY , (elt , parser) => elt.OriginY = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.OriginY)},
					{XpsNameTable.RenderTransform , (elt , parser) => elt.RenderTransform = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.RenderTransform)},
					{XpsNameTable.StyleSimulations , (elt , parser) => elt.StyleSimulations = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.StyleSimulations)},
					{XpsNameTable.UnicodeString , (elt , parser) => elt.UnicodeString = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.UnicodeString)},
					{XpsNameTable.lang , (elt , parser) => elt.Lang = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.lang)}
				};

		public override		int	ContentNumber
		{
			get { return UniqueNumber; }
		}

		static public XpsGlyphsContent	Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName , Namespace);
			// Node -> Attributes
			XpsGlyphsContent	xpsGlyphsContent = new XpsGlyphsContent();
			// Read before the attributes are visited, since the loop moves the parser off the
			// element node.
			bool	isEmptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string	attributeName = xpsParser.LocalName;

				System.Action<XpsGlyphsContent , IXpsDOMParser>	assignerAction;
				// Known Glyphs attributes are matched first, so a name present in the table never
				// reaches the attached-property test below.
				if (AssignerActionByAttribute.TryGetValue(attributeName, out assignerAction))
				{
					assignerAction(xpsGlyphsContent, xpsParser);
					continue;
				}

				if (XpsContentElement.IsAttachedProperty(attributeName))
				{
					// When the parser is set to skip attached properties, the attribute is still
					// passed over but nothing is stored, so Serialize has nothing to write back
					// for it.
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty	xpsAttachedProperty = new XpsAttachedProperty();
						xpsAttachedProperty.Name = attributeName;
						xpsAttachedProperty.Value = xpsParser.CreateAttributeValue();
						xpsGlyphsContent.AttachedProperties.Add(xpsAttachedProperty);
					}
					continue;
				}
				// Any attribute that is neither a known Glyphs attribute nor an attached property
				// ends up here.
				xpsParser.ThrowUnexpectedAttribute(attributeName , xpsParser.Prefix, ElementName , Namespace);
			}
			if (!isEmptyElement)
			{
				// Node -> Children
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement	xpsContentElement = xpsParser.ParseContentElement();
					int	contentNumber = xpsContentElement.ContentNumber;
					// Each recognized child type fills one slot, and a repeated child overwrites
					// the earlier one. For example, an XpsGlyphsFillContent child followed by an
					// XpsGlyphsRenderTransformContent child sets GlyphsFill, then
					// GlyphsRenderTransform, and leaves GlyphsClip and GlyphsOpacityMask null.
					if (contentNumber == XpsGlyphsClipContent.UniqueNumber)
					{
						xpsGlyphsContent.GlyphsClip = (XpsGlyphsClipContent)xpsContentElement;
						continue;
					}
					if (contentNumber == XpsGlyphsFillContent.UniqueNumber)
					{
						xpsGlyphsContent.GlyphsFill = (XpsGlyphsFillContent)xpsContentElement;
						continue;
					}
					if (contentNumber == XpsGlyphsOpacityMaskContent.UniqueNumber)
					{
						xpsGlyphsContent.GlyphsOpacityMask = (XpsGlyphsOpacityMaskContent)xpsContentElement;
						continue;
					}
					if (contentNumber == XpsGlyphsRenderTransformContent.UniqueNumber)
					{
						xpsGlyphsContent.GlyphsRenderTransform = (XpsGlyphsRenderTransformContent)xpsContentElement;
						continue;
					}
					xpsParser.ThrowUnexpectedChildElement(xpsContentElement , ElementName , Namespace);
				}
				// Reached once the next node is no longer a start element; that node must be this
				// element's end tag.
				xpsParser.ThrowIfNotEndElement(ElementName , Namespace);
			}
			// Advances past the end tag, or past the empty element, so the parent's child loop
			// sees the next sibling.
			xpsParser.MoveToNextElement();
			return xpsGlyphsContent;
		}
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// FontRenderingEmSize, FontUri, OriginX and OriginY go through WriteAttributeRequired
			// and the rest through WriteAttributeOptional, though Parse accepts an element lacking
			// any of them. Key is written in the resource-dictionary key namespace for the
			// document mode and Lang in the XML namespace, while the element uses the namespace
			// Namespace maps that mode to. Attached properties follow the attributes, and children
			// come last.
			xpsSerializer.WriteStartElement(ElementName , Namespace[xpsSerializer.DocumentMode])
			.WriteAttributeOptional(XpsNameTable.BidiLevel , BidiLevel)
			.WriteAttributeOptional(XpsNameTable.CaretStops , CaretStops)
			.WriteAttributeOptional(XpsNameTable.Clip , Clip)
			.WriteAttributeOptional(XpsNameTable.DeviceFontName , DeviceFontName)
			.WriteAttributeOptional(XpsNameTable.Fill , Fill)
			.WriteAttributeOptional(XpsNameTable.FixedPage_NavigateUri , FixedPageNavigateUri)
			.WriteAttributeRequired(XpsNameTable.FontRenderingEmSize , FontRenderingEmSize)
			.WriteAttributeRequired(XpsNameTable.FontUri , FontUri)
			.WriteAttributeOptional(XpsNameTable.Indices , Indices)
			.WriteAttributeOptional(XpsNameTable.IsSideways , IsSideways)
			.WriteAttributeOptional(XpsNameTable.Key , XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key)
			.WriteAttributeOptional(XpsNameTable.Name , Name)
			.WriteAttributeOptional(XpsNameTable.Opacity , Opacity)
			.WriteAttributeOptional(XpsNameTable.OpacityMask , OpacityMask)
			.WriteAttributeRequired(XpsNameTable.OriginX , OriginX)
			.WriteAttributeRequired(XpsNameTable.OriginY , OriginY)
			.WriteAttributeOptional(XpsNameTable.RenderTransform , RenderTransform)
			.WriteAttributeOptional(XpsNameTable.StyleSimulations , StyleSimulations)
			.WriteAttributeOptional(XpsNameTable.UnicodeString , UnicodeString)
			.WriteAttributeOptional(XpsNameTable.lang, XpsXmlNamespaces.Xml, Lang)
			.WriteAttachedProperties(AttachedProperties)
			.SerializeChildrenElements(this)
			.WriteEndElement();
		}

		// Attribute Property
		public XpsAttributeValue	BidiLevel { get; set; }
		/// <summary>
		/// Like BidiLevel, each of these stays null unless its attribute was parsed or a caller set
		/// it.
		/// </summary>
		public XpsAttributeValue	CaretStops { get; set; }
		public XpsAttributeValue	Clip { get; set; }
		public XpsAttributeValue	DeviceFontName { get; set; }
		public XpsAttributeValue	Fill { get; set; }
		public XpsAttributeValue	FixedPageNavigateUri { get; set; }
		public XpsAttributeValue	FontRenderingEmSize { get; set; }
		public XpsAttributeValue	FontUri { get; set; }
		public XpsAttributeValue	Indices { get; set; }
		public XpsAttributeValue	IsSideways { get; set; }
		public XpsAttributeValue	Key { get; set; }
		public XpsAttributeValue	Name { get; set; }
		public XpsAttributeValue	Opacity { get; set; }
		public XpsAttributeValue	OpacityMask { get; set; }
		public XpsAttributeValue	OriginX { get; set; }
		public XpsAttributeValue	OriginY { get; set; }
		public XpsAttributeValue	RenderTransform { get; set; }
		public XpsAttributeValue	StyleSimulations { get; set; }
		public XpsAttributeValue	UnicodeString { get; set; }
		public XpsAttributeValue	Lang { get; set; }

		// Child Property
		public XpsGlyphsClipContent			GlyphsClip { get; set; }
		/// <summary>
		/// Like GlyphsClip, these slots stay null when the matching child was absent.
		/// </summary>
		public XpsGlyphsFillContent			GlyphsFill { get; set; }
		public XpsGlyphsOpacityMaskContent	GlyphsOpacityMask { get; set; }
		public XpsGlyphsRenderTransformContent	GlyphsRenderTransform { get; set; }


		protected override bool		HaveChildren()
		{
			// True when the base reports children or at least one slot is filled; a Glyphs element
			// with only attributes depends on the base alone.
			return base.HaveChildren() ||
			       GlyphsClip != null ||
			       GlyphsFill != null ||
			       GlyphsOpacityMask != null ||
			       GlyphsRenderTransform != null;
		}

		/// <summary>
		/// The slots come out in this fixed order (transform, clip, opacity mask, fill: the schema's
		/// order) whatever their order in the source, and null slots are yielded as well.
		/// </summary>
		protected override IEnumerable<XpsContentElement>	EnumerateSpecialChildren()
		{
			yield return GlyphsRenderTransform;
			yield return GlyphsClip;
			yield return GlyphsOpacityMask;
			yield return GlyphsFill;
		}
	}
}
