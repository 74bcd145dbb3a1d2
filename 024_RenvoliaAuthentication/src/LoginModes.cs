namespace Renvolia.Authentication
{
	/// <summary>Login modes that clients name when they log a user in (upper case, as Crystal passes them on)</summary>
	public static class LoginModes
	{
		public const string Spool = "SPOOL";
		public const string Anonymous = "ANONYMOUS";
		public const string NTLM = "NTLM";
		public const string IP = "IP";
		public const string Secret = "SECRET";
		public const string PopUp = "POPUP";
		public const string SmartCard = "SMARTCARD";
		public const string SSO = "SSO";
		public const string Pnp = "PNP";
	}
}
