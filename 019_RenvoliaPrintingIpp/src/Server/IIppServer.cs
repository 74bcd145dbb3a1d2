namespace Renvolia.Printing.Ipp.Server
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Executes the IPP requests that the <see cref="IppServerMiddleware"/> receives</summary>
	public interface IIppServer
	{
		Task<IppResponseMessage> ExecuteAsync(IppContext context, CancellationToken ct);
	}
}
