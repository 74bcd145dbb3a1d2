/*
 * Checks the text JavaScriptEncoder produces: the bool argument chooses whether the result is
 * wrapped in single quotes, and a null string becomes the literal null.
 */
using Renvolia.Web;
using Xunit;

namespace Renvolia.Tests.Web
{
	public class JavaScriptEncoderTests
	{
		[Fact]
		public void Strings_Are_Quoted_And_Escaped_So_That_They_Cannot_Leave_A_Script()
		{
			Assert.Equal("'hello world'", JavaScriptEncoder.Encode("hello world", true));
			Assert.Equal("null", JavaScriptEncoder.Encode((string) null, true));
			Assert.Equal("''", JavaScriptEncoder.Encode("", true));
			Assert.Equal("'it\\'s \\\"x\\\"\\n'", JavaScriptEncoder.Encode("it's \"x\"\n", true));
			Assert.Equal("\\u003c/script\\u003e", JavaScriptEncoder.Encode("</script>", false));
			// A real CR LF pair becomes \r\n escapes, while a backslash already in the text is
			// doubled.
			Assert.Equal("it\\'s\\r\\nnext \\\\n", "it's\r\nnext \\n".ToJavascriptString());
			Assert.Equal("name", JavaScriptEncoder.EncodePropertyName("name"));
			Assert.Equal("'first-name'", JavaScriptEncoder.EncodePropertyName("first-name"));
		}
	}
}
