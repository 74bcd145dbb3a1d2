#nullable disable

namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;
	using Renvolia.Text;

	/// <summary>Represents a value defined by IPP</summary>
	[DebuggerDisplay("{GetTagName(),nq} {ToString(),nq}")]
	public abstract class IppValue : IEquatable<IppValue>, IJsonPackable
	{

		#region Abstract Members...

		/// <summary>Tag that represents the type of this value</summary>
		public abstract IppTag Tag { get; }

		/// <summary>Serializes this value into a buffer</summary>
		/// <param name="writer">Buffer that will receive the binary representation of this value</param>
		public abstract void SerializeTo(ref BufferFormatter writer);

		/// <summary>Textual representation of this value</summary>
		public abstract override string ToString();

		/// <summary>Compare two values</summary>
		public abstract bool Equals(IppValue value);

		/// <summary>Returns the hash code of this value</summary>
		public abstract override int GetHashCode();

		/// <summary>Adds this instance to a <see cref="JsonValue"/>.</summary>
		public abstract JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver);

		#endregion

		#region Common Methods...

		/// <summary>Returns the IANA name corresponding to this values</summary>
		public virtual string GetTagName() => this.Tag.GetName();

		public override bool Equals(object obj)
		{
			// Reference equality is checked first to short-circuit. A null or non-IppValue
			// argument fails the pattern and returns false, without reaching the typed Equals.
			return obj == this || (obj is IppValue value) && this.Equals(value);
		}

		#endregion

		#region Indexers...

		/// <summary>Gets or sets the value of a property or attribute of this instance.</summary>
		public virtual IppValue this[string name]
		{
			// The base class supports no name indexing, so reading or writing always throws. Only
			// a subclass that overrides this member answers it.
			get => throw new NotSupportedException($"IPP values of type {this.GetTagName()} do not support name indexing");
			set => throw new NotSupportedException($"IPP values of type {this.GetTagName()} do not support name indexing");
		}

		/// <summary>Gets or sets the value of the item at the specified index.</summary>
		public virtual IppValue this[int index]
		{
			// The base class supports no positional indexing, so reading or writing always throws.
			// Only a subclass that overrides this member answers it.
			get => throw new NotSupportedException($"IPP values of type {this.GetTagName()} do not support indexing");
			set => throw new NotSupportedException($"IPP values of type {this.GetTagName()} do not support indexing");
		}

		#endregion

		#region Debugging...

		/// <summary>Dump the content of a group of IPP attributes</summary>
		/// <param name="output">TextWriter to use</param>
		/// <param name="groupTag">Group tag</param>
		/// <param name="collection">Collection of attributes that are part of the this group</param>
		internal static void ExplainGroup(TextWriter output, IppTag groupTag, IppCollection collection)
		{
			// The blank line before the GROUP header separates consecutive groups in the dump.
			output.WriteLine();
			output.Write("\tGROUP ");
			output.WriteLine(groupTag.GetName());
			foreach (var attr in collection)
			{
				// Null values are skipped, because ExplainAttribute dereferences the value's tag
				// and would throw.
				if (attr.Value == null) continue;

				ExplainAttribute(output, attr.Key, attr.Value);
			}
		}

		/// <summary>Generate a textual representation of a value (as used in syntax)</summary>
		/// <param name="value">Value</param>
		/// <returns>Representation of value</returns>
		internal static string StringifyValue(IppValue value)
		{
			switch (value)
			{
				case null: return "null";
				// Nested arrays are flattened recursively into one comma-separated list, and null
				// items print as "null". For example, [1, [2, 3]] renders as "1, 2, 3".
				case IppArray array: return string.Join(", ", array.Select(StringifyValue));
				default: return value.ToString();
			}
		}

		/// <summary>Dump the content of an IPP attribute</summary>
		/// <param name="output">TextWriter to use</param>
		/// <param name="name">Name of the attribute</param>
		/// <param name="value">Value of the attribute</param>
		/// <remarks>If a value is Array, the tag of its first item is used as the tag of the set</remarks>
		internal static void ExplainAttribute(TextWriter output, string name, IppValue value)
		{
			output.Write("\tATTR ");
			// An empty array takes the scalar branch below. It prints the array's own tag name and
			// an empty value list, since there is no first item to borrow a tag from.
			if (value is IppArray array && array.Count > 0)
			{
				output.Write("1setOf ");
				// A mixed array is labelled only with the tag of its first item. The first item
				// must not be null, or this dereference throws.
				output.Write(array[0].Tag.GetName());
				output.Write(' ');
				output.WriteLine(name);
				// An array's values go on their own indented line under the header. A scalar value
				// stays on the same line as its name.
				output.Write("\t\t");
				output.WriteLine(StringifyValue(array));
			}
			else
			{
				// The value must not be null here, because its Tag is read directly. ExplainGroup
				// skips null values for this reason.
				output.Write(value.Tag.GetName());
				output.Write(' ');
				output.Write(name);
				output.Write(' ');
				output.WriteLine(StringifyValue(value));
			}
		}

		#endregion

	}

	/// <summary>Constructors for <see cref="IppValue"/> instances</summary>
	public static class IppValues
	{

		/// <summary>
		/// These fields expose the shared instances from the value types, so comparing against them
		/// by reference sees the same objects those types hand out.
		/// </summary>
		public static readonly IppValue NoValue = IppSpecial.NoValue;
		public static readonly IppValue Unknown = IppSpecial.Unknown;
		public static readonly IppValue Unsupported = IppSpecial.Unsupported;

		public static readonly IppValue False = IppBoolean.False;
		public static readonly IppValue True = IppBoolean.True;

		public static readonly IppValue Zero = IppInteger.Zero;
		public static readonly IppValue One = IppInteger.One;

		#region Primitive Types...

		/// <summary>Create an IPP boolean value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Boolean(bool value) => IppBoolean.Return(value);

		/// <summary>Create an IPP boolean value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Boolean(bool? value) => value == null ? IppSpecial.NoValue : IppBoolean.Return(value.Value);

		/// <summary>Create an IPP integer value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Integer(int value) => IppInteger.Return(value);

		/// <summary>Create an IPP integer value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Integer(int? value) => value == null ? IppSpecial.NoValue : IppInteger.Return(value.Value);

		/// <summary>Create an IPP textual value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Keyword(string value) => value != null ? IppKeyword.Return(value) : IppSpecial.NoValue;

		/// <summary>Create an IPP array containing one textual value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppArray Keywords(string value0) => IppArray.Return(Keyword(value0));

		/// <summary>Create an IPP array containing two textual values</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppArray Keywords(string value0, string value1) => IppArray.Return(Keyword(value0), Keyword(value1));

		/// <summary>Create an IPP array containing three textual values</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppArray Keywords(string value0, string value1, string value2) => IppArray.Return(Keyword(value0), Keyword(value1), Keyword(value2));

		/// <summary>Create an IPP array containing several textual values</summary>
		public static IppArray Keywords(params string[] values)
		{
			// The values argument must not be null, because its Length is read directly. An empty
			// array yields an IppArray with zero items. Null entries become no-value items through
			// Keyword, so the result always has exactly values.Length items.
			var arr = new IppValue[values.Length];
			int p = 0;
			foreach (string value in values)
			{
				arr[p++] = Keyword(value);
			}
			// The array is allocated in this method and not kept anywhere else, so it is handed to
			// the IppArray together with its full length as the count.
			return new IppArray(arr, arr.Length);
		}

		/// <summary>Create an IPP textual value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Name(string value) => value != null ? IppName.Return(value) : IppSpecial.NoValue;

		/// <summary>Create an IPP textual value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Text(string value) => value != null ? IppText.Return(value) : IppSpecial.NoValue;

		/// <summary>Create an IPP uri value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Uri(string value) => value != null ? IppUri.Return(value) : IppSpecial.NoValue;

		/// <summary>Create an IPP uri value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Uri(System.Uri value) => value != null ? IppUri.Return(value) : IppSpecial.NoValue;

		/// <summary>Create an IPP enum value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Enum<T>(T value)
			where T : struct, Enum
			=> IppEnum.Return((int) (object) value);

		/// <summary>Create an IPP enum value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Enum<T>(T? value)
			where T : struct, Enum
			=> value is { } same ? IppEnum.Return((int) (object) same) : IppSpecial.NoValue;

		/// <summary>Create an IPP DateTime value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue DateTime(DateTimeOffset value) => IppDateTime.Return(value);

		/// <summary>Create an IPP DateTime value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue DateTime(DateTimeOffset? value) => value != null ? IppDateTime.Return(value.Value) : IppSpecial.NoValue;

		/// <summary>Create an IPP MimeMediaType value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue MimeMediaType(string value) => value != null ? IppMimeMediaType.Return(value) : IppSpecial.NoValue;

		/// <summary>Create an IPP Charset value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Charset(string value) => value != null ? IppCharset.Return(value) : IppSpecial.NoValue;

		/// <summary>Create an IPP NaturalLanguage value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue NaturalLanguage(string value) =>value != null ? IppNaturalLanguage.Return(value) : IppSpecial.NoValue;

		#endregion

		#region Multi-Valued Types...

		/// <summary>Create an IPP Range value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Range(int from, int to) => IppRangeOfInteger.Return(from, to);

		/// <summary>Create an IPP Resolution value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Resolution(int value, IppResolutionUnit unit = IppResolutionUnit.Dpi) => IppResolution.Return(value, value, unit);

		/// <summary>Create an IPP Resolution value</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppValue Resolution(int x, int y, IppResolutionUnit unit = IppResolutionUnit.Dpi) => IppResolution.Return(x, y, unit);

		#endregion

	}

	/// <summary>Extension methods for IPP Values</summary>
	public static class IppValueExtensions
	{

		/// <summary>Returns true if this value is null, or an instance of <see cref="IppSpecial"/></summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsNull([NotNullWhen(false)] this IppValue value) => value == null || value is IppSpecial;

		#region ATTR_VERSION

		public static string GetName(this IppVersion version)
		{
			// Unlisted versions are split into major (high byte) and minor (low byte) of the
			// 16-bit value, so 0x0202 renders as "2.2" and 0x0101 would render as "1.1". The
			// explicit cases only pin the common versions to their usual spelling.
			return version switch
			{
				IppVersion.Unknown => "0.0",
				IppVersion.Ipp10 => "1.0",
				IppVersion.Ipp11 => "1.1",
				IppVersion.Ipp20 => "2.0",

				_ => $"{(((ushort)version)>>8)}.{(((ushort)version)&0xFF)}"
			};
		}

		#endregion

		#region ATTR_TAG

		/// <summary>Returns the IANA attribute tag name associated with a value tag</summary>
		public static string GetName(this IppTag tag)
		{
			// Tags with no IANA name fall back to "0x" plus the low byte in lowercase hex without
			// padding, so a tag byte of 0x7F prints as "0x7f" and 0x05 as "0x5".
			return tag switch
			{
				// DELIMITERS

				IppTag.Zero => "zero",
				IppTag.OperationAttributes => "operation-attributes-tag",
				IppTag.JobAttributes => "job-attributes-tag",
				IppTag.EndOfAttributes => "end-of-attributes-tag",
				IppTag.PrinterAttributes => "printer-attributes-tag",
				IppTag.UnsupportedAttributes => "unsupported-attributes-tag",
				IppTag.SubscriptionAttributes => "subscription-attributes-tag",
				IppTag.EventNotificationAttributes => "event-notification-attributes-tag",
				IppTag.ResourceAttributes => "resource-attributes-tag",
				IppTag.DocumentAttributes => "document-attributes-tag",
				IppTag.SystemAttributes => "system-attributes-tag",

				// OUT-OF-BAND

				IppTag.Unsupported => "unsupported",
				IppTag.Default => "default",
				IppTag.Unknown => "unknown",
				IppTag.NoValue => "no-value",
				IppTag.NotSettable => "not-settable",
				IppTag.DeleteAttribute => "delete-attribute",
				IppTag.AdminDefine => "admin-define",

				// INTEGER

				IppTag.Integer => "integer",
				IppTag.Boolean => "boolean",
				IppTag.Enum => "enum",
				IppTag.OctetString => "octetString",
				IppTag.DateTime => "dateTime",
				IppTag.Resolution => "resolution",
				IppTag.RangeOfInteger => "rangeOfInteger",
				IppTag.Collection => "collection",
				IppTag.TextWithLanguage => "textWithLanguage",
				IppTag.NameWithLanguage => "nameWithLanguage",
				IppTag.EndCollection => "endCollection",

				// STRING

				IppTag.TextWithoutLanguage => "textWithoutLanguage",
				IppTag.NameWithoutLanguage => "nameWithoutLanguage",
				IppTag.Keyword => "keyword",
				IppTag.Uri => "uri",
				IppTag.UriScheme => "uriScheme",
				IppTag.Charset => "charSet",
				IppTag.NaturalLanguage => "naturalLanguage",
				IppTag.MimeMediaType => "mimeMediaType",
				IppTag.MemberAttrName => "memberAttrName",

				_ => "0x" + ((byte)tag).ToString("x")
			};
		}

		#endregion

		#region ATTR_STATUS

		public static string GetName(this IppStatusCode status)
		{
			// Codes not listed here, including defined members of the enum, get a "?" prefix
			// before the enum's own ToString. That yields "?MemberName" for a named member, or "?"
			// followed by the decimal number for an undefined code.
			return status switch
			{
				/* successful status codes */
				IppStatusCode.SuccessfulOk => "successful-ok",
				IppStatusCode.SuccessfulOkIgnoredOrSubstitutedAttributes => "successful-ok-ignored-or-substituted-attributes",
				IppStatusCode.SuccessfulOkConflictingAttributes => "successful-ok-conflicting-attributes",

				/* client status codes */
				IppStatusCode.ClientErrorBadRequest => "client-error-bad-request",
				IppStatusCode.ClientErrorForbidden => "client-error-forbidden",
				IppStatusCode.ClientErrorNotAuthenticated => "client-error-not-authenticated",
				IppStatusCode.ClientErrorNotAuthorized => "client-error-not-authorized",
				IppStatusCode.ClientErrorNotPossible => "client-error-not-possible",
				IppStatusCode.ClientErrorTimeout => "client-error-timeout",
				IppStatusCode.ClientErrorNotFound => "client-error-not-found",

				_ => "?" + status.ToString()
			};
		}

		#endregion

		#region ATTR_OP_ID

		public static string GetName(this IppOperationId op)
		{
			// Operations without a listed name fall back to the enum's ToString. That gives the
			// member name for defined members, or the decimal number otherwise.
			return op switch
			{
				IppOperationId.PrintJob => "Print-Job",
				IppOperationId.PrintUri => "Print-Uri",
				IppOperationId.ValidateJob => "Validate-Job",
				IppOperationId.CreateJob => "Create-Job",
				IppOperationId.SendDocument => "Send-Document",
				IppOperationId.SendUri => "Send-Uri",
				IppOperationId.CancelJob => "Cancel-Job",
				IppOperationId.GetJobAttributes => "Get-Job-Attributes",
				IppOperationId.GetJobs => "Get-Jobs",
				IppOperationId.GetPrinterAttributes => "Get-Printer-Attributes",
				IppOperationId.HoldJob => "Hold-Job",
				IppOperationId.ReleaseJob => "Release-Job",
				IppOperationId.RestartJob => "Restart-Job",
				IppOperationId.PausePrinter => "Pause-Printer",
				IppOperationId.ResumePrinter => "Resume-Printer",
				IppOperationId.PurgeJobs => "Purge-Jobs",
				IppOperationId.SetPrinterAttributes => "Set-Printer-Attributes",
				IppOperationId.SetJobAttributes => "Set-Job-Attributes",
				IppOperationId.GetPrinterSupportedValues => "Get-Printer-Supported-Values",
				IppOperationId.CreatePrinterSubscriptions => "Create-Printer-Subscriptions",
				IppOperationId.CreateJobSubscriptions => "Create-Job-Subscriptions",
				IppOperationId.GetSubscriptionAttributes => "Get-Subscription-Attributes",
				IppOperationId.GetSubscriptions => "Get-Subscriptions",
				IppOperationId.RenewSubscription => "Renew-Subscription",
				IppOperationId.CancelSubscription => "Cancel-Subscription",
				IppOperationId.GetNotifications => "Get-Notifications",
				IppOperationId.SendNotifications => "Send-Notifications",
				IppOperationId.GetResourceAttributes => "Get-Resource-Attributes",
				IppOperationId.GetResourceData => "Get-Resource-Data",
				IppOperationId.GetResources => "Get-Resources",
				IppOperationId.GetPrinterSupportFiles => "Get-Printer-Support-Files",
				IppOperationId.EnablePrinter => "Enable-Printer",
				IppOperationId.DisablePrinter => "Disable-Printer",
				IppOperationId.PausePrinterAfterCurrentJob => "Pause-Printer-After-Current-Job",
				IppOperationId.HoldNewJobs => "Hold-New-Jobs",
				IppOperationId.ReleaseHeldNewJobs => "Release-Held-New-Jobs",
				IppOperationId.DeactivatePrinter => "Deactivate-Printer",
				IppOperationId.ActivatePrinter => "Activate-Printer",
				IppOperationId.RestartPrinter => "Restart-Printer",
				IppOperationId.ShutdownPrinter => "Shutdown-Printer",
				IppOperationId.StartupPrinter => "Startup-Printer",
				IppOperationId.ReprocessJob => "Reprocess-Job",
				IppOperationId.CancelCurrentJob => "Cancel-Current-Job",
				IppOperationId.SuspendCurrentJob => "Suspend-Current-Job",
				IppOperationId.ResumeJob => "Resume-Job",
				IppOperationId.Microsoft4000 => "MS-Ping",
				IppOperationId.CupsGetDefault => "CUPS-Get-Default",
				IppOperationId.CupsGetPrinters => "CUPS-Get-Printers",
				IppOperationId.CupsAddModifyPrinter => "CUPS-Add-Modify-Printer",
				IppOperationId.CupsDeletePrinter => "CUPS-Delete-Printer",
				IppOperationId.CupsGetClasses => "CUPS-Get-Classes",
				IppOperationId.CupsAddModifyClass => "CUPS-Add-Modify-Class",
				IppOperationId.CupsDeleteClass => "CUPS-Delete-Class",
				IppOperationId.CupsAcceptJobs => "CUPS-Accept-Jobs",
				IppOperationId.CupsRejectJobs => "CUPS-Reject-Jobs",
				IppOperationId.CupsSetDefault => "CUPS-Set-Default",
				IppOperationId.CupsGetDevices => "CUPS-Get-Devices",
				IppOperationId.CupsGetPPDs => "CUPS-Get-PPDs",
				IppOperationId.CupsMoveJob => "CUPS-Move-Job",
				IppOperationId.CupsAuthenticateJob => "CUPS-Authenticate-Job",
				IppOperationId.CupsGetPPD => "CUPS-Get-PPD",
				IppOperationId.CupsGetDocument => "CUPS-Get-Document",
				IppOperationId.CupsCreateLocalPrinter => "CUPS-Create-Local-Printer",

				_ => op.ToString()
			};
		}

		#endregion

		/// <summary>Tries to convert an IPP attribute to a string</summary>
		public static string TryDecodeAsString(this IppValue value)
		{
			// Unlike the keyword, name and text variants, this one never decodes octet strings. It
			// also accepts URIs, returning OriginalString so the text comes back as it was given
			// rather than in normalized form.
			return value switch
			{
				IppName name => name.Value,
				IppNameWithLanguage nameWithLanguage => nameWithLanguage.Value,
				IppText text => text.Value,
				IppTextWithLanguage textWithLanguage => textWithLanguage.Value,
				IppKeyword keyword => keyword.Value,
				IppCharset charSet => charSet.Value,
				IppNaturalLanguage naturalLanguage => naturalLanguage.Value,
				IppMimeMediaType mimeMediaType => mimeMediaType.Value,
				IppUri uri => uri.Value.OriginalString,
				_ => null
			};
		}

		/// <summary>Tries to convert an IPP attribute to a keyword</summary>
		/// <param name="strict">If <see langword="true"/>, only accepts IppKeyword. If <see langword="false"/>, accept all thing that looks like a string</param>
		public static string TryDecodeAsKeyword(this IppValue value, bool strict = false)
		{
			// In lenient mode any string-like value is accepted, and octet strings are decoded as
			// UTF-8. Uri and MimeMediaType values are never accepted here, even when lenient.
			return value switch
			{
				IppKeyword keyword => keyword.Value,
				IppName name => strict ? null : name.Value,
				IppNameWithLanguage nameWithLanguage => strict ? null : nameWithLanguage.Value,
				IppText text => strict ? null : text.Value,
				IppTextWithLanguage textWithLanguage => strict ? null : textWithLanguage.Value,
				IppCharset charSet => strict ? null : charSet.Value,
				IppNaturalLanguage naturalLanguage => strict ? null : naturalLanguage.Value,
				IppOctetString octetString => strict ? null : octetString.Value.ToStringUtf8(),
				_ => null
			};
		}

		/// <summary>Tries to convert an IPP attribute to a name</summary>
		/// <param name="strict">If <see langword="true"/>, only accepts Name. If <see langword="false"/>, accept all thing that looks like a string</param>
		public static string TryDecodeAsName(this IppValue value, bool strict = false)
		{
			// Both name forms are accepted even in strict mode. The language part of
			// nameWithLanguage is dropped and only the string is returned.
			return value switch
			{
				IppName name => name.Value,
				IppNameWithLanguage nameWithLanguage => nameWithLanguage.Value,
				IppText text => strict ? null : text.Value,
				IppTextWithLanguage textWithLanguage => strict ? null : textWithLanguage.Value,
				IppKeyword keyword => strict ? null : keyword.Value,
				IppCharset charSet => strict ? null : charSet.Value,
				IppNaturalLanguage naturalLanguage => strict ? null : naturalLanguage.Value,
				IppOctetString octetString => strict ? null : octetString.Value.ToStringUtf8(),
				_ => null
			};
		}

		/// <summary>Tries to convert an IPP attribute to a textual value</summary>
		/// <param name="strict">If <see langword="true"/>, only accepts Text. If <see langword="false"/>, accept all thing that look like a string</param>
		public static string TryDecodeAsText(this IppValue value, bool strict = false)
		{
			// Both text forms are accepted even in strict mode. The language part of
			// textWithLanguage is dropped.
			return value switch
			{
				IppText text => text.Value,
				IppTextWithLanguage textWithLanguage => textWithLanguage.Value,
				IppName name => strict ? null : name.Value,
				IppNameWithLanguage nameWithLanguage => strict ? null : nameWithLanguage.Value,
				IppKeyword keyword => strict ? null : keyword.Value,
				IppCharset charSet => strict ? null : charSet.Value,
				IppNaturalLanguage naturalLanguage => strict ? null : naturalLanguage.Value,
				IppOctetString octetString => strict ? null : octetString.Value.ToStringUtf8(),
				_ => null
			};
		}

		/// <summary>Tries to convert an IPP attribute to a boolean</summary>
		public static bool? TryDecodeAsBoolean(this IppValue value)
		{
			// Out-of-band values such as no-value or unknown return null, the same as a missing
			// value or a value of another type.
			return value is IppBoolean boolean ? boolean.Value : null;
		}

		/// <summary>Tries to convert an IPP attribute to an integer</summary>
		public static int? TryDecodeAsInteger(this IppValue value)
		{
			// Only IppInteger is accepted. An IppEnum returns null here even though it also
			// carries an int, so use TryDecodeAsEnum for enum values.
			return value is IppInteger integer ? integer.Value : null;
		}

		/// <summary>Tries to convert an IPP attribute to an enum value</summary>
		public static T? TryDecodeAsEnum<T>(this IppValue value)
			where T : struct, Enum
		{
			// An IppEnum value is unboxed straight to T, which throws InvalidCastException unless
			// T has an int underlying type. An IppInteger goes through Enum.ToObject, which
			// accepts any underlying type. Neither path checks that the number is a defined member
			// of T, so undefined codes come back as plain numeric enum values.
			return value switch
			{
				IppEnum ippEnum => (T) (object) ippEnum.Value,
				IppInteger ippInteger => (T) Enum.ToObject(typeof(T), ippInteger.Value),
				_ => null
			};
		}

		/// <summary>Tries to convert an IPP attribute to a DateTime</summary>
		public static DateTimeOffset? TryDecodeAsDateTime(this IppValue value)
		{
			return value is IppDateTime dt ? dt.Value : null;
		}

		/// <summary>Tries to convert an IPP attribute to a Range</summary>
		public static IppRangeOfInteger TryDecodeAsRange(this IppValue value)
		{
			return value is IppRangeOfInteger range ? range : null;
		}

		/// <summary>Tries to convert an IPP attribute to a Resolution</summary>
		public static IppResolution TryDecodeAsResolution(this IppValue value)
		{
			return value is IppResolution resolution ? resolution : null;
		}

		/// <summary>Tries to convert an IPP attribute to a MimeMediaType</summary>
		public static IppMimeMediaType TryDecodeAsMimeMediaType(this IppValue value)
		{
			return value switch
			{
				IppMimeMediaType mimeMediaType => mimeMediaType,
				IppArray { Count: 1 } ippArray => ippArray[0].TryDecodeAsMimeMediaType(),
				_ => null
			};
		}

		/// <summary>Tries to convert an IPP attribute to a Charset</summary>
		public static IppCharset TryDecodeAsCharset(this IppValue value)
		{
			return value is IppCharset charSet ? charSet : null;
		}

		/// <summary>Tries to convert an IPP attribute to a NaturalLanguage</summary>
		public static IppNaturalLanguage TryDecodeAsNaturalLanguage(this IppValue value)
		{
			return value is IppNaturalLanguage naturalLanguage ? naturalLanguage : null;
		}

		/// <summary>Tries to convert an IPP attribute to an Uri</summary>
		public static Uri TryDecodeAsUri(this IppValue value)
		{
			return value is IppUri uri ? uri.Value : null;
		}

	}

}
