/*
 * Records whether a self-registration is pending and which card id it is for.
 */
namespace Renvolia.WES.OpenPlatform
{
	public class SelfregSession
	{
		public bool SelfRegSessionPending { get; set; }

		public string SelfRegCardId { get; set; }
	}
}
