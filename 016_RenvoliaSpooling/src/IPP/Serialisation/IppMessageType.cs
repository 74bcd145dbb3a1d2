/*
 * Message kinds; zero, the default, reads as Invalid.
 */
namespace Renvolia.Spooling.IPP.Serialisation
{
	public enum IppMessageType
	{
		Invalid = 0,
		Request = 1,
		Response = 2
	}
}
