using System;
using System.Text;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller;

/// <summary>
///     Offers the ability to generate queue name randomly and deterministically
/// </summary>
public class RandomNameGenerator
{
	public JsonArray Names { get; private set; }

	/// <summary>
	/// Must run before GetRandomName, which reads Names and fails while it is still null.
	/// </summary>
	public void Init()
	{
		// IMPORTANT: don't remove any name (unless you improved this algorithm).
		// Names are indexed. Removing names MAY, and WILL, break compatibility with existing queue names.
		const string nameListJson = """
["Mckinney","Silvia","Walker","Moore","Hubbard","Cantu","Augusta","Bertie","Marietta","Leanna","Janice","Britt","Burnett","Estella","Kirk","Tate","Serena","Eliza","Daniels","Dana","Lolita","Cooke","Danielle","Carmela","Bailey","Lewis","Buckner","Lavonne","Klein","Laverne","Tia","Margie","Sarah","Hallie","Terrell","Battle","Zelma","Bianca","Robertson","Jean","Hatfield","Gena","Whitehead","Earlene","Laurie","Alta","Lakeisha","Corinne","Sloan","Espinoza"]
""";

		this.Names = CrystalJson.ParseArray( Encoding.ASCII.GetBytes(nameListJson));
	}

	/// <summary>
	/// With a seed, the same seed always picks the same index in Names, so a queue name can be
	/// reproduced. Without one, each call may pick a different name.
	/// </summary>
	public string GetRandomName(int? seed = null)
	{
		var random = seed != null ? new Random((int)seed) : new Random();
		var i = random.Next(0, Names.Count - 1);


		// An entry that does not convert to a string throws rather than returning null.
		return Names[i]?.As<string>() ?? throw new InvalidOperationException("unexpected serialization error while trying to get a random name.");
	}
}
