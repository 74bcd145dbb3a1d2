using System;


namespace Renvolia.SpoolEditing.IppAttributes.Models
{

	/// <summary>Models the values of the milticopy attributes returned by a Xerox device.</summary>
	public struct RangeWithDefault
	{

		/// <summary>The minimum value of the attribute.</summary>
		public int Min { get; set; }

		/// <summary>The maximum value of the attribute.</summary>
		public int Max { get; set; }

		/// <summary>The default value of the attribute.</summary>
		public int Default { get; set; }
	}


	/// <summary>Models the values of an IPP collection.</summary>
	public struct SupportedWithDefault<T>
	{

		/// <summary>The current value of the attribute.</summary>
		public T Default { get; set; }
		
		/// <summary>The supported values of the attribute.</summary>
		public System.Collections.Generic.List<T> Supported { get; set; }
		
		/// <summary>The type of the supported values (IPP keyword, for instance)</summary>
		public Spooling.IPP.IppValueTags Type { get; set; }
	}
}
