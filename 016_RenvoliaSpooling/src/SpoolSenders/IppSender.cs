/*
 * Sends spool data to a printer as an IPP Print-Job request, over IPP or IPPS depending on
 * IsSecure. Init reads the queue's IPP settings for that protocol and gets an IppClient from the
 * factory. SendSpool then builds the request, copies job attributes found in the ticket's commands
 * and attaches the ticket's data stream. It hands the request to PerformSend, which reports
 * progress and turns any non-success IPP status into an exception. Request ids come from one
 * static counter shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory.Text;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Spooling.IPP;
using Renvolia.Spooling.IPP.Models;
using Renvolia.Spooling.IPP.Serialisation;
using Renvolia.Spooling.IPP.Transport;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.SpoolSenders
{
	public sealed class IppSender : SpoolSender
	{
		/// <summary>Monotone counter used to associate replies to their request</summary>
		private static int RequestIdCounter = 0;

		public bool IsSecure { get; }

		/// <summary>
		/// Null until Init succeeds. SendSpool calls it directly, so Init must complete first.
		/// </summary>
		public IppClient Client { get; private set; }

		public IppClientFactory Factory { [DebuggerStepThrough] get; }

		public TimeSpan CnxTimeout { get; }

		/// <summary>
		/// IsSecure alone selects the protocol, which then picks the config section in Init.
		/// </summary>
		public override SendSpoolProtocol Protocol => this.IsSecure ? SendSpoolProtocol.Ipps : SendSpoolProtocol.Ipp;

		public override SenderStatus Status => this.m_status;

		/// <summary>
		/// Status reports this field, which starts as Ready.
		/// </summary>
		private SenderStatus m_status = SenderStatus.Ready;

		public IppSender(bool isSecure, TimeSpan cnxTimeout, IppClientFactory factory)
		{
			Contract.NotNull(factory, nameof(factory));
			this.IsSecure = isSecure;
			this.CnxTimeout = cnxTimeout;
			this.Factory = factory;
		}

		/// <summary>
		/// Compares case-insensitively, so "HTTPS", "https" and "ipps" all count as secure; "http"
		/// and "ipp" do not.
		/// </summary>
		private static bool IsSecureProtocol(string scheme)
			=> string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(scheme, "ipps", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Throws when the queue config has no IppConfig for this sender's protocol. It may clear
		/// PrinterUri on that config object before the factory reads the config.
		/// </summary>
		public override async Task Init(SpoolingQueueConfig config, CancellationToken ct)
		{
			Contract.NotNull(config, nameof(config));

			var cnxInfos = config.GetConfigForProtocol<IppConfig>(this.Protocol);

			if (cnxInfos == null)
			{
				throw new InvalidOperationException($"Cannot init sender for Queue {config.Name}: protocol {this.Protocol} is not enabled in config...");
			}

			// Remediation for a bug: due to not removing the CnxUriInfos from the config when changing/removing PrinterUri, an old invalid value might have remained...
			if (!string.IsNullOrEmpty(cnxInfos.PrinterUri))
			{
				if (!Uri.TryCreate(cnxInfos.PrinterUri, UriKind.Absolute, out var uri)
					|| (this.Protocol == SendSpoolProtocol.Ipps && !IsSecureProtocol(uri.Scheme))
					|| (this.Protocol == SendSpoolProtocol.Ipp && IsSecureProtocol(uri.Scheme)))
				{
					// Not a supported IPP/IPPS URL
					cnxInfos.PrinterUri = null;
				}
			}

			// The factory gets the config with any cleared URI. A null client ends Init with an
			// exception.
			this.Client = await this.Factory.GetIppClient(config, secure: this.Protocol == SendSpoolProtocol.Ipps, ct) ?? throw new InvalidOperationException($"Queue[{config.Name}] could not retrieve IPP client...");
		}

		public override async Task SendSpool(SpoolTicket ticket, TimeSpan sendTimeout, CancellationToken ct, Func<SpoolStatus, long, long, string, Task> reportProgress = null, bool isRetry = false)
		{
			Contract.NotNull(ticket, nameof(ticket));

			// Print-Job request in IPP 1.1 with a fresh request id, carrying only the user name
			// and job name as operation attributes.
			var ippMessage = new IppMessage(IppMessageType.Request)
			{
				VersionNumber = IPPConsts.IPP11,
				RequestId = GetNextRequestId(),
				StatusOrOperationId = (ushort)IppOperationId.PrintJob,
				Charset = "utf-8",
				LangCode = "en-us",
				Constraints = Renvolia.Spooling.IPP.IppMessages.PrintJobRequestConstraints.Instance,
				OperationAttributes = new Dictionary<AsciiString, IIppValue>(AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), IppValue.FromValue(ticket.UserName, IppValueTags.NameWithoutLang) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobName), IppValue.FromValue(ticket.Title, IppValueTags.NameWithoutLang) },
				}
			};

			//Note: we need to copy the JobAttributes from the ticket into the query
			if (ticket.SpoolSenderCommands != null)
			{
				// Job attributes come from the JobAttributes object of the ticket's commands. No
				// such object, or an empty one, leaves the request without job attributes.
				var cmdJobAttributes = ticket.SpoolSenderCommands.GetObject(nameof(IppMessage.JobAttributes), false);

				if (cmdJobAttributes != null && cmdJobAttributes.Count > 0)
				{
					var jobAttributes = new Dictionary<AsciiString, IIppValue>();
					//copy the values from the ticket into the query
					foreach (var kvp in cmdJobAttributes)
					{
						// Each value is read as a name plus serializable IPP value. Entries with
						// an empty name or a null value are skipped.
						var p = kvp.Value.As<KeyValuePair<string, Renvolia.Spooling.IPP.Models.IppSerializableValue>>();
						if (!string.IsNullOrEmpty(p.Key) && p.Value != null)
						{
							var v = p.Value.ToIppValue();

							// Example: two entries both named "media-col" holding collections end
							// up as one IppCollection holding the entries of both. If a
							// non-collection value already sits under that name, the new
							// collection is skipped.
							if (p.Value.Type == IppValueTags.CollectionAttribute)
							{
								//collection attributes with the same name are merged into a single collection
								if (!jobAttributes.TryGetValue(AsciiString.FromString(p.Key), out var val))
								{
									//no value: add the new one
									val = new IppCollection(null);
								}

								if (!(val is IppCollection cc)) continue; //type mismatch
								if (!(v is IppCollection ippCollection)) continue;

								//add the values
								foreach (var entry in ippCollection)
								{
									cc.Add(entry.Key, entry.Value);
								}
								v = cc;
							}

							// A later non-collection entry with the same name replaces the earlier
							// one.
							jobAttributes[AsciiString.FromString(p.Key)] = v;

						}
					}
					if (ippMessage.JobAttributes == null || ippMessage.JobAttributes.Count == 0)
					{
						ippMessage.JobAttributes = new List<Dictionary<AsciiString, IIppValue>>()
						{
							jobAttributes
						};
					}
					//if there are already job attributes in the message, the ones coming from the ticket take precedence.
					else
					{
						// Only the first attribute group receives the copied values, each
						// overwriting a same-named attribute.
						var dest = ippMessage.JobAttributes[0];
						foreach (var a in jobAttributes)
						{
							dest[a.Key] = a.Value;
						}
					}
				}
			}

			ippMessage.ValidateMessage(out string message);

			// The stream stays open until PerformSend has finished, because the send is awaited
			// inside the using block.
			using (var file = ticket.GetReadStream())
			{
				ippMessage.SpoolData = file;

				await this.PerformSend(ippMessage, ticket, reportProgress, sendTimeout, ct, isRetry).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Reports 0 of the total before sending and the full total after the reply arrives. Any
		/// status other than the three success codes is reported as Error and thrown as "status |
		/// message".
		/// </summary>
		[SuppressMessage("ReSharper", "FlagArgumentProblems")]
		private async Task PerformSend(IppMessage message, SpoolTicket ticket, Func<SpoolStatus, long, long, string, Task> reportProgress, TimeSpan sendTimeout, CancellationToken ct, bool isRetry = false)
		{
			if (reportProgress != null)
			{
				await reportProgress(SpoolStatus.Sending, 0, ticket.TotalSpoolSize, null);
			}

			if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + ticket.Id + "] sending IppMessage with spool...");

			// The timeout is passed in whole milliseconds, so 30 seconds becomes 30000.
			var res = await this.Client.SendIppMessage(message, ct, (int)sendTimeout.TotalMilliseconds).ConfigureAwait(false);

			if (reportProgress != null)
			{
				await reportProgress(SpoolStatus.Sending, ticket.TotalSpoolSize, ticket.TotalSpoolSize, null).ConfigureAwait(false);
			}

			var status = res.StatusCode;

			if (status != IppStatusCode.SuccessfullOk
				&& status != IppStatusCode.SuccessfullOkConflictingAttr
				&& status != IppStatusCode.SuccessfullOkIgnoredOrSubstituetedAttr)
			{
				string msg = null;
				// The printer's status-message attribute is optional; without it the text after
				// the separator is empty.
				if (res.OperationAttributes.TryGetValue(IppKeywords.AsAsciiString(OperationAttributes.StatusMessage), out var statMsgValue))
				{
					msg = statMsgValue.As<string>();
				}
				msg = $"{status} | {msg}";
				if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + ticket.Id + "] IPP Error [" + msg + "] received from '" + this.Client.PrinterUri + "'...");

				if (reportProgress != null)
				{
					await reportProgress(SpoolStatus.Error, ticket.TotalSpoolSize, ticket.TotalSpoolSize, msg);
				}
				throw new InvalidOperationException(msg);
			}
			if (isRetry && Sioux.IsInfo) Sioux.Info("Spool[" + ticket.Id + "] IppResponse [OK] received...");
		}

		/// <summary>
		/// Thread-safe through Interlocked. After int.MaxValue the counter wraps to int.MinValue,
		/// which casts to 2147483648. When it later passes -1 to 0, the loop increments again, so 0
		/// is never returned.
		/// </summary>
		internal static uint GetNextRequestId()
		{
			// prevent a 'zero' result, which is invalid
			uint id;
			do
			{
				id = unchecked((uint)Interlocked.Increment(ref RequestIdCounter));
			}
			while (id == 0U);
			return id;
		}

		public override void Dispose()
		{
			// The client exists only if Init got one, hence the null check.
			this.Client?.Dispose();
		}

		public override string ToString()
		{
			// Before Init this gives "IPP[?]" or "IPPS[?]".
			return (this.IsSecure ? "IPPS" : "IPP") + "[" + (this.Client?.PrinterUri ?? "?") + "]";
		}

		private static readonly SiouxSink Sioux = new SiouxSink("IPP", "IppSender");
	}

}
