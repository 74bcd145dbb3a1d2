namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Reason of a workflow's status, as a workflow event gives it</summary>
	public enum WorkflowStatusReasons
	{
		Unknown,
		WaitNextOriginal,
	}
}
