using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Describes a XpsLinearGradientBrushContent element
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("XpsLinearGradientBrushContent")]
	public class XpsLinearGradientBrushContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// Unique number associated with the LinearGradientBrush element
		/// </summary>
		public const int UniqueNumber = 10;

		/// <summary>
		/// Name of the LinearGradientBrush element
		/// </summary>
		public static readonly string ElementName = XpsNameTable.LinearGradientBrush;

		/// <summary>
		/// Namespace of the LinearGradientBrush element
		/// </summary>
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		/// <summary>
		/// Maps each attribute local name this element knows to the setter that reads it. It is
		/// filled once in the static constructor and only read after that.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsLinearGradientBrushContent, IXpsDOMParser>> AssignerActionByAttribute;

		static XpsLinearGradientBrushContent()
		{
			// Dictionary.Add throws on a repeated key, so a duplicated name here would fail type
			// initialization for the whole class.
			AssignerActionByAttribute = new Dictionary<string, Action<XpsLinearGradientBrushContent, IXpsDOMParser>>();
			AssignerActionByAttribute.Add(XpsNameTable.ColorInterpolationMode, (elt, parser) =>
			{
				elt.ColorInterpolationMode = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.ColorInterpolationMode, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.EndPoint, (elt, parser) =>
			{
				elt.EndPoint = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.EndPoint, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Key, (elt, parser) =>
			{
				elt.Key = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Key, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.MappingMode, (elt, parser) =>
			{
				elt.MappingMode = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.MappingMode, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Opacity, (elt, parser) =>
			{
				elt.Opacity = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Opacity, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.SpreadMethod, (elt, parser) =>
			{
				elt.SpreadMethod = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.SpreadMethod, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.StartPoint, (elt, parser) =>
			{
				elt.StartPoint = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.StartPoint, false);
			});
			AssignerActionByAttribute.Add(XpsNameTable.Transform, (elt, parser) =>
			{
				elt.Transform = parser.CreateAttributeValue(Namespace, ElementName, XpsNameTable.Transform, false);
			});
		}

		/// <summary>
		/// Content number of the LinearGradientBrush element
		/// </summary>
		public override int ContentNumber { get { return UniqueNumber; } }

		/// <summary>
		/// Parses the XPS document to create a XpsLinearGradientBrush element
		/// </summary>
		/// <param name="xpsParser">A XPS parser object</param>
		/// <returns>A XpsLinearGradientBrush element</returns>
		public static XpsLinearGradientBrushContent Parse(IXpsDOMParser xpsParser)
		{
			// Expects a LinearGradientBrush start tag. On return the parser has moved past this
			// element, ready for the parent's next sibling or end tag.
			xpsParser.ThrowIfNotElement(XpsLinearGradientBrushContent.ElementName, XpsLinearGradientBrushContent.Namespace);

			XpsLinearGradientBrushContent contentElt = new XpsLinearGradientBrushContent();
			// Captured before the attribute loop moves the parser onto attributes, so it still
			// describes the element node.
			bool isEmpty = xpsParser.IsEmptyElement;

			while (xpsParser.MoveToNextAttribute(true))
			{
				// The lookup uses the local name only, so a known name matches whatever prefix it
				// carries.
				string attributeName = xpsParser.LocalName;
				Action<XpsLinearGradientBrushContent, IXpsDOMParser> attributeAction;
				if (XpsLinearGradientBrushContent.AssignerActionByAttribute.TryGetValue(attributeName, out attributeAction))
				{
					attributeAction(contentElt, xpsParser);
				}
				else if (XpsContentElement.IsAttachedProperty(attributeName))
				{
					// Skipped attached properties are lost and will not be written back by
					// Serialize.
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
					xpsParser.ThrowUnexpectedAttribute(attributeName, xpsParser.Prefix, XpsLinearGradientBrushContent.ElementName, XpsLinearGradientBrushContent.Namespace);
				}
			}

			// An empty element has no children and no end tag, so both the child loop and the end
			// tag check are skipped.
			if (!isEmpty)
			{
				xpsParser.MoveToNextElement();

				while (xpsParser.IsStartElement())
				{
					XpsContentElement childElt = xpsParser.ParseContentElement();

					// C# requires distinct case labels, so the transform and gradient stops
					// UniqueNumber values must differ for this switch to compile. Children are
					// accepted in either order, and a repeat of the same kind replaces the earlier
					// one.
					switch (childElt.ContentNumber)
					{
						case XpsLinearGradientBrushTransformContent.UniqueNumber:
							contentElt.LinearGradientBrushTransform = (XpsLinearGradientBrushTransformContent)childElt;
							break;

						case XpsLinearGradientBrushGradientStopsContent.UniqueNumber:
							contentElt.LinearGradientBrushGradientStops = (XpsLinearGradientBrushGradientStopsContent)childElt;
							break;

						default:
							xpsParser.ThrowUnexpectedChildElement(childElt, XpsLinearGradientBrushContent.ElementName, XpsLinearGradientBrushContent.Namespace);
							break;
					}
				}

				xpsParser.ThrowIfNotEndElement(XpsLinearGradientBrushContent.ElementName, XpsLinearGradientBrushContent.Namespace);
			}

			xpsParser.MoveToNextElement();
			return contentElt;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// Parse requires none of these. EndPoint, MappingMode and StartPoint are treated as
			// required only when writing. Key is written under the resource dictionary key
			// namespace for the current DocumentMode.
			xpsSerializer.WriteStartElement(XpsLinearGradientBrushContent.ElementName, XpsLinearGradientBrushContent.Namespace[xpsSerializer.DocumentMode])
							 .WriteAttributeOptional(XpsNameTable.ColorInterpolationMode, ColorInterpolationMode)
							 .WriteAttributeRequired(XpsNameTable.EndPoint, EndPoint)
							 .WriteAttributeOptional(XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key)
							 .WriteAttributeRequired(XpsNameTable.MappingMode, MappingMode)
							 .WriteAttributeOptional(XpsNameTable.Opacity, Opacity)
							 .WriteAttributeOptional(XpsNameTable.SpreadMethod, SpreadMethod)
							 .WriteAttributeRequired(XpsNameTable.StartPoint, StartPoint)
							 .WriteAttributeOptional(XpsNameTable.Transform, Transform)
							 .WriteAttachedProperties(AttachedProperties)
							 .SerializeChildrenElements(this)
							 .WriteEndElement();
		}

		/// <summary>
		/// Gets or sets the ColorInterpolationMode attribute
		/// </summary>
		public XpsAttributeValue ColorInterpolationMode { get; set; }

		/// <summary>
		/// Gets or sets the EndPoint attribute
		/// </summary>
		public XpsAttributeValue EndPoint { get; set; }

		/// <summary>
		/// Gets or sets the Key attribute
		/// </summary>
		public XpsAttributeValue Key { get; set; }

		/// <summary>
		/// Gets or sets the MappingMode attribute
		/// </summary>
		public XpsAttributeValue MappingMode { get; set; }

		/// <summary>
		/// Gets or sets the Opacity attribute
		/// </summary>
		public XpsAttributeValue Opacity { get; set; }

		/// <summary>
		/// Gets or sets the SpreadMethod attribute
		/// </summary>
		public XpsAttributeValue SpreadMethod { get; set; }

		/// <summary>
		/// Gets or sets the StartPoint attribute
		/// </summary>
		public XpsAttributeValue StartPoint { get; set; }

		/// <summary>
		/// Gets or sets the Transform attribute
		/// </summary>
		public XpsAttributeValue Transform { get; set; }

		public XpsLinearGradientBrushGradientStopsContent LinearGradientBrushGradientStops { get; set; }

		public XpsLinearGradientBrushTransformContent LinearGradientBrushTransform { get; set; }

		protected override bool HaveChildren()
		{
			return base.HaveChildren() ||
					  this.LinearGradientBrushGradientStops != null ||
					  this.LinearGradientBrushTransform != null;
		}

		/// <summary>
		/// The transform comes before the gradient stops here, as the schema orders them, whatever
		/// order they were parsed in. Either item is null when absent.
		/// </summary>
		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			yield return this.LinearGradientBrushTransform;
			yield return this.LinearGradientBrushGradientStops;
		}
	}
}
