/*
 * Models a contiguous IPv4 range as a half-open pair, FromIncluded and ToExcluded, plus
 * descriptive options. A range can be built from a CIDR mask, a from/to pair or a single host.
 * Addresses are stepped with AddRotate so the last byte runs 0 to 254 and never reaches 255;
 * Contains and GetIpFromIndex follow the same rule. SetSubnetOptions copies a RangeOptions into
 * the range and ExportOptions copies it back out, which is how Subnet carries range metadata
 * through its slicing. JSON packing writes the bounds and options, and unpacking rebuilds them
 * from those bounds or, when they are absent, from a mask.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Networking;
using Renvolia.Runtime;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.ExpertSystem
{
	/// <summary>Represents a range of contiguous IP addresses</summary>
	[DebuggerDisplay("Id={Id}, From={FromIncluded}, To={ToExcluded}, Count={AddressesCount}")]
	public sealed class IpRange : IJsonBindable, IJsonPackable
	{
		/// <summary>
		/// Every non-default constructor replaces a null id with a fresh Guid string, while
		/// JsonUnpack takes whatever the JSON holds, null included.
		/// </summary>
		public string Id { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string GeoSite { get; private set; }

		/// <summary>Shortand cidr mask</summary>
		public string Mask { get; }

		/// <summary>Address of the first host in this range</summary>
		public Address FromIncluded { get; private set; }
		/// <summary>Address following the last host in this range</summary>
		public Address ToExcluded { get; private set; }

		private HashSet<string> m_customSnmpKeys;

		/// <summary>
		/// The setter always copies the keys into a new ordinal set and adds "public". After
		/// SetSubnetOptions runs with non-null options, the set is therefore never null and holds
		/// "public", even when the options carried null. The getter hands out the live set.
		/// </summary>
		public HashSet<string> CustomSnmpKeys
		{
			get => this.m_customSnmpKeys;
			private set
			{
				var communities = value != null ? new HashSet<string>(value, StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
				communities.Add("public");
				this.m_customSnmpKeys = communities;
			}
		}
		public IList<string> Tags { get; private set; }

		public string AllTags => this.Tags != null ? String.Join(",", this.Tags) : String.Empty;

		public Guid? LocationId { get; private set; }

		public int AddressesCount { get; private set; }

		/// <summary>
		/// SetSubnetOptions overwrites this from RangeOptions.IsBlackList, so any later options
		/// call replaces a value assigned directly.
		/// </summary>
		public bool IsExcluded { get; set; }

		public IpRange()
		{
		}

		/// <summary>
		/// ToExcluded is one step past the upper address returned by DecodeIPRange, using the same
		/// 254-wrapping step as GetIpFromIndex. The count comes straight from GetHostCountBetween,
		/// without the minus one the from/to constructor applies.
		/// </summary>
		public IpRange(string id, string mask, RangeOptions options)
		{
			Contract.NotNull(mask);
			IPAddressHelpers.DecodeIPRange(mask, out IPAddress fromInclusive, out IPAddress toExclusive);

			this.FromIncluded = new Address(fromInclusive);
			this.ToExcluded = GetIpFromIndex(1, new Address(toExclusive));
			this.Mask = mask;

			this.AddressesCount = (int)IPAddressHelpers.GetHostCountBetween(fromInclusive, toExclusive);
			this.Id = id ?? Guid.NewGuid().ToString();
			this.SetSubnetOptions(options);
		}

		public IpRange(string id, IPAddress fromIn, IPAddress toExcluded, RangeOptions options) : this(id, new Address(fromIn), new Address(toExcluded), options)
		{
		}

		/// <summary>
		/// An inverted pair is swapped rather than rejected, so (b, a) yields the same bounds as
		/// (a, b).
		/// </summary>
		public IpRange(string id, Address fromIn, Address toExcluded, RangeOptions options)
		{
			this.Id = id ?? Guid.NewGuid().ToString();

			if (Address.Comparer.Default.Compare(fromIn, toExcluded) > 0)
			{
				//revert inverted range
				this.ToExcluded = fromIn;
				this.FromIncluded = toExcluded;
			}
			else
			{
				this.ToExcluded = toExcluded;
				this.FromIncluded = fromIn;
			}
			this.AddressesCount = ((int)IPAddressHelpers.GetHostCountBetween(this.FromIncluded.Ip, this.ToExcluded.Ip)) - 1;
			this.SetSubnetOptions(options);
		}

		public IpRange(string id, IPAddress host, RangeOptions options) : this(id, new Address(host), options)
		{
		}

		public IpRange(string id, Address host, RangeOptions options)
		{
			this.Id = id ?? Guid.NewGuid().ToString();
			this.FromIncluded = host;
			this.ToExcluded = GetIpFromIndex(1, host);
			this.AddressesCount = 1;
			this.SetSubnetOptions(options);
		}

		/// <summary>
		/// Only the upper bound is checked here; negative indexes are rejected by the static
		/// overload.
		/// </summary>
		public Address GetIpFromIndex(int idx)
		{
			if (idx >= this.AddressesCount) ThrowHelper.ThrowArgumentOutOfRangeException(nameof(idx), $"Index must be < {this.AddressesCount}, but was {idx}");
			return GetIpFromIndex(idx, this.FromIncluded);
		}

		private static Address GetIpFromIndex(int idx, Address from)
		{
			if (from.Ip.AddressFamily == AddressFamily.InterNetworkV6)
				throw new NotImplementedException("IPV6 is not supported.");
			if (idx < 0)
				throw new ArgumentOutOfRangeException(nameof(idx), "must be > 0 and is " + idx);

			int nbOverheads;
			byte lastByte = AddRotate(from.Bytes[3], idx, out nbOverheads, 0, 254);
			byte thirdByte = AddRotate(from.Bytes[2], nbOverheads, out nbOverheads);
			byte secondByte = AddRotate(from.Bytes[1], nbOverheads, out nbOverheads);
			byte firstByte = AddRotate(from.Bytes[0], nbOverheads, out nbOverheads);

			if (nbOverheads > 0)
				throw new ArgumentOutOfRangeException(nameof(idx), "index given returns an ip > to 255.255.255.254");

			return new Address(new byte[] { firstByte, secondByte, thirdByte, lastByte });
		}

		/// <summary>
		/// This is a half-open numeric test on AddressLong. Any address ending in .255 is refused
		/// outright, matching the stepping rule that never produces such addresses.
		/// </summary>
		public bool Contains(Address ip)
		{
			//only internally used for IPV4.
			return ip.Bytes[3] != 255 && this.FromIncluded.AddressLong <= ip.AddressLong && ip.AddressLong < this.ToExcluded.AddressLong;
		}

		public bool Contains(IPAddress ip)
		{
			return this.Contains(new Address(ip));
		}

		/// <summary>
		/// Adds operand to src in the cyclic range minVal..maxVal and reports the number of wraps
		/// in nbOverheads, which the caller feeds into the next byte. Example with 0..255: src 200
		/// plus operand 600 gives bigVal 800 and overhead 545; subtracting 256 twice leaves 33, so
		/// there are 3 wraps and the result is 32 (800 = 3*256 + 32).
		/// </summary>
		private static byte AddRotate(byte src, int operand, out int nbOverheads, byte minVal = 0, byte maxVal = 255)
		{
			int range = (maxVal - minVal) + 1;
			int bigVal = src + operand;
			nbOverheads = 0;
			if (bigVal <= maxVal)
				return (byte)bigVal;
			int overheadOperand = bigVal - maxVal;
			nbOverheads = 1;
			while (overheadOperand > range)
			{
				nbOverheads++;
				overheadOperand -= range;
			}
			return (byte)((overheadOperand + minVal) - 1);
		}

		public bool HasTag(string tag)
		{
			return this.Tags != null && this.Tags.Contains(tag);
		}

		/// <summary>
		/// Builds a new options object but shares the CustomSnmpKeys set and the Tags list by
		/// reference. IsBlackList comes from the argument, not from IsExcluded.
		/// </summary>
		public RangeOptions ExportOptions(bool isBlackList)
		{
			return new RangeOptions()
			{
				Id = this.Id,
				CustomSnmpKeys = this.CustomSnmpKeys,
				Name = this.Name,
				Description = this.Description,
				GeoSite = this.GeoSite,
				Tags = this.Tags,
				LocationId = this.LocationId,
				IsBlackList = isBlackList
			};
		}

		/// <summary>
		/// Null options leave the range untouched. Otherwise each copied field replaces the current
		/// value even when null, IsExcluded follows IsBlackList, and options.Id is not read.
		/// </summary>
		public void SetSubnetOptions(RangeOptions options)
		{
			if (options == null)
				return;

			this.Name = options.Name;
			this.Description = options.Description;
			this.GeoSite = options.GeoSite;
			this.CustomSnmpKeys = options.CustomSnmpKeys;
			this.Tags = options.Tags;
			this.LocationId = options.LocationId;
			this.IsExcluded = options.IsBlackList;
		}

		/// <summary>
		/// Options are always packed with IsBlackList false, so after JsonUnpack the range has
		/// IsExcluded false. Mask is not written.
		/// </summary>
		public JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			var json = new JsonObject();
			json.Add(nameof(this.Id), this.Id);
			json.Add(nameof(this.FromIncluded), this.FromIncluded.ToString());
			json.Add(nameof(this.ToExcluded), this.ToExcluded.ToString());
			json.Add("Options", JsonValue.FromValue(this.ExportOptions(false)));
			return json;
		}

		/// <summary>
		/// Prefers explicit FromIncluded/ToExcluded strings and falls back to a Mask entry; with
		/// neither it throws InvalidOperationException. The address count is always recomputed from
		/// the bounds, with includeFromValue false.
		/// </summary>
		public void JsonUnpack(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var o = value.AsObject();

			string rangeFrom = o.Get<string>(nameof(this.FromIncluded));
			string rangeTo = o.Get<string>(nameof(this.ToExcluded));
			if (!string.IsNullOrEmpty(rangeFrom) && !string.IsNullOrEmpty(rangeTo))
			{
				this.FromIncluded = new Address(rangeFrom);
				this.ToExcluded = new Address(rangeTo);
			}
			else
			{
				string mask = o.Get<string>(nameof(this.Mask));
				if (string.IsNullOrEmpty(mask))
					throw new InvalidOperationException("no-range");
				IPAddressHelpers.DecodeIPRange(mask, out IPAddress from, out IPAddress to, nonExclusiveAddresses: false);

				this.FromIncluded = new Address(from);
				this.ToExcluded = GetIpFromIndex(1, new Address(to));
			}

			// Unlike the constructors, a missing Id is left null here.
			this.Id = o.Get<string>(nameof(this.Id));
			this.SetSubnetOptions(o.Get<RangeOptions>("Options"));
			this.AddressesCount = ((int)IPAddressHelpers.GetHostCountBetween(this.FromIncluded.Ip, this.ToExcluded.Ip, includeFromValue: false)) - 1;
		}
	}
}
