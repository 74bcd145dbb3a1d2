namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>
	/// Restriction of the e-mail destinations on the device, in the order of the queue's
	/// device/email-dest-restrict setting (none, fixed to, to, cc, bcc).
	/// </summary>
	public enum EmailDestRestr
	{
		EmailDestRestrNo,
		EmailDestRestrFixedTo,
		EmailDestRestrTo,
		EmailDestRestrCc,
		EmailDestRestrBcc,
	}
}
