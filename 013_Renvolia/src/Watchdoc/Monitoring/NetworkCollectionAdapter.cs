namespace Renvolia.Watchdoc.Monitoring
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net;

	/// <summary>Adapter that bloats up a regular collection of IPAddress, into a dictionary with a fixed global context</summary>
	[DebuggerDisplay("Count={Count}, Context={Context}")]
	internal sealed class NetworkCollectionAdapter<TContext> : ICollection<KeyValuePair<IPAddress, TContext>>
	{
		/// <summary>Creates a wrapper collection with a fixed context for all items</summary>
		/// <param name="context"></param>
		/// <param name="source"></param>
		public NetworkCollectionAdapter(TContext context, ICollection<IPAddress> source)
		{
			// A null context is allowed; only the source is required. The source is kept by
			// reference, so later changes to it show in Count and enumeration.
			if (source == null) throw new ArgumentNullException("source");
			this.Context = context;
			this.Source = source;
		}

		/// <summary>Global context applied to all IPAdresse of the collection</summary>
		public TContext Context { get; private set; }

		/// <summary>Source collection of IPAddresses</summary>
		public ICollection<IPAddress> Source { get; private set; }

		/// <summary>Number of items in the collection</summary>
		public int Count
		{
			get { return this.Source.Count; }
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<KeyValuePair<IPAddress, TContext>> GetEnumerator()
		{
			// The context is read once, so every pair of one pass carries the same value.
			var ctx = this.Context;
			foreach (var address in this.Source)
			{
				yield return new KeyValuePair<IPAddress, TContext>(address, ctx);
			}
		}

		bool ICollection<KeyValuePair<IPAddress, TContext>>.Contains(KeyValuePair<IPAddress, TContext> item)
		{
			// A pair matches only when its address is in the source and its value equals the
			// shared context under the default comparer; a null key throws.
			return Contains(item.Key) && EqualityComparer<TContext>.Default.Equals(item.Value, this.Context);
		}

		public bool Contains(IPAddress item)
		{
			if (item == null) throw new ArgumentNullException("item");
			return this.Source.Contains(item);
		}

		public void CopyTo(KeyValuePair<IPAddress, TContext>[] array, int arrayIndex)
		{
			if (array == null) throw new ArgumentNullException("array");
			// Nothing is checked up front: a too-short array is filled to its end before the
			// indexer throws.
			foreach (var item in this)
			{
				array[arrayIndex++] = item;
			}
		}

		/// <summary>
		/// Add, Clear and Remove always throw NotSupportedException.
		/// </summary>
		bool ICollection<KeyValuePair<IPAddress, TContext>>.IsReadOnly
		{
			get { return true; }
		}

		void ICollection<KeyValuePair<IPAddress, TContext>>.Add(KeyValuePair<IPAddress, TContext> item)
		{
			throw new NotSupportedException();
		}

		void ICollection<KeyValuePair<IPAddress, TContext>>.Clear()
		{
			throw new NotSupportedException();
		}

		bool ICollection<KeyValuePair<IPAddress, TContext>>.Remove(KeyValuePair<IPAddress, TContext> item)
		{
			throw new NotSupportedException();
		}
	}

}
