namespace Renvolia.Serialization
{
	using System;

	/// <summary>How <see cref="Base62Encoding"/> writes a number</summary>
	[Flags]
	public enum Base62FormattingOptions
	{
		/// <summary>Digits, upper and lower case letters (base 62)</summary>
		MixedCase = 0,
		/// <summary>Digits and lower case letters only (base 36), for text that must not depend on case</summary>
		LowerCase = 1,
		/// <summary>Padded with leading zeros to the length of the largest value, so that the strings sort like the numbers</summary>
		Fixed = 2,
	}
}
