/*
 * Exposes the server-level OWIN properties as a dictionary that stores nothing itself. Count,
 * Keys, lookups and enumeration all come from the static DspOwinEnvironment.ServerKeys list and
 * DspOwinEnvironment.TryGetValue. Every mutating member throws NotSupportedException, including
 * the indexer setter, even though IsReadOnly reports false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Owin.Hosting
{
	/// <summary>Private OWIN server environment, provided by <see cref="Renvolia.Web.Hosting.DspWebServer"/>.</summary>
	/// <remarks>
	/// Public properties of this class have to match to the list defined by https://github.com/owin/owin/blob/master/spec/owin-1.0.0.md#appbuilder-properties
	/// </remarks>
	public sealed class DspOwinServerContext : IOwinServerContext
	{

		/// <summary>
		/// The server reference is required and stays fixed for the life of the context.
		/// </summary>
		internal DspOwinServerContext([NotNull] Renvolia.Web.Hosting.DspWebServer server)
		{
			Contract.NotNull(server, nameof(server));
			this.WebServer = server;
		}

		public Renvolia.Web.Hosting.DspWebServer WebServer { get; }

		public string DspVersion => "1.0";

#region IDictionary<string, object>...

		bool IDictionary<string, object>.TryGetValue(string key, out object value)
		{
			return DspOwinEnvironment.TryGetValue(this, key, out value);
		}

		/// <summary>
		/// Count is the number of known keys, not the number that resolve to a value, so it can be
		/// larger than what enumeration yields.
		/// </summary>
		int ICollection<KeyValuePair<string, object>>.Count => DspOwinEnvironment.ServerKeys.Count;

		/// <summary>
		/// Returns a new list on each call, so callers cannot change the shared key list through
		/// it.
		/// </summary>
		public ICollection<string> Keys => new List<string>(DspOwinEnvironment.ServerKeys);

		public ICollection<object> Values => GetAllValues();

		bool ICollection<KeyValuePair<string, object>>.IsReadOnly => false;

		object IDictionary<string, object>.this[string index]
		{
			get
			{
				object value;
				// Unknown or unresolved keys read as null rather than throwing
				// KeyNotFoundException.
				return DspOwinEnvironment.TryGetValue(this, index, out value) ? value : null;
			}
			set => throw new NotSupportedException();
		}

		/// <summary>
		/// Keys whose lookup fails are skipped, so only resolved pairs are enumerated.
		/// </summary>
		IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
		{
			foreach (string key in DspOwinEnvironment.ServerKeys)
			{
				object value;
				if (DspOwinEnvironment.TryGetValue(this, key, out value))
				{
					yield return new KeyValuePair<string, object>(key, value);
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<KeyValuePair<string, object>>)this).GetEnumerator();
		}

		/// <summary>
		/// The array is sized by the key count, but failed lookups are skipped without leaving a
		/// gap. For example, 8 keys with 6 resolved give 6 values followed by 2 null slots.
		/// </summary>
		private object[] GetAllValues()
		{
			var values = new object[DspOwinEnvironment.ServerKeys.Count];
			int offset = 0;
			foreach (string key in DspOwinEnvironment.ServerKeys)
			{
				object value;
				if (DspOwinEnvironment.TryGetValue(this, key, out value))
				{
					values[offset++] = value;
				}
			}
			return values;
		}

		void IDictionary<string, object>.Add(string key, object value)
		{
			throw new NotSupportedException();
		}

		bool IDictionary<string, object>.Remove(string key)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Checks only membership in the key list, so this returns true even for a key whose lookup
		/// would fail.
		/// </summary>
		bool IDictionary<string, object>.ContainsKey(string key)
		{
			return DspOwinEnvironment.ServerKeys.Contains(key);
		}

		void ICollection<KeyValuePair<string, object>>.Clear()
		{
			throw new NotSupportedException();
		}

		void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
		{
			throw new NotSupportedException();
		}

		bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
		{
			object value;
			// Both operands are typed object, so == is reference equality. Two separately boxed
			// equal numbers therefore compare as not contained.
			return ((IDictionary<string, object>)this).TryGetValue(item.Key, out value) && (item.Value == value);
		}

		[SuppressMessage("Microsoft.Usage", "CA9999:AvoidFCallEtAl", Justification = "[....]")]
		public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
		{
			// Writes one entry per resolved key, starting at arrayIndex and following the
			// enumeration order above.
			foreach (var entry in this)
			{
				array[arrayIndex++] = entry;
			}
		}

		bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
		{
			throw new NotSupportedException();
		}

		#endregion

		public string Version => "1.0";

		/// <summary>
		/// Host addresses, capabilities and the optional feature versions below are all reported as
		/// null.
		/// </summary>
		public IList<IDictionary<string, object>> HostAddresses => null;

		public IDictionary<string, object> ServerCapabilities => null;

		/// <summary>
		/// Trace output goes to the server's CustomLogger writer.
		/// </summary>
		public TextWriter HostTraceOutput => this.WebServer.CustomLogger;

		public string SendFilesVersion => null;
		public string OpaqueVersion => null;
		public string WebSocketVersion => null;


	}
}
