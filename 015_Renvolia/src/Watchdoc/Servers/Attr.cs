using System.Collections.Generic;

namespace Renvolia.Watchdoc.Servers;

/// <summary>Lists of XML attributes, as name and value pairs, for CrystalXmlBuilder.BeginElementWithAttributes</summary>
internal static class Attr
{

	/// <summary>Two attributes, written in this order</summary>
	public static Dictionary<string, object> List2(string name1, object value1, string name2, object value2)
	{
		return new Dictionary<string, object>(2) { [name1] = value1, [name2] = value2 };
	}

	/// <summary>Three attributes, written in this order</summary>
	public static Dictionary<string, object> List3(string name1, object value1, string name2, object value2, string name3, object value3)
	{
		return new Dictionary<string, object>(3) { [name1] = value1, [name2] = value2, [name3] = value3 };
	}

}
