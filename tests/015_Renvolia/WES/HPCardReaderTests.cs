using System;
using System.Collections.Generic;
using System.Text;
using Renvolia.WES.HP;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class HPCardReaderTests
	{
		// An 8-byte HID keyboard report: modifiers, reserved, then the keys pressed
		private static string Key(byte usageId, byte modifiers = 0) => Convert.ToBase64String(new byte[] { modifiers, 0, usageId, 0, 0, 0, 0, 0 });
		private static readonly string Release = Convert.ToBase64String(new byte[8]);

		[Fact]
		public void A_Badge_Typed_By_A_Keyboard_Reader_Gives_Its_Number_Once_Enter_Comes()
		{
			var decoder = new StandardCardReaderDecoder("Q1", "reader");

			// An Enter with nothing typed before is ignored
			Assert.False(decoder.AppendEventData(new List<string> { HidKeyboardConverter.KeyboardKeys.KeyEnter.UsageIdBase64String }, out var card));
			Assert.Null(card);

			// The number may come over several events: '1', '2', Shift+'a', keypad '9', then Enter
			Assert.False(decoder.AppendEventData(new List<string> { Key(0x1E), Release, Key(0x1F), Release }, out card));
			Assert.True(decoder.AppendEventData(new List<string> { Key(0x04, 0x02), Release, Key(0x61), Release, Key(0x28) }, out card));
			Assert.Equal("12A9", card);

			// The next badge starts from nothing
			Assert.True(decoder.AppendEventData(new List<string> { Key(0x27), Key(0x28) }, out card));
			Assert.Equal("0", card);
		}

		[Fact]
		public void An_HP_Reader_Sends_Text_That_Ends_At_A_Carriage_Return()
		{
			var decoder = new HPCardReaderDecoder("Q1", "reader");
			string Text(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

			Assert.False(decoder.AppendEventData(new List<string> { Text("12") }, out var card));
			Assert.True(decoder.AppendEventData(new List<string> { Text("34\r") }, out card));
			Assert.Equal("1234", card);

			// The carriage return may come alone, as the first character of the next event
			Assert.False(decoder.AppendEventData(new List<string> { Text("56") }, out card));
			Assert.True(decoder.AppendEventData(new List<string> { Text("\r") }, out card));
			Assert.Equal("56", card);
		}
	}
}
