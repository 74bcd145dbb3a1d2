#pragma warning disable 1591
// ReSharper disable InconsistentNaming
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	#region Using Directives

	using System.Collections.Generic;

	#endregion

	/// <summary>Driver base class</summary>
	public sealed record DriverViewModel
	{
#pragma warning restore 1591
		/// <summary>Id</summary>
		public string Id { get; set; }
		
		/// <summary>Category</summary>
		public string Category { get; set; }

		/// <summary>Under category</summary>
		public string UnderCategory { get; set; }

		/// <summary>Package</summary>
		public FileViewModel Package { get; set; }

		/// <summary>Inf path</summary>
		public string InfPath { get; set; }

		/// <summary>Driver name</summary>
		public string DriverName { get; set; }

		/// <summary>Configuration files</summary>
		public List<FileViewModel> Configurations { get; set; }

		/// <summary>Create universal queue flag</summary>
		public bool CreateUniversalQueue { get; set; }

		/// <summary>Universal queue name</summary>
		public string UniversalQueueName { get; set; }

		/// <summary>Secure flag</summary>
		public bool IsSecure { get; set; }
		
		/// <summary>Cat path</summary>
		public string CatPath { get; set; }

		/// <inheritdoc />
		public override string ToString()
		{
			// Each configuration is formatted through FileViewModel.ToString, so file contents
			// never reach this text. A null list prints NULL, while an empty list prints nothing
			// between the quotes. DriverName, the universal queue settings and IsSecure are left
			// out, and a null Package shows as empty.
			return
				$"(Driver(Id={this.Id};Category='{this.Category}';UnderCategory='{this.UnderCategory}';Package='{this.Package}';InfPath='{this.InfPath}';CatPath='{this.CatPath}'Configurations='{(this.Configurations != null ? string.Join(",", this.Configurations) : "NULL")}')";
		}
	}
}
