using System.Diagnostics;
using Renvolia.Serialization.Json;

namespace Renvolia.WES.Models
{
	/// <summary>
	/// Represents a user in the WES Gallery application
	/// </summary>
	/// <remarks>
	/// <para>Naming of properties is important so that parsing with the WES Server's JSON parser work!</para>
	/// <para>Most fields will probably be null!</para>
	/// </remarks>
	[DebuggerDisplay("Id={Id}, EMail={Email}, FullName={Fullname}, Avatar={AvatarPictureUrl}")]
	public sealed record WesGalleryUser
	{

		/// <summary>
		/// User unique id in the Srv.User database table (Gdb.User)
		/// </summary>
		[JsonProperty("id")]
		public string? Id { get; init; }

		/// <summary>Logon name</summary>
		[JsonProperty("account")]
		public string? Account { get; init; }

		/// <summary>Full name</summary>
		[JsonProperty("fullname")]
		public string? Fullname { get; init; }

		/// <summary>Email address</summary>
		[JsonProperty("email")]
		public string? Email { get; init; }

		/// <summary>Pseudonym (used to hide the fullname)</summary>
		[JsonProperty("pseudo")]
		public string? Pseudo { get; init; }

		/// <summary>First property sent by the WDNet server.</summary>
		[JsonProperty("primaryField")]
		public string? PrimaryField { get; init; }

		/// <summary>Second property sent by the WDNet server (Usually identical to the Fullname)</summary>
		[JsonProperty("secondaryField")]
		public string? SecondaryField { get; init; }

		/// <summary>Domain alias for login</summary>
		[JsonProperty("aliasDomain")]
		public string? AliasDomain { get; init; }

		/// <summary>Domain.</summary>
		[JsonProperty("domain")]
		public string? Domain { get; init; }

		/// <summary>
		/// Replaces the record's default ToString, which would list every property, so logs show
		/// only the identifying fields.
		/// </summary>
		public override string ToString()
		{
			// A null property concatenates as an empty string, so a user with no Id prints as
			// Id=''. Account, Pseudo and the domain fields are left out.
			return "WesGalleryUser[Id='" + Id + "', EMail='" + Email + "', FullName='" + Fullname + "']";
		}

	}

}
