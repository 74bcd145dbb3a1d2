/*
 * Exercises the identity layer in three parts: password hashing with a work factor, rule-based
 * password validation read from the manager's options, and data-protected tokens bound to a user,
 * a purpose, a security stamp and a lifespan. Each test builds its own manager over an in-memory
 * user store, so no state is shared between tests. The token test drives time through a settable
 * clock, which lets it check the exact expiry boundary without waiting.
 */
using System;
using System.Threading;
using Renvolia.Memory;
using Renvolia.Web.Hosting.DataProtection;
using Renvolia.Web.Hosting.Identity;
using Xunit;

namespace Renvolia.Tests.Web
{
	/// <summary>Users' passwords hashed and checked, and their tokens issued and checked without a store</summary>
	public class IdentityTests
	{
		/// <summary>
		/// The user is handed back but never added to the store; the tests only pass the manager as
		/// the context argument to validators and token providers.
		/// </summary>
		private static UserManager<IdentityUser<string>> NewManager(out IdentityUser<string> user)
		{
			user = new IdentityUser<string>("42", "jdoe") { SecurityStamp = "stamp-1" };
			return new UserManager<IdentityUser<string>>(new InMemoryUserStore<IdentityUser<string>, string>(u => new IdentityUser<string>(u)));
		}

		[Fact]
		public void Password_Is_Hashed_And_Checked_And_An_Old_Hash_Asks_For_A_Rehash()
		{
			// The constructor argument is a work factor kept with each hash, so a hash made at
			// 2,000 reports ValidNeedRehash when checked by a hasher set to 4,000.
			var hasher = new PasswordHasher(2_000);
			var hash = hasher.HashPassword("s3cret!");
			// Hashing the same password twice gives different strings, so hashes cannot be
			// compared for equality; only VerifyHashedPassword tells a match.
			Assert.NotEqual(hash, hasher.HashPassword("s3cret!"));
			Assert.Equal(PasswordValidationResult.Valid, hasher.VerifyHashedPassword(hash, "s3cret!"));
			Assert.Equal(PasswordValidationResult.Invalid, hasher.VerifyHashedPassword(hash, "s3cret?"));
			// A null stored hash is reported as Invalid rather than throwing.
			Assert.Equal(PasswordValidationResult.Invalid, hasher.VerifyHashedPassword(null, "s3cret!"));
			Assert.Equal(PasswordValidationResult.ValidNeedRehash, new PasswordHasher(4_000).VerifyHashedPassword(hash, "s3cret!"));
			Assert.Throws<ArgumentException>(() => new PasswordHasher(999));
		}

		[Fact]
		public void Password_Is_Checked_Against_Every_Rule_Of_The_Options()
		{
			var manager = NewManager(out var user);
			var options = manager.Options.Password;
			options.RequiredLength = 8;
			options.RequireDigit = options.RequireLowercase = options.RequireUppercase = options.RequireNonLetterOrDigit = true;
			var validator = new PasswordValidator<IdentityUser<string>>();

			Assert.True(validator.ValidateAsync(user, "Passw0rd!", manager, CancellationToken.None).Result.Succeeded);
			var result = validator.ValidateAsync(user, "abc", manager, CancellationToken.None).Result;
			Assert.False(result.Succeeded);
			// Codes come back in the validator's order: "abc" is too short and lacks a
			// non-alphanumeric, a digit and an uppercase letter, while the lowercase rule is met
			// and so has no entry.
			Assert.Equal(new[] { "password_too_short", "require_other", "require_digit", "require_upper" }, result.Errors);
		}

		[Fact]
		public void Token_Is_Issued_And_Checked_For_Its_User_Purpose_Stamp_And_Lifespan()
		{
			var manager = NewManager(out var user);
			var now = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
			// Clock is a closure over the local now, so reassigning now below moves the provider's
			// time without rebuilding it.
			var provider = new DataProtectorTokenProvider<IdentityUser<string>>("reset", WatchdocDataProtector.Create(Slice.FromStringUtf8("SINGLE:S1:8d4e2b61"), "identity")) { Clock = () => now };
			bool Validate(string purpose, string token, IdentityUser<string> who) => provider.ValidateAsync(purpose, token, manager, who, CancellationToken.None).Result;

			var token = provider.GenerateAsync("ResetPassword", manager, user, CancellationToken.None).Result;
			Assert.True(Validate("ResetPassword", token, user));

			Assert.False(Validate("ConfirmEmail", token, user));
			// Same stamp but a different id, so the token is bound to the user and not only to the
			// stamp.
			Assert.False(Validate("ResetPassword", token, new IdentityUser<string>("43", "other") { SecurityStamp = "stamp-1" }));
			// Changing the single character at index 10 must make the protected payload fail to
			// validate.
			Assert.False(Validate("ResetPassword", token.Substring(0, 10) + (token[10] == 'A' ? 'B' : 'A') + token.Substring(11), user));
			Assert.False(Validate("ResetPassword", null, user));

			// a day later, exactly, it still passes; one second more and it has expired
			now = now.AddDays(1);
			Assert.True(Validate("ResetPassword", token, user));
			now = now.AddSeconds(1);
			Assert.False(Validate("ResetPassword", token, user));

			// a new stamp (the password changed) revokes the tokens issued before
			now = now.AddDays(-1);
			user.SecurityStamp = "stamp-2";
			// The clock is back inside the lifespan here, so only the changed stamp makes this
			// fail.
			Assert.False(Validate("ResetPassword", token, user));
		}
	}
}
