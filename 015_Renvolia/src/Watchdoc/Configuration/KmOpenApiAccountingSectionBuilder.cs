/*
 * Writes the accounting source as a single mode field and falls back to JobLog when no mode is
 * set. WithMode refuses an empty mode.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class KmOpenAPIAccountingSectionBuilder : AccountingSectionBuilder<KmOpenAPIAccountingSectionBuilder>
	{

		/// <summary>Source de comptabilité ( job-log, device-counter, device-api )</summary>
		public AccountingMode Mode { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Mode is converted to its string form, and a null or empty result writes
			// AccountingMode.JobLog instead.
			builder.WriteField("mode", (string)(string.IsNullOrEmpty((string)this.Mode) ? AccountingMode.JobLog : this.Mode)); // wes-builder doc: mode can be null
		}

		public KmOpenAPIAccountingSectionBuilder WithMode(AccountingMode mode)
		{
			Contract.NotNullOrEmpty((string)mode, nameof(mode));
			this.Mode = mode;
			return this;
		}
	}
}
