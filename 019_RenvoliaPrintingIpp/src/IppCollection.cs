/*
 * Models an IPP collection as an IppValue that wraps a case-sensitive dictionary from attribute
 * name to value. All typed accessors in the other partial files read and write through Members,
 * Set, the indexer and Append. Those four follow different null rules: the indexer setter throws
 * on null, Set removes the key, and Append grows an existing entry into an array. Equality is by
 * reference. The class also supports member-wise copying, JSON packing and indented debug
 * printing. Serialization is not done through SerializeTo.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using Renvolia.Collections;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;
	using NodaTime;

	/// <summary>IPP collection (that is, a set of name/value pairs that can be sent as an attribute value)</summary>
	public sealed partial class IppCollection : IppValue, IDictionary<string, IppValue>
	{

		// members

		private Dictionary<string, IppValue> Members { get; }

		// .ctor

		public IppCollection() : base()
		{
			// Keys are compared with StringComparer.Ordinal, so "Job-Name" and "job-name" are
			// different members.
			this.Members = new Dictionary<string, IppValue>(StringComparer.Ordinal);
		}

		public IppCollection(int capacity) : base()
		{
			this.Members = new Dictionary<string, IppValue>(capacity, StringComparer.Ordinal);
		}

		/// <summary>
		/// ToDictionary throws on duplicate keys, so the input must not repeat a name.
		/// </summary>
		public IppCollection(IEnumerable<KeyValuePair<string, IppValue>> items) : base()
		{
			this.Members = items.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
		}

		public IppCollection(IDictionary<string, IppValue> items) : base()
		{
			this.Members = new Dictionary<string, IppValue>(items, StringComparer.Ordinal);
		}

		/// <summary>
		/// This copies the entries into a new dictionary, so adding or removing keys on either
		/// collection does not affect the other. The IppValue objects themselves are shared between
		/// the two.
		/// </summary>
		public IppCollection(IppCollection items) : base()
		{
			this.Members = new Dictionary<string, IppValue>(items.Members, StringComparer.Ordinal);
		}

		/// <summary>
		/// Every collection reports IppTag.Collection whatever its contents.
		/// </summary>
		public override IppTag Tag => IppTag.Collection;

		/// <inheritdoc />
		public override void SerializeTo(ref BufferFormatter writer)
		{
			// A collection is written member by member by IppFrameWriter.RenderCollection.
			throw new NotSupportedException("This method should not be called by serializers!");
		}

		/// <summary>
		/// Produces a short summary of the key names only, never the values.
		/// </summary>
		public override string ToString()
		{
			if (this.Members.Count == 0)
			{
				return "{ }";
			}
			var sb = new System.Text.StringBuilder();
			sb.Append('{');
			int i = 0;
			foreach (var key in this.Members.Keys)
			{
				// At most four keys are printed. Example: six keys a to f give "{a, b, c, d, ...
				// [6] }".
				if (i > 3)
				{
					sb.Append(", ... [").Append(this.Members.Count).Append(']');
					break;
				}

				if (i != 0) sb.Append(", ");
				sb.Append(key);
				++i;
			}
			sb.Append(" }");
			return sb.ToString();
		}

		/// <summary>
		/// Any IppValue that is not a collection is unequal.
		/// </summary>
		public override bool Equals(IppValue? value)
		{
			return value is IppCollection coll && Equals(coll);
		}

		#region IEquatable<IppCollection>...


		/// <summary>
		/// Equality is identity: two collections with the same members are still unequal.
		/// </summary>
		public bool Equals(IppCollection? coll)
		{
			return object.ReferenceEquals(coll, this);
		}

		#endregion

		/// <summary>
		/// The hash is identity-based, which matches the reference equality above.
		/// </summary>
		public override int GetHashCode()
		{
			return RuntimeHelpers.GetHashCode(this);
		}

		/// <summary>
		/// Copies this collection's entries into target, overwriting any value already stored under
		/// the same key. Keys that exist only in target are kept.
		/// </summary>
		public void ApplyTo(IppCollection target)
		{
			var dic = target.Members;
			foreach (var kv in this.Members)
			{
				dic[kv.Key] = kv.Value;
			}
		}

		#region IDictionary<string, IppValue>...

		/// <summary>
		/// Forwards to the dictionary's own ICollection implementation.
		/// </summary>
		void ICollection<KeyValuePair<string, IppValue>>.Add(KeyValuePair<string, IppValue> item)
		{
			((ICollection<KeyValuePair<string, IppValue>>) this.Members).Add(item);
		}

		bool ICollection<KeyValuePair<string, IppValue>>.Contains(KeyValuePair<string, IppValue> item)
		{
			return ((ICollection<KeyValuePair<string, IppValue>>) this.Members).Contains(item);
		}

		void ICollection<KeyValuePair<string, IppValue>>.CopyTo(KeyValuePair<string, IppValue>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, IppValue>>) this.Members).CopyTo(array, arrayIndex);
		}

		bool ICollection<KeyValuePair<string, IppValue>>.Remove(KeyValuePair<string, IppValue> item)
		{
			return ((ICollection<KeyValuePair<string, IppValue>>) this.Members).Remove(item);
		}

		bool ICollection<KeyValuePair<string, IppValue>>.IsReadOnly => ((ICollection<KeyValuePair<string, IppValue>>) this.Members).IsReadOnly;

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.Members.GetEnumerator();
		}

		public void Clear()
		{
			this.Members.Clear();
		}

		/// <summary>Returns the number of (Name,Value) pairs in this collection</summary>
		public int Count => this.Members.Count;

		/// <summary>
		/// Dictionary.Add throws when the key already exists, and this method also rejects a null
		/// value.
		/// </summary>
		public void Add(string key, IppValue value)
		{
			this.Members.Add(key, value ?? throw new ArgumentNullException(nameof(value)));
		}

		public bool ContainsKey(string key)
		{
			return this.Members.ContainsKey(key);
		}

		public bool Remove(string key)
		{
			return this.Members.Remove(key);
		}

		public bool TryGetValue(string key, [MaybeNullWhen(false)] out IppValue value)
		{
			return this.Members.TryGetValue(key, out value);
		}

		public override IppValue this[string key]
		{
			// A missing key reads as IppSpecial.Unknown rather than null or an exception. Use Get
			// or TryGetValue to tell absence apart.
			get => this.Members.TryGetValue(key, out var value) ? value : IppSpecial.Unknown;
			// Assignment always stores a value; null throws. Use Set to remove a member.
			set => this.Members[key] = value ?? throw new ArgumentNullException(nameof(value));
		}

		#endregion

		/// <summary>Resolve the value of a given attribute</summary>
		/// <param name="key">Name of the attribute</param>
		/// <returns>Value of the attribute, or <c>null</c>, if it does not exist.</returns>
		public IppValue? Get(string key)
		{
			// Unlike the indexer, Get returns null for a missing key.
			return this.Members.TryGetValue(key, out var value) ? value : null;
		}

		/// <summary>Specify a specific attribute</summary>
		/// <param name="key">Name of the attribute</param>
		/// <param name="value">Value of the attribute. If <c>null</c>, then the attribute will be removed.</param>
		public void Set(string key, IppValue? value)
		{
			// A non-null value adds or replaces the entry; null removes it. Many typed setters
			// rely on this.
			if (value != null)
			{
				this.Members[key] = value;
			}
			else
			{
				this.Members.Remove(key);
			}
		}

		/// <summary>
		/// Grows an attribute one value at a time. Example: appending 1, 2 and 3 first stores the
		/// scalar 1. The second call replaces it with an array built from 1 and 2. The third adds 3
		/// to that same array.
		/// </summary>
		public void Append(string name, IppValue? value)
		{
			// An absent or null-valued member is treated as empty, so the value is simply stored.
			// If the value is null, Set removes the key.
			if (!this.Members.TryGetValue(name, out var existing) || existing.IsNull())
			{
				Set(name, value);
				return;
			}

			// The existing IppArray is changed in place, so anyone holding that array instance
			// sees the added element.
			if (existing is IppArray vals)
			{
				vals.Add(value!);
				return;
			}

			// A scalar is combined with the new value into an array through IppArray.Return.
			this[name] = IppArray.Return(existing, value!);
		}

		#region IEnumerable<KeyValuePair<string, IppValue>>...

		/// <summary>
		/// The public overload returns the dictionary's struct enumerator, which the interface
		/// overloads below box.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Dictionary<string, IppValue>.Enumerator GetEnumerator()
		{
			return this.Members.GetEnumerator();
		}

		IEnumerator<KeyValuePair<string, IppValue>> IEnumerable<KeyValuePair<string, IppValue>>.GetEnumerator()
		{
			return this.Members.GetEnumerator();
		}

		#endregion

		#region IDictionary<string, IppValue>...

		/// <summary>
		/// Iteration order follows the dictionary and is not guaranteed.
		/// </summary>
		public IEnumerable<string> Keys => this.Members.Keys;

		ICollection<string> IDictionary<string, IppValue>.Keys => this.Members.Keys;

		public IEnumerable<IppValue> Values => this.Members.Values;

		ICollection<IppValue> IDictionary<string, IppValue>.Values => this.Members.Values;

		#endregion

		/// <summary>
		/// Copies entries into target with Add. Add throws if target already has one of the keys,
		/// or if an entry's value is null.
		/// </summary>
		public void CopyTo(IppCollection target, params string[]? attributes)
		{
			var dic = this.Members;
			if (attributes == null || attributes.Length == 0)
			{ // all attributes
				foreach (var kv in dic)
				{
					// With no names given, every entry is copied unfiltered.
					target.Add(kv.Key, kv.Value);
				}
			}
			else
			{ // only selected attributes
				foreach (var key in attributes)
				{
					// Selected names are skipped when missing, null or tagged Unknown, so asking
					// for an absent attribute is not an error.
					if (dic.TryGetValue(key, out var value) && value != null && value.Tag != IppTag.Unknown)
					{
						target.Add(key, value);
					}
				}
			}
		}

		/// <summary>
		/// Packs each member into a JsonObject under its name, recursing through each value's own
		/// JsonPack.
		/// </summary>
		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			// Whether JSON names compare case-insensitively depends on
			// settings.IgnoreCaseForNames; the collection itself stays ordinal.
			JsonObject o = new JsonObject(this.Members.Count, settings.IgnoreCaseForNames ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

			foreach(var kv in this.Members)
			{
				// A null value, or a null pack result, is written as JsonNull.Null.
				o[kv.Key] = kv.Value?.JsonPack(settings, resolver) ?? JsonNull.Null;
			}
			return o;
		}

		/// <summary>
		/// Writes one line per member, recursing into nested collections with the indent grown by
		/// two spaces. The suffix is written on this level's lines but is not passed into nested
		/// calls.
		/// </summary>
		public void PrettyPrint(TextWriter output, string indent = "", string? suffix = null)
		{
			foreach (var item in this)
			{
				if (item.Value is IppCollection coll)
				{
					output.WriteLine(indent + "- " + item.Key + " = {");
					// Nested members get their own lines inside braces.
					coll.PrettyPrint(output, indent + "  ");
					output.WriteLine(indent + "}" + suffix);
				}
				else if (item.Value is IppArray arr)
				{
					// The array's element tag is taken from its first element; an empty array uses
					// IppTag.Zero.
					var tagElem = arr.Count > 0 ? arr[0].Tag : IppTag.Zero;
					if (arr.Count == 0)
					{
						output.WriteLine(indent + "- " + item.Key + " = [] " + suffix);
					}
					else if (arr.Any(x => x is IppCollection))
					{
						output.WriteLine($"{indent}- {item.Key} ({tagElem}[]) = ({arr.Count:N0}) [");
						int k = 0;
						foreach(var elem in arr)
						{
							if (elem is IppCollection ecoll)
							{
								output.WriteLine($"{indent}  {k}: {{");
								ecoll.PrettyPrint(output, indent + "    ");
								output.WriteLine($"{indent}  }},");
							}
							else
							{
								output.WriteLine($"{indent}  {k}: {item.Key} ({arr.Tag}) = {arr}");
							}
							++k;
						}
						output.WriteLine(indent + "]" + suffix);
					}
					else if (tagElem == IppTag.Enum)
					{
						string txt;
						// Only "operations-supported" is decoded into IppOperationId names; other
						// enum arrays use the array's ToString.
						if (item.Key == "operations-supported")
						{
							// Each element is shown as name(number).
							txt = "[ " + String.Join(", ", arr.AsEnums<IppOperationId>().Select(x => $"{x.GetName()}({(int) x})")) + " ]";
						}
						else
						{
							txt = arr.ToString();
						}
						output.WriteLine($"{indent}- {item.Key} ({tagElem}[]) = ({arr.Count:N0}) {txt} {suffix}");
					}
					else
					{
						output.WriteLine($"{indent}- {item.Key} ({tagElem}[]) = ({arr.Count:N0}) {arr} {suffix}");
					}
				}
				else if (item.Value is IppEnum val)
				{
					string txt;
					// Enum scalars for these three keys are shown as name(number) through their
					// specific enum types; any other key uses the value's ToString.
					switch (item.Key)
					{
						case "printer-state":
						{
							txt = $"{val.As<IppPrinterState>()}({(int) val.As<IppPrinterState>()})";
							break;
						}
						case "printer-type":
						{
							txt = $"{val.As<IppPrinterType>()}({(int) val.As<IppPrinterType>()})";
							break;
						}
						case "job-state":
						{
							txt = $"{val.As<IppJobState>()}({(int) val.As<IppJobState>()})";
							break;
						}
						default:
						{
							txt = val.ToString();
							break;
						}
					}
					output.WriteLine($"{indent}- {item.Key} ({item.Value.Tag}) = {txt} {suffix}");
				}
				else if (item.Value is IppInteger num)
				{
					// The uint cast makes negative numbers very large, so only 0 to 9 print as
					// plain decimal. Example: -1 prints as -1 (0xFFFFFFFF).
					if ((uint)num.Value < 10)
					{ // small value => decimal
						output.WriteLine($"{indent}- {item.Key} ({item.Value.Tag}) = {num.Value} {suffix}");
					}
					else
					{ // large value => decimal + hex
						output.WriteLine($"{indent}- {item.Key} ({item.Value.Tag}) = {num.Value} (0x{num.Value:X}) {suffix}");
					}
				}
				else
				{
					output.WriteLine($"{indent}- {item.Key} ({item.Value.Tag}) = {item.Value} {suffix}");
				}
			}
		}

		/// <summary>
		/// A null value passes. Otherwise length is counted in UTF-16 chars and must be at most
		/// maxLen.
		/// </summary>
		private static void EnsureMaxLength(string name, string? value, int maxLen)
		{
			if (value != null && value.Length > maxLen)
			{
				throw ErrorLengthIsTooLarge(name, value, maxLen);
			}
		}

		/// <summary>
		/// The message shows both the actual length and the limit.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Exception ErrorLengthIsTooLarge(string name, string value, int maxLen) => new FormatException($"IPP Attribute '{name}' has length is greater than the maximum allowed size ({value.Length} > {maxLen}).");
	}

}
