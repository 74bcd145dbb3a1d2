using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>The printer's supported <a href="https://developers.google.com/cloud-print/docs/cdd#content-type">content type</a>. Represents <a href="https://developers.google.com/cloud-print/docs/cdd#supported_content_type"><code>supported_content_type</code> field from the Cloud Device Description</a>.</summary>
public sealed class CddSupportedContentType
{

	/// <summary><a href="https://developers.google.com/cloud-print/docs/cdd#content-type">Content type</a> of supported documents.</summary>
	[JsonProperty("content_type")]
	required public string ContentType { get; set; }

	/// <summary>The minimum version required to support this content type.</summary>
	[JsonProperty("min_version")]
	public string? MinVersion { get; set; }

	/// <summary>The maximum version required to support this content type.</summary>
	[JsonProperty("max_version")]
	public string? MaxVersion { get; set; }

	/// <summary>Creates a new <see cref="CddSupportedContentType"/>.</summary>
	/// <param name="contentType"><see cref="ContentType"/> of supported documents.</param>
	/// <param name="minVersion"><see cref="MinVersion"/>. Could be <see langword="null"/>.</param>
	/// <param name="maxVersion"><see cref="MaxVersion"/>. Could be <see langword="null"/>.</param>
	/// <returns><see cref="CddSupportedContentType"/>.</returns>
	public static CddSupportedContentType Create(string contentType, string? minVersion = null, string? maxVersion = null)
	{
		// Only the content type is guarded. Either version may be null, which leaves that bound
		// unset.
		Contract.NotNullOrWhiteSpace(contentType);

		// Versions are kept as opaque strings. Nothing here parses them or compares the minimum
		// with the maximum.
		return new CddSupportedContentType
		{
			ContentType = contentType,
			MinVersion = minVersion,
			MaxVersion = maxVersion,
		};
	}

}
