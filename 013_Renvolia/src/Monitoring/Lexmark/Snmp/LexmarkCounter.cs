/*
 * Holds one counter reading: its type, unit, numeric value and table index.
 */
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.Lexmark.Snmp
{
	using System;

	public class LexmarkCounter
	{
		public PaperGeneralCountType Type;
		public PaperGeneralCountUnit Unit;
		public int Value;
		public int Index;
	}
}
