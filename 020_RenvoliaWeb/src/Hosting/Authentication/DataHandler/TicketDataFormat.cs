/*
 * Serializes a ticket to JSON holding its identity's authentication type, one object per claim
 * (type, value, value type) and the property items. The UTF-8 bytes are sealed with the data
 * protector and written as base64url. Unprotect reverses each step and rebuilds a new
 * ClaimsIdentity and new properties.
 */
namespace Renvolia.Web.Hosting.Authentication.DataHandler
{
	using System;
	using System.Security.Claims;
	using Renvolia.Crypto;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	/// <summary>Authentication tickets as protected base64url text: the identity, its claims and the properties in JSON, sealed by a data protector</summary>
	public sealed class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
	{
		private readonly IDataProtector m_protector;

		public TicketDataFormat(IDataProtector protector)
		{
			Contract.NotNull(protector, nameof(protector));
			m_protector = protector;
		}

		public string Protect(AuthenticationTicket data)
		{
			Contract.NotNull(data, nameof(data));

			var claims = new JsonArray();
			// A ticket without an identity still yields a token, with an empty claims array and a
			// null authentication type.
			if (data.Identity != null)
			{
				foreach (var claim in data.Identity.Claims)
				{
					claims.Add(JsonObject.Create("Type", claim.Type, "Value", claim.Value, "ValueType", claim.ValueType));
				}
			}
			var obj = new JsonObject
			{
				["AuthenticationType"] = data.Identity?.AuthenticationType,
				["Claims"] = claims,
				["Properties"] = data.Properties.Items,
			};

			var writer = new SliceWriter(256);
			m_protector.Protect(ref writer, Slice.FromStringUtf8(obj.ToJson()));
			return Base64Encoding.ToBase64UrlString(writer.ToSlice());
		}

		public AuthenticationTicket Unprotect(string protectedText)
		{
			// Null or empty text means no ticket, and the protector is not called.
			if (string.IsNullOrEmpty(protectedText)) return null;
			try
			{
				var writer = new SliceWriter(256);
				m_protector.Unprotect(ref writer, Base64Encoding.FromBase64UrlString(protectedText).AsSlice());
				var obj = CrystalJson.ParseObject(writer.ToSlice().ToStringUtf8());

				var identity = new ClaimsIdentity(obj.Get<string>("AuthenticationType", default(string)));
				if (obj.TryGetArray("Claims", out var claims))
				{
					foreach (var item in claims)
					{
						var claim = (JsonObject) item;
						// A claim without ValueType is read back as a string value.
						identity.AddClaim(new Claim(claim.Get<string>("Type", true), claim.Get<string>("Value", true), claim.Get<string>("ValueType", default(string)) ?? ClaimValueTypes.String));
					}
				}
				// If Properties is missing, properties stays null, and the
				// AuthenticationProperties constructor then creates a new empty object.
				obj.TryGetObject("Properties", out var properties);
				return new AuthenticationTicket(identity, new AuthenticationProperties(properties));
			}
			catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException || e is InvalidCastException)
			{ // not one of our tickets, or tampered with
				// Only format, cryptographic and cast failures are turned into null; any other
				// exception propagates.
				return null;
			}
		}
	}

}
