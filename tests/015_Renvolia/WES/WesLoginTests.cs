using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.WES
{
	/// <summary>What a device login checks before it opens a session (WesDeviceSessionHandler.Login): the badge number that a card read gives, and the PIN of a user that the directory knows</summary>
	public class WesLoginTests
	{
		[Fact]
		public void A_Card_Read_Gives_The_Badge_Number_Through_The_Format_Of_The_Device_Profile()
		{
			// HID: bits 1 to 24 of the hexadecimal read, in decimal on 8 digits
			Assert.Equal("01943086", AuthManager.ConvertCardNumberToCardId("2A3B4C5D", "hid(1,24,d8)").CardId);
			// A chain runs left to right: two characters cut from the end, then a quoted prefix
			Assert.Equal("B-019430", AuthManager.ConvertCardNumberToCardId("2A3B4C5D", "hid(1,24,d8);cut(-2);prefix('B-')").CardId);
			Assert.Equal("3C2B1A", AuthManager.ConvertCardNumberToCardId("1A2B3C", "swap").CardId);
			// No format: the read as it is; an unknown operator is skipped and the chain goes on
			Assert.Equal("ab12", AuthManager.ConvertCardNumberToCardId("ab12", null).CardId);
			Assert.Equal("AB12", AuthManager.ConvertCardNumberToCardId("ab12", "bogus;upper").CardId);
		}

		[Fact]
		public async Task A_Pin_Login_Takes_The_Directory_Code_And_Refuses_Another()
		{
			var directories = new DirectoryManager(new WatchdocContext());
			var ct = CancellationToken.None;
			// A token reads its lease from the configuration
			var config = Path.Combine(Path.GetTempPath(), "pin-" + Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(config, "<config/>");
			Config.Load(config);
			File.Delete(config);
			var token = Token.Create();
			token.Domain = "DOM";
			token.Name = "alice";
			token.PinCode = "1234";

			Assert.Equal(CodeValidationResult.Valid, await directories.ValidatePinCodeAsync(token, "1234", false, ct));
			Assert.Equal(CodeValidationResult.Invalid, await directories.ValidatePinCodeAsync(token, "1243", false, ct));

			// A user without a code in the directory cannot log in by PIN
			token.PinCode = "";
			Assert.Equal(CodeValidationResult.MissingInput, await directories.ValidatePinCodeAsync(token, "1234", false, ct));
			// A code kept in the server's database, with no database to read it from
			token.PinCode = Token.SECRET_EXTERNAL_HASHED;
			Assert.Equal(CodeValidationResult.DatabaseUnavailable, await directories.ValidatePinCodeAsync(token, "1234", false, ct));
		}

		[Fact]
		public void A_Hashed_Pin_Matches_Only_Its_Code_For_Its_User_And_Security_Stamp()
		{
			var stamp = Guid.NewGuid();
			foreach (var algorithm in new[] { "PBKDF2", "INSECURE" })
			{
				var (hash, stored) = DirectoryManager.ComputeCodeHash(algorithm, "DOM", "alice", stamp, "1234", null);
				Assert.True(DirectoryManager.ValidateHash(stored, hash, "DOM", "alice", stamp, "1234", null));
				Assert.False(DirectoryManager.ValidateHash(stored, hash, "DOM", "alice", stamp, "1243", null));
				Assert.False(DirectoryManager.ValidateHash(stored, hash, "DOM", "bob", stamp, "1234", null));
			}
			// The plain hash takes the security stamp in: a new stamp voids the hashes made before it
			var (insecure, _) = DirectoryManager.ComputeCodeHash("INSECURE", "DOM", "alice", stamp, "1234", null);
			Assert.False(DirectoryManager.ValidateHash("INSECURE", insecure, "DOM", "alice", Guid.NewGuid(), "1234", null));
			Assert.Throws<NotSupportedException>(() => DirectoryManager.ComputeCodeHash("MD5", "DOM", "alice", stamp, "1234", null));
		}
	}
}
