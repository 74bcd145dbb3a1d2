namespace Renvolia.WES.Oki.sXP2
{
	/// <summary>
	/// Events that an sXP-2 device notifies to a subscribed destination, by the names that the
	/// subscribeNotification request carries and that OkisXP2EventController answers.
	/// </summary>
	public enum OkisXP2EventName
	{
		WorkflowCompletionEvent,
		ScreenLockRequestEvent,
		ScreenStateChangeEvent
	}
}
