/*
 * Sends IPP requests to one printer URI over HTTP through a single DspWebClient and turns the
 * replies back into IppMessage objects. Each public send first writes the printer URI into the
 * message's operation attributes. It then takes either a buffered path that posts an IppStream or
 * a chunked path that writes the serialized header and then streams SpoolData. Both paths hold the
 * instance lock, rescale the sender's timeouts from the message size, post as application/ipp and
 * disconnect afterwards. ProcessResponse then checks the HTTP status and parses the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Security.Authentication;
using Renvolia.Collections.Caching;
using Renvolia.Logging;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Threading.Tasks;
using Renvolia.Web.Client;
using Renvolia.Spooling.IPP.Models;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Spooling.IPP.Serialisation;
using Renvolia.Web;

namespace Renvolia.Spooling.IPP.Transport
{
	public class IppClient : IDisposable
	{

		/// <summary>
		/// Per-block timeout used when the caller passes no timeoutPerPartMs; the send paths
		/// multiply it by the number of MESSAGE_AVG_SIZE blocks in the message.
		/// </summary>
		public static readonly TimeSpan DEFAULT_MESSAGE_TIMEOUT = TimeSpan.FromMilliseconds(5000);
		public static readonly TimeSpan DEFAULT_SEND_TIMEOUT = TimeSpan.FromMilliseconds(60_000);
		/// <summary>
		/// 81920 bytes, the block size that the message length is divided by to scale timeouts.
		/// </summary>
		public static readonly int MESSAGE_AVG_SIZE = 80 * 1024;

		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("IPP", "IppClient");

		public DspWebClient MessageSender { get; private set; }

		public bool SupportsChunked { get; }

		public string PrinterUri { get; private set; }

		/// <summary>
		/// Keys ignore case, so "HP" and "hp" find the same list, and each list puts an http URI
		/// before an https one. The keys match the short values of Vendors, such as "km".
		/// </summary>
		public static readonly Dictionary<string, List<Uri>> DefaultPrinterUris = new Dictionary<string, List<Uri>>(StringComparer.OrdinalIgnoreCase)
			{
				{ "km", new List<Uri>{ new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } },
				{ "sharp", new List<Uri>{ new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } },
				{ "lexmark", new List<Uri>{ new Uri("http://host:631"), new Uri("https://host:443") } },
				{ "epson", new List<Uri>{ new Uri("http://host:631/ipp/print"), new Uri("https://host/ipp/print") } },
				{ "hp", new List<Uri>{ new Uri("http://host/ipp"), new Uri("https://host/ipp") } },
				{ "canon", new List<Uri>{ new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } },
				{ "xerox", new List<Uri>{ new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } },
				{ "ricoh", new List<Uri>{ new Uri("http://host:631/ipp"), new Uri("https://host/ipp") } },
			};

		/// <summary>
		/// Maps a lowercase vendor name to a short key, and only "konica minolta" changes, to "km".
		/// Unlike DefaultPrinterUris, this dictionary uses the case-sensitive default comparer, so
		/// "HP" is not found.
		/// </summary>
		public static readonly System.Collections.Generic.Dictionary<string, string> Vendors = new System.Collections.Generic.Dictionary<string, string>{
			{ "brother", "brother" },
			{ "canon", "canon" },
			{ "datacard", "datacard" },
			{ "dell", "dell" },
			{ "epson", "epson" },
			{ "hp", "hp" },
			{ "ibm", "ibm" },
			{ "intermec", "intermec" },
			{ "konica minolta", "km" },
			{ "kyocera", "kyocera" },
			{ "lexmark", "lexmark" },
			{ "oki", "oki" },
			{ "ricoh", "ricoh" },
			{ "riso", "riso" },
			{ "samsung", "samsung" },
			{ "sharp", "sharp" },
			{ "toshiba", "toshiba" },
			{ "xerox", "xerox" },
			{ "zebra", "zebra" }
		};

		public static readonly System.Collections.Generic.Dictionary<string, int> KnownRebranders = new System.Collections.Generic.Dictionary<string, int>
		{
			{ "brother", 5 },
			{ "dell", 10 },
			{ "ibm", 8 },
			{ "km", 5 },
			{ "toshiba", 5 },
			{ "oki", 9 },
			{ "xerox", 4 }
		};

		/// <summary>
		/// Serializes sends on this instance. Each send rewrites MessageSender's timeouts and
		/// disconnects it at the end, so overlapping sends would share one connection and overwrite
		/// each other's settings.
		/// </summary>
		private readonly AsyncLock m_lock = new AsyncLock();

		private static readonly XmlNamespaceManager HpDiscoveryTreeNamespaces = new XmlNamespaceManager(new NameTable());
		static IppClient()
		{
			HpDiscoveryTreeNamespaces.AddNamespace("dd", "http://www.hp.com/schemas/imaging/con/dictionaries/1.0/");
			HpDiscoveryTreeNamespaces.AddNamespace("ledm", "http://www.hp.com/schemas/imaging/con/ledm/2007/09/21");
		}

		public IppClient(string printerUri, SslProtocols secureProtocols, bool supportsChunked)
		{
			Contract.NotNull(printerUri, nameof(printerUri));

			this.SupportsChunked = supportsChunked;
			this.PrinterUri = printerUri;

			// SendTimeout starts at 60 s, but every send replaces both RequestTimeout and
			// SendTimeout with values scaled to the message size.
			this.MessageSender = new DspWebClient(printerUri, null)
			{
				SecureProtocols = secureProtocols,
				SendTimeout = IppClient.DEFAULT_SEND_TIMEOUT,
				KeepAlive = false,
			};
		}

		private static string RemapIppUri(string printerUri)
		{
			var printerUriUri = new Uri(printerUri, UriKind.Absolute);

			switch (printerUriUri.Scheme)
			{
				case "ipp":
					return "http://" + printerUriUri.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.Query | UriComponents.StrongPort, UriFormat.Unescaped);

				case "ipps":
					return "https://" + printerUriUri.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.Query | UriComponents.StrongPort, UriFormat.Unescaped);

				default:
					return printerUri;
			}
		}

		public Task<IppMessage> SendIppMessage(IppMessage msg, CancellationToken ct, int? timeoutPerPartMs = default)
		{
			Contract.NotNull(msg, nameof(msg));

			if (msg.OperationAttributes == null)
			{
				throw new InvalidOperationException("Invalid IPP message, no operationAttributes definied");
			}

			// The caller's message is changed in place: any printer-uri it carried is replaced
			// with this client's PrinterUri, tagged as a URI.
			msg.OperationAttributes[IppKeywords.AsAsciiString(OperationAttributes.PrinterUri)] =
				IppValue.FromValue(PrinterUri, IppValueTags.Uri);

			if (this.SupportsChunked)
			{
				return this.SendChunkedIppMessage(this.PrinterUri, msg, ct, timeoutPerPartMs);
			}
			else
			{
				return this.SendIppMessageNoChunk(this.PrinterUri, msg, ct, timeoutPerPartMs);
			}
		}

		/// <summary>
		/// Prepares the message like SendIppMessage but returns the raw DspQuery without checking
		/// the status or parsing the body. The posting address goes through RemapIppUri, while the
		/// printer-uri attribute keeps the unmapped text.
		/// </summary>
		public Task<DspQuery> SendIppMessageNoResponseParsing(IppMessage msg, CancellationToken ct, int? timeoutPerPartMs = default)
		{
			Contract.NotNull(msg, nameof(msg));

			if (msg.OperationAttributes == null)
			{
				throw new InvalidOperationException("Invalid IPP message, no operationAttributes definied");
			}

			msg.OperationAttributes[IppKeywords.AsAsciiString(OperationAttributes.PrinterUri)] =
				IppValue.FromValue(PrinterUri, IppValueTags.Uri);

			var uri = RemapIppUri(this.PrinterUri);

			if (this.SupportsChunked)
			{
				return this.SendChunkedIppMessageNoParsing(uri, msg, ct, timeoutPerPartMs);
			}
			else
			{
				return this.SendIppMessageNoChunkNoParsing(uri, msg, ct, timeoutPerPartMs);
			}
		}

		private async Task<IppMessage> SendIppMessageNoChunk(string uri, IppMessage msg, CancellationToken ct, int? timeoutPerPartMs = default)
		{
			var q = await SendIppMessageNoChunkNoParsing(uri, msg, ct, timeoutPerPartMs);
			return ProcessResponse(q);
		}

		private async Task<DspQuery> SendIppMessageNoChunkNoParsing(string uri, IppMessage msg, CancellationToken ct, int? timeoutPerPartMs = default)
		{
			var writer = default(SliceWriter);
			msg.SerializeMessagePart(ref writer);

			DspQuery query;

			using (await this.m_lock.GetLockAsync(ct))
			{
				using (var ippStream = IppStream.FromIppMessage(msg))
				{
					// Integer division counts whole 80 KB blocks, with a floor of 1. A 200 KB
					// stream gives 204800 / 81920 = 2, so the default timeout is 2 × 5000 = 10000
					// ms; a 30 KB stream gives 0, which is raised to 1.
					var size = Math.Max(ippStream.Length / IppClient.MESSAGE_AVG_SIZE, 1L);

					// A caller-given timeoutPerPartMs replaces the 5000 ms per block, and the
					// request and send timeouts both get the same total.
					var messageTimeout = timeoutPerPartMs == null ? DEFAULT_MESSAGE_TIMEOUT.TotalMilliseconds * size : timeoutPerPartMs.Value * size;

					this.MessageSender.RequestTimeout = TimeSpan.FromMilliseconds(messageTimeout);
					this.MessageSender.SendTimeout = TimeSpan.FromMilliseconds(messageTimeout);

					this.MessageSender.RequestCompressionMode = DspDynamicCompressionMode.None;
					this.MessageSender.ResponseCompressionMode = DspDynamicCompressionMode.None;

					var cfg = new DspSettings.Post
					{
						ContentType = "application/ipp",
						Accept = "application/ipp",
					};

					query = await this.MessageSender.PostAsync(uri, ippStream, cfg, ct);

					// don't keep the connection alive, since ipp uses "Connection: close"
					await this.MessageSender.DisconnectAsync(ct);
				}

			}

			return query;
		}
		
		/// <summary>
		/// Chunked path: the IPP header is serialized into memory, a chunked POST is opened, then
		/// the header and afterwards SpoolData are written to the body, so the spool data is
		/// streamed instead of being joined to the header first.
		/// </summary>
		private async Task<DspQuery> SendChunkedIppMessageNoParsing(string uri, IppMessage msg, CancellationToken ct, int? timeoutPerPartMs = default)
		{
			var writer = default(SliceWriter);
			msg.SerializeMessagePart(ref writer);
			var messageData = writer.ToSlice();

			DspQuery query;

			// we need to lock since everything happens asynchronously
			using (await this.m_lock.GetLockAsync(ct).ConfigureAwait(false))
			{

				// Counts the serialized header plus SpoolData length (0 when SpoolData is null) in
				// 80 KB blocks. For example, a 1 KB header with 500 KB of data gives 513024 /
				// 81920 = 6 blocks, which is 30000 ms by default.
				var size = Math.Max((messageData.Count + (msg.SpoolData?.Length ?? 0L)) / IppClient.MESSAGE_AVG_SIZE, 1L);

				var messageTimeout = timeoutPerPartMs == null
					? DEFAULT_MESSAGE_TIMEOUT.TotalMilliseconds*size
					: timeoutPerPartMs.Value*size;

				this.MessageSender.RequestTimeout = TimeSpan.FromMilliseconds(messageTimeout);
				this.MessageSender.SendTimeout = TimeSpan.FromMilliseconds(messageTimeout);

				var cfg = new DspSettings.Post
				{
					ContentType = "application/ipp",
					Accept = "application/ipp",
				};

				var sw = System.Diagnostics.Stopwatch.StartNew();
				DspQuery tmpQuery;
				ChunkedTransferCodingOutputStream outStream;
				try
				{
					(tmpQuery, outStream) = await this.MessageSender.PrepareToPostChunkedDataAsync(uri, ct, cfg).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					sw.Stop();
					if (Sioux.IsWarning) Sioux.Warning($"Failed to connect to '{uri}' after {sw.Elapsed.TotalSeconds:N1}s when attempting to send {msg.OperationId} IPP Message{(msg.SpoolData != null ? $" with {msg.SpoolData.Length:N0} data bytes" : "")}: [{e.GetType().Name}] {e.Message}");
					throw;
				}

				try
				{
					using (outStream)
					{
						// The IPP header has to go first, and the spool data follows it directly
						// in the same body.
						await outStream.WriteAsync(messageData.Array, messageData.Offset, messageData.Count, ct);

						// A null SpoolData makes the lifted comparison false, and an empty one
						// fails it too, so neither is copied.
						if (msg.SpoolData?.Length > 0)
						{
							// use 80 KB blocks when copying image
							await msg.SpoolData.CopyToAsync(outStream, 80 * 1024, ct).ConfigureAwait(false);
						}

						// close http connection
						await outStream.CloseAsync(ct).ConfigureAwait(false);
					}
				}
				catch (Exception e)
				{
					sw.Stop();
					if (Sioux.IsWarning) Sioux.Warning($"Failed to send {msg.OperationId} IPP Message{(msg.SpoolData != null ? $" with {msg.SpoolData.Length:N0} data bytes" : "")} to '{uri}' after {sw.Elapsed.TotalSeconds:N1}s: [{e.GetType().Name}] {e.Message}");
					throw;
				}
				finally
				{
					// don't keep the connection alive, since ipp uses "Connection: close"
					await this.MessageSender.DisconnectAsync(ct).ConfigureAwait(false);
				}

				sw.Stop();

				if (Sioux.IsProfile) Sioux.Profile($"Successfully sent {msg.OperationId} IPP Message{(msg.SpoolData != null ? $" with {msg.SpoolData.Length:N0} data bytes" : "")} to '{uri}' in {sw.Elapsed.TotalSeconds:N1}s");

				// tmpQuery was created before any body was written and is handed back only after
				// the stream is closed and the connection dropped.
				query = tmpQuery;
			}

			return query;
		}

		private async Task<IppMessage> SendChunkedIppMessage(string uri, IppMessage msg, CancellationToken ct, int? timeoutPerPartMs = default)
		{
			var q = await SendChunkedIppMessageNoParsing(uri, msg, ct, timeoutPerPartMs);
			return ProcessResponse(q);
		}

		/// <summary>
		/// Throws InvalidOperationException only for a non-success HTTP status, so an IPP error
		/// status inside a successful HTTP reply still comes back as a parsed message for the
		/// caller to inspect.
		/// </summary>
		public IppMessage ProcessResponse(DspQuery q)
		{
			if (!q.Response.IsSuccessStatusCode)
			{
				throw new InvalidOperationException(string.Format("Expecting OK but got {0}", q.Response.StatusCode));

			}
			var reader = new SliceReader(q.Response.Body);
			return IppMessage.FromReader(ref reader, IppMessageType.Response);
		}

		/// <summary>
		/// Disposes only MessageSender; SpoolData streams of sent messages are never disposed here
		/// and stay with the caller.
		/// </summary>
		public void Dispose()
		{
			this.MessageSender?.Dispose();
		}
	}
}
