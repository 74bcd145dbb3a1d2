/*
 * Turns an encoded subnet string into a list of IpRange objects. SubnetParser.ParseSubnetSyntax
 * calls back once per parsed range, and each callback appends a range built by
 * HandleParsedSubnetResult, so the lists fill in parse order and are complete only once the parse
 * call returns. The overloads taking a SubnetDescription also copy its name, description,
 * communities and tags onto each range. The counting methods split ranges by IsExcluded before
 * passing them to Subnet for the address count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Monitoring.Common.Models.Subnets;
using Renvolia.Monitoring.Core.Test.BusinessLogic;
using Renvolia.Monitoring.ExpertSystem;

namespace Renvolia.Monitoring.Common.Utils.Subnets
{
	public static class RangeGenerator
	{
		public static List<IpRange> ComputeRange(string subnetRange)
		{
			List<IpRange> ranges = new List<IpRange>();

			// Each parsed piece becomes one IpRange; no subnet options are attached here, only the
			// IsBlackList flag.
			SubnetParser.ParseSubnetSyntax(
				subnetRange,
				parsedRange => ranges.Add(
					HandleParsedSubnetResult(parsedRange.Begin, parsedRange.End, parsedRange.Substract)));

			return ranges;
		}

		public static List<IpRange> ComputeRange(SubnetDescription subnet)
		{
			var ranges = new List<IpRange>();
			Action<(HostIpAddress Begin, HostIpAddress End, bool Substract)> onSubnetParse = (parsedRange) => {
				ranges.Add(HandleParsedSubnetResult(parsedRange.Begin, parsedRange.End, parsedRange.Substract));
			};
			var rangeOptions = new RangeOptions() {
				Name = subnet.Name,
				Description = subnet.Description,
				GeoSite = null,
				CustomSnmpKeys = subnet.Communities,
				Tags = subnet.Tags?.ToList(),
			};
			// Options are applied only after this call returns, because the callback fills ranges
			// during parsing.
			SubnetParser.ParseSubnetSyntax(subnet.EncodedRange, onSubnetParse);
			foreach (var r in ranges)
			{
				// The one rangeOptions object is reused; its Id is set to the current range's Id
				// before each SetSubnetOptions call.
				rangeOptions.Id = r.Id;
				r.SetSubnetOptions(rangeOptions);
			}
			return ranges;
		}

		public static List<IpRange> ComputeRanges(List<SubnetDescription> subnets)
		{
			List<IpRange> ranges = new();
			List<IpRange> allRanges = new();
			Action<(HostIpAddress Begin, HostIpAddress End, bool Substract)> onSubnetParse = (parsedRange) => {
				ranges.Add(HandleParsedSubnetResult(parsedRange.Begin, parsedRange.End, parsedRange.Substract));
			};

			foreach (var subnet in subnets)
			{
				var rangeOptions = new RangeOptions()
				{
					Name = subnet.Name,
					Description = subnet.Description,
					GeoSite = null,
					CustomSnmpKeys = subnet.Communities,
					Tags = subnet.Tags?.ToList(),
				};
				// The shared buffer is cleared for each subnet, so options reach only that
				// subnet's ranges; AddRange copies the references into allRanges before the next
				// Clear.
				ranges.Clear();
				SubnetParser.ParseSubnetSyntax(subnet.EncodedRange, onSubnetParse);
				foreach (var r in ranges)
				{
					rangeOptions.Id = r.Id;
					r.SetSubnetOptions(rangeOptions);
				}

				allRanges.AddRange(ranges);
			}

			return allRanges;
		}

		/// <summary>
		/// Parses the same way as ComputeRange but attaches no options, since only the count is
		/// used.
		/// </summary>
		public static long GetTotalIpAddress(SubnetDescription subnetDescription)
		{
			List<IpRange> ranges = new();
			Action<(HostIpAddress Begin, HostIpAddress End, bool Substract)> onSubnetParse = (parsedRange) => {
				ranges.Add(HandleParsedSubnetResult(parsedRange.Begin, parsedRange.End, parsedRange.Substract));
			};
			SubnetParser.ParseSubnetSyntax(subnetDescription.EncodedRange, onSubnetParse);

			return GetTotalIpAddress(ranges);
		}

		/// <summary>
		/// Returns total IP address with the given ranges <paramref name="ranges"/>
		/// </summary>
		/// <param name="ranges">The list of <see cref="IpRange">IP ranges</see>.</param>
		public static long GetTotalIpAddress(List<IpRange> ranges)
		{
			var workingRanges = ranges.Where(r => !r.IsExcluded);
			var excludedRanges = ranges.Where(r => r.IsExcluded);

			var sub = new Subnet(workingRanges, excludedRanges, 0);
			return sub.AddressCount;
		}

		private static IpRange HandleParsedSubnetResult(HostIpAddress begin, HostIpAddress end, bool substract)
		{
			// Each range gets a fresh Guid id, end.Next() is passed instead of end, and substract
			// becomes IsBlackList.
			return new IpRange(
				Guid.NewGuid().ToString(),
				begin.ToAddress(),
				end.Next().ToAddress(),
				new RangeOptions { IsBlackList = substract });
		}
	}
}
