/*
 * Gives dynamic, property-style access to an XML tree. Reading a member looks up, by a normalized
 * name, an attribute (with a leading underscore) or a child element. The lookups come from a
 * per-node cache built on first access. When several children share a name, the result is a
 * collection instance whose own member access works on its first node, while indexing by int picks
 * a position. A missing node resolves to the Null singleton, which returns itself for member
 * access, indexing and calls, so chained lookups never throw on a missing step. Implicit
 * conversions parse the node's InnerText through StringConverters, and other method calls are
 * forwarded by reflection to the wrapped XmlNode.
 */
using System.Diagnostics;

namespace Renvolia.Serialization.Xml
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Diagnostics.CodeAnalysis;
	using System.Dynamic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Dynamic wrapper over a <see cref="XmlNode"/></summary>
	[PublicAPI, DebuggerDisplay("{ToString()}")]
	public class DynamicXmlNode : DynamicObject, IEnumerable<object>
	{

		#region Constructors...

		/// <summary>This instance is like DBNull.Value for an XML node; it represent a non-existent node</summary>
		/// <remarks>It is garranteed to be a unique, singleton instance that will not be null</remarks>
		public static readonly DynamicXmlNode Null = new DynamicXmlNode(null!, null!);

		/// <summary>
		/// Callers outside this class go through ToDynamicObject or WrapNode, which turn a null
		/// node into Null; only the Null field itself is built with a null node.
		/// </summary>
		internal DynamicXmlNode(XmlNode node, XmlNamespaceManager? ns)
		{
			this.m_node = node!;
			this.m_ns = ns!;
		}

		// A collection of DynamicXmlNodes, which can be returned when invoking a CSS selector
		private DynamicXmlNode(List<DynamicXmlNode> nodes)
		{
			Contract.NotNull(nodes);
			// A collection instance borrows the first node's XmlNode, namespace manager and cache,
			// so member access on it acts on that first node. With an empty list, m_node stays
			// null and the instance behaves like Null for member access.
			if (nodes.Count > 0)
			{
				var node = nodes[0];
				this.m_node = node.m_node;
				this.m_ns = node.m_ns;
				this.m_cache = node.m_cache;
			}
			this.m_items = nodes;
		}

		#endregion

		#region Fields...

		/// <summary>Wrapped XML node (null for <see cref="Null"/>)</summary>
		private readonly XmlNode? m_node;

		/// <summary>List of nodes, when this instance wraps a collection</summary>
		private readonly List<DynamicXmlNode>? m_items;

		/// <summary>
		/// Used for XPath queries and handed on to every child wrapped through WrapNode.
		/// </summary>
		private readonly XmlNamespaceManager? m_ns;

		/// <summary>Lookup cache of attributes and child nodes</summary>
		private Dictionary<string, object>? m_cache;

		#endregion

		public static DynamicXmlNode ToDynamicObject(XmlNode? node, XmlNamespaceManager? ns = null)
		{
			// Returning the singleton rather than a new wrapper lets callers test for a missing
			// node with == null or a truth check.
			return node != null
				? new DynamicXmlNode(node, ns)
				: Null;
		}

		public override string ToString()
		{
			return m_node?.InnerText ?? string.Empty;
		}

		private string CleanupName(string name)
		{
			// Drops every '-' and '_' and lowercases the rest, so "First-Name", "first_name" and
			// "FirstName" all become "firstname" and share one cache key.
			if (string.IsNullOrEmpty(name)) return name;

			var array = name.ToCharArray();
			int read = 0, write = 0;
			while (read < array.Length)
			{
				var c = array[read++];
				switch(c)
				{
					case '-':
					case '_':
						break;
					default:
						array[write++] = char.ToLowerInvariant(c);
						break;
				}
			}
			return new string(array, 0, write);
		}

		private static void AddToBucket(Dictionary<string, object> cache, string key, DynamicXmlNode item)
		{
			// A bucket holds either a single DynamicXmlNode or, once a second node with the same
			// key arrives, a List holding all of them in document order.
			if (!cache.TryGetValue(key, out object? prev))
			{ // first node for this name
				prev = item;
			}
			else
			{
				var bucket = prev as DynamicXmlNode;
				if (bucket is not null)
				{ // convert into a list and store the termporary item as the second node
					prev = new List<DynamicXmlNode>
					{
						bucket,
						item
					};
				}
				else
				{ // subsequent node in the list
					((List<DynamicXmlNode>) prev).Add(item);
					// The list is changed in place, so there is nothing to store back.
					return;
				}
			}

			cache[key] = prev;
		}

		private static DynamicXmlNode? FindFirstInBucket(Dictionary<string, object>? cache, string key)
		{
			if (cache == null || cache.Count == 0) return null; // no cache

			if (!cache.TryGetValue(key, out object? prev))
			{ // no matching bucket
				return null;
			}

			if (prev is not DynamicXmlNode item)
			{ // convert the first item in the bucket into a IList<DynamicXmlNode>
				// A bucket with several nodes is returned as a new collection instance over the
				// stored list, so every lookup of that name creates a fresh wrapper that shares
				// the same List.
				item = new DynamicXmlNode((List<DynamicXmlNode>)prev);
			}

			return item;
		}


		/// <summary>Fill the lookup cache with all child nodes</summary>
		private void EnsureCache()
		{
			// Attribute nodes never get a cache, so any member read on them finds nothing and
			// yields Null.
			if (m_cache == null && m_node != null && m_node.NodeType != XmlNodeType.Attribute)
			{
				ComputeCache();
			}
		}

		/// <summary>Fill the lookup cache with all child nodes</summary>
		private void ComputeCache()
		{
			// For now, we just ignore all namespaces, and reserve '_' for attributes
			var items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			var node = m_node;
			if (node != null)
			{
				// attributes
				var attribs = node.Attributes;
				if (attribs != null && attribs.Count > 0)
				{
					foreach (XmlAttribute att in attribs)
					{
						// The "_" prefix keeps an attribute and a child element with the same name
						// in separate buckets; for example, attribute id is stored as "_id" and
						// element id as "id".
						AddToBucket(items, "_" + CleanupName(att.LocalName), WrapNode(att));
					}
				}

				// child nodes
				if (node.HasChildNodes)
				{
					foreach (XmlNode child in node.ChildNodes)
					{
						// Only element children are indexed; text, comment and other node types
						// cannot be reached by member access.
						if (child.NodeType == XmlNodeType.Element)
						{
							AddToBucket(items, CleanupName(child.LocalName), WrapNode(child));
						}
					}
				}
			}

			m_cache = items;
		}

		/// <summary>Convert a Node into a <see cref="DynamicXmlNode"/> instance</summary>
		private DynamicXmlNode WrapNode(XmlNode? node)
		{
			if (node == null) return Null;
			return new DynamicXmlNode(node, m_ns);
		}

		/// <summary>Convert a NodeList into a List of <see cref="DynamicXmlNode"/> instances</summary>
		private IList<DynamicXmlNode> WrapNodeList(XmlNodeList? nodes)
		{
			// The empty case returns a shared, fixed-size array, so callers cannot add to the
			// result when it is empty.
			if (nodes == null || nodes.Count == 0) return Array.Empty<DynamicXmlNode>();

			var items = new List<DynamicXmlNode>(nodes.Count);
			foreach (XmlNode node in nodes)
			{
				items.Add(WrapNode(node));
			}
			return items;
		}

		/// <summary>Select a collection of nodes by executing an XPath query</summary>
		public IList<DynamicXmlNode> SelectNodes(string xpath)
		{
			// On Null, m_node is null, so the query is skipped and an empty list is returned.
			return WrapNodeList(m_node?.SelectNodes(xpath, m_ns));
		}

		/// <summary>Select a collection of nodes by executing an XPath query</summary>
		public IList<DynamicXmlNode> SelectNodes(string xpath, XmlNamespaceManager ns)
		{
			// A null ns falls back to the namespace manager this wrapper was created with.
			return WrapNodeList(m_node?.SelectNodes(xpath, ns ?? m_ns));
		}

		/// <summary>Select the first node that matches an XPath query</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public DynamicXmlNode SelectSingleNode(string? xpath)
		{
			return WrapNode(m_node?.SelectSingleNode(xpath!, m_ns));
		}

		/// <summary>Select the first node that matches an XPath query</summary>
		public DynamicXmlNode SelectSingleNode(string xpath, XmlNamespaceManager ns)
		{
			return WrapNode(m_node?.SelectSingleNode(xpath, ns ?? m_ns));
		}

		public List<DynamicXmlNode> ToList()
		{
			var items = m_items;
			// A collection instance yields a copy of its items; any other instance, including
			// Null, yields a one-element list containing itself.
			return items != null ? new List<DynamicXmlNode>(items) : [ this ];
		}

		public DynamicXmlNode[] ToArray()
		{
			var items = m_items;
			return items != null ? items.ToArray() : [this];
		}

		public List<XmlNode?> ToNodeList()
		{
			var items = m_items;
			// For a single instance the list holds its own node, which is null for Null.
			if (items == null) return [ m_node ];

			var list = new List<XmlNode?>(items.Count);
			foreach (var xml in items)
			{
				list.Add(xml.m_node);
			}
			return list;
		}

		// -------------------------------------

		public override bool TryGetMember(GetMemberBinder binder, out object? result)
		{
			var node = m_node;
			if (node == null)
			{ // no parent (Null)
				// Returning the singleton itself is what lets an expression like doc.a.b.c end in
				// Null when a is missing, instead of throwing.
				result = this;
				return true;
			}

			var name = binder.Name;
			if (!string.IsNullOrEmpty(name))
			{
				EnsureCache();

				// A leading underscore is kept as the attribute marker and only the rest is
				// normalized. For example, node._Type looks up "_type", and node.First_Name looks
				// up "firstname".
				var key = name[0] == '_' ? "_" + CleanupName(name.Substring(1)) : CleanupName(name);
				result = FindFirstInBucket(m_cache, key) ?? Null;
				return true;
			}

			result = null;
			return false;
		}

		public override bool TryInvokeMember(InvokeMemberBinder binder, [System.Diagnostics.CodeAnalysis.NotNull] object?[] args, out object result)
		{
			var node = m_node;
			if (node == null)
			{
				result = this;
				return true;
			}

			try
			{
				// if any of the arguments are XmlNodes, we need to unwrap them
				if (args.Length > 0)
				{
					// Wrapped nodes are replaced by their XmlNode so that reflection can match the
					// parameter types of the XmlNode methods.
					if (Array.Exists(args, o => o is DynamicXmlNode))
					{
						var tmp = new object?[args.Length];
						for (int i = 0; i < args.Length; i++)
						{
							object? arg = args[i];
							var dynamicNode = arg as DynamicXmlNode;
							if (dynamicNode is not null)
							{
								tmp[i] = dynamicNode.m_node;
							} 
							else
							{
								tmp[i] = arg;
							}
						}
						args = tmp;
					}
				}

				// The lookup uses the node's runtime type, so methods of XmlElement such as
				// GetAttribute can be called when the node is an element.
				result = node.GetType().InvokeMember(binder.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, m_node, args);

				// wrap nodes
				if (result != null)
				{
					var resultNode = result as XmlNode;
					if (resultNode != null)
					{
						result = WrapNode(resultNode);
					}
					else
					{
						var resultNodes = result as XmlNodeList;
						if (resultNodes != null)
						{
							result = WrapNodeList(resultNodes);
						}
					}
				}

				return true;
			}
			catch
			{
				// Returning false hands the failure back to the dynamic binder rather than raising
				// the reflection exception here.
				result = null!;
				return false;
			}
		}

		public override bool TryGetIndex(GetIndexBinder binder, [DisallowNull] object?[] indexes, out object result)
		{
			var node = m_node;
			if (node == null)
			{
				result = this;
				return true;
			}

			if (indexes != null && indexes.Length == 1)
			{
				// A non-empty string index is run as an XPath query that returns the first match,
				// so node["item/@id"] gives a single wrapper or Null.
				var sXPath = indexes[0] as string;
				if (!string.IsNullOrEmpty(sXPath))
				{
					result = SelectSingleNode(sXPath);
					return true;
				}
				if (indexes[0] is int i)
				{ // by position
					// A single (non-collection) node answers every integer index with itself, so
					// node[0] works whether a name matched one element or several.
					if (m_items == null)
					{
						result = this;
						return true;
					}

					result = m_items[i];
					return true;
				}
			}

			result = null!;
			return false;
		}

		/// <summary>Try to convert this instance to another type</summary>
		/// <remarks>Allows implicit conversion into matching .Net types (bool, long, ...) and external XML Nodes</remarks>
		public override bool TryConvert(ConvertBinder binder, out object? result)
		{
			var node = m_node;
			if (node == null)
			{ // no parent (Null)
				// Converting Null gives whatever TypeHelper.GetDefaultValue returns for the target
				// type, rather than failing.
				result = TypeHelper.GetDefaultValue(binder.Type);
				return true;
			}

			// we can try to match any Xml.* type
			if (node.GetType().IsAssignableFrom(binder.Type))
			{
				result = node;
				return true;
			}

			return base.TryConvert(binder, out result);
		}

		public override bool TryBinaryOperation(BinaryOperationBinder binder, object arg, out object? result)
		{
			switch (binder.Operation)
			{
				case ExpressionType.Equal:
				{
					// Equality compares the wrapped XmlNode by reference, so two wrappers of the
					// same node compare equal.
					result = Equals(arg);
					return true;
				}
				case ExpressionType.NotEqual:
				{
					result = !Equals(arg);
					return true;
				}
				case ExpressionType.GreaterThan:
				case ExpressionType.GreaterThanOrEqual:
				case ExpressionType.LessThan:
				case ExpressionType.LessThanOrEqual:
				{
					// Ordering comparisons are accepted but always give false.
					result = false;
					return true;
				}
				default:
				{
					result = null;
					return false;
				}
			}
		}

		public override bool TryUnaryOperation(UnaryOperationBinder binder, out object? result)
		{
			switch (binder.Operation)
			{
				case ExpressionType.IsTrue:
				{
					// This makes if (node) false for Null and for an empty collection, and true
					// whenever a node is wrapped.
					result = m_node != null;
					return true;
				}
				case ExpressionType.IsFalse:
				{
					result = m_node == null;
					return true;
				}
				default:
				{
					result = null;
					return false;
				}
			}
		}


		/// <summary>Determines if this instance refers to the same XML node as another</summary>
		public override bool Equals(object? obj)
		{
			return obj is DynamicXmlNode node && Equals(node);
		}

		public bool Equals(DynamicXmlNode? obj)
		{
			// Two instances without a node, such as Null and an empty collection, compare equal
			// because both wrap null.
			return !ReferenceEquals(obj, null)
				&& ReferenceEquals(obj.m_node, m_node);
		}

		/// <summary>Hashcode from the base XmlNode</summary>
		public override int GetHashCode()
		{
			// Every instance without a wrapped node hashes to -1, which matches Equals treating
			// them as equal.
			return m_node?.GetHashCode() ?? -1;
		}

		public static bool operator ==(DynamicXmlNode? left, object? right)
		{
			// Comparing with null is true for a C# null and for any instance without a node, so
			// node == null works as a missing-node test.
			if (right == null) return left is null || left.m_node == null;
			if (left is not null && right is DynamicXmlNode node) return left.Equals(node);
			return false;
		}

		public static bool operator !=(DynamicXmlNode? left, object? right)
		{
			// This is the exact mirror of ==, so it gives true for a wrapped node compared with
			// null.
			if (right == null) return left is not null && left.m_node != null;
			if (left is not null && right is DynamicXmlNode node) return !left.Equals(node);
			return true;
		}

		public static implicit operator XmlNode(DynamicXmlNode? obj)
		{
			// An implicit conversion to XmlNode gives null for Null rather than throwing.
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null!;
			return obj.m_node;
		}

		public static implicit operator string?(DynamicXmlNode obj)
		{
			// An implicit conversion to string gives null for Null, and otherwise the InnerText of
			// the node including all its descendants.
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null;
			return obj.m_node.InnerText;
		}

		public static implicit operator bool?(DynamicXmlNode obj)
		{
			// Each nullable conversion returns null for a missing node. The non-nullable version
			// of the same type returns a default value instead (false, 0, DateTime.MinValue or
			// Guid.Empty) and passes that same default to StringConverters for text it cannot
			// parse.
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null;
			return StringConverters.ToBoolean(obj.m_node.InnerText);
		}

		public static implicit operator bool(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return false;
			return StringConverters.ToBoolean(obj.m_node.InnerText, defaultValue: false);
		}

		public static implicit operator int?(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null;
			return StringConverters.ToInt32(obj.m_node.InnerText);
		}

		public static implicit operator int(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return 0;
			return StringConverters.ToInt32(obj.m_node.InnerText, defaultValue: 0);
		}

		public static implicit operator long?(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null;
			return StringConverters.ToInt64(obj.m_node.InnerText);
		}

		public static implicit operator long(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return 0;
			return StringConverters.ToInt64(obj.m_node.InnerText, defaultValue: 0);
		}

		public static implicit operator double?(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null;
			return StringConverters.ToDouble(obj.m_node.InnerText);
		}

		public static implicit operator double(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return 0;
			return StringConverters.ToDouble(obj.m_node.InnerText, defaultValue: 0);
		}

		public static implicit operator float?(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null;
			return StringConverters.ToSingle(obj.m_node.InnerText);
		}

		public static implicit operator float(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return 0;
			return StringConverters.ToSingle(obj.m_node.InnerText, defaultValue: 0);
		}

		public static implicit operator DateTime?(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null;
			return StringConverters.ToDateTime(obj.m_node.InnerText);
		}

		public static implicit operator DateTime(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return DateTime.MinValue;
			return StringConverters.ToDateTime(obj.m_node.InnerText, DateTime.MinValue);
		}

		public static implicit operator Guid?(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return null;
			return StringConverters.ToGuid(obj.m_node.InnerText);
		}

		public static implicit operator Guid(DynamicXmlNode obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_node == null) return Guid.Empty;
			return StringConverters.ToGuid(obj.m_node.InnerText, Guid.Empty);
		}

		IEnumerator<object> IEnumerable<object>.GetEnumerator()
		{
			if (m_items != null)
			{
				// A collection yields each of its items, a single node yields itself once, and
				// Null yields nothing.
				foreach (var item in m_items) yield return item;
			} 
			else if (m_node != null)
			{
				yield return this;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<object>) this).GetEnumerator();
		}

	}
}
