using System.Security.Cryptography;

namespace System
{

	/// <summary>64-bit unique identifier</summary>
	public readonly struct Uuid64 : IEquatable<Uuid64>
	{

		private readonly ulong m_value;

		public Uuid64(ulong value)
		{
			m_value = value;
		}

		/// <summary>Creates a new random identifier</summary>
		public static Uuid64 NewUuid()
		{
			var bytes = new byte[8];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			return new Uuid64(BitConverter.ToUInt64(bytes, 0));
		}

		/// <summary>Formats the value of the identifier, as a <see cref="ulong"/> ("x" for hexadecimal)</summary>
		public string ToString(string format) => m_value.ToString(format);

		public override string ToString() => m_value.ToString();

		public bool Equals(Uuid64 other) => m_value == other.m_value;

		public override bool Equals(object obj) => obj is Uuid64 other && Equals(other);

		public override int GetHashCode() => m_value.GetHashCode();

	}

}
