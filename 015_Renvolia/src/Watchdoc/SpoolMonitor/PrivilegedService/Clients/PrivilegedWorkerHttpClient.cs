/*
 * Sends a file stream to the privileged service as an HTTP POST to /file and turns the response
 * into a PrivilegedWorkResult. Init must run before SendFileAsync, since Options starts null. When
 * the stream can seek, the request timeout scales with the stream's size. Destination paths travel
 * as Base64 UTF-8 headers. The body goes either through a chunked loop that reports progress after
 * each buffer or through a single SendAsync call.
 */
using Renvolia.Watchdoc.SpoolMonitor.PrivilegedService.Clients;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService.Clients
{
	using System;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Web;
	using Renvolia.Web.Client;

	public class PrivilegedWorkerHttpClient : IPrivilegedWorkerClient
	{

		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("PrivilegedWorkerHttpClient", "PrivilegedWorkerHttpClient");

		/// <summary>
		/// Custom header names sent with each post; the path values are sent in Base64 form.
		/// </summary>
		private const string WD_SHARED_FILE_PATH   = "WD_SHARED_FILE_PATH";
		private const string WD_USER_FILE_PATH     = "WD_USER_FILE_PATH";
		private const string WD_IDENTIFIER         = "WD_IDENTIFIER";
		private const string WD_OVERWRITE          = "WD_OVERWRITE_IF_EXISTS";

		/// <summary>
		/// Null until Init runs, and SendFileAsync dereferences it without a check.
		/// </summary>
		public PrivilegedWorkerClientOptions Options { get; set; } = null!;

		public void Init(PrivilegedWorkerClientOptions? options = null)
		{
			this.Options = options ?? new PrivilegedWorkerClientOptions();
		}

		public async Task<PrivilegedWorkResult> SendFileAsync(PrivilegedWorkerNotificationManager notificationManager, Stream stream, PrivilegedWorkerTicket ticket, CancellationToken ct)
		{
			using (var client = new DspWebClient(this.Options.ServiceHost, this.Options.ServicePort, secure: false))
			{
				client.ConnectionTimeout = TimeSpan.FromSeconds(this.Options.ConnectionTimeout);

				// This fixed timeout stays when the stream cannot seek, either base setting is not
				// positive, or reading Length throws.
				var sizeTimeout = TimeSpan.FromSeconds(this.Options.RequestTimeout);
				var sizeStr = "n/a";
				if (stream.CanSeek)
				{ // calculate a timeout function of bytes to post
					if (this.Options.BaseRequestTimeout > 0 && this.Options.BaseRequestSize > 0)
					{
						try
						{
							var size = stream.Length;
							sizeStr = size.ToString("N0");
							// One BaseRequestTimeout per started BaseRequestSize block: with a
							// size of 10,000,000 and a timeout of 30, a 25,000,000-byte stream
							// gives Ceiling(2.5) = 3 blocks, so 90 s. An empty stream gives 0 s,
							// which the floor below raises.
							sizeTimeout = TimeSpan.FromSeconds(Math.Ceiling((double)size / this.Options.BaseRequestSize) * this.Options.BaseRequestTimeout);

							if (sizeTimeout < TimeSpan.FromSeconds(20))
							{ // min 20 sec by request
								sizeTimeout = TimeSpan.FromSeconds(20);
							}
						}
						catch (Exception ex)
						{
							if (Sioux.IsWarning) Sioux.Warning($"Failed to retrieve Stream Length and adjust timeouts : {ex.Message}");
							// keep default timeout
						}
					}
				}

				client.RequestTimeout = sizeTimeout;
				client.BodyBufferSize = this.Options.BufferSize;

				// The scheme is fixed to http, matching secure: false on the client.
				string uri = string.Format("http://{0}:{1}/file", this.Options.ServiceHost, this.Options.ServicePort);

				if (Sioux.IsProfile) Sioux.Profile($"{ticket} Posting stream ({sizeStr} bytes) to {uri} {(this.Options.UseChunkEncoding ? "chunked" : "")} [connect:{client.ConnectionTimeout.TotalSeconds:N3}s|send:{client.SendTimeout.TotalSeconds:N3}s|request:{client.RequestTimeout.TotalSeconds:N3}s]");

				HttpHeaderCollection headerCollection = new HttpHeaderCollection();

				var sharedPath = string.Empty;
				var userPath = string.Empty;

				// An empty destination is still sent, as an empty header value rather than being
				// omitted.
				if (!string.IsNullOrEmpty(ticket.SharedDestination))
				{
					sharedPath = Convert.ToBase64String(Encoding.UTF8.GetBytes(ticket.SharedDestination));
				}

				if (!string.IsNullOrEmpty(ticket.UserOwnedDestination))
				{
					userPath = Convert.ToBase64String(Encoding.UTF8.GetBytes(ticket.UserOwnedDestination));
				}

				headerCollection.Add(WD_SHARED_FILE_PATH, sharedPath);
				headerCollection.Add(WD_USER_FILE_PATH, userPath);
				headerCollection.Add(WD_IDENTIFIER, ticket.Id.ToString());
				// bool.ToString sends True or False.
				headerCollection.Add(WD_OVERWRITE, ticket.OverwriteIfExists.ToString());

				var post = new DspSettings.Post()
				{
					ContentType = "application/octet-stream",
					Accept = "text/plain",
					Headers = headerCollection
				};

				DspQuery query;
				// Chunked mode copies the stream in BufferSize pieces, adding each read count to
				// ticket.SentBytes and raising a Sending notification after every write.
				if (this.Options.UseChunkEncoding)
				{
					(var tempQuery, var output) = await client.PrepareToPostChunkedDataAsync(uri, ct, post);
					using (output)
					{
						int bytesRead;
						byte[] buffer = new byte[this.Options.BufferSize];

						while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
						{
							await output.WriteAsync(buffer, 0, bytesRead, ct).ConfigureAwait(false);
							ticket.SentBytes += bytesRead;
							notificationManager.NotifyStatus(ticket.Id, PrivilegedWorkerTicketStatus.Sending, ticket.TotalBytes, ticket.SentBytes);
						}

						await output.CloseAsync(ct); // finalize chunk encoding
					}
					await client.DisconnectAsync(ct);

					// The response examined below comes from the query that the prepare call
					// returned.
					query = tempQuery;
				}
				else
				{
					// This path sends the whole stream in one call and raises no progress
					// notifications.
					query = client.CreatePostQuery(uri);

					query = await client.SendAsync(query, stream, ct);
				}

				// The initializer replaces the constructor defaults. Success follows the
				// response's own flag, only a 500 status is retryable, and the body text becomes
				// the message even on success.
				var result = new PrivilegedWorkResult()
				{
					IsSuccess = query.Response.IsSuccessStatusCode,
					Message = query.Response.GetBodyAsText(),
					CanRetry = query.Response.StatusCode == HttpStatusCode.InternalServerError
				};

				return result;
			}
		}

	}
}
