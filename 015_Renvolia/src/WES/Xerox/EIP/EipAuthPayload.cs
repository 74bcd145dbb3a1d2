/*
 * Plain holder of a queue's session authentication state, stored and read as JSON under
 * QueueId:AuthPayload.
 */
namespace Renvolia.WES.Xerox.EIP
{
	public class EipAuthPayload
	{
		public string SessionId { get; set; }

		public string LastCardNumber { get; set; }

		public string LastLoginFieldContent { get; set; }

		public string SecondAuthLogin { get; set; }
	}
}
