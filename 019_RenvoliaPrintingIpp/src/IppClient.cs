/*
 * Sends IPP operations through a pluggable transport. Create applies the caller's configuration to
 * a new options object, then builds the transport from TransportFactory or from an HTTP transport.
 * Each typed operation method checks the URI it targets and hands off to ExecuteAsync.
 * ExecuteAsync fills in missing request fields, serializes the request to a frame, sends it with
 * the client's options and parses the reply into the requested response type. A lifetime token is
 * linked into every call, so Dispose cancels requests still in flight.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Printing.Ipp.Server;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Client;

namespace Renvolia.Printing.Ipp
{
	public sealed class IppClientOptions
	{

		/// <summary>
		/// The IppClient constructor only replaces a zero Version with Ipp11. Ipp10 is not zero,
		/// because the HTTP transport checks it apart from 0, so a fresh options object keeps
		/// Ipp10.
		/// </summary>
		public IppVersion Version { get; set; } = IppVersion.Ipp10;

		/// <summary>
		/// In RequestingUserName mode ExecuteAsync reads Credentials.UserName, so Credentials must
		/// be set in that mode.
		/// </summary>
		public IppAuthenticationMode UseDefaultAuthenticationMode { get; set; }

		public NetworkCredential Credentials { get; set; }

		/// <summary>Hook that can be used to initialize the <see cref="IIppTransport"/> instance that will be used for IPP requests</summary>
		public Func<Uri, IppClientOptions, IIppTransport> TransportFactory { get; set; }

	}

	public class IppClient : IDisposable
	{
		
		/// <summary>Transport layer of this client</summary>
		public IIppTransport Transport { get; }

		/// <summary>Default options used by this client</summary>
		public IppClientOptions Options { get; }

		/// <summary>Lifetime CancellationToken of this client</summary>
		private CancellationTokenSource Lifetime { get; } = new CancellationTokenSource();

		/// <summary>Incremental counter for unique request ids</summary>
		private int RequestCounter;

		/// <summary>
		/// The options object is kept and changed in place, not copied. A zero Version is rewritten
		/// to Ipp11 here, and the caller's instance sees the change.
		/// </summary>
		public IppClient(IIppTransport transport, IppClientOptions options)
		{
			Contract.NotNull(transport, nameof(transport));
			Contract.NotNull(options, nameof(options));
			if (options.Version == default) options.Version = IppVersion.Ipp11;

			this.Transport = transport;
			this.Options = options;
		}

		/// <summary>
		/// configure runs before TransportFactory is called, so the factory sees the configured
		/// options. With no factory, or if it returns null, the default is an HTTP transport over a
		/// web client built for this uri.
		/// </summary>
		public static IppClient Create(Uri uri, Action<IppClientOptions> configure = null)
		{
			var options = new IppClientOptions();
			configure?.Invoke(options);

			var transport = options.TransportFactory?.Invoke(uri, options) ?? new IppHttpTransport(new DspWebClient(uri));
			return new IppClient(transport, options);
		}

		/// <summary>
		/// Missing fields are filled before sending. Version comes from the options. The user name
		/// is not forced, so a name already on the request wins. The request id is filled only when
		/// it is zero.
		/// </summary>
		protected async Task<TResponse> ExecuteAsync<TRequest, TResponse>(Uri uri, TRequest request, Stream data, CancellationToken ct)
			where TRequest : IppRequestMessage, new()
			where TResponse : IppResponseMessage, new()
		{
			Contract.NotNull(uri, nameof(uri));
			Contract.NotNull(request, nameof(request));
			
			ct.ThrowIfCancellationRequested();

			if (request.Version == default)
			{
				request.Version = this.Options.Version;
			}

			if (this.Options.UseDefaultAuthenticationMode == IppAuthenticationMode.RequestingUserName)
			{
				request.SetRequestingUserName(this.Options.Credentials.UserName, false);
			}

			if (request.RequestId == 0)
			{
				// A request that already has a nonzero id keeps it and does not advance the
				// counter. Otherwise the first request gets id 1, the next gets 2, and so on.
				request.RequestId = (uint) ++this.RequestCounter;
			}

			using (var cts = CancellationTokenSource.CreateLinkedTokenSource(this.Lifetime.Token, ct))
			{
				// The cast needs request.Serialize to return an IppRequestFrame.
				var frame = (IppRequestFrame) request.Serialize();
				// The linked token cancels the transport call when either the caller's token fires
				// or Dispose cancels Lifetime.
				var response = await this.Transport.QueryAsync(uri, frame, data, this.Options, cts.Token);
				return IppMessageParser.ParseResponse<TResponse>(response);
			}
		}

		public Task<IppGetPrinterAttributesResponse> GetPrinterAttributes(IppGetPrinterAttributesRequest request, CancellationToken ct)
		{
			if (request.PrinterUri == null) throw new InvalidOperationException("Request must specify a valid Printer URI.");
			return this.ExecuteAsync<IppGetPrinterAttributesRequest, IppGetPrinterAttributesResponse>(request.PrinterUri, request, null, ct);
		}

		public Task<IppGetJobsResponse> GetJobs(IppGetJobsRequest request, CancellationToken ct)
		{
			if (request.PrinterUri == null) throw new InvalidOperationException("Request must specify a valid Printer URI.");
			return this.ExecuteAsync<IppGetJobsRequest, IppGetJobsResponse>(request.PrinterUri, request, null, ct);
		}

		/// <summary>
		/// Unlike the other operations, this one is sent to the job's URI rather than the printer
		/// URI.
		/// </summary>
		public Task<IppGetJobAttributesResponse> GetJobAttributes(IppGetJobAttributesRequest request, CancellationToken ct)
		{
			if (request.JobUri == null) throw new InvalidOperationException("Request must specify a valid Job URI.");
			return this.ExecuteAsync<IppGetJobAttributesRequest, IppGetJobAttributesResponse>(request.JobUri, request, null, ct);
		}

		public Task<IppPrintJobResponse> PrintJob(IppPrintJobRequest request, Slice spoolData, CancellationToken ct)
		{
			if (request.PrinterUri == null) throw new InvalidOperationException("Request must specify a valid Printer URI.");
			// The slice is wrapped as a stream so both PrintJob overloads share ExecuteAsync.
			var ms = spoolData.ToStream();
			return this.ExecuteAsync<IppPrintJobRequest, IppPrintJobResponse>(request.PrinterUri, request, ms, ct);
		}

		public Task<IppPrintJobResponse> PrintJob(IppPrintJobRequest request, Stream spoolData, CancellationToken ct)
		{
			if (request.PrinterUri == null) throw new InvalidOperationException("Request must specify a valid Printer URI.");
			return this.ExecuteAsync<IppPrintJobRequest, IppPrintJobResponse>(request.PrinterUri, request, spoolData, ct);
		}

		public Task<IppValidateJobResponse> ValidateJob(IppValidateJobRequest request, CancellationToken ct)
		{
			if (request.PrinterUri == null) throw new InvalidOperationException("Request must specify a valid Printer URI.");
			return this.ExecuteAsync<IppValidateJobRequest, IppValidateJobResponse>(request.PrinterUri, request, null, ct);
		}

		/// <summary>
		/// This method does not check the URI itself; a null printerUri is rejected by the check at
		/// the start of ExecuteAsync.
		/// </summary>
		public Task<IppMicrosoftPingResponse> MicrosoftPing(Uri printerUri, IppMicrosoftPingRequest request, CancellationToken ct)
		{
			return this.ExecuteAsync<IppMicrosoftPingRequest, IppMicrosoftPingResponse>(printerUri, request, null, ct);
		}

		/// <summary>Cancel the client's lifetime token, aborting any pending requests</summary>
		public void Dispose()
		{
			// Cancellation comes first, so pending calls stop on the linked token before the
			// transport is disposed. The token source is disposed last.
			this.Lifetime.Cancel();
			this.Transport.Dispose();
			this.Lifetime.Dispose();
		}

	}

}
