/*
 * Checks HttpHeaderCollection. Names match whatever their case and are written as Content-Type is.
 * Values under one name come back comma-joined but are written one line each. A copy changes apart
 * from its original. Denied names and line breaks are refused.
 */
using System;
using System.Text;
using Renvolia.Web;
using Xunit;

namespace Renvolia.Tests.Web
{
	/// <summary>The header collection of requests and responses, and the header block it writes</summary>
	public class HttpHeaderCollectionTests
	{
		[Fact]
		public void Headers_Group_Values_By_Name_And_Write_One_Line_Per_Value()
		{
			var headers = new HttpHeaderCollection(null, false);
			headers.Add("content-type", "text/html");
			headers.Add("Vary", "Accept");
			headers.Add("VARY", "Origin");

			Assert.Equal("Accept,Origin", headers.Get("vary"));
			Assert.Equal(new[] { "Accept", "Origin" }, headers.GetValues("Vary"));

			var builder = headers.AppendTo(new HttpHeadersBuilder(new byte[8]));
			// The written block is far longer than the 8-byte buffer handed in, so this passes
			// only if the builder grows past it.
			Assert.Equal("Content-Type: text/html\r\nVary: Accept\r\nVary: Origin\r\n", Encoding.ASCII.GetString(builder.Bytes, 0, builder.Length));

			// a copy does not share its groups with the original
			var copy = new HttpHeaderCollection(headers);
			copy.Set("Vary", "*");
			Assert.Equal("*", copy.Get("Vary"));
			Assert.Equal("Accept,Origin", headers.Get("Vary"));
		}

		[Fact]
		public void Denied_Headers_And_Line_Breaks_Are_Refused()
		{
			var headers = new HttpHeaderCollection(new[] { "Content-Length" }, false);
			// Denial ignores case: the denied name is Content-Length, the added one
			// content-length.
			Assert.Throws<InvalidOperationException>(() => headers.Add("content-length", "12"));
			Assert.Throws<ArgumentException>(() => headers.Add("X-Test", "a\r\nSet-Cookie: b"));
		}
	}
}
