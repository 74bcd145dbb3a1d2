namespace Renvolia.Web.Hosting.Identity
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Web;
	using Renvolia.Crypto;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Implementation of <see cref="IPasswordValidator{TUser}"/> that checks a password against the configured password options</summary>
	/// <typeparam name="TUser">Type of the users managed by the user manager</typeparam>
	/// <remarks>This implementation verifies that a password respects the length and character rules of the user manager's password options</remarks>
	public sealed class PasswordValidator<TUser> : IPasswordValidator<TUser>
		where TUser : class
	{

		/// <summary>
		/// Every enabled rule is checked and each failing one adds its own code, so one call can
		/// report several errors. The user argument is never read.
		/// </summary>
		public Task<IdentityResult> ValidateAsync(TUser user, string password, UserManager<TUser> manager, CancellationToken ct)
		{
			Contract.NotNull(password, nameof(password));
			Contract.NotNull(manager, nameof(manager));

			var options = manager.Options.Password;

			var errors = new List<string>();

			// A blank or whitespace-only password always counts as too short, even when
			// RequiredLength is 0. With RequiredLength 8, "abc1!" fails this rule.
			if (string.IsNullOrWhiteSpace(password) || password.Length < options.RequiredLength)
			{
				errors.Add("password_too_short");
			}
			if (options.RequireNonLetterOrDigit)
			{
				bool flag = false;
				// Spaces and punctuation count as non-letter-or-digit characters. Each rule below
				// scans the password on its own.
				foreach (var ch in password)
				{
					if (!char.IsLetterOrDigit(ch))
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					errors.Add("require_other");
				}
			}
			if (options.RequireDigit)
			{
				bool flag = false;
				foreach (var character in password)
				{
					if (char.IsDigit(character))
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					errors.Add("require_digit");
				}
			}
			if (options.RequireLowercase)
			{
				bool flag = false;
				foreach (var character in password)
				{
					if (char.IsLower(character))
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					errors.Add("require_lower");
				}
			}
			if (options.RequireUppercase)
			{
				bool flag = false;
				foreach (var character in password)
				{
					if (char.IsUpper(character))
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					errors.Add("require_upper");
				}
			}

			// The codes are keys, not user-facing text. Success is returned only when no rule
			// failed.
			return Task.FromResult<IdentityResult>(errors.Count == 0 ? IdentityResult.Success : IdentityResult.Failed([.. errors]));
		}

	}

	/// <summary>Implementation of the Identity <see cref="IPasswordHasher">password hasher</see> interface</summary>
	/// <remarks>This use the industry-standard PBKDF2 algorithm to hash the users passwords</remarks>
	public class PasswordHasher : IPasswordHasher
	{
		/// <summary>Default number of iterations (16000)</summary>
		public static readonly int DefaultIterations = 16_000;

		/// <summary>Minimal accepted number of iterations (1000)</summary>
		public static readonly int MinIterations = 1_000;

		/// <summary>Class constructor using default number of iterations (16000)</summary>
		public PasswordHasher()
			: this(DefaultIterations)
		{ }

		/// <summary>Class constructor using a specific number of iterations</summary>
		/// <param name="iterations">Number of iterations to use for hashing.</param>
		/// <exception cref="System.ArgumentException">If <paramref name="iterations"/> is smaller than <see cref="MinIterations"/>.</exception>
		public PasswordHasher(int iterations)
		{
			// A count below the floor is refused here, because VerifyHashedPassword treats hashes
			// under MinIterations as invalid.
			if (iterations < PasswordHasher.MinIterations)
			{
				throw new ArgumentException($"Iteration count must be at least {PasswordHasher.MinIterations}, but was {iterations}.", nameof(iterations));
			}
			this.Iterations = iterations;
		}

		/// <summary>Number of iterations that are configured for this hasher</summary>
		public int Iterations { get; }

		/// <summary>Hash a string using the currently configured number of iterations</summary>
		/// <param name="password">Password to hash</param>
		/// <returns>Hashed string</returns>
		public string HashPassword(string password)
		{
			Contract.NotNull(password, nameof(password));
			// These size and algorithm arguments match the ones VerifyHashedPassword passes.
			// Change both together.
			return CryptoHelper.HashPassword(password, this.Iterations, 128, 256, "SHA1");
		}

		/// <summary>Verify that a hashed password matches a candidate password, and if need be recomendation a rehash with more iterations</summary>
		/// <param name="hashedPassword">Hashed password</param>
		/// <param name="password">Candidate password</param>
		/// <returns>Result of the verification</returns>
		/// <exception cref="System.InvalidOperationException">If <paramref name="password"/> is null</exception>
		public PasswordValidationResult VerifyHashedPassword(string hashedPassword, string password)
		{
			// A missing stored hash is an ordinary failure, but a null candidate password throws.
			if (hashedPassword == null) return PasswordValidationResult.Invalid;
			if (password == null) throw new InvalidOperationException(nameof(password));

			var (valid, prev) = CryptoHelper.VerifyHashedPassword(hashedPassword, password, 128,256, "SHA1");

			if (!valid)
			{
				return PasswordValidationResult.Invalid;
			}
			// Hashes made with fewer than MinIterations are rejected even when the password
			// matches. For example, a stored count of 500 gives Invalid.
			if (prev < MinIterations)
			{
				return PasswordValidationResult.Invalid;
			}
			// With 16000 configured, a stored count of 10000 gives ValidNeedRehash and 20000 gives
			// Valid. Higher counts are never reported for a rehash.
			if (prev < Iterations)
			{
				return PasswordValidationResult.ValidNeedRehash;
			}

			return PasswordValidationResult.Valid;
		}

	}

}
