/*
 * Immutable outcome of a user login that pairs the token with a result code. Ok stamps
 * CODE_SUCCESS and Failed stamps the caller's code, both through the private constructor.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;

using Renvolia.Authentication;

namespace Renvolia.WES
{

	[DebuggerDisplay("Code={Code}, Token={Token.Account}")]
	public sealed class UserLoginResult
	{
		private UserLoginResult([NotNull] Token token, [NotNull] string code)
		{
			this.Code = code;
			this.Token = token;
		}

		[NotNull]
		public static UserLoginResult Ok([NotNull] Token token)
		{
			return new UserLoginResult(token, CODE_SUCCESS);
		}

		[NotNull]
		public static UserLoginResult Failed([NotNull] Token token, [NotNull] string errorCode)
		{
			return new UserLoginResult(token, errorCode);
		}

		public const string CODE_SUCCESS = "success";

		[NotNull]
		public string Code { get; }
		[NotNull]
		public Token Token { get; }

		public bool IsSuccess([System.Diagnostics.CodeAnalysis.MaybeNullWhen(false), NotNull] out Token token, [CanBeNull] out string code)
		{
			code = this.Code;
			token = this.Token;
			// Success is decided only by an ordinal, case-sensitive match of the code with
			// CODE_SUCCESS. Both out values are set whatever the result.
			return string.Equals(code, CODE_SUCCESS);
		}

		public override string ToString() => this.Code + "(" + this.Token?.Account + ")";
	}

}
