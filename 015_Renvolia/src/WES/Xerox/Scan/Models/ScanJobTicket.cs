/*
 * Models a scan job ticket and writes it as XML through a builder. Serialize creates the builder,
 * and the root writes the XML declaration, the namespace attributes and then its children in the
 * order SchemaVersion, JobDescription, JobProcessing. Each nested type writes its own element and
 * calls its children's SerializeTo in a fixed order, so element order comes from these methods
 * rather than from property order. Most types first check whether all their fields are null and
 * then write nothing, so unset branches are left out of the ticket.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>
	/// This is based on the format used in the Scan API supported on Xerox AltaLink devices.
	/// It does NOT confirm to the grammar described in doc 2.1.3 of the xerox API guide.
	/// </summary>
	public class ScanJobTicket
	{
		#region Properties...

		public JobProcessing? JobProcessing { get; set; }

		public SchemaVersion? SchemaVersion { get; set; }

		public JobDescription? JobDescription { get; set; }

		#endregion

		/// <summary>
		/// Private; callers go through Serialize, which supplies a fresh builder so the declaration
		/// comes first. The root is opened with OpenElement and closed for attributes with
		/// EndAttributes, unlike the children, which use BeginElement.
		/// </summary>
		private void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(ScanJobTicket))
		{
			builder.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			builder.OpenElement(tagName)
				.WriteAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema")
				.WriteAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance")
				.WriteAttribute("xmlns", "http://schemas.xerox.com/enterprise/eipjobmodel/1")
				.EndAttributes();

			this.SchemaVersion?.SerializeTo(builder, nameof(this.SchemaVersion));
			this.JobDescription?.SerializeTo(builder, nameof(this.JobDescription));
			this.JobProcessing?.SerializeTo(builder, nameof(this.JobProcessing));

			builder.EndElement(tagName);
		}

		/// <summary>
		/// The tagName argument changes only the root element's name; the children and namespaces
		/// stay the same.
		/// </summary>
		public string Serialize(string tagName = nameof(ScanJobTicket))
		{
			var builder = new CrystalXmlBuilder();
			this.SerializeTo(builder, tagName);
			return builder.ToString();
		}
	}

	public class SchemaVersion
	{
		public int? MajorVersion { get; set; }

		public int? MinorVersion { get; set; }

		public int? Revision { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(SchemaVersion))
		{
			// All three parts must be null for the element to be skipped; setting only
			// MajorVersion = 2 still writes the element.
			if (this.MajorVersion == null && this.MinorVersion == null && this.Revision == null) return;
			builder.BeginElement(tagName);
			builder.WriteFieldMaybe("MajorVersion", this.MajorVersion);
			builder.WriteFieldMaybe("MinorVersion", this.MinorVersion);
			builder.WriteFieldMaybe("Revision", this.Revision);
			builder.EndElement(tagName);
		}
	}

	public class JobDescription
	{
		public string? JobName { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(JobDescription))
		{
			// Null and empty names both drop the whole element, since it has no other content.
			if (!string.IsNullOrEmpty(this.JobName))
			{
				builder.BeginElement(tagName)
					.WriteField(nameof(this.JobName), this.JobName)
					.EndElement(tagName);
			}
		}
	}

	public class JobProcessing
	{
		public Input? Input { get; set; }

		public Output? Output { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(JobProcessing))
		{
			// The check is on references only: an Input with no values set still makes
			// JobProcessing open and close an element, while Input itself writes nothing inside
			// it.
			if (this.Input is null && this.Output is null) return;

			builder.BeginElement(tagName);

			this.Input?.SerializeTo(builder, nameof(this.Input));
			this.Output?.SerializeTo(builder, nameof(this.Output));

			builder.EndElement(tagName);
		}
	}

	public class Input
	{
		public ColorMode? ColorMode { get; set; }

		public Sides? Sides { get; set; }

		public OriginalType? OriginalType { get; set; }

		public ImageOptions? ImageOptions { get; set; }

		public LayoutAdjustment? LayoutAdjustment { get; set; }

		public ImageSettings? ImageSettings { get; set; }

		public Accounting? Accounting { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(Input))
		{
			// ColorMode and Sides are nullable value types, hence HasValue; the other five are
			// checked by reference. The two values are written first as their ToString text, then
			// the nested objects follow in the order below.
			if (!this.ColorMode.HasValue &&
				!this.Sides.HasValue &&
				this.OriginalType is null &&
				this.ImageOptions is null &&
				this.LayoutAdjustment is null &&
				this.ImageSettings is null &&
				this.Accounting is null) return;

			builder.BeginElement(tagName)
				.WriteFieldMaybe(nameof(this.ColorMode), this.ColorMode?.ToString())
				.WriteFieldMaybe(nameof(this.Sides), this.Sides?.ToString());

			this.OriginalType?.SerializeTo(builder, nameof(this.OriginalType));
			this.ImageOptions?.SerializeTo(builder, nameof(this.ImageOptions));
			this.LayoutAdjustment?.SerializeTo(builder, nameof(this.LayoutAdjustment));
			this.ImageSettings?.SerializeTo(builder, nameof(this.ImageSettings));
			this.Accounting?.SerializeTo(builder, nameof(this.Accounting));

			builder.EndElement(tagName);
		}
	}

	public class OriginalType
	{
		public OriginalSubType? OriginalSubType { get; set; }

		public DocumentImageMode? DocumentImageMode { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(OriginalType))
		{
			// Both fields are written as ToString text inside one element.
			if (this.OriginalSubType == null && this.DocumentImageMode == null) return;
			builder.BeginElement(tagName)
				.WriteFieldMaybe(nameof(this.OriginalSubType), this.OriginalSubType?.ToString())
				.WriteFieldMaybe(nameof(this.DocumentImageMode), this.DocumentImageMode?.ToString())
			.EndElement(tagName);
		}
	}

	public class ImageOptions
	{
		public int? Darkness { get; set; }

		public int? Sharpness { get; set; }

		public Contrast? Contrast { get; set; }

		public AutoExposure? AutoExposure { get; set; }

		public SerializableResolution? Resolution { get; set; }

		public int? Saturation { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(ImageOptions))
		{
			// The output order is Darkness, Sharpness, AutoExposure and Saturation first, then the
			// Contrast and Resolution elements.
			if (this.Darkness == null && this.Sharpness == null && this.Contrast == null && this.AutoExposure == null && this.Resolution == null && this.Saturation == null) return;
			builder.BeginElement(tagName)
				.WriteFieldMaybe(nameof(this.Darkness), this.Darkness)
				.WriteFieldMaybe(nameof(this.Sharpness), this.Sharpness)
				.WriteFieldMaybe(nameof(this.AutoExposure), this.AutoExposure?.ToString())
				.WriteFieldMaybe(nameof(this.Saturation), this.Saturation);

			this.Contrast?.SerializeTo(builder, nameof(this.Contrast));
			this.Resolution?.SerializeTo(builder, nameof(this.Resolution));

			builder.EndElement(tagName);
		}
	}

	public class Contrast
	{
		public ContrastType? ContrastType { get; set; }

		public int? ManualValue { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(Contrast))
		{
			if (this.ContrastType == null && this.ManualValue == null) return;
			// The contrast type is always written as the literal Manual, whatever ContrastType
			// holds, and a missing ManualValue is written as 0. For example, ContrastType set with
			// ManualValue null gives Manual and 0.
			builder.BeginElement(tagName)
				.WriteFieldMaybe(nameof(this.ContrastType), "Manual")
				.WriteField(nameof(this.ManualValue), this.ManualValue ?? 0)
			.EndElement(tagName);
		}
	}

	public class LayoutAdjustment
	{
		public InputOrientation? InputOrientation { get; set; }

		public InputMediaSize? InputMediaSize { get; set; }

		public InputEdgeErase? InputEdgeErase { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(LayoutAdjustment))
		{
			if (this.InputOrientation == null && this.InputMediaSize == null && this.InputEdgeErase == null) return;

			// InputOrientation is written as text before the nested size and erase elements.
			builder.BeginElement(tagName)
				.WriteFieldMaybe(nameof(this.InputOrientation), this.InputOrientation?.ToString());

			this.InputMediaSize?.SerializeTo(builder, nameof(this.InputMediaSize));
			this.InputEdgeErase?.SerializeTo(builder, nameof(this.InputEdgeErase));

			builder.EndElement(tagName);
		}
	}

	public class InputMediaSize
	{
		public SerializableMediaSizeType? MediaSizeType { get; set; }

		public MediaSize? Dimensions { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(InputMediaSize))
		{
			if (this.MediaSizeType == null && this.Dimensions == null) return;
			builder.BeginElement(tagName);

			this.MediaSizeType?.SerializeTo(builder, nameof(this.MediaSizeType));
			this.Dimensions?.SerializeTo(builder, nameof(this.Dimensions));

			builder.EndElement(tagName);
		}
	}

	public class MediaSize
	{
		public int? XDimension { get; set; }

		public int? YDimension { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(MediaSize))
		{
			// Either dimension alone is enough to write the element.
			if (this.XDimension == null && this.YDimension == null) return;
			builder.BeginElement(tagName)
				.WriteFieldMaybe(nameof(this.XDimension), this.XDimension)
				.WriteFieldMaybe(nameof(this.YDimension), this.YDimension)
				.EndElement(tagName);
		}
	}

	public class InputEdgeErase
	{
		public InputEdgeEraseSide? Side1 { get; set; }

		public InputEdgeEraseSide? Side2 { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(InputEdgeErase))
		{
			if (this.Side1 == null && this.Side2 == null) return;
			builder.BeginElement(tagName);
			this.Side1?.SerializeTo(builder, nameof(this.Side1));
			// nameof(Side2) yields the same text as nameof(this.Side2), so both sides use their
			// property names as tags.
			this.Side2?.SerializeTo(builder, nameof(Side2));
			builder.EndElement(tagName);
		}
	}

	public class InputEdgeEraseSide
	{
		public SideEdgeEraseUnits? SideEdgeEraseUnits { get; set; }

		public InputEdgeEraseSettingsType? ManualValue { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(InputEdgeErase))
		{
			// ManualValue is always built, so a side is left out when none of its edges is set.
			if (this.SideEdgeEraseUnits == null && this.ManualValue?.Top == null && this.ManualValue?.Bottom == null && this.ManualValue?.Left == null && this.ManualValue?.Right == null) return;
			builder.BeginElement(tagName)
				.WriteFieldMaybe(nameof(this.SideEdgeEraseUnits), this.SideEdgeEraseUnits?.ToString());

			this.ManualValue?.SerializeTo(builder, nameof(this.ManualValue));

			builder.EndElement(tagName);
		}
	}

	public class InputEdgeEraseSettingsType
	{
		public int? Top { get; set; }

		public int? Bottom { get; set; }

		public int? Left { get; set; }

		public int? Right { get; set; }

		public void SerializeTo(CrystalXmlBuilder builder, string tagName = nameof(InputEdgeEraseSettingsType))
		{
			// There is no early return here: all four edges are written every time, with null ones
			// as 0. A side with only Top = 3 therefore produces 3, 0, 0, 0, which is why
			// InputEdgeEraseSide checks each edge before calling this.
			builder.BeginElement(tagName)
				.WriteField(nameof(this.Top), this.Top ?? 0)
				.WriteField(nameof(this.Bottom), this.Bottom ?? 0)
				.WriteField(nameof(this.Left), this.Left ?? 0)
				.WriteField(nameof(this.Right), this.Right ?? 0)
				.EndElement(tagName);
		}
	}
}
