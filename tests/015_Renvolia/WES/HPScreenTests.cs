using Renvolia.WES.HP;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class HPScreenTests
	{
		[Fact]
		public void The_HP_Pages_Take_The_Screen_Layout_That_The_Device_User_Agent_Names()
		{
			var detector = new HPScreenDetector();

			// The WindJammer version of the LF token, its dot dropped
			Assert.Equal("wj40", detector.ExtractScreenName("Mozilla/5.0 (LF:WJ4.0; CP:Corona; en-US)", "WJ15"));
			// An unknown LF version falls back on the CP token, where Corona is the Phantom layout
			Assert.Equal("phantom", detector.ExtractScreenName("Mozilla/5.0 (LF:WJ9.9; CP:Corona; en-US)", "WJ15"));
			// Neither token known: the default the web controller passes
			Assert.Equal("wj15", detector.ExtractScreenName("Mozilla/5.0", "WJ15"));
		}
	}
}
