/*
 * Tests the WML resolver, which loads language packs from .wml files in a folder, along with the
 * mapping between culture codes and cultures and the expansion of $DATE and %variables% in paths.
 * The resolver test writes its packs to a unique temporary folder and deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvolia.Globalization.Wml;
using Renvolia.Tools;
using Xunit;

namespace Renvolia.Tests.Globalization
{
	public class WmlTests
	{
		[Fact]
		public void Language_Packs_Are_Read_From_Their_Files_And_Fall_Back_To_The_Default_Culture()
		{
			var folder = Path.Combine(Path.GetTempPath(), "wml-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				// Directives start with @, # starts a comment, and messages are key = value. EN
				// and en-GB are aliases of this default pack.
				File.WriteAllText(Path.Combine(folder, "app.en-US.wml"), "@CULTURE = en-US\n@APPLICATION = app\n@ALIAS = EN|en-GB\n# greetings\nhello/world = Hello\nbye = Bye\nnot a message\n");
				File.WriteAllText(Path.Combine(folder, "app.fr-FR.wml"), "@CULTURE = fr-FR\n@APPLICATION = app\n@OVERRIDES = en-US\n@COPY = true\nhello/world = Bonjour\n");
				// The .override file replaces Bonjour with Salut for the same key.
				File.WriteAllText(Path.Combine(folder, "app.fr-FR.override.wml"), "hello/world = Salut\n");

				// de-DE is listed as supported but has no file, which drives the fallback cases
				// below.
				var resolver = new WmlResolver("app", folder, "en-US", new[] { "fr-FR", "de-DE" });
				resolver.Init();

				Assert.Equal("Hello", resolver.DefaultLanguagePack.GetMessage("hello/world"));
				var fr = resolver.GetLanguagePack("FR");
				Assert.Equal("Salut", fr.GetMessage("hello/world"));
				// a message that the pack lacks is taken from the pack that it overrides
				Assert.Equal("Bye", fr.GetMessage("bye"));
				// A message missing from both packs comes back as its own key.
				Assert.Equal("missing/path", fr.GetMessage("missing/path"));
				Assert.Same(fr, resolver.GetLanguagePack("fr-CA"));
				Assert.Same(resolver.DefaultLanguagePack, resolver.GetLanguagePack("en-GB"));
				Assert.Same(resolver.DefaultLanguagePack, resolver.GetLanguagePack("de-DE", false));
				Assert.Null(resolver.GetLanguagePack("de-DE", failIfNotFound: false, allowDefault: false));
				Assert.Throws<KeyNotFoundException>(() => resolver.GetLanguagePack("de-DE", allowDefault: false));
				// Only cultures that have a pack are listed, so de-DE is left out.
				Assert.Equal(new[] { "en-US", "fr-FR" }, resolver.GetSupportedCultures(true));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void Culture_Codes_Map_To_Their_Culture_And_Back()
		{
			// "uk" maps to en-GB, while "UKR" maps to uk-UA. Matching ignores case, as "ukr" and
			// "EN-us" show.
			Assert.Equal("en-GB", WmlMessages.MapCodeToCulture("uk"));
			Assert.Equal("uk-UA", WmlMessages.MapCodeToCulture("UKR"));
			Assert.Equal("UKR", WmlMessages.MapCultureToCode(WmlMessages.MapCodeToCulture("ukr")));
			Assert.Equal("en-US", WmlMessages.MapCodeToCulture("EN-us"));
		}

		[Fact]
		public void Paths_Expand_Their_Date_And_Variables()
		{
			// Today in local time, in the format that $DATE expands to.
			string today = DateTime.Now.ToString("yyyy-MM-dd");
			Assert.Equal("logs/trace-" + today + ".log", PathEnv.ExpandPath("logs/trace-$DATE.log"));
			// %data% expands to a path ending in a data folder; slashes are normalized before
			// comparing.
			Assert.EndsWith(Path.Combine("data", "x-" + today), PathEnv.ExpandPath("%data%/x-$DATE").Replace('/', Path.DirectorySeparatorChar));
			// An undefined variable is left as written.
			Assert.Equal("%unknown_var_x%/a", PathEnv.ExpandPath("%unknown_var_x%/a"));
		}
	}
}
