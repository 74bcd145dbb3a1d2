namespace Renvolia.Web
{

	/// <summary>Names of the HTTP methods, as written in the request line</summary>
	public static class HttpMethods
	{
		public const string GET = "GET";
		public const string HEAD = "HEAD";
		public const string POST = "POST";
		public const string PUT = "PUT";
		public const string DELETE = "DELETE";
		public const string OPTIONS = "OPTIONS";
	}

}
