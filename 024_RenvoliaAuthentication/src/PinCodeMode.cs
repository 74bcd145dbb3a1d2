namespace Renvolia.Authentication
{
	/// <summary>How a directory fills the PIN code (or the print password) of its users</summary>
	/// <remarks>Each authority reads the modes that it knows, and keeps the code of the user for the others.</remarks>
	public enum PinCodeMode
	{
		None = 0,
		Library,
		Pin,
		Puk,
		NoPin,
		ImmutableAndDefined,
		ImmutableAndNonDefined,
		Disabled,
		OFF,
		BINARY,
		SOFT,
		Required,
		NotApplicable,
		Delegated,
		Obligatory,
		Unused,
	}
}
