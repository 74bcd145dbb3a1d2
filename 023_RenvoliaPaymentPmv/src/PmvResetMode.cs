namespace Renvolia.Payment.Pmv
{
	/// <summary>Pmv Reset Policy mode</summary>
	public enum PmvResetMode
	{
		/// <summary>Resetted to default value</summary>
		Set = 0,
		/// <summary>Add to current value</summary>
		Add = 1,
		/// <summary>Remove to current value, without going negative</summary>
		Remove = 2,
	}
}
