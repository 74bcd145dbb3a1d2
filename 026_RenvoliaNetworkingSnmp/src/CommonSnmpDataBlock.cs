namespace Renvolia.Networking.Snmp
{
	using System;
	using System.Net;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Serialization.Asn1;
	using Renvolia.Text;
	using JetBrains.Annotations;

	/// <summary>Common base class for all data blocks used by SNMP</summary>
	public abstract class CommonSnmpDataBlock
	{
		/// <summary>
		/// How these bytes are read depends entirely on m_dataType. Every accessor switches on it,
		/// except TryGetValueAsIPAddress.
		/// </summary>
		protected Slice m_rawData;
		protected SnmpType m_dataType;

		/// <summary>
		/// This holds a single '\0' and is used to strip NUL terminators from decoded text.
		/// </summary>
		private static readonly char[] NulTrimChars = new char[1];

		#region int...

		/// <summary>
		/// The throw is kept out of the aggressively inlined Get... methods so they stay small.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void FailCannotConvertPduToType<T>()
		{
			throw new FormatException(string.Format("Cannot convert PDU of type {0} to {1}", m_dataType, typeof(T).Name));
		}

		/// <summary>Return the value of the Data Block as an <see cref="Int32"/> object</summary>
		/// <returns>Boxed Int</returns>
		/// <remarks>Will throw on unsuported types. In that case, call <see cref="TryGetValueAsInt32(out Int32?)"/> and handle the False case by yourself.</remarks>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int32? GetValueAsInt32()
		{
			if (!TryGetValueAsInt32(out Int32? value)) FailCannotConvertPduToType<int>();
			return value;
		}

		/// <summary>Return the value of the Data Block as an Int</summary>
		/// <param name="value">(out) Int value</param>
		/// <returns>True if success, False otherwise</returns>
		public bool TryGetValueAsInt32(out Int32 value)
		{
			// A null result counts as failure here, because an Int32 cannot hold it.
			if (!TryGetValueAsInt32(out Int32? val) || val == null)
			{
				value = default(Int32);
				return false;
			}
			value = val.Value;
			return true;
		}

		/// <summary>Return the value of the Data Block as an Int</summary>
		/// <param name="value">(out) Int value</param>
		/// <returns>True if success, False otherwise</returns>
		public bool TryGetValueAsInt32(out Int32? value)
		{
			var data = m_rawData;
			switch (m_dataType)
			{
				case SnmpType.nullobj:
				{
					value = null;
					return true;
				}
				case SnmpType.boolean:
				case SnmpType.integer:
				case SnmpType.counter32:
				{
					value = Asn1.GetInt32Data(data);
					return true;
				}
				case SnmpType.counter64:
				{ // Can hold up to 8 bytes
					var longValue = Asn1.GetInt64Data(data);
					// The value must fit in Int32. Out-of-range counters fail rather than wrap.
					if (longValue < int.MinValue || longValue > int.MaxValue) goto NoValue;
					value = (int) longValue;
					return true;
				}
				case SnmpType.gauge:
				case SnmpType.timeticks:
				case SnmpType.uinteger32:
				{
					// A value above int.MaxValue fails rather than wraps.
					ulong uintValue = Asn1.GetUInt64Data(data.Array, data.Offset, data.Count);
					if (uintValue > int.MaxValue) goto NoValue;
					value = (Int32) uintValue;
					return true;
				}
				case SnmpType.str:
				{
					if (data.Count == 0)
					{
						value = null;
						return true;
					}
					// Payloads of 5 to 8 bytes are read as Int64 and kept only if they fit in
					// Int32. Longer payloads fail.
					if (data.Count > 8) goto NoValue;
					if (data.Count <= 4)
					{ // 4 bytes or less: Int32 is enough
						value = data.ToInt32();
						return true;
					}

					// 8 bytes => Int32 or Int64?
					long longValue = data.ToInt64();
					if (longValue < int.MinValue || longValue > int.MaxValue)
					{ // Too large for Int32
						value = 0;
						return false;
					}
					value = (int) longValue;
					return true;
				}
				case SnmpType.bitstr:
				case SnmpType.opaque:
				case SnmpType.nsapAddress:
					goto NoValue;
				case SnmpType.objectOid:
				case SnmpType.ipAddress:
				{
					goto NoValue;
				}
				// These exception markers succeed with null, just like nullobj. The non-nullable
				// overloads therefore report them as false.
				case SnmpType.noSuchObject:
				case SnmpType.noSuchInstance:
				{
					value = null;
					return true;
				}
				default:
					goto NoValue;
			}

			NoValue:
			value = null;
			return false;
		}

		/// <summary>[DEPRECATED] Integer value of the Data, if applicable</summary>
		/// <remarks>Must only be used for data that can absolutely be expresed as Integer</remarks>
		[Obsolete("Prefer TryGetValueAsInt32() or GetValueAsInt32() which are safer to use!")]
		public int IntData
		{
			get
			{
				var data = m_rawData;
				switch (m_dataType)
				{
					case SnmpType.boolean:
					case SnmpType.integer:
					case SnmpType.counter32:
					{
						return Asn1.GetInt32Data(data);
					}
					case SnmpType.timeticks:
					case SnmpType.counter64:
					{
						return (int) Asn1.GetUInt64Data(data.Array, data.Offset, data.Count);
					}
					case SnmpType.str:
					{
						// Lengths 3, 5, 6 and 7 fall to int.MinValue. An 8-byte value that does
						// not fit throws OverflowException.
						switch (data.Count)
						{
							case 0:
								return 0;
							case 1:
								return data[0];
							case 2:
								return data.ToInt16();
							case 4:
								return data.ToInt32();
							case 8:
								return checked((int) data.ToInt64());
							default:
								goto ReturnError;
						}
					}
					case SnmpType.objectOid:
					{
						// OIDs yield -1 and unsupported types yield int.MinValue. These are
						// in-band sentinels, not errors.
						return -1;
					}
					case SnmpType.nullobj:
					{
						return 0;
					}
				}
				ReturnError:
				return int.MinValue;
			}
		}

		#endregion

		#region enum...

		/// <summary>Return the value of this Data Block, as an instance of an Enum</summary>
		/// <typeparam name="TEnum">Type of the Enum that must be returned</typeparam>
		/// <example>GetValueAsEnum&lt;ConsoleColor>(); // throws if incompatible</example>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Pure, CanBeNull]
		public TEnum? GetValueAsEnum<TEnum>() where TEnum : struct, Enum
		{
			if (!this.TryGetValueAsEnum(out TEnum? value)) FailCannotConvertPduToType<TEnum>();
			return value;
		}

		/// <summary>Return the value of this Data Block, as an instance of an Enum</summary>
		/// <typeparam name="TEnum">Type of the Enum that must be returned</typeparam>
		/// <param name="value">Will contain the value of the Data Block, if the method returns true; otherwise, default value.</param>
		/// <returns>Returns true if the Data Block is of a numeric type (integer, date, time, etc...); otherwise, false.</returns>
		/// <example>if (data.TryGetValueAsEnum[ConsoleColor](out value)) { /* value contains the value of the data, before convertion */ } else { /* the value could not be found, or was invalid */ }</example>
		[Pure]
		public bool TryGetValueAsEnum<TEnum>(out TEnum? value) where TEnum : struct
		{
			if (!TryGetValueAsInt32(out Int32? rawValue))
			{
				value = null;
				return false;
			}

			if (rawValue == null)
			{
				value = null;
				return true;
			}
			// Boxing an int and unboxing it as TEnum works only when the enum's underlying type is
			// int. Otherwise this throws InvalidCastException. Numbers that are not named in the
			// enum pass through unchanged.
			value = (TEnum)(object)rawValue.Value;
			return true;
		}

		#endregion

		#region long...

		/// <summary>Return the value of the Data Block as an long</summary>
		/// <returns>Boxed Int</returns>
		/// <remarks>Will throw on unsuported types. In that case, call <see cref="TryGetValueAsInt64(out Int64?)"/> and handle the False case by yourself.</remarks>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64? GetValueAsInt64()
		{
			if (!TryGetValueAsInt64(out Int64? value)) FailCannotConvertPduToType<long>();
			return value;
		}

		/// <summary>Return the value of the Data Block as an long</summary>
		/// <param name="value">(out) long value</param>
		/// <returns>True if success, False otherwise</returns>
		public bool TryGetValueAsInt64(out Int64 value)
		{
			if (!TryGetValueAsInt64(out Int64? val) || val == null)
			{
				value = default(Int64);
				return false;
			}
			value = val.Value;
			return true;
		}

		/// <summary>Return the value of the Data Block as an long</summary>
		/// <param name="value">(out) long value</param>
		/// <returns>True if success, False otherwise</returns>
		public bool TryGetValueAsInt64(out Int64? value)
		{
			var data = m_rawData;
			switch (m_dataType)
			{
				case SnmpType.nullobj:
				{
					value = null;
					return true;
				}
				case SnmpType.boolean:
				case SnmpType.integer:
				case SnmpType.counter32:
				case SnmpType.counter64:
				{ // 8 bytes: Int64
					value = Asn1.GetInt64Data(data);
					return true;
				}
				case SnmpType.gauge:
				case SnmpType.timeticks:
				case SnmpType.uinteger32:
				{
					ulong v = Asn1.GetUInt64Data(data);
					// A value above long.MaxValue fails with 0 instead of wrapping to a negative
					// number.
					if (v > long.MaxValue) goto default;
					value = (long) v;
					return true;
				}
				case SnmpType.str:
				{
					if (data.Count == 0)
					{
						value = null;
						return true;
					}
					if (data.Count > 8)
					{ // 8 bytes max
						value = null;
						return false;
					}

					// 8 bytes => Int32 or Int64?
					value = data.Count == 0 ? null : data.ToInt64();
					return true;
				}
				default:
				{
					value = 0;
					return false;
				}
			}
		}

		#endregion

		#region uint...

		/// <summary>Return the value of the Data Block as an UInt</summary>
		/// <returns>Boxed UInt</returns>
		/// <remarks>Will throw on unsuported types. In that case, call <see cref="TryGetValueAsUInt64(out UInt64?)"/> and handle the False case by yourself.</remarks>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public UInt64? GetValueAsUInt64()
		{
			if (!this.TryGetValueAsUInt64(out UInt64? value)) FailCannotConvertPduToType<ulong>();
			return value;
		}

		/// <summary>Return the value of the Data Block as an UInt64</summary>
		/// <param name="value">(out) UInt64 value</param>
		/// <returns>True if success, False otherwise</returns>
		public bool TryGetValueAsUInt64(out UInt64 value)
		{
			if (!this.TryGetValueAsUInt64(out UInt64? val) || val == null)
			{
				value = default(UInt64);
				return false;
			}
			value = val.Value;
			return true;
		}

		/// <summary>Return the value of the Data Block as an UInt64</summary>
		/// <param name="value">(out) UInt64 value</param>
		/// <returns>True if success, False otherwise</returns>
		public bool TryGetValueAsUInt64(out UInt64? value)
		{
			var data = m_rawData;
			switch (m_dataType)
			{
				case SnmpType.boolean:
				case SnmpType.integer:
				case SnmpType.counter32:
				case SnmpType.gauge:
				case SnmpType.timeticks:
				case SnmpType.counter64:
				case SnmpType.uinteger32:
				{
					value = Asn1.GetUInt64Data(data.Array, data.Offset, data.Count);
					return true;
				}
				case SnmpType.str:
				{
					if (data.Count == 0)
					{
						value = null;
						return true;
					}
					if (data.Count > 8)
					{
						value = null;
						return false;
					}

					value = data.ToUInt64();
					return true;
				}
				case SnmpType.nullobj:
				{
					value = null;
					return true;
				}
				case SnmpType.ipAddress:
				{
					value = data.ToUInt64();
					return true;
				}
				default:
				{
					value = 0UL;
					return false;
				}
			}
		}

		/// <summary>[DEPRECATED] UInt64 value of the Data, if applicable</summary>
		/// <remarks>Must only be used for data that can absolutely be expresed as UInt64</remarks>
		[Obsolete("Prefer TryGetValueAsUInt64() or GetValueAsUInt64() which are safer to use!")]
		public UInt64 UInt64Data
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				var data = m_rawData;
				if (m_dataType == SnmpType.nullobj)
				{
					// ulong.MaxValue stands for nullobj, so callers cannot tell it apart from a
					// real maximum value.
					return ulong.MaxValue;
				}
				return Asn1.GetUInt64Data(data.Array, data.Offset, m_rawData.Count);
			}
		}

		#endregion

		#region Double...

		/// <summary>Return the value of this Data Block as a Double, or null</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public double? GetValueAsDouble()
		{
			if (!TryGetValueAsDouble(out double? value)) FailCannotConvertPduToType<double>();
			return value;
		}

		/// <summary>Return the value of this Data Block as a Double, or a default value if it is null.</summary>
		public double GetValueAsDouble(double defaultValue)
		{
			// defaultValue replaces only a null value. Unsupported types still throw.
			if (!TryGetValueAsDouble(out double? value)) FailCannotConvertPduToType<double>();
			return value ?? defaultValue;
		}

		/// <summary>Return the value of the Data Block as a Double</summary>
		/// <param name="value">(out) Double value</param>
		/// <returns>True if success, False otherwise</returns>
		public bool TryGetValueAsDouble(out double value)
		{
			if (!TryGetValueAsDouble(out double? val) || !val.HasValue)
			{
				value = default(double);
				return false;
			}

			value = val.Value;
			return true;
		}

		public bool TryGetValueAsDouble(out double? value)
		{
			value = null;

			var data = m_rawData;
			switch (m_dataType)
			{
				case SnmpType.nullobj:
				{
					return true;
				}
				case SnmpType.boolean:
				case SnmpType.integer:
				case SnmpType.counter32:
				case SnmpType.counter64:
				case SnmpType.uinteger32:
				case SnmpType.gauge:
				case SnmpType.timeticks:
				{
					// Integer types go through Int64, so gauge, timeticks or uinteger32 values
					// above long.MaxValue fail here.
					if (!TryGetValueAsInt64(out long? integer)) return false;
					value = integer.GetValueOrDefault();
					return true;
				}
				case SnmpType.str:
				{
					// Octet strings must hold a big-endian float of exactly 4 bytes or a double of
					// exactly 8 bytes. Every other length fails, including empty, unlike the
					// integer readers.
					if (data.Count == 4)
					{
						value = data.ToSingleBE();
						return true;
					}
					if (data.Count == 8)
					{
						value = data.ToDoubleBE();
						return true;
					}
					return false;
				}
				default:
				{
					return false;
				}
			}
		}

		#endregion [Double...]

		#region TimeSpan...

		/// <summary>Return the value of this Data Block as a TimeSpan, or null</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public System.TimeSpan? GetValueAsTimeSpan()
		{
			if (!TryGetValueAsTimeSpan(out var value)) FailCannotConvertPduToType<TimeSpan>();
			return value;
		}

		public bool TryGetValueAsTimeSpan(out System.TimeSpan? value)
		{
			if (!TryGetValueAsUInt64(out UInt64? ticks))
			{
				value = null;
				return false;
			}
			// Counts are hundredths of a second, so 12345 becomes 123.45 s. Every type accepted by
			// TryGetValueAsUInt64 is read this way, not only timeticks.
			value = ticks != null ? System.TimeSpan.FromSeconds(0.01 * ticks.Value) : null;
			return true;
		}
		#endregion

		#region IPAddress...

		/// <summary>Return the value of the Data Block as an IP Address</summary>
		/// <returns>IPAddress</returns>
		/// <remarks>Will throw on unsuported types. In that case, call <see cref="TryGetValueAsIPAddress"/> and handle the False case by yourself.</remarks>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IPAddress GetValueAsIPAddress()
		{
			if (!TryGetValueAsIPAddress(out var address)) FailCannotConvertPduToType<IPAddress>();
			return address!;
		}

		/// <summary>Return the value of this Data Block as an IPAddress</summary>
		/// <param name="value">Receives the data block, converted as an IPAddress</param>
		/// <returns>True if the data was successfully converted, False otherwise</returns>
		public bool TryGetValueAsIPAddress(out IPAddress? value)
		{
			var data = m_rawData;
			// Empty data gives IPAddress.None, not null. Only the length is checked, never
			// m_dataType, so any type with 4 or 16 bytes is accepted.
			if (data.IsNullOrEmpty)
			{
				value = IPAddress.None;
				return true;
			}
			if (data.Count == 4)
			{
				long ipl = data.ToInt64();
				// An all-zero 4-byte address is reported as IPAddress.None.
				value = ipl != 0 ? new IPAddress(ipl) : IPAddress.None;
				return true;
			}
			if (data.Count == 16)
			{
				value = new IPAddress(data.GetBytesOrEmpty());
				return true;
			}
			// Any length other than 0, 4 or 16 fails.
			value = null;
			return false;
		}

		/// <summary>[DEPRECATED] IPAddress value of the Data, if applicable</summary>
		/// <remarks>Must only be used for data that can absolutely be expresed as IPAddress</remarks>
		[Obsolete("Prefer TryGetValueAsIPAddress() or GetValueAsIPAddress() which are safer to use!")]
		public IPAddress IPAddress
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// Only the low 32 bits of UInt64Data are used, byte-swapped, before being passed
				// to the IPAddress constructor.
				return this.m_dataType != SnmpType.nullobj
					           ? new IPAddress(UnsafeHelpers.ByteSwap32((uint) this.UInt64Data))
					           : IPAddress.None;
			}
		}

		#endregion

		#region string...

		/// <summary>Return the value of this Data Block as a <see cref="string"/> object</summary>
		/// <returns>Boxed string</returns>
		/// <remarks>Will throw on unsuported types. In that case, call <see cref="TryGetValueAsString(out string,ISnmpEncoding)"/> and handle the False case by yourself.</remarks>
		public string GetValueAsString([NotNull] ISnmpEncoding encoding)
		{
			if (!TryGetValueAsString(out var value, encoding)) FailCannotConvertPduToType<string>();
			return value!;
		}

		/// <summary>Return the value of this Data Block as a string</summary>
		/// <param name="value">Receives the data block, converted as a string</param>
		/// <param name="encoding">Encoding used to convert the data block</param>
		/// <returns>True if the data was successfully converted, False otherwise</returns>
		public bool TryGetValueAsString(out string? value, [NotNull] ISnmpEncoding encoding)
		{
			Contract.NotNull(encoding, nameof(encoding));

			var data = m_rawData;
			switch (m_dataType)
			{
				case SnmpType.nullobj:
				{
					value = null;
					return true;
				}
				case SnmpType.bitstr:
				case SnmpType.str:
				{
					// An empty octet or bit string gives string.Empty. nullobj gives null.
					if (data.Count == 0)
					{
						value = string.Empty;
						return true;
					}
					return encoding.TryDecode(data, out value);
				}
				case SnmpType.objectOid:
				{
					// An OID with no bytes gives null rather than an empty string.
					value = (data.Count != 0 ? Oid.OidToString(m_rawData) : null);
					return true;
				}
				default:
				{
					value = null;
					return false;
				}
			}
		}

		/// <summary>Return the value of this Data Block as a <see cref="string"/> object</summary>
		/// <returns>Boxed string</returns>
		/// <remarks>Will throw on unsuported types. In that case, call <see cref="TryGetValueAsString(out string,Encoding)"/> and handle the False case by yourself.</remarks>
		[NotNull]
		public string GetValueAsString(Encoding? encoding = null)
		{
			if (!TryGetValueAsString(out var value, encoding)) FailCannotConvertPduToType<string>();
			return value!;
		}

		/// <summary>Return the value of this Data Block as a string</summary>
		/// <param name="value">Receives the data block, converted as a string</param>
		/// <param name="encoding">Encoding used to convert the data block</param>
		/// <returns>True if the data was successfully converted, False otherwise</returns>
		public bool TryGetValueAsString(out string? value, Encoding? encoding = null)
		{
			// null-terminated utf8 ?
			var data = m_rawData;
			switch (m_dataType)
			{
				case SnmpType.nullobj:
				{
					value = null;
					return true;
				}
				case SnmpType.str:
				case SnmpType.bitstr:
				{
					int len = data.Count;
					if (len == 0)
					{
						value = string.Empty;
						return true;
					}
					else if (len >= 2)
					{
						// This is the 0x01 0x15 prefix. A third byte below 32 does not count as
						// Roman-8 text and falls through to the default decoding below.
						if (data[0] == 1 && data[1] == 21)
						{ // old way, for roman-8 strings
							if (len == 2)
							{
								value = string.Empty;
								return true;
							}
							else if (data[2] >= 32)
							{ // <1, 21><32, ..., 253><NUL>
								// remove "1, 21" prefix and "\0" suffix
								value = Roman8Encoding.GetString(data.Array, data.Offset + 2, len - 2).TrimEnd(NulTrimChars);
								return true;
							}
						}
						else if (data[0] == 0xFD && data[1] == 0xE8)
						{ // New way, UTF-8
							value = (len != 2 ? Asn1.RawToString(data.Array, data.Offset + 2, len - 2) : string.Empty).TrimEnd(NulTrimChars);
							return true;
						}
					}
					// default is
					if (encoding != null)
					{ // Custom encoding
						value = encoding.GetString(data.Array, data.Offset, data.Count);
						return true;
					}
					// Same as T.ToString()
					value = Asn1.RawToString(data.Array, data.Offset, len).TrimEnd(NulTrimChars);
					// common error: utf8 encoded strings don't have the FD E8 prefix, so we have to detect this and convert back the string from Roman8 to UTF8
					if (IsUtf8Compatible(value)) value = RestoreUtf8String(value);
					return true;
				}
				case SnmpType.objectOid:
				{
					value = (data.Count != 0 ? Oid.OidToString(m_rawData) : null);
					return true;
				}
				default:
				{
					value = null;
					return false;
				}
			}
		}

		/// <summary>[DEPRECATED] String value of the Data, if applicable</summary>
		/// <remarks>Must only be used for data that can absolutely be expresed as a String</remarks>
		[Obsolete("Prefer TryGetValueAsString() or GetValueAsString() which are safer to use!")]
		[CanBeNull]
		public string StringData
		{
			get
			{
				var data = m_rawData;
				// null-terminated utf8 ?
				if (m_dataType == SnmpType.bitstr || m_dataType == SnmpType.str)
				{
					int len = data.Count;
					if (len == 0) return null;
					if (len >= 2)
					{
						if (data[0] == 0x01 && data[1] == 0x15)
						{ // old way, for roman-8 strings
							if (len == 2) return string.Empty;
							if (data[2] >= 32)
							{ // <1, 21><32, ..., 253><NUL>
								// remove "1, 21" prefix and "\0" suffix
								return Roman8Encoding.GetString(data.Array, data.Offset + 2, len - 2).Trim(NulTrimChars);
							}
						}
						else if (data[0] == 0xFD && data[1] == 0xE8)
						{ // New way, UTF-8
							return len != 2 ? Asn1.RawToString(data.Array, data.Offset + 2, len - 2).Trim(NulTrimChars) : string.Empty;
						}
					}
					// default is
					string s = Asn1.RawToString(data.Array, data.Offset, len).Trim(NulTrimChars);

					// common error: utf8 encoded strings dont have the FD E8 prefix, so we have to detect this and convert back the string from Roman8 to UTF8
					if (IsUtf8Compatible(s)) s = RestoreUtf8String(s);
					return s;
				}
				else if (this.m_dataType == SnmpType.objectOid)
				{
					return data.Count != 0 ? this.OidData.Value : default(string);
				}
				return null;
			}
		}

		/// <summary>Returns true if the string is a Roman-8 encoded UTF-8 string, and is therefore expected to be convertable</summary>
		[Obsolete("Use Utf8Encoder instead!")]
		private static bool IsUtf8Compatible(string value)
		{
			// A lot of device send UTF-8 strings without the correct FD E8 prefix
			// we will search for a string that contains UTF-8 multibyte sequences, and is otherwise fully Roman-8 compatible

			if (string.IsNullOrEmpty(value)) return false;

			// The high nibble of state is the number of continuation bytes the current sequence
			// needs, and the low nibble is how many have been seen. For example, lead byte E2 sets
			// 0x20, the first continuation byte makes it 0x21, and the second returns it to 0. The
			// case lists below must follow this layout.
			int state = 0;
			bool multiByteSeen = false;

			// the high nibble of 'state' is the kind of sequence in progress, the low nibble the number of continuation bytes already seen
			for (int i = 0; i < value.Length; i++)
			{
				char chr = value[i];

				// normal ASCII range 0..127 (== 7F) ?
				if (chr < 0x80)
				{
					// A NUL clears a sequence that is still in progress instead of failing it. Any
					// other ASCII character in the middle of a sequence rejects the whole string.
					if (chr != 0x00 && state > 0) return false; // unterminated multibyte sequence

					state = 0; // reset multibyte sequence counter
					continue;
				}

				if (chr < 0xC0)
				{ // 0x80..0xBF: continuation of prev sequence, else malformed
					multiByteSeen = true;

					switch (state)
					{
						case 0x20:
						case 0x30:
						case 0x31:
						case 0x40:
						case 0x41:
						case 0x42:
						case 0x50:
						case 0x51:
						case 0x52:
						case 0x53:
						{ // more continuation bytes are expected
							state++;
							continue;
						}
						case 0x10:
						case 0x21:
						case 0x32:
						case 0x43:
						case 0x54:
						{ // last continuation byte of the sequence
							state = 0;
							continue;
						}
						default:
						{ // unexpected continuation byte
							return false; //FAILED
						}
					}
				}
				else if (state != 0)
				{ // malformed sequence
					return false; //FAILED
				}
				else
				{ // start of new sequence: reset
					state = 0;

					if (chr < 0xE0)
					{ // 2 bytes: C0...DF
						state = 0x10;
					}
					else if (chr < 0xF0)
					{ // 3 bytes: E0...EF
						state = 0x20;
					}
					else if (chr < 0xF8)
					{ // 4 bytes: F0...F7
						state = 0x30;
					}
					else if (chr < 0xFC)
					{ // 5 bytes: F8...FB
						state = 0x40;
					}
					else if (chr < 0xFE)
					{ // 6 bytes: FC...FD
						state = 0x50;
					}
					else
					{ // not supported
						return false;
					}
				}
			}

			// return false if some multibyte sequences were identified, but where not completed at the end
			return state == 0 && multiByteSeen;
		}


		/// <summary>[DEPRECATED] Returns a well-formed UTF-8 version of this string</summary>
		/// <remarks>Don't do this! You should fix the encoding issue upstream!</remarks>
		[Obsolete("Don't do this! You should fix the encoding issue upstream!")]
		private static string RestoreUtf8String(string s)
		{
			// Each char's code is taken as one byte and the bytes are decoded again as UTF-8. For
			// example, the two chars 0xC3 0xA9 become the single char 0xE9.
			return s == null ? null : Encoding.UTF8.GetString(StringToRaw(s, (byte) '?'));
		}

		[Obsolete("Do not use this method!")]
		private static byte[] StringToRaw(string value, byte overflow)
		{
			Contract.NotNull(value, nameof(value));

			var buf = new byte[value.Length];
			int j = 0;
			foreach (var c in value)
			{
				// The output always has one byte per input char. Chars above 0xFF cannot fit in a
				// byte, so they become the overflow byte.
				buf[j++] = c <= 0xFF ? (byte) c : overflow;
			}
			return buf;
		}

		#endregion

		#region OID...

		/// <summary>Return the value of this Data Block as an OID, or null</summary>
		public Oid? GetValueAsOid()
		{
			if (!TryGetValueAsOid(out Oid? value)) FailCannotConvertPduToType<Oid>();
			return value;
		}

		/// <summary>Try to return the value of this Data Block as an OID</summary>
		/// <returns>True if the Data Block is an OID, or False if it was of an imcompatible type</returns>
		public bool TryGetValueAsOid(out Oid value)
		{
			// nullobj succeeds in the nullable overload but fails here, because an Oid cannot hold
			// null.
			if (!TryGetValueAsOid(out Oid? val) || val == null)
			{
				value = default(Oid);
				return false;
			}

			value = val.Value;
			return true;
		}

		/// <summary>Try to return the value of this Data Block as an OID</summary>
		/// <returns>True if the Data Block is an OID or Null, or False if it was of an imcompatible type</returns>
		public bool TryGetValueAsOid(out Oid? value)
		{
			switch (this.m_dataType)
			{
				case SnmpType.nullobj:
				{
					value = null;
					return true;
				}
				case SnmpType.objectOid:
				{
					value = new Oid(this.m_rawData);
					return true;
				}
				default:
				{
					value = null;
					return false;
				}
			}
		}

		/// <summary>[DEPRECATED] OID value of the Data, if applicable</summary>
		/// <remarks>Must only be used for data that can absolutely be expresed as an OID</remarks>
		[Obsolete("Prefer TryGetValueAsOid() or GetValueAsOid() which are safer to use!")]
		public Oid OidData
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// Every non-OID type gives Oid.Empty, without any error.
				if (m_dataType != SnmpType.objectOid) return Oid.Empty;
				return new Oid(m_rawData);
			}
		}

		#endregion

		#region DateTime

		/// <summary>Return the value of this Data Block as a DateTime, or null</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public System.DateTime? GetValueAsDateTime()
		{
			if (!TryGetValueAsDateTimeOffset(out var value)) FailCannotConvertPduToType<DateTime>();
			// LocalDateTime converts to the machine's time zone, so any explicit offset that was
			// read is lost.
			return value != null ? value.Value.LocalDateTime : default(DateTime?);
		}

		public bool TryGetValueAsDateTime(out System.DateTime? value)
		{
			if (!TryGetValueAsDateTimeOffset(out var val))
			{
				value = null;
				return false;
			}
			value = val != null ? val.Value.LocalDateTime : default(DateTime?);
			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public System.DateTimeOffset? GetValueAsDateTimeOffset()
		{
			if (!TryGetValueAsDateTimeOffset(out var value)) FailCannotConvertPduToType<DateTimeOffset>();
			return value;
		}

		public bool TryGetValueAsDateTimeOffset(out System.DateTimeOffset? value)
		{
			value = null;

			if (m_dataType == SnmpType.nullobj)
			{
				return true;
			}

			var data = m_rawData;
			if (data.Count == 0) return true;
			// An empty block succeeds with null. Any length other than 8 or 11 fails.
			if (data.Count != 8 && data.Count != 11)
			{ // Expected 8 or 11 bytes
				return false;
			}

			// the data must be an OctectString
			// The supported format we can accept this are:
			// (length) (                                ) (length)
			// <08><YY><YY><MM><DD><HH><mm><ss><ms><0><0><08/11>
			// <08><YY><YY><MM><DD><HH><mm><ss><ms><\d><\d><08/11> (local variant)
			// <08><YY><YY><MM><DD><HH><mm><ss><ms><Z|z/-><HH><mm><08/11>

			int year = (data[0] << 8) + data[1]; if (year == 0) return true;
			int monthOfYear = data[2];
			int dayOfMonth = data[3];
			int hours = data[4];
			int minutes = data[5];
			int seconds = data[6];
			int deciSeconds = data[7];
			// Only tenths 0..9 are kept, so 5 gives 500 ms. Any value of 10 or more gives 0 ms and
			// does not fail.
			int milliSeconds = deciSeconds < 10 ? deciSeconds * 100 : 0;

			// Some values pass this check but are still invalid for DateTime, such as day 31 in a
			// 30-day month or seconds above 59. Those make the constructor throw, and the catch
			// below turns that into false.
			if (year < 1900 || year > 3000
			    || monthOfYear < 1 || monthOfYear > 12
			    || dayOfMonth < 1 || dayOfMonth > 31
			    || hours > 23
			    || minutes > 60 /* 60 because of leap seconds */
			)
			{ // Failed sanity check
				return false;
			}

			// timezone offset?

			TimeSpan? tz = null;
			if (data.Count == 11)
			{
				// Only '+' or '-' gives an offset. Any other byte, or an hour above 13 or a minute
				// above 59, leaves tz null, and the value is then read as local time. For example,
				// '-', 5, 30 gives -330 minutes, which is -05:30.
				int sign = data[8] == '+' ? 1 : (data[8] == '-' ? -1 : 0);
				int tzh = data[9];
				int tzm = data[10];
				if (sign != 0 && tzh <= 13 && tzm <= 59)
				{
					tz = TimeSpan.FromMinutes(sign * (tzh * 60 + tzm));
				}
			}

			try
			{
				if (tz == null)
				{ // local time
					var localTime = new DateTime(year, monthOfYear, dayOfMonth, hours, minutes, seconds, milliSeconds);
					// The DateTime has Unspecified kind, so this constructor applies the machine's
					// local offset.
					value = new DateTimeOffset(localTime);
					return true;

				}

				// time with explicit offset
				value = new DateTimeOffset(year, monthOfYear, dayOfMonth, hours, minutes, seconds, milliSeconds, tz.Value);
				return true;

			}
			catch (ArgumentOutOfRangeException)
			{ /* nop */ }

			return false; //FAILED
		}

		/// <summary>[DEPRECATED] DateTime value of the Data, as defined by RFC 'Datetime'</summary>
		/// <remarks>Must only be used for data that can absolutely be expresed as a DateTime</remarks>
		[Obsolete("Prefer TryGetValueAsDateTime() or TryGetValueAsDateTime() which are safer to use!")]
		public System.DateTime DateTimeData
		{
			get
			{
				TryGetValueAsDateTimeOffset(out var data);
				// Both a failed read and a null value become MinValue converted to local time.
				return (data ?? DateTimeOffset.MinValue).LocalDateTime;
			}
		}

		/// <summary>[DEPRECATED] DateTimeOffset value of the Data, as defined by RFC 'Datetime'</summary>
		/// <remarks>Must only be used for data that can absolutely be expresed as a DateTimeOffset</remarks>
		[Obsolete("Prefer TryGetValueAsDateTimeOffset() or GetValueAsDateTimeOffset() which are safer to use!")]
		public DateTimeOffset DateTimeOffsetData
		{
			get
			{
				// Unlike DateTimeData, this throws on an unsupported payload and returns MinValue
				// only for null.
				var data = this.GetValueAsDateTimeOffset();
				return data ?? DateTimeOffset.MinValue;
			}
		}

		#endregion
	}
}
