/*
 * Builds IP address ranges that map each address to a context value, with count, membership,
 * context lookup, copying and enumeration behind one interface. NetworkRangeList covers one
 * inclusive address interval with one context. NetworkRangeConcatenator chains ranges,
 * NetworkRangeFilter drops blacklisted addresses, and NetworkRangeCast shows a range under a base
 * context type, so these wrappers can be stacked over lists. The concatenator and the filter fix
 * their counts when they are built, while the cast reads its count from the inner range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Monitoring
{
	[DebuggerDisplay("Count={m_count}, Chunks={m_ranges.Length}")]
	public sealed class NetworkRangeConcatenator<TContext> : INetworkRangeWithContext<TContext>
	{
		public NetworkRangeConcatenator([NotNull] INetworkRangeWithContext<TContext> first, [NotNull] INetworkRangeWithContext<TContext> second)
		{
			if (first == null) throw new ArgumentNullException("first");
			if (second == null) throw new ArgumentNullException("second");

			// Unroll flattens nested concatenators into one array, so lookups walk a single level
			// of chunks however often concatenation was applied.
			this.Ranges = Unroll(new[] { first, second });
			// The sum of chunk counts; an address present in two chunks is counted twice and
			// enumerated twice.
			this.Count = first.Count + second.Count;
		}

		public NetworkRangeConcatenator([NotNull] params INetworkRangeWithContext<TContext>[] ranges)
		{
			if (ranges == null) throw new ArgumentNullException("ranges");

			this.Ranges = Unroll(ranges);
			this.Count = ranges.Sum(c => c.Count);
		}

		public NetworkRangeConcatenator([NotNull] IEnumerable<INetworkRangeWithContext<TContext>> ranges)
		{
			if (ranges == null) throw new ArgumentNullException("ranges");

			var array = Unroll(ranges);
			this.Ranges = array;
			this.Count = array.Sum(c => c.Count);
		}

		internal NetworkRangeConcatenator([NotNull] NetworkRangeConcatenator<TContext> head, [NotNull] INetworkRangeWithContext<TContext> tail)
		{
			if (head == null) throw new ArgumentNullException("head");
			if (tail == null) throw new ArgumentNullException("tail");

			var array = Unroll(new [] { head, tail });
			this.Ranges = array;
			this.Count = head.Count + tail.Count;
		}

		/// <summary>
		/// Only direct concatenator children are expanded. That is enough because every
		/// concatenator's own Ranges is already flat.
		/// </summary>
		private static INetworkRangeWithContext<TContext>[] Unroll(IEnumerable<INetworkRangeWithContext<TContext>> ranges)
		{
			if (ranges == null) throw new ArgumentNullException("ranges");
			var list = new List<INetworkRangeWithContext<TContext>>();

			foreach (var range in ranges)
			{
				var concat = range as NetworkRangeConcatenator<TContext>;
				if (concat != null)
				{
					list.AddRange(concat.Ranges);
				}
				else
				{
					list.Add(range);
				}
			}

			return list.ToArray();
		}

		private INetworkRangeWithContext<TContext>[] Ranges { get; set; }

		/// <summary>Number total of addresses in this range</summary>
		public int Count { get; private set; }

		public bool Contains(IPAddress item)
		{
			if (item == null) throw new ArgumentNullException("item");

			foreach(var chunk in this.Ranges)
			{
				if (chunk.Contains(item)) return true;
			}
			return false;
		}

		public bool TryGetContext(IPAddress item, out TContext context)
		{
			if (item == null) throw new ArgumentNullException("item");

			// Chunks are searched in construction order, so the first chunk holding the address
			// supplies the context.
			foreach (var chunk in this.Ranges)
			{
				if (chunk.TryGetContext(item, out context)) return true;
			}
			context = default(TContext);
			return false;
		}

		public void CopyTo(KeyValuePair<IPAddress, TContext>[] array, int arrayIndex)
		{
			if (array == null) throw new ArgumentNullException("array");
			foreach (var chunk in this.Ranges)
			{
				// Each chunk writes from arrayIndex, and the offset then moves by that chunk's
				// Count, so the array needs room for this.Count entries after arrayIndex.
				chunk.CopyTo(array, arrayIndex);
				arrayIndex += chunk.Count;
			}
		}

		public IEnumerator<KeyValuePair<IPAddress, TContext>> GetEnumerator()
		{
			foreach (var chunk in this.Ranges)
			{
				foreach (var entry in chunk)
					yield return entry;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

	}

	/// <summary>
	/// Wraps a range so that its contexts appear as TOut. The constraint TIn : TOut makes each
	/// conversion an implicit upcast, and Count and Contains pass straight to the inner range.
	/// </summary>
	public sealed class NetworkRangeCast<TIn, TOut> : INetworkRangeWithContext<TOut>
		where TIn : TOut
	{
		private readonly INetworkRangeWithContext<TIn> m_inner;

		public NetworkRangeCast(INetworkRangeWithContext<TIn> inner)
		{
			this.m_inner = inner;
		}

		public int Count
		{
			get { return this.m_inner.Count; }
		}

		public bool Contains(IPAddress address)
		{
			return this.m_inner.Contains(address);
		}

		public bool TryGetContext(IPAddress address, out TOut context)
		{
			TIn inner;
			if (this.m_inner.TryGetContext(address, out inner))
			{
				context = inner;
				return true;
			}
			else
			{
				context = default(TOut);
				return false;
			}
		}

		public void CopyTo(KeyValuePair<IPAddress, TOut>[] array, int arrayIndex)
		{
			// Enumerates the inner range instead of calling its CopyTo, converting each pair while
			// writing.
			foreach (var kvp in this.m_inner)
			{
				array[arrayIndex++] = new KeyValuePair<IPAddress, TOut>(kvp.Key, kvp.Value);
			}
		}

		public IEnumerator<KeyValuePair<IPAddress, TOut>> GetEnumerator()
		{
			foreach (var kvp in this.m_inner)
			{
				yield return new KeyValuePair<IPAddress, TOut>(kvp.Key, kvp.Value);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public sealed class NetworkRangeFilter<TContext> : INetworkRangeWithContext<TContext>
	{
		private readonly INetworkRangeWithContext<TContext> m_inner;
		private readonly ISet<IPAddress> m_blackList;
		private readonly int m_count;

		/// <summary>
		/// Enumerates the whole inner range once to count the addresses not in the blacklist. The
		/// set is held by reference, so entries added later affect Contains and enumeration but not
		/// Count.
		/// </summary>
		public NetworkRangeFilter(INetworkRangeWithContext<TContext> inner, ISet<IPAddress> blackList)
		{
			this.m_inner = inner;
			this.m_blackList = blackList;
			int count = 0;
			foreach(var existing in inner)
			{
				if (!blackList.Contains(existing.Key)) ++count;
			}
			this.m_count = count;
		}

		public int Count
		{
			get { return this.m_count; }
		}

		public bool Contains(IPAddress address)
		{
			return this.m_inner.Contains(address) && !this.m_blackList.Contains(address);
		}

		public bool TryGetContext(IPAddress address, out TContext context)
		{
			// Context is reset to default when the address is blacklisted, even though the inner
			// range had a value for it.
			if (!this.m_inner.TryGetContext(address, out context) || this.m_blackList.Contains(address))
			{
				context = default(TContext);
				return false;
			}
			else
			{
				return true;
			}
		}

		public void CopyTo(KeyValuePair<IPAddress, TContext>[] array, int arrayIndex)
		{
			var filter = this.m_blackList;
			foreach (var kvp in this.m_inner)
			{
				if (!filter.Contains(kvp.Key))
				{
					// Blacklisted addresses are skipped without leaving gaps, so the array needs
					// only Count free slots.
					array[arrayIndex++] = kvp;
				}
			}
		}

		public IEnumerator<KeyValuePair<IPAddress, TContext>> GetEnumerator()
		{
			var filter = this.m_blackList;
			foreach(var kvp in this.m_inner)
			{
				if (!filter.Contains(kvp.Key))
				{
					yield return kvp;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

	}

	[DebuggerDisplay("Range={Range}, Context={Context}")]
	public sealed class NetworkRangeList<TContext> : INetworkRangeWithContext<TContext>
	{
		/// <summary>
		/// Shared sentinel: it enumerates nothing, Contains returns false, and Count stays 0,
		/// although From and To hold IPAddress.None.
		/// </summary>
		public static readonly NetworkRangeList<TContext> Empty = new NetworkRangeList<TContext>();

		private NetworkRangeList()
		{
			this.From = IPAddress.None;
			this.To = IPAddress.None;
			this.Range = "255.255.255.255/32";
		}

		public NetworkRangeList(TContext context, [NotNull] IPAddress from, [NotNull] IPAddress to)
		{
			if (from == null) throw new ArgumentNullException("from");
			if (to == null) throw new ArgumentNullException("to");

			this.SetBounds(from, to);
			// ComputeRange runs after SetBounds, so Range describes the bounds in ascending order.
			this.Range = NetworkRange.ComputeRange(this.From, this.To);
			this.Context = context;
		}

		public NetworkRangeList(TContext context, [NotNull] string range)
		{
			if (range == null) throw new ArgumentNullException("range");
			this.Range = range;
			IPAddress from, to;
			// IP lists and wildcards are refused here. Range keeps the caller's text as given,
			// while From and To come from the decoded bounds.
			Renvolia.Networking.IPAddressHelpers.DecodeIPRange(range, out from, out to, supportIplist: false, supportWildcards: false);
			this.SetBounds(from, to);
			this.Context = context;
		}

		private void SetBounds([NotNull] IPAddress from, [NotNull] IPAddress to)
		{
			if (from == null) throw new ArgumentNullException("from");
			if (to == null) throw new ArgumentNullException("to");
			if (to.AddressFamily != from.AddressFamily) throw new ArgumentException("Both addresses must have the same AddressFamily", "to");

			if (IPAddressComparer.Default.Compare(from, to) > 0)
			{ // invert from/to
				var tmp = from;
				from = to;
				to = tmp;
			}
			this.From = from;
			this.To = to;
			this.Count = (int)NetworkRange.GetHostCountBetween(from, to);
		}

		public TContext Context { get; private set; }

		public IPAddress From { get; private set; }

		public IPAddress To { get; private set; }

		public string Range { get; private set; }

		public int Count { get; private set; }

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<KeyValuePair<IPAddress, TContext>> GetEnumerator()
		{
			// The sentinel check comes first because its bounds are real addresses. After that the
			// loop yields From first and stops after To, or when GetFollowingHost returns null.
			if (ReferenceEquals(this, Empty)) yield break;
			IPAddress cursor = this.From;
			while (cursor != null)
			{
				yield return new KeyValuePair<IPAddress, TContext>(cursor, this.Context);
				if (cursor.Equals(this.To)) break;
				cursor = NetworkRange.GetFollowingHost(cursor);
			}
		}

		public bool Contains(IPAddress item)
		{
			if (item == null) throw new ArgumentNullException("item");
			if (ReferenceEquals(this, Empty)) return false;
			// Both bounds are inclusive under IPAddressComparer ordering.
			return IPAddressComparer.Default.Compare(this.From, item) <= 0 && IPAddressComparer.Default.Compare(this.To, item) >= 0;
		}

		public bool TryGetContext(IPAddress item, out TContext context)
		{
			if (this.Contains(item))
			{
				context = this.Context;
				return true;
			}
			else
			{
				context = default(TContext);
				return false;
			}
		}

		public void CopyTo(KeyValuePair<IPAddress, TContext>[] array, int arrayIndex)
		{
			if (array == null) throw new ArgumentNullException("array");
			// Copies by enumerating, so the sentinel writes nothing.
			foreach (var kvp in this)
			{
				array[arrayIndex++] = kvp;
			}
		}

	}
}
