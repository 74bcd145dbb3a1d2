/*
 * Gives each query a process-wide Id and defines the request side of an exchange: an HTTP verb
 * type compared without regard to case, and a request message holding version, method, host, path,
 * headers and body. Header-backed request properties read through GetHeader and fall back to an
 * empty string when the header is absent. They write through SetHeader, where a null value removes
 * the header instead of storing it. The Id initializer uses Interlocked.Increment on the shared
 * counter, so queries built concurrently still get distinct values, the first being 1.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Client;

namespace Renvolia.Web.Client
{
	/// <summary>Represents a HTTP Request/Response interaction</summary>
	public partial class DspQuery
	{
		/// <summary>Transaction globally unique ID</summary>
		public long Id { get; } = Interlocked.Increment(ref s_idCounter);

		/// <summary>Original HTTP method</summary>
		[DebuggerDisplay("{m_value,nq}")]
		public sealed class HttpMethod : IEquatable<HttpMethod>
		{
			/// <summary>
			/// Verb text is kept exactly as given for output, but its case is ignored by Equals,
			/// GetHashCode and the operators.
			/// </summary>
			private readonly string m_value;

			public HttpMethod(string method)
			{
				Contract.NotNull(method, nameof(method));
				m_value = method;
			}

			#region Common Instances...

			public string Method => m_value;

			public override string ToString()
			{
				return m_value;
			}

			/// <summary>
			/// Equality compares text, not references, so a query built with new HttpMethod("get")
			/// still matches Get, as the Method == HttpMethod.Connect check in ComputeUri relies
			/// on.
			/// </summary>
			public static readonly HttpMethod Get = new HttpMethod("GET");
			public static readonly HttpMethod Post = new HttpMethod("POST");
			public static readonly HttpMethod Put = new HttpMethod("PUT");
			public static readonly HttpMethod Delete = new HttpMethod("DELETE");
			public static readonly HttpMethod Patch = new HttpMethod("PATCH");
			public static readonly HttpMethod Head = new HttpMethod("HEAD");
			public static readonly HttpMethod Options = new HttpMethod("OPTIONS");
			public static readonly HttpMethod Trace = new HttpMethod("TRACE");
			public static readonly HttpMethod Connect = new HttpMethod("CONNECT");
			public static readonly HttpMethod Copy = new HttpMethod("COPY");
			public static readonly HttpMethod MkCol = new HttpMethod("MKCOL");
			public static readonly HttpMethod Move = new HttpMethod("MOVE");
			public static readonly HttpMethod PropFind = new HttpMethod("PROPFIND");
			public static readonly HttpMethod PropPatch = new HttpMethod("PROPPATCH");
			/// <summary>
			/// None carries an empty verb; it equals only other methods whose text is also empty.
			/// </summary>
			public static readonly HttpMethod None = new HttpMethod(string.Empty);

			#endregion
			#region IEquatable<HttpMethod>...

			/// <summary>
			/// Hashing with OrdinalIgnoreCase keeps it consistent with Equals: "post" and "POST"
			/// are equal, so they must hash the same in dictionaries and sets.
			/// </summary>
			public override int GetHashCode()
			{
				return m_value != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(m_value) : -1;
			}

			public bool Equals(HttpMethod method)
			{
				// ReferenceEquals short-circuits for the shared instances before any string
				// comparison runs; a null argument is never equal.
				return method != null && (ReferenceEquals(this, method) || string.Equals(m_value, method.m_value, StringComparison.OrdinalIgnoreCase));
			}

			public override bool Equals(object obj)
			{
				return this.Equals(obj as HttpMethod);
			}

			/// <summary>
			/// The null check on the left avoids calling Equals on null; two nulls compare equal,
			/// and one null against a method compares unequal.
			/// </summary>
			public static bool operator ==(HttpMethod left, HttpMethod right)
			{
				return left is null ? right is null : left.Equals(right);
			}

			public static bool operator !=(HttpMethod left, HttpMethod right)
			{
				return left is null ? !(right is null) : !left.Equals(right);
			}

			#endregion

		}

		#region Request Info...

		/// <summary>Request sent by the client (header, data, etc...)</summary>
		public sealed class HttpRequestMessage
		{
			// contains a copy of all the values sent to the server

			#region Raw Values...

			/// <summary>Version of the request</summary>
			public Version Version { get; internal set;  }

			/// <summary>Method (verb) of the HTTP request</summary>
			public HttpMethod Method { get; internal set; }

			/// <summary>Host header value</summary>
			public string Host { get; set; }

			/// <summary>Url (path only) of Query</summary>
			public string Url { get; set; }

			/// <summary>List of raw HTTP request headers</summary>
			public HttpHeaderCollection Headers { get; internal set; }

			/// <summary>Raw bytes of the body</summary>
			public Slice Body { get; internal set; }

			#endregion

			#region Parsed Headers...

			/// <summary>Indique si la requête a un body</summary>
			public bool HasBody
			{
				// Counts bytes only, so an allocated but empty body reports false, while
				// PackHeaders still writes "Content-Length: 0" for it because it tests Body.Array
				// rather than the count.
				get => this.Body.Count > 0;
			}

			internal HttpRequestMessage(Version version, HttpMethod method, string url, string host, HttpHeaderCollection headers)
			{
				this.Version = version;
				this.Method = method;
				this.Url = url;
				this.Host = host;
				this.Headers = headers;
			}

			private string GetHeader(string name)
			{
				return this.Headers.GetAsString(name);
			}

			/// <summary>
			/// Null removes the header; an empty string is stored as a value, and the getters then
			/// return an empty string either way.
			/// </summary>
			private void SetHeader(string name, string value)
			{
				if (value != null)
				{
					this.Headers.Set(name, value);
				}
				else
				{
					this.Headers.Remove(name);
				}
			}

			private void SetHeader(string name, DateTimeOffset? value)
			{
				if (value != null)
				{
					this.Headers.Set(name, value.Value);
				}
				else
				{
					this.Headers.Remove(name);
				}
			}

			/// <summary>Valeur du header "User-Agent"</summary>
			public string UserAgent
			{
				get => GetHeader("User-Agent") ?? string.Empty;
				set => SetHeader("User-Agent", value);
			}

			/// <summary>Valeur du header "Accept"</summary>
			public string Accept
			{
				get => GetHeader("Accept") ?? string.Empty;
				set => SetHeader("Accept", value);
			}

			/// <summary>Valeur du header "Authorization"</summary>
			public string Authorization
			{
				get => GetHeader("Authorization") ?? string.Empty;
				set => SetHeader("Authorization", value);
			}

			/// <summary>Valeur du header "Content-Type"</summary>
			public string ContentType
			{
				get => GetHeader("Content-Type") ?? string.Empty;
				set => SetHeader("Content-Type", value);
			}

			internal string EnsureHeader(string name, string valueIfMissing)
			{
				string value = GetHeader(name);
				if (string.IsNullOrEmpty(value))
				{
					value = valueIfMissing;
					SetHeader(name, valueIfMissing);
				}

				return value;
			}

			/// <summary>Valeur du header "Content-Language"</summary>
			public string ContentLanguage
			{
				get => GetHeader("Content-Language") ?? string.Empty;
				set => SetHeader("Content-Language", value);
			}

			/// <summary>Valeur du header "Content-Encoding"</summary>
			public string ContentEncoding
			{
				get => GetHeader("Content-Encoding") ?? string.Empty;
				set => SetHeader("Content-Encoding", value);
			}

			/// <summary>True si la requête va compresser le body avant de l'envoyer</summary>
			public bool WillCompressBody
			{
				// True for any non-blank Content-Encoding value; only the header text is checked,
				// not whether the body has actually been compressed yet.
				get => !string.IsNullOrWhiteSpace(GetHeader("Content-Encoding"));
			}

			/// <summary>Taille réelle du body avant compression</summary>
			public long OriginalContentLength { get; internal set; }

			/// <summary>Taille actuelle du body</summary>
			public long ContentLength
			{
				// Reads Body.Count at call time, so after compression it is the compressed size,
				// while OriginalContentLength holds the size before compression.
				get => this.Body.Count;
			}

			public string Range
			{
				get => this.GetHeader("Range") ?? string.Empty;
				set => this.SetHeader("Range", value);
			}

			public DateTimeOffset? Date
			{
				// Unlike the string headers, an absent or unparsable Date gives null rather than
				// an empty value; assigning null removes the header through the DateTimeOffset
				// overload of SetHeader.
				get => this.Headers.GetAsRfcDate("Date");
				set => this.SetHeader("Date", value);
			}

			public string IfNoneMatch
			{
				get => this.GetHeader("If-None-Match") ?? string.Empty;
				set => this.SetHeader("If-None-Match", value);
			}

			public DateTimeOffset? IfModifiedSince
			{
				get => this.Headers.GetAsRfcDate("If-Modified-Since");
				set => this.SetHeader("If-Modified-Since", value);
			}

			#endregion

		}

		#endregion

	}

}
