using System;
using System.Diagnostics;
using System.Security.Cryptography;
using Renvolia.Crypto;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Hosting.Authentication
{
	/// <summary>
	/// Secret stores a hash, never the clear text; VerifySecret hashes the candidate and compares.
	/// </summary>
	[DebuggerDisplay("Id={Id}, Name={Name}, Active={Active}, NotBefore={NotBefore}, NotAfter={NotAfter}, Confidential={Confidential}, AllowedOrigin={AllowedOrigin}")]
	public sealed class AuthenticationClient
	{
		public string Id
		{
			get;
			set;
		}

		/// <summary>Computed hash of the application secret</summary>
		public string Secret
		{
			get;
			set;
		}

		public string Name
		{
			get;
			set;
		}

		public bool Confidential
		{
			get;
			set;
		}

		public bool Active
		{
			get;
			set;
		}

		public TimeSpan RefreshTokenLifeTime
		{
			get;
			set;
		}

		public string AllowedOrigin
		{
			get;
			set;
		}

		/// <summary>Optional date before which the client token is not yet valid</summary>
		public DateTimeOffset? NotBefore { get; set; }

		/// <summary>Optional date after which the client token is no longer valid</summary>
		public DateTimeOffset? NotAfter { get; set; }

		/// <summary>If true, the token can only be exchanged over HTTPS (no development environment)</summary>
		public bool SecureChannelOnly { get; set; }

		/// <summary>Optional identifier of the algorithm used to compute signatures. If empty, the default value (as specified on this class instance) will be used</summary>
		public string AlgId { get; set; }

		/// <summary>Validate the options instance for issues</summary>
		/// <returns>True if the instance is valid, otherwise false</returns>
		public bool Validate()
		{
			// Text fields must be non-blank and the lifetime non-negative. When both NotBefore and
			// NotAfter are set, they must be in order and AlgId must be given.
			return (!string.IsNullOrWhiteSpace(this.Id)
				&& !string.IsNullOrWhiteSpace(this.Secret)
				&& !string.IsNullOrWhiteSpace(this.Name)
				&& !string.IsNullOrWhiteSpace(this.AllowedOrigin)
				&& this.RefreshTokenLifeTime >= TimeSpan.Zero
				&& (this.NotBefore == null || this.NotAfter == null || (this.NotBefore <= this.NotAfter && !string.IsNullOrWhiteSpace(this.AlgId)))
			);
		}

		/// <summary>Compute the hash of the secret, Id and name</summary>
		/// <param name="secret">Current secret of this client</param>
		/// <param name="offset">Offset of the first byte of the secret</param>
		/// <param name="count">Length of the secret</param>
		/// <returns>Hash of the secret, that can be stored in plain text</returns>
		private string ComputeHash(byte[] secret, int offset, int count)
		{
			// Id and Name are part of the hashed input, so changing either makes the stored Secret
			// stop matching.
			return CryptoHelper.Hash(this.Id + this.Name + Convert.ToBase64String(secret, offset, count));
		}

		/// <summary>Verify that a clear-text secret is allowned for this client</summary>
		/// <param name="secret">Clear-text secret to verify</param>
		/// <param name="offset">Offset of the first byte of the secret</param>
		/// <param name="count">Length of the secret</param>
		/// <returns>True if can be used with this client, otherwise false</returns>
		public bool VerifySecret(byte[] secret, int offset, int count)
		{
			Contract.NotNull(secret, nameof(secret));
			// Example: with a 16-byte secret, offset 4 and count 12 pass, but count 13 is
			// rejected.
			if (offset < 0 || count < 0) throw new ArgumentException(offset < 0 ? nameof(offset) : nameof(count));
			if (offset + count > secret.Length) throw new ArgumentException(nameof(count));
			var hash = ComputeHash(secret, offset, count);
			// Exact ordinal match with the stored hash.
			return string.Equals(hash, this.Secret, StringComparison.Ordinal);
		}

		public const string ClientIdKey = "as:client_id";
		public const string ClientSecretKey = "as:client_secret";
		public const string ClientAllowedOriginKey = "as:clientAllowedOrigin";
		public const string ClientRefreshTokenLifeTimeKey = "as:clientRefreshTokenLifeTime";
		public const string DeviceIdKey = "as:device_id";
	}

}
