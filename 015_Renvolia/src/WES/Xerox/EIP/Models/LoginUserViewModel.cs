/*
 * Sealed data holder with four settable properties and no logic; unset strings default to null and
 * bools to false.
 */
namespace Renvolia.WES.Xerox.EIP.Models
{

	public sealed class LoginUserViewModel
	{

		public bool RetrieveFromDevice { get; set; }

		public bool LoginEnabled { get; set; }

		public string LoginType { get; set; }

		public string QueueId { get; set; }

	}
}
