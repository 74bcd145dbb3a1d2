/*
 * AuthTicketManager creates tickets for a user, a device or both, encodes them into tokens bound
 * to a purpose and a data protector, and decodes them again, checking purpose, protector and the
 * time given. AuthTicket.Decode reads the raw layout.
 */
using System;
using System.Security;
using NodaTime;
using Renvolia.Crypto.AuthTickets;
using Renvolia.Memory;
using Renvolia.Web.Hosting.DataProtection;
using Xunit;

namespace Renvolia.Tests.Crypto
{
	public class AuthTicketTests
	{
		/// <summary>
		/// A fixed instant, so that expiry checks do not depend on the clock.
		/// </summary>
		private static readonly Instant Now = Instant.FromUtc(2026, 12, 13, 12, 0);

		// as SingleServer creates its root protector
		private static AuthTicketManager CreateManager(string serverId = "S1") => new AuthTicketManager(() => WatchdocDataProtector.Create(Slice.FromStringUtf8("SINGLE:" + serverId + ":8d4e2b61")));

		[Fact]
		public void Ticket_Is_Issued_Verified_And_Refused_Once_Tampered()
		{
			var manager = CreateManager();
			var ticket = manager.CreateTicket("CORP\\jdoe", "CON-42", Duration.FromMinutes(30), Now);
			ticket.Attributes["scope"] = "print";

			string token = manager.EncodeAuthenticationToken("PrintAPI:Access", ticket);
			var decoded = manager.DecodeAndValidateAuthenticationToken("PrintAPI:Access", token, Now + Duration.FromMinutes(5));
			Assert.Equal(ticket.Serial, decoded.Serial);
			Assert.Equal("CORP\\jdoe", decoded.UserId);
			Assert.Equal("CON-42", decoded.DeviceId);
			Assert.Equal(Now + Duration.FromMinutes(30), decoded.ExpiresAt);
			Assert.Equal("print", decoded.Attributes["scope"]);

			// one character changed anywhere in the token
			for (int i = 0; i < token.Length; i += 7)
			{
				string tampered = token.Substring(0, i) + (token[i] == 'A' ? 'B' : 'A') + token.Substring(i + 1);
				Assert.Throws<SecurityException>(() => manager.DecodeAndValidateAuthenticationToken("PrintAPI:Access", tampered, Now));
			}
		}

		[Fact]
		public void Token_Is_Refused_For_Another_Purpose_Server_Or_Time()
		{
			var manager = CreateManager();
			string token = manager.EncodeAuthenticationToken("PrintAPI:Access", manager.CreateTicket("jdoe", null, Duration.FromMinutes(30), Now));

			Assert.Throws<SecurityException>(() => manager.DecodeAndValidateAuthenticationToken("PrintAPI:Refresh", token, Now));
			Assert.Throws<SecurityException>(() => CreateManager("S2").DecodeAndValidateAuthenticationToken("PrintAPI:Access", token, Now));
			// expired, or issued in the future
			Assert.Throws<SecurityException>(() => manager.DecodeAndValidateAuthenticationToken("PrintAPI:Access", token, Now + Duration.FromMinutes(30)));
			Assert.Throws<SecurityException>(() => manager.DecodeAndValidateAuthenticationToken("PrintAPI:Access", token, Now - Duration.FromSeconds(1)));
			// Garbled and empty tokens both fail with a SecurityException rather than a parse
			// error.
			Assert.Throws<SecurityException>(() => manager.DecodeAndValidateAuthenticationToken("PrintAPI:Access", "8J-YjgA", Now));
			Assert.Throws<SecurityException>(() => manager.DecodeAndValidateAuthenticationToken("PrintAPI:Access", "", Now));

			// a ticket without lifespan never expires
			string forever = manager.EncodeAuthenticationToken("PrintAPI:Access", manager.CreateTicket(null, "CON-42", null, Now));
			// Decoded 3650 days later, the ticket without lifespan still validates and has no
			// ExpiresAt.
			Assert.Null(manager.DecodeAndValidateAuthenticationToken("PrintAPI:Access", forever, Now + Duration.FromDays(3650)).ExpiresAt);
		}

		[Fact]
		public void Ticket_Needs_A_User_Or_A_Device_And_Decodes_Only_Its_Own_Layout()
		{
			var manager = CreateManager();
			// An empty user with no device counts as neither.
			Assert.Throws<InvalidOperationException>(() => manager.CreateTicket("", null, null, Now));

			var bytes = manager.CreateTicket("jdoe", "CON-42", Duration.FromHours(1), Now).Encode();
			Assert.Equal("jdoe", AuthTicket.Decode(bytes).UserId);
			// a trailing byte, a missing byte, another marker
			var writer = new SliceWriter();
			writer.WriteBytes(bytes);
			writer.WriteByte(0);
			Assert.Throws<SecurityException>(() => AuthTicket.Decode(writer.ToSlice()));
			// Decode reads the raw bytes with no protector, yet still refuses any length or start
			// other than its own.
			Assert.Throws<SecurityException>(() => AuthTicket.Decode(bytes.Substring(0, bytes.Count - 1)));
			Assert.Throws<SecurityException>(() => AuthTicket.Decode(bytes.Substring(1)));
		}
	}
}
