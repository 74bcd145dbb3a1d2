/*
 * Reads and writes a MatrixTransform element, the leaf that ImageBrush.Transform and
 * LinearGradientBrush.Transform in these files accept as their only child. Parse fills Key and
 * Matrix through a two-entry attribute table that the static constructor builds. It keeps or drops
 * attached properties as the parser is set, and rejects any other attribute and every child
 * element. Serialize writes Key in its resource-dictionary namespace, then Matrix, then attached
 * properties, with no children. Its content number, 6, is the value the wrapper elements switch on
 * to recognise it.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Describes a XpsMatrixTransformContent element
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("XpsMatrixTransformContent")]
	public class XpsMatrixTransformContent : XpsContentElement
	{
		/// <summary>
		/// Unique number associated with the MatrixTransform element
		/// </summary>
		public const int UniqueNumber = 6;

		/// <summary>
		/// Name of the MatrixTransform element
		/// </summary>
		public static readonly string ElementName = XpsNameTable.MatrixTransform;

		/// <summary>
		/// Namespace of the MatrixTransform element
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Maps a local attribute name to its assigner delegate; Parse consults it before the
		/// attached-property check.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsMatrixTransformContent, IXpsDOMParser>> AssignerActionByAttribute;

		/// <summary>
		/// Runs once for the type; Dictionary.Add would throw if both names were equal.
		/// </summary>
		static XpsMatrixTransformContent()
		{
			AssignerActionByAttribute = new Dictionary<string, Action<XpsMatrixTransformContent, IXpsDOMParser>>();
			AssignerActionByAttribute.Add(XpsNameTable.Key, (elt, parser) =>
			{
				elt.Key = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Key, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Matrix, (elt, parser) =>
			{
				elt.Matrix = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Matrix, false);
			});
		}

		/// <summary>
		/// Content number of the MatrixTransform element
		/// </summary>
		public override int ContentNumber { get { return XpsMatrixTransformContent.UniqueNumber; } }

		/// <summary>
		/// Parses the XPS document to create a XpsMatrixTransform element
		/// </summary>
		/// <param name="xpsParser">A XPS parser object</param>
		/// <returns>A XpsMatrixTransform element</returns>
		public static XpsMatrixTransformContent Parse(IXpsDOMParser xpsParser)
		{
			// Fails unless the parser is on a MatrixTransform start tag in the XPS namespace.
			xpsParser.ThrowIfNotElement(XpsMatrixTransformContent.ElementName, XpsMatrixTransformContent.Namespace);

			XpsMatrixTransformContent contentElt = new XpsMatrixTransformContent();
			// Read while still on the start tag; for a self-closing MatrixTransform the child
			// check is skipped.
			bool isEmpty = xpsParser.IsEmptyElement;

			while (xpsParser.MoveToNextAttribute(true))
			{
				string attributeName = xpsParser.LocalName;
				Action<XpsMatrixTransformContent, IXpsDOMParser> attributeAction;
				// Key and Matrix go to their properties as whatever value CreateAttributeValue
				// returns; this class does no numeric parsing of the matrix.
				if (XpsMatrixTransformContent.AssignerActionByAttribute.TryGetValue(attributeName, out attributeAction))
				{
					attributeAction(contentElt, xpsParser);
				}
				else if (XpsContentElement.IsAttachedProperty(attributeName))
				{
					// An attached property is stored under its local name only when the parser
					// does not skip it.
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
					// An unknown attribute aborts the parse.
					xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, XpsMatrixTransformContent.ElementName, XpsMatrixTransformContent.Namespace);
				}
			}

			if (!isEmpty)
			{
				xpsParser.MoveToNextElement();

				// Any child here is parsed and then rejected by the default branch, so a non-empty
				// MatrixTransform is valid only when it holds no child elements.
				while (xpsParser.IsStartElement())
				{
					XpsContentElement childElt = xpsParser.ParseContentElement();

					switch (childElt.ContentNumber)
					{
						default:
							xpsParser.ThrowUnexpectedChildElement(childElt, XpsMatrixTransformContent.ElementName, XpsMatrixTransformContent.Namespace);
							break;
					}
				}

				// The parser must be on the matching end tag.
				xpsParser.ThrowIfNotEndElement(XpsMatrixTransformContent.ElementName, XpsMatrixTransformContent.Namespace);
			}

			// Moves past the element so the wrapper's child loop sees the next node.
			xpsParser.MoveToNextElement();
			return contentElt;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// Key is written first, in the namespace that ResourceDictionaryKey gives for the
			// current document mode, and Matrix follows; this order is fixed whatever order the
			// attributes were parsed in.
			xpsSerializer.WriteStartElement(XpsMatrixTransformContent.ElementName, XpsMatrixTransformContent.Namespace[xpsSerializer.DocumentMode])
							 .WriteAttributeOptional(XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key)
							 .WriteAttributeRequired(XpsNameTable.Matrix, Matrix)
							 .WriteAttachedProperties(AttachedProperties)
							 .WriteEndElement();
		}

		/// <summary>
		/// Gets or sets the Key attribute
		/// </summary>
		public XpsAttributeValue Key { get; set; }

		/// <summary>
		/// Gets or sets the Matrix attribute
		/// </summary>
		public XpsAttributeValue Matrix { get; set; }
	}
}
