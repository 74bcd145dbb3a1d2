namespace Renvolia.Watchdoc.BusinessLogic;

using Renvolia.Serialization.Json;
using NodaTime;

/// <summary>Element representation of a token</summary>
public sealed record SecretDescriptor
{
	/// <summary>Unique ID of the token (any Guid)</summary>
	public required Guid Id { get; init; }

	/// <summary>Name of the token in the store (the meaning of this name depends on the type of provider)</summary>
	public required string Name { get; init; }

	/// <summary>Timestamp of the creation of the secret</summary>
	public required Instant CreatedAt { get; init; }

	/// <summary>Optional expiration date of the secret (if any)</summary>
	public Instant? ExpiresAt { get; init; }

	/// <summary>Custom attributes of the token</summary>
	public JsonObject? Attributes { get; init; }

	/// <summary>Contains the Key Identitifier (<kid/>) used to encrypt/decrypt the token, if it is a secured binary token </summary>
	/// <remarks>A value of <see langword="null"/> means that the token is in clear text!</remarks>
	/// <seealso href="https://www.rfc-editor.org/rfc/rfc9179.html#name-kid"/>
	public string? KeyId { get; init; }

	/// <summary>Format of the content</summary>
	public required string Format { get; init; }

}
