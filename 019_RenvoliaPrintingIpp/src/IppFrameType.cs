namespace Renvolia.Printing.Ipp
{
	/// <summary>Direction of an IPP frame</summary>
	public enum IppFrameType
	{
		/// <summary>Client to server</summary>
		Request,
		/// <summary>Server to client</summary>
		Response,
	}
}
