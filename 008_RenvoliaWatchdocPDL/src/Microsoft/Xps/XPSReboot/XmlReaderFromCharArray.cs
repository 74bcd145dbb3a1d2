using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public sealed class XmlReaderFromCharArray
	{
		// Based on System.Xml.NodeData but not a class inheriting NodeData
		// Due to the fact that we parse UTF-16 chars and not UTF-8 bytes
		// we cannot work with Offset in the CharBuffer => Offset in a CharSegment instance
		// Due to the fact that we cannot use memory mapped file,
		// we need to use CharBuffer, that implies that we need CharSegment (with Offset || index of the first char in CharBuffer + Count)
		private CharBufferSegment m_content;
		private NameTable m_nameTable;

		private CharBuffer m_buffer;
		private char[] m_array;

		private int m_position;
		private int m_count;
		private int m_eof;

		public XmlReaderFromCharArray(CharBufferSegment content, NameTable nameTable)
		{
			m_content = content;
			m_nameTable = nameTable;

			m_buffer = content.Buffer;
			m_array = m_buffer.Chars;

			m_position = content.Offset;
			m_count = content.Count;
			// m_position and m_eof are absolute indexes into the shared Chars array, not relative
			// to the segment.
			m_eof = m_position + m_count;

			NodeType = XmlNodeType.None;

			m_currentReadMethod = ReadDeclarationOrReadElement;
		}

		public XmlNodeType NodeType { get; private set; }

		public string Name => GetStringOfNameTable(NameSegment);

		public CharBufferSegment NameSegment { get; private set; }

		public string LocalName => GetStringOfNameTable(LocalNameSegment);

		public CharBufferSegment LocalNameSegment { get; private set; }

		public string Prefix => GetStringOfNameTable(PrefixSegment);

		public CharBufferSegment PrefixSegment { get; private set; }

		public string Value => GetStringOfNameTable(ValueSegment);

		public CharBufferSegment ValueSegment { get; private set; }

		public string NamespaceURI => GetStringOfNameTable(NamespaceURISegment);

		public CharBufferSegment NamespaceURISegment { get; private set; }

		public bool IsEmptyElement { get; private set; }

		public bool Read()
		{
			// End of file check
			if (m_position >= m_eof)
			{
				return false;
			}

			if (m_currentReadMethod == null)
			{
				return false;
			}

			return m_currentReadMethod.Invoke();
		}

		public bool MoveToNextAttribute()
		{
			if (NodeType == XmlNodeType.Element || NodeType == XmlNodeType.Attribute)
			{
				// Valid only from an element or one of its attributes. On false the reader stays
				// on the current node.
				if (m_currentElementDetails.MoveToNextAttribute())
				{
					AttributeDetails attributeDetails = m_currentElementDetails.Attributes[m_currentElementDetails.CurrentAttributeIndex];

					SetNodeDetails(XmlNodeType.Attribute, attributeDetails);

					return true;
				}
			}

			return false;
		}

		public bool IsStartElement()
		{
			return MoveToContent() == XmlNodeType.Element;
		}

		public bool MoveToElement()
		{
			return false;
		}

		/// <summary>
		/// Starts from the current node, so a reader already on content returns without reading.
		/// </summary>
		public XmlNodeType MoveToContent()
		{
			// Skipping comments, processing instructions, all whitespace
			do
			{
				switch (NodeType)
				{
					case XmlNodeType.Element:
					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
					case XmlNodeType.EntityReference:
					case XmlNodeType.EndElement:
					case XmlNodeType.EndEntity:
						return NodeType;

					case XmlNodeType.Attribute:
						MoveToElement();

						return NodeType;

					case XmlNodeType.ProcessingInstruction:
					case XmlNodeType.Comment:
					default:
						// do nothing
						break;
				}
			}
			while (Read());

			return NodeType;
		}

		private string GetStringOfNameTable(CharBufferSegment part)
		{
			// NameTable.Get returns null for strings not already in the table, so other text
			// yields a new string on each call and is not added to the table.
			return m_nameTable.Get(part.Array, part.Offset, part.Count) ?? part.GetString();
		}

		private Func<bool> m_currentReadMethod;

		private bool ReadDeclarationOrReadElement()
		{
			// Needs two characters to test for "<?". Anything else is read as the document
			// element.
			if (m_position + 1 < m_eof
				&& m_array[m_position] == '<' && m_array[m_position + 1] == '?')
			{
				return ReadDeclaration();
			}
			else
			{
				return ReadElement();
			}
		}

		private bool ReadDeclaration()
		{
			// <?xml version="1.0" encoding="utf-8"?>
			SkipOrThrowIfNotCharExpected('<');

			SkipOrThrowIfNotCharExpected('?');

			ParseElementWithAttributes('>', '?', true);

			SkipOrThrowIfNotCharExpected('?');
			SkipOrThrowIfNotCharExpected('>');

			SetNodeDetails(XmlNodeType.XmlDeclaration);

			m_currentReadMethod = ReadDoctype;

			SkipSpacesAndComments(m_array, ref m_position, m_eof);

			return true;
		}

		private bool ReadDoctype()
		{
			// Switches to element reading once the next markup is a '<' not followed by '!'.
			// Otherwise this returns false.
			if (m_position + 1 < m_eof
				&& m_array[m_position] == '<' && m_array[m_position + 1] != '!')
			{
				m_currentReadMethod = ReadElement;

				return ReadElement();
			}

			SkipSpacesAndComments(m_array, ref m_position, m_eof);

			return false;
		}

		private bool ReadElementOrEndElementOrText()
		{
			if (m_position < m_eof
				&& m_array[m_position] != '<')
			{
				return ReadText();
			}
			else
			{
				if (m_position + 1 < m_eof
					&& m_array[m_position + 1] == '/')
				{
					return ReadEndElement();
				}
				else
				{
					return ReadElement();
				}
			}
		}

		/// <summary>
		/// One instance is reused for every node. Each parse overwrites its name, value and
		/// attribute list, so reader properties describe only the current node.
		/// </summary>
		private readonly ElementDetails m_currentElementDetails = new ElementDetails();

		private bool ReadElement()
		{
			// <a href='url' />
			SkipOrThrowIfNotCharExpected('<');

			ParseElementWithAttributes('/', '>');

			if (m_currentElementDetails.IsEmpty)
			{
				SkipOrThrowIfNotCharExpected('/');
			}

			SkipOrThrowIfNotCharExpected('>');

			// Push resolves the element and attribute namespace URIs into m_currentElementDetails,
			// so it must run before SetNodeDetails copies them onto the reader.
			m_namespaceContext.Push(m_currentElementDetails);

			SetNodeDetails(XmlNodeType.Element);

			SkipSpacesAndComments(m_array, ref m_position, m_eof);

			m_currentReadMethod = ReadElementOrEndElementOrText;

			return true;
		}

		private bool ReadEndElement()
		{
			// </a>
			SkipOrThrowIfNotCharExpected('<');

			SkipOrThrowIfNotCharExpected('/');

			ParseEndElement();

			// Allows whitespace between an end tag's name and '>', as in "</a >".
			SkipSpacesAndComments(m_array, ref m_position, m_eof);

			SkipOrThrowIfNotCharExpected('>');

			// Popping first resolves the end tag's name in the scope of its matching start tag, so
			// a prefix declared on that start tag still resolves. It must precede SetNodeDetails
			// for the same reason as in ReadElement.
			m_namespaceContext.Pop(m_currentElementDetails);

			SetNodeDetails(XmlNodeType.EndElement);

			SkipSpacesAndComments(m_array, ref m_position, m_eof);

			m_currentReadMethod = ReadElementOrEndElementOrText;

			return true;
		}

		private bool ReadText()
		{
			int offset = m_position;
			int count = 0;

			// Text runs to the next '<' or the end of input. Its value is the raw characters, with
			// no entity expansion or whitespace trimming.
			while (m_position < m_eof && m_array[m_position] != '<')
			{
				++m_position;
				++count;
			}

			CharBufferSegment name = CharBufferSegment.Empty;
			CharBufferSegment value = new CharBufferSegment(m_buffer, offset, count);
			List<AttributeDetails> attributes = new List<AttributeDetails>();

			// A text node carries no name and an empty attribute list, so MoveToNextAttribute
			// finds nothing.
			m_currentElementDetails.Set(name, -1, false, value, attributes);

			SetNodeDetails(XmlNodeType.Text);

			m_currentReadMethod = ReadElementOrEndElementOrText;

			return true;
		}

		private void SetNodeDetails(XmlNodeType xmlNodeType)
		{
			NodeType = xmlNodeType;

			NameSegment = m_currentElementDetails.Name.Name;
			LocalNameSegment = m_currentElementDetails.Name.LocalName;
			PrefixSegment = m_currentElementDetails.Name.Prefix;
			NamespaceURISegment = m_currentElementDetails.Name.NamespaceURI;

			IsEmptyElement = m_currentElementDetails.IsEmpty;
			ValueSegment = m_currentElementDetails.Value;
		}

		private void SetNodeDetails(XmlNodeType xmlNodeType, AttributeDetails attributeDetails)
		{
			NodeType = xmlNodeType;

			// Attribute
			NameSegment = attributeDetails.Name.Name;
			LocalNameSegment = attributeDetails.Name.LocalName;
			PrefixSegment = attributeDetails.Name.Prefix;
			NamespaceURISegment = attributeDetails.Name.NamespaceURI;

			IsEmptyElement = false;
			ValueSegment = attributeDetails.Value;
		}

		private void ParseElementWithAttributes(char endChar1, char endChar2, bool captureValue = false)
		{
			// Initialize vars on stack, to add efficacity & speed
			int indexOfColon;
			CharBufferSegment name = ParseElementName(out indexOfColon);

			SkipSpacesAndComments(m_array, ref m_position, m_eof);

			List<AttributeDetails> attributes = new List<AttributeDetails>();

			AttributeDetails attribute = null;

			int value1Offset = m_position;
			int value2Offset = m_position;

			while (ParseAttribute(endChar1, endChar2, out attribute))
			{
				attributes.Add(attribute);

				value2Offset = m_position;

				SkipSpacesAndComments(m_array, ref m_position, m_eof);

				// Avoid moving after the end of a detection (> or />) if we want to keep the capture range without an extra space
				if (m_position < m_eof && (m_array[m_position] == endChar1 || m_array[m_position] == endChar2))
					break;
			}

			// ReadElement passes '/' as endChar1, so stopping at '/' marks a self-closing "<a/>".
			// For the declaration endChar1 is '>', and stopping at '?' leaves it not empty.
			bool isEmpty = m_array[m_position] == endChar1;

			// For the declaration the value spans from the first attribute to the end of the last
			// one and excludes trailing spaces before "?>". For example, <?xml version="1.0" ?>
			// gives version="1.0".
			CharBufferSegment value = captureValue ? new CharBufferSegment(m_buffer, value1Offset, value2Offset - value1Offset) : CharBufferSegment.Empty;

			m_currentElementDetails.Set(name, indexOfColon, isEmpty, value, attributes);
		}

		private void ParseEndElement()
		{
			// Initialize vars on stack, to add efficacity & speed
			int indexOfColon;
			CharBufferSegment name = ParseElementName(out indexOfColon);

			CharBufferSegment value = CharBufferSegment.Empty;
			List<AttributeDetails> attributes = new List<AttributeDetails>();

			m_currentElementDetails.Set(name, indexOfColon, false, value, attributes);
		}

		private CharBufferSegment ParseElementName(out int indexOfColon)
		{
			int offset = m_position;
			int count = 0;
			bool loop = true;
			indexOfColon = -1;

			while (loop)
			{
				// A name ends at whitespace, '/', '=' or '>', and that character is left
				// unconsumed for the caller.
				switch (m_array[m_position])
				{
					case '\t':
					case '\n':
					case '\r':
					case ' ':
					case '/':
					case '=':
					case '>':
						loop = false;
						break;

					case ':':
						// Records the absolute buffer index. With several colons the last one is
						// kept and decides the prefix split.
						indexOfColon = m_position;

						m_position++;
						count++;

						break;

					default:
						m_position++;
						count++;

						break;
				}
			}

			return new CharBufferSegment(m_buffer, offset, count);
		}

		private bool ParseAttribute(char endChar1, char endChar2, out AttributeDetails attributeDetails)
		{
			// <a key="value"></a>
			if (m_position < m_eof)
			{
				if (m_array[m_position] == endChar1 || m_array[m_position] == endChar2)
				{
					attributeDetails = null;

					return false;
				}
			}

			int nameIndexOfColon;
			CharBufferSegment name = ParseElementName(out nameIndexOfColon);

			SkipSpacesAndComments(m_array, ref m_position, m_eof);

			SkipOrThrowIfNotCharExpected('=');

			SkipSpacesAndComments(m_array, ref m_position, m_eof);

			char delimiter = '\x22';

			// Only double or single quotes are accepted. The value runs raw up to the matching
			// quote, so the other quote kind may appear inside, and entity references are not
			// expanded.
			if (m_array[m_position] == '\x22' || m_array[m_position] == '\x27')
			{
				delimiter = m_array[m_position];

				++m_position;
			}
			else
			{
				throw new XmlException();
			}

			int offset = m_position;
			int count = 0;

			while (m_position < m_eof && m_array[m_position] != delimiter)
			{
				m_position++;
				count++;
			}

			SkipOrThrowIfNotCharExpected(delimiter);

			attributeDetails = new AttributeDetails(name, nameIndexOfColon, new CharBufferSegment(m_buffer, offset, count));

			return true;
		}

		private void SkipOrThrowIfNotCharExpected(char expected)
		{
			if (m_array[m_position] != expected)
			{
				// That should not happen
				Throw();
			}

			++m_position;
		}

		private static void Throw()
		{
			throw new XmlException();
		}

		private static void SkipSpacesAndComments(char[] content, ref int position, int eof)
		{
			while (position < eof)
			{
				switch (content[position])
				{
					// Utf-8 + UnicodeString (UTF-8,UTF-16, etc)
					// Spaces handling
					case '\x20':
					case '\x09':
					case '\x0D':
					case '\x0A':
						++position;

						continue;
				}

				if (content[position] != '<')
				{
					break;
				}

				// A comment is recognised only when "<!--" is followed by at least one more
				// character inside the segment. Any other '<' ends the skip.
				if (position + 4 >= eof || content[position + 1] != '!' || content[position + 2] != '-' || content[position + 3] != '-')
				{
					break;
				}

				position += 4;

				// Scans for "-->" and steps past it. Whitespace and further comments after it are
				// skipped by the outer loop.
				while (position + 3 < eof && (content[position] != '-' || content[position + 1] != '-' || content[position + 2] != '>'))
				{
					++position;
				}

				position += 3;
			}
		}

		[DebuggerDisplay("ElementDetails[Name={Name.NameDebug} / Value={ValueDebug} / AttributesCount={AttributesCount} / CurrentAttributeIndex={CurrentAttributeIndex}]")]
		private class ElementDetails
		{
			public ElementDetails()
			{
				Name = new NameWithPrefix();
			}

			public NameWithPrefix Name { get; private set; }

			public bool IsEmpty { get; private set; }

			public CharBufferSegment Value { get; private set; }
			public string ValueDebug => Value.GetString();

			public List<AttributeDetails> Attributes { get; private set; }

			public int CurrentAttributeIndex { get; private set; }

			public bool MoveToNextAttribute()
			{
				++CurrentAttributeIndex;

				return CurrentAttributeIndex < Attributes.Count;
			}

			public void Set(CharBufferSegment name, int indexOfColon, bool isEmpty, CharBufferSegment value, List<AttributeDetails> attributes)
			{
				Name.Set(name, indexOfColon);

				IsEmpty = isEmpty;
				Value = value;

				Attributes = attributes;
				// Starts at -1 so the first MoveToNextAttribute lands on index 0. Past the last
				// attribute it keeps returning false.
				CurrentAttributeIndex = -1;
			}
		}

		[DebuggerDisplay("AttributeDetails[Name={Name.NameDebug} / Value={ValueDebug}]")]
		private class AttributeDetails
		{
			public AttributeDetails(CharBufferSegment name, int indexOfColon, CharBufferSegment value)
			{
				Name = new NameWithPrefix();
				Name.Set(name, indexOfColon);

				Value = value;
			}

			public NameWithPrefix Name { get; private set; }

			public CharBufferSegment Value { get; private set; }
			public string ValueDebug => Value.GetString();
		}

		[DebuggerDisplay("NameWithPrefix[Name={NameDebug} / LocalName={LocalNameDebug} / Prefix={PrefixDebug} / NamespaceURI={NamespaceURIDebug}]")]
		private class NameWithPrefix
		{
			public void Set(CharBufferSegment name, int indexOfColon)
			{
				Name = name;

				if (indexOfColon != -1)
				{
					// indexOfColon is an absolute index into the buffer, not relative to the name,
					// so the prefix length is its distance from name.Offset. Example: "xmlns:abc"
					// at offset 100 with its colon at 105 gives a prefix at offset 100 with count
					// 5, and a local name at offset 106 with count 100 + 9 - 105 - 1 = 3.
					Prefix = new CharBufferSegment(name.Buffer, name.Offset, indexOfColon - name.Offset);
					LocalName = new CharBufferSegment(name.Buffer, indexOfColon + 1, name.Offset + name.Count - indexOfColon - 1);
				}
				else
				{
					Prefix = CharBufferSegment.Empty;
					LocalName = name;
				}

				// Cleared on every Set so that a failed namespace lookup keeps no URI from an
				// earlier node.
				NamespaceURI = CharBufferSegment.Empty;
			}

			public CharBufferSegment Name { get; private set; }
			public string NameDebug => Name.GetString();

			public CharBufferSegment LocalName { get; private set; }
			public string LocalNameDebug => LocalName.GetString();

			public CharBufferSegment Prefix { get; private set; }
			public string PrefixDebug => Prefix.GetString();

			public CharBufferSegment NamespaceURI { get; set; }
			public string NamespaceURIDebug => NamespaceURI.GetString();
		}

		private readonly NamespaceContext m_namespaceContext = new NamespaceContext();

		private class NamespaceContext
		{
			private static readonly CharBufferSegment NSXmlnsCharBufferSegment;

			static NamespaceContext()
			{
				char[] nsxmlnsChars = "http://www.w3.org/2000/xmlns/".ToCharArray();
				CharBuffer nsxmlnsCharBuffer = CharBuffer.Create(nsxmlnsChars);
				NSXmlnsCharBufferSegment = new CharBufferSegment(nsxmlnsCharBuffer, 0, nsxmlnsChars.Length);

				char[] xmlnsChars = "xmlns".ToCharArray();
				CharBuffer xmlnsCharBuffer = CharBuffer.Create(xmlnsChars);
				CharBufferSegment xmlnsKey = new CharBufferSegment(xmlnsCharBuffer, 0, xmlnsChars.Length);

				TrieBuilder<CharBufferSegment, char, CharBufferSegment> trieBuilder = NewTrieBuilder();
				trieBuilder.Add(xmlnsKey, NSXmlnsCharBufferSegment);

				// The root scope maps the prefix xmlns to the xmlns namespace URI, so xmlns:abc
				// attributes resolve by the normal prefix lookup. It has Depth -1, which makes the
				// first element's scope depth 0.
				Base = new Namespaces(null, CharBufferSegment.Empty, trieBuilder.Build());
			}

			private static TrieBuilder<CharBufferSegment, char, CharBufferSegment> NewTrieBuilder()
			{
				// Each segment is used as its own key.
				return new TrieBuilder<CharBufferSegment, char, CharBufferSegment>(segment => segment, null);
			}

			private readonly Stack<Namespaces> m_stack = new Stack<Namespaces>();

			private static readonly Namespaces Base;

			public NamespaceContext()
			{
				m_stack.Push(Base);
			}

			public void Push(ElementDetails elementDetails)
			{
				TrieBuilder<CharBufferSegment, char, CharBufferSegment> trieBuilder = NewTrieBuilder();

				int attributesCount = elementDetails.Attributes.Count;

				Namespaces parent = m_stack.Peek();

				CharBufferSegment defaultNamespace = parent.DefaultNamespace;

				if (attributesCount > 0)
				{
					for (int i = 0; i < attributesCount; ++i)
					{
						AttributeDetails attributeDetails = elementDetails.Attributes[i];

						// xmlns:abc="qwerty"
						if (attributeDetails.Name.Prefix.Count >= 5 && IsNamespaceDefinition(attributeDetails.Name.Prefix))
						{
							trieBuilder.Add(attributeDetails.Name.LocalName.AsEnumerable(), attributeDetails.Value);
						}
						// xmlns="qwerty"
						else if (attributeDetails.Name.Prefix.Count == 0 && IsNamespaceDefinition(attributeDetails.Name.Name))
						{
							defaultNamespace = attributeDetails.Value;
						}
					}
				}

				Namespaces namespaces = new Namespaces(parent, defaultNamespace, trieBuilder.Build());

				// An empty element has no end tag and so no Pop, and pushing its scope would leave
				// it on the stack for its siblings. Its own names are still resolved with this
				// scope below.
				if (!elementDetails.IsEmpty)
				{
					m_stack.Push(namespaces);
				}

				SetNamespaceURI(namespaces, elementDetails);
			}

			public void Pop(ElementDetails elementDetails)
			{
				Namespaces namespaces = m_stack.Pop();

				SetNamespaceURI(namespaces, elementDetails);
			}

			private void SetNamespaceURI(Namespaces namespaces, ElementDetails elementDetails)
			{
				int attributesCount = elementDetails.Attributes.Count;

				if (namespaces.TryGetElementNamespace(elementDetails.Name, out CharBufferSegment ns))
				{
					elementDetails.Name.NamespaceURI = ns;
				}

				if (attributesCount > 0)
				{
					for (int i = 0; i < attributesCount; ++i)
					{
						AttributeDetails attributeDetails = elementDetails.Attributes[i];

						if (namespaces.TryGetAttributeNamespace(attributeDetails.Name, out ns))
						{
							attributeDetails.Name.NamespaceURI = ns;
						}
					}
				}
			}

			private class Namespaces
			{
				private readonly Namespaces m_parent;
				private CharBufferSegment m_defaultNamespace;
				private readonly Trie<CharBufferSegment, char, CharBufferSegment> m_trie;

				public Namespaces(Namespaces parent, CharBufferSegment defaultNamespace, Trie<CharBufferSegment, char, CharBufferSegment> trie)
				{
					m_parent = parent;
					m_defaultNamespace = defaultNamespace;
					m_trie = trie;

					Depth = parent == null ? -1 : parent.Depth + 1;
				}

				public CharBufferSegment DefaultNamespace => m_defaultNamespace;

				public int Depth { get; private set; }

				public bool TryGetElementNamespace(NameWithPrefix name, out CharBufferSegment ns)
				{
					if (name.Prefix.Count > 0)
					{
						if (m_trie.TryGetValue(name.Prefix, out ns))
						{
							return true;
						}

						if (m_parent != null)
						{
							return m_parent.TryGetElementNamespace(name, out ns);
						}
					}

					// An unmatched prefix and an unprefixed name both fall back to this scope's
					// default namespace, so this always returns true.
					ns = m_defaultNamespace;

					return true;
				}

				public bool TryGetAttributeNamespace(NameWithPrefix name, out CharBufferSegment ns)
				{
					if (name.Prefix.Count > 0)
					{

						if (m_trie.TryGetValue(name.Prefix, out ns))
						{
							return true;
						}

						if (m_parent != null)
						{
							return m_parent.TryGetAttributeNamespace(name, out ns);
						}
					}

					// Unprefixed attributes never take the default namespace, and only the xmlns
					// attribute itself gets the xmlns URI. On false the caller keeps the Empty URI
					// set by NameWithPrefix.Set.
					if (IsNamespaceDefinition(name.Name))
					{
						ns = NSXmlnsCharBufferSegment;

						return true;
					}

					ns = CharBufferSegment.Empty;

					return false;
				}

				private bool TryGetNamespace(NameWithPrefix name, bool canUseDefaultNamespace, out CharBufferSegment ns)
				{
					// key:value
					// xmlns:abc -> value for abc
					if (name.Prefix.Count > 0)
					{
						if (m_trie.TryGetValue(name.Prefix, out ns))
						{
							return true;
						}

						if (m_parent != null)
						{
							return m_parent.TryGetNamespace(name, canUseDefaultNamespace, out ns);
						}
					}

					// key:value
					// xmlns:xmlns -> default value
					if (IsNamespaceDefinition(name.Name))
					{
						if (m_trie.TryGetValue(name.Name, out ns))
						{
							return true;
						}

						if (m_parent != null)
						{
							return m_parent.TryGetNamespace(name, canUseDefaultNamespace, out ns);
						}
					}

					// can only be used for ElementName not for NodeName
					if (canUseDefaultNamespace && TryGetDefaultNamespace(out ns))
					{
						return true;
					}

					ns = CharBufferSegment.Empty;

					return false;
				}

				/// <summary>
				/// An empty default counts as none, so the search continues to the parent scope.
				/// </summary>
				private bool TryGetDefaultNamespace(out CharBufferSegment ns)
				{
					if (m_defaultNamespace.Count > 0)
					{
						ns = m_defaultNamespace;

						return true;
					}

					if (m_parent != null)
					{
						return m_parent.TryGetDefaultNamespace(out ns);
					}

					ns = CharBufferSegment.Empty;

					return false;
				}
			}

			private static bool IsNamespaceDefinition(CharBufferSegment segment)
			{
				if (segment.Count < 5)
				{
					return false;
				}

				int offset = segment.Offset;

				return segment.Array[offset] == 'x'
					   && segment.Array[offset + 1] == 'm'
					   && segment.Array[offset + 2] == 'l'
					   && segment.Array[offset + 3] == 'n'
					   && segment.Array[offset + 4] == 's';
			}
		}
	}
}
