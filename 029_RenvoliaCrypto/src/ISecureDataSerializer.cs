namespace Renvolia.Crypto
{
	using Renvolia.Memory;

	/// <summary>
	/// Format tells readers which layout the bytes from Pack use.
	/// </summary>
	public interface ISecureDataSerializer
	{
		/// <summary>Custom format identifier (as big-endian)</summary>
		uint Format { get; }

		/// <summary>Append the state of the provider in the specified binary buffer.</summary>
		/// <param name="writer">Target buffer</param>
		void Pack(ref SliceWriter writer);
	}

}
