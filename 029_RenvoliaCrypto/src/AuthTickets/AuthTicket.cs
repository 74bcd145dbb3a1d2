using System;
using System.Collections.Generic;
using System.Security;
using NodaTime;

namespace Renvolia.Crypto.AuthTickets
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	/// <summary>Ticket d'authentification d'un utilisateur et/ou d'un poste</summary>
	public sealed class AuthTicket
	{

		/// <summary>Identifiant unique de ce ticket</summary>
		public Uuid128 Serial { get; set; }

		/// <summary>Identifiant de l'utilisateur</summary>
		public string UserId { get; set; }

		/// <summary>Identifiant du poste du client (CON-{guid}, IP, etc...)</summary>
		public string DeviceId { get; set; }

		/// <summary>Date de création du ticket</summary>
		public Instant CreatedAt { get; set; }

		/// <summary>Date d'expiration du ticket</summary>
		public Instant? ExpiresAt { get; set; }

		/// <summary>Liste d'attributs associés au ticket</summary>
		public Dictionary<string, string> Attributes { get; set; }

		/// <summary>Encode ce ticket dans un buffer binaire.</summary>
		public Slice Encode()
		{
			// Layout, which Decode reads in the same order: a 4-byte marker, a 16-byte serial,
			// UserId and DeviceId as length-prefixed UTF-8, and created and expiry times as fixed
			// 64-bit Unix ticks. Then come the attribute count and the key/value pairs. A null
			// expiry is written as 0.
			var writer = new SliceWriter();

			// magic cookie
			writer.WriteBytes(0xF0, 0x9F, 0x94, 0x91); // KEY

			// Serial
			writer.WriteUuid128(Serial);
			// UserId
			writer.WriteVarStringUtf8(this.UserId);
			// DeviceId
			writer.WriteVarStringUtf8(this.DeviceId);

			// Created
			writer.WriteFixed64(CreatedAt.ToUnixTimeTicks());
			// Expires
			writer.WriteFixed64(ExpiresAt?.ToUnixTimeTicks() ?? 0L);

			// Null or empty attributes become a single 0 byte (a count of zero), so Decode returns
			// an empty dictionary.
			if (Attributes?.Count > 0)
			{
				writer.WriteVarInt32((uint) Attributes.Count);
				foreach (var kvp in Attributes)
				{
					writer.WriteVarStringUtf8(kvp.Key);
					writer.WriteVarStringUtf8(kvp.Value);
				}
			}
			else
			{
				writer.WriteByte(0);
			}

			return writer.ToSlice();
		}

		/// <summary>Décode ce ticket depuis un buffer binaire.</summary>
		public static AuthTicket Decode(Slice bytes)
		{
			// Every parse failure, including exceptions from the reader, ends in the same
			// SecurityException.
			var reader = bytes.ToSliceReader();

			var ticket = new AuthTicket();

			try
			{
				// magic cookie
				if (reader.Remaining < 4) goto invalid;
				var m = reader.ReadBytes(4);
				if (m[0] != 0xF0 || m[1] != 0x9F || m[2] != 0x94 || m[3] != 0x91) goto invalid; //KEY

				if (reader.Remaining < 16) goto invalid;
				ticket.Serial = reader.ReadUuid128();

				// 18 is the least that can remain here: 1 length byte for each of the 2 strings,
				// plus 16 bytes for the two timestamps.
				if (reader.Remaining < 18) goto invalid;
				ticket.UserId = reader.ReadVarStringUtf8().ToStringOrDefault();
				ticket.DeviceId = reader.ReadVarStringUtf8().ToStringOrDefault();

				if (reader.Remaining < 16) goto invalid;
				long t = (long) reader.ReadFixed64();
				if (t < 0) goto invalid;
				ticket.CreatedAt = Instant.FromUnixTimeTicks(t);
				t = (long) reader.ReadFixed64();
				if (t < 0) goto invalid;
				// A 0 means no expiry, matching what Encode writes for a null ExpiresAt.
				ticket.ExpiresAt = t <= 0 ? default(Instant?) : Instant.FromUnixTimeTicks(t);

				int n = (int) reader.ReadVarInt32();
				if (n < 0) goto invalid;
				// Caps the count at 1024, so a corrupt count cannot pre-size a huge dictionary.
				if (n > 1024) goto invalid; //too big!

				var attrs = new Dictionary<string, string>(n, StringComparer.Ordinal);
				for (int i = 0; i < n; i++)
				{
					var key = reader.ReadVarStringUtf8();
					var val = reader.ReadVarStringUtf8();

					// A duplicate key makes Add throw, and it is reported as an invalid ticket.
					attrs.Add(key.ToString(), val.ToString());
				}

				ticket.Attributes = attrs;

				// Any trailing byte makes the ticket invalid.
				if (reader.Remaining != 0) goto invalid;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				goto invalid;
			}

			return ticket;

			invalid:
			throw new SecurityException("Invalid authentication ticket.");
		}

	}

}
