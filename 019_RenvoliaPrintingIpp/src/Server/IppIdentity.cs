/*
 * Four IIppIdentity implementations, each tagged with a JsonType ClassId equal to its TYPE
 * constant so a serialized identity comes back as the same class. IppUnknownIdentity and
 * IppAnonymousIdentity are stateless singletons reached through Instance, and the unknown one
 * reports IsValid false. IppGenericIdentity wraps a plain id string, while IppClaimsIdentity takes
 * both validity and Id from a ClaimsIdentity. These last two compare by Id across classes, so they
 * can equal each other.
 */
namespace Renvolia.Printing.Ipp.Server
{
	using System.Security.Claims;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using System;

	/// <summary>Represents an unauthenticated user</summary>
	[JsonType(BaseType = typeof(IIppIdentity), ClassId = TYPE)]
	public sealed class IppUnknownIdentity : IIppIdentity, IEquatable<IIppIdentity>
	{
		public const string TYPE = "Unknown";

		public static IIppIdentity Instance { get; } = new IppUnknownIdentity();

		private IppUnknownIdentity()
		{ }

		/// <inheritdoc />
		public string Type => TYPE;

		/// <inheritdoc />
		public bool IsValid => false;

		/// <inheritdoc />
		public string? Id => null;

		public override string ToString()
			=> TYPE;

		/// <summary>
		/// A constant hash fits Equals, which matches every IppUnknownIdentity; the anonymous
		/// singleton uses -1, so the two never share a hash.
		/// </summary>
		public override int GetHashCode()
			=> -2;

		public override bool Equals(object? obj)
			=> obj is IppUnknownIdentity;

		/// <summary>
		/// Matches only another IppUnknownIdentity; the Generic and Claims comparisons also reject
		/// it because its IsValid is false.
		/// </summary>
		public bool Equals(IIppIdentity? other)
			=> other is IppUnknownIdentity;
	}

	/// <summary>Represents an anonymous user</summary>
	[JsonType(BaseType = typeof(IIppIdentity), ClassId = TYPE)]
	public sealed class IppAnonymousIdentity : IIppIdentity, IEquatable<IIppIdentity>
	{
		public const string TYPE = "Anonymous";

		public static IIppIdentity Instance { get; } = new IppAnonymousIdentity();

		private IppAnonymousIdentity()
		{ }

		/// <inheritdoc />
		public string Type => TYPE;

		/// <inheritdoc />
		public bool IsValid => true;

		/// <inheritdoc />
		public string? Id => "anonymous";

		public override string ToString()
			=> TYPE;

		public override int GetHashCode()
			=> -1;

		public override bool Equals(object? obj)
			=> obj is IppAnonymousIdentity;

		public bool Equals(IIppIdentity? other)
			=> other is IppAnonymousIdentity;
	}

	/// <summary>Represents a user using a custom identifier (ex: id_token)</summary>
	[JsonType(BaseType = typeof(IIppIdentity), ClassId = TYPE)]
	public sealed class IppGenericIdentity : IIppIdentity, IEquatable<IIppIdentity>
	{
		public const string TYPE = "Id";

		public IppGenericIdentity(string id)
		{
			this.Id = id;
		}

		/// <inheritdoc />
		public string Type => TYPE;

		/// <inheritdoc />
		public bool IsValid => true;

		/// <inheritdoc />
		public string Id { get; }

		public override string ToString()
			=> "Id:" + this.Id;

		/// <summary>
		/// Hashes the Id alone so it agrees with Equals; a null Id hashes like an empty string.
		/// </summary>
		public override int GetHashCode()
			=> (this.Id ?? string.Empty).GetHashCode();

		public override bool Equals(object? obj)
			=> obj is IIppIdentity id && this.Equals(id);

		/// <summary>
		/// Matches any valid identity with the same Id, whatever its class:
		/// IppGenericIdentity("bob") equals an authenticated IppClaimsIdentity named "bob".
		/// </summary>
		public bool Equals(IIppIdentity? other)
			=> other is { IsValid: true } && other.Id == this.Id;
	}

	/// <summary>Represents an authenticated user</summary>
	[JsonType(BaseType = typeof(IIppIdentity), ClassId = TYPE)]
	public sealed class IppClaimsIdentity : IIppIdentity, IEquatable<IIppIdentity>
	{
		public const string TYPE = "Claims";

		public IppClaimsIdentity(ClaimsIdentity identity)
		{
			Contract.NotNull(identity);

			this.Identity = identity;
		}

		/// <inheritdoc />
		public string Type => TYPE;

		/// <inheritdoc />
		public bool IsValid => this.Identity.IsAuthenticated;

		/// <inheritdoc />
		public string? Id => this.Identity.Name;

		public ClaimsIdentity Identity { get; }

		public override string ToString()
			=> "Claims:" + this.Identity.Name;

		/// <summary>
		/// Uses the same Id-based hash as IppGenericIdentity, so identities that compare equal
		/// across the two classes also hash alike.
		/// </summary>
		public override int GetHashCode()
			=> (this.Id ?? "").GetHashCode();

		public override bool Equals(object? obj)
			=> obj is IIppIdentity id && this.Equals(id);

		/// <summary>
		/// Compares the other Id with Identity.Name, which is also this object's Id; an
		/// unauthenticated or unknown other side never matches.
		/// </summary>
		public bool Equals(IIppIdentity? other)
			=> other is { IsValid: true } && other.Id == this.Identity.Name;
	}

}
