namespace Renvolia.Web.Client
{
	using System.Text;
	using Renvolia.Serialization.Json;

	#region DSP Settings...

	/// <summary>Container of all DSP settings objects for supported HTTP methods</summary>
	public sealed class DspSettings
	{
		/// <summary>
		/// The container has no state of its own. It only groups the nested settings types.
		/// </summary>
		public DspSettings() { }

		/// <summary>Base class for all DSP settings</summary>
		public abstract class Base
		{
			/// <summary>List of HTTP headers to add to the request</summary>
			public HttpHeaderCollection Headers { get; set; }

			/// <summary>Value of the 'Content-Type' header to send with the request</summary>
			public string ContentType { get; set; }

			/// <summary>Value of the 'Accept' header to send with the request</summary>
			public string Accept { get; set; }

			/// <summary>Value of the 'User-Agent' header to send to the server</summary>
			public string UserAgent { get; set; }

			/// <summary>Value of the 'Authorization' header to send with the request</summary>
			public string Authorization { get; set; }

			/// <summary>Value of the 'Host' header to send with the request</summary>
			public string Host { get; set; }

			/// <summary>Value of the 'Date' header to send with the request</summary>
			public System.DateTimeOffset? Date { get; set; }

		}

		/// <summary>Settings used when there is no expected or accepted output</summary>
		internal class Empty : Base { }

		/// <summary>Base class for HTTP "GET" calls</summary>
		public class Get : Base
		{
			/// <summary>Value of the 'If-None-Match' HTTP header</summary>
			public string IfNoneMatch { get; set; }

			/// <summary>Value of the 'If-Modified-Since' HTTP header</summary>
			public System.DateTimeOffset? IfModifiedSince { get; set; }

		}

		/// <summary>Base class for HTTP "POST", "PUT" and "PATCH" calls</summary>
		public abstract class BaseWithBody : Base
		{
			/// <summary>Encoding of the Content</summary>
			public Encoding Encoding { get; set; }
	
		}

		/// <summary>Settings for the HTTP "POST" request</summary>
		public class Post : BaseWithBody { }

		/// <summary>Settings for the HTTP "PUT" request</summary>
		public class Put : BaseWithBody { }

		/// <summary>Settings for the HTTP "PATCH" request</summary>
		public class Patch : BaseWithBody { }

		/// <summary>Settings for the HTTP "DELETE" request</summary>
		public class Delete : Base { }

		/// <summary>Settings for the HTTP "HEAD" request</summary>
		public class Head : Get { }

		/// <summary>Settings for the HTTP "CONNECT" request</summary>
		public class Connect : Base { }

		/// <summary>Settings for requests with JSon in the Output</summary>
		public class GetJson : Get
		{
			public GetJson()
			{
				// Only Accept is preset, and a caller can overwrite it after construction.
				// IfNoneMatch and IfModifiedSince, inherited from Get, stay null. JsonResolver
				// also stays null.
				this.Accept = "application/json";
			}

			/// <summary>Resolver used when deserializing Json</summary>
			public CrystalJsonTypeResolver JsonResolver { get; set; }

		}

		/// <summary>Settings for requests with JSon in the Input</summary>
		public class PostJson : Post
		{
			public PostJson()
			{
				// These are only defaults. An object initializer runs after this constructor, so a
				// caller can still replace any of them. JsonResolver is left null.
				this.JsonSettings = CrystalJsonSettings.JsonCompact;
				this.ContentType = "application/json";
				this.Encoding = Encoding.UTF8;
			}

			/// <summary>Serialization settings used for serializing the Json</summary>
			public CrystalJsonSettings JsonSettings { get; set; }

			/// <summary>Resolver used when serializing the Json</summary>
			public CrystalJsonTypeResolver JsonResolver { get; set; }
		}

		/// <summary>Settings for requests with JSon in the Input</summary>
		public class PutJson : Put
		{
			/// <summary>
			/// Same defaults as PostJson and PatchJson. A change to one should be made to all three
			/// so the body verbs stay consistent.
			/// </summary>
			public PutJson()
			{
				this.JsonSettings = CrystalJsonSettings.JsonCompact;
				this.ContentType = "application/json";
				this.Encoding = Encoding.UTF8;
			}

			/// <summary>Serialization settings used for serializing the Json</summary>
			public CrystalJsonSettings JsonSettings { get; set; }

			/// <summary>Resolver used when serializing the Json</summary>
			public CrystalJsonTypeResolver JsonResolver { get; set; }
		}

		/// <summary>Settings for requests with JSon in the Input</summary>
		public class PatchJson : Patch
		{
			/// <summary>
			/// Same defaults as PostJson and PutJson. A change here should be mirrored in both.
			/// </summary>
			public PatchJson()
			{
				this.JsonSettings = CrystalJsonSettings.JsonCompact;
				this.ContentType = "application/json";
				this.Encoding = Encoding.UTF8;
			}

			/// <summary>Serialization settings used for serializing the Json</summary>
			public CrystalJsonSettings JsonSettings { get; set; }

			/// <summary>Resolver used when serializing the Json</summary>
			public CrystalJsonTypeResolver JsonResolver { get; set; }
		}

		/// <summary>Settings for an IPP request</summary>
		public class Ipp : Post
		{
			public Ipp()
			{
				// Only ContentType is preset here. Encoding, Accept and the other values inherited
				// from Post stay null unless the caller sets them.
				this.ContentType = "application/ipp";
			}
		}

	}

	#endregion

}
