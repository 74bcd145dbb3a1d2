/*
 * Enumerates stored item kinds; the zero default is named Invalid.
 */
using System.Collections.Generic;

namespace Renvolia.Data.JsonDb
{
	public enum JsonDbItemType
	{
		Invalid = 0,
		Value,
		List,
		Hash,
		Binary,
	}

}
