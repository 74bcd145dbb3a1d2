using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Renvolia.Tools.Serialization.BER
{
	/// <summary>ASN.1 Node interface</summary>
	public interface IAsn1Node : ISerializable, ICloneable, IEquatable<IAsn1Node>
	{

		/// <summary>ASN.1 tag</summary>
		byte Tag { get; set; }

		/// <summary>ASN.1 tag name</summary>
		string TagName { get; }

		/// <summary>Raw data</summary>
		byte[] RawData { get; set; }

		/// <summary>Unused bits</summary>
		byte UnusedBits { get; }

		/// <summary>Data offset</summary>
		long DataOffset { get; }

		/// <summary>Data length</summary>
		long DataLength { get; }

		/// <summary>Node depth</summary>
		long Depth { get; }

		/// <summary>Node path</summary>
		string Path { get; }

		/// <summary>Bytes length of this field</summary>
		long FieldBytesLength { get; }

		/// <summary>Count of child nodes</summary>
		long ChildNodeCount { get; }

		/// <summary>Parent node</summary>
		IAsn1Node ParentNode { get; }

		/// <summary>List of child nodes</summary>
		IList<IAsn1Node> ChildNodes { get; }

		/// <summary>Clear node data, including child nodes</summary>
		void Clear();

		/// <summary>Get child node by index</summary>
		/// <param name="index">Index (zero-based)</param>
		/// <returns>Node if found, <b>null</b> otherwise</returns>
		IAsn1Node GetChildNode(int index);

		/// <summary>Add a child node</summary>
		/// <param name="childNode">Child node</param>
		void AddChild(IAsn1Node childNode);

		/// <summary>Remove a child node</summary>
		/// <param name="index">Node index</param>
		/// <returns>Removed child node instance if found, null otherwise</returns>
		IAsn1Node RemoveChild(int index);

		/// <summary>Remove a child node</summary>
		/// <param name="node">Child node</param>
		/// <returns>Removed child node instance if found, null otherwise</returns>
		IAsn1Node RemoveChild(IAsn1Node node);

		/// <summary>Insert a child node</summary>
		/// <param name="index">Index where insert new child node</param>
		/// <param name="childNode">Child node</param>
		/// <returns>Index where child node was inserted</returns>
		int InsertChild(int index, IAsn1Node childNode);

		/// <summary>Insert a child node under another parent node</summary>
		/// <param name="parentNode">Parent node</param>
		/// <param name="childNode">Child node</param>
		/// <returns>Index where child node was inserted</returns>
		int InsertChild(IAsn1Node parentNode, IAsn1Node childNode);

		/// <summary>Load node raw data from stream</summary>
		/// <param name="inputStream">Input stream</param>
		/// <returns>true if OK, false otherwise</returns>
		bool LoadData(Stream inputStream);

		/// <summary>Load node raw data from byte[]</summary>
		/// <param name="rawData">Bytes array</param>
		/// <returns>true if OK, false otherwise</returns>
		bool LoadData(byte[] rawData);

		/// <summary>Save raw node data into a stream</summary>
		/// <param name="outputStream">Output stream</param>
		/// <returns>true if OK, false otherwise</returns>
		bool SaveData(Stream outputStream);

		/// <summary>Save raw node data into a byte[]</summary>
		/// <returns>Bytes array</returns>
		byte[] SaveData();

	} //interface IAsn1Node

} //namespace Renvolia.Tools.Serialization.BER
