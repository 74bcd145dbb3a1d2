namespace Renvolia.Web
{

	/// <summary>Arguments of a read or write on a stream (buffer, offset and count), handed on to its Begin/End callbacks</summary>
	public readonly struct ReadWriteParameters
	{
		public readonly byte[] Buffer;

		public readonly int Offset;

		public readonly int Count;

		public ReadWriteParameters(byte[] buffer, int offset, int count)
		{
			this.Buffer = buffer;
			this.Offset = offset;
			this.Count = count;
		}
	}

}
