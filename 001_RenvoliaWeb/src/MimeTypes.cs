namespace Renvolia.Web
{

	/// <summary>Common mime-types, and the lists of types that a handler can answer with</summary>
	public static class MimeTypes
	{
		public const string Json = "application/json";

		public const string Xml = "application/xml";

		/// <summary>XML or JSON, XML first</summary>
		public static readonly string[] XmlOrJson = { Xml, "text/xml", Json };

		/// <summary>PNG or JPEG, PNG first</summary>
		public static readonly string[] PngOrJpeg = { "image/png", "image/jpeg" };
	}

}
