/*
 * Reads and writes an ImageBrush element of an XPS page. Parse first checks that the parser is on
 * the element. It then fills the nine attribute properties through a table of assigner delegates,
 * which the static constructor builds once, and keeps any attached properties. Only
 * ImageBrush.Transform children are accepted; each one is parsed through the parser's
 * ParseContentElement and recognised by its content number. Serialize writes the same data back in
 * a fixed attribute order followed by the children, and HaveChildren and EnumerateSpecialChildren
 * expose the single child slot to the base class. Parse must start on the ImageBrush start tag and
 * ends by advancing past the element.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Describes a XpsImageBrushContent element
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("XpsImageBrushContent")]
	public class XpsImageBrushContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// Unique number associated with the ImageBrush element
		/// </summary>
		public const int UniqueNumber = 8;

		/// <summary>
		/// Name of the ImageBrush element
		/// </summary>
		public static readonly string ElementName = XpsNameTable.ImageBrush;

		/// <summary>
		/// Namespace of the ImageBrush element
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Maps an attribute's local name to the delegate that stores its value on the element.
		/// Parse tries this table first, so a name listed here is never treated as an attached or
		/// unexpected attribute. It is shared by all instances and only filled in the static
		/// constructor.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsImageBrushContent, IXpsDOMParser>> AssignerActionByAttribute;

		/// <summary>
		/// Runs once, before the type is first used. Each delegate reads the current attribute
		/// through CreateAttributeValue, passing this element's namespace and name and the
		/// attribute name. Dictionary.Add throws on a repeated key, so every name in the table must
		/// be distinct.
		/// </summary>
		static XpsImageBrushContent()
		{
			AssignerActionByAttribute = new Dictionary<string, Action<XpsImageBrushContent, IXpsDOMParser>>();
			AssignerActionByAttribute.Add(XpsNameTable.ImageSource, (elt, parser) =>
			{
				elt.ImageSource = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ImageSource, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Key, (elt, parser) =>
			{
				elt.Key = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Key, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Opacity, (elt, parser) =>
			{
				elt.Opacity = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Opacity, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.TileMode, (elt, parser) =>
			{
				elt.TileMode = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.TileMode, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Transform, (elt, parser) =>
			{
				elt.Transform = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Transform, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Viewbox, (elt, parser) =>
			{
				elt.Viewbox = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Viewbox, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.ViewboxUnits, (elt, parser) =>
			{
				elt.ViewboxUnits = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ViewboxUnits, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Viewport, (elt, parser) =>
			{
				elt.Viewport = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Viewport, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.ViewportUnits, (elt, parser) =>
			{
				elt.ViewportUnits = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ViewportUnits, false);
			});
		}

		/// <summary>
		/// Content number of the ImageBrush element
		/// </summary>
		public override int ContentNumber { get { return XpsImageBrushContent.UniqueNumber; } }

		/// <summary>
		/// Parses the XPS document to create a XpsImageBrush element
		/// </summary>
		/// <param name="xpsParser">A XPS parser object</param>
		/// <returns>A XpsImageBrush element</returns>
		public static XpsImageBrushContent Parse(IXpsDOMParser xpsParser)
		{
			// Fails unless the parser is on an ImageBrush start tag in the XPS namespace; every
			// later step assumes that position.
			xpsParser.ThrowIfNotElement(XpsImageBrushContent.ElementName, XpsImageBrushContent.Namespace);

			XpsImageBrushContent contentElt = new XpsImageBrushContent();
			// Captured while the parser is still on the start tag, before the attribute loop moves
			// it; a self-closing element has no content, so the child loop is skipped.
			bool isEmpty = xpsParser.IsEmptyElement;

			while (xpsParser.MoveToNextAttribute(true))
			{
				string attributeName = xpsParser.LocalName;
				Action<XpsImageBrushContent, IXpsDOMParser> attributeAction;
				// A known attribute goes to its property. A name found neither here nor among
				// attached properties is rejected in the last branch.
				if (XpsImageBrushContent.AssignerActionByAttribute.TryGetValue(attributeName, out attributeAction))
				{
					attributeAction(contentElt, xpsParser);
				}
				else if (XpsContentElement.IsAttachedProperty(attributeName))
				{
					// Attached properties are stored in document order under their local name,
					// unless the parser is set to skip them; skipped ones leave nothing on the
					// element.
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = attributeName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						contentElt.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					// Any other attribute aborts parsing of this element.
					xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, XpsImageBrushContent.ElementName, XpsImageBrushContent.Namespace);
				}
			}

			if (!isEmpty)
			{
				// Steps from the start tag to the first child or to the closing tag.
				xpsParser.MoveToNextElement();

				// The loop relies on each child parse leaving the parser past that child. The
				// Parse methods shown here do this by ending with MoveToNextElement, so the loop
				// stops at the first node that is not a start tag.
				while (xpsParser.IsStartElement())
				{
					XpsContentElement childElt = xpsParser.ParseContentElement();

					switch (childElt.ContentNumber)
					{
						// Content number 30 is XpsImageBrushTransformContent.UniqueNumber. For
						// example, an ImageBrush.Transform child reports 30 and lands here, while
						// a MatrixTransform placed directly under ImageBrush reports 6 and falls
						// to the default branch. A second Transform child replaces the first, so
						// the last one wins.
						case XpsImageBrushTransformContent.UniqueNumber:
							contentElt.ImageBrushTransform = (XpsImageBrushTransformContent)childElt;
							break;

						default:
							// Any other child element aborts the parse.
							xpsParser.ThrowUnexpectedChildElement(childElt, XpsImageBrushContent.ElementName, XpsImageBrushContent.Namespace);
							break;
					}
				}

				// After the last child the parser must be on the ImageBrush end tag; any other
				// node here is an error.
				xpsParser.ThrowIfNotEndElement(XpsImageBrushContent.ElementName, XpsImageBrushContent.Namespace);
			}

			// Moves past the end tag, or past the self-closing tag when isEmpty, so the caller
			// sees the node that follows.
			xpsParser.MoveToNextElement();
			return contentElt;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// Attributes are written in this fixed order whatever order they were parsed in,
			// followed by attached properties and then children. The element namespace and the
			// namespace for Key are both picked by the serializer's DocumentMode. ImageSource and
			// the four Viewbox and Viewport values go through WriteAttributeRequired; the rest go
			// through WriteAttributeOptional.
			xpsSerializer.WriteStartElement(XpsImageBrushContent.ElementName, XpsImageBrushContent.Namespace[xpsSerializer.DocumentMode])
							 .WriteAttributeRequired(XpsNameTable.ImageSource, ImageSource)
							 .WriteAttributeOptional(XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key)
							 .WriteAttributeOptional(XpsNameTable.Opacity, Opacity)
							 .WriteAttributeOptional(XpsNameTable.TileMode, TileMode)
							 .WriteAttributeOptional(XpsNameTable.Transform, Transform)
							 .WriteAttributeRequired(XpsNameTable.Viewbox, Viewbox)
							 .WriteAttributeRequired(XpsNameTable.ViewboxUnits, ViewboxUnits)
							 .WriteAttributeRequired(XpsNameTable.Viewport, Viewport)
							 .WriteAttributeRequired(XpsNameTable.ViewportUnits, ViewportUnits)
							 .WriteAttachedProperties(AttachedProperties)
							 .SerializeChildrenElements(this)
							 .WriteEndElement();
		}

		/// <summary>
		/// Gets or sets the ImageSource attribute
		/// </summary>
		public XpsAttributeValue ImageSource { get; set; }

		/// <summary>
		/// Gets or sets the Key attribute
		/// </summary>
		public XpsAttributeValue Key { get; set; }

		/// <summary>
		/// Gets or sets the Opacity attribute
		/// </summary>
		public XpsAttributeValue Opacity { get; set; }

		/// <summary>
		/// Gets or sets the TileMode attribute
		/// </summary>
		public XpsAttributeValue TileMode { get; set; }

		/// <summary>
		/// Gets or sets the Transform attribute
		/// </summary>
		public XpsAttributeValue Transform { get; set; }

		/// <summary>
		/// Gets or sets the Viewbox attribute
		/// </summary>
		public XpsAttributeValue Viewbox { get; set; }

		/// <summary>
		/// Gets or sets the ViewboxUnits attribute
		/// </summary>
		public XpsAttributeValue ViewboxUnits { get; set; }

		/// <summary>
		/// Gets or sets the Viewport attribute
		/// </summary>
		public XpsAttributeValue Viewport { get; set; }

		/// <summary>
		/// Gets or sets the ViewportUnits attribute
		/// </summary>
		public XpsAttributeValue ViewportUnits { get; set; }

		/// <summary>
		/// The single ImageBrush.Transform child; null when none was parsed or set.
		/// </summary>
		public XpsImageBrushTransformContent ImageBrushTransform { get; set; }

		protected override bool HaveChildren()
		{
			// True when the base reports children or the transform slot is filled.
			return base.HaveChildren() ||
					  this.ImageBrushTransform != null;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// Yields the transform as is, even when it is null.
			yield return this.ImageBrushTransform;
		}
	}
}
