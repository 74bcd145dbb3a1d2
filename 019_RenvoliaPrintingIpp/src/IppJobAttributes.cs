/*
 * Typed view over one job's attribute collection. Each property reads or writes that collection
 * through a typed accessor, under a name from `IppCommonAttributes`, so a getter returns what the
 * latest setter stored under that name. The class also exposes the collection as a read-only
 * dictionary and packs it to JSON by handing it to the collection itself. Nothing is copied on
 * construction, so the wrapper and whoever passed the collection see the same changes. Response
 * parsers wrap each job group of a frame this way.
 */
namespace Renvolia.Printing.Ipp
{
	//see: https://datatracker.ietf.org/doc/html/rfc3380
	//"5.2 Job Description Attributes" (p 8)

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Serialization.Json;

	/// <summary>
	/// The debugger label reads `JobId`, `JobName` and `JobOriginatingUserName` through their
	/// properties, so missing attributes show as empty.
	/// </summary>
	[DebuggerDisplay("#{JobId} \"{JobName}\" ({JobOriginatingUserName})")]
	public sealed class IppJobAttributes : IReadOnlyDictionary<string, IppValue>, IJsonPackable
	{
		/// <summary>
		/// Shared with callers: `GetCollection` hands out this same instance, and the constructor
		/// stores the collection it is given.
		/// </summary>
		internal readonly IppCollection _Attributes;

		/// <summary>
		/// The argument is stored without a null check. A null collection fails later, on the first
		/// property or dictionary access.
		/// </summary>
		public IppJobAttributes(IppCollection attributes)
		{
			this._Attributes = attributes;
		}

		/// <summary>
		/// Starts with an empty collection owned by this wrapper alone.
		/// </summary>
		public IppJobAttributes()
			: this(new IppCollection())
		{ }

		/// <summary>
		/// Returns the live collection, so changes made through it are seen by every property here.
		/// </summary>
		public IppCollection GetCollection() => _Attributes;

		/// <summary>
		/// Builds a new `IppCollection` from this one through its constructor, for callers that
		/// need a collection separate from this instance.
		/// </summary>
		public IppCollection CreateCopy() => new IppCollection(_Attributes);

		/// <summary>"job-id"</summary>
		public int? JobId
		{
			// Job counters and ids such as this one use the nullable `Integer` accessor, so an
			// absent attribute reads as null rather than zero.
			get => _Attributes.Integer(IppCommonAttributes.JobId);
			set => _Attributes.Integer(IppCommonAttributes.JobId, value);
		}

		/// <summary>"job-uri"</summary>
		public Uri JobUri
		{
			get => _Attributes.Uri(IppCommonAttributes.JobUri);
			set => _Attributes.Uri(IppCommonAttributes.JobUri, value);
		}

		/// <summary>"job-printer-uri"</summary>
		public Uri JobPrinterUri
		{
			get => _Attributes.Uri(IppCommonAttributes.JobPrinterUri);
			set => _Attributes.Uri(IppCommonAttributes.JobPrinterUri, value);
		}

		/// <summary>"job-more-info"</summary>
		public Uri JobMoreInfo
		{
			get => _Attributes.Uri(IppCommonAttributes.JobMoreInfo);
			set => _Attributes.Uri(IppCommonAttributes.JobMoreInfo, value);
		}

		/// <summary>"job-name"</summary>
		public string JobName
		{
			// Name-typed attributes use the `Name` accessor, while keyword-typed ones further down
			// use `Keyword`. Choose the accessor to match the attribute's syntax when adding a
			// property.
			get => _Attributes.Name(IppCommonAttributes.JobName);
			set => _Attributes.Name(IppCommonAttributes.JobName, value);
		}

		/// <summary>"job-originating-user-name"</summary>
		public string JobOriginatingUserName
		{
			get => _Attributes.Name(IppCommonAttributes.JobOriginatingUserName);
			set => _Attributes.Name(IppCommonAttributes.JobOriginatingUserName, value);
		}

		/// <summary>"job-originating-user-uri"</summary>
		public Uri JobOriginatingUserUri
		{
			get => _Attributes.Uri(IppCommonAttributes.JobOriginatingUserUri);
			set => _Attributes.Uri(IppCommonAttributes.JobOriginatingUserUri, value);
		}

		/// <summary>"job-state"</summary>
		public IppJobState? JobState
		{
			// The enum type is given explicitly here. Some later setters leave it to be inferred
			// from the nullable value.
			get => _Attributes.Enum<IppJobState>(IppCommonAttributes.JobState);
			set => _Attributes.Enum<IppJobState>(IppCommonAttributes.JobState, value);
		}

		/// <summary>"job-state-reasons"</summary>
		public IReadOnlyList<string> JobStateReasons
		{
			// Multi-valued attributes come back as `IReadOnlyList` from the plural accessors
			// (`Keywords`, `Texts`, `Enums`, `Integers`, `Ranges`).
			get => _Attributes.Keywords(IppCommonAttributes.JobStateReasons);
			set => _Attributes.Keywords(IppCommonAttributes.JobStateReasons, value);
		}

		/// <summary>"job-state-message"</summary>
		public string JobStateMessage
		{
			// The getter passes `false` as a second argument to `Text`, as the
			// `JobMessageFromOperator` getter does too; the setter passes only the value.
			get => _Attributes.Text(IppCommonAttributes.JobStateMessage, false);
			set => _Attributes.Text(IppCommonAttributes.JobStateMessage, value);
		}

		/// <summary>"job-detailed-status-messages"</summary>
		public IReadOnlyList<string> JobDetailedStatusMessages
		{
			// Multi-valued text read through `Texts`, unlike the single-valued `JobStateMessage`
			// above.
			get => _Attributes.Texts(IppCommonAttributes.JobDetailedStatusMessages);
			set => _Attributes.Texts(IppCommonAttributes.JobDetailedStatusMessages, value);
		}

		/// <summary>"job-document-access-errors"</summary>
		public IReadOnlyList<string> JobDocumentAccessErrors
		{
			get => _Attributes.Texts(IppCommonAttributes.JobDocumentAccessErrors);
			set => _Attributes.Texts(IppCommonAttributes.JobDocumentAccessErrors, value);
		}

		/// <summary>"number-of-documents"</summary>
		public int? NumberOfDocuments
		{
			get => _Attributes.Integer(IppCommonAttributes.NumberOfDocuments);
			set => _Attributes.Integer(IppCommonAttributes.NumberOfDocuments, value);
		}

		/// <summary>"output-device-assigned"</summary>
		public string OutputDeviceAssigned
		{
			get => _Attributes.Name(IppCommonAttributes.OutputDeviceAssigned);
			set => _Attributes.Name(IppCommonAttributes.OutputDeviceAssigned, value);
		}

		/// <summary>"time-at-creation"</summary>
		public int? TimeAtCreation
		{
			// The `time-at-*` values are plain integers, kept apart from the `date-time-at-*`
			// properties below, which use the `DateTime` accessor and `DateTimeOffset`.
			get => _Attributes.Integer(IppCommonAttributes.TimeAtCreation);
			set => _Attributes.Integer(IppCommonAttributes.TimeAtCreation, value);
		}

		/// <summary>"time-at-processing"</summary>
		public int? TimeAtProcessing
		{
			get => _Attributes.Integer(IppCommonAttributes.TimeAtProcessing);
			set => _Attributes.Integer(IppCommonAttributes.TimeAtProcessing, value);
		}

		/// <summary>"time-at-completed"</summary>
		public int? TimeAtCompleted
		{
			get => _Attributes.Integer(IppCommonAttributes.TimeAtCompleted);
			set => _Attributes.Integer(IppCommonAttributes.TimeAtCompleted, value);
		}

		/// <summary>"job-printer-up-time"</summary>
		public int? JobPrinterUpTime
		{
			get => _Attributes.Integer(IppCommonAttributes.JobPrinterUpTime);
			set => _Attributes.Integer(IppCommonAttributes.JobPrinterUpTime, value);
		}

		/// <summary>"date-time-at-creation"</summary>
		public DateTimeOffset? DateTimeAtCreation
		{
			// Read and written through the `DateTime` accessor as a nullable `DateTimeOffset`,
			// separately from the integer `TimeAtCreation`.
			get => _Attributes.DateTime(IppCommonAttributes.DateTimeAtCreation);
			set => _Attributes.DateTime(IppCommonAttributes.DateTimeAtCreation, value);
		}

		/// <summary>"date-time-at-processing"</summary>
		public DateTimeOffset? DateTimeAtProcessing
		{
			get => _Attributes.DateTime(IppCommonAttributes.DateTimeAtProcessing);
			set => _Attributes.DateTime(IppCommonAttributes.DateTimeAtProcessing, value);
		}

		/// <summary>"date-time-at-completed"</summary>
		public DateTimeOffset? DateTimeAtCompleted
		{
			get => _Attributes.DateTime(IppCommonAttributes.DateTimeAtCompleted);
			set => _Attributes.DateTime(IppCommonAttributes.DateTimeAtCompleted, value);
		}

		/// <summary>"number-of-intervening-jobs"</summary>
		public int? NumberOfInterveningJobs
		{
			get => _Attributes.Integer(IppCommonAttributes.NumberOfInterveningJobs);
			set => _Attributes.Integer(IppCommonAttributes.NumberOfInterveningJobs, value);
		}

		/// <summary>"job-message-from-operator"</summary>
		public string JobMessageFromOperator
		{
			get => _Attributes.Text(IppCommonAttributes.JobMessageFromOperator, false);
			// This is the only setter that passes a third argument, 127, to `Text`; the
			// `JobStateMessage` setter does not.
			set => _Attributes.Text(IppCommonAttributes.JobMessageFromOperator, value, 127);
		}

		/// <summary>"job-k-octets"</summary>
		public int? JobKOctets
		{
			get => _Attributes.Integer(IppCommonAttributes.JobKOctets);
			set => _Attributes.Integer(IppCommonAttributes.JobKOctets, value);
		}

		/// <summary>"job-k-octets-processed"</summary>
		public int? JobKOctetsProcessed
		{
			get => _Attributes.Integer(IppCommonAttributes.JobKOctetsProcessed);
			set => _Attributes.Integer(IppCommonAttributes.JobKOctetsProcessed, value);
		}

		/// <summary>"job-impressions"</summary>
		public int? JobImpressions
		{
			get => _Attributes.Integer(IppCommonAttributes.JobImpressions);
			set => _Attributes.Integer(IppCommonAttributes.JobImpressions, value);
		}

		/// <summary>"job-impressions-completed"</summary>
		public int? JobImpressionsCompleted
		{
			get => _Attributes.Integer(IppCommonAttributes.JobImpressionsCompleted);
			set => _Attributes.Integer(IppCommonAttributes.JobImpressionsCompleted, value);
		}

		/// <summary>"job-media-sheets"</summary>
		public int? JobMediaSheets
		{
			get => _Attributes.Integer(IppCommonAttributes.JobMediaSheets);
			set => _Attributes.Integer(IppCommonAttributes.JobMediaSheets, value);
		}

		/// <summary>"job-media-sheets-completed"</summary>
		public int? JobMediaSheetsCompleted
		{
			get => _Attributes.Integer(IppCommonAttributes.JobMediaSheetsCompleted);
			set => _Attributes.Integer(IppCommonAttributes.JobMediaSheetsCompleted, value);
		}

		/// <summary>"job-uuid"</summary>
		public Uri JobUuid
		{
			// Stored through the `Uri` accessor like the other URI attributes, not as a string.
			get => _Attributes.Uri(IppCommonAttributes.JobUuid);
			set => _Attributes.Uri(IppCommonAttributes.JobUuid, value);
		}

		/// <summary>"compression-supplied"</summary>
		public string CompressionSupplied
		{
			get => _Attributes.Keyword(IppCommonAttributes.CompressionSupplied);
			set => _Attributes.Keyword(IppCommonAttributes.CompressionSupplied, value);
		}

		/// <summary>"document-format-supplied"</summary>
		public IppMimeMediaType DocumentFormatSupplied
		{
			get => _Attributes.MimeMediaType(IppCommonAttributes.DocumentFormatSupplied);
			set => _Attributes.MimeMediaType(IppCommonAttributes.DocumentFormatSupplied, value);
		}

		/// <summary>"document-name"</summary>
		public string DocumentName
		{
			get => _Attributes.Name(IppCommonAttributes.DocumentName);
			set => _Attributes.Name(IppCommonAttributes.DocumentName, value);
		}

		/// <summary>"document-name-supplied"</summary>
		public string DocumentNameSupplied
		{
			get => _Attributes.Name(IppCommonAttributes.DocumentNameSupplied);
			set => _Attributes.Name(IppCommonAttributes.DocumentNameSupplied, value);
		}

		/// <summary>"job-priority"</summary>
		public int? JobPriority
		{
			get => _Attributes.Integer(IppCommonAttributes.JobPriority);
			set => _Attributes.Integer(IppCommonAttributes.JobPriority, value);
		}

		/// <summary>"job-hold-until"</summary>
		public string JobHoldUntil
		{
			get => _Attributes.Keyword(IppCommonAttributes.JobHoldUntil);
			set => _Attributes.Keyword(IppCommonAttributes.JobHoldUntil, value);
		}

		/// <summary>"job-pages"</summary>
		public int? JobPages
		{
			get => _Attributes.Integer(IppCommonAttributes.JobPages);
			set => _Attributes.Integer(IppCommonAttributes.JobPages, value);
		}

		/// <summary>"job-pages-completed"</summary>
		public int? JobPagesCompleted
		{
			get => _Attributes.Integer(IppCommonAttributes.JobPagesCompleted);
			set => _Attributes.Integer(IppCommonAttributes.JobPagesCompleted, value);
		}

		/// <summary>"job-pages-completed-current-copy"</summary>
		public int? JobPagesCompletedCurrentCopy
		{
			get => _Attributes.Integer(IppCommonAttributes.JobPagesCompletedCurrentCopy);
			set => _Attributes.Integer(IppCommonAttributes.JobPagesCompletedCurrentCopy, value);
		}

		/// <summary>"job-sheets"</summary>
		public string JobSheets
		{
			get => _Attributes.Keyword(IppCommonAttributes.JobSheets);
			set => _Attributes.Keyword(IppCommonAttributes.JobSheets, value);
		}

		/// <summary>"multiple-document-handling"</summary>
		public string MultipleDocumentHandling
		{
			get => _Attributes.Keyword(IppCommonAttributes.MultipleDocumentHandling);
			set => _Attributes.Keyword(IppCommonAttributes.MultipleDocumentHandling, value);
		}

		/// <summary>"copies"</summary>
		public int? Copies
		{
			get => _Attributes.Integer(IppCommonAttributes.Copies);
			set => _Attributes.Integer(IppCommonAttributes.Copies, value);
		}

		/// <summary>"finishings"</summary>
		public IReadOnlyList<IppFinishing> Finishings
		{
			// Each element is an `IppFinishing` enum value, handled by the plural `Enums`
			// accessor.
			get => _Attributes.Enums<IppFinishing>(IppCommonAttributes.Finishings);
			set => _Attributes.Enums<IppFinishing>(IppCommonAttributes.Finishings, value);
		}

		/// <summary>"page-ranges"</summary>
		public IReadOnlyList<IppRangeOfInteger> PageRanges
		{
			// Each element is an `IppRangeOfInteger`, handled by the `Ranges` accessor.
			get => _Attributes.Ranges(IppCommonAttributes.PageRanges);
			set => _Attributes.Ranges(IppCommonAttributes.PageRanges, value);
		}

		/// <summary>"pages-per-subset"</summary>
		public IReadOnlyList<int> PagesPerSubset
		{
			// A list of plain integers through `Integers`, unlike the single nullable counters.
			get => _Attributes.Integers(IppCommonAttributes.PagesPerSubset);
			set => _Attributes.Integers(IppCommonAttributes.PagesPerSubset, value);
		}

		/// <summary>"sides"</summary>
		public string Sides
		{
			get => _Attributes.Keyword(IppCommonAttributes.Sides);
			set => _Attributes.Keyword(IppCommonAttributes.Sides, value);
		}

		/// <summary>"number-up"</summary>
		public int? NumberUp
		{
			get => _Attributes.Integer(IppCommonAttributes.NumberUp);
			set => _Attributes.Integer(IppCommonAttributes.NumberUp, value);
		}

		/// <summary>"orientation-requested"</summary>
		public IppOrientation? OrientationRequested
		{
			get => _Attributes.Enum<IppOrientation>(IppCommonAttributes.OrientationRequested);
			// The enum type argument is inferred from the nullable `IppOrientation` value, so this
			// calls the same generic setter as the explicitly typed form.
			set => _Attributes.Enum(IppCommonAttributes.OrientationRequested, value);
		}

		/// <summary>"media"</summary>
		public string Media
		{
			get => _Attributes.Keyword(IppCommonAttributes.Media);
			set => _Attributes.Keyword(IppCommonAttributes.Media, value);
		}

		/// <summary>"printer-resolution"</summary>
		public IppResolution PrinterResolution
		{
			// Stored as a single `IppResolution` value through its own accessor.
			get => _Attributes.Resolution(IppCommonAttributes.PrinterResolution);
			set => _Attributes.Resolution(IppCommonAttributes.PrinterResolution, value);
		}

		/// <summary>"print-quality"</summary>
		public IppPrintQuality? PrintQuality
		{
			get => _Attributes.Enum<IppPrintQuality>(IppCommonAttributes.PrintQuality);
			set => _Attributes.Enum(IppCommonAttributes.PrintQuality, value);
		}

		/// <summary>"output-bin"</summary>
		public string OutputBin
		{
			// Uses the `Name` accessor, unlike the keyword-typed attributes around it.
			get => _Attributes.Name(IppCommonAttributes.OutputBin);
			set => _Attributes.Name(IppCommonAttributes.OutputBin, value);
		}

		/// <summary>"print-color-mode"</summary>
		public string PrintColorMode
		{
			get => _Attributes.Keyword(IppCommonAttributes.PrintColorMode);
			set => _Attributes.Keyword(IppCommonAttributes.PrintColorMode, value);
		}

		/// <summary>"print-content-optimize"</summary>
		public string PrintContentOptimize
		{
			get => _Attributes.Keyword(IppCommonAttributes.PrintContentOptimize);
			set => _Attributes.Keyword(IppCommonAttributes.PrintContentOptimize, value);
		}

		/// <summary>"print-scaling"</summary>
		public string PrintScaling
		{
			get => _Attributes.Keyword(IppCommonAttributes.PrintScaling);
			set => _Attributes.Keyword(IppCommonAttributes.PrintScaling, value);
		}

		/// <summary>"ipp-attribute-fidelity"</summary>
		public bool? IppAttributeFidelity
		{
			// A nullable Boolean, so an absent attribute reads as null, which is distinct from
			// false.
			get => _Attributes.Boolean(IppCommonAttributes.IppAttributeFidelity);
			set => _Attributes.Boolean(IppCommonAttributes.IppAttributeFidelity, value);
		}

		/// <summary>"document-format"</summary>
		public IppMimeMediaType DocumentFormat
		{
			get => _Attributes.MimeMediaType(IppCommonAttributes.DocumentFormat);
			set => _Attributes.MimeMediaType(IppCommonAttributes.DocumentFormat, value);
		}

		/// <summary>"document-natural-language"</summary>
		public IppNaturalLanguage DocumentNaturalLanguage
		{
			get => _Attributes.NaturalLanguage(IppCommonAttributes.DocumentNaturalLanguage);
			set => _Attributes.NaturalLanguage(IppCommonAttributes.DocumentNaturalLanguage, value);
		}

		/// <summary>"document-metadata"</summary>
		public IReadOnlyList<string> DocumentMetadata
		{
			get => _Attributes.Texts(IppCommonAttributes.DocumentMetadata);
			set => _Attributes.Texts(IppCommonAttributes.DocumentMetadata, value);
		}

		/// <summary>"compression"</summary>
		public string Compression
		{
			get => _Attributes.Keyword(IppCommonAttributes.Compression);
			set => _Attributes.Keyword(IppCommonAttributes.Compression, value);
		}

		/// <summary>"job-error-action"</summary>
		public string JobErrorAction
		{
			get => _Attributes.Keyword(IppCommonAttributes.JobErrorAction);
			set => _Attributes.Keyword(IppCommonAttributes.JobErrorAction, value);
		}

		/// <summary>
		/// Adds every entry to `builder` through its `Add` method, in enumeration order. What
		/// happens to a name already present in `builder` depends on that `Add`.
		/// </summary>
		public void CopyTo(IppCollection builder)
		{
			foreach (var kvp in _Attributes)
			{
				builder.Add(kvp.Key, kvp.Value);
			}
		}

		/// <summary>
		/// JSON output is whatever the wrapped collection packs. The typed properties add nothing
		/// of their own.
		/// </summary>
		public JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => _Attributes.JsonPack(settings, resolver);

		/// <summary>
		/// Returns the dictionary's struct enumerator, so a `foreach` over this class directly
		/// avoids boxing it. The interface versions below box it.
		/// </summary>
		public Dictionary<string, IppValue>.Enumerator GetEnumerator() => _Attributes.GetEnumerator();

		IEnumerator<KeyValuePair<string, IppValue>> IEnumerable<KeyValuePair<string, IppValue>>.GetEnumerator() => GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// `Count` is reachable only through the interface, and counts the entries in the shared
		/// collection.
		/// </summary>
		int IReadOnlyCollection<KeyValuePair<string, IppValue>>.Count => _Attributes.Count;

		/// <summary>
		/// Also interface-only, and delegated straight to the collection.
		/// </summary>
		bool IReadOnlyDictionary<string, IppValue>.ContainsKey(string key) => _Attributes.ContainsKey(key);

		/// <summary>
		/// Delegates to the collection's lookup. `value` gets the type's default when the name is
		/// absent.
		/// </summary>
		public bool TryGetValue(string key, out IppValue value) => _Attributes.TryGetValue(key, out value);

		/// <summary>
		/// Unlike a `Dictionary` indexer, a missing name returns null instead of throwing.
		/// </summary>
		public IppValue this[string key] => _Attributes.TryGetValue(key, out var value) ? value : null;

		/// <summary>
		/// `Keys` and `Values` come from the shared collection, so later changes made through the
		/// properties show up in them.
		/// </summary>
		IEnumerable<string> IReadOnlyDictionary<string, IppValue>.Keys => this._Attributes.Keys;

		IEnumerable<IppValue> IReadOnlyDictionary<string, IppValue>.Values => this._Attributes.Values;
	}

}
