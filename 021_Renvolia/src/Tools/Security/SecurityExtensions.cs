namespace Renvolia.Tools.Security
{
	using System;
	using Renvolia;
	using Renvolia.Security.Cryptography;
	using System.Text;
	using System.Security.Cryptography;
	using Renvolia.Diagnostics;

	public static class SecurityExtensions
	{

		/// <summary>Génère un mot de passe, en se basant sur le nom de l'application et le nom de la machine (salt)</summary>
		/// <returns>Chaîne en Base64 du hash SHA1 du nom de la machine et du nom de l'application</returns>
		public static string GeneratePassword()
		{
			// The separators and the machine's fully qualified name are part of the hash input, so
			// renaming the machine or product changes the password.
			string salt =
				HardwareInfo.GetComputerNameDnsFullyQualified() + "!" +
				Oem.Watchdoc.Name + "#";

            using (var sha1 = HashAlgorithmHelper.CreateSha1())
            {
				// SHA-1 yields 20 bytes, always giving a 28-character Base64 string.
				return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(salt)));
            }
		}



	}
}
