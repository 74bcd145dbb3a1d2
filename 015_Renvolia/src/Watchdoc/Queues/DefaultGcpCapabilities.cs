/*
 * Preset print queue capabilities, built once as static readonly fields so every caller reads the
 * same instances: supported content, color, duplex, media sizes and input trays, with full and
 * reduced variants to choose between.
 */
namespace Renvolia.Watchdoc.Queues
{
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.Abstractions.PrintApi.Common;

	internal static class DefaultGcpCapabilities
	{

		/// <summary>
		/// Only PDF is listed, and the version strings 1.0 and 1.5 are passed to Create as given.
		/// </summary>
		public static readonly CddSupportedContentType[] SupportedContentTypes = new[]
		{
			CddSupportedContentType.Create("application/pdf", "1.0", "1.5"),
		};

		/// <summary>
		/// Auto is the default here, while MonochromeOnly keeps only the monochrome option.
		/// </summary>
		public static readonly CddColor ColorCapable = CddColor.Create(new[]
		{
			CddColorOption.Auto().AsDefault(),
			CddColorOption.StandardMonochrome(),
			CddColorOption.StandardColor(),
		});

		public static readonly CddColor MonochromeOnly = CddColor.Create(new[]
		{
			CddColorOption.StandardMonochrome().AsDefault(),
		});

		/// <summary>
		/// No-duplex is the default in both duplex sets.
		/// </summary>
		public static readonly CddDuplex DuplexCapable = CddDuplex.Create(new[]
		{
			CddDuplexOption.NoDuplex().AsDefault(),
			CddDuplexOption.LongEdge(),
			CddDuplexOption.ShortEdge()
		});

		public static readonly CddDuplex SimplexOnly = CddDuplex.Create(new[]
		{
			CddDuplexOption.NoDuplex().AsDefault()
		});

		/// <summary>
		/// The _World and _Usa lists hold the same seven sizes and differ only in the default,
		/// which is A4 or Letter.
		/// </summary>
		public static readonly CddMediaSize LargeFormatCapable_World = CddMediaSize.Create(new[]
		{
			CddMediaSizeOption.A3,
			CddMediaSizeOption.A4.AsDefault(),
			CddMediaSizeOption.A5,
			CddMediaSizeOption.A6,
			CddMediaSizeOption.Letter,
			CddMediaSizeOption.Legal,
			CddMediaSizeOption.Ledger,
		});

		public static readonly CddMediaSize LargeFormatCapable_Usa = CddMediaSize.Create(new[]
		{
			CddMediaSizeOption.A3,
			CddMediaSizeOption.A4,
			CddMediaSizeOption.A5,
			CddMediaSizeOption.A6,
			CddMediaSizeOption.Letter.AsDefault(),
			CddMediaSizeOption.Legal,
			CddMediaSizeOption.Ledger,
		});

		/// <summary>
		/// Drops A3, Legal and Ledger from the large lists.
		/// </summary>
		public static readonly CddMediaSize SmallFormatOnly_World = CddMediaSize.Create(new[]
		{
			CddMediaSizeOption.A4.AsDefault(),
			CddMediaSizeOption.A5,
			CddMediaSizeOption.A6,
			CddMediaSizeOption.Letter,
		});

		public static readonly CddMediaSize SmallFormatOnly_Usa = CddMediaSize.Create(new[]
		{
			CddMediaSizeOption.A4,
			CddMediaSizeOption.A5,
			CddMediaSizeOption.A6,
			CddMediaSizeOption.Letter.AsDefault(),
		});

		/// <summary>
		/// One AUTO tray with a null second argument, and unlike the sets above, none is marked
		/// AsDefault.
		/// </summary>
		public static readonly CddInputTrayUnit[] InputTrays = new[] { CddInputTrayUnit.InputTray("AUTO", default(long?)) };


	}

}
