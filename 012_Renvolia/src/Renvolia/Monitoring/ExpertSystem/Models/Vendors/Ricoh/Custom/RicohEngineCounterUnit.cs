namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Custom
{
	/// <summary>
	/// Unit of a row of the engine counter table, kept as the integer the device sends (the code
	/// names none of its values).
	/// </summary>
	public enum RicohEngineCounterUnit
	{
	}
}
