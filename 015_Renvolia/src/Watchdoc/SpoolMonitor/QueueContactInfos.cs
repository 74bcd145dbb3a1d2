/*
 * Holds the contact addresses and message for a queue. The setters are internal, so only code in
 * the same assembly fills them in. GetByCategory picks one email by category name.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.HAL;

	public sealed class QueueContactInfos : IContactInfos
	{
		public String AdminEmail { get; internal set; }
		public String AdminName { get; internal set; }
		public String AdminPhone { get; internal set; }
		public String Message { get; internal set; }
		public String ManagerEmail { get; internal set; }
		public String SuppliesEmail { get; internal set; }
		public String SupportEmail { get; internal set; }
		public String QuotaEmail { get; internal set; }


		/// <summary>
		/// The match is exact and case-sensitive; any other name, such as "Support" or "", returns
		/// AdminEmail. A null category is rejected by the contract check.
		/// </summary>
		public String GetByCategory(String category)
		{
			Contract.NotNull(category, "category");
			switch (category)
			{
				case "admin": return this.AdminEmail;
				case "support": return this.SupportEmail;
				case "supplies": return this.SuppliesEmail;
				case "quota": return this.QuotaEmail;
				case "manager": return this.ManagerEmail;
				default: return this.AdminEmail;
			}
		}
	}
}
