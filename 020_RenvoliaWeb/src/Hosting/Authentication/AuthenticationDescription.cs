/*
 * Presents a JSON object as a typed authentication description, reading and writing the
 * AuthenticationType and Caption entries under fixed key names.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.Web.Hosting.Authentication
{
	public class AuthenticationDescription
	{
		private const string AuthenticationTypeKey = "AuthenticationType";
		private const string CaptionKey = "Caption";

		public AuthenticationDescription()
		{
			this.Items = JsonObject.Empty;
		}

		public AuthenticationDescription(JsonObject items)
		{
			Contract.NotNull(items, nameof(items));
			this.Items = items;
		}

		/// <summary>
		/// Both properties store their values here, so values written through the setters show up
		/// in Items.
		/// </summary>
		public JsonObject Items { get; }

		public string AuthenticationType
		{
			get { return this.Items.Get<string>(AuthenticationTypeKey); }
			set { this.Items[AuthenticationTypeKey] = value; }
		}

		public string Caption
		{
			get { return this.Items.Get<string>(CaptionKey); }
			set { this.Items[CaptionKey] = value; }
		}
	}
}
