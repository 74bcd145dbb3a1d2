/*
 * Collects the server-wide settings of the 'general' section and writes them as one XML element.
 * Fluent setters return the same builder so calls chain. The nested password-encryption and
 * license builders are created on demand by the Configure and Enable methods, then written inside
 * the section. Defaults such as the driver store path, working hours and Saturday-Sunday weekend
 * apply until replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Tags;

namespace Renvolia.Watchdoc.Configuration
{
	public class GeneralBuilder : IConfigurationBuilder
	{
		/// <summary>The XML tag that defines the 'General' section</summary>
		public const string TypeName = "general";

		#region IConfigurationBuilder

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		#endregion

		/// <summary>
		/// Starts as true for a newly built configuration and is written as the first field of the
		/// section.
		/// </summary>
		public bool FirstTime { get; set; } = true;

		public string MaintenancePassword { get; set; }

		/// <summary>
		/// Created by default, so encryption settings are written unless WithoutPasswordEncryption
		/// sets this to null.
		/// </summary>
		public PasswordEncryptionSectionBuilder PasswordEncryption { get; set; } = new();

		public bool IsModeMailBox { get; set; }

		// from 4.2.10
		public Watchdoc.SpoolMonitor.Wmps.MailBoxStorageMode MailBoxStorage { get; set; }

		public bool MaintenanceAllowAccount { get; set; }

		public string DriverStorePath { get; set; } = "%data%/DriverStore";

		public bool MaintenanceLocalhostOnly { get; set; } = true;

		public bool AllowClientWebsite { get; set; } = true;

		public string ServerPublicIp { get; set; }

		public string ServerDns { get; set; }

		public string ServerVersion { get; set; }

		public string ServerDnsAlias { get; set; }

		public string WorkingHours { get; set; } = "8h-20h";

		public WeekendDays WeekendDays { get; set; } = WeekendDays.SaturdaySunday;

		public bool BackupConfigAtStartup { get; set; } = true;

		public List<string> Tags { get; set; } = [ ];

		public string ImagesPath { get; set; }

		public bool DisableDeferredConfigSave { get; set; }

		public bool DisablePdfGeneration { get; set; }

		public bool DisableEasterEggs { get; set; }

		public bool UseWebAdminSecurity { get; set; }

		public LicenseSectionBuilder License { get; set; }

		public string ServerInitialVersion { get; set; } // Pas encore à segmenter, car on ne peut gérer qu'une seule valeur

		public DateTime? ServerInstallDate { get; set; } // From 4.4.21

		/// <summary>Enable password encryption</summary>
		public GeneralBuilder WithPasswordEncryption(PasswordEncryptionSectionBuilder passwordEncryption)
		{
			Contract.NotNull(passwordEncryption);
			this.PasswordEncryption = passwordEncryption;
			return this;
		}

		/// <summary>Enable/Disable and configure password encryption</summary>
		public GeneralBuilder ConfigurePasswordEncryption(Action<PasswordEncryptionSectionBuilder> configure)
		{
			// Reuses the current section when present or creates one, so repeated calls adjust the
			// same instance; the callback edits it in place before it is stored back.
			var passwordEncryption = this.PasswordEncryption ?? new PasswordEncryptionSectionBuilder();
			configure(passwordEncryption);
			this.PasswordEncryption = passwordEncryption;
			return this;
		}

		/// <summary>Set the driver storage path</summary>
		public GeneralBuilder WithDriverStorePath(string path)
		{
			Contract.NotNull(path);
			this.DriverStorePath = path;
			return this;
		}

		/// <summary>Set the Watchdoc WPP license</summary>
		public GeneralBuilder WithLicense(LicenseSectionBuilder license)
		{
			Contract.NotNull(license);
			this.License = license;
			return this;
		}

		/// <summary>Configure the license</summary>
		public GeneralBuilder ConfigureLicense(Action<LicenseSectionBuilder> configure)
		{
			// Same pattern as ConfigurePasswordEncryption: License is null by default, so the
			// first call creates the section that AppendXml will then write.
			var license = this.License ?? new LicenseSectionBuilder();
			configure(license);
			this.License = license;
			return this;
		}

		/// <summary>
		/// Only non-null arguments overwrite values, so passing just dns changes ServerDns and
		/// keeps the current IP and alias; the single-value setters below assign even null.
		/// </summary>
		public GeneralBuilder WithNetworkIdentity(string ip = null, string dns = null, string alias = null)
		{
			if (ip != null) this.ServerPublicIp = ip;
			if (dns != null) this.ServerDns = dns;
			if (alias != null) this.ServerDnsAlias = alias;
			return this;
		}

		public GeneralBuilder WithPublicIp(string ip)
		{
			this.ServerPublicIp = ip;
			return this;
		}

		public GeneralBuilder WithDns(string dns)
		{
			this.ServerDns = dns;
			return this;
		}

		public GeneralBuilder WithDnsAlias(string dns)
		{
			this.ServerDnsAlias = dns;
			return this;
		}

		/// <summary>
		/// Replaces the whole list; unlike AddTag it does not drop duplicates, so WithTags("a",
		/// "a") keeps both.
		/// </summary>
		public GeneralBuilder WithTags(params string[] tags)
		{
			this.Tags.Clear();
			this.Tags.AddRange(tags);
			return this;
		}

		public GeneralBuilder WithTags(IEnumerable<string> tags)
		{
			this.Tags.Clear();
			this.Tags.AddRange(tags);
			return this;
		}

		/// <summary>
		/// List.Contains uses default string equality, so "A" and "a" are both kept but a second
		/// "a" is skipped.
		/// </summary>
		public GeneralBuilder AddTag(string tag)
		{
			if (!this.Tags.Contains(tag))
			{
				this.Tags.Add(tag);
			}
			return this;
		}

		/// <summary>
		/// Writes each field even when its value is null, except the initial version, install date
		/// and the two nested sections; the password-encryption element comes right after
		/// server-version and the license element comes last.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);

			builder.WriteField("first-time", this.FirstTime);
			builder.WriteField("server-version", this.ServerVersion);

			// ReSharper disable once ConstantConditionalAccessQualifier
			this.PasswordEncryption?.AppendXml(builder);

			// The password field carries a type="password" attribute, unlike the plain fields
			// around it.
			builder.WriteFieldWithAttribute("maintenance-password", "type", "password", this.MaintenancePassword);
			builder.WriteField("driver-store-path", this.DriverStorePath);
			builder.WriteField("maintenance-allow-account", this.MaintenanceAllowAccount);
			builder.WriteField("maintenance-localhost-only", this.MaintenanceLocalhostOnly);
			builder.WriteField("allow-client-website", this.AllowClientWebsite);
			builder.WriteField("server-public-ip", this.ServerPublicIp);
			builder.WriteField("server-dns", this.ServerDns);
			builder.WriteField("server-dns-alias", this.ServerDnsAlias);
			// All tags go into one field as the single value returned by TagEvaluator.CombineTags.
			builder.WriteField("tags", TagEvaluator.CombineTags(this.Tags, false));
			builder.WriteField("images-path", this.ImagesPath);
			builder.WriteField("weekend-days", this.WeekendDays.ToString());
			builder.WriteField("working-hours", this.WorkingHours);
			builder.WriteField("backup-config-startup", this.BackupConfigAtStartup);
			builder.WriteField("disable-deferred-config-save", this.DisableDeferredConfigSave);
			builder.WriteField("disable-pdf-generation", this.DisablePdfGeneration);
			builder.WriteField("disable-easter-eggs", this.DisableEasterEggs);
			builder.WriteField("use-webadmin-security", this.UseWebAdminSecurity);
			// Mailbox settings are grouped in a nested mode-mailbox element rather than written as
			// direct fields.
			builder.BeginElement("mode-mailbox");
			builder.WriteField("is-mailbox", this.IsModeMailBox);
			builder.WriteField("storrage-mode", this.MailBoxStorage.ToString());
			builder.EndElement("mode-mailbox");

			if (this.ServerInitialVersion != null)
				builder.WriteField("server-initial-version", this.ServerInitialVersion);
			if (this.ServerInstallDate != null)
				builder.WriteField("server-install-date", this.ServerInstallDate.Value);

			// ReSharper disable once ConstantConditionalAccessQualifier
			this.License?.AppendXml(builder);

			builder.EndElement(TypeName);

		}


		public GeneralBuilder EnablePasswordEncryption(PasswordEncryptionAlgorithm algorithm = PasswordEncryptionAlgorithm.aes)
		{
			// Creates the section if it was removed, then sets Enabled to true with the chosen
			// algorithm, aes by default.
			var passwordEncryption = this.PasswordEncryption ?? new PasswordEncryptionSectionBuilder();
			passwordEncryption.Enable(true, algorithm);
			this.PasswordEncryption = passwordEncryption;
			return this;
		}

		public GeneralBuilder WithoutPasswordEncryption()
		{
			// With null, AppendXml skips the password-encryption element entirely rather than
			// writing enabled=false.
			this.PasswordEncryption = null;
			return this;
		}

	}
}
