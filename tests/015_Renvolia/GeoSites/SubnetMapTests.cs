/*
 * Checks SubnetMap<string>: a lookup of an IPv4 address returns every value whose subnet, range or
 * single address holds it, with the bounds of the span where exactly those values apply; reversed
 * ranges map nothing and IPv6 is not mapped.
 */
using System.Net;
using Renvolia.Watchdoc.GeoSites;
using Xunit;

namespace Renvolia.Tests.Watchdoc.GeoSites
{
	/// <summary>The geographic sites find the site of a client from its IPv4 address through a SubnetMap</summary>
	public class SubnetMapTests
	{
		[Fact]
		public void An_Address_Finds_The_Sites_Of_The_Subnets_That_Hold_It()
		{
			var map = new SubnetMap<string>();
			map.AddSubnet("10.1.0.0/16", "paris");
			map.AddSubnet("10.1.2.0/24", "paris-floor2");
			map.Add(IPAddress.Parse("10.9.9.9"), "lyon");

			var (begin, end, values) = map.Lookup(IPAddress.Parse("10.1.2.3"));
			Assert.Equal(new[] { "paris", "paris-floor2" }, values);
			Assert.Equal(IPAddress.Parse("10.1.2.0"), begin);
			Assert.Equal(IPAddress.Parse("10.1.3.0"), end);

			Assert.Equal(new[] { "paris" }, map.Lookup(IPAddress.Parse("10.1.200.1")).Values);
			Assert.Equal(new[] { "lyon" }, map.Lookup(IPAddress.Parse("10.9.9.9")).Values);
			Assert.Empty(map.Lookup(IPAddress.Parse("10.9.9.10")).Values);
			Assert.False(map.TryLookup(IPAddress.Parse("192.168.0.1"), out _, out _, out _));
		}

		[Fact]
		public void A_Reversed_Range_Is_Ignored_And_IPv6_Is_Not_Mapped()
		{
			var map = new SubnetMap<string>();
			// Begin lies above end, so nothing is added.
			map.AddRange(IPAddress.Parse("10.0.0.20"), IPAddress.Parse("10.0.0.10"), "reversed");

			Assert.Empty(map.Lookup(IPAddress.Parse("10.0.0.15")).Values);
			Assert.False(map.TryLookup(IPAddress.IPv6Loopback, out _, out _, out _));
			// Adding an IPv6 address throws, while looking one up only returns false.
			Assert.Throws<System.NotSupportedException>(() => map.Add(IPAddress.IPv6Loopback, "v6"));
		}
	}
}
