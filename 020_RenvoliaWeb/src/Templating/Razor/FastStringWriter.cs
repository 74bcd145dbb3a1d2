namespace Renvolia.Web.Templating.Razor
{
	using System.Globalization;
	using System.IO;
	using System.Text;

	/// <summary>String writer with an initial capacity, that formats with the invariant culture (for generated source code)</summary>
	internal sealed class FastStringWriter : StringWriter
	{
		public FastStringWriter(int capacity)
			: base(new StringBuilder(capacity), CultureInfo.InvariantCulture)
		{ }
	}

}
