/*
 * Reads and writes the LinearGradientBrush.Transform property element, the wrapper for the
 * transform of a linear gradient brush. Its only attributes are attached properties, which are
 * kept unless the parser skips them. The only child it accepts is the one whose content number is
 * XpsMatrixTransformContent.UniqueNumber (6). Parse must start on the element's start tag and ends
 * past its end tag; Serialize writes the attached properties and then the matrix child through
 * SerializeChildrenElements.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Describes a XpsLinearGradientBrushTransformContent element
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("XpsLinearGradientBrushTransformContent")]
	public class XpsLinearGradientBrushTransformContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// Unique number associated with the LinearGradientBrush.Transform element
		/// </summary>
		public const int UniqueNumber = 32;

		/// <summary>
		/// Name of the LinearGradientBrush.Transform element
		/// </summary>
		public static readonly string ElementName = XpsNameTable.LinearGradientBrush_Transform;

		/// <summary>
		/// Namespace of the LinearGradientBrush.Transform element
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Content number of the LinearGradientBrush.Transform element
		/// </summary>
		public override int ContentNumber { get { return UniqueNumber; } }

		/// <summary>
		/// Parses the XPS document to create a XpsLinearGradientBrushTransform element
		/// </summary>
		/// <param name="xpsParser">A XPS parser object</param>
		/// <returns>A XpsLinearGradientBrushTransform element</returns>
		public static XpsLinearGradientBrushTransformContent Parse(IXpsDOMParser xpsParser)
		{
			// Fails unless the parser is on a LinearGradientBrush.Transform start tag; a bare
			// MatrixTransform tag here is rejected rather than parsed.
			xpsParser.ThrowIfNotElement(XpsLinearGradientBrushTransformContent.ElementName, XpsLinearGradientBrushTransformContent.Namespace);

			XpsLinearGradientBrushTransformContent contentElt = new XpsLinearGradientBrushTransformContent();
			// Captured before the attribute walk; an empty element leaves MatrixTransform null.
			bool isEmpty = xpsParser.IsEmptyElement;

			while (xpsParser.MoveToNextAttribute(true))
			{
				string attributeName = xpsParser.LocalName;
				if (XpsContentElement.IsAttachedProperty(attributeName))
				{
					// When the parser is set to skip attached properties, they are passed over and
					// dropped.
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
					// Any attribute that is not attached aborts the parse.
					xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, XpsLinearGradientBrushTransformContent.ElementName, XpsLinearGradientBrushTransformContent.Namespace);
				}
			}

			if (!isEmpty)
			{
				xpsParser.MoveToNextElement();

				// Each pass consumes one child. The loop stops at the first node that is not a
				// start tag, and that node must be the end tag checked below.
				while (xpsParser.IsStartElement())
				{
					XpsContentElement childElt = xpsParser.ParseContentElement();

					switch (childElt.ContentNumber)
					{
						// Only a MatrixTransform (6) is kept; a repeated one overwrites the
						// previous one, so the last wins.
						case XpsMatrixTransformContent.UniqueNumber:
							contentElt.MatrixTransform = (XpsMatrixTransformContent)childElt;
							break;

						default:
							xpsParser.ThrowUnexpectedChildElement(childElt, XpsLinearGradientBrushTransformContent.ElementName, XpsLinearGradientBrushTransformContent.Namespace);
							break;
					}
				}

				xpsParser.ThrowIfNotEndElement(XpsLinearGradientBrushTransformContent.ElementName, XpsLinearGradientBrushTransformContent.Namespace);
			}

			// Moves past the element so that a parent's child loop sees the next sibling or its
			// own end tag.
			xpsParser.MoveToNextElement();
			return contentElt;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement(XpsLinearGradientBrushTransformContent.ElementName, XpsLinearGradientBrushTransformContent.Namespace[xpsSerializer.DocumentMode])
							 .WriteAttachedProperties(AttachedProperties)
							 .SerializeChildrenElements(this)
							 .WriteEndElement();
		}

		/// <summary>
		/// The wrapped matrix transform; null when absent.
		/// </summary>
		public XpsMatrixTransformContent MatrixTransform { get; set; }

		protected override bool HaveChildren()
		{
			return base.HaveChildren() ||
					  this.MatrixTransform != null;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// Yields the slot even when it is null; HaveChildren checks it separately.
			yield return this.MatrixTransform;
		}
	}
}
