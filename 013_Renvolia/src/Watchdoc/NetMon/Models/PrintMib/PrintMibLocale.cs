/*
 * Pairs general and console locale entries; Auto supplies two empty ones, each reporting charset
 * AUTO.
 */
namespace Renvolia.Watchdoc.NetMon.Models.PrintMib
{
	public sealed class PrintMibLocale
	{
		public LocaleInfo General { get; set; }

		public LocaleInfo Console { get; set; }

		public static PrintMibLocale Auto => new PrintMibLocale { General = new LocaleInfo(), Console = new LocaleInfo() };
	}
} 
