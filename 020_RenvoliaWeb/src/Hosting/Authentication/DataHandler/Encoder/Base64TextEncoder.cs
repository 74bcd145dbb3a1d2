/*
 * Encodes binary slices as base64url text and decodes them back, through one shared instance.
 */
namespace Renvolia.Web.Hosting.Authentication.DataHandler.Encoder
{
	using Renvolia.Serialization;

	/// <summary>Base64 text encoder</summary>
	public sealed class Base64TextEncoder : ITextEncoder
	{
		/// <summary>Base64url: '-' and '_' instead of '+' and '/', without padding</summary>
		public static readonly Base64TextEncoder WebSafe = new Base64TextEncoder();

		/// <summary>
		/// Private, so WebSafe stays the only instance.
		/// </summary>
		private Base64TextEncoder() { }

		public string Encode(Slice data) => Base64Encoding.ToBase64UrlString(data);

		public Slice Decode(string text) => Base64Encoding.FromBase64UrlString(text).AsSlice();
	}

}
