namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Connector of Watchdoc to Elatec equipped devices</summary>
	public sealed class WesElatecBuilder : WesInstanceBuilder<WesElatecBuilder>
	{
		public override string Type => "WesElatec";

		/// <summary>
		/// The card element is wrapped in an auth element. AuthCard has no null check here, so a
		/// null AuthCard throws.
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("auth");
			this.AuthCard.AppendXml(builder);
			builder.EndElement("auth");
		}

		/// <summary>Authentication through Elatec equipped device</summary>
		public ElatecAuthCardSectionBuilder AuthCard { get; set; } = new ElatecAuthCardSectionBuilder();

		public WesElatecBuilder ConfigureAuthCard(Action<ElatecAuthCardSectionBuilder> configure)
		{
			// A null AuthCard is replaced by a fresh section with Enabled set to true.
			var authCard = this.AuthCard ?? new ElatecAuthCardSectionBuilder();
			configure(authCard);
			this.AuthCard = authCard;

			return this;
		}

	}

	/// <summary>Xml settings to determine the fields to use from an Elatec RF compatible badge</summary>
	public sealed class ElatecAuthCardSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "elatec-auth-card";

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The key is the constant type name, so all card sections share one key.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Enables authentication through Elatec cards. Default: true</summary>
		public bool Enabled { get; set; } = true;

		#region Fields...

		/// <summary>Domain of the badge. Normally in HEX values, sent as uppercase from the Elatec.</summary>
		public string Domain { get; set; }

		/// <summary>A string which can be arbitrary chosen. The formatter command uses this value as the formatted user ID.</summary>
		public string Format { get; set; }

		#endregion

		/// <summary>Append this builder to a Crystal XML configuration file</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// The enabled attribute is always written, including when it is false.
			builder.BeginElementWithAttribute("card", "enabled", this.Enabled);
			builder.WriteField("domain", this.Domain);
			builder.WriteField("format", this.Format);
			builder.EndElement("card");
		}

		/// <summary>Configure this builder to use a specific badge format</summary>
		/// <param name="domain">Domain of the badges (typically "9")</param>
		/// <param name="format">Format of the badges (if they contain a secret key, it should be here)</param>
		public ElatecAuthCardSectionBuilder WithDomain(string domain, string format = null)
		{
			// A null domain is rejected, but an empty one is accepted.
			Contract.NotNull(domain);
			this.Enabled = this.Enabled;
			this.Domain = domain;

			// A null or empty format leaves any earlier Format in place.
			if (!string.IsNullOrEmpty(format))
			{
				this.Format = format;
			}
			return this;
		}

	}

}
