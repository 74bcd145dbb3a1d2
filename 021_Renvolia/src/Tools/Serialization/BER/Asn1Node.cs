/*
 * Parses and writes BER trees in which each node is a one-byte tag, a definite length and its
 * content. LoadData clears the node and runs the recursive Read, which fills the tag and either
 * copies a primitive node's content or reads child nodes within its own content. AddChild links
 * each child to its parent, and Depth and Path walk up through those links. A constructed node's
 * RawData is rebuilt from its children's SaveData each time it is read. Clone, Equals and
 * serialization all go through this encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Renvolia.Tools.Serialization.BER
{
	/// <summary>Node of a BER encoded tree: a primitive value, or a constructed node that holds child nodes</summary>
	[Serializable]
	public class Asn1Node : IAsn1Node
	{
		private readonly List<IAsn1Node> m_children = new List<IAsn1Node>();
		/// <summary>
		/// Content of a primitive node; Read leaves it null for a constructed node.
		/// </summary>
		private byte[] m_rawData;

		public Asn1Node() { }

		/// <summary>
		/// Rebuilds the node and its whole subtree from the encoding that GetObjectData stored
		/// under "data".
		/// </summary>
		protected Asn1Node(SerializationInfo info, StreamingContext context)
		{
			LoadData((byte[]) info.GetValue("data", typeof(byte[])));
		}

		public byte Tag { get; set; }

		public string TagName => $"0x{this.Tag:X2}";

		/// <summary>Content of a primitive node; for a constructed node, the encoding of its children</summary>
		public byte[] RawData
		{
			get => IsConstructed ? EncodeChildren() : m_rawData;
			set => m_rawData = value;
		}

		/// <summary>Bit 6 of the tag: the content is a sequence of nodes</summary>
		public bool IsConstructed => (this.Tag & 0x20) != 0;

		/// <summary>
		/// First content byte of a node tagged Asn1Tags.BitString; 0 for other tags or empty
		/// content.
		/// </summary>
		public byte UnusedBits => this.Tag == Asn1Tags.BitString && m_rawData?.Length > 0 ? m_rawData[0] : (byte) 0;

		/// <summary>
		/// Position of the content in the buffer given to LoadData; stays 0 on a node built in
		/// code.
		/// </summary>
		public long DataOffset { get; private set; }

		public long DataLength => this.RawData?.Length ?? 0;

		public long Depth => this.ParentNode == null ? 0 : this.ParentNode.Depth + 1;

		public string Path => this.ParentNode == null ? "/" + this.TagName : this.ParentNode.Path + "/" + this.TagName;

		/// <summary>
		/// Costs a full encoding of the subtree on every read.
		/// </summary>
		public long FieldBytesLength => SaveData().Length;

		public long ChildNodeCount => m_children.Count;

		public IAsn1Node ParentNode { get; private set; }

		public IList<IAsn1Node> ChildNodes => m_children;

		public void Clear()
		{
			m_children.Clear();
			m_rawData = null;
			this.Tag = 0;
		}

		public IAsn1Node GetChildNode(int index) => index >= 0 && index < m_children.Count ? m_children[index] : null;

		public void AddChild(IAsn1Node childNode) => InsertChild(m_children.Count, childNode);

		public IAsn1Node RemoveChild(int index)
		{
			var node = GetChildNode(index);
			if (node != null) m_children.RemoveAt(index);
			return node;
		}

		/// <summary>
		/// An unknown node gives index -1, so nothing is removed and null is returned.
		/// </summary>
		public IAsn1Node RemoveChild(IAsn1Node node) => RemoveChild(m_children.IndexOf(node));

		public int InsertChild(int index, IAsn1Node childNode)
		{
			if (childNode == null) throw new ArgumentNullException(nameof(childNode));
			// Other IAsn1Node implementations are inserted without a parent being set here.
			if (childNode is Asn1Node node) node.ParentNode = this;
			m_children.Insert(index, childNode);
			return index;
		}

		/// <summary>
		/// Appends to parentNode, not to this node.
		/// </summary>
		public int InsertChild(IAsn1Node parentNode, IAsn1Node childNode) => parentNode.InsertChild((int) parentNode.ChildNodeCount, childNode);

		public bool LoadData(Stream inputStream)
		{
			var ms = new MemoryStream();
			inputStream.CopyTo(ms);
			return LoadData(ms.ToArray());
		}

		/// <summary>Reads one node, and the nodes inside it when it is constructed</summary>
		/// <returns>false when the bytes are not a complete BER node</returns>
		public bool LoadData(byte[] rawData)
		{
			// Read appends children, so old ones must go first; clearing again on failure leaves
			// no half-read tree.
			Clear();
			try
			{
				int offset = 0;
				Read(rawData, ref offset, rawData.Length);
				return true;
			}
			catch (FormatException)
			{
				Clear();
				return false;
			}
		}

		private void Read(byte[] buffer, ref int offset, int end)
		{
			if (offset + 2 > end) throw new FormatException("Truncated BER node");
			this.Tag = buffer[offset++];
			// Below 0x80 the byte is the length itself; above it, its low seven bits count the
			// big-endian length bytes that follow.
			int length = buffer[offset++];
			if (length > 0x80)
			{
				int count = length & 0x7F;
				// Four bytes can still overflow into a negative int, which the check below
				// rejects.
				if (count > 4 || offset + count > end) throw new FormatException("Invalid BER length");
				length = 0;
				for (int i = 0; i < count; i++) length = (length << 8) | buffer[offset++];
			}
			else if (length == 0x80)
			{
				throw new FormatException("Indefinite BER lengths are not supported");
			}
			if (length < 0 || offset + length > end) throw new FormatException("Truncated BER node");

			this.DataOffset = offset;
			int stop = offset + length;
			if (IsConstructed)
			{
				while (offset < stop)
				{
					var child = new Asn1Node();
					// The child may read only up to stop, so it cannot run past its parent's
					// content.
					child.Read(buffer, ref offset, stop);
					AddChild(child);
				}
			}
			else
			{
				m_rawData = new byte[length];
				Buffer.BlockCopy(buffer, offset, m_rawData, 0, length);
				offset = stop;
			}
		}

		public bool SaveData(Stream outputStream)
		{
			var bytes = SaveData();
			outputStream.Write(bytes, 0, bytes.Length);
			return true;
		}

		/// <summary>Tag, definite length, then content</summary>
		public byte[] SaveData()
		{
			var content = this.RawData ?? Array.Empty<byte>();
			var ms = new MemoryStream(content.Length + 6);
			ms.WriteByte(this.Tag);
			if (content.Length < 0x80)
			{
				ms.WriteByte((byte) content.Length);
			}
			else
			{
				// Fewest big-endian bytes that hold the length, e.g. 70000 is above 0xFFFF, giving
				// 0x83 0x01 0x11 0x70.
				int count = content.Length > 0xFFFFFF ? 4 : content.Length > 0xFFFF ? 3 : content.Length > 0xFF ? 2 : 1;
				ms.WriteByte((byte) (0x80 | count));
				for (int i = count - 1; i >= 0; i--) ms.WriteByte((byte) (content.Length >> (8 * i)));
			}
			ms.Write(content, 0, content.Length);
			return ms.ToArray();
		}

		private byte[] EncodeChildren()
		{
			var ms = new MemoryStream();
			foreach (var child in m_children)
			{
				var bytes = child.SaveData();
				ms.Write(bytes, 0, bytes.Length);
			}
			return ms.ToArray();
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) => info.AddValue("data", SaveData());

		/// <summary>
		/// Deep copy through an encode-and-parse round trip; the copy has no parent.
		/// </summary>
		public object Clone()
		{
			var copy = new Asn1Node();
			copy.LoadData(SaveData());
			return copy;
		}

		/// <summary>
		/// For constructed nodes this compares the children's encodings, so equal trees match
		/// however they were built.
		/// </summary>
		public bool Equals(IAsn1Node other) => other != null && this.Tag == other.Tag && ((ReadOnlySpan<byte>) (this.RawData ?? Array.Empty<byte>())).SequenceEqual(other.RawData ?? Array.Empty<byte>());
	}

} //namespace Renvolia.Tools.Serialization.BER
