using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>How JSON text is written and read. Instances are not changed: each With... method returns a copy</summary>
	public sealed class CrystalJsonSettings
	{
		/// <summary>JSON on one line, with spaces after separators</summary>
		public static CrystalJsonSettings Json => new CrystalJsonSettings();

		/// <summary>JSON on one line, without any space</summary>
		public static CrystalJsonSettings JsonCompact => new CrystalJsonSettings { Compact = true };

		/// <summary>JSON on several lines, indented with tabs</summary>
		public static CrystalJsonSettings JsonIndented => new CrystalJsonSettings { Indented = true };

		/// <summary>JavaScript literal on several lines: names that are identifiers are not quoted, strings are in single quotes</summary>
		public static CrystalJsonSettings JavaScriptIndented => new CrystalJsonSettings { Indented = true, JavaScript = true };

		/// <summary>Reads JSON with comments and trailing commas, and ignores the case of field names</summary>
		public static CrystalJsonSettings JsonCompatibleLax => new CrystalJsonSettings { Lax = true, IgnoreCaseForNames = true };

		/// <summary>Writes on several lines, indented with tabs</summary>
		public bool Indented { get; private set; }

		/// <summary>Writes without spaces</summary>
		public bool Compact { get; private set; }

		/// <summary>Writes JavaScript rather than JSON</summary>
		public bool JavaScript { get; private set; }

		/// <summary>Reads comments and trailing commas</summary>
		public bool Lax { get; private set; }

		/// <summary>Writes enums by name rather than by value</summary>
		public bool EnumsAsString { get; private set; }

		/// <summary>Field names of the objects read are compared without case</summary>
		public bool IgnoreCaseForNames { get; private set; }

		/// <summary>Fields whose value is null are not written</summary>
		public bool HideNullMembers { get; private set; }

		/// <summary>Fields whose value is the default of their type are not written</summary>
		public bool HideDefaultValues { get; private set; }

		/// <summary>Member names are written in camelCase</summary>
		public bool CamelCasedNames { get; private set; }

		/// <summary>A field that is repeated in an object keeps its last value, rather than raising an error</summary>
		public bool FlattenDuplicates { get; private set; }

		private CrystalJsonSettings With(Action<CrystalJsonSettings> change)
		{
			var copy = (CrystalJsonSettings) MemberwiseClone();
			change(copy);
			return copy;
		}

		/// <summary>Dates are always written as ISO 8601 strings: returns a copy of these settings</summary>
		public CrystalJsonSettings WithIso8601Dates() => With(s => { });

		public CrystalJsonSettings WithEnumAsStrings() => With(s => s.EnumsAsString = true);

		public CrystalJsonSettings WithoutCaseOnFields() => With(s => s.IgnoreCaseForNames = true);

		public CrystalJsonSettings WithoutNullMembers() => With(s => s.HideNullMembers = true);

		public CrystalJsonSettings WithDefaultValues(bool keep = true) => With(s => s.HideDefaultValues = !keep);

		public CrystalJsonSettings CamelCased() => With(s => s.CamelCasedNames = true);

		public CrystalJsonSettings FlattenDuplicateFields() => With(s => s.FlattenDuplicates = true);
	}
}
