namespace Renvolia.WES.Scan
{
	/// <summary>Outcome of the condition under which a scan ticket is updated</summary>
	public interface IConditionResult
	{
		/// <summary>True when the condition held and the update ran</summary>
		bool IsValid { get; }
	}
}
