using System.Buffers.Binary;

namespace System
{

	/// <summary>128-bit unique identifier, written in the usual "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx" form</summary>
	/// <remarks>Its 16 bytes are in the order of that text form (most significant byte first).</remarks>
	public readonly struct Uuid128 : IEquatable<Uuid128>
	{

		private readonly Guid m_value;

		private Uuid128(Guid value)
		{
			m_value = value;
		}

		/// <summary>Creates a new random identifier</summary>
		public static Uuid128 NewUuid() => new Uuid128(Guid.NewGuid());

		/// <summary>Parses the text form of an identifier</summary>
		/// <exception cref="FormatException">If the text is not an identifier</exception>
		public static Uuid128 Parse(string text)
		{
			if (text == null) throw new ArgumentNullException(nameof(text));
			return new Uuid128(Guid.Parse(text));
		}

		/// <summary>Reads the 16 bytes of an identifier</summary>
		internal static Uuid128 Read(ReadOnlySpan<byte> bytes)
		{
			if (bytes.Length != 16) throw new FormatException("A Uuid128 is 16 bytes long.");
			var tmp = bytes.ToArray();
			SwapGuidLayout(tmp);
			return new Uuid128(new Guid(tmp));
		}

		/// <summary>Returns the 16 bytes of the identifier</summary>
		internal byte[] ToByteArray()
		{
			var tmp = m_value.ToByteArray();
			SwapGuidLayout(tmp);
			return tmp;
		}

		// Guid keeps its first three fields little-endian: turn them around to get the order of the text form.
		private static void SwapGuidLayout(byte[] bytes)
		{
			BinaryPrimitives.WriteUInt32BigEndian(bytes, BinaryPrimitives.ReadUInt32LittleEndian(bytes));
			BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4)));
			BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(6)));
		}

		public override string ToString() => m_value.ToString("D");

		public bool Equals(Uuid128 other) => m_value == other.m_value;

		public override bool Equals(object obj) => obj is Uuid128 other && Equals(other);

		public override int GetHashCode() => m_value.GetHashCode();

		public static bool operator ==(Uuid128 left, Uuid128 right) => left.m_value == right.m_value;

		public static bool operator !=(Uuid128 left, Uuid128 right) => left.m_value != right.m_value;

	}

}
