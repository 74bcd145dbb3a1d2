/*
 * Adds the Sharp OSA accounting options to the base accounting section. It writes the
 * anonymous-printing flag, the password-check flag and the anonymous account name as three fields.
 */
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	public sealed class SharpOSAAccountingSectionBuilder : AccountingSectionBuilder<SharpOSAAccountingSectionBuilder>
	{
		/// <summary>If true, allows anonymous printing</summary>
		public bool AllowAnonymous { get; set; } = true;

		/// <summary>If true, force to check the password of the print</summary>
		public bool CheckPassword { get; set; }

		/// <summary>Account name to use for anonymous printing</summary>
		public string AnonymousAccount { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("allowanonymous", AllowAnonymous);
			builder.WriteField("checkpwd", CheckPassword);
			builder.WriteField("anonymousaccount", AnonymousAccount);
		}

		[PublicAPI]
		public SharpOSAAccountingSectionBuilder WithAnonymousAccount([Required] string account)
		{
			// Rejects a null or empty name before any state changes.
			Contract.NotNullOrEmpty(account);
			// Also turns anonymous printing back on, even if a caller had disabled it earlier.
			AllowAnonymous = true;
			AnonymousAccount = account;
			return this;
		}

		/// <summary>
		/// Calling WithPasswordCheck with no argument enables the check; pass false to turn it off.
		/// </summary>
		[PublicAPI]
		public SharpOSAAccountingSectionBuilder WithPasswordCheck(bool check = true)
		{
			CheckPassword = check;
			return this;
		}
	}
}
