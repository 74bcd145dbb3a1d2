/*
 * Checks two IDataProtector implementations through Protect and Unprotect helpers that write into
 * a SliceWriter. One is the key-ring protector, whose key is created on first use and stored in an
 * IKeyRepository. The other is WatchdocDataProtector, built from a seed and a purpose. The tests
 * require round trips and a stored key shared between two rings. They also require rejection of a
 * changed byte, another purpose, a key the ring cannot find, a truncated payload, another seed and
 * a changed first byte.
 */
using System;
using System.Security.Cryptography;
using Renvolia.Crypto;
using Renvolia.Memory;
using Renvolia.Web.DataProtection.KeyManagement;
using Renvolia.Web.DataProtection.Repositories;
using Renvolia.Web.Hosting.DataProtection;
using Xunit;

namespace Renvolia.Tests.Web
{
	/// <summary>Payloads protected with the default key of a key ring, or with the server's password-based protector</summary>
	public class DataProtectionTests
	{
		private static Slice Protect(IDataProtector protector, Slice data)
		{
			var writer = new SliceWriter(64);
			protector.Protect(ref writer, data);
			return writer.ToSlice();
		}

		private static Slice Unprotect(IDataProtector protector, Slice data)
		{
			var writer = new SliceWriter(64);
			protector.Unprotect(ref writer, data);
			return writer.ToSlice();
		}

		private static KeyRingProvider NewKeyRing(IKeyRepository repository)
		{
			// Each call builds a new provider, so only the repository passed in is shared between
			// rings.
			return new KeyRingProvider(new JsonKeyManager(repository), new KeyManagementOptions(), new DefaultKeyResolver());
		}

		[Fact]
		public void Key_Ring_Protects_And_Unprotects_And_Refuses_A_Tampered_Payload()
		{
			var repository = new EphemeralJsonRepository();
			// The purposes are nested: "auth", then "cookie".
			var protector = new KeyRingBasedDataProtectionProvider(NewKeyRing(repository)).CreateProtector("auth").CreateProtector("cookie");
			var payload = Slice.FromStringUtf8("user=alice;role=admin");

			var sealed1 = Protect(protector, payload);
			// Nothing is stored until the first Protect call, which stores exactly one key.
			Assert.Single(repository.GetAllKeys()); // the first protection created the default key
			Assert.DoesNotContain("alice", sealed1.ToBase64());
			Assert.Equal("user=alice;role=admin", Unprotect(protector, sealed1).ToStringUtf8());

			// another ring reads the same stored key back, and unprotects
			var other = new KeyRingBasedDataProtectionProvider(NewKeyRing(repository)).CreateProtector("auth;cookie");
			// A single "auth;cookie" purpose unprotects what the nested "auth" then "cookie"
			// protected, so the two forms give the same purpose.
			Assert.Equal("user=alice;role=admin", Unprotect(other, sealed1).ToStringUtf8());

			var tampered = sealed1.GetBytes();
			// Flips one bit 40 bytes before the end; ThrowsAny also accepts types derived from
			// CryptographicException.
			tampered[tampered.Length - 40] ^= 1;
			Assert.ThrowsAny<CryptographicException>(() => Unprotect(protector, tampered.AsSlice()));
		}

		[Fact]
		public void Another_Purpose_Or_An_Unknown_Key_Cannot_Unprotect()
		{
			var ring = new KeyRingBasedDataProtectionProvider(NewKeyRing(new EphemeralJsonRepository()));
			var sealed1 = Protect(ring.CreateProtector("auth"), Slice.FromStringUtf8("secret"));

			Assert.ThrowsAny<CryptographicException>(() => Unprotect(ring.CreateProtector("other"), sealed1));
			// a ring whose store does not hold the key
			var stranger = new KeyRingBasedDataProtectionProvider(NewKeyRing(new EphemeralJsonRepository())).CreateProtector("auth");
			// Throws requires exactly CryptographicException when the ring's store has no matching
			// key.
			Assert.Throws<CryptographicException>(() => Unprotect(stranger, sealed1));
			// Only the first 10 bytes are kept, and this must also fail with
			// CryptographicException.
			Assert.Throws<CryptographicException>(() => Unprotect(ring.CreateProtector("auth"), sealed1.Substring(0, 10)));
		}

		[Fact]
		public void Server_Protector_From_A_Password_Round_Trips_And_Checks_Its_Signature()
		{
			var protector = WatchdocDataProtector.Create(Slice.FromStringUtf8("server seed"), "tokens");
			var sealed1 = Protect(protector, Slice.FromStringUtf8("ticket"));
			// A protector created again from the same seed and purpose unprotects, so nothing
			// depends on state kept in the first instance.
			Assert.Equal("ticket", Unprotect(WatchdocDataProtector.Create(Slice.FromStringUtf8("server seed"), "tokens"), sealed1).ToStringUtf8());

			Assert.ThrowsAny<CryptographicException>(() => Unprotect(WatchdocDataProtector.Create(Slice.FromStringUtf8("other seed"), "tokens"), sealed1));
			var bytes = sealed1.GetBytes();
			// A changed first byte fails with FormatException, not CryptographicException, so it
			// is rejected as a format error.
			bytes[0] = (byte) 'X';
			Assert.Throws<FormatException>(() => Unprotect(protector, bytes.AsSlice()));
		}
	}
}
