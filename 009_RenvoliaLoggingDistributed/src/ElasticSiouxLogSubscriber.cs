/*
 * Forwards log events to an ElasticSearch bulk endpoint in batches. OnMessage posts each event
 * into the buffered dispatcher base, which later hands a segment of them to Dispatch. Dispatch
 * turns each event into an ElasticLog and sends the whole batch in one HTTP POST built from
 * Options. Send failures are caught, and the event log gets a report at most once per 30 minutes,
 * tracked in m_lastBatchError.
 */
namespace Renvolia.Logging.Distributed
{
	using System.Net;
	using System.Net.Http;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Serialization.Json;

	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Threading;
	using System.Threading.Tasks;
	using NodaTime;
	using NodaTime.Text;

	/// <summary>Custom .Net log listener that sends logs to a remote ElasticSearch node</summary>
	public class ElasticSiouxLogSubscriber : BufferedMessageDispatcher<SiouxLogEvent>, ISiouxLogSubscriber
	{
		public ElasticSiouxLogSubscriber(
			[NotNull] ElasticSearchOptions options,
			string serverId = null,
			string hostName = null,
			IClock clock = null)
		{
			// Server id and host name both fall back to the machine name, so without arguments the
			// two fields hold the same value.
			this.ServerId = serverId ?? Environment.MachineName;
			this.Clock = clock ?? SystemClock.Instance;
			this.Options = options;
			this.HostName = hostName ?? Environment.MachineName;
		}

		/// <summary>Id of the current server (ex: "{IP}:{port}")</summary>
		[NotNull]
		public string ServerId { get; }

		/// <summary>Cached value for <see cref="Environment.MachineName"/></summary>
		[NotNull]
		public string HostName { get; }

		/// <summary>Clock used to get an accurate timestamp</summary>
		[NotNull]
		public IClock Clock { get; }

		// ReSharper disable once InconsistentNaming
		private DateTime m_lastBatchError = DateTime.MinValue;

		public ElasticSearchOptions Options { get; }

		public void OnCompleted()
		{
			this.Complete();
		}

		public void OnMessage(in SiouxLogEvent evt)
		{
			this.Post(in evt);
		}

		/// <summary>
		/// Converts every event in the segment first, then sends them as a single request; ct is
		/// passed on to the HTTP send.
		/// </summary>
		protected override async Task Dispatch(Segment segment, CancellationToken ct)
		{
			var logs = this.ParseLogs(segment);
			await this.PostToElasticSearchServer(logs, ct).ConfigureAwait(false);
		}

		/// <summary>Parse a batch of text logs into an array of json logs</summary>
		private List<ElasticLog> ParseLogs(Segment segment)
		{
			// Reads only the first Count entries of the segment buffer, passing each by reference.
			var count = segment.Count;
			var logs = new List<ElasticLog>(segment.Count);
			for (int i = 0; i < count; i++)
			{
				logs.Add(ParseLog(in segment.Buffer[i]));
			}
			return logs;
		}

		/// <summary>Parse a single text log into a Json log</summary>
		private ElasticLog ParseLog(in SiouxLogEvent evt)
		{
			return new ElasticLog()
			{
				Level = evt.Level,
				ServerTimeStamp = OffsetDateTime.FromDateTimeOffset(evt.TimeStamp),
				Server = this.ServerId,
				Module = evt.Module,
				Thread = evt.Thread,
				Message = evt.Message,
				Exception = evt.Suffix,
				HostName = this.HostName,
			};
		}

		/// <summary>Sends a single batch of log entries to an ELastic Server cluster</summary>
		private async Task PostToElasticSearchServer([NotNull] List<ElasticLog> logs, CancellationToken ct)
		{
			string uri = "";
			try
			{
				uri = this.Options.GetUri();

				using (var client = new HttpClient())
				{
					var buff = new StringBuilder();
					foreach (var log in logs)
					{
						// Builds a newline-delimited bulk body: each document line follows an
						// empty index action, so the target index comes from the URI path.
						buff.AppendLine("{ \"index\":{} }");
						buff.AppendLine(CrystalJson.Serialize(log));
					}

					client.BaseAddress = new Uri(uri);

					var logEntity = new HttpRequestMessage(HttpMethod.Post, string.Empty)
					{
						Content = new StringContent(
							buff.ToString(),
							Encoding.UTF8,
							"application/json"),
					};

					if (this.Options.NeedsAuthorizationHeader())
					{
						// GetAuthorizationToken throws when the login or password is missing; that
						// lands in the catch below, so the batch is dropped and only reported.
						string authorization = this.Options.GetAuthorizationToken();
						if (!string.IsNullOrEmpty(authorization))
						{
							logEntity.Headers.Add("Authorization", authorization);
						}
					}

					var res = await client.SendAsync(logEntity, ct);
					// A non-success status throws into the catch; only a fully successful send
					// clears the error timestamp, so the next failure is reported at once.
					res.EnsureSuccessStatusCode();
					m_lastBatchError = DateTime.MinValue;
				}
			}
			catch (Exception e)
			{
				// With m_lastBatchError at MinValue the first failure is always reported; later
				// failures within 30 minutes of the last report are dropped silently, together
				// with their batch.
				if (DateTime.Now - m_lastBatchError > TimeSpan.FromMinutes(30))
				{
					SiouxLog.EventLog($"Failed to POST {logs?.Count ?? -1} logs to ElasticSearch @ '{uri}'", e, EventLogEntryType.Error, 258);
					m_lastBatchError = DateTime.Now;
				}
			}
		}

		#region ISiouxLogSubscriber...

		void ISiouxLogSubscriber.OnMessage(in SiouxLogEvent evt)
		{
			this.OnMessage(in evt);
		}

		#endregion
	}

	#region Options...

	public struct ElasticSearchOptions
	{
		public string Host;
		public int? Port;
		public string Index;
		public bool IsSecured;
		public string Authorization;
		public string Login;
		public string Password;

		public string GetUri()
		{
			var hostname = this.Host + (this.Port.HasValue ? $":{this.Port.Value}" : "");
			return "http" + (this.IsSecured ? "s" : "") + "://" + hostname + "/" + this.Index + "/_bulk";
		}

		public bool NeedsAuthorizationHeader()
		{
			// Only an Authorization value of "Basic", compared ignoring case, turns the header on;
			// any other value, including null, sends no header.
			return String.Equals(this.Authorization, "Basic", StringComparison.InvariantCultureIgnoreCase);
		}

		public string GetAuthorizationToken()
		{
			if (!this.NeedsAuthorizationHeader())
			{
				return null;
			}
			if (String.IsNullOrEmpty(this.Login) || String.IsNullOrEmpty(this.Password))
			{
				throw new InvalidOperationException("ElasticSearch configuration uses Basic Authorization but it is missing a Login or a password");
			}

			String userNameAndPassWord = this.Login + ":" + this.Password;
			var data = Encoding.UTF8.GetBytes(userNameAndPassWord);
			return "Basic " + Convert.ToBase64String(data);
		}
	}

	#endregion
}
