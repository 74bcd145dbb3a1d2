namespace Renvolia.Printing.Ipp.Server
{
	public sealed class IppAuthContext
	{
		public IppAuthContext(IppContext context, IIppServerEndpoint endpoint, IppDevice device, IppAuthenticationMode authMode, string authToken)
		{
			this.Context = context;
			this.Endpoint = endpoint;
			this.Device = device;
			this.AuthMode = authMode;
			this.AuthToken = authToken;
			// Starts as the unknown identity, so Identity is never null before Accept or Reject
			// runs.
			this.Identity = IppUnknownIdentity.Instance;
		}

		public IppContext Context { get; }

		public IIppServerEndpoint Endpoint { get; }

		public IppDevice Device { get; }

		public IppAuthenticationMode AuthMode { get; private set; }

		public string AuthToken { get; }

		/// <summary>Indicate if the authentication attempt has completed (successful or not)</summary>
		public bool Completed { get; private set; }

		/// <summary>Identity of the sender of the request, if authentication was successful</summary>
		/// <remarks>If <see cref="Completed"/> returns False, this value should be <see cref="IppUnknownIdentity.Instance"/></remarks>
		public IIppIdentity Identity { get; private set; }

		/// <summary>Error reported by the authentication, if it failed</summary>
		/// <remarks>If <see cref="Completed"/> returns False or the authentication succeeded, this value is NULL, else it contain the cause of the authentication failure</remarks>
		public IppException Error { get; private set; }

		/// <summary>
		/// Marks the attempt as completed and successful; a later Accept clears any error left by
		/// an earlier Reject.
		/// </summary>
		public void Accept(IppAuthenticationMode mode, IIppIdentity identity)
		{
			this.Completed = true;
			this.AuthMode = mode;
			this.Identity = identity;
			this.Error = null;
		}

		/// <summary>
		/// Marks the attempt as completed and failed, storing the cause as an IppException with no
		/// inner exception.
		/// </summary>
		public void Reject(IppAuthenticationMode mode, IppStatusCode status, string message, string details)
		{
			this.Completed = true;
			this.AuthMode = mode;
			this.Identity = IppUnknownIdentity.Instance;
			this.Error = new IppException(status, message, details, null);;
		}

	}

}
