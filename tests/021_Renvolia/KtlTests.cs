/*
 * Checks the shared helpers the parts rely on: device URLs, XML configuration access through KTL
 * and its extensions, wildcard and time filters, text and number formatting, binary buffers,
 * timers, caches, task continuations and the circuit breaker. Each test builds its input in
 * memory. The cache test uses a ManualTimeProvider, so expiry follows the time the test advances
 * rather than the wall clock. Load is the only shared piece: it parses a literal and hands back
 * its root element.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Net;
using Renvolia.Collections.Caching;
using Renvolia.IO;
using Renvolia.Integration;
using Renvolia.Networking;
using System.Threading.Tasks;
using Renvolia.Threading.Tasks;
using Renvolia.Serialization;
using Renvolia.Text;
using Renvolia.Time.Testing;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Xunit;

namespace Renvolia.Tests.Tools
{
	/// <summary>Rules of the shared toolkit (KTL, HiPerfTimer, ExceptionExtensions, BinaryWriteBuffer, CircuitBreaker) that the parts rely on</summary>
	public class KtlTests
	{
		private static XmlElement Load(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		[Fact]
		public void Device_Url_Leaves_Out_The_Default_Port_Of_Its_Scheme()
		{
			// The http default port is not implied, so 50001 stays in the URL, while 443 is
			// dropped for https; an IPv6 host is bracketed and a null path gives a single slash.
			Assert.Equal("http://mfp1:50001/OpenAPI", new KmDeviceAddress("mfp1", false).Url);
			Assert.Equal("https://mfp1/OpenAPI", new KmDeviceAddress("mfp1", 443, true).Url);
			Assert.Equal("http://[fe80::1]:8080/", KTL.FormatHttpUrl("fe80::1", false, 8080, null));
		}

		[Fact]
		public void RegexChain_Reads_The_Value_And_Param_Of_Each_Rule()
		{
			// "document" matches the pass rule's ^doc, so that rule's value and param come back;
			// "tmpfile" matches the fail rule, which gives no match even though that rule carries
			// a value.
			var chain = new RegexChain("test", Load("<chain><fail value='x'>^tmp</fail><pass value='A4' param='p'>^doc</pass></chain>"));

			var match = chain.Find("document");
			Assert.True(match.IsMatch);
			Assert.Equal("A4", match.Value);
			Assert.Equal("p", match.Parameter);
			Assert.False(chain.Find("tmpfile").IsMatch);
		}

		[Fact]
		public void Config_Nodes_Are_Read_Created_And_Removed()
		{
			var root = Load("<queue id='q1'><enabled>yes</enabled><port>abc</port><name>Hall</name></queue>");

			// "yes" reads as true, and the non-numeric "abc" falls back to the default 9100
			// instead of throwing.
			Assert.True(root.GetTagBool("enabled"));
			Assert.Equal(9100, root.GetTagInt("port", 9100));
			Assert.Null(root.GetTag("missing"));
			Assert.Equal("q1", KTL.GetAttribute(root, "id", "?"));

			// an existing node takes the given text, a missing path is created with it
			root.CreateNodeIfMissing("name", "Other");
			// The intermediate device and snmp elements are created on the way.
			root.CreateNodeIfMissing("device/snmp/community", "public");
			Assert.Equal("Other", root.GetTag("name"));
			Assert.Equal("public", KTL.GetTag(root, "device/snmp/community"));

			var date = new DateTime(2024, 2, 29, 13, 45, 0, DateTimeKind.Utc);
			root.SetAttribute("item-modified-utc", date);
			// A missing attribute reads as 0, so the version becomes 1.
			root.SetAttribute("item-version", root.GetAttributeLong("item-version") + 1);
			Assert.Equal(date, root.GetAttributeDate("item-modified-utc", DateTime.MinValue));
			Assert.Equal(1, root.GetAttributeInt("item-version"));

			// Removing device/snmp drops its child too; the root still differs from a bare queue
			// because its other elements and attributes remain.
			Assert.True(KTL.RemoveNodeIfFound(root, "device/snmp"));
			Assert.False(root.NodeExists("device/snmp/community"));
			Assert.False(KTL.DeepEquals(root, Load("<queue id='q1'/>"), true));
		}

		[Fact]
		public void Ids_That_Would_Break_An_XPath_Are_Refused()
		{
			// A hyphenated id passes. A quote is refused, with the optional second argument
			// reported as ParamName, and so is an empty id.
			KTL.CheckIsValidXmlId("password-encryption");
			var e = Assert.Throws<ArgumentException>(() => KTL.CheckIsValidXmlId("x' or '1'='1", "directory"));
			Assert.Equal("directory", e.ParamName);
			Assert.Throws<ArgumentException>(() => KTL.CheckIsValidXmlId(""));
		}

		[Fact]
		public void Wildcards_And_Ranges_Match_As_Filters_Expect()
		{
			// The third argument ignores case: * and % cover any run and ? one character; "5.40"
			// does not match "5.4", so a pattern without a wildcard is not treated as a prefix.
			Assert.True(KTL.Like("5.4.2", "5.4.*", true));
			Assert.False(KTL.Like("5.40", "5.4", true));
			Assert.True(KTL.WildcardMatch("REPORT.PDF", "*.pdf", true));
			Assert.False(KTL.WildcardMatch("REPORT.PDF", "*.pdf", false));
			Assert.True(KTL.LikeAny(new[] { "users", "admins" }, "adm?ns", true));
			Assert.True(KTL.LikeAny(new[] { "CN=Print Admins,OU=Groups" }, "%admins%", true));

			// Ranges are whole hours, with or without h: the start hour is inside and the end hour
			// is not, so 7:59 and 20:00 fall outside while 8:00 and 14:30 are in.
			Assert.False(KTL.TimeIsInRange(new DateTime(2024, 1, 1, 7, 59, 0), "8h-20h"));
			Assert.True(KTL.TimeIsInRange(new DateTime(2024, 1, 1, 8, 0, 0), "8-22"));
			Assert.False(KTL.TimeIsInRange(new DateTime(2024, 1, 1, 20, 0, 0), "8h-12h,14h-20h"));
			Assert.True(KTL.TimeIsInRange(new DateTime(2024, 1, 1, 14, 30, 0), "8h-12h,14h-20h"));
			// The day tested is a Monday, which the list names.
			Assert.True(KTL.WeekDayIsAny(new DateTime(2024, 1, 1), "sat,mon"));

			// With true, the listed pages 2, 4 and 5 come back false and pages 1, 3 and 6 true,
			// over a six-page document.
			Assert.Equal(new[] { true, false, true, false, false, true }, KTL.DecodeWordPages("2, 4-5", 6, true));
		}

		[Fact]
		public void Date_Periods_Resolve_Relative_To_Now()
		{
			var now = new DateTime(2024, 3, 14, 10, 30, 0); // a Thursday

			// From a Thursday in March of a leap year, lastmonth runs from the first to the 29th
			// of February, and thisweek starts on the Monday three days earlier; an unknown period
			// name returns false.
			Assert.True(KTL.DatePeriod2FromTo("lastmonth", now, true, out var from, out var to));
			Assert.Equal(new DateTime(2024, 2, 1), from);
			Assert.Equal(new DateTime(2024, 2, 29), to.Date);
			Assert.True(KTL.DatePeriod2FromTo("thisweek", now, true, out from, out _));
			Assert.Equal(new DateTime(2024, 3, 11), from);
			Assert.False(KTL.DatePeriod2FromTo("fortnight", now, true, out _, out _));

			// "last" with "1M" spans one month back up to now; an empty end gives
			// DateTime.MaxValue, and a start that is not a date throws FormatException.
			KTL.Date2FromTo("last", "1M", now, true, out from, out to);
			Assert.Equal(new DateTime(2024, 2, 14, 10, 30, 0), from);
			Assert.Equal(now, to);
			KTL.Date2FromTo("2024-01-05", "", now, true, out from, out to);
			Assert.Equal(new DateTime(2024, 1, 5), from);
			Assert.Equal(DateTime.MaxValue, to);
			Assert.Throws<FormatException>(() => KTL.Date2FromTo("not a date", "2024-01-05", now, true, out _, out _));
			// The same day is kept with its time set to 23:59:59.
			Assert.Equal(new DateTime(2024, 3, 14, 23, 59, 59), KTL.Time2359(now));
		}

		[Fact]
		public void Text_And_Numbers_Keep_Their_Format()
		{
			var secret = "p@ss w0rd!";
			// The output differs from the input, stays within printable ASCII and decodes back to
			// it.
			var hidden = KTL.BakaEncrypt(secret);
			Assert.NotEqual(secret, hidden);
			Assert.All(hidden.ToCharArray(), c => Assert.InRange(c, ' ', '~'));
			Assert.Equal(secret, KTL.BakaDecrypt(hidden));

			// The 0x prefix and lower-case digits are accepted, so 0x1f2 gives 498; Hex pads 255
			// to four upper-case digits.
			Assert.Equal(0x1F2L, KTL.HexDecode("0x1f2"));
			Assert.Equal("00FF", KTL.Hex(255, 4));
			// Starting at index 1, three bytes are written in groups of two: a space separates
			// bytes inside a group and | separates groups.
			Assert.Equal("0A 0B|0C", KTL.HexEncode(new byte[] { 9, 10, 11, 12 }, 1, 3, 2, " ", "|"));
			// Sizes count in 1024s: 1536 bytes is 1.5 KB, and 10 MB is 10485760.
			Assert.Equal("1.5 KB", KTL.FormatSize(1536));
			Assert.Equal(10L * 1024 * 1024, KTL.ToSize("10 MB", 0));
			// The domain part is dropped, the dot becomes a space and each part is capitalised.
			Assert.Equal("Jean Dupond", KTL.FullNamize(@"ACME\jean.dupond"));
			// Zero counts as not set, so 3 wins over 0, and null with 0 stays null.
			Assert.Equal(3, KTL.LowestNotZero(0, 3));
			Assert.Null(KTL.LowestNotZero(null, 0));
			Assert.Equal("00012", KTL.Pad(12, 5));
			Assert.Equal(0x3412, KTL.Swap16(0x1234));
		}

		[Fact]
		public void Binary_Buffer_Grows_And_Writes_Big_Endian()
		{
			// A two-byte capacity grows to hold seven bytes; the 16-bit value goes high byte
			// first, and each character of the string is written as one byte.
			var buffer = new BinaryWriteBuffer(2);
			buffer.WriteByte(0x01);
			buffer.WriteInt16BE(0x0203);
			buffer.WriteMagicString("\u0002lp\n");
			Assert.Equal(new byte[] { 1, 2, 3, 2, (byte) 'l', (byte) 'p', 10 }, buffer.GetBytes());

			// an exactly sized buffer is sent whole, so it must not grow
			var exact = new BinaryWriteBuffer(3);
			exact.WriteMagicString("abc");
			Assert.Equal(3, exact.Buffer.Length);

			buffer.Reset();
			// Skip reserves room and returns the offset where it starts, so a value can be written
			// there later.
			int at = buffer.Skip(2);
			Assert.Equal(0, at);
			Assert.Equal(2, buffer.Position);
		}

		[Fact]
		public void Timer_And_Exceptions_Follow_Their_Callers_Rules()
		{
			// ToTimestamp and GetDuration undo each other to within a millisecond, and UtcNowTicks
			// stays within a second of DateTime.UtcNow.
			Assert.InRange(HiPerfTimer.GetDuration(HiPerfTimer.ToTimestamp(TimeSpan.FromSeconds(1))).TotalMilliseconds, 999, 1001);
			Assert.Equal("250 ms", HiPerfTimer.FormatDurationMs(HiPerfTimer.ToTimestamp(TimeSpan.FromMilliseconds(250)), 1));
			Assert.InRange(HiPerfTimer.UtcNowTicks - DateTime.UtcNow.Ticks, -TimeSpan.TicksPerSecond, TimeSpan.TicksPerSecond);

			// IsFatalError looks inside an AggregateException, and Unwrap returns its inner
			// exception.
			Assert.True(new AggregateException(new OutOfMemoryException()).IsFatalError());
			Assert.False(new IOException().IsFatalError());
			Assert.True(new NullReferenceException().IsLikelyBug());
			Assert.False(new IOException().IsLikelyBug());
			Assert.IsType<TimeoutException>(new AggregateException(new TimeoutException()).Unwrap());
		}

		[Fact]
		public void Config_Texts_Convert_Back_To_Their_Values()
		{
			var date = new DateTime(2024, 2, 29, 13, 45, 7);
			// Dates are written as 14 digits, year first, and parse back. An 8-digit date parses
			// to midnight, bad digits give the default, and a bad text with no default throws.
			Assert.Equal("20240229134507", date.ToDateTimeString());
			Assert.Equal(date, StringConverters.ParseDateTime(date.ToDateTimeString()));
			Assert.Equal(new DateTime(2024, 2, 1), StringConverters.ParseDateTime("20240201", DateTime.MaxValue));
			Assert.Equal(DateTime.MaxValue, StringConverters.ParseDateTime("2024XX01", DateTime.MaxValue));
			Assert.Throws<FormatException>(() => StringConverters.ParseDateTime("soon"));

			// Conversions do not trim, so " x" gives null and "12a" the default; "Yes" reads as
			// true whatever its case, and "maybe" falls back to the default.
			Assert.Null(" x".ToInt32());
			Assert.Equal(-1, StringConverters.ToInt32("12a", -1));
			Assert.True("Yes".ToBoolean(false));
			Assert.True("maybe".ToBoolean(true));
			Assert.Equal(1.5, StringConverters.ToDouble("1.5"));

			// %data% maps to the data folder under the application path.
			Assert.Equal(Path.Combine(PathEnv.ApplicationPath, "data", "x.json"), PathEnv.MapPath("%data%/x.json"));
		}

		[Fact]
		public void Urls_And_Addresses_Are_Encoded_And_Matched()
		{
			// Space, &, = and / are escaped, and é becomes its two UTF-8 bytes; Decode also takes
			// + as a space.
			Assert.Equal("a%20b%26c%3Dd%2F%C3%A9", UrlEncoding.EncodeData("a b&c=d/\u00e9"));
			Assert.Equal("a b&c=d/\u00e9", UrlEncoding.Decode("a+b%26c%3Dd%2F%C3%A9"));
			Assert.Equal("x%2Fy", UrlEncoding.EncodePath("x/y"));
			// The leading ? is skipped, keys are found regardless of case, and values are decoded.
			var args = UrlEncoding.ParseQueryString("?Ref=CMD%2042&Auto=XXX");
			Assert.Equal("CMD 42", args["ref"]);

			// With nonExclusiveAddresses false, the network and broadcast addresses of the /24 are
			// left out, leaving 254 hosts counted inclusively.
			IPAddressHelpers.DecodeIPRange("192.168.1.0/24", out var from, out var to, nonExclusiveAddresses: false);
			Assert.Equal(IPAddress.Parse("192.168.1.1"), from);
			Assert.Equal(IPAddress.Parse("192.168.1.254"), to);
			Assert.Equal(254, IPAddressHelpers.GetHostCountBetween(from, to));
			// Ranges are separated by ;, a * covers a whole octet, and an a-b range ends at b, so
			// an address above that end is outside.
			Assert.True(IPAddressHelpers.IPMatchRange("10.0.3.7", "192.168.0.0/16;10.0.*.*"));
			Assert.False(IPAddressHelpers.IPMatchRange("10.1.3.7", "10.0.0.1-10.0.255.255"));
			Assert.False(IPAddressHelpers.IsValidIP("10.1"));
			// Colon-separated lower-case MAC text comes back dash-separated in upper case.
			Assert.Equal("00-1A-2B-3C-4D-5E", IPAddressHelpers.MACAddressToString(IPAddressHelpers.StringToMACAddress("00:1a:2b:3c:4d:5e")));
		}

		[Fact]
		public void Dns_Cache_Keeps_Names_Until_They_Expire_Or_Are_Forgotten()
		{
			// Names match regardless of case, for ForgetAbout as well as for lookup.
			var dns = new DnsCache(TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(5));
			dns.UpdateDnsToIp("Printer1", "10.0.0.5", false);
			Assert.True(dns.TryLookupDns("printer1", false, out var ip));
			Assert.Equal("10.0.0.5", ip);
			dns.ForgetAbout("PRINTER1");
			Assert.False(dns.TryLookupDns("printer1", false, out _));

			var clock = new ManualTimeProvider(new DateTime(2024, 1, 1, 8, 0, 0));
			// Entry a expires 10 minutes after its last use, and b 1 minute after it is set. At
			// minute 8, Check slides a to minute 18, so Get still returns it at 16. Entry b
			// expired at minute 1, but DataRetention keeps its value for Peek until Scrape removes
			// it.
			var cache = new DynamicCache<string>(TimeSpan.FromMinutes(10), DynamicCacheOptions.SlidingExpiration | DynamicCacheOptions.DataRetention, null, clock);
			cache.Set("a", "1");
			cache.Set("b", "2", TimeSpan.FromMinutes(1));
			clock.Advance(TimeSpan.FromMinutes(8));
			Assert.True(cache.Check("a", out _));
			clock.Advance(TimeSpan.FromMinutes(8));
			Assert.Equal("1", cache.Get("a"));
			Assert.False(cache.IsValid("b"));
			Assert.Equal("2", cache.Peek("b"));
			Assert.Equal(new[] { "b" }, cache.GetExpiredKeys());
			Assert.Equal(1, cache.Scrape());
			Assert.Null(cache.Peek("b"));
		}

		[Fact]
		public void Continuations_Hand_Failures_To_Their_Handler()
		{
			Exception seen = null;
			var failed = Task.Run(new Func<int>(() => throw new InvalidOperationException("boom")));
			// Catch hands the handler the original exception, not an AggregateException.
			failed.Catch(e => seen = e).AwaitCompletion();
			Assert.IsType<InvalidOperationException>(seen);

			// Then passes a failure through with its own type and applies to a result; a handler
			// that throws fails the continuation with its own exception.
			Assert.Throws<InvalidOperationException>(() => failed.Then(x => x + 1).AwaitResult());
			Assert.Equal(42, Task.FromResult(41).Then(x => x + 1).AwaitResult());
			Assert.Throws<IOException>(() => failed.Catch(e => throw new IOException("wrapped", e)).AwaitCompletion());
		}

		[Fact]
		public void Every_Handler_Of_A_Circuit_Breaker_Hears_It_Trip_And_Close()
		{
			var breaker = new CircuitBreaker("directory") { ThresholdError = 2 };
			int failed = 0, closed = 0;
			breaker.BreakerFailed += (_, _) => Interlocked.Increment(ref failed);
			breaker.BreakerFailed += (_, _) => Interlocked.Increment(ref failed);
			breaker.BreakerClosed += (_, _) => Interlocked.Increment(ref closed);
			breaker.BreakerClosed += (_, _) => Interlocked.Increment(ref closed);

			for (int i = 0; i < 2; i++)
			{
				// With failedByDefault true, a request disposed without success counts as failed,
				// and two failures reach ThresholdError and open the breaker.
				using (breaker.CreateNewRequest(failedByDefault: true)) { }
			}
			Assert.Equal(CircuitBreakerStatus.OpenedAfterFailure, breaker.Status);
			breaker.Reconnect("back online");
			Assert.Equal(CircuitBreakerStatus.Closed, breaker.Status);
			// Each of the two handlers of each event must run once. The counts are polled because
			// the test allows the handlers to run after Reconnect returns.
			Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref failed) == 2 && Volatile.Read(ref closed) == 2, TimeSpan.FromSeconds(10)));
		}
	}
}
