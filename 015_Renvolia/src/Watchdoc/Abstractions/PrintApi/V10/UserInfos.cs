using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Owner of a job, as a job list gives it</summary>
	public sealed class UserInfos
	{

		public UserInfos()
		{ }

		public UserInfos(string? account)
		{
			this.Account = account;
		}

		[JsonProperty("account")]
		public string? Account { get; set; }

		[JsonProperty("id")]
		public string? Id { get; set; }

		[JsonProperty("domain")]
		public string? Domain { get; set; }

		[JsonProperty("username")]
		public string? Username { get; set; }

		[JsonProperty("displayname")]
		public string? Displayname { get; set; }

		[JsonProperty("email")]
		public string? Email { get; set; }

	}

}
