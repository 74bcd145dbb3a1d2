/*
 * Value struct holding two 64-bit offsets and two 32-bit page numbers, with no checks between
 * them.
 */
using System;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	public struct DeletedSectionOffset
	{
		public Int64 BeginIncluded;
		public Int64 EndExcluded;
		public Int32 FirstPage;
		public Int32 LastPage;
	}
}
