using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Renvolia.Collections.Lookup;
using Renvolia.Diagnostics.Contracts;
using JetBrains.Annotations;

namespace Renvolia.Web
{
	/// <summary>Collection mutable de headers HTTP présents sur une réponse ou requête</summary>
	/// <remarks>
	/// - N'ordonnance pas les headers entre eux. Pour les trier, voir HttpHeaderComparer
	/// - Une collection peut être 'gelée' pour la rendre immutable (vis à vis des valeurs, pas de son contenu). On pourra toujours appeler Clone() dessus pour obtenir une copie mutable et modifier le résultat.
	/// </remarks>
	[DebuggerDisplay("Count={m_headers.Count}, ReadOnly={m_readonly}")]
	public class HttpHeaderCollection : IEnumerable<HttpHeader>, IEnumerable<KeyValuePair<string, string>>, IDictionary<string, string[]>
	{

		#region Private Members

		private const string NameValueSeparator = ": ";
		private const string MultipleValuesSeparator = ",";
		private const string CrLf = "\r\n";

		/// <summary>Collection des headers en cours de construction</summary>
		private readonly HashLookup<string, string> m_headers;

		/// <summary>Flag de construction pour désactiver les modifications</summary>
		/// <remarks>Immutable et mis à true à la fin de la construction par le parser</remarks>
		private readonly bool m_readonly;

		/// <summary>Liste des noms de headers interdits dans cette collection</summary>
		private readonly string[]? m_deniedHeaders;

		#endregion

		public HttpHeaderCollection()
			: this(null, false)
		{
		}

		/// <param name="deniedHeaders">Noms des headers qui ne peuvent pas faire partie de cette collection.</param>
		/// <param name="isReadonly">Si true, cette collection est en lecture seule. Il n'est plus possible de modifier les headers.</param>
		/// <remarks>Cette hack est utilisée par la classe HttpHeaders pour segmenter automatiquement les headers entre requests/response/content !</remarks>
		public HttpHeaderCollection(string[]? deniedHeaders, bool isReadonly)
		{
			m_deniedHeaders = deniedHeaders;
			m_readonly = isReadonly;
			// Keys are case-insensitive, so 'content-type' and 'Content-Type' share one group.
			m_headers = new HashLookup<string, string>(11, StringComparer.OrdinalIgnoreCase);
		}

		public HttpHeaderCollection(HttpHeaderCollection? baseHeaders, string[]? deniedHeaders = null, bool? isReadOnly = null)
		{
			if (baseHeaders != null)
			{ // clonning
				m_deniedHeaders = deniedHeaders ?? baseHeaders.m_deniedHeaders;
				m_readonly = isReadOnly ?? baseHeaders.m_readonly;
				var source = baseHeaders.m_headers;

				// Only an explicitly passed deniedHeaders list is checked against the copied
				// headers, using the lookup's case-insensitive matching. A list inherited from
				// baseHeaders is not checked again.
				if (deniedHeaders != null && deniedHeaders.Length > 0)
				{
					foreach (string dh in deniedHeaders)
					{
						if (source.Contains(dh))
						{
							throw new InvalidOperationException("Cannot add header '" + dh + "' because it is not allowed in this context.");
						}
					}
				}

				m_headers = new HashLookup<string, string>(source, StringComparer.OrdinalIgnoreCase);
			}
			else
			{
				m_headers = new HashLookup<string, string>(17, StringComparer.OrdinalIgnoreCase);
			}
		}

		#region IDictionary / ICollection / IEnuerable ...

		public ICollection<string> Keys => m_headers.Keys;

		/// <summary>
		/// One HttpHeader per value, so a multi-valued header appears several times. This count can
		/// exceed Count, which counts names.
		/// </summary>
		public ICollection<HttpHeader> Values => this.ToList<HttpHeader>();

		/// <summary>Gets the number of headers in the collection</summary>
		public int Count => m_headers.Count;

		/// <summary>
		/// Gets a value that indicates whether the HttpHeaderCollection is read-only.
		/// </summary>
		public bool IsReadOnly => m_readonly;

		#endregion

		#region Public Methods...

		/// <summary>Returns the value of the specified HTTP header</summary>
		/// <param name="name"></param>
		/// <returns></returns>
		/// <remarks>If you want to read the raw value, call Get() directly. This method will return values in their "packed" form (separated by comma " ," for multiple values)</remarks>
		public string? this[string name]
		{
			[return: CanBeNull]
			get
			{
				// Unlike Get, this returns only the first value (pack: false), not the
				// comma-packed form.
				if (!TryGetValue(name, pack: false, out var value)) return null;
				return value;
			}
			[param: AllowNull]
			set { this.Set(name, value); }
		}

		/// <summary>Remove all entries from the collection</summary>
		public void Clear()
		{
			CheckWriteable();
			m_headers.Clear();
		}

		/// <summary>
		/// Check if a header exists in the collection
		/// </summary>
		/// <param name="name">Name of the checked header</param>
		/// <returns>True if header 'name' exists</returns>
		public bool Has(string name)
		{
			return m_headers.Contains(name);
		}

		/// <summary>Return all the values for a given header</summary>
		/// <param name="name">Header name</param>
		/// <returns>Header values (separated by a comma if multiple values are present)</returns>
		[Pure, ContractAnnotation("notnull => notnull; null => null")]
		public string? Get(string name)
		{
			if (!TryGetValue(name, pack: true, out var value)) return null;
			return value;
		}

		[Pure, ContractAnnotation("notnull => notnull; null => null")]
		public string? GetFirstOrDefault(string name)
		{
			// Returns a raw stored value, neither packed nor split into tokens.
			var values = m_headers.GetGrouping(name);
			if (values == null || values.Count == 0) return null;
			return values.Head;
		}

		[Pure, ContractAnnotation("notnull => notnull; null => null")]
		public string? GetLastOrDefault(string name)
		{
			var values = m_headers.GetGrouping(name);
			if (values == null || values.Count == 0) return null;
			return values.Last;
		}

		/// <summary>Test if any header with <paramref name="name"/> matches <paramref name="predicate"/></summary>
		/// <param name="name">Header name</param>
		/// <param name="predicate">Predicate called to check the value</param>
		/// <returns><see langword="true"/> if at least one value matches the predicate; otherwise, <see langword="false"/> if <paramref name="name"/> does not exist, or if it exists but that no value matches the predicate.</returns>
		[Pure]
		public bool Any(string name, Func<string, bool> predicate)
		{
			Contract.NotNullOrEmpty(name);
			var values = m_headers.GetGrouping(name);
			if (values == null || values.Count == 0) return false;
			return values.Any(predicate);
		}

		/// <summary>Get a list of all the values for a given header</summary>
		/// <param name="name">Header name</param>
		/// <returns>Array of values. Empty if the name is null/empty or the header does not exist</returns>
		[Pure, CollectionAccess(CollectionAccessType.Read)]
		public string[] GetValues(string name)
		{
			return m_headers.GetGrouping(name)?.ToArray() ?? [ ];
		}

		[CollectionAccess(CollectionAccessType.Read)]
		public bool TryGetValues(string name, [NotNullWhen(true)] out string[]? values)
		{
			// Unlike TryGetValue, this returns true with an empty array when the group exists but
			// holds no value.
			var grouping = m_headers.GetGrouping(name);
			if (grouping is null)
			{
				values = null;
				return false;
			}

			values = grouping.ToArray();
			return true;
		}

		public TokenEnumerable GetTokens(string name)
		{
			// Splits every value at commas outside double quotes and trims each token. Values 'a,
			// b' and '"x,y"' give 'a', 'b' and '"x,y"'.
			return new TokenEnumerable(m_headers.GetGrouping(name), false);
		}

		/// <summary>Test if a header exists, and returns it value, or null if it does not exist</summary>
		/// <param name="name">Header name</param>
		/// <returns>The value of the header, or <c>null</c> if it does not exist.</returns>
		[Pure]
		public HttpHeader? GetHeader(string name)
		{
			var value = GetAsString(name, null);
			return value != null ? new HttpHeader(name, value) : null;
		}

		/// <summary>Gets the value of an header as a string</summary>
		/// <param name="name">Name of the header</param>
		/// <param name="defaultValue">Value that is returned if the header does not exist</param>
		/// <returns>Value of the header, or the default value if it does not exist</returns>
		/// <remarks>If you want to read the raw value, call Get() directly. This method will return values in their "packed" form (separated by comma " ," for multiple values)</remarks>
		[Pure, ContractAnnotation("notnull => notnull; defaultValue:null => defaultValue; defaultValue:notnull => notnull; defaultValue:canbenull => canbenull")]
		public string? GetAsString(string name, string? defaultValue = null)
		{
			// TryGetValue never succeeds with a null value, so the default only replaces a missing
			// or valueless header.
			return TryGetValue(name, pack: true, out var value) ? (value ?? defaultValue) : defaultValue;
		}

		/// <summary>Tries to parse the header has an integer</summary>
		/// <param name="name">Name of the header</param>
		/// <param name="defaultValue">Value that is returned if the header does not exist, or is not a valid integer</param>
		/// <returns>Value of the header, or the default value if it does not exist or is invalid</returns>
		/// <remarks>If you want to read the raw value, call Get() directly. This method will return values in their "packed" form (separated by comma " ," for multiple values)</remarks>
		[Pure]
		public long GetAsLong(string name, long defaultValue)
		{
			// Parsing runs on the packed value. A header with two values such as '1,2' is
			// therefore not a valid number, and the default is returned.
			return TryGetValue(name, pack: true, out var raw)
				   && !string.IsNullOrWhiteSpace(raw)
				   && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
				? result
				: defaultValue;
		}

		/// <summary>Tries to parse the header has an integer</summary>
		/// <param name="name">Name of the header</param>
		/// <returns>Value of the header, or null if it does not exist or if it is invalid</returns>
		/// <remarks>If you want to read the raw value, call Get() directly. This method will return values in their "packed" form (separated by comma " ," for multiple values)</remarks>
		[Pure]
		public long? GetAsLong(string name)
		{
			return TryGetValue(name, pack: true, out var raw)
				   && !string.IsNullOrWhiteSpace(raw)
				   && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
				? result
				: null;
		}

		[Pure]
		public DateTimeOffset? GetAsRfcDate(string name)
		{
			return TryGetValue(name, pack: true, out var raw)
				? HttpParser.ParseRfc1123Date(raw)
				: null;
		}

		/// <summary>Removes a header from the collection</summary>
		/// <param name="name">Name of the header to remove</param>
		/// <returns>true si le header a été supprimé, false s'il n'était pas présent</returns>
		public bool Remove(string name)
		{
			CheckWriteable();
			// Denied names throw here too, so they cannot be removed any more than added.
			name = CheckHeaderName(name);
			return m_headers.Remove(name);
		}

		/// <summary>Set the value of an existing Header, or add a new header if one does not exist</summary>
		/// <param name="header">Header entry to append (must not be null)</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="header"/> is <c>null</c>.</exception>
		/// <remarks>If you want to add multiple values for the same header, you will have to either at the header manually, or pack the" multiple values into a single 'value' string yourself (separated by comma " ,")</remarks>
		public void Set(HttpHeader header)
		{
			Contract.NotNull(header);
			CheckWriteable();
			// A null header value is stored as an empty string by SetItemValue.
			string name = CheckHeaderName(header.Name!);
			CheckAllowedValue(header.Value!);
			SetItemValue(name, header.Value);
		}

		/// <summary>Set the value of an existing Header, or add a new header if one does not exist</summary>
		/// <param name="name">Name of the header</param>
		/// <param name="value">Value to append (if null or empty, the header will be added/updated but no value will be returned by a call to Get)</param>
		/// <remarks>If you want to add multiple values for the same header, you will have to either at the header manually, or pack the" multiple values into a single 'value' string yourself (separated by comma " ,")</remarks>
		public void Set(string name, string value)
		{
			CheckWriteable();
			name = CheckHeaderName(name);
			CheckAllowedValue(value);
			SetItemValue(name, value);
		}

		/// <summary>Set the values of an existing header, or add a new header if one does not exist</summary>
		/// <param name="name">Name of the header</param>
		/// <param name="values">List of value to add to the header (if null or empty, the header will be added/updated but no value will be returned by a call to Get)</param>
		public void Set(string name, string?[]? values)
		{
			Contract.NotNull(values);
			CheckWriteable();
			name = CheckHeaderName(name);
			// An empty array still creates or clears the group, leaving a header with no value:
			// Get returns null and enumeration skips it.
			if (values.Length > 0)
			{
				foreach (string? value in values)
				{
					CheckAllowedValue(value);
				}
			}
			SetItemValues(name, values!);
		}

		/// <summary>
		/// Invariant culture keeps digits free of group separators whatever the current culture.
		/// </summary>
		public void Set(string name, long value) => Set(name, value.ToString(CultureInfo.InvariantCulture));

		public void Set(string name, ulong value) => Set(name, value.ToString(CultureInfo.InvariantCulture));

		public void Set(string name, DateTime value) => Set(name, HttpParser.ToRfc1123Date(value));

		public void Set(string name, DateTimeOffset value) => Set(name, HttpParser.ToRfc1123Date(value));

		/// <summary>
		/// Add a new header to the collection
		/// </summary>
		/// <param name="header">Header entry to append (name must not be a 'well known' header, since multiple instances of such headers are not allowed. ex: Content-Type, Content-Length, ...)</param>
		/// <exception cref="System.ArgumentNullException">The header is null</exception>
		/// <exception cref="System.ArgumentException">The header's name was not supplied</exception>
		/// <exception cref="System.InvalidOperationException">The collection is read-only, or the name is not allowed in this collection</exception>
		/// <remarks>If the header already exists in the collection, then the value will be appended and multiple values for the same header may be returned by the browser (separated by comma ' ,')</remarks>
		public void Add(HttpHeader header)
		{
			Contract.NotNull(header);
			CheckWriteable();
			string name = CheckHeaderName(header.Name!);
			CheckAllowedValue(header.Value!);
			AddItemValue(name, header.Value);
		}

		/// <summary>
		/// Add a new header to the collection
		/// </summary>
		/// <param name="name">Name of the header (must not be a 'well known' header, since multiple instances of such headers are not allowed. ex: Content-Type, Content-Length, ...)</param>
		/// <param name="value">Value to add to the header</param>
		/// <exception cref="System.ArgumentException">The name was not supplied</exception>
		/// <exception cref="System.InvalidOperationException">The collection is read-only, or the name is not allowed in this collection</exception>
		/// <remarks>If the header already exists in the collection, then the value will be appended and multiple values for the same header may be returned by the browser (separated by comma ' ,')</remarks>
		public void Add(string name, string? value)
		{
			CheckWriteable();
			name = CheckHeaderName(name);
			CheckAllowedValue(value);
			AddItemValue(name, value);
		}

		public void Add(string name, long value) => Add(name, value.ToString(CultureInfo.InvariantCulture));

		public void Add(string name, ulong value) => Add(name, value.ToString(CultureInfo.InvariantCulture));

		public void Add(string name, DateTime value) => Add(name, HttpParser.ToRfc1123Date(value));

		public void Add(string name, DateTimeOffset value) => Add(name, HttpParser.ToRfc1123Date(value));

		/// <summary>
		/// Add a new multi-valued header to the collection
		/// </summary>
		/// <param name="name">Name of the header (must not be a 'well known' header, since multiple instances of such headers are not allowed. ex: Content-Type, Content-Length, ...)</param>
		/// <param name="values">Value(s) to add to the header</param>
		/// <exception cref="System.ArgumentNullException">The values are null</exception>
		/// <exception cref="System.ArgumentException">The name was not supplied</exception>
		/// <exception cref="System.InvalidOperationException">The collection is read-only, or the name is not allowed in this collection</exception>
		/// <remarks>If the header already exists in the collection, then the value will be appended and multiple values for the same header may be returned by the browser (separated by comma ' ,')</remarks>
		public void Add(string name, string[] values)
		{
			Contract.NotNull(values);
			CheckWriteable();
			name = CheckHeaderName(name);
			if (values.Length > 0)
			{
				foreach (string? value in values)
				{
					CheckAllowedValue(value);
				}
			}
			AddItemValues(name, values);
		}

		/// <summary>
		/// Checks if a header is present in the collection
		/// </summary>
		/// <param name="name">Name of the header to check (must not be null or empty)</param>
		/// <returns>true if the header is present in the collection; otherwise, false.</returns>
		[Pure]
		public bool Contains(string name)
		{
			Contract.NotNullOrEmpty(name);
			var values = m_headers.GetGrouping(name);
			// Requires at least one value, whereas Has only asks the lookup whether the name is
			// present.
			return values != null && values.Count > 0;
		}

		/// <summary>
		/// Check if a header can be modified manually
		/// </summary>
		/// <param name="name">Name of the header</param>
		/// <returns>false if the collection is immutable, or if the name is not allowed for this type of collection.</returns>
		/// <remarks>Certain header names are enforced by the server and could not be changed manually</remarks>
		[Pure]
		public bool CanModify(string? name)
		{
			if (m_readonly) return false;

			// Does not validate the name; a null name is simply compared against the denied list.
			return m_deniedHeaders == null || !m_deniedHeaders.Contains(name, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Append the content of this collection to a StringBuilder buffer
		/// </summary>
		/// <param name="buffer">Buffer to be appended</param>
		[CollectionAccess(CollectionAccessType.Read)]
		public void AppendTo(StringBuilder buffer)
		{
			Contract.NotNull(buffer);
			// Multi-valued headers are written one line per value and never packed: two values of
			// X give 'X: a' and 'X: b', each ended by CRLF.
			foreach (var hk in m_headers.Values)
			{
				if (hk.Count == 0) continue;
				if (hk.Count == 1)
				{
					buffer.Append(hk.Key).Append(NameValueSeparator).Append(hk.Head).Append(CrLf);
				}
				else
				{ // multi-value header, on converti en plein de headers avec une seule valeur chacun?
					foreach (string value in hk)
					{
						buffer.Append(hk.Key).Append(NameValueSeparator).Append(value).Append(CrLf);
					}
				}
			}
		}

		/// <summary>Append la totalité des headers dans un <see cref="HttpHeadersBuilder"/></summary>
		[CollectionAccess(CollectionAccessType.Read)]
		public HttpHeadersBuilder AppendTo(HttpHeadersBuilder buffer)
		{
			Contract.NotNull(buffer);
			foreach (var hk in m_headers.Values)
			{
				if (hk.Count == 0) continue;
				if (hk.Count == 1)
				{
					// Les valeurs peuvent contenir plusieurs headers "packés" et séparés par des virgules. En théorie, ce n'est pas standard, et devrait être interdit. Mais on a quand même  des cas où ça arrive, donc on quand même safe...
					buffer.AppendHeaderName(hk.Key).AppendHeaderValue(hk.Head!);
				}
				else
				{ // multi-value header, on converti en plein de headers avec une seule valeur chacun?
					// Attention, il y a un problème avec les Set-Cookie notamment, qui contiennent plein de virgules qui peuvent ne pas avoir d'équivalence unaire dans les valeurs multiples
					foreach (string value in hk)
					{
						buffer.AppendHeaderName(hk.Key).AppendHeaderValue(value);
					}
				}
			}
			return buffer;
		}

		/// <summary>Return a string containing all the headers declared in this collection</summary>
		/// <returns></returns>
		public override string ToString()
		{
			if (m_headers.Count == 0) return String.Empty;

			// Sizes the buffer at a rough 32 characters per header name.
			var sb = new StringBuilder(m_headers.Count * 32);
			this.AppendTo(sb);
			return sb.ToString();
		}

		#endregion

		#region ICollection<KeyValuePair<,>> / IDictionary<,>...

		void ICollection<KeyValuePair<string, string[]>>.Add(KeyValuePair<string, string[]> item)
		{
			this.Add(item.Key, item.Value);
		}

		bool ICollection<KeyValuePair<string, string[]>>.Remove(KeyValuePair<string, string[]> item)
		{
			// Removes the whole header whatever values the pair carries; Contains below likewise
			// ignores the values.
			return this.Remove(item.Key);
		}

		bool ICollection<KeyValuePair<string, string[]>>.Contains(KeyValuePair<string, string[]> item)
		{
			Contract.NotNullOrEmpty(item.Key);
			return m_headers.Contains(item.Key);
		}

		void ICollection<KeyValuePair<string, string[]>>.CopyTo(KeyValuePair<string, string[]>[] array, int offset)
		{
			Contract.NotNull(array);
			// Count counts names, and the enumerator yields at most one pair per name, so this
			// bound is enough.
			if (offset < 0 || offset + this.Count > array.Length)
			{
				throw new ArgumentException("Headers do not fit in target array", nameof(offset));
			}

			foreach (var kv in (IEnumerable<KeyValuePair<string, string[]>>) this)
			{
				array[offset++] = kv;
			}
		}

		bool IDictionary<string, string[]>.TryGetValue(string key, out string[] value)
		{
			Contract.NotNullOrEmpty(key);
			var values = m_headers.GetGrouping(key);
			if (values != null)
			{
				value = values.ToArray();
				return true;
			}
			value = null!;
			return false;
		}

		bool IDictionary<string, string[]>.ContainsKey(string key)
		{
			return Contains(key);
		}

		string[] IDictionary<string, string[]>.this[string key]
		{
			get => GetValues(key);
			[param:AllowNull]
			set => this.Set(key, value);
		}

		ICollection<string[]> IDictionary<string, string[]>.Values
		{
			get
			{
				// Sized from Count, so m_headers.Values must yield exactly that many groups. A
				// group with no value gives an empty array here, while the enumerator skips it.
				var values = new string[this.Count][];
				int p = 0;
				foreach (var kv in m_headers.Values)
				{
					values[p++] = kv.ToArray();
				}
				return values;
			}
		}

		[CollectionAccess(CollectionAccessType.Read)]
		IEnumerator<KeyValuePair<string, string[]>> IEnumerable<KeyValuePair<string, string[]>>.GetEnumerator()
		{
			foreach (var kv in m_headers.Values)
			{
				if (kv.Count > 0) yield return new KeyValuePair<string, string[]>(kv.Key, kv.ToArray());
			}
		}

		#endregion

		/// <summary>
		/// Add or replaces a value in the collection (dangerous! Must only be used by class that inherits it
		/// </summary>
		/// <param name="name">Name of the header (must be in format 'security-enforced-consistency')</param>
		/// <param name="value">Value for the header</param>
		/// <param name="overwrite">If true, replaces any existing value; otherwise, adds it to the already present values</param>
		/// <remarks>Cette méthode est unsafe car elle ne vérifie pas les valeurs autorisées des headers standards, et peut donc casser les factories qui se baseraient ensuite des ces valeurs pour s'attendre qu'elles soient correctes</remarks>
		public void SetUnsafe(string name, string value, bool overwrite)
		{
			// Skips the read-only flag, the denied-name list, name normalization and the
			// line-break check, so it also writes into a read-only collection.
			if (overwrite) SetItemValue(name, value);
			else AddItemValue(name, value);
		}

		#region Protected Helpers...

		/// <summary>Check if the collection is writeable</summary>
		/// <exception cref="System.InvalidOperationException">An immutable collection cannot be modified</exception>
		protected void CheckWriteable()
		{
			if (m_readonly)
				throw ThrowHelper.InvalidOperationException("This header collection cannot be modified");
		}

		/// <summary>Check if the name of a header is valid, and if it forbiden</summary>
		/// <param name="name">Name of the header to check</param>
		/// <returns>Normalized name, if it exists</returns>
		/// <exception cref="System.ArgumentException">The name is empty</exception>
		/// <exception cref="System.InvalidOperationException">The name is not allowed</exception>
		/// <remarks>Il s'agit d'une sécurité pour éviter d'ajouter un header "content-length" par accident</remarks>
		protected string CheckHeaderName(string name)
		{
			if (!HttpHeader.IsValidName(name))
				throw ThrowHelper.ArgumentException(nameof(name), "Header name cannot be empty");
			if (m_deniedHeaders != null && m_deniedHeaders.Contains(name, StringComparer.OrdinalIgnoreCase))
				throw ThrowHelper.InvalidOperationException("Header '" + name + "' is not allowed for this context");

			// The returned name, possibly respelled by GetWellKnownHeaderName, is the key callers
			// store with. The denied check runs on the spelling as given, ignoring case.
			return HttpHeaders.GetWellKnownHeaderName(name);
		}

		/// <summary>Test if a value is valid</summary>
		/// <param name="value">Header value</param>
		/// <remarks>Il s'agit d'une sécurité pour éviter d'avoir des retours chariots qui pourraient apparaitre dans les headers (risque de header injection)</remarks>
		protected void CheckAllowedValue(string? value)
		{
			if (HttpHeader.HasLineBreaks(value))
				throw ThrowHelper.ArgumentException(nameof(value), "Header value cannot contain a new line character!");
		}

		/// <summary>Add or update the value of a header in the collection</summary>
		/// <param name="name">Name of the header</param>
		/// <param name="value">Value to add/append</param>
		protected void AddItemValue(string name, string? value)
		{
			m_headers.AddOrUpdateGrouping(name, value ?? String.Empty, out _);
		}

		protected void AddItemValues(string name, IEnumerable<string> values)
		{
			m_headers.AddOrUpdateGrouping(name, values, out _);
		}

		/// <summary>Set the value of a header in the collection</summary>
		/// <param name="name">Name of the header</param>
		/// <param name="value">Value to overwrite</param>
		protected void SetItemValue(string name, string? value)
		{
			// An existing group is cleared and refilled rather than removed, so it keeps its
			// stored key spelling. A new group needs no clearing.
			var grouping = m_headers.GetOrCreateGrouping(name, out bool created);
			if (!created) grouping.Clear();
			grouping.Add(value ?? String.Empty);
		}

		protected void SetItemValues(string name, IEnumerable<string> values)
		{
			var grouping = m_headers.GetOrCreateGrouping(name, out bool created);
			if (!created) grouping.Clear();
			grouping.AddRange(values);
		}

		[ContractAnnotation("=> false, result:null; => true, result:notnull")]
		protected bool TryGetValue(string name, bool pack, [NotNullWhen(true)] out string? result)
		{
			Contract.NotNullOrEmpty(name);
			var values = m_headers.GetGrouping(name);
			// A group that exists but holds no value is reported as missing, so a true result
			// always comes with a non-null string.
			if (values == null || values.Count == 0)
			{
				result = null;
				return false;
			}

			result = pack ? Pack(values) : values.Head;
			return true;
		}

		#endregion

		/// <summary>Try to parse an header line, and append the result to this collection</summary>
		/// <param name="line">Text line containing the header</param>
		/// <param name="state">Name of the last header parsed, used to associate multi-line headers</param>
		/// <returns>True if the line was properly parsed, false if the line has a malformed header</returns>
		/// <remarks>Some headers can be parsed on multiple lines</remarks>
		public bool ParseHeaderLine(string line, ref string? state)
		{
			// Reads line[0] directly, so the line must not be empty; the blank line that ends a
			// header block has to be handled by the caller. A line starting with a space or tab
			// continues the value last added for the header named in state. Only that first
			// character is dropped and the rest is appended with no separator, so a value 'a'
			// followed by the line '\tb' becomes 'ab'. Nothing here checks the read-only flag,
			// denied names or line breaks.
			if (line[0] == ' ' || line[0] == '\t')
			{ // appended from last header
				if (state == null) return false;

				var values = m_headers.GetGrouping(state, true);
				values.UpdateLast(values.Last + line.Substring(1));
				return true;
			}

			if (!HttpParser.ParseHeader(line, out string name, out string value)) return false;

			AddItemValue(name, value);
			state = name;
			return true;
		}

		public NameValueCollection ToNameValueCollection()
		{
			var nvc = new NameValueCollection();
			foreach (var h in m_headers.Values)
			{
				if (h.Count == 0) continue;
				if (h.Count == 1)
				{
					// One Add per value; NameValueCollection joins repeated keys with commas when
					// they are read back.
					nvc.Add(h.Key, h.Head);
				}
				else
				{ // multi-value header, on converti en plein de headers avec une seule valeur chacun?
					foreach (string value in h)
					{
						nvc.Add(h.Key, value);
					}
				}
			}
			return nvc;
		}

		/// <summary>
		/// Joins with a bare comma and no space, so values 'a' and 'b' pack to 'a,b'. Two values
		/// are concatenated directly instead of going through String.Join.
		/// </summary>
		private static string Pack(HashLookup<string, string>.Grouping values)
		{
			switch (values.Count)
			{
				case 0: return String.Empty;
				case 1: return values.Head!;
				case 2: return values.Head + MultipleValuesSeparator + values.Last;
				default: return String.Join(MultipleValuesSeparator, values);
			}
		}

		public IEnumerator<HttpHeader> GetEnumerator()
		{
			foreach (var kvp in m_headers.Values)
			{
				if (kvp.Count == 0) continue;
				if (kvp.Count == 1)
				{
					yield return new HttpHeader(kvp.Key, kvp.Head);
				}
				else
				{
					foreach (string value in kvp)
					{
						yield return new HttpHeader(kvp.Key, value);
					}
				}
			}
		}

		IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator()
		{
			foreach (var kvp in m_headers.Values)
			{
				if (kvp.Count == 0) continue;
				// One pair per name with its values packed, unlike the HttpHeader enumerator,
				// which yields one entry per value.
				yield return new KeyValuePair<string, string>(kvp.Key, Pack(kvp));
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

		public readonly struct TokenEnumerable : IEnumerable<string>
		{
			private readonly HashLookup<string, string>.Grouping? Headers;
			private readonly bool Reverse;

			public TokenEnumerable(HashLookup<string, string>.Grouping? headers, bool reverse)
			{
				Headers = headers;
				Reverse = reverse;
			}

			public TokenEnumerable Reversed() => new(this.Headers, !this.Reverse);

			/// <summary>
			/// Returned as the struct type so that foreach over a TokenEnumerable needs no
			/// allocation. The interface versions box it.
			/// </summary>
			public TokenEnumerator GetEnumerator() => new(this.Headers, this.Reverse);

			IEnumerator<string> IEnumerable<string>.GetEnumerator() => GetEnumerator();

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

			public string? FirstOrDefault()
			{
				foreach (var val in this) return val;
				return null;
			}

			public string? LastOrDefault()
			{
				// Reading the reversed sequence makes the first token found the last token of the
				// last value. The loop returns on its first pass.
				using var iter = Reversed().GetEnumerator();
				while (iter.MoveNext()) return iter.Current;
				return null;
			}

			public List<string> ToList()
			{
				if (Headers == null || Headers.Count == 0) return new List<string>(0);
				var list = new List<string>(Headers.Count + 1);
				foreach (var val in this) list.Add(val);
				return list;
			}

			public string[] ToArray() => ToList().ToArray();
		}

		public struct TokenEnumerator : IEnumerator<string>
		{
			private readonly HashLookup<string, string>.Grouping? Headers;
			private int Index;
			private int Cursor;
			private readonly bool Reverse;

			/// <summary>
			/// Index is the position of the value being scanned and starts one step before the
			/// first value: -1 going forward, Count going backward. Cursor is the position of the
			/// last comma found inside that value, or -1 when the next call must move to another
			/// value. An empty value still yields one empty token.
			/// </summary>
			public TokenEnumerator(HashLookup<string, string>.Grouping? headers, bool reverse)
			{
				Headers = headers;
				Index = reverse ? headers?.Count ?? -1 : -1;
				Cursor = -1;
				this.Current = null;
				this.Reverse = reverse;
			}

			public void Reset()
			{
				Index = this.Reverse ? this.Headers?.Count ?? -1 : -1;
				this.Current = null;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Dispose()
			{
				this.Index = -2;
				this.Current = null;
			}

			/// <summary>
			/// Reads one token starting just after cursor, where a cursor of -1 means the start of
			/// the value. It stops at the next comma outside double quotes, and the quotes stay in
			/// the token. Cursor is left on that comma, or set to -1 once the end is reached so the
			/// next call moves to the next value. Example: 'a, "b,c",' gives 'a', then '"b,c"',
			/// then an empty token for the trailing comma.
			/// </summary>
			private static string ScanForward(string line, ref int cursor)
			{
				int len = line.Length;
				int p = cursor + 1;
				int end = p;
				bool q = false;

				while (end < len)
				{
					char c = line[end];
					if (c == '"')
					{
						q = !q;
					}
					else if (c == ',' && !q)
					{
						break;
					}
					++end;
				}

				string r = Extract(line, p, end);
				cursor = (end >= len) ? -1 : end;
				return r;
			}

			/// <summary>
			/// Mirror of ScanForward that walks right to left. A cursor of -1 starts at the last
			/// character, and the scan stops at the previous unquoted comma. Cursor ends on that
			/// comma, or at -1 once the first character has been passed. Example: 'a,b' read
			/// backward gives 'b' with cursor 1, then 'a' with cursor -1.
			/// </summary>
			private static string ScanBackward(string line, ref int cursor)
			{
				int len = line.Length;
				int p = cursor - 1;
				if (cursor < 0) p = len - 1;
				int start = p;
				bool q = false;

				while (start >= 0)
				{
					char c = line[start];
					if (c == '"')
					{
						q = !q;
					}
					else if (c == ',' && !q)
					{
						break;
					}
					--start;
				}

				string r = Extract(line, start + 1, p + 1);
				cursor = start;
				return r;

			}

			/// <summary>
			/// Bounds are clamped, then whitespace is trimmed on both sides. The original string is
			/// returned as is when nothing was trimmed, which avoids a Substring copy. An all-blank
			/// range gives an empty string.
			/// </summary>
			private static string Extract(string line, int fromIncluded, int toExcluded)
			{
				if (fromIncluded < 0) fromIncluded = 0;
				if (toExcluded < 0) toExcluded = line.Length;

				while (fromIncluded < toExcluded && char.IsWhiteSpace(line[fromIncluded])) ++fromIncluded;
				while (toExcluded > fromIncluded && char.IsWhiteSpace(line[toExcluded - 1])) --toExcluded;

				return fromIncluded < toExcluded
					? ((fromIncluded == 0 && toExcluded == line.Length)
						? line
						: line.Substring(fromIncluded, toExcluded - fromIncluded))
					: string.Empty;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool MoveNext()
			{
				// A negative cursor means the current value is finished, or none has been started,
				// so the next value is scanned. Otherwise scanning resumes after the last comma
				// found.
				if (Cursor < 0)
				{
					return MoveNextNewLine();
				}

				return MoveNextFragment();
			}

			private bool MoveNextFragment()
			{
				this.Current = !this.Reverse
					? ScanForward(this.Headers![this.Index], ref this.Cursor)
					: ScanBackward(this.Headers![this.Index], ref this.Cursor);
				return true;
			}

			private bool MoveNextNewLine()
			{
				var headers = this.Headers;
				if (headers == null) return false;

				int pos;
				if (this.Reverse)
				{
					pos = this.Index - 1;
					if (pos < 0) return MoveNextRare();
					// Cursor is -1 here, so ScanBackward starts from the last character of this
					// value.
					this.Current = ScanBackward(headers[pos], ref this.Cursor);
				}
				else
				{
					pos = this.Index + 1;
					// The unsigned cast also rejects a negative pos, which occurs once Index has
					// been set to -2 at the end or by Dispose.
					if ((uint) pos >= headers.Count) return MoveNextRare();
					this.Current = ScanForward(headers[pos], ref this.Cursor);
				}

				this.Index = pos;
				return true;
			}

			/// <summary>
			/// Index -2 with Cursor -1 makes every later MoveNext end here again and return false.
			/// </summary>
			private bool MoveNextRare()
			{
				this.Index = -2;
				this.Cursor = -1;
				this.Current = null;
				return false;
			}

			public string? Current { get; private set; }

			object? IEnumerator.Current => this.Current;

		}

	}

}
