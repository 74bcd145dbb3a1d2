/*
 * Names the quantity a chart counts, numbered 0 to 3 in declaration order.
 */
using System.Runtime.CompilerServices;

namespace Renvolia.Charting
{
	public enum GraphContentType
	{
		Pages,
		Documents,
		Cost,
		Users,
	}

}
