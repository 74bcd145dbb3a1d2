/*
 * Builds the OID tree behind the SNMP image, with inner nodes keyed by sub-identifier and leaves
 * holding the data blocks. Each node keeps its first child in a field and creates a dictionary
 * only once a second child arrives; from then on the dictionary holds every child, including the
 * first. Leaves are chained in creation order through the owning image's LastLeaf, so FirstLeaf,
 * GetNext and walks follow load order rather than a sort of the OIDs.
 */
namespace Renvolia.Networking.Snmp
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;

	internal abstract class SnmpTreeElement
	{
		public uint Id { get; }

		protected SnmpTreeElement(uint id)
		{
			this.Id = id;
		}

		public abstract bool IsLeaf { get; }

		public abstract SnmpLeaf? FirstLeaf { get; }
	}

	[DebuggerDisplay("Id={Id}")]
	internal sealed class SnmpNode : SnmpTreeElement
	{

		public SnmpNode(uint id)
			: base(id)
		{ }

		public override bool IsLeaf => false;

		private SnmpTreeElement? FirstChild { get; set; }

		private Dictionary<uint, SnmpTreeElement>? Children { get; set; }

		private SnmpTreeElement? this[uint id]
		{
			get
			{
				var t = this.Children;
				if (t == null)
				{
					if (this.FirstChild?.Id != id) return null;
					return this.FirstChild;
				}
				t.TryGetValue(id, out var child);
				return child;
			}
		}

		private bool HasChild(uint id)
		{
			var t = this.Children;
			if (t == null)
			{
				return this.FirstChild?.Id == id;
			}
			return t.ContainsKey(id);
		}

		/// <summary>
		/// Returns data only when the path ends exactly on a leaf. A path that stops at an inner
		/// node or runs past a leaf gives null.
		/// </summary>
		internal SnmpDataBlock? Get(uint[] path, int offset)
		{
			var child = this[path[offset]];
			if (child == null) return null;
			if ((offset + 1) >= path.Length) return (child as SnmpLeaf)?.Data;
			return (child as SnmpNode)?.Get(path, offset + 1);
		}

		/// <summary>
		/// The requested OID itself must exist. A path ending on a leaf returns the next leaf in
		/// load order, one ending on an inner node returns that node's first leaf, and an unknown
		/// OID gives null.
		/// </summary>
		[SuppressMessage("ReSharper", "PossibleNullReferenceException", Justification = "Code Contracts do not prove that it can't happen (but it can't!)")]
		public SnmpDataBlock? GetNext(uint[] path, int offset)
		{
			var child = this[path[offset]];
			if (child == null) return null;

			if (offset + 1 >= path.Length)
			{ // il reste plus rien dans le path en cible
				if (child is SnmpLeaf leaf) return leaf.NextLeaf?.Data;
				leaf = ((SnmpNode)child).FirstLeaf;
				return leaf?.Data;
			}
			else
			{
				return (child as SnmpNode)?.GetNext(path, offset + 1);
			}
		}

		public override SnmpLeaf? FirstLeaf => FirstChild?.FirstLeaf;

		public void AddChild(SnmpGhostImage tree, uint[] path, int offset, SnmpDataBlock data)
		{
			if (offset >= path.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Reached the end of the path (length={path.Length})");
			}

			var id = path[offset];
			// For the last component, a leaf is added only if no child has this id, so a repeated
			// OID keeps its first data.
			if (path.Length - offset == 1)
			{ // on veut y mettre une feuille

				if (!HasChild(id))
				{
					var leaf = new SnmpLeaf(tree, id, data);
					if (this.FirstChild == null)
					{
						this.FirstChild = leaf;
					}
					else
					{
						var t = this.Children;
						// Switching to the dictionary copies the first child in, so later lookups
						// no longer need FirstChild.
						if (t == null) this.Children = t = new Dictionary<uint, SnmpTreeElement>(capacity: 3) { { this.FirstChild.Id, this.FirstChild } };
						t.Add(id, leaf);
					}
				}
			}
			else
			{
				var node = this[id] as SnmpNode;
				if (node == null)
				{
					node = new SnmpNode(id);
					if (this.FirstChild == null)
					{
						this.FirstChild = node;
					}
					else
					{
						var t = this.Children;
						if (t == null) this.Children = t = new Dictionary<uint, SnmpTreeElement>(capacity: 4) { { this.FirstChild.Id, this.FirstChild } };
						// The indexer assignment replaces, in the dictionary, any leaf already
						// stored under this id with the new node.
						t[id] = node;
					}
				}
				node.AddChild(tree, path, offset + 1, data);
			}
		}
	}

	[DebuggerDisplay("Id={Id}, Data={Data}")]
	internal sealed class SnmpLeaf : SnmpTreeElement
	{
		public SnmpLeaf(SnmpGhostImage tree, uint id, SnmpDataBlock data)
			: base(id)
		{
			this.Data = data;
			// Linking at construction fixes leaf order by insertion order, which is what GetNext
			// and Walk follow.
			if (tree.LastLeaf != null) tree.LastLeaf.NextLeaf = this;
			tree.LastLeaf = this;
		}

		public override bool IsLeaf => true;

		public override SnmpLeaf FirstLeaf => this;

		public SnmpLeaf? NextLeaf { get; private set; }

		public SnmpDataBlock Data { get; }
	}

}
