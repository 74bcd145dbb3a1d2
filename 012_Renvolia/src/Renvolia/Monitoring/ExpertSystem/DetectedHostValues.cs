/*
 * Holds the values detected for one host as a string-keyed bag of DetectedValue entries. The typed
 * properties each read a fixed key through Get, which converts the stored value with As and yields
 * the type's default when the key is absent. Lookup, enumeration, Add and Remove go straight to
 * the dictionary.
 */
namespace Renvolia.Monitoring.ExpertSystem
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;
	using System.Collections;
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.ExpertSystem;
	using Renvolia.Serialization.Json;

	/// <summary>Wrapper over a <see cref="IDictionary&lt;String, DetectedValue&gt;"/> </summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, IP={" + nameof(Ip) + "}")]
	public sealed class DetectedHostValues : IEnumerable<KeyValuePair<string, DetectedValue>>
	{
		/// <summary>
		/// When built from a caller's dictionary, this is that same instance, not a copy, so
		/// changes made through either side are visible to both.
		/// </summary>
		public readonly IDictionary<string, DetectedValue> Items;

		public DetectedHostValues()
		{
			this.Items = new Dictionary<string, DetectedValue>(StringComparer.Ordinal);
		}

		public DetectedHostValues(int capacity)
		{
			this.Items = new Dictionary<string, DetectedValue>(capacity, StringComparer.Ordinal);
		}

		public DetectedHostValues(IDictionary<string, DetectedValue> values)
		{
			Contract.NotNull(values);
			this.Items = values;
		}

		/// <summary>
		/// Guid is not nullable, so a missing "id" key yields the default Guid rather than null.
		/// </summary>
		public Guid Id => this.Get<Guid>("id");

		public string? Ip => this.Get<string>("ip");

		public string? Vendor => this.Get<string>("result_vendor");

		public string? ProductVendor => this.Get<string>("result_oem");

		public string? Model => this.Get<string>("result_model");

		public string? SerialNumber => this.Get<string>("result_serial");

		public string? MacAddress => this.Get<string>("checkpoint.macaddress");

		/// <summary>
		/// Reading as a nullable Instant lets a missing "firstseen" key come back as null instead
		/// of a default Instant.
		/// </summary>
		public NodaTime.Instant? FirstSeen => this.Get<NodaTime.Instant?>("firstseen");

		public string? SubnetId => this.Get<string>("iprange.id");

		public int Count => this.Items.Count;

		/// <summary>
		/// Getting a missing key returns null instead of throwing. Setting replaces any existing
		/// entry but refuses null.
		/// </summary>
		public DetectedValue? this[string key]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.Items.TryGetValue(key, out var value) ? value : null;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => this.Items[key] = value ?? throw new ArgumentNullException(nameof(value));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetValue(string key, [MaybeNullWhen(false)] out DetectedValue value)
		{
			return Items.TryGetValue(key, out value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[return: MaybeNull]
		public TValue Get<TValue>(string key, bool required = false)
		{
			if (!this.Items.TryGetValue(key, out var value))
			{
				if (required) throw new KeyNotFoundException($"Key '{key}' is missing");
				return default!;
			}
			return value.Value.As<TValue>();
		}

		public bool Remove(string key)
		{
			return this.Items.Remove(key);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool ContainsKey(string key)
		{
			return this.Items.ContainsKey(key);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(string key, DetectedValue value)
		{
			// Unlike the indexer setter, which overwrites, IDictionary.Add rejects a key that is
			// already present.
			this.Items.Add(key, value);
		}

		public IEnumerator<KeyValuePair<string, DetectedValue>> GetEnumerator()
		{
			return this.Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>The system description (sysDescr) read by the scan</summary>
		public string? SysDescr => this.Get<Rules.MiniSystemMib>("temp.find.getsys")?.Description;

	}
}
