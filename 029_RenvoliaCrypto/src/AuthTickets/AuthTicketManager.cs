using System;
using System.Collections.Generic;
using System.Security;
using NodaTime;

namespace Renvolia.Crypto.AuthTickets
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	/// <summary>
	/// Issues tickets and turns them into protected base64url tokens. Protectors are created once
	/// per purpose and cached.
	/// </summary>
	public class AuthTicketManager
	{

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "AuthTicketManager");

		private IDataProtectionProvider m_protectedProvider = null;

		public AuthTicketManager(Func<IDataProtectionProvider> createProtectionProvider, IClock clock = null)
		{
			this.CreateProtectionProvider = createProtectionProvider;
			this.Clock = clock ?? SystemClock.Instance;
		}

		/// <summary>Method to create a new instance of the protection provider.</summary>
		public Func<IDataProtectionProvider> CreateProtectionProvider { get; }

		/// <summary>Clock used to generate timestamps</summary>
		public IClock Clock { get; }

		/// <summary>Access the protection provider</summary>
		protected IDataProtectionProvider ProtectorProvider => m_protectedProvider ?? (m_protectedProvider = this.CreateProtectionProvider.Invoke());

		private Dictionary<string, IDataProtector> CachedProviders { get; } = new Dictionary<string, IDataProtector>(StringComparer.Ordinal);

		/// <summary>Retourne une instance du fournisseur de protection pour un nouveau "cas d'utilisation" (purpose) donné.</summary>
		protected IDataProtector GetProtector(string purpose)
		{
			// The lock keeps one protector per purpose. ProtectorProvider is first built from
			// inside it.
			lock (this.CachedProviders)
			{
				if (!this.CachedProviders.TryGetValue(purpose, out var protector))
				{
					protector = ProtectorProvider.CreateProtector(purpose);
					this.CachedProviders[purpose] = protector;
				}
				return protector;
			}
		}

		/// <summary>Protège des données</summary>
		public int Protect(ref SliceWriter output, Slice secret, string purpose, int paddingAfter = 0)
		{
			Contract.NotNullOrEmpty(purpose, nameof(purpose));

			// The purpose is checked first. Empty input writes nothing, returns 0 and creates no
			// protector.
			if (secret.Count == 0) return 0;

			return GetProtector(purpose).Protect(ref output, secret, paddingAfter);
		}

		/// <summary>Déprotège des données</summary>
		public int Unprotect(ref SliceWriter output, Slice opaque, string purpose)
		{
			Contract.NotNullOrEmpty(purpose, nameof(purpose));

			// For an empty input the output stays empty, so AuthTicket.Decode then rejects it.
			if (opaque.Count == 0) return 0;

			return GetProtector(purpose).Unprotect(ref output, opaque);
		}

		/// <summary>Create a new auth ticket that represents the authentication of a User and/o a Device</summary>
		/// <param name="userId">Identifier of the user session</param>
		/// <param name="deviceId">Identifier of the device</param>
		/// <param name="lifespan">Lifespan of the ticket</param>
		public AuthTicket CreateTicket(string userId, string deviceId, Duration? lifespan, Instant? now = null)
		{
			// NOTE: userId and/or deviceId can be null or empty, but at least one must be mentioned!
			if (String.IsNullOrEmpty(userId) && String.IsNullOrEmpty(deviceId))
				throw new InvalidOperationException("You must specify at least one of userId or deviceId");

			// Callers may pass now to fix the creation time. A null lifespan gives a ticket that
			// never expires.
			now = now ?? this.Clock.GetCurrentInstant();
			var t = new AuthTicket
			{
				Serial = Uuid128.NewUuid(),
				UserId = userId,
				DeviceId = deviceId,
				CreatedAt = now.Value,
				ExpiresAt = lifespan != null ? (now.Value + lifespan.Value) : default(Instant?),
				Attributes = new Dictionary<string, string>(StringComparer.Ordinal),
			};
			return t;
		}

		/// <summary>Create an authentification token from a ticket</summary>
		public string EncodeAuthenticationToken(string purpose, AuthTicket ticket)
		{
			// The token is a 5-byte marker in clear, then the protected ticket, all in base64url.
			// It must be decoded with the same purpose it was encoded with.
			var writer = new SliceWriter();

			// magic cookie pour token d'auth
			writer.WriteBytes(0xF0, 0x9F, 0x98, 0x8E, 0x00); // COOL:BLACK_SUNGLASSES

			Protect(ref writer, ticket.Encode(), purpose);

			return Base64Encoding.ToBase64UrlString(writer.ToSlice());
		}

		/// <summary>Decode an authentification token and returns the ticket</summary>
		public AuthTicket DecodeAuthenticationToken(string purpose, string token)
		{
			var reader = Base64Encoding.FromBase64UrlString(token).AsSlice().ToSliceReader();

			// Tokens that are too short or carry a wrong marker end in the same exception as a
			// failed unprotect.
			if (reader.Remaining >= 5)
			{
				var m = reader.ReadBytes(5);

				if (m[0] == 0xF0 && m[1] == 0x9F && m[2] == 0x98 && m[3] == 0x8E && m[4] == 0x00) // COOL:BLACK_SUNGLASSES
				{
					// magic cookie ok
					var bytes = new SliceWriter();
					try
					{
						Unprotect(ref bytes, reader.ReadToEnd(), purpose);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						goto bogus;
					}

					// A bad ticket throws its own SecurityException from Decode, which this method
					// does not catch.
					return AuthTicket.Decode(bytes.ToSlice());
				}
			}

			bogus:
			throw new SecurityException("Authentication token is invalid.");
		}

		/// <summary>Decode and validate an authentification token</summary>
		public AuthTicket DecodeAndValidateAuthenticationToken(string purpose, string token, Instant? now = null)
		{
			now = now ?? this.Clock.GetCurrentInstant();

			try
			{
				var ticket = DecodeAuthenticationToken(purpose, token);

				// check dates
				if (ticket.CreatedAt > now) // created in the future!?
					throw new SecurityException("Authentication ticket is invalid.");
				// With a null ExpiresAt both lifted comparisons are false, so such a ticket never
				// expires.
				if (ticket.ExpiresAt < ticket.CreatedAt) // invalid
					goto expired;
				if (ticket.ExpiresAt <= now) // expired!
					goto expired;

				return ticket;

				expired:
				// no trace! security doesn't like to give away hints on how things work!
				throw new SecurityException("Authentication ticket has expired.");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// The SecurityExceptions above are caught here too, so callers always get the
				// "invalid" message, even for expired tickets.
				throw new SecurityException("Authentication ticket is invalid.");
			}
		}

	}

}
