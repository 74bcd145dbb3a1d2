/*
 * Describes the breaker settings of a directory and writes them as a "breaker" element holding
 * five fields. Every field is written whatever its value. Its item key is the constant type name
 * rather than a per-instance id.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class DirectoryBreakerSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "breaker";
		#region IConfigurationBuilder...

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		#endregion

		#region Configuration...

		public bool Enabled { get; set; }

		public int MaxErrors { get; set; }

		public int MaxDuration { get; set; }

		/// <summary>
		/// MaxRequests starts at 2 and RetryDelay at 1, while MaxErrors and MaxDuration start at 0
		/// and Enabled at false.
		/// </summary>
		public int MaxRequests { get; set; } = 2;

		public int RetryDelay { get; set; } = 1;

		#endregion

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("breaker-enabled", this.Enabled);
			builder.WriteField("breaker-max-errors", this.MaxErrors);
			builder.WriteField("breaker-max-duration", this.MaxDuration);
			builder.WriteField("breaker-max-requests", this.MaxRequests);
			builder.WriteField("breaker-retry-delay", this.RetryDelay);
			builder.EndElement(TypeName);
		}
	}
}
