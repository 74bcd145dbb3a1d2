namespace Renvolia.WES.Lexmark.eSF
{
	/// <summary>Outcome of one module (application, driver, setting) of a Lexmark installation.</summary>
	public enum ModuleStatus
	{
		NotPerformed,
		Success,
		Info,
		Warning,
		Error
	}
}
