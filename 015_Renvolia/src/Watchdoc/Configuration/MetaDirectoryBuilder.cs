/*
 * Describes a directory that groups other directories by id and writes its settings as XML in
 * AppendXmlCore. Some flags are written before a meta element, and the rest after it. The meta
 * element itself holds the sub-directory ids and a cache timeout. WithSubDirectory and
 * WithSubDirectories append to the same list and return the same instance, so calls can be
 * chained.
 */
using Renvolia.Serialization.Xml;
using System.Collections.Generic;


namespace Renvolia.Watchdoc.Configuration
{
	public sealed class MetaDirectoryBuilder : DirectoryBuilder<MetaDirectoryBuilder>
	{
		public override string Authority => "METAAUTH";
		public bool AllowPasswords { get; set; }
		/// <summary>Aliased directories</summary>
		public List<string> SubDirectories { get; set; } = new List<string>();
		/// <summary>Ignore un-authorized user alias</summary>
		public bool BypassNotFoundAlias { get; set; } = true;
		public bool RequestCache { get; set; }
		public bool PersistCacheToDisk { get; set; }
		public bool PersistCacheCompressed { get; set; }
		public bool PersistCacheEncrypted { get; set; }

		public string TimeoutUnit { get; set; } = string.Empty;
		public int TimeoutDirectory { get; set; }

		public bool IgnoreDisabledAccounts { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("allow-password", this.AllowPasswords);
			builder.WriteField("bypass-notfound-alias", this.BypassNotFoundAlias);

			builder.BeginElement("meta");
			builder.BeginElement("subdirectories");
			foreach (var dir in SubDirectories)
			{
				// Each id becomes its own field named by TypeName, so two ids give two sibling
				// elements under subdirectories, and an empty list gives an empty element.
				builder.WriteField(TypeName, dir);
			}
			builder.EndElement("subdirectories");

			builder.BeginElement("caching");
			// Written by hand rather than with WriteField so the value can carry a unit attribute.
			// An unset TimeoutUnit writes an empty unit, and an unset TimeoutDirectory writes 0.
			builder.OpenElement("timeout-dir");
			builder.WriteAttribute("unit", TimeoutUnit);
			builder.EndAttributes();
			builder.Write(TimeoutDirectory.ToString(), 0);
			builder.EndElement("timeout-dir", 0);
			builder.EndElement("caching");

			builder.EndElement("meta");

			builder.WriteField("request-cache", this.RequestCache);

			builder.WriteField("persist-cache-to-disk", PersistCacheToDisk);
			builder.WriteField("persist-cache-compressed", PersistCacheCompressed);
			builder.WriteField("persist-cache-encrypted", PersistCacheEncrypted);
			// Written only when true. A false value leaves the field out entirely, unlike the
			// other flags, which are always written.
			if (IgnoreDisabledAccounts)
			{
				builder.WriteField("ignore-disabled-accounts", IgnoreDisabledAccounts);
			}
		}

		public MetaDirectoryBuilder WithSubDirectory(string subdirId)
		{
			this.SubDirectories.Add(subdirId);
			return this;
		}

		/// <summary>
		/// Adds to the existing list, so ids gathered by earlier calls are kept, and duplicates are
		/// not removed.
		/// </summary>
		public MetaDirectoryBuilder WithSubDirectories(List<string> subdirIds)
		{
			this.SubDirectories.AddRange(subdirIds);
			return this;
		}
	}
}
