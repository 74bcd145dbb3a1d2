/*
 * Wraps JSON replies from user-list and code-exchange calls in read-only structs that expose typed
 * accessors over the wrapped object. Each struct stores the object as given, and the IJsonPackable
 * method returns it unchanged. A reply counts as failed when its object is null or has an "error"
 * key, and that entry is turned into an ErrorResult.
 */
using System;
using Renvolia.Serialization.Json;

namespace Renvolia.Authentication.AzureResponseModels
{
	public readonly struct UsersRequestResult : IJsonPackable
	{
		private readonly JsonObject Json;
		public UsersRequestResult(JsonObject json)
		{
			// A null argument becomes an empty object, but a default-constructed struct still
			// holds null, which HasFailed reports as a failure.
			this.Json = json ?? JsonObject.Empty;
		}

		public JsonObject ToJson() => this.Json;

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => this.Json;

		/// <summary>
		/// A reply without a "value" array yields an empty UsersResult rather than null.
		/// </summary>
		public UsersResult Users => new UsersResult(this.Json?.GetArray("value") ?? JsonArray.Empty);

		public bool HasFailed() => this.Json == null || this.Json.Has("error");

		public ErrorResult? Error => this.Json?.GetObject("error") is { } err ? new ErrorResult(err) : null;

	}

	public readonly struct CodeExchangeResult : IJsonPackable
	{
		private readonly JsonObject Json;
		public CodeExchangeResult(JsonObject json)
		{
			this.Json = json ?? JsonObject.Empty;
		}

		public JsonObject ToJson() => this.Json;

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => this.Json;

		public string? TokenType => this.Json.Get<string?>("token_type");

		public string? BusinessPhones => this.Json.Get<string?>("scope");

		public string? ExpiresIn => this.Json.Get<string?>("expires_in");

		public string? ExtExpiresIn => this.Json.Get<string?>("ext_expires_in");

		public string? AccessToken => this.Json.Get<string?>("access_token");

		public bool HasFailed() => this.Json == null || this.Json.Has("error");

		public ErrorResult? Error
		{
			get
			{
				if (this.Json.Has("error"))
				{
                    // "error" may be a plain string paired with "error_description", or a nested
                    // object. Both become an ErrorResult with code and message, and any other JSON
                    // type falls through to null.
                    switch (this.Json["error"].Type)
                    {
                        case JsonType.String:
							return new ErrorResult(JsonObject.Create(
								"code", (JsonValue) this.Json.Get<string>("error"),
								"message", (JsonValue) this.Json.Get<string>("error_description")
								));

						case JsonType.Object:
							return this.Json?.GetObject("error") is { } err ? new ErrorResult(err) : null;
					}
				}

				return default(ErrorResult?);
			}

		}
	}

}
