/*
 * Reads and writes the XPS elements that describe a path's geometry and its property elements:
 * PathGeometry, PathGeometry.Transform, Path.OpacityMask, Path.RenderTransform, Path.Stroke, and
 * the three poly segment elements. Each class has a static Parse that takes an IXpsDOMParser
 * positioned on its start tag. Parse checks the element name, reads each attribute, builds child
 * content by dispatching on ContentNumber, checks the end tag, and leaves the parser on the next
 * sibling. Serialize writes the same shape back in a fixed order. HaveChildren and
 * EnumerateSpecialChildren expose the typed child slots to the base class's child serialization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>
	/// Holds a PathGeometry element: four raw attribute values, its figure children and an optional
	/// transform property element.
	/// </summary>
	[DebuggerDisplay("XpsPathGeometryContent")]
	public class XpsPathGeometryContent : XpsContentWithSpecificChildrenElement
	{
		/// <summary>
		/// Maps an attribute's local name to a delegate that stores that attribute in the matching
		/// property. It is built once in the static constructor. Lookups use the local name only,
		/// so Parse does not compare the prefix on this path.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsPathGeometryContent, IXpsDOMParser>> AssignerActionByAttribute;

		public static readonly string ElementName;
		public static readonly XpsXmlNamespace Namespace;

		/// <summary>
		/// These raw values stay null unless Parse meets the attribute or a caller sets them.
		/// </summary>
		public XpsAttributeValue Figures { get; set; }
		public XpsAttributeValue FillRule { get; set; }
		public XpsAttributeValue Key { get; set; }
		public XpsAttributeValue Transform { get; set; }

		/// <summary>
		/// Stays null until the first figure child is parsed. HavePathFigures and PathFiguresCount
		/// treat null and an empty list alike, so zero figures gives false and 0.
		/// </summary>
		public List<XpsPathFigureContent> PathFigures { get; set; }
		public bool HavePathFigures { get { return PathFigures != null && PathFigures.Count > 0; } }
		public int PathFiguresCount { get { return PathFigures == null ? 0 : PathFigures.Count; } }

		public XpsPathGeometryTransformContent PathGeometryTransform { get; set; }

		/// <summary>
		/// Parent parsers switch on this number to pick the concrete type. For example, case 34 in
		/// Parse below matches XpsPathGeometryTransformContent.UniqueNumber.
		/// </summary>
		public override int ContentNumber { get { return UniqueNumber; } }
		public const int UniqueNumber = 17;

		/// <summary>
		/// Dictionary.Add throws on a repeated key, so each attribute name registered here must be
		/// distinct or type initialization fails.
		/// </summary>
		static XpsPathGeometryContent()
		{
			ElementName = XpsNameTable.PathGeometry;
			Namespace = XpsXmlNamespaces.Xps;
			AssignerActionByAttribute = new Dictionary<string, Action<XpsPathGeometryContent, IXpsDOMParser>>();
			AssignerActionByAttribute.Add(
				XpsNameTable.Figures,
				delegate(XpsPathGeometryContent elt, IXpsDOMParser parser)
				{
					elt.Figures = parser.CreateAttributeValue(Namespace, XpsPathGeometryContent.ElementName, XpsNameTable.Figures, false);
				}
			);
			AssignerActionByAttribute.Add(
				XpsNameTable.FillRule,
				delegate(XpsPathGeometryContent elt, IXpsDOMParser parser)
				{
					elt.FillRule = parser.CreateAttributeValue(Namespace, XpsPathGeometryContent.ElementName, XpsNameTable.FillRule, false);
				}
			);
			AssignerActionByAttribute.Add(
				XpsNameTable.Key,
				delegate(XpsPathGeometryContent elt, IXpsDOMParser parser)
				{
					elt.Key = parser.CreateAttributeValue(Namespace, XpsPathGeometryContent.ElementName, XpsNameTable.Key, false);
				}
			);
			AssignerActionByAttribute.Add(
				XpsNameTable.Transform,
				delegate(XpsPathGeometryContent elt, IXpsDOMParser parser)
				{
					elt.Transform = parser.CreateAttributeValue(Namespace, XpsPathGeometryContent.ElementName, XpsNameTable.Transform, false);
				}
			);
		}

		/// <summary>
		/// Precondition: the parser is on this element's start tag. On return, it has moved past
		/// the end tag, or past the self-closing tag, so the caller's child loop can continue.
		/// </summary>
		public static XpsPathGeometryContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);
			XpsPathGeometryContent resource = new XpsPathGeometryContent();
			// Read before the attribute loop moves the parser off the element node, because the
			// later branch needs to know whether an end tag follows.
			bool emptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string localName = xpsParser.LocalName;
				Action<XpsPathGeometryContent, IXpsDOMParser> action;
				// Known attributes are tried first, then attached properties. Anything else
				// throws, so one unknown attribute aborts the whole parse.
				if (AssignerActionByAttribute.TryGetValue(localName, out action))
				{
					action(resource, xpsParser);
				}
				else if (XpsContentElement.IsAttachedProperty(localName))
				{
					// is attached property
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = localName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						resource.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(localName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
			// A self-closing element has no children and no end tag. Only the final
			// MoveToNextElement runs for it.
			if (!emptyElement)
			{
				// Steps from the start tag to the first child or the end tag.
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					// The loop depends on ParseContentElement leaving the parser past the child it
					// built. Otherwise IsStartElement would see the same child again.
					XpsContentElement content = xpsParser.ParseContentElement();
					switch (content.ContentNumber)
					{
						// Content numbered 18 is cast to XpsPathFigureContent. Figures are
						// appended in document order, and the list is created on the first figure
						// only.
						case 18:
							if (resource.PathFigures == null)
							{
								resource.PathFigures = new List<XpsPathFigureContent>();
							}
							resource.PathFigures.Add((XpsPathFigureContent)content);
							break;
						// A second transform child replaces the first without an error.
						case 34:
							resource.PathGeometryTransform = (XpsPathGeometryTransformContent)content;
							break;
						default:
							// Any other child kind stops the parse through the parser's throw
							// helper.
							xpsParser.ThrowUnexpectedChildElement(content, ElementName, Namespace);
							break;
					}
				}
				// Once no start element remains, the current node must be this element's end tag.
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
			}
			// Moves past the end tag, or past the self-closing element, to the next sibling.
			xpsParser.MoveToNextElement();
			return resource;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			// Attributes are written as Figures, FillRule, Key, Transform, then attached
			// properties, then children. Key alone is written with the resource-dictionary key
			// namespace for the current DocumentMode. The element namespace is also picked per
			// DocumentMode.
			xpsSerializer
				.WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
				.WriteAttributeOptional(XpsNameTable.Figures, Figures)
				.WriteAttributeOptional(XpsNameTable.FillRule, FillRule)
				.WriteAttributeOptional(XpsNameTable.Key, XpsXmlNamespaces.ResourceDictionaryKey[xpsSerializer.DocumentMode], Key)
				.WriteAttributeOptional(XpsNameTable.Transform, Transform)
				.WriteAttachedProperties(AttachedProperties)
				.SerializeChildrenElements(this)
				.WriteEndElement();
		}

		protected override bool HaveChildren()
		{
			// True when the base reports children, when at least one figure exists, or when a
			// transform is set.
			return base.HaveChildren() || HavePathFigures || PathGeometryTransform != null;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// This is yielded before all the figures, as the schema orders them, and it is yielded
			// even when it is null, so consumers of this sequence must accept a null entry.
			yield return PathGeometryTransform;
			if (PathFigures != null)
			{
				// Figures follow the transform in the sequence, in the order they were parsed.
				foreach (XpsPathFigureContent elt in PathFigures)
				{
					yield return elt;
				}
			}
		}
	}

	/// <summary>
	/// The PathGeometry.Transform property element holds a single matrix transform slot and takes
	/// no attributes of its own.
	/// </summary>
	[DebuggerDisplay("XpsPathGeometryTransformContent")]
	public class XpsPathGeometryTransformContent : XpsContentWithSpecificChildrenElement
	{
		public static readonly string ElementName = XpsNameTable.PathGeometry_Transform;
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		public XpsMatrixTransformContent MatrixTransform { get; set; }

		public override int ContentNumber { get { return UniqueNumber; } }
		public const int UniqueNumber = 34;

		public static XpsPathGeometryTransformContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);
			XpsPathGeometryTransformContent resource = new XpsPathGeometryTransformContent();
			bool emptyElement = xpsParser.IsEmptyElement;
			// Only attached properties are accepted here. Any other attribute throws.
			while (xpsParser.MoveToNextAttribute(true))
			{
				string localName = xpsParser.LocalName;
				if (XpsContentElement.IsAttachedProperty(localName))
				{
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = localName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						resource.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(localName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
			if (!emptyElement)
			{
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement content = xpsParser.ParseContentElement();
					switch (content.ContentNumber)
					{
						// Content numbered 6 is cast to XpsMatrixTransformContent. If a second one
						// appears, it replaces the first.
						case 6:
							resource.MatrixTransform = (XpsMatrixTransformContent)content;
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(content, ElementName, Namespace);
							break;
					}
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
			}
			xpsParser.MoveToNextElement();
			return resource;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer
				.WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
				.WriteAttachedProperties(AttachedProperties)
				.SerializeChildrenElements(this)
				.WriteEndElement();
		}

		protected override bool HaveChildren()
		{
			// Reports children when the base has any or the matrix slot is filled.
			return base.HaveChildren() || MatrixTransform != null;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// This is yielded even when null, the same as the PathGeometry transform slot, so the
			// consumer of this sequence must accept a null entry.
			yield return MatrixTransform;
		}
	}

	/// <summary>
	/// Path.OpacityMask keeps its content in the inherited Children list instead of a typed slot.
	/// Every accepted child is appended, so parsing itself places no limit on how many there are.
	/// </summary>
	[DebuggerDisplay("XpsPathOpacityMaskContent")]
	public class XpsPathOpacityMaskContent : XpsContentWithChildrenElement
	{
		public static readonly string ElementName = XpsNameTable.Path_OpacityMask;
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		public override int ContentNumber { get { return UniqueNumber; } }
		public const int UniqueNumber = 45;

		public static XpsPathOpacityMaskContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);
			XpsPathOpacityMaskContent resource = new XpsPathOpacityMaskContent();
			// Captured before the attribute loop, for the same reason as in the other Parse
			// methods.
			bool emptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string localName = xpsParser.LocalName;
				if (XpsContentElement.IsAttachedProperty(localName))
				{
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = localName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						resource.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(localName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
			if (!emptyElement)
			{
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement content = xpsParser.ParseContentElement();
					switch (content.ContentNumber)
					{
						// The five accepted numbers all share one body, which appends to Children.
						// This set matches the one in XpsPathStrokeContent.Parse, so changing one
						// usually means checking the other.
						case 8:
							resource.Children.Add(content);
							break;
						case 10:
							resource.Children.Add(content);
							break;
						case 11:
							resource.Children.Add(content);
							break;
						case 7:
							resource.Children.Add(content);
							break;
						case 9:
							resource.Children.Add(content);
							break;
						default:
							// Any child number outside the five cases throws.
							xpsParser.ThrowUnexpectedChildElement(content, ElementName, Namespace);
							break;
					}
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
			}
			xpsParser.MoveToNextElement();
			return resource;
		}

		/// <summary>
		/// No HaveChildren or EnumerateSpecialChildren override is shown here, so child output for
		/// this element goes through the inherited members over Children.
		/// </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer
				.WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
				.WriteAttachedProperties(AttachedProperties)
				.SerializeChildrenElements(this)
				.WriteEndElement();
		}
	}

	/// <summary>
	/// Path.RenderTransform has the same structure as XpsPathGeometryTransformContent: one matrix
	/// slot filled by content numbered 6, and attached properties only. It differs in element name
	/// and UniqueNumber.
	/// </summary>
	[DebuggerDisplay("XpsPathRenderTransformContent")]
	public class XpsPathRenderTransformContent : XpsContentWithSpecificChildrenElement
	{
		public static readonly string ElementName = XpsNameTable.Path_RenderTransform;
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		public XpsMatrixTransformContent MatrixTransform { get; set; }

		public override int ContentNumber { get { return UniqueNumber; } }
		public const int UniqueNumber = 36;

		public static XpsPathRenderTransformContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);
			XpsPathRenderTransformContent resource = new XpsPathRenderTransformContent();
			bool emptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string localName = xpsParser.LocalName;
				if (XpsContentElement.IsAttachedProperty(localName))
				{
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = localName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						resource.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(localName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
			if (!emptyElement)
			{
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement content = xpsParser.ParseContentElement();
					switch (content.ContentNumber)
					{
						// A later matrix child overwrites an earlier one.
						case 6:
							resource.MatrixTransform = (XpsMatrixTransformContent)content;
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(content, ElementName, Namespace);
							break;
					}
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
			}
			xpsParser.MoveToNextElement();
			return resource;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer
				.WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
				.WriteAttachedProperties(AttachedProperties)
				.SerializeChildrenElements(this)
				.WriteEndElement();
		}

		protected override bool HaveChildren()
		{
			return base.HaveChildren() || MatrixTransform != null;
		}

		protected override IEnumerable<XpsContentElement> EnumerateSpecialChildren()
		{
			// May yield null when no matrix child was parsed or set.
			yield return MatrixTransform;
		}
	}

	/// <summary>
	/// Path.Stroke is parsed exactly like Path.OpacityMask. It accepts the same five child numbers
	/// into Children and rejects every other child and attribute.
	/// </summary>
	[DebuggerDisplay("XpsPathStrokeContent")]
	public class XpsPathStrokeContent : XpsContentWithChildrenElement
	{
		public static readonly string ElementName = XpsNameTable.Path_Stroke;
		public static readonly XpsXmlNamespace Namespace = XpsXmlNamespaces.Xps;

		public override int ContentNumber { get { return UniqueNumber; } }
		public const int UniqueNumber = 50;

		public static XpsPathStrokeContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);
			XpsPathStrokeContent resource = new XpsPathStrokeContent();
			bool emptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string localName = xpsParser.LocalName;
				if (XpsContentElement.IsAttachedProperty(localName))
				{
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = localName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						resource.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(localName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
			if (!emptyElement)
			{
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement content = xpsParser.ParseContentElement();
					switch (content.ContentNumber)
					{
						// All five cases share one body, which appends to Children in document
						// order.
						case 8:
							resource.Children.Add(content);
							break;
						case 10:
							resource.Children.Add(content);
							break;
						case 11:
							resource.Children.Add(content);
							break;
						case 7:
							resource.Children.Add(content);
							break;
						case 9:
							resource.Children.Add(content);
							break;
						default:
							xpsParser.ThrowUnexpectedChildElement(content, ElementName, Namespace);
							break;
					}
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
			}
			xpsParser.MoveToNextElement();
			return resource;
		}

		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer
				.WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
				.WriteAttachedProperties(AttachedProperties)
				.SerializeChildrenElements(this)
				.WriteEndElement();
		}
	}

	/// <summary>
	/// A leaf segment element with IsStroked and Points attributes and no child elements.
	/// </summary>
	[DebuggerDisplay("XpsPolyBezierSegmentContent")]
	public class XpsPolyBezierSegmentContent : XpsContentElement
	{
		/// <summary>
		/// Built in the static constructor. It registers two names, so only IsStroked and Points
		/// reach the assigners.
		/// </summary>
		private static readonly Dictionary<string, Action<XpsPolyBezierSegmentContent, IXpsDOMParser>> AssignerActionByAttribute;

		public static readonly string ElementName;
		public static readonly XpsXmlNamespace Namespace;

		public XpsAttributeValue IsStroked { get; set; }
		public XpsAttributeValue Points { get; set; }

		public override int ContentNumber { get { return UniqueNumber; } }
		public const int UniqueNumber = 21;

		static XpsPolyBezierSegmentContent()
		{
			ElementName = XpsNameTable.PolyBezierSegment;
			Namespace = XpsXmlNamespaces.Xps;
			AssignerActionByAttribute = new Dictionary<string, Action<XpsPolyBezierSegmentContent, IXpsDOMParser>>();
			AssignerActionByAttribute.Add(
				XpsNameTable.IsStroked,
				delegate(XpsPolyBezierSegmentContent elt, IXpsDOMParser parser)
				{
					elt.IsStroked = parser.CreateAttributeValue(Namespace, XpsPolyBezierSegmentContent.ElementName, XpsNameTable.IsStroked, false);
				}
			);
			AssignerActionByAttribute.Add(
				XpsNameTable.Points,
				delegate(XpsPolyBezierSegmentContent elt, IXpsDOMParser parser)
				{
					elt.Points = parser.CreateAttributeValue(Namespace, XpsPolyBezierSegmentContent.ElementName, XpsNameTable.Points, false);
				}
			);
		}

		/// <summary>
		/// The parser contract matches the other Parse methods: it starts on the start tag and ends
		/// past the element.
		/// </summary>
		public static XpsPolyBezierSegmentContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);
			XpsPolyBezierSegmentContent resource = new XpsPolyBezierSegmentContent();
			bool emptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string localName = xpsParser.LocalName;
				Action<XpsPolyBezierSegmentContent, IXpsDOMParser> action;
				// An IsStroked or Points attribute goes to its assigner first. Attached properties
				// come next, and anything else throws.
				if (AssignerActionByAttribute.TryGetValue(localName, out action))
				{
					action(resource, xpsParser);
				}
				else if (XpsContentElement.IsAttachedProperty(localName))
				{
					// is attached property
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = localName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						resource.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(localName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
			// A non-empty element is still allowed, but it must contain no child element.
			if (!emptyElement)
			{
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement content = xpsParser.ParseContentElement();
					// Every child element is rejected, so the loop completes only when none is
					// present.
					xpsParser.ThrowUnexpectedChildElement(content, ElementName, Namespace);
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
			}
			xpsParser.MoveToNextElement();
			return resource;
		}

		/// <summary>
		/// Points is written through WriteAttributeRequired and IsStroked through
		/// WriteAttributeOptional. Parse does not check that Points was present.
		/// </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer
				.WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
				.WriteAttributeOptional(XpsNameTable.IsStroked, IsStroked)
				.WriteAttributeRequired(XpsNameTable.Points, Points)
				.WriteAttachedProperties(AttachedProperties)
				.WriteEndElement();
		}
	}

	/// <summary>
	/// Same structure as XpsPolyBezierSegmentContent, with its own element name and UniqueNumber
	/// 19.
	/// </summary>
	[DebuggerDisplay("XpsPolyLineSegmentContent")]
	public class XpsPolyLineSegmentContent : XpsContentElement
	{
		private static readonly Dictionary<string, Action<XpsPolyLineSegmentContent, IXpsDOMParser>> AssignerActionByAttribute;

		public static readonly string ElementName;
		public static readonly XpsXmlNamespace Namespace;

		public XpsAttributeValue IsStroked { get; set; }
		public XpsAttributeValue Points { get; set; }

		public override int ContentNumber { get { return UniqueNumber; } }
		public const int UniqueNumber = 19;

		static XpsPolyLineSegmentContent()
		{
			ElementName = XpsNameTable.PolyLineSegment;
			Namespace = XpsXmlNamespaces.Xps;
			// Two entries, IsStroked and Points, both stored as raw attribute values.
			AssignerActionByAttribute = new Dictionary<string, Action<XpsPolyLineSegmentContent, IXpsDOMParser>>();
			AssignerActionByAttribute.Add(
				XpsNameTable.IsStroked,
				delegate(XpsPolyLineSegmentContent elt, IXpsDOMParser parser)
				{
					elt.IsStroked = parser.CreateAttributeValue(Namespace, XpsPolyLineSegmentContent.ElementName, XpsNameTable.IsStroked, false);
				}
			);
			AssignerActionByAttribute.Add(
				XpsNameTable.Points,
				delegate(XpsPolyLineSegmentContent elt, IXpsDOMParser parser)
				{
					elt.Points = parser.CreateAttributeValue(Namespace, XpsPolyLineSegmentContent.ElementName, XpsNameTable.Points, false);
				}
			);
		}

		public static XpsPolyLineSegmentContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);
			XpsPolyLineSegmentContent resource = new XpsPolyLineSegmentContent();
			bool emptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string localName = xpsParser.LocalName;
				Action<XpsPolyLineSegmentContent, IXpsDOMParser> action;
				if (AssignerActionByAttribute.TryGetValue(localName, out action))
				{
					action(resource, xpsParser);
				}
				else if (XpsContentElement.IsAttachedProperty(localName))
				{
					// is attached property
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = localName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						resource.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(localName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
			if (!emptyElement)
			{
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement content = xpsParser.ParseContentElement();
					// Any child element is rejected here.
					xpsParser.ThrowUnexpectedChildElement(content, ElementName, Namespace);
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
			}
			xpsParser.MoveToNextElement();
			return resource;
		}

		/// <summary>
		/// Points uses the required writer and IsStroked the optional one, in that order, followed
		/// by attached properties.
		/// </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer
				.WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
				.WriteAttributeOptional(XpsNameTable.IsStroked, IsStroked)
				.WriteAttributeRequired(XpsNameTable.Points, Points)
				.WriteAttachedProperties(AttachedProperties)
				.WriteEndElement();
		}
	}

	/// <summary>
	/// Same structure as the other two poly segments, with its own element name and UniqueNumber
	/// 22.
	/// </summary>
	[DebuggerDisplay("XpsPolyQuadraticBezierSegmentContent")]
	public class XpsPolyQuadraticBezierSegmentContent : XpsContentElement
	{
		private static readonly Dictionary<string, Action<XpsPolyQuadraticBezierSegmentContent, IXpsDOMParser>> AssignerActionByAttribute;

		public static readonly string ElementName;
		public static readonly XpsXmlNamespace Namespace;

		public XpsAttributeValue IsStroked { get; set; }
		public XpsAttributeValue Points { get; set; }

		public override int ContentNumber { get { return UniqueNumber; } }
		public const int UniqueNumber = 22;

		static XpsPolyQuadraticBezierSegmentContent()
		{
			ElementName = XpsNameTable.PolyQuadraticBezierSegment;
			Namespace = XpsXmlNamespaces.Xps;
			// Registers the same two attribute names as the other segment classes.
			AssignerActionByAttribute = new Dictionary<string, Action<XpsPolyQuadraticBezierSegmentContent, IXpsDOMParser>>();
			AssignerActionByAttribute.Add(
				XpsNameTable.IsStroked,
				delegate(XpsPolyQuadraticBezierSegmentContent elt, IXpsDOMParser parser)
				{
					elt.IsStroked = parser.CreateAttributeValue(Namespace, XpsPolyQuadraticBezierSegmentContent.ElementName, XpsNameTable.IsStroked, false);
				}
			);
			AssignerActionByAttribute.Add(
				XpsNameTable.Points,
				delegate(XpsPolyQuadraticBezierSegmentContent elt, IXpsDOMParser parser)
				{
					elt.Points = parser.CreateAttributeValue(Namespace, XpsPolyQuadraticBezierSegmentContent.ElementName, XpsNameTable.Points, false);
				}
			);
		}

		public static XpsPolyQuadraticBezierSegmentContent Parse(IXpsDOMParser xpsParser)
		{
			xpsParser.ThrowIfNotElement(ElementName, Namespace);
			XpsPolyQuadraticBezierSegmentContent resource = new XpsPolyQuadraticBezierSegmentContent();
			bool emptyElement = xpsParser.IsEmptyElement;
			while (xpsParser.MoveToNextAttribute(true))
			{
				string localName = xpsParser.LocalName;
				Action<XpsPolyQuadraticBezierSegmentContent, IXpsDOMParser> action;
				if (AssignerActionByAttribute.TryGetValue(localName, out action))
				{
					action(resource, xpsParser);
				}
				else if (XpsContentElement.IsAttachedProperty(localName))
				{
					// is attached property
					if (!xpsParser.SkipAttachedProperty)
					{
						XpsAttachedProperty attachedProperty = new XpsAttachedProperty();
						attachedProperty.Name = localName;
						attachedProperty.Value = xpsParser.CreateAttributeValue();
						resource.AttachedProperties.Add(attachedProperty);
					}
				}
				else
				{
					xpsParser.ThrowUnexpectedAttribute(localName, xpsParser.Prefix, ElementName, Namespace);
				}
			}
			if (!emptyElement)
			{
				xpsParser.MoveToNextElement();
				while (xpsParser.IsStartElement())
				{
					XpsContentElement content = xpsParser.ParseContentElement();
					// Child elements are not allowed, so the first one throws.
					xpsParser.ThrowUnexpectedChildElement(content, ElementName, Namespace);
				}
				xpsParser.ThrowIfNotEndElement(ElementName, Namespace);
			}
			xpsParser.MoveToNextElement();
			return resource;
		}

		/// <summary>
		/// The attribute order, IsStroked then Points, matches the other two segment serializers.
		/// </summary>
		protected override void Serialize(IXpsSerializer xpsSerializer)
		{
			xpsSerializer
				.WriteStartElement(ElementName, Namespace[xpsSerializer.DocumentMode])
				.WriteAttributeOptional(XpsNameTable.IsStroked, IsStroked)
				.WriteAttributeRequired(XpsNameTable.Points, Points)
				.WriteAttachedProperties(AttachedProperties)
				.WriteEndElement();
		}
	}
}
