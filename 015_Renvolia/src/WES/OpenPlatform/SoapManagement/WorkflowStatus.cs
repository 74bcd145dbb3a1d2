namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Status of a workflow, as a workflow event gives it</summary>
	public enum WorkflowStatus
	{
	}
}
