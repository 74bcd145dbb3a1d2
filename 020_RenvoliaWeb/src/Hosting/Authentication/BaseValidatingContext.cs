namespace Renvolia.Web.Hosting.Authentication
{

	/// <summary>Base class of the authentication events that validate or reject what they are given</summary>
	public abstract class BaseValidatingContext<TOptions> : BaseContext<TOptions>
	{
		protected BaseValidatingContext(IDspWebContext context, TOptions options)
			: base(context, options)
		{ }

		/// <summary>True once <see cref="Validated()"/> has been called (and not rejected since)</summary>
		public bool IsValidated { get; private set; }

		/// <summary>True once <see cref="Rejected"/> or <see cref="SetError(string, string, string, object)"/> has been called</summary>
		public bool HasError { get; private set; }

		public string Error { get; private set; }

		public string ErrorDescription { get; private set; }

		public string ErrorUri { get; private set; }

		/// <summary>Details of the error, sent to the client</summary>
		public object ErrorData { get; private set; }

		public virtual bool Validated()
		{
			this.IsValidated = true;
			this.HasError = false;
			return true;
		}

		public virtual void Rejected()
		{
			this.IsValidated = false;
			this.HasError = true;
		}

		public void SetError(string error, string errorDescription = null, string errorUri = null, object errorData = null)
		{
			this.Error = error;
			this.ErrorDescription = errorDescription;
			this.ErrorUri = errorUri;
			this.ErrorData = errorData;
			Rejected();
		}
	}

}
