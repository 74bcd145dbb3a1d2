/*
 * Wraps a Watchdoc authentication token as an IPP identity. The account name serves as Id, and
 * validity comes from the token's error, disabled and expired flags.
 */
namespace Renvolia.Watchdoc.Ipp;

using System;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Printing.Ipp.Server;

public class TokenIppIdentity : IIppIdentity, IEquatable<IIppIdentity>
{
	public const string TYPE = "Token";

	public TokenIppIdentity(Token token)
	{
		Contract.NotNull(token);
		this.Token = token;
	}

	public Token Token { get; }
	public string Type => TYPE;
	public bool IsValid => !this.Token.ErrorOccured && !this.Token.AccountDisabled && !this.Token.AccountExpired;
	public string Id => this.Token.Account;

	/// <inheritdoc />
	public override string ToString()
	{
		return "Token:" + Token.Account;
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		return this.Token.Account.GetHashCode();
	}

	/// <inheritdoc />
	public override bool Equals(object? obj)
	{
		// Equality accepts any IIppIdentity but is false when the other one is invalid, even with
		// the same account. This object's own validity is not checked, and hashing uses the
		// account so it stays consistent.
		return obj is IIppIdentity other && Equals(other);
	}

	/// <inheritdoc />
	public bool Equals(IIppIdentity? other)
	{
		return other is not null
		    && other.IsValid
		    && other.Id == this.Token.Account;
	}

}
