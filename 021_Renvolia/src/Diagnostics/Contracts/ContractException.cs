namespace Renvolia.Diagnostics.Contracts
{
	using System;

	/// <summary>Thrown by a failed assertion, precondition or postcondition of <see cref="Contract"/>.</summary>
	public sealed class ContractException : Exception
	{

		public ContractException(string message, string userMessage)
			: base(message)
		{
			this.UserMessage = userMessage;
		}

		/// <summary>The caller's own message, or null when the caller gave none.</summary>
		public string UserMessage { get; }

	}

}
