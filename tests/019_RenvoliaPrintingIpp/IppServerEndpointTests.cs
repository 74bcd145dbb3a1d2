/*
 * Checks IppServerEndpoint. ComputeUri builds a URI from the endpoint's scheme, host and port plus
 * a path and an optional query, and IsSameEndpoint compares a URI's scheme, host and port with
 * those of the endpoint.
 */
using System;
using Renvolia.Printing.Ipp.Server;
using Xunit;

namespace Renvolia.Tests.Printing.Ipp
{
	/// <summary>The printer and job URIs that an endpoint of the IPP server gives, and how it recognizes them</summary>
	public class IppServerEndpointTests
	{
		[Fact]
		public void The_Default_Port_Of_A_Scheme_Is_Left_Out_And_Others_Are_Kept()
		{
			// CreateIpp is given no port here, and the URI carries none.
			Assert.Equal("ipp://127.0.0.1/ipp/printers/lab1", IppServerEndpoint.CreateIpp("IPP", "127.0.0.1").ComputeUri("/ipp/printers/lab1").ToString());
			// 631 is not http's default port, 80, so it is kept; the query follows after "?".
			Assert.Equal("http://127.0.0.1:631/ipp/jobs/7?x=1", IppServerEndpoint.CreateHttp("HTTP", "127.0.0.1", 631).ComputeUri("/ipp/jobs/7", "x=1").ToString());
			// The IPv6 host is written in brackets, followed by the port.
			Assert.Equal("ipps://[::1]:8443/ipp", IppServerEndpoint.CreateIpps("IPPS", "::1", 8443).ComputeUri("/ipp").ToString());
		}

		[Fact]
		public void An_Endpoint_Recognizes_Its_Scheme_Host_And_Port()
		{
			var endpoint = IppServerEndpoint.CreateHttp("HTTP", "LocalHost", 8631);

			// The host matches regardless of case: LocalHost equals localhost.
			Assert.True(endpoint.IsSameEndpoint(new Uri("http://localhost:8631/ipp/printers/lab1")));
			Assert.False(endpoint.IsSameEndpoint(new Uri("http://localhost:8632/ipp/printers/lab1")));
			// Only the scheme differs here, and that alone makes the endpoint different.
			Assert.False(endpoint.IsSameEndpoint(new Uri("https://localhost:8631/ipp/printers/lab1")));
		}
	}
}
