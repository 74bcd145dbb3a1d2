/*
 * Runs SecretProvider on a real Config. The constructor climbs from the test's base folder to the
 * shipped config.xml, copies it into a new temporary folder and loads the copy; Dispose unloads
 * Config and deletes the folder. Each test works on the certificates node at
 * DefaultCertificatePath, with a self-signed certificate and a 2048-bit RSA key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvolia.Configuration;
using Renvolia.Security.Certificates;
using Renvolia.Watchdoc.Servers;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Servers
{
	/// <summary>The server keeps its certificates in the "certificates" section of its configuration</summary>
	public class SecretProviderTests : IDisposable
	{
		/// <summary>
		/// A new name per instance, and xUnit makes one instance per test, so no two tests share a
		/// copy.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-secrets-" + Guid.NewGuid().ToString("N"));

		public SecretProviderTests()
		{
			Directory.CreateDirectory(m_folder);
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "015_Renvolia", "src", "Watchdoc", "Configuration", "config.xml"))) dir = dir.Parent;
			var path = Path.Combine(m_folder, "config.xml");
			// Config.Load works on the copy, so any changes the tests make land there and not in
			// the shipped file.
			File.Copy(Path.Combine(dir.FullName, "015_Renvolia", "src", "Watchdoc", "Configuration", "config.xml"), path);
			Config.Load(path);
		}

		public void Dispose()
		{
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		[Fact]
		public void Saved_Certificate_Comes_Back_With_Its_Private_Key()
		{
			var secrets = new SecretProvider(Config.GetOrCreateConfigNode(SecretProvider.DefaultCertificatePath));
			var key = new RSACryptoServiceProvider(2048);
			var cert = CertificateHelper.CreateRootCACertificate("CN=renvolia-test", key, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));

			// Saved as PKCS#12 bytes with their password. Read back, it has the same thumbprint
			// and a private key, and an unknown name reads as false.
			secrets.SaveSecret("server-root", CertificateHelper.BuildP12("p12-password", cert, key), "p12-password", true);

			Assert.True(secrets.TryGetSecret("server-root", out X509Certificate2 found, out AsymmetricAlgorithm foundKey));
			Assert.Equal(cert.Thumbprint, found.Thumbprint);
			Assert.NotNull(foundKey);
			Assert.False(secrets.TryGetSecret("other", out X509Certificate2 _));

			Assert.True(secrets.DeleteSecret("server-root"));
			Assert.False(secrets.TryGetSecret("server-root", out X509Certificate2 _));
		}

		[Fact]
		public void Each_Certificate_Saved_With_Its_Key_Gets_A_Password_Of_Its_Own()
		{
			var secrets = new SecretProvider(Config.GetOrCreateConfigNode(SecretProvider.DefaultCertificatePath));
			var key = new RSACryptoServiceProvider(2048);
			var cert = CertificateHelper.CreateRootCACertificate("CN=renvolia-test", key, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));

			// With a null password, the provider chooses one for each entry, and the two passwords
			// differ although the certificate and key are the same.
			secrets.SaveSecret("first", cert, key, null);
			secrets.SaveSecret("second", cert, key, null);

			Assert.True(secrets.TryGetSecret("first", out byte[] _, out string first));
			Assert.True(secrets.TryGetSecret("second", out byte[] _, out string second));
			Assert.NotEqual(first, second);
			Assert.True(secrets.TryGetSecret("second", out X509Certificate2 found, out AsymmetricAlgorithm foundKey));
			Assert.Equal(cert.Thumbprint, found.Thumbprint);
			Assert.NotNull(foundKey);
		}
	}
}
