/*
 * Represents an IPP boolean as one of two shared instances, True and False; the constructor is
 * private, so no others exist. Return picks between them, ParseFrom maps raw bytes to them, and
 * SerializeTo writes a prepared byte sequence for each. Because only these two objects exist,
 * Equals can be plain reference comparison.
 */
namespace Renvolia.Printing.Ipp
{
	using System.Runtime.CompilerServices;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;

	/// <summary>IPP Value of type "Boolean"</summary>
	public sealed class IppBoolean : IppValue
	{
		public static readonly IppBoolean False = new (false);

		public static readonly IppBoolean True = new (true);

		/// <summary>
		/// Prepared byte sequences, one per value, written unchanged by SerializeTo.
		/// </summary>
		private static readonly ReadOnlyMemory<byte> TokenTrue = new byte[] { 0, 1, 0b1 };
		private static readonly ReadOnlyMemory<byte> TokenFalse = new byte[] { 0, 1, 0b0 };

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static IppBoolean Return(bool value)
		{
			return value ? True : False;
		}

		/// <inheritdoc />
		public override IppTag Tag => IppTag.Boolean;

		/// <summary>Value of the boolean</summary>
		public bool Value { get; }

		private IppBoolean(bool value)
		{
			this.Value = value;
		}

		/// <inheritdoc />
		public override void SerializeTo(ref BufferFormatter writer)
		{
			writer.WriteBytes(this.Value ? TokenTrue.Span : TokenFalse.Span);
		}

		#region Parsing...

		internal static IppBoolean ParseFrom(in ReadOnlySpan<byte> value)
		{
			// An empty span or a zero first byte reads as false; any other first byte, such as 2,
			// reads as true.
			return value.Length == 0 || value[0] == 0 ? False : True;
		}

		#endregion

		/// <inheritdoc />
		public override string ToString()
		{
			return this.Value ? "true" : "false";
		}

		/// <inheritdoc />
		public override bool Equals(IppValue? value) => ReferenceEquals(value, this);

		/// <inheritdoc />
		public override int GetHashCode() => this.Value ? 1 : 0;

		/// <inheritdoc />
		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return this.Value ? JsonBoolean.True : JsonBoolean.False;
		}
	}

}
