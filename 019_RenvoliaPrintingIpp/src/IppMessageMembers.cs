/*
 * Wraps an IPP frame so message code can fill attribute groups when writing and read typed
 * attribute values when parsing. IppMessageBuilder appends job and printer groups to the frame and
 * creates each group list on first use. IppMessageReader exposes the frame's groups and
 * substitutes empty results for absent ones. IppAttributesReader does the per-attribute work: it
 * looks a name up in one collection and treats a missing entry and the no-value marker alike. It
 * then returns null, or throws FormatException when the caller marks the attribute as required,
 * and its typed accessors pair a single-value form with an array form that also accepts a lone
 * value.
 */
using System.Runtime.CompilerServices;
using Renvolia.Collections.Caching;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security.Certificates;

namespace Renvolia.Printing.Ipp
{
	/// <summary>
	/// Holds only a frame reference. The getters below assign into the frame through a readonly
	/// field, so the frame is a reference type and every copy of this struct edits the same frame.
	/// </summary>
	public readonly struct IppMessageBuilder
	{

		public readonly IppFrame Frame;

		public IppCollection OperationAttributes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => Frame.OperationAttributes;
		}

		/// <summary>
		/// Reading this property creates an empty unsupported group in the frame if none exists, so
		/// merely touching it changes what the frame holds.
		/// </summary>
		public IppCollection UnsupportedAttributes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => Frame.UnsupportedAttributes ??= [ ];
		}

		public IppMessageBuilder(IppFrame frame)
		{
			this.Frame = frame;
		}

		/// <summary>Adds a new job attributes group and returns it</summary>
		/// <returns>An empty collection that should be populated with attributes</returns>
		public IppCollection AddJob()
		{
			var job = new IppCollection();
			// The job group list is created on the first call. Each call then appends one more
			// group, so two calls yield two job groups in that order.
			var jobs = this.Frame.JobAttributes ??= new ();
			
			jobs.Add(job);
			return job;
		}

		/// <summary>Add a copy of the values contained in an existing <see cref="IppJobAttributes">job description</see></summary>
		/// <remarks>Only non-transient attributes will be serialized</remarks>
		public void AddJob(IppJobAttributes job)
		{
			Contract.NotNull(job);

			var jobs = this.Frame.JobAttributes ??= new ();
			// Adds the result of CreateCopy, not the instance passed in. The list is created here
			// if this is the first job group.
			jobs.Add(job.CreateCopy());
		}

		/// <summary>Adds a new printer attributes group and returns it</summary>
		/// <returns>An empty collection that should be populated with attributes</returns>
		public IppCollection AddPrinter()
		{
			var printer = new IppCollection();
			// Same lazy creation as for job groups: the printer list exists only after the first
			// printer group is added.
			var printers = this.Frame.PrinterAttributes ??= new ();

			printers.Add(printer);
			return printer;
		}

		/// <summary>Add a copy of the values contained in an existing <see cref="IppPrinterAttributes">printer description</see></summary>
		/// <remarks>Only non-transient attributes will be serialized</remarks>
		public void AddPrinter(IppPrinterAttributes printer)
		{
			Contract.NotNull(printer);

			var printers = this.Frame.PrinterAttributes ??= new ();
			printers.Add(printer.CreateCopy());
		}

	}

	/// <summary>
	/// Read-only view over a frame. Unlike the builder it never creates groups, so absent groups
	/// appear as empty lists or as readers over a null collection.
	/// </summary>
	public readonly struct IppMessageReader
	{
		public readonly IppFrame Frame;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IppMessageReader(IppFrame frame)
		{
			this.Frame = frame;
		}

		public IppAttributesReader OperationAttributes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new (Frame.OperationAttributes);
		}

		/// <summary>List of printer attributes (if any).</summary>
		/// <remarks>
		/// If the message contains multiple printer groups, there will be one <see cref="IppCollection"/> per instance.
		/// </remarks>
		public IReadOnlyList<IppCollection> PrinterAttributes
		{
			// A frame with no printer groups yields an empty array instead of null, so callers can
			// iterate without a null check.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (IReadOnlyList<IppCollection>?) Frame.PrinterAttributes ?? Array.Empty<IppCollection>();
		}

		/// <summary>List of job attributes (if any).</summary>
		/// <remarks>
		/// If the message contains multiple job groups, there will be one <see cref="IppCollection"/> per instance.
		/// </remarks>
		public IReadOnlyList<IppCollection> JobAttributes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (IReadOnlyList<IppCollection>?) Frame.JobAttributes ?? Array.Empty<IppCollection>();
		}

		/// <summary>
		/// Wraps the collection even when it is null; the reader then reports every attribute as
		/// missing.
		/// </summary>
		public IppAttributesReader UnsupportedAttributes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new(Frame.UnsupportedAttributes);
		}

	}

	public readonly struct IppAttributesReader
	{

		/// <summary>
		/// May be null; every lookup then behaves as if the attribute were absent.
		/// </summary>
		public readonly IppCollection? Attributes;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IppAttributesReader(IppCollection? attributes)
		{
			this.Attributes = attributes;
		}

		public IppValue? GetAttribute(string name, bool required = false)
		{
			var attr = Attributes?[name];
			// The no-value marker counts as absent, so an attribute sent without a value either
			// yields null or, when required, raises the same error as a missing one.
			if (attr == null || attr == IppSpecial.NoValue)
			{
				if (required) throw ErrorRequiredAttributeIsMissing(name);
				return null;
			}

			return attr;
		}

		/// <summary>
		/// Applies the same missing-value rules, then throws FormatException naming the expected
		/// and actual types when the entry exists but has another IppValue type.
		/// </summary>
		public TType? GetAttribute<TType>(string name, bool required = false)
			where TType : IppValue
		{
			var attr = Attributes?[name];
			if (attr == null || attr == IppSpecial.NoValue)
			{
				if (required) throw ErrorRequiredAttributeIsMissing(name);
				return default;
			}
			if (attr is not TType obj)
			{
				throw ErrorExpectedIppAttributeType(name, attr, typeof(TType));
			}
			return obj;
		}

		/// <summary>
		/// Shared by every plural accessor. A lone TIpp value becomes a one-element array, an
		/// IppArray is converted element by element, and anything else is a type error. For
		/// example, an attribute holding the integer 5 makes Integers return [5], while an array of
		/// 1 and 2 gives [1, 2].
		/// </summary>
		private TValue[]? ConvertArray<TIpp, TValue>(string name, Func<TIpp, TValue> convert, bool required)
			where TIpp : IppValue
		{
			var attr = GetAttribute(name, required);
			if (attr == null) return null;

			if (attr is TIpp single)
			{
				return [ convert(single) ];
			}
			if (attr is IppArray array)
			{
				// An empty array yields an empty result rather than null, so null only means the
				// attribute is missing.
				if (array.Count == 0) return [];
				var res = new TValue[array.Count];
				for (int i = 0; i < res.Length; i++)
				{
					// Elements are cast directly, so an element of another type throws
					// InvalidCastException instead of the FormatException raised for a wrong
					// single value.
					res[i] = convert((TIpp) array[i]);
				}
				return res;
			}
			throw ErrorExpectedIppAttributeType(name, attr, typeof(TIpp));
		}

		/// <summary>
		/// Both error helpers return the exception so callers write throw at the call site.
		/// NoInlining keeps the message formatting out of the inlined accessors.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorRequiredAttributeIsMissing(string name)
			=> new FormatException($"Required IPP attribute '{name}' is missing.");

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception ErrorExpectedIppAttributeType(string name, IppValue value, Type expected)
			=> new FormatException($"IPP attribute '{name}' expected type is {expected.Name} but was {value.GetType().Name} instead: {value}");

		#region Boolean

		/// <summary>
		/// Singular accessors accept only a single entry; an attribute holding an array fails the
		/// type check and throws FormatException.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool? Boolean(string name, bool required = false)
			=> GetAttribute<IppBoolean>(name, required)?.Value;

		public bool[]? Booleans(string name, bool required = false)
			=> ConvertArray<IppBoolean, bool>(name, b => b.Value, required);

		#endregion

		#region Integer

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int? Integer(string name, bool required = false)
			=> GetAttribute<IppInteger>(name, required)?.Value;

		public int[]? Integers(string name, bool required = false)
			=> ConvertArray<IppInteger, int>(name, b => b.Value, required);

		#endregion

		#region Enum

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TEnum? Enum<TEnum>(string name, bool required = false)
			where TEnum : struct, System.Enum
		{
			// Converted through object because a generic TEnum cannot be cast from the stored
			// value directly. The unboxing succeeds only when the boxed value's type is TEnum or
			// matches its underlying type.
			var attr = GetAttribute<IppEnum>(name, required);
			if (attr == null) return null;
			return (TEnum) (object) attr.Value;
		}

		public TEnum[]? Enums<TEnum>(string name, bool required = false)
			where TEnum : struct, System.Enum
			=> ConvertArray<IppEnum, TEnum>(name, b => (TEnum) (object) b.Value, required);

		#endregion

		#region Range

		/// <summary>
		/// Range and resolution accessors return the IPP value objects themselves rather than
		/// extracting a primitive.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IppRangeOfInteger? Range(string name, bool required = false)
			=> GetAttribute<IppRangeOfInteger>(name, required);

		public IppRangeOfInteger[]? Ranges(string name, bool required = false)
			=> ConvertArray<IppRangeOfInteger, IppRangeOfInteger>(name, b => b, required);

		#endregion

		#region DateTime

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public System.DateTimeOffset? DateTime(string name, bool required = false)
			=> GetAttribute<IppDateTime>(name, required)?.Value;

		public System.DateTimeOffset[]? DateTimes(string name, bool required = false)
			=> ConvertArray<IppDateTime, System.DateTimeOffset>(name, b => b.Value, required);

		#endregion

		#region Resolution

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IppResolution? Resolution(string name, bool required = false)
			=> GetAttribute<IppResolution>(name, required);

		public IppResolution[]? Resolutions(string name, bool required = false)
			=> ConvertArray<IppResolution, IppResolution>(name, b => b, required);

		#endregion

		#region Keyword

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string? Keyword(string name, bool required = false)
			=> GetAttribute<IppKeyword>(name, required)?.Value;

		public string[]? Keywords(string name, bool required = false)
			=> ConvertArray<IppKeyword, string>(name, b => b.Value, required);

		#endregion

		#region Name

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string? Name(string name, bool required = false)
			=> GetAttribute<IppName>(name, required)?.Value;

		public string[]? Names(string name, bool required = false)
			=> ConvertArray<IppName, string>(name, b => b.Value, required);

		#endregion

		#region Text

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string? Text(string name, bool required = false)
			=> GetAttribute<IppText>(name, required)?.Value;

		public string[]? Texts(string name, bool required = false)
			=> ConvertArray<IppText, string>(name, b => b.Value, required);

		#endregion

		#region Uri

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public System.Uri? Uri(string name, bool required = false)
			=> GetAttribute<IppUri>(name, required)?.Value;

		public System.Uri[]? Uris(string name, bool required = false)
			=> ConvertArray<IppUri, System.Uri>(name, b => b.Value, required);

		#endregion

		#region MimeMediaType

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string? MimeMediaType(string name, bool required = false)
			=> GetAttribute<IppMimeMediaType>(name, required)?.Value;

		public string[]? MimeMediaTypes(string name, bool required = false)
			=> ConvertArray<IppMimeMediaType, string>(name, b => b.Value, required);

		#endregion

		#region NaturalLanguage

		/// <summary>
		/// Natural language has only this single-value form, with no array counterpart.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public string? NaturalLanguage(string name, bool required = false)
			=> GetAttribute<IppNaturalLanguage>(name, required)?.Value;

		#endregion

	}

}
