/*
 * Mutable records that describe the contents of a driver store. A DriverCategory groups
 * DriverInfos variants, and each variant points to DataModel entries for its package and its
 * models. DriverCategoryViewModel copies a category's values into a derived record.
 * ModelInfosLookup and VariantInfos carry model lookup data and override ToString to give
 * single-line text. Every property has a public setter, and its getter is marked for JetBrains
 * analysis as used implicitly.
 */
#pragma warning disable IDE1006 // Naming Styles

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Watchdoc.HAL;
	using JetBrains.Annotations;

	/// <summary>Represents a driver inside the DriverStore, without associated data and metadata.</summary>
	[PublicAPI]
	[DebuggerDisplay("Id={Id};Category={Category};Variant={Variant};Available models:{Models.Count}")]
	public sealed record DriverInfos
	{
		public string Id { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Category { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string BasePath { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string ArchiveRelativePath { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string CatPath { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public bool IsSecure { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		/// <summary>
		/// Record equality compares this list by reference, so two DriverInfos with equal-content
		/// but distinct lists are not equal.
		/// </summary>
		public List<InfInfos> InfInfos { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string DriverName { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Variant { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		/// <summary>
		/// Package holds a single DataModel, while Models lists the per-model entries that
		/// DebuggerDisplay counts.
		/// </summary>
		public DataModel Package { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public List<DataModel> Models { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
	}

	/// <summary>Represents a category of driver in the DriverStore (a driver can have multiple variants).</summary>
	[PublicAPI]
	[DebuggerDisplay("Category={Category};Variants available:{Variants.Count}")]
	public record DriverCategory
	{
		public string Category { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }

		/// <summary>
		/// DriverCategory is left unsealed so DriverCategoryViewModel can derive from it.
		/// </summary>
		public List<DriverInfos> Variants { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
	}

	/// <summary>Represents a category of driver in the DriverStore (a driver can have multiple variants).</summary>
	[PublicAPI]
	[DebuggerDisplay("Category={Category};Variants available:{Variants.Count}")]
	public sealed record DriverCategoryViewModel : DriverCategory
	{
		/// <summary>
		/// Copies Category and assigns the same Variants list reference, so changes to that list
		/// show through both records. A null argument throws NullReferenceException. Because the
		/// record types differ, this view model never compares equal to the source DriverCategory.
		/// </summary>
		public DriverCategoryViewModel(DriverCategory driverStoreModel)
		{
			this.Category = driverStoreModel.Category;
			this.Variants = driverStoreModel.Variants;
		}

		/// <summary>
		/// The parameterless constructor allows object-initializer construction.
		/// </summary>
		public DriverCategoryViewModel()
		{ }
	}

	/// <summary>Represents the metadata and data of a model config file or binary file, in the archive.</summary>
	[PublicAPI]
	[DebuggerDisplay("Id={Id};Name={Name};Checksum={Checksum};")]
	public sealed record DataModel
	{
		public string Id { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		/// <summary>
		/// Classifies the entry by RelativePath suffix: null gives "none", "a/b.dat" gives
		/// "config_dat", "a/b.xml" gives "config_xml", and anything else gives "unknown". EndsWith
		/// here is case-sensitive, so "b.DAT" gives "unknown". It is a method, not a property, so
		/// it is computed on each call.
		/// </summary>
		public string Type() => this.RelativePath == null ? "none" : this.RelativePath.EndsWith(".dat") ? "config_dat" : (this.RelativePath.EndsWith(".xml") ? "config_xml" : "unknown");
		public string Name { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string RelativePath { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public long Size { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Checksum { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
	}

	/// <summary>
	/// Lookup data for a model: its driver, brand, variants, pool, group, instance type and tags.
	/// </summary>
	[PublicAPI]
	public sealed record ModelInfosLookup
	{
		public string Name { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Description { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string DriverName { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string DriverVersion { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string ModelName { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Brand { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public List<VariantInfos> Variants { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public bool IsShared { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public bool IsPublished { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Pool { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Group { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		/// <summary>
		/// Nullable, so when unset, ToString prints an empty value between the quotes.
		/// </summary>
		public InstanceType? InstanceType { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string WesId { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string[] Tags { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }

		public override string ToString()
		{
			// Null Variants prints an empty count through the null-conditional operator, and null
			// Tags prints "NULL ARRAY"; otherwise tags are joined with single spaces.
			return $"ModelInfo(Name='{Name}';Description='{Description}';DriverName='{DriverName}';DriverVersion='{DriverVersion}';ModelName='{ModelName}';Variants.Count='{Variants?.Count}';Pool:'{Pool}';Group:'{Group}';InstanceType:'{InstanceType}';WesId:'{WesId}';IsShared:{IsShared};IsPublished:{IsPublished};Tags:'{(Tags != null ? string.Join(" ", Tags) : "NULL ARRAY")}')";
		}
	}

	/// <summary>Represents the variant of a driver's category (a driver can have multiple variants).</summary>
	[PublicAPI]
	public sealed record VariantInfos
	{
		public string CompleteId { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Id { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Name { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }
		public string Type { [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)] get; set; }

		/// <summary>
		/// Prints only Id and Name; CompleteId and Type are left out of the text.
		/// </summary>
		public override string ToString()
		{
			return $"VariantInfos(Id='{Id}';Name='{Name}')";
		}
	}

}
