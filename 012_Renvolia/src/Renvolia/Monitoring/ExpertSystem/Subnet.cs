/*
 * Holds an IPv4 address set as a flat list of IpRange slices, each paired with the running index
 * of its first address, so the whole set can be addressed by one integer. ComputeRanges builds
 * that list by marking input ranges and blacklist ranges into a range dictionary and keeping the
 * slices not flagged as blacklisted. GetAddress maps an index back to an address, and both the
 * ordered and the randomized enumerables are built on it. AddRanges and RemoveRanges return a new
 * Subnet with Version incremented instead of editing this one. Other helpers build subnets from
 * masks or local interfaces and convert them to JSON or SubnetDescription lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Monitoring.Common.Models.Subnets;
using Renvolia.Monitoring.Core.Test.BusinessLogic;
using Renvolia.Monitoring.ExpertSystem.Collections;
using Renvolia.Serialization.Json;
using Renvolia.Mathematics;

namespace Renvolia.Monitoring.ExpertSystem
{
	/// <summary>Container for a collection of IPv4</summary>
	[DebuggerDisplay("Count={AddressCount}")]
	public sealed class Subnet : IJsonBindable, IJsonPackable
	{
		/// <summary>
		/// Default XPath for Subnet.
		/// Be carefull as this xpath should be a xPath on SubnetDescription !!
		/// </summary>
		public const string DEFAULT_XPATH = "subnet";

		/// <summary>List of ranges composing this subnet</summary>
		public List<KeyValuePair<int, IpRange>> Ranges { get; private set; }

		/// <summary>XML version of this subnet, for caching purpose, cache invalidation</summary>
		public int Version { get; private set; }

		/// <summary>Total number of ip addresses in this subnet</summary>
		public int AddressCount { get; private set; }

		private Subnet()
		{
			// ctor reserved for JSON serialization
		}

		/// <summary>
		/// Version is stored as given. The ranges and count come from ComputeRanges, so the input
		/// IpRange objects are not kept; new ones are built per slice.
		/// </summary>
		public Subnet(IEnumerable<IpRange> ranges, IEnumerable<IpRange> blackList = null, int version = 0)
		{
			this.Version = version;
			this.Ranges = ComputeRanges(ranges, blackList, out int count);
			this.AddressCount = count;
		}

		public Subnet(params IpRange[] ranges) : this(ranges, null)
		{
		}

		/// <summary>
		/// Each slice comes out of the dictionary as Begin/End bounds with a RangeOptions value.
		/// Blacklist ranges are marked after the normal ones with IsBlackList true, and slices
		/// carrying that flag are dropped. Each kept slice becomes a new IpRange keyed by the
		/// number of addresses before it. Example: slices of 254 and 10 addresses get keys 0 and
		/// 254, and count is 264.
		/// </summary>
		internal static List<KeyValuePair<int, IpRange>> ComputeRanges(IEnumerable<IpRange> ipRanges, IEnumerable<IpRange> blackList, out int count)
		{
			Contract.NotNull(ipRanges);

			int globalCount = 0;
			long realCount = 0;

			// Address.Comparer.Default orders the bounds, and RangeOptions.Comparer.Default
			// decides which slice values count as equal.
			var rangesProgram = new ColaRangeDictionary<Address, RangeOptions>(Address.Comparer.Default, RangeOptions.Comparer.Default);

			//we use a dictionnary to speed up the search for origin IpRange from the new splited ranges
			var ipRangesToDictionary = (from r in ipRanges
										select new KeyValuePair<string, IpRange>(r.Id ?? Guid.NewGuid().ToString(), r))
										.ToDictionary(k => k.Key, k => k.Value);

			// ToDictionary throws on duplicate keys, so two input ranges with the same Id make the
			// whole computation fail. Ranges with a null Id get a fresh Guid key here, but their
			// exported options still carry a null Id, so their slices never keep an id.
			foreach (var range in ipRangesToDictionary)
			{
				rangesProgram.Mark(range.Value.FromIncluded, range.Value.ToExcluded, range.Value.ExportOptions(false));
			}
			if (blackList != null)
			{
				foreach (var blackListedRange in blackList)
				{
					rangesProgram.Mark(blackListedRange.FromIncluded, blackListedRange.ToExcluded, blackListedRange.ExportOptions(true));
				}
			}

			var intermediateList = new List<KeyValuePair<int, IpRange>>(rangesProgram.Count);

			foreach (var slice in rangesProgram)
			{
				if (!slice.Value.IsBlackList)
				{
					//eventually check if the AddressesCount of the non fragmented slices where not modified
					//this is to avoid build IP with horrible performances, eg. Mask a /24 subnet with a /26 multiple times
					string originalRangeId = null;
					// A slice keeps its source Id only when its bounds equal that source range
					// exactly. Any other slice passes a null id, and the IpRange constructor
					// assigns a fresh Guid.
					string sliceId = slice.Value.Id;

					if (!string.IsNullOrEmpty(sliceId) && ipRangesToDictionary.TryGetValue(sliceId, out IpRange origin))
					{
						//slice have an id referring to an actual IpRange with the same values.
						if (origin.FromIncluded.AddressLong == slice.Begin.AddressLong && origin.ToExcluded.AddressLong == slice.End.AddressLong)
						{
							originalRangeId = sliceId;
						}
					}

					var computedRange = new IpRange(originalRangeId, slice.Begin, slice.End, slice.Value);
					intermediateList.Add(new KeyValuePair<int, IpRange>(globalCount, computedRange));
					globalCount = globalCount + computedRange.AddressesCount;
					realCount = realCount + computedRange.AddressesCount;
				}
			}

			// The total is checked against int.MaxValue because AddressCount and the index keys
			// are int.
			if (realCount > int.MaxValue)
			{
				throw new InvalidOperationException("This subnet contains more than 2^31 possible hosts, and should be split into smaller subnets.");
			}

			count = (int)realCount;
			return intermediateList;
		}

		public Subnet AddRanges(IEnumerable<IpRange> ranges)
		{
			// Union drops only entries that are the same IpRange instance; a new range sharing an
			// existing Id makes ComputeRanges throw.
			return new Subnet(this.Ranges.Select(kvp => kvp.Value).Union(ranges), null, this.Version + 1);
		}

		public Subnet RemoveRanges(IEnumerable<IpRange> ranges)
		{
			// The given ranges become the blacklist, so their addresses are cut out of the rebuilt
			// slices.
			return new Subnet(this.Ranges.Select(kvp => kvp.Value), ranges, this.Version + 1);
		}

		/// <summary>
		/// Linear scan over all slices in list order.
		/// </summary>
		public bool Contains(IPAddress ip)
		{
			var address = new Address(ip);
			foreach (var range in this.Ranges)
			{
				if (range.Value.Contains(address))
					return true;
			}

			return false;
		}

		/// <summary>Provide the RangeOptions that contains the addresses specified. This method is used mainly for debug purpose.</summary>
		/// <returns>Null when not found.</returns>
		public RangeOptions GetRangeOptionsForAddress(IPAddress ip)
		{
			var address = new Address(ip);
			foreach (var range in this.Ranges)
			{
				if (range.Value.Contains(address))
				{
					// The exported options always report IsBlackList false.
					return range.Value.ExportOptions(false);
				}
			}

			return null;
		}

		[Obsolete]
		public bool TryFindContainingRange(IPAddress ip, out IpRange range)
		{
			Contract.NotNull(ip);
			return this.TryFindContainingRange(new Address(ip), out range);
		}

		/// <summary>
		/// Returns the first slice in list order that contains the address.
		/// </summary>
		public bool TryFindContainingRange(Address addr, out IpRange range)
		{
			Contract.NotNull(addr);

			foreach (var subRange in this.Ranges)
			{
				if (subRange.Value.Contains(addr))
				{
					range = subRange.Value;
					return true;
				}
			}

			range = null;
			return false;
		}

		/// <summary>
		/// Find a address corresponding to one index of the subnet
		/// </summary>
		/// <param name="index">Index of the target address.</param>
		/// <returns>The ipaddress and its rangeId</returns>
		public KeyValuePair<IPAddress, IpRange> GetAddress(int index)
		{
			// With index within 0..AddressCount-1, Ranges is non-empty by the time snapshot[0] is
			// read.
			if (index < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(index), string.Format("is {0} but should be >= 0", index));
			}
			if (index >= this.AddressCount)
			{
				throw new ArgumentOutOfRangeException(nameof(index), string.Format("is {0} but should be < {1}", index, this.AddressCount));
			}
			IpRange targetRange = null;
			int rangeCount = 0;
			var snapshot = this.Ranges;
			//Compute range for the given index

			targetRange = snapshot[0].Value;
			// Keeps the last slice whose start key is not above index. Example: with keys 0 and
			// 254, index 260 stops on the second slice with rangeCount 254.
			for (int i = 0; i < snapshot.Count; i++)
			{
				var range = snapshot[i];
				if (index < range.Key)
				{
					//range changes
					break;
				}
				else
				{
					targetRange = range.Value;
					rangeCount = range.Key;
				}
			}

			// The offset (6 in that example) goes through GetIpFromIndex, so it skips .255
			// addresses just as the slices do.
			int idx = index - rangeCount;
			return new KeyValuePair<IPAddress, IpRange>(targetRange.GetIpFromIndex(idx).Ip, targetRange);
		}

		public Dictionary<int, List<CyclicGroupIterator<KeyValuePair<IPAddress, IpRange>>>> GetRandomizedEnumerables(int nbWorkers, int shardSize, int seed)
		{
			var shards = new Dictionary<int, List<CyclicGroupIterator<KeyValuePair<IPAddress, IpRange>>>>();

			// Shard count is AddressCount divided by shardSize, rounded up: 264 addresses with
			// shardSize 100 gives 2 remainder 64, so 3 shards. shardSize must be non-zero, and an
			// empty subnet yields no shards.
			var nbShards = Math.DivRem(this.AddressCount, shardSize, out int remain);
			if (remain > 0)
				nbShards++;

			//we create nbShards orders of CyclicGroupIterator<IpRange> that respect the randomization
			for (var shardNum = 0; shardNum < nbShards; shardNum++)
			{
				shards.Add(shardNum, new List<CyclicGroupIterator<KeyValuePair<IPAddress, IpRange>>>());

				// Each shard gets one CyclicGroupIterator per worker over the full address count.
				// The shard and worker numbers and the seed are passed through, and every produced
				// index is resolved by GetAddress.
				for (var workerNum = 0; workerNum < nbWorkers; workerNum++)
				{
					shards[shardNum].Add(
						CyclicGroupIterator.Iterate(
							(ulong)this.AddressCount,
							x => this.GetAddress((int)x),
							shardNum,
							nbShards,
							workerNum,
							nbWorkers,
							seed)
					);
				}
			}

			return shards;
		}

		/// <summary>
		/// Lazy sequence in which each element costs one GetAddress call, which scans the slices
		/// from the start.
		/// </summary>
		public IEnumerable<KeyValuePair<IPAddress, IpRange>> GetOrderedEnumerable()
		{
			var enumerable = Enumerable.Range(0, this.AddressCount)
				.Select(idx => this.GetAddress(idx));

			return enumerable;
		}

		/// <summary>
		/// Hashes each slice's bounds and option hash with FNV-1a. Slice Ids and LocationId do not
		/// enter, so equal bounds and options give the same id.
		/// </summary>
		public uint GetSubnetId()
		{
			return Fnv1aHash32.FromString(string.Join("-", (this.Ranges.Select(kvp => string.Join("-", kvp.Value.FromIncluded.ToString(), kvp.Value.ToExcluded.ToString(), kvp.Value.ExportOptions(false).GetHash().ToString())))));
		}

		public override string ToString()
		{
			return string.Format("SubNet[{0}, {1}]", this.GetSubnetId(), this.AddressCount);
		}

		/// <summary>
		/// Every range built here shares the one options object; with null communities no options
		/// are applied to the ranges.
		/// </summary>
		public static Subnet FromMasks(IEnumerable<string> masks, List<string> communities = null)
		{
			RangeOptions opts = null;
			if (communities != null)
			{
				opts = new RangeOptions()
				{
					CustomSnmpKeys = new HashSet<string>(communities, StringComparer.Ordinal)
				};
			}
			return new Subnet(masks.Select(m => new IpRange(null, m, opts)));
		}

		public static Subnet FromMasks(params string[] masks)
		{
			return FromMasks(masks, null);
		}

		public static Subnet FromHosts(params string[] ips)
		{
			// Each host becomes a /32 mask.
			return FromMasks(ips.Select(ip => ip + "/32"));
		}

		/// <summary>
		/// For each interface that is up, not receive-only and holding an IPv4 unicast address,
		/// adds at most one range. That range is the first IPv4 address whose prefix length exceeds
		/// minimumMask, written as address/prefix.
		/// </summary>
		public static List<IpRange> GetIpRangesFromNetworkIfs(int minimumMask)
		{
			var setOfRange = new List<IpRange>();
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus == OperationalStatus.Up && !ni.IsReceiveOnly)
				{
					var ipProperties = ni.GetIPProperties();
					IPAddress ipAddress = null;

					//We want to fin an IPv4 address for the mask
					foreach (var ipAddr in ipProperties.UnicastAddresses.Select(u => u.Address))
					{
						if (ipAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
						{
							ipAddress = ipAddr.MapToIPv4();
							break;
						}
					}

					// Interfaces with no IPv4 unicast address add no range.
					if (ipAddress != null)
					{
						foreach (var unicastAddress in ipProperties.UnicastAddresses)
						{
							if (unicastAddress.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
								continue;

							var cidr = unicastAddress.IPv4Mask.GetAddressBytes().Sum(b =>
							{
								switch (b)
								{
									//We dont support gaps in the mask !
									case 0b00000000:
										return 0;
									case 0b10000000:
										return 1;
									case 0b11000000:
										return 2;
									case 0b11100000:
										return 3;
									case 0b11110000:
										return 4;
									case 0b11111000:
										return 5;
									case 0b11111100:
										return 6;
									case 0b11111110:
										return 7;
									case 0b11111111:
										return 8;
									default:
										return 33;
								}
							});

							if (cidr > minimumMask)
							{
								if (cidr > 32)
									continue;

								setOfRange.Add(new IpRange(null, unicastAddress.Address.MapToIPv4() + "/" + cidr, null));
								// Stops at the first accepted address of this interface.
								break;
							}
						}
					}
				}
			}

			return setOfRange;
		}

		/// <summary>
		/// Writes only Version and the packed slices; blacklisted addresses are already absent from
		/// the slices.
		/// </summary>
		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			var ranges = new JsonArray(this.Ranges.Count);

			foreach (var kvp in this.Ranges)
			{
				ranges.Add(kvp.Value.JsonPack(settings, resolver));
			}

			return JsonObject.Create
			(
				"Version", this.Version,
				"IpRanges", ranges
			);
		}

		/// <summary>
		/// The stored ranges go through ComputeRanges again, with the optional Blacklist entry
		/// applied, so slices and AddressCount are rebuilt rather than read back.
		/// </summary>
		void IJsonBindable.JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var o = value.AsObject();

			var ipRanges = o.Get<List<IpRange>>("IpRanges", true);
			var blacklist = o.Get<List<IpRange>>("Blacklist");
			int version = o.Get<int>("Version");
			this.Version = version;
			this.Ranges = ComputeRanges(ipRanges, blacklist, out int count);
			this.AddressCount = count;
		}

		/// <summary>
		/// Each slice becomes one SubnetDescription whose EncodedRange is a brace pattern built
		/// from the parts of FromIncluded and ToExcluded. The resulting list is passed to
		/// SubnetParser.ComputeAndOptimizeNewFormat.
		/// </summary>
		public List<SubnetDescription> ToSubnetDescription()
		{
			var setOfSubnetDescription = new List<SubnetDescription>();

			foreach (var kvp in this.Ranges)
			{
				var range = kvp.Value;

				// Guid.Parse throws unless the slice Id is a GUID string, and the HashSet
				// constructor throws on null Tags, so each slice needs both.
				var subnetDescription = new SubnetDescription()
				{
					Id = Guid.Parse(range.Id),
					Name = range.Name,
					Description = range.Description,
					//ExportCommunityList depend on raw CustomCommunityList, null has a meaning
					Communities = range.CustomSnmpKeys,
					Tags = new HashSet<string>(range.Tags, StringComparer.Ordinal)
				};

				// Single-address slices are written as the plain address.
				if (range.AddressesCount == 1)
				{
					subnetDescription.EncodedRange = range.FromIncluded.ToString();
				}
				else
				{
					var fromIncluded = new HostIpAddress(range.FromIncluded.Ip);
					var toExcluded = new HostIpAddress(range.ToExcluded.Ip);

					// When A differs between the two bounds, no branch assigns EncodedRange. In
					// every pattern the upper values come from ToExcluded, the exclusive bound.
					if (fromIncluded.A == toExcluded.A)
					{
						if (fromIncluded.B == toExcluded.B)
						{
							if (fromIncluded.C == toExcluded.C)
							{
								subnetDescription.EncodedRange = string.Format("{0}.{1}.{2}.{{{3}-{4}}}", fromIncluded.A, fromIncluded.B, fromIncluded.C, fromIncluded.D, toExcluded.D);
							}
							else if (fromIncluded.D != toExcluded.D)
							{
								subnetDescription.EncodedRange = string.Format("{0}.{1}.{{{2}-{3}.*}}", fromIncluded.A, fromIncluded.B, fromIncluded.C, toExcluded.C);
							}
							else
							{
								subnetDescription.EncodedRange = string.Format("{0}.{1}.{{{2}-{3}.{4}}}", fromIncluded.A, fromIncluded.B, fromIncluded.C, toExcluded.C, fromIncluded.D);
							}
						}
						else if (fromIncluded.C == toExcluded.C)
						{
							subnetDescription.EncodedRange = string.Format("{0}.{{{1}-{2}.{3}.*}}", fromIncluded.A, fromIncluded.B, toExcluded.B, fromIncluded.C);
						}
						else
						{
							subnetDescription.EncodedRange = string.Format("{0}.{{{1}-{2}.*.*}}", fromIncluded.A, fromIncluded.B, toExcluded.B);
						}
					}
				}

				setOfSubnetDescription.Add(subnetDescription);
			}

			return SubnetParser.ComputeAndOptimizeNewFormat(setOfSubnetDescription);
		}
	}
}
