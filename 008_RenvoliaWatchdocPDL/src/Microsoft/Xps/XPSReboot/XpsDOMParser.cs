/*
 * Turns one XML part of an XPS package into a tree of XpsContentElement objects by handing each
 * element to a parse delegate looked up by its namespace URI and local name. The static
 * constructor fills a shared two-level lookup table once for all instances. Parse finds the root
 * element, records whether its namespace marks the Microsoft or the OpenXps form, and dispatches
 * it through ParseContentElement. The registered delegates receive this object as IXpsDOMParser
 * and call back into it to move the reader, build attribute values through the value-creation
 * strategy, recurse into children and raise errors. Each instance wraps one reader for one part
 * and keeps the detected mode and a stack of the element names being parsed, which error messages
 * use for context.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Renvolia.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	// This class parses an XPS part and creates the corresponding DOM.
	public sealed class XpsDOMParser : IXpsDOMParser
	{
		/// <summary>
		/// Shared diagnostics sink; ThrowParsingException writes its message here as a warning,
		/// when warnings are enabled, before throwing.
		/// </summary>
		static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsDOMParser");
		/// <summary>
		/// Stored only so that parsing exception messages can say which part failed.
		/// </summary>
		private readonly string m_partName;
		/// <summary>
		/// Receives the reader's current value segment whenever a parse delegate asks for an
		/// attribute or text value, and decides whether attached properties are skipped.
		/// </summary>
		private readonly XpsDOMParserValueCreationStrategy m_valueCreationStrategy;
		private readonly XmlReaderFromCharArray m_xmlReader;
		/// <summary>
		/// Stays null until Parse sees a root element in one of the two known XPS namespaces;
		/// DocumentModeDetected reads null as the Microsoft mode.
		/// </summary>
		private XpsDocumentMode? m_xpsDocumentModeDetected;

		/// <summary>
		/// Registry of parse delegates keyed first by namespace URI and then by element local name;
		/// it is filled only in the static constructor and then read by every instance.
		/// </summary>
		private class ParseMethodHolder
		{
			private readonly Dictionary<string, Dictionary<string, Func<IXpsDOMParser, XpsContentElement>>> ParseMethodByElementNameByNamespace = new Dictionary<string, Dictionary<string, Func<IXpsDOMParser, XpsContentElement>>>();

			/// <summary>
			/// Registers the same delegate under both the Microsoft and the OpenXps URI of the
			/// namespace, so an element is found whichever form the document uses.
			/// </summary>
			public void Add(XpsXmlNamespace ns, string localName, Func<IXpsDOMParser, XpsContentElement> parseMethod)
			{
				if (ns == null)
				{
					throw new ArgumentNullException("ns");
				}
				if (string.IsNullOrEmpty(localName))
				{
					throw new ArgumentNullException("localName");
				}
				if (parseMethod == null)
				{
					throw new ArgumentNullException("parseMethod");
				}
				Add(ns[XpsDocumentMode.Microsoft], localName, parseMethod);
				Add(ns[XpsDocumentMode.OpenXps], localName, parseMethod);
			}

			/// <summary>
			/// The inner dictionary for a namespace is created on first use; registering the same
			/// namespace and local name again replaces the earlier delegate without error.
			/// </summary>
			public void Add(string ns, string localName, Func<IXpsDOMParser, XpsContentElement> parseMethod)
			{
				if (string.IsNullOrEmpty(ns))
				{
					throw new ArgumentNullException("ns");
				}
				if (string.IsNullOrEmpty(localName))
				{
					throw new ArgumentNullException("localName");
				}
				if (parseMethod == null)
				{
					throw new ArgumentNullException("parseMethod");
				}
				if (!ParseMethodByElementNameByNamespace.TryGetValue(ns, out Dictionary<string, Func<IXpsDOMParser, XpsContentElement>> value))
				{
					value = new Dictionary<string, Func<IXpsDOMParser, XpsContentElement>>();
					ParseMethodByElementNameByNamespace[ns] = value;
				}
				value[localName] = parseMethod;
			}

			/// <summary>
			/// The out delegate is null whenever false is returned, whether the namespace or the
			/// local name was missing.
			/// </summary>
			public bool TryGet(string ns, string localName, out Func<IXpsDOMParser, XpsContentElement> parseMethod)
			{
				parseMethod = null;
				if (!ParseMethodByElementNameByNamespace.TryGetValue(ns, out Dictionary<string, Func<IXpsDOMParser, XpsContentElement>> value))
				{
					return false;
				}
				return value.TryGetValue(localName, out parseMethod);
			}
		}

		/// <summary>
		/// Local names of the elements whose parse delegates are currently running, innermost on
		/// top; ThrowParsingException peeks it to say where a failure happened.
		/// </summary>
		private readonly Stack<string> m_parseMethods = new Stack<string>();

		private static readonly ParseMethodHolder ParseMethods;

		/// <summary>
		/// Builds the table once per type. Entries whose Namespace member is a XpsXmlNamespace go
		/// through the overload that registers both URI forms, while a plain string namespace is
		/// registered once as given.
		/// </summary>
		static XpsDOMParser()
		{
			ParseMethodHolder parseMethodHolder = new ParseMethodHolder();
			parseMethodHolder.Add(XpsTypesContent.Namespace, XpsTypesContent.ElementName, XpsTypesContent.Parse);
			parseMethodHolder.Add(XpsDefaultContent.Namespace, XpsDefaultContent.ElementName, XpsDefaultContent.Parse);
			parseMethodHolder.Add(XpsOverrideContent.Namespace, XpsOverrideContent.ElementName, XpsOverrideContent.Parse);
			parseMethodHolder.Add(XpsRelationshipsContent.Namespace, XpsRelationshipsContent.ElementName, XpsRelationshipsContent.Parse);
			parseMethodHolder.Add(XpsRelationshipContent.Namespace, XpsRelationshipContent.ElementName, XpsRelationshipContent.Parse);
			parseMethodHolder.Add(XpsFixedDocumentSequenceContent.Namespace, XpsFixedDocumentSequenceContent.ElementName, XpsFixedDocumentSequenceContent.Parse);
			parseMethodHolder.Add(XpsDocumentReferenceContent.Namespace, XpsDocumentReferenceContent.ElementName, XpsDocumentReferenceContent.Parse);
			parseMethodHolder.Add(XpsFixedDocumentContent.Namespace, XpsFixedDocumentContent.ElementName, XpsFixedDocumentContent.Parse);
			parseMethodHolder.Add(XpsPageContentContent.Namespace, XpsPageContentContent.ElementName, XpsPageContentContent.Parse);
			parseMethodHolder.Add(XpsFixedPageContent.Namespace, XpsFixedPageContent.ElementName, XpsFixedPageContent.Parse);
			parseMethodHolder.Add(XpsFixedPageResourcesContent.Namespace, XpsFixedPageResourcesContent.ElementName, XpsFixedPageResourcesContent.Parse);
			// These two entries pass the element name as a literal instead of an ElementName
			// member.
			parseMethodHolder.Add(XpsPrintTicketContent.Namespace, "PrintTicket", XpsPrintTicketContent.Parse);
			parseMethodHolder.Add(XpsParameterInitContent.Namespace, XpsParameterInitContent.ElementName, XpsParameterInitContent.Parse);
			parseMethodHolder.Add(XpsValueContent.Namespace, "Value", XpsValueContent.Parse);
			parseMethodHolder.Add(XpsPropertyContent.Namespace, XpsPropertyContent.ElementName, XpsPropertyContent.Parse);
			parseMethodHolder.Add(XpsFeatureContent.Namespace, XpsFeatureContent.ElementName, XpsFeatureContent.Parse);
			parseMethodHolder.Add(XpsOptionContent.Namespace, XpsOptionContent.ElementName, XpsOptionContent.Parse);
			parseMethodHolder.Add(XpsScoredPropertyContent.Namespace, XpsScoredPropertyContent.ElementName, XpsScoredPropertyContent.Parse);
			parseMethodHolder.Add(XpsParameterRefContent.Namespace, XpsParameterRefContent.ElementName, XpsParameterRefContent.Parse);
			parseMethodHolder.Add(XpsResourceDictionaryContent.Namespace, XpsResourceDictionaryContent.ElementName, XpsResourceDictionaryContent.Parse);
			parseMethodHolder.Add(XpsMatrixTransformContent.Namespace, XpsMatrixTransformContent.ElementName, XpsMatrixTransformContent.Parse);
			parseMethodHolder.Add(XpsSolidColorBrushContent.Namespace, XpsSolidColorBrushContent.ElementName, XpsSolidColorBrushContent.Parse);
			parseMethodHolder.Add(XpsImageBrushContent.Namespace, XpsImageBrushContent.ElementName, XpsImageBrushContent.Parse);
			parseMethodHolder.Add(XpsVisualBrushContent.Namespace, XpsVisualBrushContent.ElementName, XpsVisualBrushContent.Parse);
			parseMethodHolder.Add(XpsLinearGradientBrushContent.Namespace, XpsLinearGradientBrushContent.ElementName, XpsLinearGradientBrushContent.Parse);
			parseMethodHolder.Add(XpsRadialGradientBrushContent.Namespace, XpsRadialGradientBrushContent.ElementName, XpsRadialGradientBrushContent.Parse);
			parseMethodHolder.Add(XpsGlyphsContent.Namespace, XpsGlyphsContent.ElementName, XpsGlyphsContent.Parse);
			parseMethodHolder.Add(XpsPathContent.Namespace, XpsPathContent.ElementName, XpsPathContent.Parse);
			parseMethodHolder.Add(XpsCanvasContent.Namespace, XpsCanvasContent.ElementName, XpsCanvasContent.Parse);
			parseMethodHolder.Add(XpsGradientStopContent.Namespace, XpsGradientStopContent.ElementName, XpsGradientStopContent.Parse);
			parseMethodHolder.Add(XpsPathGeometryContent.Namespace, XpsPathGeometryContent.ElementName, XpsPathGeometryContent.Parse);
			parseMethodHolder.Add(XpsPathFigureContent.Namespace, XpsPathFigureContent.ElementName, XpsPathFigureContent.Parse);
			parseMethodHolder.Add(XpsPolyLineSegmentContent.Namespace, XpsPolyLineSegmentContent.ElementName, XpsPolyLineSegmentContent.Parse);
			parseMethodHolder.Add(XpsArcSegmentContent.Namespace, XpsArcSegmentContent.ElementName, XpsArcSegmentContent.Parse);
			parseMethodHolder.Add(XpsPolyBezierSegmentContent.Namespace, XpsPolyBezierSegmentContent.ElementName, XpsPolyBezierSegmentContent.Parse);
			parseMethodHolder.Add(XpsPolyQuadraticBezierSegmentContent.Namespace, XpsPolyQuadraticBezierSegmentContent.ElementName, XpsPolyQuadraticBezierSegmentContent.Parse);
			parseMethodHolder.Add(XpsLinkTargetContent.Namespace, XpsLinkTargetContent.ElementName, XpsLinkTargetContent.Parse);
			parseMethodHolder.Add(XpsImageBrushTransformContent.Namespace, XpsImageBrushTransformContent.ElementName, XpsImageBrushTransformContent.Parse);
			parseMethodHolder.Add(XpsVisualBrushTransformContent.Namespace, XpsVisualBrushTransformContent.ElementName, XpsVisualBrushTransformContent.Parse);
			parseMethodHolder.Add(XpsLinearGradientBrushTransformContent.Namespace, XpsLinearGradientBrushTransformContent.ElementName, XpsLinearGradientBrushTransformContent.Parse);
			parseMethodHolder.Add(XpsRadialGradientBrushTransformContent.Namespace, XpsRadialGradientBrushTransformContent.ElementName, XpsRadialGradientBrushTransformContent.Parse);
			parseMethodHolder.Add(XpsPathGeometryTransformContent.Namespace, XpsPathGeometryTransformContent.ElementName, XpsPathGeometryTransformContent.Parse);
			parseMethodHolder.Add(XpsGlyphsRenderTransformContent.Namespace, XpsGlyphsRenderTransformContent.ElementName, XpsGlyphsRenderTransformContent.Parse);
			parseMethodHolder.Add(XpsPathRenderTransformContent.Namespace, XpsPathRenderTransformContent.ElementName, XpsPathRenderTransformContent.Parse);
			parseMethodHolder.Add(XpsCanvasRenderTransformContent.Namespace, XpsCanvasRenderTransformContent.ElementName, XpsCanvasRenderTransformContent.Parse);
			parseMethodHolder.Add(XpsVisualBrushVisualContent.Namespace, XpsVisualBrushVisualContent.ElementName, XpsVisualBrushVisualContent.Parse);
			parseMethodHolder.Add(XpsLinearGradientBrushGradientStopsContent.Namespace, XpsLinearGradientBrushGradientStopsContent.ElementName, XpsLinearGradientBrushGradientStopsContent.Parse);
			parseMethodHolder.Add(XpsRadialGradientBrushGradientStopsContent.Namespace, XpsRadialGradientBrushGradientStopsContent.ElementName, XpsRadialGradientBrushGradientStopsContent.Parse);
			parseMethodHolder.Add(XpsGlyphsClipContent.Namespace, XpsGlyphsClipContent.ElementName, XpsGlyphsClipContent.Parse);
			parseMethodHolder.Add(XpsPathClipContent.Namespace, XpsPathClipContent.ElementName, XpsPathClipContent.Parse);
			parseMethodHolder.Add(XpsCanvasClipContent.Namespace, XpsCanvasClipContent.ElementName, XpsCanvasClipContent.Parse);
			parseMethodHolder.Add(XpsGlyphsOpacityMaskContent.Namespace, XpsGlyphsOpacityMaskContent.ElementName, XpsGlyphsOpacityMaskContent.Parse);
			parseMethodHolder.Add(XpsPathOpacityMaskContent.Namespace, XpsPathOpacityMaskContent.ElementName, XpsPathOpacityMaskContent.Parse);
			parseMethodHolder.Add(XpsCanvasOpacityMaskContent.Namespace, XpsCanvasOpacityMaskContent.ElementName, XpsCanvasOpacityMaskContent.Parse);
			parseMethodHolder.Add(XpsGlyphsFillContent.Namespace, XpsGlyphsFillContent.ElementName, XpsGlyphsFillContent.Parse);
			parseMethodHolder.Add(XpsPathFillContent.Namespace, XpsPathFillContent.ElementName, XpsPathFillContent.Parse);
			parseMethodHolder.Add(XpsPathDataContent.Namespace, XpsPathDataContent.ElementName, XpsPathDataContent.Parse);
			parseMethodHolder.Add(XpsPathStrokeContent.Namespace, XpsPathStrokeContent.ElementName, XpsPathStrokeContent.Parse);
			parseMethodHolder.Add(XpsCanvasResourcesContent.Namespace, XpsCanvasResourcesContent.ElementName, XpsCanvasResourcesContent.Parse);
			// The static field is set only after every entry is added, so it never holds a partly
			// filled table.
			ParseMethods = parseMethodHolder;
		}

		/// <summary>
		/// Arguments are stored without checks; one instance serves one part and one reader,
		/// because the detected mode and the element stack belong to that parse.
		/// </summary>
		public XpsDOMParser(string partName, XpsDOMParserValueCreationStrategy valueCreationStrategy, XmlReaderFromCharArray xmlReader)
		{
			m_partName = partName;
			m_valueCreationStrategy = valueCreationStrategy;
			m_xmlReader = xmlReader;
		}

		/// <summary>
		/// Shortcut to directly parse the text stream.
		/// It ignores the 'xml' declaration (encoding) per spec.
		/// </summary>
		public XpsContentElement Parse()
		{
			// Every path through the loop body returns, so only the first node after any
			// declaration and comments decides the result; an empty input returns null.
			while (m_xmlReader.Read())
			{
				// MoveBeyondThisElement ends with Read plus MoveToContent, so after a declaration
				// or comment the reader lands on the next content node with whitespace skipped.
				while ((m_xmlReader.NodeType == XmlNodeType.XmlDeclaration) || (m_xmlReader.NodeType == XmlNodeType.Comment))
				{
					AsIXpsDOMParser.MoveBeyondThisElement();
				}
				// Anything other than an element here, such as text or an end tag, makes the part
				// yield no DOM instead of an exception.
				if (m_xmlReader.NodeType != XmlNodeType.Element)
				{
					return null;
				}
				// Only the root's namespace sets the mode; a root in any other namespace or none
				// leaves it null, which later reads as Microsoft.
				string namespaceURI = m_xmlReader.NamespaceURI;
				if (!string.IsNullOrEmpty(namespaceURI))
				{
					if (string.Equals(namespaceURI, XpsXmlNamespaces.Xps[XpsDocumentMode.Microsoft], StringComparison.Ordinal))
					{
						m_xpsDocumentModeDetected = XpsDocumentMode.Microsoft;
					}
					else if (string.Equals(namespaceURI, XpsXmlNamespaces.Xps[XpsDocumentMode.OpenXps], StringComparison.Ordinal))
					{
						m_xpsDocumentModeDetected = XpsDocumentMode.OpenXps;
					}
				}
				// Child elements are parsed by the root's delegate calling back into
				// ParseContentElement, so the whole tree is built inside this single call.
				return AsIXpsDOMParser.ParseContentElement();
			}
			return null;
		}

		/// <summary>
		/// Raw read with no skipping of whitespace or other non-content nodes, unlike
		/// MoveToNextElement.
		/// </summary>
		bool IXpsDOMParser.Read()
		{
			return m_xmlReader.Read();
		}

		// Parses the element the reader is positioned on, dispatching to the parse method registered for its namespace and local name.
		XpsContentElement IXpsDOMParser.ParseContentElement()
		{
			// Precondition: the reader must be positioned on a start tag; calling this anywhere
			// else is a programming error, not a document error.
			if (m_xmlReader.NodeType != XmlNodeType.Element)
			{
				throw new InvalidOperationException();
			}
			// Lookup uses the URI exactly as the reader reports it, which matches because the
			// table holds both URI forms; an unregistered pair throws XpsDOMParserException.
			if (!ParseMethods.TryGet(m_xmlReader.NamespaceURI, m_xmlReader.LocalName, out Func<IXpsDOMParser, XpsContentElement> value))
			{
				AsIXpsDOMParser.ThrowUnkownElement(m_xmlReader.LocalName, m_xmlReader.NamespaceURI);
			}
			// Pushed before the delegate runs so that any error raised while parsing this element
			// or its attributes names it as the enclosing element.
			m_parseMethods.Push(m_xmlReader.LocalName);
			XpsContentElement result = value(this);
			// Set after the delegate returns, so children get the mode when their own parse
			// finishes; since only Parse changes the mode, every element of one part gets the same
			// value.
			result.DocumentMode = DocumentModeDetected;
			m_parseMethods.Pop();
			return result;
		}

		XpsDocumentMode IXpsDOMParser.DocumentModeDetected
		{
			get
			{
				return DocumentModeDetected;
			}
		}

		/// <summary>
		/// Falls back to Microsoft when no known root namespace was seen, so namespace-resolving
		/// overloads below always get a definite URI.
		/// </summary>
		private XpsDocumentMode DocumentModeDetected
		{
			get
			{
				return m_xpsDocumentModeDetected ?? XpsDocumentMode.Microsoft;
			}
		}

		bool IXpsDOMParser.IsEmptyElement
		{
			get
			{
				return m_xmlReader.IsEmptyElement;
			}
		}

		bool IXpsDOMParser.IsStartElement()
		{
			return m_xmlReader.IsStartElement();
		}

		/// <summary>
		/// Skips the current node and everything inside it, leaving the reader on the next content
		/// node. For example, on &lt;a&gt;&lt;b/&gt;x&lt;/a&gt;&lt;c/&gt; starting at a: step to b,
		/// recurse over b to reach the text, step over the text to the end tag of a, leave the
		/// loop, then step once more to c.
		/// </summary>
		void IXpsDOMParser.MoveBeyondThisElement()
		{
			// Empty elements and comments have nothing inside them, so only the final step is
			// needed.
			if (!m_xmlReader.IsEmptyElement && (m_xmlReader.NodeType != XmlNodeType.Comment))
			{
				if (m_xmlReader.NodeType == XmlNodeType.XmlDeclaration)
				{
					AsIXpsDOMParser.MoveToNextElement();
					return;
				}
				// When positioned on an attribute the reader first returns to its owning element,
				// because emptiness and children belong to the element.
				if (m_xmlReader.NodeType == XmlNodeType.Attribute)
				{
					m_xmlReader.MoveToElement();
					if (m_xmlReader.IsEmptyElement)
					{
						AsIXpsDOMParser.MoveToNextElement();
						return;
					}
				}
				AsIXpsDOMParser.MoveToNextElement();
				// Child elements recurse so that nested content is skipped fully; text and CDATA
				// are stepped over one node at a time. The loop stops at the first other node,
				// normally the end tag.
				while (m_xmlReader.IsStartElement() || (m_xmlReader.NodeType == XmlNodeType.Text) || (m_xmlReader.NodeType == XmlNodeType.CDATA))
				{
					if (m_xmlReader.NodeType == XmlNodeType.Element)
					{
						AsIXpsDOMParser.MoveBeyondThisElement();
					}
					else
					{
						AsIXpsDOMParser.MoveToNextElement();
					}
				}
			}
			// Steps past the end tag, or past the empty element or comment, to the following
			// content node.
			AsIXpsDOMParser.MoveToNextElement();
		}

		/// <summary>
		/// Both variants return false once no attribute is left, so callers can drive a while loop
		/// over an element's attributes.
		/// </summary>
		bool IXpsDOMParser.MoveToNextAttribute(bool skipNamespaceDeclaration)
		{
			if (skipNamespaceDeclaration)
			{
				return MoveToNextAttributeSkipNamespaceDeclaration();
			}
			return MovetoNextAttributeDontSkipNamespaceDeclaration();
		}

		/// <summary>
		/// Skips only an unprefixed xmlns attribute; prefixed declarations such as xmlns:p have
		/// prefix xmlns and local name p and are returned to the caller.
		/// </summary>
		private bool MovetoNextAttributeDontSkipNamespaceDeclaration()
		{
			bool flag = false;
			bool prefix_xmlns_local_nameEquals_xmlns;
			do
			{
				flag = m_xmlReader.MoveToNextAttribute();
				if (flag && m_xmlReader.NodeType == XmlNodeType.Attribute)
				{
					string prefix = m_xmlReader.Prefix;
					string localName = m_xmlReader.LocalName;
					prefix_xmlns_local_nameEquals_xmlns = string.IsNullOrEmpty(prefix) && string.Equals(localName, "xmlns", StringComparison.Ordinal);
				}
				else
				{
					prefix_xmlns_local_nameEquals_xmlns = false;
				}
			}
			while (prefix_xmlns_local_nameEquals_xmlns);
			return flag;
		}

		/// <summary>
		/// Skips any attribute whose qualified name begins with xmlns, so both the default
		/// declaration and every prefixed declaration are passed over.
		/// </summary>
		private bool MoveToNextAttributeSkipNamespaceDeclaration()
		{
			bool flag = false;
			bool bIsNamespaceDecl;
			do
			{
				flag = m_xmlReader.MoveToNextAttribute();
				if (flag && m_xmlReader.NodeType == XmlNodeType.Attribute)
				{
					string name = m_xmlReader.Name;
					bIsNamespaceDecl = ((name[0] == 'x') && (name[1] == 'm') && (name[2] == 'l') && (name[3] == 'n') && (name[4] == 's'));
				}
				else
				{
					bIsNamespaceDecl = false;
				}
			}
			while (bIsNamespaceDecl);
			return flag;
		}

		/// <summary>
		/// Returns true only when it lands on a start tag; on an end tag, text or end of input it
		/// returns false although the reader has still moved, so callers must check NodeType before
		/// reading again.
		/// </summary>
		bool IXpsDOMParser.MoveToNextElement()
		{
			bool flag = m_xmlReader.Read();
			if (flag)
			{
				// MoveToContent passes over whitespace, comments and processing instructions and
				// stops at the next element, end tag, text or CDATA node.
				XmlNodeType nodeType = m_xmlReader.MoveToContent();
				flag = (nodeType == XmlNodeType.Element);
			}
			return flag;
		}

		XmlNodeType IXpsDOMParser.NodeType
		{
			get { return m_xmlReader.NodeType; }
		}

		string IXpsDOMParser.Name
		{
			get { return m_xmlReader.Name; }
		}

		string IXpsDOMParser.LocalName
		{
			get { return m_xmlReader.LocalName; }
		}

		string IXpsDOMParser.Prefix
		{
			get { return m_xmlReader.Prefix; }
		}

		bool IXpsDOMParser.SkipAttachedProperty
		{
			get { return m_valueCreationStrategy.SkipAttachedProperty; }
		}

		/// <summary>
		/// All value builders hand over the reader's current value segment, so they must be called
		/// while the reader sits on the attribute or text node whose value is wanted.
		/// </summary>
		XpsAttributeValue IXpsDOMParser.CreateAttributeValueForText()
		{
			return m_valueCreationStrategy.CreateAttributeValueForText(m_xmlReader.ValueSegment);
		}

		XpsAttributeValue IXpsDOMParser.CreateAttributeValue()
		{
			return m_valueCreationStrategy.CreateAttributeValue(m_xmlReader.ValueSegment);
		}

		/// <summary>
		/// The namespace, element and attribute names and the prefix flag go to the strategy with
		/// the value, which can use them to choose how the value is built.
		/// </summary>
		XpsAttributeValue IXpsDOMParser.CreateAttributeValue(string ns, string elementName, string attributeName, bool havePrefix)
		{
			return m_valueCreationStrategy.CreateAttributeValue(m_xmlReader.ValueSegment, ns, elementName, attributeName, havePrefix);
		}

		XpsAttributeValue IXpsDOMParser.CreateAttributeValue(XpsXmlNamespace ns, string elementName, string attributeName, bool havePrefix)
		{
			return m_valueCreationStrategy.CreateAttributeValue(m_xmlReader.ValueSegment, ns, elementName, attributeName, havePrefix);
		}

		/// <summary>
		/// Explicit interface members are reachable only through the interface type, so internal
		/// code goes through this property to call them.
		/// </summary>
		private IXpsDOMParser AsIXpsDOMParser
		{
			get
			{
				return this;
			}
		}
		void IXpsDOMParser.ThrowIfNotElement(string localName, string ns)
		{
			ThrowIfNotElement(localName, ns);
		}

		/// <summary>
		/// The namespace is turned into the single URI of the detected mode, so an element in the
		/// other mode's namespace fails this check even though dispatch accepted it.
		/// </summary>
		void IXpsDOMParser.ThrowIfNotElement(string localName, XpsXmlNamespace ns)
		{
			ThrowIfNotElement(localName, ns[DocumentModeDetected]);
		}

		void IXpsDOMParser.ThrowIfNotEndElement(string localName, string ns)
		{
			ThrowIfNotEndElement(localName, ns);
		}

		void IXpsDOMParser.ThrowIfNotEndElement(string localName, XpsXmlNamespace ns)
		{
			ThrowIfNotEndElement(localName, ns[DocumentModeDetected]);
		}

		/// <summary>
		/// Every Throw helper below formats a message and always ends in ThrowParsingException, so
		/// none of them returns.
		/// </summary>
		void IXpsDOMParser.ThrowUnkownElement(string localName, string ns)
		{
			string errorMessage = string.Format("Unknown element {0}", PrettyPrintElement(localName, ns));
			ThrowParsingException(errorMessage);
		}

		void IXpsDOMParser.ThrowUnkownElement(string localName, XpsXmlNamespace ns)
		{
			string errorMessage = string.Format("Unknown element {0}", PrettyPrintElement(localName, ns));
			ThrowParsingException(errorMessage);
		}

		void IXpsDOMParser.ThrowUnexpectedEmptyElement(string localName, string ns)
		{
			string errorMessage = string.Format("Unexpected empty element {0}", PrettyPrintElement(localName, ns));
			ThrowParsingException(errorMessage);
		}

		void IXpsDOMParser.ThrowUnexpectedEmptyElement(string localName, XpsXmlNamespace ns)
		{
			string errorMessage = string.Format("Unexpected empty element {0}", PrettyPrintElement(localName, ns));
			ThrowParsingException(errorMessage);
		}

		/// <summary>
		/// The child is described by the runtime type name of its DOM object, not by its XML name,
		/// and by &lt;null&gt; when no object was built.
		/// </summary>
		void IXpsDOMParser.ThrowUnexpectedChildElement(XpsContentElement xpsContentElement, string parentLocalName, string parentNs)
		{
			string errorMessage = string.Format("Unexpected child element {0} inside element {1}", (xpsContentElement != null) ? xpsContentElement.GetType().Name : "<null>", PrettyPrintElement(parentLocalName, parentNs));
			ThrowParsingException(errorMessage);
		}

		void IXpsDOMParser.ThrowUnexpectedChildElement(XpsContentElement xpsContentElement, string parentLocalName, XpsXmlNamespace parentNs)
		{
			string errorMessage = string.Format("Unexpected child element {0} inside element {1}", (xpsContentElement != null) ? xpsContentElement.GetType().Name : "<null>", PrettyPrintElement(parentLocalName, parentNs));
			ThrowParsingException(errorMessage);
		}

		void IXpsDOMParser.ThrowUnexpectedAttribute(string attributeLocalName, string attributeNs, string elementLocalName, string elementNs)
		{
			string errorMessage = string.Format("Unexpected attribute {0} in element {1}", PrettyPrintElement(attributeLocalName, attributeNs), PrettyPrintElement(elementLocalName, elementNs));
			ThrowParsingException(errorMessage);
		}

		void IXpsDOMParser.ThrowUnexpectedAttribute(string attributeLocalName, string attributeNs, string elementLocalName, XpsXmlNamespace elementNs)
		{
			string errorMessage = string.Format("Unexpected attribute {0} in element {1}", PrettyPrintElement(attributeLocalName, attributeNs), PrettyPrintElement(elementLocalName, elementNs));
			ThrowParsingException(errorMessage);
		}

		/// <summary>
		/// Checks run in order of node type, local name and namespace; the first mismatch throws,
		/// so the message reports that first difference.
		/// </summary>
		private void ThrowIfNotElement(string localName, string ns)
		{
			string errorMessage;
			if (m_xmlReader.NodeType != XmlNodeType.Element)
			{
				errorMessage = string.Format("Expected element {0} but was a node of type {1}", PrettyPrintElement(localName, ns), m_xmlReader.NodeType);
				ThrowParsingException(errorMessage);
			}
			if (!string.Equals(m_xmlReader.LocalName, localName, StringComparison.Ordinal))
			{
				errorMessage = string.Format("Expected element {0} but was a element {1}", PrettyPrintElement(localName, ns), PrettyPrintElement(m_xmlReader.LocalName, m_xmlReader.NamespaceURI));
				ThrowParsingException(errorMessage);
			}
			if (!string.Equals(m_xmlReader.NamespaceURI, ns, StringComparison.Ordinal))
			{
				errorMessage = string.Format("Expected element {0} but was a element {1}", PrettyPrintElement(localName, ns), PrettyPrintElement(m_xmlReader.LocalName, m_xmlReader.NamespaceURI));
				ThrowParsingException(errorMessage);
			}
		}

		/// <summary>
		/// Same ordered checks as ThrowIfNotElement but requiring an end tag, used to confirm that
		/// a delegate has reached the close of its own element.
		/// </summary>
		private void ThrowIfNotEndElement(string localName, string ns)
		{
			string errorMessage;
			if (m_xmlReader.NodeType != XmlNodeType.EndElement)
			{
				errorMessage = string.Format("Expected end element {0} but was a node of type {1}", PrettyPrintElement(localName, ns), m_xmlReader.NodeType);
				ThrowParsingException(errorMessage);
			}
			if (!string.Equals(m_xmlReader.LocalName, localName, StringComparison.Ordinal))
			{
				errorMessage = string.Format("Expected end element {0} but was a element {1}", PrettyPrintElement(localName, ns), PrettyPrintElement(m_xmlReader.LocalName, m_xmlReader.NamespaceURI));
				ThrowParsingException(errorMessage);
			}
			if (!string.Equals(m_xmlReader.NamespaceURI, ns, StringComparison.Ordinal))
			{
				errorMessage = string.Format("Expected end element {0} but was a element {1}", PrettyPrintElement(localName, ns), PrettyPrintElement(m_xmlReader.LocalName, m_xmlReader.NamespaceURI));
				ThrowParsingException(errorMessage);
			}
		}

		/// <summary>
		/// Adds the part name, the reader's current node type and name, and the innermost element
		/// being parsed, or Unknown Element when the stack is empty. For example: Unknown element
		/// Foo (in part 'P' near 'Element' 'Foo' inside 'Canvas').
		/// </summary>
		private void ThrowParsingException(string errorMessage)
		{
			string text = string.Format("{0} (in part '{1}' near '{2}' '{3}' inside '{4}')", errorMessage, m_partName, m_xmlReader.NodeType, m_xmlReader.Name, (m_parseMethods.Count > 0) ? m_parseMethods.Peek() : "Unknown Element");
			if (Sioux.IsWarning)
			{
				Sioux.Warning(text);
			}
			throw new XpsDOMParserException(text);
		}

		/// <summary>
		/// The format puts the namespace in brackets before the local name: Path in namespace ns1
		/// prints as [ns1]:Path, and an empty or null namespace prints the bare local name.
		/// </summary>
		private string PrettyPrintElement(string localName, string ns)
		{
			if (!string.IsNullOrEmpty(ns))
			{
				return string.Format("[{1}]:{0}", localName, ns);
			}
			return localName;
		}
		/// <summary>
		/// Resolves the namespace to the URI of the detected mode before formatting, so messages
		/// show the URI form the document is being read in.
		/// </summary>
		private string PrettyPrintElement(string localName, XpsXmlNamespace ns)
		{
			return PrettyPrintElement(localName, ns[DocumentModeDetected]);
		}
	}
}
