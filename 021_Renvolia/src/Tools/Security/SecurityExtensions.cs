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

		/// <summary>Génère un mot de passe aléatoire, différent à chaque appel</summary>
		/// <returns>Chaîne en Base64 de 20 octets aléatoires</returns>
		public static string GeneratePassword()
		{
			var bytes = new byte[20];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			// 20 bytes always give a 28-character Base64 string.
			return Convert.ToBase64String(bytes);
		}



	}
}
