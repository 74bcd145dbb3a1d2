using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.WES.Scan;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class ScanSettingsTests
	{
		[Fact]
		public void The_Scan_Page_Offers_What_Both_The_Profile_And_The_Device_Allow()
		{
			var device = new Dictionary<string, ScanSettingValues>
			{
				["ColorMode"] = ScanSettingValues.FromValues(new List<string> { "Color", "Mono", "Gray" }),
				["Resolution"] = ScanSettingValues.FromRange(100, 600),
				["Duplex"] = ScanSettingValues.FromValues(new List<bool> { true, false }),
			};
			var profile = new Dictionary<string, ScanSettingValues>
			{
				// The profile's own default is one the device lacks
				["ColorMode"] = ScanSettingValues.FromValues(new List<string> { "Sepia", "Mono", "Color" }, defaultValueIndex: 0),
				["Resolution"] = ScanSettingValues.FromRange(200, 1200, defaultValue: 1000),
			};
			var defaults = new JsonObject { ["Resolution"] = 300, ["Duplex"] = true };

			var offered = ScanSettingsComputer.GetAvailableSettings(defaults, profile, device);

			// Profile values the device has, in the profile's order, the first of them by default
			Assert.Equal(new JsonValue[] { "Mono", "Color" }, offered["ColorMode"].AvailableValues);
			Assert.Equal("Mono", offered["ColorMode"].GetDefaultValue().ToString());
			// Ranges intersect; a profile default outside falls back on the global default
			Assert.Equal(200, offered["Resolution"].Min.ToInt32());
			Assert.Equal(600, offered["Resolution"].Max.ToInt32());
			Assert.Equal(300, offered["Resolution"].GetDefaultValue().ToInt32());
			// A setting the profile leaves alone offers the device's values with the global default
			Assert.True(offered["Duplex"].GetDefaultValue().ToBoolean());
			Assert.True(offered["Duplex"].IsValueAvailable(false));
		}
	}
}
