namespace Renvolia.Watchdoc.BusinessLogic;

using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using NodaTime;

/// <summary>Represents a secret token and all its attributes, as it is stored in a secure secret storage</summary>
/// <remarks>
/// <para>This type must not be directly serialized, and must remain an implementation detail of secret storage providers!
/// To serialize a snapshot fo the properties of a secret but without the secret, you should return a <see cref="SecretDescriptor"/> instead.</para>
/// </remarks>
[DebuggerDisplay("Id={Id}, Name={Name}, Format={Format}")]
public sealed record Secret
{
	#region Constants...

	/// <summary>
	/// These values are stored in Format and matched by the decode methods, so renaming one makes
	/// existing secrets with the old value fail with NotSupportedException.
	/// </summary>
	public const string FormatBinary = "binary";
	public const string FormatText = "utf8";
	public const string FormatJson = "json";

	#endregion

	/// <summary>Unique ID of the token (any Guid)</summary>
	public Guid Id { get; set; }

	/// <summary>Name of the token in the store (the meaning of this name depends on the type of provider)</summary>
	public string Name { get; set; }

	/// <summary>Timestamp of the creation of the secret</summary>
	public Instant CreatedAt { get; set; }

	/// <summary>Optional expiration date of the secret (if any)</summary>
	public Instant? ExpiresAt { get; set; }

	/// <summary>Custom attributes of the token</summary>
	public JsonObject? Attributes { get; set; }

	/// <summary>Contains the Key Identitifier (<kid/>) used to encrypt/decrypt the token, if it is a secured binary token </summary>
	/// <remarks>A value of <see langword="null"/> means that the token is in clear text!</remarks>
	/// <seealso href="https://www.rfc-editor.org/rfc/rfc9179.html#name-kid"/>
	public string KeyId { get; set; }

	/// <summary>Format of the content</summary>
	public string Format { get; set; }

	/// <summary>Content of the token</summary>
	public Slice RawData { get; set; }

	/// <summary>
	/// Succeeds only for the text format. Binary and JSON content throw InvalidOperationException,
	/// and an unknown format throws NotSupportedException.
	/// </summary>
	public string DecodeAsText()
	{
		return this.Format switch
		{
			FormatBinary => throw new InvalidOperationException($"Token '{this.Name}' does not contain textual data"),
			FormatText => this.RawData.ToStringUtf8(),
			FormatJson => throw new InvalidOperationException($"Token '{this.Name}' contains JSON data, and not textual data."),
			_ => throw new NotSupportedException($"Token encoding '{this.Format}' not supported"),
		};
	}

	/// <summary>
	/// Succeeds only for the binary format. Other known formats throw InvalidOperationException,
	/// and an unknown format throws NotSupportedException.
	/// </summary>
	public Slice DecodeAsBinary()
	{
		return this.Format switch
		{
			FormatBinary => this.RawData,
			FormatText => throw new InvalidOperationException($"Token '{this.Name}' contains textual data, and not binary data."),
			FormatJson => throw new InvalidOperationException($"Token '{this.Name}' contains JSON data, and not binary data."),
			_ => throw new NotSupportedException($"Token encoding '{this.Format}' not supported"),
		};
	}

	/// <summary>
	/// Succeeds only for the JSON format, where RawData holds the compact JSON written by the JSON
	/// overload of Create.
	/// </summary>
	public JsonObject DecodeAsObject()
	{
		return this.Format switch
		{
			FormatBinary => throw new InvalidOperationException($"Token '{this.Name}' contains binary data, and not JSON data."),
			FormatText => throw new InvalidOperationException($"Token '{this.Name}' contains textual data, and not JSON data."),
			FormatJson => JsonValue.ParseObject(this.RawData),
			_ => throw new NotSupportedException($"Token encoding '{this.Format}' not supported"),
		};
	}

	/// <summary>
	/// Only JSON content can be deserialized. A null result is passed on as is, despite the
	/// non-null return type.
	/// </summary>
	public TSecret GetTokenAs<TSecret>()
	{
		switch (this.Format)
		{
			case FormatBinary: throw new InvalidOperationException($"Token '{this.Name}' contains binary data, and not JSON data.");
			case FormatText: throw new InvalidOperationException($"Token '{this.Name}' contains textual data, and not JSON data.");
			case FormatJson: return CrystalJson.Deserialize<TSecret>(this.RawData.ToStringUtf8())!;
			default: throw new NotSupportedException($"Token encoding '{this.Format}' not supported");
		}
	}

	/// <summary>Creates a new <see cref="Secret"/> holding a text value</summary>
	public static Secret Create<TAttributes>(Guid id, string name, TAttributes attributes, string secretText, Instant createdAt, Instant? expiresAt)
	{
		// Guid.Empty and the default Instant (the Unix epoch) are rejected as unset values.
		Contract.NotEqualTo(id, Guid.Empty);
		Contract.NotNullOrEmpty(name);
		// Only null is rejected, so an empty string gives a secret with empty content.
		Contract.NotNull(secretText);
		if (createdAt == default(Instant)) throw Contract.FailArgumentForbidden(nameof(createdAt), createdAt);

		// KeyId is not set here and stays null.
		return new Secret()
		{
			Id = id,
			Name = name,
			Attributes = JsonObject.FromObject(attributes),
			Format = FormatText,	
			RawData = Slice.FromStringUtf8(secretText),

			CreatedAt = createdAt,
			ExpiresAt = expiresAt,
		};
	}

	/// <summary>Creates a new <see cref="Secret"/> holding a binary value</summary>
	public static Secret Create<TAttributes>(Guid id, string name, TAttributes attributes, Slice secretBytes, Instant createdAt, Instant? expiresAt)
	{
		Contract.NotEqualTo(id, Guid.Empty);
		Contract.NotNullOrEmpty(name);
		// Only a null slice is rejected, so an empty slice is accepted.
		if (secretBytes.IsNull) throw Contract.FailArgumentNull(nameof(secretBytes));
		if (createdAt == default(Instant)) throw Contract.FailArgumentForbidden(nameof(createdAt), createdAt);

		return new Secret()
		{
			Id = id,
			Name = name,
			Attributes = JsonObject.FromObject(attributes),
			Format = FormatBinary,	
			RawData = secretBytes,
			CreatedAt = createdAt,
			ExpiresAt = expiresAt,
		};
	}

	/// <summary>Creates a new <see cref="Secret"/> holding a JSON value</summary>
	public static Secret Create<TAttributes>(Guid id, string name, TAttributes attributes, JsonObject secretValue, Instant createdAt, Instant? expiresAt)
	{
		Contract.NotEqualTo(id, Guid.Empty);
		Contract.NotNullOrEmpty(name);
		Contract.NotNull(secretValue);
		if (createdAt == default(Instant)) throw Contract.FailArgumentForbidden(nameof(createdAt), createdAt);

		return new Secret()
		{
			Id = id,
			Name = name,
			Attributes = JsonObject.FromObject(attributes),
			Format = FormatJson,	
			RawData = secretValue.ToJsonBuffer(CrystalJsonSettings.JsonCompact.WithEnumAsStrings()),

			CreatedAt = createdAt,
			ExpiresAt = expiresAt,
		};
	}

	/// <summary>
	/// For example, ("d", "u", "p", "r") gives "d|u|p|r".
	/// </summary>
	public static string MakeName(string domain, string userId, string provider, string role)
		=> $"{domain}|{userId}|{provider}|{role}";

	/// <summary>
	/// RawData is left out on purpose, so the descriptor carries no secret content and can be shown
	/// or serialized in place of the secret.
	/// </summary>
	public SecretDescriptor GetDescriptor()
	{
		return new SecretDescriptor()
		{
			Id = this.Id,
			Name = this.Name,
			CreatedAt = this.CreatedAt,
			ExpiresAt = this.ExpiresAt,
			Attributes = this.Attributes?.Copy(true),
			KeyId = this.KeyId,
			Format = this.Format,
		};
	}

}
