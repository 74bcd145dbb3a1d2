namespace Renvolia.Web.Hosting.Identity
{
	using System;
	using System.Diagnostics;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Crypto;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting.Authentication.DataHandler;
	using Renvolia.Web.Hosting.Authentication.DataHandler.Encoder;

	/// <summary>Custom implementation of <see cref="IUserTokenProvider{TUser}"/> that does not require a backing store.</summary>
	[DebuggerDisplay("Name={" + nameof(Name) + "}, TokenLifeSpan={" + nameof(TokenLifespan) + "}")]
	public sealed class DataProtectorTokenProvider<TUser> : IUserTokenProvider<TUser>
		where TUser : class
	{
		/// <summary>
		/// Used both when issuing and when checking, so a replacement clock must return comparable
		/// times for both.
		/// </summary>
		public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

		public DataProtectorTokenProvider(string name, IDataProtector protector, ITextEncoder? encoder = null)
		{
			Contract.NotNull(name);
			Contract.NotNull(protector);

			this.Name = name;
			this.Protector = protector;
			this.Encoder = encoder ?? Base64TextEncoder.WebSafe;
			this.TokenLifespan = TimeSpan.FromDays(1);
		}

		public string Name { get; }

		public IDataProtector Protector { get; }

		public ITextEncoder Encoder { get; }

		public TimeSpan? TokenLifespan { get; set; }

		public Task<string> GenerateAsync(string? purpose, UserManager<TUser> manager, TUser user, CancellationToken ct)
		{
			Contract.NotNull(manager);
			Contract.NotNull(user);

			ct.ThrowIfCancellationRequested();

			var userId = manager.GetUserId(user);
			var securityStamp = default(string);
			if (manager.SupportsUserSecurityStamp)
			{ // note: not all user store will save the stamp as a string, but a binary blob or some other thing!
			  // we get it as string since the underlying DataProtector wants a textual value anyway..
				securityStamp = manager.GetSecurityStamp(user)!;
			}

			// Token fields:
			// - Version: 1 byte = 84 (ASCII 'T') this lets us change the format easily...
			// - (if TokenLifespan is defined) Timestamp: 8-byte LittleEndian (of DateTime.UtcNow.Ticks)
			// - UserId: Variable-length UTF-8 encoded string
			// - Purpose: Variable-length UTF-8 encoded string
			// - SecurityToken: Variable-length UTF-8 encoded string

			var ms = new SliceWriter(64);
			ms.WriteByte(84); //'T' from TOTP

			// Whether the timestamp is written depends on TokenLifespan at generation, and
			// validation reads it only if TokenLifespan is set then. Switching it between null and
			// a value makes earlier tokens unreadable.
			if (this.TokenLifespan != null)
			{
				var timestamp = this.Clock().ToUniversalTime();
				ms.WriteFixed64(timestamp.Ticks);
			}
			//note: there's nothing to protect from a DDoS here, we are protected by the Token Lifespan, which must have been provided by the caller!
			//if it wasn't provided (or null), then a this token never expires. This is not our problem, and up to the caller to take steps to mitigate!

			ms.WriteVarStringUtf8(userId);
			// A null purpose is written as an empty string.
			ms.WriteVarStringUtf8(purpose ?? string.Empty);
			ms.WriteVarStringUtf8(securityStamp ?? string.Empty);

			var clear = ms.ToSlice();
			var buf = default(SliceWriter);
			this.Protector.Protect(ref buf, clear);
			var data = buf.ToSlice();

			return Task.FromResult(this.Encoder.Encode(data));
		}

		public Task<bool> ValidateAsync(string? purpose, string? token, UserManager<TUser> manager, TUser user, CancellationToken ct)
		{
			Contract.NotNull(manager);
			Contract.NotNull(user);

			ct.ThrowIfCancellationRequested();

			try
			{
				// Exceptions from decoding or unprotecting land in the outer catch and yield
				// false.
				var raw = this.Encoder.Decode(token);
				if (raw.Count == 0)
				{
					return TaskHelpers.False;
				}

				var ms = default(SliceWriter);
				this.Protector.Unprotect(ref ms, raw);
				raw = ms.ToSlice();

				if (raw.Count < 12
					|| raw.Array[raw.Offset] != 84)
				{ // not a valid TOTP token
					return TaskHelpers.False;
				}

				var timestamp = DateTime.MinValue;
				// Read once so the layout decision and the expiry check use the same value even if
				// the property is changed meanwhile.
				var tokenLifespan = this.TokenLifespan;
				string userId, actualPurpose, securityStamp;
				var reader = new SliceReader(raw);
				try
				{
					reader.Skip(1);

					if (tokenLifespan != null)
					{
						timestamp = new DateTime((long)reader.ReadFixed64(), DateTimeKind.Utc);
					}

					userId = reader.ReadVarString();
					actualPurpose = reader.ReadVarString();
					securityStamp = reader.ReadVarString();
				}
				catch (Exception e) when (!e.IsFatalError())
				{ // buffer over-read, unicode decoding error, ...
					return TaskHelpers.False;
				}

				// Bytes left after the three strings mean the layout does not match, so the token
				// is rejected.
				if (reader.Remaining > 0)
				{ // unexpected trailing data
					return TaskHelpers.False;
				}

				if (tokenLifespan != null)
				{
					var now = this.Clock().ToUniversalTime();
					// Issued at 10:00 with a one-day lifespan, the token passes until 10:00 the
					// next day; exactly at that instant the delta is zero and it still passes.
					var deltaSeconds = (timestamp.ToUniversalTime() + tokenLifespan) - now;
					if (deltaSeconds.Value < TimeSpan.Zero)
					{ // token has expired!
						return TaskHelpers.False;
					}
				}

				// expected userId must match actual UserId
				if (!string.Equals(userId, manager.GetUserId(user), StringComparison.Ordinal))
				{ // bad user
					return TaskHelpers.False;
				}

				// purpose must match
				if (actualPurpose != purpose)
				{ // bad purpose
					return TaskHelpers.False;
				}

				if (manager.SupportsUserSecurityStamp)
				{ // the security stamp must match the value stored for that user
					// => if the user password has changed, all tokens are invalidated

					var stamp = manager.GetSecurityStamp(user);
					if (!string.Equals(securityStamp, stamp, StringComparison.Ordinal))
					{ // the security stamp has changed
						return TaskHelpers.False;
					}
				}
				else
				{ // without stamp, the token should be empty
					// Without stamp support, only tokens carrying an empty stamp are accepted.
					return Task.FromResult(string.IsNullOrEmpty(securityStamp));
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{ // token is invalid
				return TaskHelpers.False;
			}

			return TaskHelpers.True;
		}

	}

}
