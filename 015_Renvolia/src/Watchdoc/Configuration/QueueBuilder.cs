/*
 * Holds the shared configuration model for a print queue, plus fluent extension methods that fill
 * it in. A concrete subclass implements AppendXml to write the queue into a CrystalXmlBuilder.
 * Validate checks the identity and naming rules, and TryValidate folds those errors into one
 * string. The extension methods are generic in TBuilder, so each call returns the caller's own
 * subclass type and a chain such as WithGroup(...).WithTags(...) keeps subclass members reachable.
 * The nested Checkout, Cost and Analysis sections are created with the object, while OnSpooled
 * stays unset until WithSpoolEvent assigns it.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.HAL;
	using JetBrains.Annotations;

	[DebuggerDisplay("Id={Id}, Type={Type}, Name={Name}, Version={ItemVersion}")]
	public abstract class QueueBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "queue";

		#region Identity...

		public string Id { get; set; } = null!;

		#endregion

		#region IReplicableConfigurationSection...

		/// <summary>
		/// Every subclass reports "queue" as its item type, and GetItemKey returns Id as the key,
		/// so two queues with the same Id produce the same key.
		/// </summary>
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return this.Id;
		}

		public string? ItemGuid { get; set; }

		public bool ItemGlobal { get; set; }

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string? ItemEtag { get; set; }

		public string? ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		/// <summary>
		/// Starts at 1. Validate rejects only negative values, so 0 is accepted.
		/// </summary>
		public long ItemVersion { get; set; } = 1;

		#endregion

		public bool IsEnabled { get; set; } = true;

		public bool IsPaused { get; set; }

		public string? Group { get; set; }

		public string? Name { get; set; }

		public QueueType Type { get; set; } = QueueType.Invalid;

		public string? Vendor { get; set; }

		public string? Model { get; set; }

		public string VendorDetection { get; set; } = "group";

		public bool ColorCapable { get; set; } = true;

		public bool DuplexCapable { get; set; } = true;

		public bool LargeCapable { get; set; } = true;

		public string? Description { get; set; }

		public string? Location { get; set; }

		/// <summary>Known list of GEOSITES to which this queue belongs</summary>
		public string? GeoSite { get; set; }

		/// <summary>List of arbitrary tags to associate with this queue</summary>
		public List<string> Tags { get; set; } = new List<string>();

		public QueueCheckoutSectionBuilder Checkout { get; set; } = new QueueCheckoutSectionBuilder();

		public SpoolingEventSectionBuilder OnSpooled { get; set;  }

		public QueueCostSectionBuilder Cost { get; set; } = new QueueCostSectionBuilder();

		public AnalysisSectionBuilder Analysis { get; set; } = new AnalysisSectionBuilder();


		public override string ToString() => $"Queue<{this.Type}>(Id={this.Id}, Name='{this.Name}')";

		/// <summary>
		/// Errors are yielded lazily, in this order, as the caller enumerates the sequence. Id must
		/// already be upper case and Group lower case: Id "Q1" passes, "q1" yields "Id:invalid",
		/// and Group "Floor2" yields "Group:invalid". A null or empty Id or Group yields only its
		/// ":missing" error, never ":invalid". ItemGuid is required only when ItemGlobal is true.
		/// </summary>
		public virtual IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.Id)) yield return "Id:missing"!;
			if (!string.IsNullOrEmpty(this.Id) && this.Id.ToUpperInvariant() != this.Id) yield return "Id:invalid"!;

			if (string.IsNullOrEmpty(this.Group)) yield return "Group:missing"!;
			if (!string.IsNullOrEmpty(this.Group) && this.Group!.ToLowerInvariant() != this.Group) yield return "Group:invalid"!;

			if (string.IsNullOrEmpty(this.Name)) yield return "Name:missing"!;
			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid)) yield return "ItemGuid:missing"!;

			if (this.ItemVersion < 0) yield return "ItemVersion:negative"!;
		}

		/// <summary>
		/// Returns true when Validate produced at least one error, with the messages joined by ";".
		/// For example, a queue with neither Group nor Name gives "Group:missing;Name:missing".
		/// When every check passes it returns false and an empty string.
		/// </summary>
		public bool TryValidate(out string error)
		{
			error = string.Join(";", this.Validate());
			return error.Length != 0;
		}
		/// <summary>Appends the content of this queue to the Crystal XML document that is under construction in <paramref name="builder">the XML writer</paramref></summary>
		/// <remarks>This method SHOULD NOT by called directly. It should be called either by <see cref="CrystalXmlBuilder.AppendQueue"/>, or a specialisation of this method.</remarks>
		public abstract void AppendXml(CrystalXmlBuilder builder);

	}

	public static class QueueBuilderExtensions
	{
		/// <summary>
		/// Both values overwrite whatever was set before, and vendor may be null.
		/// </summary>
		public static TBuilder WithModel<TBuilder>(this TBuilder builder, string? vendor, string model) where TBuilder : QueueBuilder
		{
			builder.Vendor = vendor;
			builder.Model = model;
			return builder;
		}

		/// <summary>
		/// A null argument leaves that capability unchanged. For example, WithFeatures(duplex:
		/// false) changes only DuplexCapable, and the other two keep their current values (true by
		/// default).
		/// </summary>
		public static TBuilder WithFeatures<TBuilder>(this TBuilder builder, bool? color = null, bool? duplex = null, bool? large = null) where TBuilder : QueueBuilder
		{
			if (color != null) builder.ColorCapable = color.Value;
			if (duplex != null) builder.DuplexCapable = duplex.Value;
			if (large != null) builder.LargeCapable = large.Value;
			return builder;
		}

		public static TBuilder WithGroup<TBuilder>(this TBuilder builder, string group) where TBuilder : QueueBuilder
		{
			builder.Group = group;
			return builder;
		}

		public static TBuilder WithDescription<TBuilder>(this TBuilder builder, string description) where TBuilder : QueueBuilder
		{
			builder.Description = description;
			return builder;
		}

		public static TBuilder WithLocation<TBuilder>(this TBuilder builder, string location) where TBuilder : QueueBuilder
		{
			builder.Location = location;
			return builder;
		}

		public static TBuilder WithGeosite<TBuilder>(this TBuilder builder, string geoSite) where TBuilder : QueueBuilder
		{
			builder.GeoSite = geoSite;
			return builder;
		}

		/// <summary>
		/// Appends to the existing list instead of replacing it, so two calls accumulate tags and
		/// keep any duplicates.
		/// </summary>
		public static TBuilder WithTags<TBuilder>(this TBuilder builder, params string[] tags) where TBuilder : QueueBuilder
		{
			Contract.NotNull(tags, nameof(tags));
			builder.Tags.AddRange(tags);
			return builder;
		}

		public static TBuilder WithSpoolEvent<TBuilder>(this TBuilder builder, SpoolingEventSectionBuilder spoolEvent) where TBuilder : QueueBuilder
		{
			builder.OnSpooled = spoolEvent;
			return builder;
		}

		/// <summary>
		/// Recreates Analysis if it was set to null, then runs the callback on it immediately; the
		/// callback is not kept.
		/// </summary>
		public static TBuilder ConfigureAnalysis<TBuilder>(this TBuilder builder, [InstantHandle] Action<AnalysisSectionBuilder> configure) where TBuilder : QueueBuilder
		{
			builder.Analysis ??= new AnalysisSectionBuilder();
			configure(builder.Analysis);
			return builder;
		}

		/// <summary>
		/// Enabled(false) has the same effect as Disabled().
		/// </summary>
		public static TBuilder Enabled<TBuilder>(this TBuilder builder, bool enabled = true) where TBuilder : QueueBuilder
		{
			builder.IsEnabled = enabled;
			return builder;
		}

		public static TBuilder Disabled<TBuilder>(this TBuilder builder) where TBuilder : QueueBuilder
		{
			builder.IsEnabled = false;
			return builder;
		}

		public static TBuilder Paused<TBuilder>(this TBuilder builder, bool paused = true) where TBuilder : QueueBuilder
		{
			builder.IsPaused = paused;
			return builder;
		}

	}

}
