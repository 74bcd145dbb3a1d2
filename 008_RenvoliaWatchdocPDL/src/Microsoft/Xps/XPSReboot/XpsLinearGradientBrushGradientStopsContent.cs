/*
 * Reads and writes the LinearGradientBrush.GradientStops property element, which holds an ordered
 * list of gradient stop children. Parse accepts only children whose content number is 15, casts
 * each one to XpsGradientStopContent and appends it, so the list keeps document order. The list is
 * created on the first stop and stays null when there are none. HaveGradientStops,
 * GradientStopsCount, HaveChildren and EnumerateSpecialChildren all treat a null list like an
 * empty one, and Serialize writes the attached properties and then the children.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Describes a XpsLinearGradientBrushGradientStopsContent element
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("XpsLinearGradientBrushGradientStopsContent")]
	public class XpsLinearGradientBrushGradientStopsContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// Unique number associated with the LinearGradientBrush.GradientStops element
		/// </summary>
		public const int UniqueNumber = 39;

		/// <summary>
		/// Name of the LinearGradientBrush.GradientStops element
		/// </summary>
		public static readonly string ElementName = XpsNameTable.LinearGradientBrush_GradientStops;

		/// <summary>
		/// Namespace of the LinearGradientBrush.GradientStops element
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Content number of the LinearGradientBrush.GradientStops element
		/// </summary>
		public override int ContentNumber { get { return UniqueNumber; } }

		/// <summary>
		/// Parses the XPS document to create a XpsLinearGradientBrushGradientStops element
		/// </summary>
		/// <param name="xpsParser">A XPS parser object</param>
		/// <returns>A XpsLinearGradientBrushGradientStops element</returns>
		public static XpsLinearGradientBrushGradientStopsContent Parse(IXpsDOMParser xpsParser)
		{
			// Fails unless the parser is on a LinearGradientBrush.GradientStops start tag.
			xpsParser.ThrowIfNotElement(XpsLinearGradientBrushGradientStopsContent.ElementName, XpsLinearGradientBrushGradientStopsContent.Namespace);

			XpsLinearGradientBrushGradientStopsContent contentElt = new XpsLinearGradientBrushGradientStopsContent();
			// Taken while still on the start tag; for a self-closing element the list stays null.
			bool isEmpty = xpsParser.IsEmptyElement;

			while (xpsParser.MoveToNextAttribute(true))
			{
				string attributeName = xpsParser.LocalName;
				// Only attached properties are allowed as attributes.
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
					xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, XpsLinearGradientBrushGradientStopsContent.ElementName, XpsLinearGradientBrushGradientStopsContent.Namespace);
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
						// Children whose content number is 15 are cast to XpsGradientStopContent
						// and appended. For example, three such children give a list of three in
						// the order read, and GradientStopsCount returns 3. Unlike the single-slot
						// children in the other files, every one of them is kept.
						case 15:
							if (contentElt.GradientStops == null)
							{
								contentElt.GradientStops = new List<XpsGradientStopContent>();
							}
							contentElt.GradientStops.Add((XpsGradientStopContent)childElt);
							break;

						default:
							// Any other child aborts the parse.
							xpsParser.ThrowUnexpectedChildElement(childElt, XpsLinearGradientBrushGradientStopsContent.ElementName, XpsLinearGradientBrushGradientStopsContent.Namespace);
							break;
					}
				}

				// The parser must now be on the matching end tag.
				xpsParser.ThrowIfNotEndElement(XpsLinearGradientBrushGradientStopsContent.ElementName, XpsLinearGradientBrushGradientStopsContent.Namespace);
			}

			// Moves past the end tag or the self-closing tag.
			xpsParser.MoveToNextElement();
			return contentElt;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer.WriteStartElement(XpsLinearGradientBrushGradientStopsContent.ElementName, XpsLinearGradientBrushGradientStopsContent.Namespace[xpsSerializer.DocumentMode])
							 .WriteAttachedProperties(AttachedProperties)
							 .SerializeChildrenElements(this)
							 .WriteEndElement();
		}

		/// <summary>
		/// Null until the first stop is parsed or a caller assigns a list.
		/// </summary>
		public List<XpsGradientStopContent> GradientStops { get; set; }

		public bool HaveGradientStops
		{
			// False both for a null list and for an empty one.
			get { return this.GradientStops != null && this.GradientStops.Count > 0; }
		}

		public int GradientStopsCount
		{
			// Zero when the list is null, for example after parsing an empty element.
			get { return this.GradientStops == null ? 0 : this.GradientStops.Count; }
		}

		protected override bool HaveChildren()
		{
			return base.HaveChildren() ||
					  this.HaveGradientStops;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// The null guard makes enumeration yield nothing instead of failing; when there is a
			// list, stops come out in list order.
			if (this.GradientStops != null)
			{
				foreach (var elt in this.GradientStops)
				{
					yield return elt;
				}
			}
		}
	}
}
