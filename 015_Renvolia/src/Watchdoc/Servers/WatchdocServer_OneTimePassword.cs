/*
 * Rebuilds a certificate or private key held in a config node. A Base64 salt from one path and the
 * caller's password go through PBKDF2 (Rfc2898DeriveBytes), and the Base64 of the derived bytes is
 * the password DecodeSecret uses on the value at another path. Both methods follow these same
 * steps and differ only in which output they return.
 */
namespace Renvolia.Watchdoc.Servers
{
	using Renvolia.Configuration;
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	public partial class WatchdocServer
	{
		/// <summary>
		/// Changing this yields different derived bytes, so secrets stored earlier would no longer
		/// decode.
		/// </summary>
		public const int ITERATION_COUNT = 1000;
		/// <summary>
		/// Passed to GetBytes, so it is a byte count, not bits.
		/// </summary>
		public const int KEY_LENGTH = 512;

		#region Public Keys...

		protected X509Certificate2 DecodePublicCert(ConfigNode config, string saltPath, string keyPath, string password)
		{
			string keyDigits = config.GetString(keyPath);
			string sSalt = config.GetString(saltPath, null);
			// An empty or absent salt throws here, before any derivation runs.
			if (string.IsNullOrEmpty(sSalt)) throw new InvalidOperationException("Cannot retrieve key, salt is missing...");
			var salt = Convert.FromBase64String(sSalt);
			byte[] key;
			using (var deriv = new Rfc2898DeriveBytes(password, salt) { IterationCount = ITERATION_COUNT })
			{
				key = deriv.GetBytes(KEY_LENGTH);
			}

			X509Certificate2 cert;
			AsymmetricAlgorithm privateKey;
			X509Certificate2[] chain;

			// decode the certificate using the password
			Domains.MasterDomainControllerView.DecodeSecret(keyDigits, out cert, out privateKey, out chain,
				Convert.ToBase64String(key));

			// assume success, (decoding would throw for a bad digital signature)
			return cert;
		}

		#endregion

		#region Private Keys...

		/// <summary>
		/// Returns only the private key; the decoded certificate and chain are dropped.
		/// </summary>
		protected AsymmetricAlgorithm DecodePrivateKey(ConfigNode config, string saltPath, string keyPath, string password)
		{
			string keyDigits = config.GetString(keyPath);
			string sSalt = config.GetString(saltPath, null);

			if (string.IsNullOrEmpty(sSalt)) throw new InvalidOperationException("Cannot retrieve key, salt is missing...");
			var salt = Convert.FromBase64String(sSalt);
			byte[] key;
			using (var deriv = new Rfc2898DeriveBytes(password, salt) { IterationCount = ITERATION_COUNT })
			{
				key = deriv.GetBytes(KEY_LENGTH);
			}

			X509Certificate2 cert;
			AsymmetricAlgorithm privateKey;
			X509Certificate2[] chain;

			// decode the private key using the password
			Domains.MasterDomainControllerView.DecodeSecret(keyDigits, out cert, out privateKey, out chain,
				Convert.ToBase64String(key));

			// assume success, (decoding would throw for a bad digital signature)
			return privateKey;
		}

		#endregion
	}
}
