using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Abstractions.PrintApi.Common;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Abstractions
{
	public class PrintApiTests
	{
		[Fact]
		public void Cloud_Job_Ticket_Is_Read_Under_Its_Wire_Names()
		{
			// The ticket sent with a job, read as the print API reads it before it maps it to the job's settings
			var json = CrystalJson.ParseObject("{ \"version\": \"1.0\", \"print\": { \"color\": { \"type\": \"STANDARD_MONOCHROME\" }, \"duplex\": { \"type\": \"LONG_EDGE\" }, \"copies\": { \"copies\": 3 }, \"margins\": { \"top_microns\": 5000, \"right_microns\": 4000, \"bottom_microns\": 3000 } } }");

			var ticket = json.As<CjtCloudJobTicket>();

			Assert.Equal("1.0", ticket.Version);
			Assert.Equal("STANDARD_MONOCHROME", ticket.Print.Color.Type);
			Assert.Equal("LONG_EDGE", ticket.Print.Duplex.Type);
			Assert.Equal(3, ticket.Print.Copies.Copies);
			Assert.Equal(5000, ticket.Print.Margins.TopMicrons);
			Assert.Equal(4000, ticket.Print.Margins.RightMicrons);
			Assert.Equal(3000, ticket.Print.Margins.BottomMicrons);
			Assert.Null(ticket.Print.Dpi);
		}
	}
}
