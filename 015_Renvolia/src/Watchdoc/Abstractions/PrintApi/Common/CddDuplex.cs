using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes the CDD duplex capability.</summary>
	[PublicAPI]
	public sealed class CddDuplex
	{
		/// <summary>Option for the Print Job duplex.</summary>
		[JsonProperty("option")]
		public CddDuplexOption[] Options { get; set; }

		/// <summary>Adds a new duplex option and returns an update option object.</summary>
		public CddDuplex Add(CddDuplexOption option)
		{
			// A null option is ignored and this same instance is returned.
			if (option == null) return this;

			// Options must already be set. A new array one longer receives the old options in
			// order, with the added option last. This instance is left unchanged, and the returned
			// object is a new capability.
			var tmp = new CddDuplexOption[this.Options.Length + 1];
			this.Options.CopyTo(tmp, 0);
			tmp[tmp.Length - 1] = option;

			return new CddDuplex() { Options = tmp };
		}

		/// <summary>Creates a duplex capability with the given options.</summary>
		public static CddDuplex Create(params CddDuplexOption[] options)
		{
			// Because options is params, an argument-less call passes an empty array and the
			// contract rejects it.
			Contract.NotNullOrEmpty(options);

			return new CddDuplex() { Options = options };
		}

		/// <summary>Duplex types</summary>
		public static class Types
		{
			/// <summary>Marks that the device provides settings for printing without duplex.</summary>
			public const string NoDuplex = "NO_DUPLEX";

			/// <summary>Marks that the device provides settings for duplex printing flipped on the long edge.</summary>
			public const string LongEdge = "LONG_EDGE";

			/// <summary>Marks that the device provides settings for duplex printing flipped on the short edge.</summary>
			public const string ShortEdge = "SHORT_EDGE";
		}
	}

	/// <summary>Describes a single option for the CDD duplex capability.</summary>
	[PublicAPI]
	public sealed class CddDuplexOption
	{
		/// <summary>Type of the option.</summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>Set to true, when the option is the default.</summary>
		[JsonProperty("is_default")]
		public bool IsDefault { get; set; }

		/// <summary>Creates a duplex option of the given type.</summary>
		public static CddDuplexOption Create(string type, bool isDefault = false)
		{
			// Only the type is checked. It is not compared against the NO_DUPLEX, LONG_EDGE and
			// SHORT_EDGE constants, so any non-blank string is accepted.
			Contract.NotNullOrWhiteSpace(type);

			return new CddDuplexOption() { Type = type, IsDefault = isDefault };
		}

		/// <summary>Indicates that this option should be set as the default when missing.</summary>
		public CddDuplexOption AsDefault()
		{
			// This changes and returns the same instance. It does not clear IsDefault on the other
			// duplex options.
			this.IsDefault = true;
			return this;
		}

		/// <inheritdoc cref="CddDuplex.Types.NoDuplex"/>
		public static CddDuplexOption NoDuplex()
		{
			// The shortcut factories always produce a non-default option of their fixed type.
			return new CddDuplexOption() { Type = CddDuplex.Types.NoDuplex };
		}

		/// <inheritdoc cref="CddDuplex.Types.LongEdge"/>
		public static CddDuplexOption LongEdge()
		{
			return new CddDuplexOption() { Type = CddDuplex.Types.LongEdge };
		}


		/// <inheritdoc cref="CddDuplex.Types.ShortEdge"/>
		public static CddDuplexOption ShortEdge()
		{
			return new CddDuplexOption() { Type = CddDuplex.Types.ShortEdge };
		}
	}
}
