namespace Renvolia.Web.Hosting.Identity
{
	using System;
	using System.Collections.Generic;

	/// <summary>Result of an operation on a user: success, or the codes of the errors met</summary>
	public sealed class IdentityResult
	{
		private IdentityResult(bool succeeded, string[] errors)
		{
			this.Succeeded = succeeded;
			this.Errors = errors;
		}

		public static IdentityResult Success { get; } = new IdentityResult(true, Array.Empty<string>());

		public bool Succeeded { get; }

		public IReadOnlyList<string> Errors { get; }

		public static IdentityResult Failed(params string[] errors) => new IdentityResult(false, errors ?? Array.Empty<string>());
	}

}
