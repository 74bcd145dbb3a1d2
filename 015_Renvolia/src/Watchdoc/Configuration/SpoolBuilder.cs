/*
 * Writes the spooler configuration: a comment, then a spool element holding the spool system name,
 * two boolean options and a nested win32 element with the EMF and CSR settings. The win32 element
 * is closed before the spool element, so the two EndElement calls must stay in this order.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-spool.xml" configuration file</summary>
	public sealed class SpoolBuilder : IConfigurationBuilder
	{
		public const string TypeName = "spool";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string SpoolSystem { get; set; } = "winspool.dll";

		public bool AutoDeleteEmpty { get; set; } = true;

		public bool PrintErrorsAnyway { get; set; } = true;

		/// <summary>
		/// Both win32 values default to keep and are written without checking them against keep,
		/// off, ask or on.
		/// </summary>
		public string Win32AllowEmf { get; set; } = "keep";//"keep|off|ask|on"

		public string Win32AllowCsr { get; set; } = "keep";

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Spooler Configuration");
			builder.BeginElement(TypeName);

			builder.WriteField("spool-system", this.SpoolSystem);
			builder.WriteField("auto-delete-empty", this.AutoDeleteEmpty);
			builder.WriteField("print-errors-anyway", this.PrintErrorsAnyway);

			builder.BeginElement("win32");
			builder.WriteField("allow-emf", this.Win32AllowEmf);
			builder.WriteField("allow-csr", this.Win32AllowCsr);
			builder.EndElement("win32");

			builder.EndElement(TypeName);
		}
	}

}
