/*
 * Carries the billing-code data that a view renders for one user. It holds the last used codes, a
 * list of codes and a path of codes, letter-keyed pairs, code counts and depth, and switches for
 * flat, mandatory, database-available and view-type display.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.WES.Web.Models
{
	using Renvolia.Watchdoc.SpoolMonitor.DataSources;
	using System.Diagnostics;

	[DebuggerDisplay("UserId={UserId}")]
	public sealed class BillingCodesViewModel
	{
		public String UserId { get; set; }
		public List<BillingCode> LastUsedCodes { get; set; }
		public Int16 CodeCount { get; set; }
		public List<BillingCode> Codes { get; set; }
		public List<BillingCode> Path { get; set; }
		public bool IsTrieEnabled { get; set; }
		public bool IsFlat { get; set; }
		public Int16 MaxCodeCount { get; set; }
		public List<KeyValuePair<char, int>> FirstLetters { get; set; }
		public bool IsMandatory { get; set; }
		/// <summary>
		/// Fixed to false with no setter, so no request can change it.
		/// </summary>
		public bool LoadJavascriptLibrairiesFromDSPServer
		{
			get { return false; }
		}
		public int MaxCodeDepth { get; set; }
		public bool DatabaseAvailable { get; set; }
		public BillingCodesViewType ViewType { get; set; }
	}
}
