/*
 * Gives the nested PrintedSheet class of the accounting log parser a settable integer sheet
 * number.
 */
namespace Renvolia.WES.HP
{
	using Renvolia.Tools;
	using Renvolia.Data;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Serialization.Json;

	public static partial class HPAccountingLogParser
	{

		partial class PrintedSheet
		{
			public int SheetNumber { get; set; }
		}

	}

}
