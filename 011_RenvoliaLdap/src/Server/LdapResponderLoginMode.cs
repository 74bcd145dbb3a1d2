namespace Renvolia.Ldap.Server
{
	/// <summary>What a device sent to log a user in</summary>
	public enum LdapResponderLoginMode
	{
		/// <summary>A simple bind with a login and a password</summary>
		UserPasswordLogin = 0,
		/// <summary>A search on the PIN attribute: the code typed on the device's keyboard</summary>
		PinTransmit = 1,
		/// <summary>A search on the card attribute: the number of the badge read by the device</summary>
		VirtualCardTransmit = 2,

		UserPassword = UserPasswordLogin,
		DelegateKeyboard = PinTransmit,
		Card = VirtualCardTransmit,
	}
}
