/*
 * Pairs the locale used for general text with the locale used for console text. Auto builds a new
 * pair of empty LocaleInfo objects on each access; their CharSet is 0, which reports as "AUTO".
 */
using System;

namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
	public sealed class PrintMibLocale
	{

		public LocaleInfo General { get; set; }

		public LocaleInfo Console { get; set; }

		public static PrintMibLocale Auto
		{
			get
			{
				return new PrintMibLocale
				{
					General = new LocaleInfo(),
					Console = new LocaleInfo()
				};
			}
		}

	}
}
