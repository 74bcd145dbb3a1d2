/*
 * Reads and writes the ImageBrush.Transform property element, which wraps the transform of an
 * ImageBrush. It takes no attributes of its own, only attached properties. Its only accepted child
 * is a MatrixTransform, recognised by content number 6 and stored in MatrixTransform. Parse
 * expects the parser on the start tag and advances past the element; Serialize writes the attached
 * properties and then the children through SerializeChildrenElements.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Describes a XpsImageBrushTransformContent element
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("XpsImageBrushTransformContent")]
	public class XpsImageBrushTransformContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// Unique number associated with the ImageBrush.Transform element
		/// </summary>
		public const int UniqueNumber = 30;

		/// <summary>
		/// Name of the ImageBrush.Transform element
		/// </summary>
		public static readonly string ElementName = XpsNameTable.ImageBrush_Transform;

		/// <summary>
		/// Namespace of the ImageBrush.Transform element
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Content number of the ImageBrush.Transform element
		/// </summary>
		public override int ContentNumber { get { return UniqueNumber; } }

		/// <summary>
		/// Parses the XPS document to create a XpsImageBrushTransform element
		/// </summary>
		/// <param name="xpsParser">A XPS parser object</param>
		/// <returns>A XpsImageBrushTransform element</returns>
		public static XpsImageBrushTransformContent Parse(IXpsDOMParser xpsParser)
		{
			// Fails unless the parser is on an ImageBrush.Transform start tag.
			xpsParser.ThrowIfNotElement(XpsImageBrushTransformContent.ElementName, XpsImageBrushTransformContent.Namespace);

			XpsImageBrushTransformContent contentElt = new XpsImageBrushTransformContent();
			// Read before the attribute loop leaves the start tag; an empty ImageBrush.Transform
			// skips the child loop and leaves MatrixTransform null.
			bool isEmpty = xpsParser.IsEmptyElement;

			while (xpsParser.MoveToNextAttribute(true))
			{
				string attributeName = xpsParser.LocalName;
				// There is no attribute table here, so every attribute that is not an attached
				// property is rejected.
				if (XpsContentElement.IsAttachedProperty(attributeName))
				{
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
					xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, XpsImageBrushTransformContent.ElementName, XpsImageBrushTransformContent.Namespace);
				}
			}

			if (!isEmpty)
			{
				xpsParser.MoveToNextElement();

				while (xpsParser.IsStartElement())
				{
					XpsContentElement childElt = xpsParser.ParseContentElement();

					switch (childElt.ContentNumber)
					{
						// A second MatrixTransform replaces the first. Any other child, such as a
						// nested ImageBrush.Transform with content number 30, reaches the default
						// branch and throws.
						case XpsMatrixTransformContent.UniqueNumber:
							contentElt.MatrixTransform = (XpsMatrixTransformContent)childElt;
							break;

						default:
							xpsParser.ThrowUnexpectedChildElement(childElt, XpsImageBrushTransformContent.ElementName, XpsImageBrushTransformContent.Namespace);
							break;
					}
				}

				// The parser must now be on the matching end tag.
				xpsParser.ThrowIfNotEndElement(XpsImageBrushTransformContent.ElementName, XpsImageBrushTransformContent.Namespace);
			}

			// Moves past the end tag or the self-closing tag.
			xpsParser.MoveToNextElement();
			return contentElt;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement(XpsImageBrushTransformContent.ElementName, XpsImageBrushTransformContent.Namespace[xpsSerializer.DocumentMode])
							 .WriteAttachedProperties(AttachedProperties)
							 .SerializeChildrenElements(this)
							 .WriteEndElement();
		}

		/// <summary>
		/// The wrapped matrix transform, or null.
		/// </summary>
		public XpsMatrixTransformContent MatrixTransform { get; set; }

		protected override bool HaveChildren()
		{
			return base.HaveChildren() ||
					  this.MatrixTransform != null;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// Yields the slot as is, even when it is null; HaveChildren tests it for null
			// separately.
			yield return this.MatrixTransform;
		}
	}
}
