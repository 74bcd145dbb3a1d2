/*
 * Tests the PUK and PIN code algorithms of the authentication layer and two SQL-backed
 * directories. The seeded and short PUK algorithms turn a user SID and login into a numeric code,
 * which maps back to the SID plus a control value checked against the login. The mini PIN
 * algorithm derives a code from a period seed, a domain, a secret and the login. The directory
 * tests create a uniquely named PostgreSQL table and write a config pointing a directory at it.
 * They then log in, or look up a card, through AuthManager and drop the table in finally.
 */
using System;
using System.ComponentModel.Design;
using System.Data.Common;
using System.IO;
using System.Security;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Authentication.Tools;
using Renvolia.Authentication.LDAP;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Security;
using Xunit;

namespace Renvolia.Tests.Authentication
{
	public class PinPukCodeTests
	{
		/// <summary>
		/// Domain part of the test SIDs; a RID such as -1125 is appended after it.
		/// </summary>
		private const string DomainSid = "S-1-5-21-539342173-2244587031-436994766";

		[Fact]
		public void Seeded_Puk_Code_Maps_Back_To_Its_User()
		{
			IPukCodeAlgorithm algo = new SeededPukCodeAlgorithm(123456, cryptographic: true);

			string puk = algo.ToPukCode(DomainSid + "-1125", "jdoe");
			Assert.Equal(10, puk.Length);
			Assert.NotEqual('0', puk[0]);

			// Decoding yields the RID and a control value. The caller passes the domain SID back
			// in to rebuild the full SID, and the control value is then checked against the login.
			Assert.Equal(DomainSid + "-1125", algo.ToUserSid(puk, DomainSid, out int control));
			Assert.True(algo.VerifyControlValue(control, "jdoe"));

			// another seed, or another domain, gives another code for the same user
			Assert.NotEqual(puk, new SeededPukCodeAlgorithm(654321, cryptographic: true).ToPukCode(DomainSid + "-1125", "jdoe"));
			// The same RID 1125 in another domain gives another code, so the domain also enters
			// the code.
			Assert.NotEqual(puk, algo.ToPukCode("S-1-5-21-1-2-3-1125", "jdoe"));
		}

		[Fact]
		public void Seeded_Puk_Code_Refuses_Mistyped_Or_Forged_Codes()
		{
			var algo = new SeededPukCodeAlgorithm(42, cryptographic: false);
			string puk = algo.ToPukCode(DomainSid + "-1125", "jdoe");

			// the last digit carries the parity of the other bits: changing it breaks the code
			char last = puk[9] == '0' ? '1' : (char) (puk[9] - 1);
			Assert.Null(algo.ToUserSid(puk.Substring(0, 9) + last, DomainSid, out _));
			// a digit missing, a leading zero, letters
			Assert.Null(algo.ToUserSid(puk.Substring(1), DomainSid, out _));
			Assert.Null(algo.ToUserSid("0" + puk.Substring(1), DomainSid, out _));
			Assert.Null(algo.ToUserSid("12345abcde", DomainSid, out _));
			// An empty domain SID gives no user.
			Assert.Null(algo.ToUserSid(puk, "", out _));
			// RIDs above 24 bits have no code, nor SIDs without a RID
			Assert.Null(algo.ToPukCode(DomainSid + "-16777216", "jdoe"));
			// A login in place of a SID has no RID to encode.
			Assert.Null(algo.ToPukCode("jdoe", "jdoe"));
		}

		[Fact]
		public void Short_Puk_Code_Carries_A_Control_Digit_Of_The_Account()
		{
			IPukCodeAlgorithm algo = new ShortPukCodeAlgorithm();

			string puk = algo.ToPukCode(DomainSid + "-1125", "jdoe");
			// The short code has 6 digits, against 10 for the seeded one.
			Assert.Equal(6, puk.Length);
			Assert.Equal(DomainSid + "-1125", algo.ToUserSid(puk, DomainSid, out int control));
			// The control check ignores case, so a differently cased login still passes.
			Assert.True(algo.VerifyControlValue(control, "JDoe"));
			Assert.Equal(ShortPukCodeAlgorithm.ComputeControlValue("jdoe"), control);
			// For any non-negative control, (control + 1) % 9 is a different value, so this checks
			// that a wrong control fails.
			Assert.False(algo.VerifyControlValue((control + 1) % 9, "jdoe"));

			// the legacy seed stands for a seed of 0
			Assert.Equal(puk, new ShortPukCodeAlgorithm(9219).ToPukCode(DomainSid + "-1125", "jdoe"));
			// A code that is too short, or contains a letter, gives null rather than an exception.
			Assert.Null(algo.ToUserSid("x", DomainSid, out _));
			Assert.Null(algo.ToUserSid("12a456", DomainSid, out _));
		}

		[Fact]
		public void Pin_Code_Is_Made_From_Domain_User_And_Seeds()
		{
			// 4-digit codes with zeroPad on; the test expects exactly four digits.
			IPinCodeAlgorithm algo = new MiniPinCodeAlgorithm(4, "CORP", "secret", zeroPad: true);

			// The first argument is the period seed; the third is 0 in every call here.
			string pin = algo.GenerateCode(20261213, "JDoe", 0);
			Assert.Matches("^[0-9]{4}$", pin);
			// the same user gets the same code, whatever the case of his login
			Assert.Equal(pin, algo.GenerateCode(20261213, "jdoe", 0));
			// A new instance with the same settings gives the same code, so the code depends only
			// on its inputs.
			Assert.Equal(pin, new MiniPinCodeAlgorithm(4, "CORP", "secret", zeroPad: true).GenerateCode(20261213, "jdoe", 0));

			// another period, user, secret or domain changes the codes
			Assert.NotEqual(Codes(algo, 20261213), Codes(algo, 20261214));
			Assert.NotEqual(Codes(algo, 20261213), Codes(new MiniPinCodeAlgorithm(4, "CORP", "other"), 20261213));
			Assert.NotEqual(Codes(algo, 20261213), Codes(new MiniPinCodeAlgorithm(4, "MAIN", "secret"), 20261213));

			// Both 0 and 19 are out of range for the code length.
			Assert.Throws<ArgumentOutOfRangeException>(() => new MiniPinCodeAlgorithm(0, "CORP", "secret"));
			Assert.Throws<ArgumentOutOfRangeException>(() => new MiniPinCodeAlgorithm(19, "CORP", "secret"));
		}

		[Fact]
		public void Pin_Code_Folds_The_Hash_Below_The_Mask()
		{
			Assert.Equal(0, MiniPinCodeAlgorithm.Fold(0, 10_000));
			// Worked example: below mask 10,000, 56781234 splits into 5678 and 1234, and the
			// expected fold 1234 ^ 5678 is 4860.
			Assert.Equal(1234 ^ 5678, MiniPinCodeAlgorithm.Fold(56781234, 10_000));
			// negative hashes are folded as their complement
			Assert.Equal(MiniPinCodeAlgorithm.Fold(56781233, 10_000), MiniPinCodeAlgorithm.Fold(-56781234, 10_000));
			// x runs from long.MaxValue down by factors of 7 to 1, so folds of very large hashes
			// are checked against the mask 1,000,000.
			for (long x = long.MaxValue; x > 0; x /= 7)
			{
				Assert.InRange(MiniPinCodeAlgorithm.Fold(x, 1_000_000), 0, 999_999);
			}
		}

		[Fact]
		public void Sql_Directory_Makes_The_Pin_Codes_Of_Its_Secret_And_Reads_The_Home_Folder_Column()
		{
			// the directory's users in a table of this test, on the PostgreSQL of RENVOLIA_PGSQL
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			var proxy = new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, (string) settings["Database"], (string) settings["Username"], (string) settings["Password"]);
			// A GUID in the table name keeps runs apart; the table is dropped in finally.
			string table = "users_" + Guid.NewGuid().ToString("N");
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE TABLE " + table + " (login varchar(64), password varchar(64), fullname varchar(128), email varchar(128), home varchar(128))"));
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("INSERT INTO " + table + " VALUES ('jdoe', 's3cret', 'John Doe', NULL, '//files/jdoe')"));
			var folder = Path.Combine(Path.GetTempPath(), "pin-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// Stays null if setup fails, so finally shuts it down only when it exists.
			AuthManager auth = null;
			try
			{
				// the home folder is the 7th column, after the group and the code; the PIN codes are made, not read
				var config = new XmlDocument();
				// Host and password are XML-escaped with SecurityElement.Escape. The two NULL
				// columns hold the places of group and code. The secret and domain given here are
				// the ones used to recompute the expected PIN code below.
				config.LoadXml("<config><directories><directory id=\"corp\"><authority>SQLGENAUTH</authority><sqlgen><sql>"
					+ "<dbmtype>PGSQL</dbmtype><server>" + SecurityElement.Escape((string) settings["Host"]) + "</server><port>" + settings["Port"] + "</port>"
					+ "<database>" + settings["Database"] + "</database><login>" + settings["Username"] + "</login><password>" + SecurityElement.Escape((string) settings["Password"]) + "</password></sql>"
					+ "<query-user-infos>SELECT login, password, fullname, email, NULL, NULL, home FROM " + table + " WHERE login=$LOGIN</query-user-infos>"
					+ "<sql-has-homefolder>true</sql-has-homefolder><sql-has-pincode>true</sql-has-pincode><sql-pincode-secret>pin-s3cret</sql-pincode-secret><sql-pincode-domain>CORP</sql-pincode-domain>"
					+ "</sqlgen></directory></directories></config>");
				var path = Path.Combine(folder, "config.xml");
				config.Save(path);
				// The config is saved to a file and loaded from its path, and the secure config
				// reader is built from its /config node.
				Config.Load(path);
				var services = new ServiceContainer();
				services.AddService(typeof(IXmlSecureConfigReader), new SecureConfigurationHelper(Config.Provider.GetConfigNode("/config")));
				auth = new AuthManager(services);
				auth.Init();

				var token = Token.Create();
				// MustValidatePassword makes the login check the stored password, which matches
				// here.
				Assert.True(auth.Login(token, LoginOptions.MustValidatePassword, "jdoe", "corp", "s3cret"));
				Assert.Equal("//files/jdoe", token.HomeFolder);
				// The expected code uses the configured secret and domain with a period seed of 0.
				Assert.Equal(new MiniPinCodeAlgorithm(4, "CORP", "pin-s3cret", zeroPad: true).GenerateCode(0, "jdoe", 0), token.PinCode);
			}
			finally
			{
				auth?.Shutdown();
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP TABLE " + table));
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void Encrypted_Card_Id_Reads_Back_With_The_Data_Salt()
		{
			// Derives a key from the passphrase and the default key salt; the AES factory builds
			// from that key for both encryption and decryption.
			var key = CryptographyHelper.InitializePrivateDbKey("card-s3cret", CryptographyHelper.CRYPTO_DEFAULT_KEY_SALT);
			string stored = CryptographyHelper.EncryptCardId("04A1B2C3", CryptographyHelper.CRYPTO_DEFAULT_CARD_SALT, () => CryptographyHelper.BuildAesFromKeyAndIV(key));

			Assert.StartsWith(CryptographyHelper.CRYPTO_ENCODED_PREFIX, stored);
			// The same card salt and key are passed back to DecryptCardId to get the id.
			Assert.Equal("04A1B2C3", CryptographyHelper.DecryptCardId(stored, CryptographyHelper.CRYPTO_DEFAULT_CARD_SALT, () => CryptographyHelper.BuildAesFromKeyAndIV(key)));
		}

		[Fact]
		public void Puk_Directory_Reads_The_User_Infos_Of_A_Card_Then_Keeps_Them_In_Its_Cache()
		{
			var settings = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("RENVOLIA_PGSQL") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=renvolia;Database=renvolia" };
			var proxy = new SqlProxy(SqlServerType.PostgreSQL, (string) settings["Host"], int.Parse((string) settings["Port"]), null, (string) settings["Database"], (string) settings["Username"], (string) settings["Password"]);
			string table = "cards_" + Guid.NewGuid().ToString("N");
			// Card table with the columns that the mapping query reads; crdEXTRA1 holds JSON.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("CREATE TABLE " + table + " (crdCARDID varchar(64), crdDOMAIN varchar(64), crdUSER varchar(64), crdUPDATED timestamp, crdEXPIRATION timestamp, crdLOCKED int, crdEXTRA1 varchar(512))"));
			// One card in the domain named cards, with a JSON name field in its extra column.
			proxy.ExecuteNonQuery(proxy.CreateRawQuery("INSERT INTO " + table + " VALUES ('1234567890', 'cards', 'jdoe', NULL, NULL, NULL, '{\"name\":\"John Doe\"}')"));
			var folder = Path.Combine(Path.GetTempPath(), "puk-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			AuthManager auth = null;
			try
			{
				var config = new XmlDocument();
				// SQLPUKAUTH directory. The mapping query looks a card up by $CARD and $DOMAIN and
				// returns user, update, expiration, lock state, a NULL and the JSON extra.
				// custom-properties takes the full name from the name field of that JSON.
				config.LoadXml("<config><directories><directory id=\"cards\"><authority>SQLPUKAUTH</authority><sqlgen><sql>"
					+ "<dbmtype>PGSQL</dbmtype><server>" + SecurityElement.Escape((string) settings["Host"]) + "</server><port>" + settings["Port"] + "</port>"
					+ "<database>" + settings["Database"] + "</database><login>" + settings["Username"] + "</login><password>" + SecurityElement.Escape((string) settings["Password"]) + "</password></sql>"
					+ "<query-userinfos-mapping>SELECT crdUSER, crdUPDATED, crdEXPIRATION, crdLOCKED, NULL, crdEXTRA1 FROM " + table + " WHERE crdCARDID=$CARD AND crdDOMAIN=$DOMAIN</query-userinfos-mapping>"
					+ "</sqlgen><custom-properties enabled=\"true\"><fullname>name</fullname></custom-properties></directory></directories></config>");
				var path = Path.Combine(folder, "config.xml");
				config.Save(path);
				Config.Load(path);
				var services = new ServiceContainer();
				services.AddService(typeof(IXmlSecureConfigReader), new SecureConfigurationHelper(Config.Provider.GetConfigNode("/config")));
				auth = new AuthManager(services);
				auth.Init();

				// The first lookup reads the database.
				var info = auth.GetDirectory("cards").GetUserInfo("1234567890", LoginOptions.Default);
				Assert.Equal("John Doe", info.FullName);
				Assert.False(info.FromCache);
				// A second lookup of the same card is answered from the directory's cache.
				info = auth.GetDirectory("cards").GetUserInfo("1234567890", LoginOptions.Default);
				Assert.Equal("jdoe", info.User);
				Assert.True(info.FromCache);
			}
			finally
			{
				auth?.Shutdown();
				proxy.ExecuteNonQuery(proxy.CreateRawQuery("DROP TABLE " + table));
				Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// Joins the codes of three users at one seed, so two joined strings match only if all
		/// three pairs of codes collide.
		/// </summary>
		private static string Codes(IPinCodeAlgorithm algo, long seed)
		{
			// a 4-digit code collides for one user out of 10000: compare a few users at once
			return string.Join(",", algo.GenerateCode(seed, "alice", 0), algo.GenerateCode(seed, "bob", 0), algo.GenerateCode(seed, "carol", 0));
		}
	}
}
