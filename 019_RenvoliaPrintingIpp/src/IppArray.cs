/*
 * Holds an ordered list of IPP values in a growable buffer, where Position marks how many leading
 * slots are in use and the rest is spare capacity. The Return factories wrap given arrays, and the
 * internal Add and AddRange append values, growing the buffer as needed. The As* methods convert
 * every element into a typed list and throw FormatException at the first element that does not
 * decode. Equality, hashing, JSON conversion, ToString and enumeration all go through the Span
 * view, which is limited to Position.
 */
namespace Renvolia.Printing.Ipp
{
	using System.Collections;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;

	/// <summary>Array of non-null values</summary>
	public sealed class IppArray : IppValue, IReadOnlyList<IppValue>
	{

		/// <summary>
		/// Backing storage; only the first Position slots hold values, and any slots after them are
		/// spare capacity left by growth.
		/// </summary>
		private IppValue[] Buffer;
		/// <summary>
		/// Number of used slots in Buffer and the value reported by Count; readers bound themselves
		/// by this, not by Buffer.Length.
		/// </summary>
		private int Position;

		/// <inheritdoc />
		public override IppTag Tag => IppTag.Array;

		/// <inheritdoc />
		public int Count => this.Position;

		public override IppValue this[int index]
		{
			get
			{
				// Casting to uint folds the negative check into one comparison: -1 becomes
				// 4294967295, which is never below Position.
				if ((uint) index >= this.Position) throw new IndexOutOfRangeException();
				return this.Buffer[index];
			}
			set
			{
				if (( uint)index >= this.Position) throw new IndexOutOfRangeException();
				// The setter only replaces existing slots; it cannot extend the array.
				this.Buffer[index] = value;
			}
		}

		/// <summary>
		/// View of the used slots only, so spare capacity never reaches equality, hashing, JSON or
		/// enumeration.
		/// </summary>
		internal ReadOnlySpan<IppValue> Span
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Buffer.AsSpan(0, this.Position); 
		}

		/// <summary>Create a new empty array</summary>
		internal IppArray()
		{
			this.Buffer = [ ];
			this.Position = 0;
		}

		/// <summary>Create an array with its buffer</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal IppArray(IppValue[] buffer)
		{
			// The caller's array reference is stored as-is, so later writes to that array show
			// through this instance.
			this.Buffer = buffer;
			this.Position = buffer.Length;
		}

		/// <summary>Create an array with its buffer and length</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal IppArray(IppValue[] buffer, int length)
		{
			// length must lie between 0 and buffer.Length, since nothing here checks it; slots
			// after it are treated as spare capacity.
			this.Buffer = buffer;
			this.Position = length;
		}
		
		/// <summary>Create an array with exactly 1 value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppArray Return(IppValue item) => new([ item ]);

		/// <summary>Create an array with exactly 2 values</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppArray Return(IppValue item1, IppValue item2) => new([ item1, item2 ]);

		/// <summary>Create an array with exactly 3 values</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppArray Return(IppValue item1, IppValue item2, IppValue item3) => new([ item1, item2, item3 ]);

		/// <summary>Create an array with several values</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppArray Return(params IppValue[] items) => new(items);

		/// <summary>Create an array from an existing enumerable sequence</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppArray Return(IEnumerable<IppValue> items) => new(items.ToArray());

		/// <summary>Append a single value</summary>
		internal void Add(IppValue value)
		{
			Contract.NotNull(value);

			var items = this.Buffer;
			var pos = this.Position;
			int write;
			// checked makes an int overflow throw OverflowException instead of wrapping to a
			// negative count.
			checked { write = pos + 1; }
			if (write > items.Length)
			{
				// Doubles capacity with a floor of 4: an empty array grows to 4 slots, and a full
				// 4-slot array grows to 8.
				Array.Resize(ref items, Math.Max(pos * 2, 4));
				this.Buffer = items;
			}

			items[pos] = value;
			this.Position = write;
		}

		/// <summary>Append several values</summary>
		internal void AddRange(ReadOnlySpan<IppValue> array)
		{
			var items = this.Buffer;
			var pos = this.Position;
			var len = array.Length;
			int write;
			checked { write = pos + len; }
			// When the incoming span does not fit, the buffer is resized to exactly pos + len,
			// with no spare room left over. For example, 3 used slots out of 4 plus 5 new values
			// gives 8 slots.
			if (write > items.Length)
			{
				//note: we want an exact capacity
				Array.Resize(ref items, pos + len);
				this.Buffer = items;
			}

			// With an empty span, nothing is copied and Position stays unchanged.
			array.CopyTo(items.AsSpan(pos));
			this.Position = write;
		}

		/// <summary>Try to return this array as an enumerable sequence of string-like values.</summary>
		[Pure]
		public IReadOnlyList<string> AsStrings()
		{
			int n = this.Position;
			// An empty array returns an empty collection without allocating a string array.
			if (n == 0) return [ ];

			var span = this.Buffer;
			var names = new string[n];
			for (int i = 0; i < names.Length; i++)
			{
				// Reads Buffer directly, and the bound n keeps the loop inside the used slots. The
				// first element that cannot be decoded ends the conversion with a FormatException
				// that names its offset and tag.
				names[i] = span[i].TryDecodeAsString() ?? throw ErrorNotAValidString(i, span[i]);
			}

			return names;

			// A non-inlined local function keeps the exception construction out of the loop body.
			[MethodImpl(MethodImplOptions.NoInlining)]
			static Exception ErrorNotAValidString(int index, IppValue? attr) => new FormatException($"IPP Array item at offset {index} was of type {(attr?.Tag ?? IppTag.NoValue).ToString()} instead of expected string-like value");
		}

		/// <summary>Try to return this array as an enumerable sequence of keyword values.</summary>
		[Pure]
		public IReadOnlyList<string> AsKeywords(bool strict = false)
		{
			int n = this.Position;
			if (n == 0) return [ ];

			var span = this.Buffer;
			var names = new string[n];
			for (int i = 0; i < names.Length; i++)
			{
				// strict is passed unchanged to TryDecodeAsKeyword, and a null result raises
				// FormatException with the element's offset.
				names[i] = span[i].TryDecodeAsKeyword(strict) ?? throw ErrorNotAValidKeyword(i, span[i]);
			}

			return names;

			[MethodImpl(MethodImplOptions.NoInlining)]
			static Exception ErrorNotAValidKeyword(int index, IppValue? attr) => new FormatException($"IPP Array item at offset {index} was of type {(attr?.Tag ?? IppTag.NoValue).ToString()} instead of expected keyword value");
		}
	
		/// <summary>Try to return this array as an enumerable sequence of name values.</summary>
		[Pure]
		public IReadOnlyList<string> AsNames(bool strict = false)
		{
			int n = this.Position;
			if (n == 0) return [ ];

			var span = this.Buffer;
			var names = new string[n];
			for (int i = 0; i < names.Length; i++)
			{
				// strict is passed unchanged to TryDecodeAsName, and a null result raises
				// FormatException with the element's offset.
				names[i] = span[i].TryDecodeAsName(strict) ?? throw ErrorNotAValidName(i, span[i]);
			}

			return names;

			[MethodImpl(MethodImplOptions.NoInlining)]
			static Exception ErrorNotAValidName(int index, IppValue? attr) => new FormatException($"IPP Array item at offset {index} was of type {(attr?.Tag ?? IppTag.NoValue).ToString()} instead of expected name value");
		}

		/// <summary>Try to return this array as an enumerable sequence of text values.</summary>
		[Pure]
		public IReadOnlyList<string> AsTexts(bool strict = false)
		{
			int n = this.Position;
			if (n == 0) return [ ];

			var span = this.Buffer;
			var names = new string[n];
			for (int i = 0; i < names.Length; i++)
			{
				// strict is passed unchanged to TryDecodeAsText, and a null result raises
				// FormatException with the element's offset.
				names[i] = span[i].TryDecodeAsText(strict) ?? throw ErrorNotAValidText(i, span[i]);
			}

			return names;

			[MethodImpl(MethodImplOptions.NoInlining)]
			static Exception ErrorNotAValidText(int index, IppValue? attr) => new FormatException($"IPP Array item at offset {index} was of type {(attr?.Tag ?? IppTag.NoValue).ToString()} instead of expected text value");
		}

		/// <summary>Try to return this array as an enumerable sequence of boolean values.</summary>
		[Pure]
		public IReadOnlyList<bool> AsBooleans()
		{
			int n = this.Position;
			if (n == 0) return [ ];

			var span = this.Buffer;
			var result = new bool[n];
			for (int i = 0; i < result.Length; i++)
			{
				// A null from TryDecodeAsBoolean ends the conversion with FormatException for that
				// offset.
				result[i] = span[i].TryDecodeAsBoolean() ?? throw ErrorNotAValidBoolean(i, span[i]);
			}

			return result;

			[MethodImpl(MethodImplOptions.NoInlining)]
			static Exception ErrorNotAValidBoolean(int index, IppValue? attr) => new FormatException($"IPP Array item at offset {index} was of type {(attr?.Tag ?? IppTag.NoValue).ToString()} instead of expected boolean value");
		}

		/// <summary>Try to return this array as an enumerable sequence of integer values.</summary>
		[Pure]
		public IReadOnlyList<int> AsIntegers()
		{
			int n = this.Position;
			if (n == 0) return [ ];

			var span = this.Buffer;
			var result = new int[n];
			for (int i = 0; i < result.Length; i++)
			{
				// A null from TryDecodeAsInteger ends the conversion with FormatException for that
				// offset.
				result[i] = span[i].TryDecodeAsInteger() ?? throw ErrorNotAValidInteger(i, span[i]);
			}

			return result;

			[MethodImpl(MethodImplOptions.NoInlining)]
			static Exception ErrorNotAValidInteger(int index, IppValue? attr) => new FormatException($"IPP Array item at offset {index} was of type {(attr?.Tag ?? IppTag.NoValue).ToString()} instead of expected integer value");
		}

		/// <summary>Try to return this array as an enumerable sequence of enum values.</summary>
		[Pure]
		public IReadOnlyList<T> AsEnums<T>()
			where T : struct, Enum
		{
			int n = this.Position;
			if (n == 0) return [ ];

			var span = this.Buffer;
			var result = new T[n];
			for (int i = 0; i < result.Length; i++)
			{
				// Each element is decoded to T by TryDecodeAsEnum, and a null aborts with
				// FormatException for that offset.
				result[i] = span[i].TryDecodeAsEnum<T>() ?? throw ErrorNotAValidEnum(i, span[i]);
			}

			return result;

			[MethodImpl(MethodImplOptions.NoInlining)]
			static Exception ErrorNotAValidEnum(int index, IppValue? attr) => new FormatException($"IPP Array item at offset {index} was of type {(attr?.Tag ?? IppTag.NoValue).ToString()} instead of expected enum-like value");
		}

		/// <summary>
		/// Values of any other IppValue type are never equal to an array.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override bool Equals(IppValue? value) => value is IppArray array && this.Equals(array);

		public bool Equals(IppArray? array)
		{
			// The same instance short-circuits before any element is compared.
			if (object.ReferenceEquals(array, this)) return true;
			if (array is null) return false;

			var left = this.Span;
			var right = array.Span;

			// Only used slots are compared, so differing spare capacity never affects the result.
			if (left.Length != right.Length) return false;
			for (int i = 0; i < left.Length; i++)
			{
				var x = left[i];
				var y = right[i];
				// A null slot equals only another null slot; otherwise the left element's Equals
				// decides.
				if (x == null)
				{
					if (y != null) return false;
				}
				else if (!x.Equals(y))
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			var h = new HashCode();
			// Elements are combined in order over the used slots, matching the positional
			// comparison in Equals.
			foreach (var item in this.Span) h.Add(item);
			return h.ToHashCode();
		}

		/// <inheritdoc />
		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			var res = new JsonArray(this.Count);
			var span = this.Span;
			for(int i = 0; i < span.Length; i++)
			{
				var item = span[i];
				// A null slot becomes JsonNull, so the JSON array keeps the same length and
				// positions.
				res.Add(item?.JsonPack(settings, resolver) ?? JsonNull.Null);
			}
			return res;
		}

		/// <inheritdoc />
		public override void SerializeTo(ref BufferFormatter writer)
		{
			// Always throws NotSupportedException; an array has no encoding of its own through
			// this method.
			throw new NotSupportedException("This method should not be called by serializers!");
		}

		/// <summary>Return a human-readable string that represents this IPP Value</summary>
		public override string ToString()
		{
			var span = this.Span;
			// An empty array prints as "[ ]", and others print as "[ a, b, c ]" using each
			// element's ToString.
			if (span.Length == 0) return "[ ]";
			var sb = new StringBuilder();
			sb.Append("[ ");
			sb.Append(span[0]);
			for (int i = 1; i < span.Length; i++)
			{
				sb.Append(", ").Append(span[i]);
			}
			sb.Append(" ]");
			return sb.ToString();
		}

		/// <summary>
		/// A public struct enumerator over Span lets foreach run without allocating.
		/// </summary>
		public ReadOnlySpan<IppValue>.Enumerator GetEnumerator() => this.Span.GetEnumerator();

		IEnumerator<IppValue> IEnumerable<IppValue>.GetEnumerator()
		{
			// The iterator reads Buffer and Position when enumeration starts, so values appended
			// later by Add or AddRange are not seen by that enumerator.
			var items = this.Buffer;
			for (int len = this.Position, i = 0; i < len; i++)
			{
				yield return items[i];
			}
		}

		/// <summary>
		/// Delegates to the generic iterator above.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<IppValue>) this).GetEnumerator();

	}

}
