using System;
using System.Collections.Generic;

namespace Renvolia.SpoolEditing.IppAttributes.Models
{

	/// <summary>The IPP model of a printer, as the model rules compute it: each property names the key of its value in the models JSON object.</summary>
	public sealed class IppModel
	{

		/// <summary>The input trays of the printer.</summary>
		public List<string> MediaSourceSupported { get; set; }

		/// <summary>The document formats that the printer accepts.</summary>
		public List<string> DocTypesSupported { get; set; }

		/// <summary>The plexing modes of the printer.</summary>
		public SupportedWithDefault<string>? SidesSupported { get; set; }

		/// <summary>The color modes of the printer (the key is spelled as the rules write it).</summary>
		public SupportedWithDefault<string>? ColorSuppored { get; set; }

		/// <summary>The range of copies that the printer accepts.</summary>
		public RangeWithDefault? CopiesSupported { get; set; }

		/// <summary>The media sizes of the printer.</summary>
		public SupportedWithDefault<string>? MediaSupported { get; set; }
	}
}
