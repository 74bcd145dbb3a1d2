namespace Renvolia.IO
{
	/// <summary>What a <see cref="WrapperStream"/> does to the stream that it wraps when it is closed</summary>
	public enum StreamClosingMode
	{
		/// <summary>The wrapped stream is closed too</summary>
		CloseUnderlying,
		/// <summary>The wrapped stream stays open</summary>
		LeaveOpen,
	}
}
