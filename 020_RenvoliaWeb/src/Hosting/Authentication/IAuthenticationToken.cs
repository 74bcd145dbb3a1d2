namespace Renvolia.Web.Hosting.Authentication
{
	using NodaTime;

	/// <summary>Token given to a client (access or refresh token), kept by a token store</summary>
	public interface IAuthenticationToken
	{
		/// <summary>Unique id of the token</summary>
		string Id { get; }

		/// <summary>User ("subject") for whom the token was issued</summary>
		string Subject { get; }

		/// <summary>Client application to which the token was issued</summary>
		string ClientId { get; }

		/// <summary>Date at which the token was issued</summary>
		Instant Issued { get; }
	}

}
