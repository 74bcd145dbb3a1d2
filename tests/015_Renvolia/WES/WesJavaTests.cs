/*
 * Unit tests that need no server. The properties compiler turns message paths into Java property
 * keys and writes escaped values in Latin-1. The parser reads such text back into ordered key and
 * value pairs. Device errors map to .NET exceptions. The status store forgets entries by age,
 * measured on a clock that the test moves by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using NodaTime;
using Renvolia.WES;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Xunit;

namespace Renvolia.Tests.WES.Java
{
	/// <summary>The language pack that a Java device downloads as a properties file, the properties files that the server reads back, the errors that a device answers, and the spool statuses a device session keeps</summary>
	public class WesJavaTests
	{
		[Fact]
		public void Language_Pack_Is_Served_As_A_Latin1_Properties_File()
		{
			var messages = new Dictionary<string, string>
			{
				["wes/login/title"] = "Connexion générale",
				["wes/login/help text"] = "line 1\r\nline 2",
				["wes/scan/folder"] = "\\\\srv\\scans",
				["wes/empty"] = "",
			};

			var data = JavaPropertiesFileCompiler.GenerateProperties(new[] { "Pack: wes" }, messages);

			Assert.Equal(
				"# Pack: wes\r\n"
				+ "\r\nwes.login.title=Connexion g\\u00e9n\\u00e9rale\r\n"
				+ "\r\nwes.login.help\\ text=line 1\\\r\n\tline 2\r\n"
				+ "\r\nwes.scan.folder=\\\\\\\\srv\\\\scans\r\n"
				+ "\r\n",
				JavaPropertiesFileCompiler.EncodingLatin1.GetString(data));
		}

		[Fact]
		public void Properties_File_Is_Read_As_Key_Value_Pairs()
		{
			var pairs = JavaPropertiesParser.Parse("# comment\n! other\nserver.url = http://127.0.0.1:8080/\r\nport:5753\n\nflag\nlong=a\\\n  b\n");

			Assert.Equal(new[] { "server.url", "port", "flag", "long" }, pairs.Select(p => p.Key));
			Assert.Equal("http://127.0.0.1:8080/", pairs[0].Value);
			Assert.Equal("5753", pairs[1].Value);
			// A key with no separator gets a null value, not an empty string.
			Assert.Null(pairs[2].Value);
			// The continuation keeps the backslash, writes the break as CRLF and drops the next
			// line's leading spaces.
			Assert.Equal("a\\\r\nb", pairs[3].Value);
		}

		[Fact]
		public void Error_A_Device_Answers_Becomes_The_Matching_Exception()
		{
			Assert.Equal("login", Assert.IsType<ArgumentNullException>(WesError.MissingArgument("login").ToDotNetException()).ParamName);
			Assert.Equal("mode", Assert.IsType<ArgumentException>(WesError.InvalidArgument("mode").ToDotNetException()).ParamName);
			Assert.Equal("AccessDenied : Access is denied", Assert.IsType<SecurityException>(WesError.AccessDenied().ToDotNetException()).Message);
			Assert.Equal("InvalidOperation: \r\nReason: JobNotFound", Assert.IsType<InvalidOperationException>(WesError.JobNotFound("12").ToDotNetException()).Message);
		}

		private sealed class Clock : IClock
		{
			/// <summary>
			/// Starts at a fixed instant; the test moves time by assigning Now.
			/// </summary>
			public Instant Now = Instant.FromUtc(2026, 1, 5, 8, 0);
			public Instant GetCurrentInstant() => this.Now;
		}

		[Fact]
		public void Spool_Status_Is_Forgotten_Once_Older_Than_The_Keep_Duration()
		{
			var clock = new Clock();
			var store = new TempStatusStorer<string, string>(Duration.FromMinutes(10), clock);
			store.StoreLatestStatus("spool-1", "Printing");
			store.StoreLatestStatus("spool-1", "Printed");

			Assert.True(store.TryGetLatestStatus("spool-1", out var status));
			Assert.Equal("Printed", status);

			// Eleven minutes is past the ten-minute keep duration of spool-1's last status.
			clock.Now += Duration.FromMinutes(11);
			store.StoreLatestStatus("spool-2", "Sent");
			// the read that finds the status stale starts the cleanup that drops it
			Assert.True(store.TryGetLatestStatus("spool-1", out _));
			// The read before this one still returned the stale status; by now it is gone.
			Assert.False(store.TryGetLatestStatus("spool-1", out _));
			Assert.True(store.TryGetLatestStatus("spool-2", out status));
			Assert.Equal("Sent", status);
		}
	}
}
