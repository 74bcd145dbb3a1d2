namespace Renvolia.WES.Scan
{
	/// <summary>Outcome of a scan settings constraint: it does not apply, it holds, or it fails</summary>
	public enum ConstraintResult
	{
		NotApplicable,
		Pass,
		Fail,
	}
}
