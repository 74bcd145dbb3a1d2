namespace Renvolia.Printing.Ipp
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Carries IPP frames from an <see cref="IppClient"/> to a printer</summary>
	public interface IIppTransport : IDisposable
	{
		/// <summary>Name of the transport</summary>
		string Name { get; }

		/// <summary>Sends a request frame, followed by the optional print data, and returns the response frame</summary>
		Task<IppResponseFrame> QueryAsync(Uri uri, IppRequestFrame request, Stream data, IppClientOptions options, CancellationToken ct);
	}
}
