using System.Runtime.CompilerServices;

namespace Renvolia.Networking.Snmp
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Text;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Asn1;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;

	/// <summary>
	/// Holds the dotted text, the encoded bytes, or both, and fills in the missing form on first
	/// use. The cached form lands only in the copy being read, so a struct copied beforehand stays
	/// unfilled.
	/// </summary>
	[DebuggerDisplay("Oid={m_value}, Raw={m_raw}")]
	public struct Oid : IEquatable<Oid>, IComparable<Oid>, IJsonPackable
	{
		/// <summary>Oid vide "")</summary>
		public static readonly Oid Empty = new Oid(value: null);

		/// <summary>Oid racine: "1.3"</summary>
		public static readonly Oid Base = Oid.FromOid("1.3");

		/// <summary>Oid invalide - avec une valeur brute avec 1 seul byte à 0</summary>
		public static readonly Oid Invalid = new Oid("0");

		/// <summary>Représentation textuelle de l'Oid</summary>
		private string? m_value;

		/// <summary>Représentation binaire de l'Oid</summary>
		private Slice m_raw;

		[Obsolete]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Oid FromName(string name)
		{
#pragma warning disable CS0618
			return Oid.FromOid(SnmpOids.Name2Oid(name));
#pragma warning restore CS0618
		}

		[Obsolete]
		public static Oid FromName(string baseName, int childIndex)
		{
			Contract.NotNullOrEmpty(baseName);

			// The trailing-dot test looks at the name as given, before it is resolved, so that no
			// doubled dot is produced.
			return baseName[baseName.Length - 1] != '.'
#pragma warning disable CS0618
				? new Oid(SnmpOids.Name2Oid(SnmpOids.Name2Oid(baseName) + "." + StringConverters.ToString(childIndex)))
				: new Oid(SnmpOids.Name2Oid(SnmpOids.Name2Oid(baseName) + StringConverters.ToString(childIndex)));
#pragma warning restore CS0618
		}

		public Oid(string value)
		{
			// An empty string is stored as null, so new Oid("") is empty and equals Oid.Empty.
			this.m_value = string.IsNullOrEmpty(value) ? null : value;
			this.m_raw = Slice.Nil;
		}

		public Oid(byte[] raw)
		{
			this.m_raw = raw.AsSlice();
			this.m_value = null;
		}

		public Oid(Slice raw)
		{
			this.m_raw = raw;
			this.m_value = null;
		}

		private Oid(Slice raw, string? value)
		{
			this.m_raw = raw;
			this.m_value = value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Oid FromOid(string oid)
		{
			Contract.NotNull(oid);

			// Text is encoded here, so malformed input throws FormatException at once. The string
			// constructor defers that until Raw is first read.
			return oid.Length == 0
				? Oid.Empty
				: new Oid(OidToRaw(oid), oid);
		}

		/// <summary>Représentation textuelle de l'Oid</summary>
		[SuppressMessage("ReSharper", "ConstantConditionalAccessQualifier")]
		public string? Value
		{
			get
			{
				if (this.m_value == null)
				{
					if (m_raw.IsNull) return null;
					this.m_value = OidToString(this.m_raw);
				}
				return m_value;
			}
		}

		/// <summary>Représentation binaire de l'Oid</summary>
		public Slice Raw
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if (this.m_raw.Array == null)
				{ // cache refreshing needed, so do not inline!
					// Only text is held: it is encoded now and stored, and malformed text throws
					// here.
					return GetRawSlow();
				}
				return this.m_raw;
			}
		}

		private Slice GetRawSlow()
		{ // cache refreshing needed, so do not inline!
			if (this.m_value == null)
			{ // value is null !?
				return Slice.Nil;
			}

			var raw = OidToRaw(this.m_value);
			this.m_raw = raw;
			return raw;
		}

		/// <summary>Valeur du dernier noeud de l'arbre (après le dernier '.')</summary>
		public int Last
		{
			get
			{
				var raw = this.m_raw;
				// Bytes take precedence over text. The checked cast throws OverflowException for a
				// node above int.MaxValue.
				if (!raw.IsNull) return checked((int) Asn1.GetLastOidFragment(raw.Array, raw.Offset, raw.Count));

				var literal = this.m_value;
				if (!string.IsNullOrEmpty(literal))
				{
					return checked((int) GetLastOidFromLiteral(literal));
				}

				return -1;
			}
		}

		/// <summary>Retourne la dernière valeur d'une chaine d'OID, en partant de la droite</summary>
		/// <example>GetLastOidFromLiteral("1.3.6.1.2.1.25.6.3.1.2.623") => 623</example>
		/// <remarks>Si il n'y a pas de '.' dans la chaine, le résultat est -1</remarks>
		private static long GetLastOidFromLiteral(string value)
		{
			// par exemple si value = "1.3.6.1.2.1.25.6.3.1.2.623"
			var sep = value.LastIndexOf('.');

			if (sep < 0) return -1;

			long tail;
			unsafe
			{
				fixed (char* basePtr = value)
				{
					StringConverters.FastTryGetLong(basePtr, sep + 1, value.Length, '.', -1, out tail, out _);
				}
			}
			return tail;
		}

		/// <summary>Valeur de l'avant dernier noeud de l'arbre (avant le dernier '.')</summary>
		public int NextToLast
		{
			[SuppressMessage("ReSharper", "ConstantConditionalAccessQualifier")]
			get
			{ // par exemple si m_value = "1.3.6.1.2.1.25.6.3.1.2.623"
				// Uses Value, which decodes the text when only bytes are held.
				var val = this.Value;
				if (string.IsNullOrEmpty(val))
				{
					return -1;
				}

				// On cherche la position du plus au point
				var sep = val.LastIndexOf('.');
				if (sep < 0)
				{
					return -1;
				}

				// On cherche la position de l'avant dernier point
				var start = val.LastIndexOf('.', sep - 1, sep);
				if (start < 0)
				{ // Il n'y a pas d'avant dernier point: il n'y a qu'un point !
					// With a single dot, parsing starts at index 0, so "1.3" gives 1 and "1.3.6"
					// gives 3.
					start = -1;
				}

				long num;
				unsafe
				{
					fixed (char* basePtr = val)
					{
						if (!StringConverters.FastTryGetLong(basePtr, start + 1, val.Length, '.', -1, out num, out _))
						{
							return -1;
						}
					}
				}

				checked
				{
					return (int)num;
				}
			}
		}

		/// <summary>Retourne true si cet Oid est valide</summary>
		[SuppressMessage("ReSharper", "ConstantConditionalAccessQualifier")]
		public bool IsValid
		{
			get
			{
				// vide est invalide
				if (this.IsEmpty) return false;

				// si on a des bytes bruts (converti ou chargé avec un raw), c'est un peu valide
				if (!this.m_raw.IsNull) return true;

				// on ne vérifie que si l'on démarre par 1.3
				var val = this.m_value;
				// Text-only Oids are not parsed. Only the first three characters are checked.
				return val != null && val.Length >= 3 && val[0] == '1' && val[1] == '.' && val[2] == '3';
			}
		}

		/// <summary>Retourne un tableau avec la liste des nodes de l'OID</summary>
		/// <remarks>Cette méthode à un impacte sur les performances si elle est utilisée souvent, sachez que le résultat n'est pas caché !</remarks>
		public uint[]? GetNodes()
		{ // par exemple si m_value = "1.3.6.1.2.1.25.6.3.1.2.623" alors get_Nodes() renvera [1,3,6,1,2,1,25,6,3,1,2,623]
			// Text is preferred when present, so the bytes are not decoded.
			if (this.m_value != null)
			{ // on n'utilise que la value (encore en cours de modification ?)
				return GetNodesFromString(this.m_value);
			}

			if (!this.m_raw.IsNull)
			{ // on n'a que la version binaire
				return GetNodesFromRaw(this.m_raw);
			}

			// An empty Oid gives null, not an empty array.
			return null;
		}

		private static uint[] GetNodesFromString(string value)
		{
			int len = value.Length;
			if (len == 0) return Array.Empty<uint>();

			unsafe
			{
				fixed (char* basePtr = value)
				{
					// There is one node per dot plus one, so "1.3.6" gives 3. Each parse moves
					// start past the next separator.
					var nodes = new uint[1 + value.CountOccurences(0, len, '.')];

					int start = 0;
					for (int i = 0; i < nodes.Length; i++)
					{
						StringConverters.FastTryGetInt(basePtr, start, len, '.', -1, out int x, out start);
						// The checked cast throws on a negative node.
						nodes[i] = checked((uint) x);
					}

					return nodes;
				}
			}
		}

		private static uint[] GetNodesFromRaw(Slice raw)
		{
			if (raw.Count == 0) return Array.Empty<uint>();
			unsafe
			{
				fixed (byte* basePtr = &raw.DangerousGetPinnableReference())
				{
					return OidToNodes(basePtr, (uint)raw.Count);
				}
			}
		}

		/// <summary>Retourne les suffixes de l'OID (la fin de l'oid après le parent),</summary>
		/// <example>"1.3.6.1.2.1.25.6.3".GetSuffixNodes("1.3.6.1.2.1") = (25, 6, 3)</example>
		/// <exception cref="System.InvalidOperationException">Si cet OID ne dérive pas du parent, on retourne une exception.</exception>
		public uint[] GetSuffixNodes(Oid prefix)
		{
			if (!this.IsChildOf(prefix))
			{
				throw new InvalidOperationException("Oid '" + this + "' must be a child of parent Oid '" + prefix + "'");
			}

			// pour le moment on fait pas de smart caching mega complexe
			var nodes = this.GetNodes();
			var parentNodes = prefix.GetNodes();

			// The suffix is whatever follows the parent's nodes. For example, 9 nodes minus 6
			// leaves the 3 nodes 25, 6 and 3.
			var suffixNodes = new uint[nodes.Length - parentNodes.Length];

			Array.Copy(nodes, parentNodes.Length, suffixNodes, 0, suffixNodes.Length);

			return suffixNodes;
		}

		/// <summary>Retourne true si cet OID est vide</summary>
		public bool IsEmpty => this.m_raw.IsNull & this.m_value == null;

		public bool IsChildOf(Oid parent)
		{
			if (this.IsEmpty || parent.IsEmpty) return false;

			// Compares bytes when the parent has no text, or when this has no text but the parent
			// has bytes. Otherwise it compares text, so neither side has to be decoded just for
			// this test.
			if (parent.m_value == null || (this.m_value == null && !parent.m_raw.IsNull))
			{
				var raw = this.Raw;
				// Strictly longer, so an Oid is never a child of itself.
				return raw.Count > parent.m_raw.Count && raw.StartsWith(parent.m_raw);
			}
			else
			{
				var oid = this.Value;
				// The '.' check right after the prefix stops "1.3.61" from counting as a child of
				// "1.3.6".
				return oid.Length > parent.m_value.Length && oid[parent.m_value.Length] == '.' && oid.StartsWith(parent.m_value, StringComparison.Ordinal);
			}
		}

		public bool IsChildOf(string parent)
		{
			if (this.IsEmpty || string.IsNullOrEmpty(parent)) return false;
			var oid = this.Value;
			return oid.Length > parent.Length && oid[parent.Length] == '.' && oid.StartsWith(parent, StringComparison.Ordinal);
		}

		public bool IsDirectChildOf(string parent)
		{
			if (this.IsEmpty || string.IsNullOrEmpty(parent)) return false;

			string oid = this.Value;
			return oid.Length > parent.Length && oid[parent.Length] == '.' && oid.StartsWith(parent, StringComparison.Ordinal) && oid.IndexOf('.', parent.Length + 1) < 0;
		}

		public override bool Equals(object? obj)
		{ // on force l'utilisation du test de valeur du struct, seulement pour les objets du même type !
			if (!(obj is Oid oid)) return false;
			return this == oid;
		}

		public override int GetHashCode()
		{ // la hashcode de "" sera forcément 0 :)
			// The hash comes from the text, so equal Oids built from bytes and from text hash
			// alike. This forces a decode.
			return this.IsEmpty ? 0 : this.Value!.GetHashCode();
		}

		public static Oid operator +(Oid me, string value)
		{
			return me.Add(value);
		}

		/// <summary>Ajoute une partie d'Oid à la fin de l'Oid actuel</summary>
		public Oid Add(string value)
		{
			Contract.NotNull(value);

			if (value.Length == 0)
			{ // l'ajout de vide ne fait rien !
				return this;
			}

			if (this.IsEmpty)
			{ // oid actuel vide, pas de prefix à ajouter
				// On an empty Oid the part is taken as is, with no dot added in front.
				return new Oid(value);
			}

			value = value[0] == '.'
				// on doit prendre garde à ne pas avoir deux . si le fils commence par .
				? Value + value
				// sinon on ajoute le '.' sous-entendu
				: Value + "." + value;

			return new Oid(value);
		}

		public static Oid operator +(Oid me, int value)
		{
			return me.Add(value);
		}

		public static Oid operator +(Oid me, long value)
		{
			return me.Add(value);
		}

		public Oid Add(long value)
		{
			Contract.Positive(value);
			if (this.IsEmpty)
				throw new InvalidOperationException("Cannot append to empty Oid");

			// Builds both forms at once: the encoded child is appended to the parent's bytes, so
			// nothing is re-parsed.
			int rawChildSize = Asn1.SizeOfOidFragment(value);

			var parentRaw = this.Raw;
			checked
			{
				// Checked, so a size overflow throws instead of allocating a short buffer.
				var buf = new byte[parentRaw.Count + rawChildSize];

				parentRaw.CopyTo(buf, 0);
				Asn1.PutOidFragment(buf, parentRaw.Count, value);
				return new Oid(Slice.CreateUnsafe(buf, 0, buf.Length), this.Value + "." + StringConverters.ToString(value));
			}
		}

		public Oid Add(long value1, long value2)
		{
			Contract.Positive(value1);
			Contract.Positive(value2);
			if (this.IsEmpty) throw new InvalidOperationException("Cannot append to empty Oid");

			int rawChild1Size = Asn1.SizeOfOidFragment(value1);
			int rawChild2Size = Asn1.SizeOfOidFragment(value2);

			var parentRaw = this.Raw;
			checked
			{
				int rawSize = parentRaw.Count + rawChild1Size + rawChild2Size;
				var buf = new byte[rawSize];

				parentRaw.CopyTo(buf, 0);

				int pos = parentRaw.Count;
				// PutOidFragment returns the next write position, which chains the second node.
				pos = Asn1.PutOidFragment(buf, pos, value1);
				pos = Asn1.PutOidFragment(buf, pos, value2);
				var strValue = value1 == 1 ?
					this.Value + ".1." + StringConverters.ToString(value2) :
					this.Value + "." + StringConverters.ToString(value1) + "." + StringConverters.ToString(value2);
				return new Oid(Slice.CreateUnsafe(buf, 0, rawSize), strValue);
			}
		}

		public Oid Add(int[] values)
		{
			switch(values.Length)
			{
				case 0:  return this;
				case 1:  return Add(values[0]);
				case 2:  return Add(values[0], values[1]);
				default:
				{
					var result = this;
					// Three or more nodes are appended one at a time, and each step allocates a
					// new buffer.
					foreach (var x in values) result = result.Add(x);
					return result;
				}
			}
		}

		public Oid Add(uint[] values)
		{
			switch(values.Length)
			{
				case 0:  return this;
				case 1:  return Add(values[0]);
				case 2:  return Add(values[0], values[1]);
				default:
				{
					var result = this;
					foreach(var x in values) result = result.Add(x);
					return result;
				}
			}
		}

		public Oid Add(params long[] values)
		{
			switch(values.Length)
			{
				case 0: return this;
				case 1: return Add(values[0]);
				case 2: return Add(values[0], values[1]);
				default:
				{
					var result = this;
					foreach(var x in values) result = result.Add(x);
					return result;
				}
			}
		}

		public static bool operator ==(Oid a, Oid b)
		{
			if (b.IsEmpty)
			{ // b est vide
				return a.IsEmpty; // a n'est vide que si a est vide
			}

			// When both sides hold text, a string compare avoids encoding. Otherwise the bytes are
			// compared, which encodes any text-only side and can throw FormatException.
			if (a.m_value != null && b.m_value != null)
			{ // les deux ont une value, c'est plus rapide de comparer deux strings
				return a.m_value == b.m_value;
			}

			// l'un des deux n'a pas de value
			return a.Raw.Equals(b.Raw);
		}

		public bool Equals(Oid value)
		{
			return this == value;
		}

		/// <summary>
		/// Orders node by node numerically, so "1.3.10" sorts after "1.3.9", unlike string order.
		/// </summary>
		public int CompareTo(Oid other)
		{
			if (other == this) return 0;
			var nodes = GetNodes() ?? Array.Empty<uint>();
			var otherNodes = other.GetNodes() ?? Array.Empty<uint>();
			int len = Math.Min(nodes.Length, otherNodes.Length);
			for (int i = 0; i < len; i++)
			{
				int c = nodes[i].CompareTo(otherNodes[i]);
				if (c != 0) return c;
			}
			// When the common nodes match, the shorter Oid sorts first.
			return nodes.Length <= len ? -1 : 1;
		}

		public static bool operator !=(Oid a, Oid b)
		{
			return !(a == b);
		}

		public static Oid[] ToArray(params string[] array)
		{
			Contract.NotNull(array);
			if (array.Length == 0)
			{
				return Array.Empty<Oid>();
			}
			Oid[] tmp = new Oid[array.Length];
			for (int i = 0; i < array.Length; i++)
			{
				// Each entry is encoded now, so a malformed one throws. An empty string yields
				// Oid.Empty.
				tmp[i] = Oid.FromOid(array[i]);
			}
			return tmp;
		}

		public static Oid[] ToArray(string oid1, string oid2)
		{
			return new[] { Oid.FromOid(oid1), Oid.FromOid(oid2) };
		}

		public static Oid[] ToArray(string oid1, string oid2, string oid3)
		{
			return new[] { Oid.FromOid(oid1), Oid.FromOid(oid2), Oid.FromOid(oid3) };
		}

		/// <summary>Convertie un OID au format binaire ASN1 (LDAP) vers une chaîne lisible avec des points</summary>
		public static unsafe string OidToString(Slice raw)
		{
			if (raw.IsNull) throw new ArgumentNullException(nameof(raw));
			if (raw.IsEmpty) return string.Empty;

			int p = raw.Offset;
			var oid = new StringBuilder(32);

			// The first byte packs the first two nodes as 40*X+Y. For example, 0x2b = 40*1+3.
			byte first = raw.Array[p++];
			switch(first)
			{
				case 0x2a: // 0x2a == 42 => 1.2
					oid.Append("1.2");
					break;

				case 0x2b: // 0x2b == 43 => 1.3
					oid.Append("1.3");
					break;

				default:
					// A lone 0x00 byte is the encoding of Oid.Invalid and decodes to an empty
					// string.
					if (first == 0 && raw.Count == 1)
					{ // asn.1 invalid oid, as a single 0 byte!
						return string.Empty;
					}

					// Requiring at least three bytes keeps both look-ahead reads inside the slice.
					if (first == 1 && raw.Count >= 3 && raw.Array[p] == 3 && raw.Array[p + 1] == 6)
					{ // we have a 'iso.x' oid which was incorrectly encoded. Happens with AgentX
						oid.Append("1.3.6");
						p += 2;
					}
					else
					{
						// For example, 0x06 gives "0.6".
						int d = first / 40;
						int m = first % 40;
						oid.Append(StringConverters.ToString(d)).Append('.').Append(StringConverters.ToString(m));
					}
					break;
			}

			// sous-oids suivants
			int i, j;
			// p indexes the backing array, so the bound is the absolute end offset, not Count.
			for (i = raw.Offset + raw.Count; p < i; p = j)
			{ // convertit le oid du buffer [p,j[ en un segment d'OID
				long x = Asn1.GetNextOidFragment(raw.Array, p, out j);
				oid.Append('.').Append(StringConverters.ToString(x));

				if (p == j)
				{
					throw new InvalidOperationException("Internal error: Asn1.GetOidFrag did not advance the cursor!");
				}
			}

			return oid.ToString();
		}

		internal static unsafe uint[] OidToNodes(byte* buffer, uint count)
		{
			long frag;
			Contract.PointerNotNull(buffer, nameof(buffer));

			if (count == 0)
			{
				return Array.Empty<uint>();
			}

			// note: le premier byte contient les 2 premiers nodes (ou 3 si le premier est à 1)
			uint* nodes = stackalloc uint[64];
			List<uint>? list = null;
			int nodeCount;

			byte* p = buffer;
			var sentinel = buffer + count;
			var first = *p++;
			switch (first)
			{
				case 0x2a: // 0x2a == 42 => 1.2
					nodes[0] = 1; // 1
					nodes[1] = 2; // .2
					nodeCount = 2; // = "1.2"
					break;

				case 0x2b: // 0x2b == 43 => 1.3
					nodes[0] = 1; // 1
					nodes[1] = 3; // .3
					nodeCount = 2; // = "1.3"
					break;

				default:
					// Matches OidToString, which maps the single zero byte to an empty result.
					if (first == 0 && count == 1)
					{
						return Array.Empty<uint>();
					}

					if (first == 1 && count >= 3 && *p == 3 && p[1] == 6)
					{ // we have a 'iso.x' oid which was incorrectly encoded. Happens with AgentX
						nodes[0] = 1; // 1
						nodes[1] = 3; // .3
						nodes[2] = 6; // .6
						nodeCount = 3; // = "1.3.6"
						p += 2;
					}
					else
					{
						uint d = first / 40U;
						uint m = first % 40U;
						nodes[0] = d; // ex: 37
						nodes[1] = m; // .36
						nodeCount = 2; // = "37.36"
					}
					break;
			}

			// sous-oids suivants
			while (p < sentinel)
			{ // convertit le oid du buffer [p,j[ en un segment d'OID
				p = Asn1.ReadNextOidFragment(p, sentinel, out frag);
				if (frag < 0)
				{ // invalid or truncated
					throw new InvalidOperationException("Invalid or truncated oid");
				}

				if (nodeCount < 64)
				{ // best case, fits in the buffer
					// The checked cast throws OverflowException for a fragment above
					// uint.MaxValue.
					nodes[nodeCount++] = checked((uint) frag);
				}
				else
				{ // need to append to the list
					if (list == null)
					{
						list = PromoteToList(nodes, nodeCount);
					}
					list.Add(checked((uint) frag));
					++nodeCount;
				}
			}

			// The list exists only once more than 64 nodes have been read.
			return list?.ToArray() ?? PromoteToArray(nodes, nodeCount);
		}

		private static unsafe List<uint> PromoteToList(uint* buffer, int count)
		{
			var list = new List<uint>(count * 2);
			for (int i = 0; i < count; i++)
			{
				list.Add(buffer[i]);
			}
			return list;
		}

		private static unsafe uint[] PromoteToArray(uint* buffer, int count)
		{
			var arr = new uint[count];
			for (int i = 0; i < arr.Length; i++)
			{
				arr[i] = buffer[i];
			}
			return arr;
		}

		/// <summary>Conversion d'un OID affiché en texte ASCII en forme binaire ASN.1 (LDAP) en la mettant dans le buffer fourni</summary>
		/// <param name="value">Chaîne en clair contenant l'OID. Par exemple "1.3.6.1.4.1.311.1.1.3"</param>
		/// <returns>Raw encoding de l'oid (ASN1 LDAP)</returns>
		/// <exception cref="System.FormatException">Si la chaîne n'est pas un OID valide</exception>
		public static unsafe Slice OidToRaw(string value)
		{
			Contract.NotNullOrEmpty(value, nameof(value));
			// "0" has a single node and would fail the two-node rule, so it maps directly to the
			// single zero byte.
			if (value == "0")
			{ // special case, see Oid.Invalid
				return Slice.FromByte(0);
			}

			int inputLength = value.Length;

			int start = 0;

			fixed (char* basePtr = value)
			{
				// count the number of nodes
				int nodeCount = 1 + value.CountOccurences(0, inputLength, '.');
				if (nodeCount < 2/*= 0, 1*/)
				{ // il nous faut au moins les deux premiers éléments "x.y" x=[0..2],y=[0..39] !
					throw new FormatException("The value '" + value + "' is not a valid SNMP OID");
				}

				// first pass: we need to compute the size of the buffer
				// pass: calcul de la taille du tampon
				uint* nodes = stackalloc uint[nodeCount];
				int rawLen = 1;
				int end = start;
				for (int i = 0; i < nodeCount; i++)
				{ // parse chaque node séparé par "."
					long x;
					// Fast path for a one-character node. end then lands just past its dot.
					if (start + 1 < inputLength && basePtr[start + 1] == '.')
					{ // nombre à 1 seul digit
						x = basePtr[start] - '0';
						end = start + 2;
					}
					else if (!StringConverters.FastTryGetLong(basePtr, start, inputLength, '.', -1, out x, out end))
					{ // invalid format at this offset
						throw new FormatException($"The value '{value}' has an invalid token at position {i}");
					}
					if (end <= start) throw new InvalidOperationException("Internal infinite loop averted! Should never occur unless there is a bug in KTL.FastTryGetInt");

					if (i == 0)
					{
						// The first node is limited to 0..3 and the second to below 40, so 40*X+Y
						// is at most 159 and fits in a byte.
						if ((ulong)x > 3) throw new FormatException("The value '" + value + "' is not a valid SNMP OID");
					}
					if (i == 1)
					{
						if ((ulong)x >= 40) throw new FormatException("The value '" + value + "' is not a valid SNMP OID");
					}
					if (i >= 2)
					{
						rawLen += Asn1.SizeOfOidFragment(x);
					}
					nodes[i] = checked((uint)x);
					start = end;
				}

				// second pass: we now know the exact size of the buffer

				var buf = new byte[rawLen];

				// encode le 1er byte qui contient 2 nodes séparés compressés (les sizeOf* doivent être cohérent avec ce premier byte)
				checked
				{
					// For example, 1.3 encodes as 43 (0x2b).
					buf[0] = (byte) (*nodes * 40 + nodes[1]);
				}

				// pass: encode le reste
				end = 2;
				// Writing starts after the packed first byte.
				start = 1;
				for (int i = end; i < nodeCount; i++)
				{ // un node par "0x??" avec les suivant spliter en 7-bit par byte avec possiblement plusieurs lignes avec un flag de continuation "0x??||0x80"
					if (start < 0 || start >= buf.Length) throw new InvalidOperationException("Internal error: Asn1.PutOidFragment returned a new position outside the buffer");
					start = Asn1.PutOidFragment(buf, start, nodes[i]);
				}

				return buf.AsSlice();
			}
		}

		public override string? ToString()
		{
			// An empty Oid gives null, not "".
			return this.Value;
		}

		#region IJsonPackable...

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			// An empty Oid is written as JSON null.
			return this.IsEmpty ? JsonNull.Null : this.Value!;
		}

		private static void JsonSerialize(Oid oid, CrystalJsonWriter writer)
		{
			if (oid.IsEmpty)
				writer.WriteNull();
			else
				writer.WriteValue(oid.Value);
		}

		private static Oid JsonDeserialize(JsonValue? value, ICrystalJsonTypeResolver resolver)
		{
			// Null or missing reads back as Oid.Invalid, so an empty Oid written as null returns
			// as Invalid rather than Empty.
			return !value.IsNullOrMissing() ? Oid.FromOid(value.ToString()) : Oid.Invalid;
		}

		#endregion
	}

}
