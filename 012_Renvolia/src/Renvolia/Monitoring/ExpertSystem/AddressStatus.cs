/*
 * Four address states with implicit values running from 0 (none) to 3 (printer).
 */
namespace Renvolia.Monitoring.ExpertSystem
{
	public enum AddressStatus
	{
		none,
		pingOK,
		snmpOK,

		printer
	}
}
