/*
 * Model classes describe a Xerox scan job and write it as XML through CrystalXmlBuilder. Each
 * SerializeTo returns without writing anything when the properties it checks are all null.
 * Otherwise it opens an element named tagName, writes its scalar fields, delegates to the
 * SerializeTo of nested objects, and closes the element. An object tree therefore becomes nested
 * elements, with empty branches left out. Two wrapper classes turn Resolution and MediaSizeType
 * enum values into text fields and parse them back.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;

namespace Renvolia.WES.Xerox.Scan.Models
{
	#region ImageSettings

	public class ImageSettings
	{
		public int? BitsPerPixel { get; set; }
		public bool? OptimizedForFastWebView { get; set; }
		public SearchableText? SearchableText { get; set; }
		public string SourceDocumentLanguages { get; set; }
		public CompressionQualitySetting CompressionQualitySetting { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "ImageSettings")
		{
			// Any one of the five properties being set opens the element. A
			// CompressionQualitySetting whose own values are both null adds nothing inside it.
			if (BitsPerPixel == null && OptimizedForFastWebView == null && SearchableText == null && SourceDocumentLanguages == null && CompressionQualitySetting == null)
			{
				return;
			}
			builder
				.BeginElement(tagName)
				.WriteFieldMaybe("BitsPerPixel", BitsPerPixel)
				.WriteFieldMaybe("OptimizedForFastWebView", OptimizedForFastWebView)
				.WriteFieldMaybe("SearchableText", SearchableText?.ToString())
				.WriteFieldMaybe("SourceDocumentLanguages", SourceDocumentLanguages);
				// Written after the scalar fields and before EndElement, so it nests as the last
				// child of the element.
				CompressionQualitySetting?.SerializeTo(builder, "CompressionQualitySetting");
			builder
				.EndElement(tagName);
		}
	}

	public class CompressionQualitySetting
	{
		public CompressionQuality? CompressionQuality { get; set; }
		public CompressionCompatibility? CompressionCompatibility { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "CompressionQualitySetting")
		{
			// Both values are written as enum member names.
			if (this.CompressionCompatibility == null && this.CompressionQuality == null)
			{
				return;
			}
			builder.BeginElement(tagName)
				.WriteFieldMaybe("CompressionQuality", this.CompressionQuality?.ToString())
				.WriteFieldMaybe("CompressionCompatibility", this.CompressionCompatibility?.ToString())
				.EndElement(tagName);
		}
	}

	#endregion ImageSettings

	public class Accounting
	{
		public Jba Jba { get; set; }
		public Xsa Xsa { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "Accounting")
		{
			if (this.Jba == null && this.Xsa == null)
			{
				return;
			}
			// Jba is always written before Xsa, and either may be absent.
			builder.BeginElement(tagName);
				this.Jba?.SerializeTo(builder, "Jba");
				this.Xsa?.SerializeTo(builder, "Xsa");
			builder.EndElement(tagName);
		}
	}

	public class Jba
	{
		public string JobAccountingUserId { get; set; }
		public string JobAccountingId { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "Jba")
		{
			if (this.JobAccountingId == null && this.JobAccountingUserId == null)
			{
				return;
			}
			builder.BeginElement(tagName)
				.WriteFieldMaybe("JobAccountingUserId", this.JobAccountingUserId)
				.WriteFieldMaybe("JobAccountingId", this.JobAccountingId)
				.EndElement(tagName);
		}
	}

	public class Xsa
	{
		public string AccountUserId { get; set; }
		public AccountTypeInfo AccountTypeInfo { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "Xsa")
		{
			// AccountTypeInfo nests after AccountUserId inside the Xsa element.
			if (AccountUserId == null && this.AccountTypeInfo == null)
			{
				return;
			}
			builder.BeginElement(tagName)
				.WriteFieldMaybe("AccountUserId", this.AccountUserId);
				this.AccountTypeInfo?.SerializeTo(builder, "AccountTypeInfo");
			builder.EndElement(tagName);
		}
	}

	public class AccountTypeInfo
	{
		public AccountType? AccountType { get; set; }
		public string AccountId { get; set; }
		public string AccountBillingId { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "AccountTypeInfo")
		{
			if (AccountType == null && this.AccountId == null && this.AccountBillingId == null)
			{
				return;
			}
			builder.BeginElement(tagName)
				.WriteFieldMaybe("AccountType", AccountType?.ToString())
				.WriteFieldMaybe("AccountId", this.AccountId)
				.WriteFieldMaybe("AccountBillingId", this.AccountBillingId)
				.EndElement(tagName);
		}
	}

	public class Output
	{
		public Destination Destination { get; set; }
		public List<MetaData> MetaData { get; set; }
		public ImageOptions ImageOptions { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "Output")
		{
			// The guard checks only Destination and MetaData. An Output holding just ImageOptions
			// writes nothing, while a non-null but empty MetaData list still opens the Output
			// element.
			if (this.Destination == null && this.MetaData == null)
			{
				return;
			}
			builder.BeginElement(tagName);
				this.Destination?.SerializeTo(builder, "Destination");
				this.ImageOptions?.SerializeTo(builder, "ImageOptions");
				// The MetaData wrapper appears only when the list has items; null items are
				// skipped and each item is tagged "MetaDataItem".
				if (this.MetaData != null && this.MetaData.Count > 0)
				{
					builder.BeginElement("MetaData");
						foreach (var metaData in this.MetaData)
						{
							metaData?.SerializeTo(builder, "MetaDataItem");
						}
					builder.EndElement("MetaData");
				}
			builder.EndElement(tagName);
		}
	}

	public class Destination
	{
		public DestinationType? DestinationType { get; set; }
		public ManualValue ManualValue { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "Destination")
		{
			if (this.DestinationType == null && this.ManualValue == null)
			{
				return;
			}
			builder.BeginElement(tagName)
				.WriteFieldMaybe("DestinationType", this.DestinationType?.ToString());

			this.ManualValue?.SerializeTo(builder, "ManualValue");

			builder.EndElement(tagName);
		}
	}

	public class ManualValue
	{
		public string FriendlyName { get; set; }
		public string DocumentName { get; set; }
		public LoginSource LoginSource { get; set; }
		[Obsolete("Serialization only supports XrxScanWebService output")]
		public object FilingPolicy { get; set; }
		public string Host { get; set; }
		[Obsolete("Serialization only supports XrxScanWebService output")]
		public string Path { get; set; }
		[Obsolete("Serialization only supports XrxScanWebService output")]
		public string Share { get; set; }
		public bool? ValidateCertificate { get; set; }
		[Obsolete("Serialization only supports XrxScanWebService output")]
		public string ScriptPath { get; set; }
		public DocumentFormat? DocumentFormat { get; set; }
		[Obsolete("Serialization only supports XrxScanWebService output")]
		public object EmailOptions { get; set; }
		[Obsolete("Serialization only supports XrxScanWebService output")]
		public object UsbOptions { get; set; }
		[Obsolete("Serialization only supports XrxScanWebService output")]
		public object FaxOptions { get; set; }
		public DocumentSecurity DocumentSecurity { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "ManualValue")
		{
			// The guard checks only DocumentFormat and DocumentSecurity, so FriendlyName,
			// DocumentName, Host or ValidateCertificate set on their own write nothing.
			// LoginSource and the properties marked Obsolete are never written here.
			if (DocumentFormat == null && this.DocumentSecurity == null)
			{
				return;
			}
			builder.BeginElement(tagName)
					.WriteFieldMaybe("FriendlyName", this.FriendlyName)
					.WriteFieldMaybe("DocumentName", this.DocumentName)
					.WriteFieldMaybe("Host", this.Host)
					.WriteFieldMaybe("ValidateCertificate", this.ValidateCertificate)
					.WriteFieldMaybe("DocumentFormat", this.DocumentFormat?.ToString());

				this.DocumentSecurity?.SerializeTo(builder, "DocumentSecurity");

				builder.EndElement(tagName);
		}
	}

	public class LoginSource
	{
		public string LoginSourceType { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "LoginSource")
		{
			// Uses WriteField rather than WriteFieldMaybe. An empty string is treated like null
			// here, unlike the null-only checks in the other classes.
			if (!string.IsNullOrEmpty(LoginSourceType))
			{
				builder.BeginElement(tagName)
					.WriteField("LoginSourceType", LoginSourceType)
					.EndElement(tagName);
			}
		}
	}

	public class DocumentSecurity
	{
		public string MasterPassword { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "DocumentSecurity")
		{
			// As with LoginSource, an empty MasterPassword writes no element at all.
			if (!string.IsNullOrEmpty(MasterPassword))
			{
				builder.BeginElement(tagName)
					.WriteField("MasterPassword", MasterPassword)
					.EndElement(tagName);
			}
		}
	}

	public class MetaData
	{
		public string MetaDataPrompt { get; set; }
		public string MetaDataFieldName { get; set; }
		public bool? MetaDataRequiredEntry { get; set; }
		public string MetaDataType { get; set; }
		[Obsolete("This element is obsolete and will not be used")]
		public object MetaDataMaskingRequired { get; set; }
		public string MetaDataValue { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "MetaDataItem")
		{
			// MetaDataMaskingRequired is neither checked nor written.
			if (MetaDataPrompt == null && MetaDataFieldName == null && MetaDataRequiredEntry == null && MetaDataType == null && MetaDataValue == null)
			{
				return;
			}
			builder.BeginElement(tagName)
				.WriteFieldMaybe("MetaDataPrompt", this.MetaDataPrompt)
				.WriteFieldMaybe("MetaDataFieldName", this.MetaDataFieldName)
				.WriteFieldMaybe("MetaDataRequiredEntry", this.MetaDataRequiredEntry)
				.WriteFieldMaybe("MetaDataType", this.MetaDataType)
				.WriteFieldMaybe("MetaDataValue", this.MetaDataValue)
				.EndElement(tagName);
		}
	}

	public class SerializableResolution
	{
		public Resolution Value { get; }

		/// <summary>
		/// Instances come only from FromResolution, which returns null for a null input, so callers
		/// can write with ?.SerializeTo.
		/// </summary>
		private SerializableResolution(Resolution value)
		{
			Value = value;
		}

		/// <summary>
		/// Writes a single text field named tagName instead of a wrapping element, so no
		/// BeginElement or EndElement is called. For example, R200X100 writes "200x100". Any value
		/// outside the eight listed also writes "600x600".
		/// </summary>
		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "Resolution")
		{
			var value = Value switch
			{
				Resolution.R72X72 => "72x72",
				Resolution.R100X100 => "100x100",
				Resolution.R150X150 => "150x150",
				Resolution.R200X100 => "200x100",
				Resolution.R200X200 => "200x200",
				Resolution.R300X300 => "300x300",
				Resolution.R400X400 => "400x400",
				Resolution.R600X600 => "600x600",
				_ => "600x600",
			};
			builder.WriteField(tagName, value);
		}

		public static SerializableResolution FromResolution(Resolution? resolution)
		{
			if (resolution == null)
			{
				return null;
			}
			return new SerializableResolution(resolution.Value);
		}

		/// <summary>
		/// The inverse of SerializeTo: an exact match turns "300x300" into R300X300. Any other
		/// text, including null, returns null instead of a default.
		/// </summary>
		public static Resolution? FromString(string value)
		{
			return value switch
			{
				"72x72" => Resolution.R72X72,
				"100x100" => Resolution.R100X100,
				"150x150" => Resolution.R150X150,
				"200x100" => Resolution.R200X100,
				"200x200" => Resolution.R200X200,
				"300x300" => Resolution.R300X300,
				"400x400" => Resolution.R400X400,
				"600x600" => Resolution.R600X600,
				_ => null,
			};
		}
	}

	public class SerializableMediaSizeType
	{
		public MediaSizeType Value { get; }

		private SerializableMediaSizeType(MediaSizeType value)
		{
			Value = value;
		}

		/// <summary>
		/// Each occurrence of "dot" in the member name becomes a period, so a member name with
		/// "dot" between two digits is written with a decimal point there.
		/// </summary>
		public void SerializeTo(CrystalXmlBuilder builder, string tagName = "MediaSizeType")
		{
			string serializedValue = this.Value.ToString().Replace("dot", ".");
			builder.WriteField(tagName, serializedValue);
		}

		public static SerializableMediaSizeType FromMediaSizeType(MediaSizeType? mediaSizeType)
		{
			if (mediaSizeType == null)
			{
				return null;
			}
			return new SerializableMediaSizeType(mediaSizeType.Value);
		}

		public static MediaSizeType? FromString(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			// Reverses SerializeTo by turning periods back into "dot" before Enum.TryParse, which
			// is case-sensitive in this overload. Text that is not a member name returns null.
			string dotAsDtdo = value.Replace(".", "dot");
			if (Enum.TryParse<MediaSizeType>(dotAsDtdo, out var result))
			{
				return result;
			}
			return null;
		}
	}
}
