namespace Renvolia.Web.DataProtection.Managed
{
	using System;
	using Renvolia.Memory;

	/// <summary>Master key material of an encryptor (kept as a private copy)</summary>
	public sealed class Secret
	{
		private readonly byte[] m_value;

		public Secret(Slice value)
		{
			if (value.Count == 0) throw new ArgumentException("The secret cannot be empty", nameof(value));
			m_value = value.GetBytes();
		}

		/// <summary>Length of the secret, in bytes</summary>
		public int Length => m_value.Length;

		internal byte[] GetBytes() => (byte[]) m_value.Clone();
	}

}
