namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Workflow events that the device notifies</summary>
	public enum WorkflowEventNames
	{
		Ready,
		Complete,
		Suspend,
		Pause,
	}
}
