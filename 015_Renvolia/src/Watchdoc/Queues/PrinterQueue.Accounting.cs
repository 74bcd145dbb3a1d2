/*
 * Handles accounting, finishing templates and configuration upkeep for a print queue.
 * AddExternalLog normalizes an externally reported job entry, lets plugin hooks adjust it, drops
 * duplicates and stores it in statistics with its roles. DoExternalAccounting picks PMV codes,
 * resolves a single or double account under a per-user lock, debits it and records the
 * transactions and threshold warnings. Finishing templates live in a concurrent dictionary keyed
 * by FinishingType and are mirrored into the queue's config XML. Configuration updates replace the
 * queue's XML node, stamp version, date and etag attributes, reset caches and resync the database
 * while holding a lock on the queue.
 */
namespace Renvolia.Watchdoc.Queues
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Data;
	using System.Linq;
	using System.Security.Authentication;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.FinishingEdition.IppAttributes;
	using Renvolia.Globalization.Wml;
	using Renvolia.Logging;
	using Renvolia.Payment.Pmv;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.PDL;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Quotas;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates;
	using Renvolia.Watchdoc.Statistics;

	public abstract partial class PrinterQueue : IPrinterQueue, IReplicableItem
        {
			public void AddExternalLog(HALLogEntry entry, string[] roles)
			{
				Contract.NotNull(entry, nameof(entry));
				// Entries with zero pages are ignored, and nothing is recorded while statistics
				// are not ready; both exits happen before the entry is modified.
				if (entry.Pages == 0) return;
				if (!this.Context.Statistics.IsReady) return;

				const string RESOURCE_PREFIX = "stats/";
				// A title is built only when none was supplied, from the localized type, job id,
				// page count, color label and media. For example, job 12 with 3 black and white A4
				// pages gives "<type label> #12 3p <bw label> A4", plus a localized duplex suffix
				// when duplex.
				if (string.IsNullOrEmpty(entry.Title))
				{
					var pack = WmlMessages.CurrentApplication.GetLanguagePack(null);
					entry.Title = string.Format("{0} #{1} {2}p {3} {4}",
						pack.GetMessage(RESOURCE_PREFIX + "types/" + entry.Type?.ToLowerInvariant(), entry.Type),
						entry.JobId,
						entry.Pages,
						pack.GetMessage(RESOURCE_PREFIX + "colors/" + (entry.IsColor ? "color" : "bw")),
						entry.Media
					);
					if (entry.IsDuplex)
					{
						entry.Title += " (" + pack.GetMessage(RESOURCE_PREFIX + "duplex/duplex") + ")";
					}
				}

				// Queue, group and site are always overwritten with this queue's identity,
				// whatever the caller set.
				entry.Queue = this.Id;

				// A key is generated only when absent. Without a spooler source, the legacy key
				// mixes the spooler id (0 when null), size, date and title, so the title must
				// already be final here. With a source, the key derives from the job id alone.
				// This key drives the duplicate check further down.
				if (string.IsNullOrEmpty(entry.Key))
				{
					if (string.IsNullOrEmpty(entry.SpoolerSource))
					{
						entry.Key = Job.GenerateLegacyJobKey("KEY", entry.SpoolerId ?? 0, entry.Size, entry.Date, entry.Title);
					}
					else
					{
						entry.Key = Job.GenerateJobKey(entry.JobId);
					}
				}

				entry.QueueGroup = this.GroupId;
				entry.QueueSite = this.ServerId;

				// Only untyped or "print" entries go through JobTitleFilter, which returns a
				// cleaned title and a detected job type that becomes the stored keyword; other
				// types keep their title unchanged.
				if (string.IsNullOrEmpty(entry.Type) || entry.Type == "print")
				{
					entry.Title = JobTitleFilter.Filter(entry.Title, null, out var type);
					entry.Type = JobTitleFilter.JobTypeToKeyword(type);

					// When titles are hidden for this queue, the filtered document name is
					// replaced by the same generic localized description used for untitled
					// entries.
					if (this.IsObfuscateTitle)
					{
						var pack = WmlMessages.CurrentApplication.GetLanguagePack(null);
						entry.Title = string.Format("{0} #{1} {2}p {3} {4}",
							pack.GetMessage(RESOURCE_PREFIX + "types/" + entry.Type, type.ToString()),
							entry.JobId,
							entry.Pages,
							pack.GetMessage(entry.IsColor ? RESOURCE_PREFIX + "colors/color" : RESOURCE_PREFIX + "colors/bw"),
							entry.Media
							);
					
						if (entry.IsDuplex)
						{
							entry.Title += " (" + pack.GetMessage(RESOURCE_PREFIX + "duplex/duplex") + ")";
						}
					}
				}
				// A missing surface is derived as logical pages times the surface of the named
				// media, truncated to an int.
				if (entry.Surface == 0)
				{
					entry.Surface = (int)(entry.LogicalPages * PageFormat.GetSurfaceFromName(entry.Media));
				}

				// Order matters: the anonymous case fills both user and domain, so the next check
				// only catches a user that has no domain.
				if (string.IsNullOrEmpty(entry.User) && string.IsNullOrEmpty(entry.Domain))
				{ // anonymous job
					entry.User = "anonymous";
					entry.FullName = "Anonymous";
					entry.Domain = this.Context.Directories.DefaultDirectory;

				}
				if (!string.IsNullOrEmpty(entry.User) && string.IsNullOrEmpty(entry.Domain))
				{ // use default directory as domain name
					entry.Domain = this.Context.Directories.DefaultDirectory;
				}

				// The display name falls back to the user, then the station, then "Anonymous".
				if (string.IsNullOrEmpty(entry.FullName))
				{
					if (!string.IsNullOrEmpty(entry.User))
						entry.FullName = entry.User;
					else if (!string.IsNullOrEmpty(entry.Station))
						entry.FullName = entry.Station;
					else
						entry.FullName = "Anonymous";
				}

				// The station is resolved only when its IP is missing, and Station is replaced by
				// the resolved DNS name.
				if (string.IsNullOrEmpty(entry.StationIP) && !string.IsNullOrEmpty(entry.Station))
				{
					var station = this.Context.AcquireStation(entry.Station, null);
					entry.StationIP = station.IP;
					entry.Station = station.DNS;
				}

				// plugin should modify the entry at this point
				AddExternalLogBefore(entry, null);

				try
				{
					// The spooler id takes part in the lookup only for legacy entries without a
					// spooler source. A non-zero result means the document is already stored. A
					// failed lookup also drops the entry, so a statistics error discards it rather
					// than risk a double count.
					if (this.Context.Statistics.DocumentFindOperation(string.IsNullOrEmpty(entry.SpoolerSource) ? entry.SpoolerId ?? 0 : null, entry.Key) != 0)
					{ // doublon
						if (Sioux.IsDebug) Sioux.Debug("Log entry " + entry.JobId + " discarded on queue " + this.Id + " (duplicate)");
						return;
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Error(String.Format("Failed to check log entry {0} ({1} pages) on queue {2}: [{3}] {4}", entry.JobId, entry.Pages, this.Id, ex.GetType().Name, ex.Message));
					return;
				}

				// Cost is computed only when none was supplied. If computing fails, the entry
				// keeps its non-positive cost and is still stored.
				if (entry.RealCost <= 0.0)
				{
					try
					{
						entry.RealCost = this.ComputeRealCost(entry, null);
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						Sioux.Warning(String.Format("Failed to compute real cost for log entry {0} ({1} pages) on queue {2}: [{3}] {4}", entry.JobId, entry.Pages, this.Id, ex.GetType().Name, ex.Message));
					}
				}

				try
				{
					// The after-hook runs once the cost is known, and its failure does not prevent
					// storage.
					this.AddExternalLogAfter(entry, null);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Error(String.Format("Failed to do externalLogAfter fo {0} ({1} pages) on queue {2}: [{3}] {4}", entry.JobId, entry.Pages, this.Id, ex.GetType().Name, ex.Message));
				}

				// add the statistics
				try
				{
					// Roles are attached only when the store returns a positive document id.
					var documentId = this.Context.Statistics.DocumentAddExternal(entry);

					if (documentId > 0)
					{
						this.Context.Statistics.DocumentAddRoles(documentId, roles);
					}

					if (Sioux.IsInfo) Sioux.Info(String.Format("Log entry {0} ({1} {2}p) added for queue {3}", entry.JobId, entry.Title, entry.Pages, this.Id));
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					// pas grave sauf pour les stats
					Sioux.Error(String.Format("Failed to store log entry {0} ({1} pages) on queue {2}: [{3}] {4}", entry.JobId, entry.Pages, this.Id, ex.GetType().Name, ex.Message));
				}

			}

			/// <summary>
			/// Debits an externally reported job and returns the statistics transaction. It returns
			/// null when nothing was debited, and also on success when statistics are unavailable.
			/// Every null return after the cost check disposes the job, and the success path does
			/// not.
			/// </summary>
			public IPaymentTransaction DoExternalAccounting(Token token, IJob job, double cost)
			{
				Contract.NotNull(job, nameof(job));

				if (token == null)
				{
					token = job.Token;
				}
				Contract.NotNull(token, nameof(token));

				// A non-positive cost returns null without disposing the job, unlike the failure
				// paths below.
				if (cost <= 0.0) return null;

				if (Sioux.IsProfile)
					Sioux.Profile(String.Format("DoExternalAccounting({0};{1};{2})", token, job.JobId, cost));

				if (!this.Context.Bank.IsReady)
				{
					Sioux.Warning(String.Format("Could not debit {0} units for log #{1} ({2}) because the PMV database seems down!", cost, job.JobId, token.Account));
					job.Dispose();
					return null;
				}

				if (string.IsNullOrEmpty(token.Account))
				{
					Sioux.Warning(String.Format("Could not debit {0} units for log #{1} account is empty...", cost, job.JobId));
					job.Dispose();
					return null;

				}

				// select codes
				List<PmvCode> codes;
				// When no PMV code can be selected, a NoPmvFound failure is recorded against the
				// job before it is disposed.
				if (!this.SelectPmvCode(token, job, out codes))
				{
					if (Sioux.IsWarning) Sioux.Warning("No pmv found for external " + job);
					this.Context.Statistics.FailureAddDocument(job, FailureCode.JobError, FailureType.NoPmvFound, "Pmv not found !", "No pmv found for external " + job);
					job.Dispose();
					return null;
				}

				IPmvAccount account;
				DoublePmv doublePmv;
				bool isDoublePmv;
				double first;
				double second;
				bool firstCritical;
				bool masterCritical;

				// Exactly two codes selects double-quota mode. Locks are keyed by the uppercased
				// account, so case variants of one account share a lock and concurrent jobs for
				// that user are serialized.
				if (codes != null && codes.Count == 2)
				{ // Double PMV
					if (Sioux.IsDebug)
						Sioux.Debug("Using double quota mode with PMV" + codes[0].Id + " and PMV" + codes[1].Id + " for user " + token.Name);

					lock (this.Context.PmvUserLocks[token.Account.ToUpperInvariant()])
					{
						account = this.Context.Quotas.CreateDoublePmv(token, codes[0], codes[1]);
					}
				}
				else
				{
					// simple pmv
					PmvCode code = GetFirstUsablePmvCode(token, codes, cost);
					if (code == null)
					{
						job.Dispose();
						return null;
					}

					lock (this.Context.PmvUserLocks[token.Account.ToUpperInvariant()])
					{
						// Lookup and creation happen under the same user lock, so two concurrent
						// jobs cannot both create the account.
						account = this.Context.Quotas.GetUserAccount(token, code.Id);
						if (account == null) account = this.Context.Quotas.CreateUserAccount(token, code);
					}
				}

				if (account == null)
				{
					// A failure record is written only when several codes were offered. With zero
					// or one code, the job is just disposed.
					if (codes != null && codes.Count > 1)
					{ // multi codes (anomalie background)
						if (Sioux.IsWarning) Sioux.Warning(String.Format("No pmv available for user {0} (Job #{1}).", token.Name, job));
						if (this.Context.Statistics.IsReady)
						{
							this.Context.Statistics.FailureAddDocument(job, FailureCode.JobError, FailureType.NoPmvFound, "PMV not found for user " + token.Domain + "\\" + token.Name + " !", "Can't pay for job " + job.JobId);
						}
					}
					job.Dispose();
					return null;
				}

				// Balances of both double-PMV parts and the critical flags are captured before
				// debiting. They are compared afterwards to compute per-part amounts and to detect
				// a newly reached critical threshold.
				doublePmv = account as DoublePmv;
				isDoublePmv = doublePmv != null;
				first = 0;
				second = 0;
				if (isDoublePmv)
				{
					first = doublePmv.First.Value;
					second = doublePmv.Second.Value;
				}

				firstCritical = account.IsCritical;
				masterCritical = account.HasMaster && account.Master != null && account.Master.IsCritical;

				try
				{
					// Any pre-authorization held for this job is released before the real debit.
					// Every exception here is only logged, so the debit still proceeds.
					account.AbortPreAuthorization(job.PreAuthorizationKey);
				}
				catch (Exception ex)
				{
					Sioux.Error("Failed to remove the pre-authorization while unblock jobs for " + token, ex);
				}

				// Check if there is accounting infos for this user
				int? extraAmount = null;
				int? supportCode = null;
				int? samDevice = null;
				// Izly session data is optional. Without an Izly context or a session for the
				// account, the debit receives nulls for the extra amount, support code and SAM
				// device.
				if (Context.Izly != null)
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug(
							$"DoExternalAccounting: Trying to find Izly accounting information for user: '{token.Account}'");
					}

					if (Context.Izly.IzlyManager.TryGetValue(token.Account, out var izlySessionInfos))
					{
						if (Sioux.IsDebug)
						{
							Sioux.Debug(
								$"DoExternalAccounting: Izly accounting information found for user: '{token.Account}'");
						}

						extraAmount = izlySessionInfos.ExtraAmount;
						supportCode = izlySessionInfos.SupportCode;
						samDevice = izlySessionInfos.SamDevice;
					}
					else
					{
						if (Sioux.IsDebug)
						{
							Sioux.Debug(
								$"DoExternalAccounting: Did not found any Izly accounting information for user: '{token.Account}'");
						}
					}
				}

				// Debit the account
				var result = account.DebitWithResult(cost, true, extraAmount, supportCode, samDevice);
				var debitResult = result.ErrorCode;
				// On failure the user is notified. The master's administrator is also notified
				// when the master is empty while the account itself is not, meaning the shared
				// master caused the refusal. The user's token stands in when no administrator
				// token exists.
				if (debitResult != TransactionErrorCode.Success)
				{
					Sioux.Error($"Automatic payment for external {job} on Quota '{account}' has FAILED: {debitResult}");

					OnPaymentError(job, token, account, debitResult);
					if (account.HasMaster && account.Master != null && account.Master.IsEmpty && !account.IsEmpty)
					{
						Token administrator = Context.Quotas.GetUserAccountToken(account.Master) ?? token;
						OnPaymentError(job, administrator, account.Master, debitResult);
					}

					job.Dispose();
					return null;
				}

				IPaymentTransaction statTrans = null;
				// Transactions are written only to a writable statistics store. In double mode,
				// each part whose balance changed gets its own transaction for before minus after;
				// for example, first going from 10 to 7 records 3. When both parts change, the
				// second transaction is the one returned.
				if (this.Context.Statistics.IsReady && !this.Context.Statistics.IsReadOnly)
				{
					if (isDoublePmv)
					{
						if (first != doublePmv.First.Value)
						{
							statTrans = Context.Statistics.TransactionPerform(token, "PMV" + doublePmv.First.Code, token.Domain + "\\" + token.Name, first - doublePmv.First.Value, first, doublePmv.First.Value, "PRINTING", TransactionOperationCode.Payment, token.IP, Oem.Misc.UserAgent);
						}
						if (second != doublePmv.Second.Value)
						{
							statTrans = Context.Statistics.TransactionPerform(token, "PMV" + doublePmv.Second.Code, token.Domain + "\\" + token.Name, second - doublePmv.Second.Value, second, doublePmv.Second.Value, "PRINTING", TransactionOperationCode.Payment, token.IP, Oem.Misc.UserAgent);
						}
					}
					else
					{
						statTrans = Context.Statistics.TransactionPerform(token, "PMV" + account.Code, token.Domain + "\\" + token.Name, cost, account.PreviousValue, account.Value, "PRINTING", TransactionOperationCode.Payment, token.IP, Oem.Misc.UserAgent);
					}
				}

				// A breakdown failure is logged only and does not undo the completed debit.
				if (Context.Quotas.UseFormatBreakdownTable)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile($"Will perform FormatBreakdownTable for user: '{token.FullName}[{token.Account}]' for job: '{job.FullName}[{job.JobId}]");
					}

					try
					{
						DoublePmv.DoBreakdown(result, job, token, this, true);
					}
					catch (Exception e)
					{
						if (Sioux.IsError)
						{
							Sioux.Error($"Fail to perform format breakdown for user: '{token.FullName}[{token.Account}]' for job: '{job.FullName}[{job.JobId}]'.", e);
						}
					}
				}

				// The warning fires only on the transition into the critical state; an account
				// that was already critical before this debit is not warned again.
				if (account.IsCritical && !firstCritical)
				{ // user warning
					try
					{
						OnPaymentWarning(job, token, account);
					}
					catch (Exception ex) when(!ex.IsFatalError())
					{
						Sioux.Warning($"Failed to notify user {token} of external pmv warning: [{ex.GetType().Name}] {ex.Message}");
					}
				}

				// The same transition rule applies to the master account, and its administrator,
				// or the user as fallback, is warned.
				if (account.HasMaster && account.Master != null && account.Master.IsCritical && !masterCritical)
				{
					try
					{
						Token administrator = Context.Quotas.GetUserAccountToken(account.Master) ?? token;
						OnPaymentWarning(job, administrator, account.Master);
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						Sioux.Warning("Failed to notify role administrator of group pmv warning: [" + ex.GetType().Name + "] " + ex.Message);
					}
				}

				return statTrans;
			}

			#region Finishing Templates ===================================================================

			/// <summary>
			/// Rebuilds the template map from the template ids in the queue config. Unknown ids are
			/// skipped, and only the first template of each type is kept. The map is swapped in
			/// whole at the end, so readers see either the old set or the new one.
			/// </summary>
			internal void LoadFinishingTemplates()
			{
				var ftConfig = new ConcurrentDictionary<FinishingType, FinishingTemplateBase>();

				var xpivelts = this.m_config.SelectNodes("finishing-templates/finishing-template");
				foreach (var ftIdNode in xpivelts)
				{
					string id = ((XmlNode)ftIdNode).InnerText;

					FinishingTemplateBase template = this.Context.FinishingTemplates.GetTemplate(id, false);
					if (template == null)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] Config incoherence found, could not retreive finishing template with id={id}, skipping...");
						continue;
					}
					if (!ftConfig.TryAdd(template.Type, template))
					{
						if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] cannot add finishing-template [{template.Id}] another template of type {template.Type} already added");
						continue;
					}
				}

				this.FinishingTemplates = ftConfig;
			}

			/// <summary>Associate a template to us</summary>
			public void AffectFinishingTemplate(FinishingTemplateBase template)
			{
				// The config node is passed as the factory argument. The add path writes a new
				// template node. The update path removes the child whose text matches the replaced
				// template's id and appends the new id, falling back to SetString when no
				// finishing-templates element exists.
				Contract.NotNull(template, nameof(template));
				this.FinishingTemplates.AddOrUpdate(template.Type,
					// add
					(FinishingType _, ConfigNode config) =>
					{
						config.SetString("finishing-templates/finishing-template", template.Id);
						return template;
					},
					// update (replace matching node)
					(FinishingType _, FinishingTemplateBase t, ConfigNode config) =>
					{
						var node = config.SelectSingleNode("finishing-templates");
						if (node != null)
						{
							foreach (XmlNode child in node.ChildNodes)
							{
								if (child.InnerText == t.Id)
								{
									node.RemoveChild(child);
									break;
								}
							}
							node.AppendChild(node.OwnerDocument.CreateElement("finishing-template")).InnerText = template.Id;
						}
						else
						{
							config.SetString("finishing-templates/finishing-template", template.Id);
						}
						return template;
					}, this.m_config);
			}

			public bool HasFinishingTemplate(FinishingType type)
			{
				return FinishingTemplates.ContainsKey(type);
			}

			/// <summary>Returns me finishing template for specified type</summary>
			/// <returns><c>null</c> if not found</returns>
			/// <exception cref="System.InvalidOperationException">If <paramref name="required"/> is set and no template of the requested type is found</exception>
			public T GetFinishingTemplate<T>(FinishingType type, bool required = false) where T : FinishingTemplateBase
			{
				// A stored template that is not a T counts as missing: it returns null, or throws
				// when required is set.
				if (FinishingTemplates.TryGetValue(type, out var tpl))
				{
					if (tpl as T is { } found)
						return found;
				}

				if (required)
				{
					throw new InvalidOperationException($"Could not retreive template of type {type} or cast it to {typeof(T).Name}");
				}

				return null;
			}

			public Dictionary<FinishingType, JsonObject> ExportFinishingTemplates()
			{
				// An empty map yields null rather than an empty dictionary.
				if (FinishingTemplates.Count == 0) return null;

				var res = new Dictionary<FinishingType, JsonObject>(FinishingTemplates.Count);

				var keys = FinishingTemplates.Keys;
				// Keys are re-read one by one, so templates removed concurrently or null values
				// are skipped instead of failing the export.
				foreach (var key in keys)
				{
					if (FinishingTemplates.TryGetValue(key, out var t) && t != null)
						res[key] = t.JsonExport();
				}

				return res;
			}

			#endregion

			public void SaveSpoolingQueueConfig(SpoolingQueueConfig config)
			{
				var ippsConfig = config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipps);
				var ippConfig = config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipp);

				// Returns when neither IPP nor IPPS has a printer URI. Otherwise each protocol's
				// URI is written on its own, and a protocol with no URI leaves its stored value
				// untouched.
				if (ippsConfig == null && ippConfig == null || string.IsNullOrEmpty(ippConfig?.PrinterUri) && string.IsNullOrEmpty(ippsConfig?.PrinterUri))
				{
					return;
				}

				if (ippsConfig != null && !string.IsNullOrEmpty(ippsConfig.PrinterUri))
				{
					this.m_config.SetString("queue-config/spool-sending/ipps/printer-uri", ippsConfig.PrinterUri);
				}
				if (ippConfig != null && !string.IsNullOrEmpty(ippConfig.PrinterUri))
				{
					this.m_config.SetString("queue-config/spool-sending/ipp/printer-uri", ippConfig.PrinterUri);
				}
			}

			public virtual SpoolingQueueConfig ExtractSpoolingQueueConfig()
			{
				// Queues without a spool-sending address fall back to the monitoring IP. SSL
				// protocols come from the WES profile when it sets them, otherwise from the server
				// default.
				var printerAddress = m_config.GetString("queue-config/spool-sending/printer-address", null);

				if (string.IsNullOrEmpty(printerAddress))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] no spool sending address provided, probably a queue declared with an old version. using monitoring address...");
					printerAddress = this.IpAddress;
				}

				return SpoolingQueueConfig.GetFromConfig(
					this.Id,
					printerAddress,
					this.Name,
					this.m_config.Node,
					this.Group?.ConfigNode.Node,
					this.GetWesProfile()?.SslProtocols ?? this.Context.ServerSslProtocols);

			}

			#region Update....

			protected virtual void OnBeforeUpdateInfo(XmlElement root)
			{
				// Remembers the type before the new XML is applied, so OnAfterUpdateInfo can
				// detect a type change.
				m_cfgUpdOldType = m_type;
			}

			protected virtual bool OnAfterUpdateInfo(bool mustReboot)
			{
				// UseServer resolves to the group's type. A change in the effective type forces a
				// reboot even when the caller did not ask for one, and the method returns whether
				// the queue was rebooted.
				m_type = m_config.GetEnum("queue-type", QueueType.UseServer);
				if (m_type == QueueType.UseServer)
				{
					m_type = this.Group.Type;
				}

				// ReSharper disable once ConditionIsAlwaysTrueOrFalse
				if (m_cfgUpdOldType != m_type)
				{
					mustReboot = true;
				}

				if (mustReboot)
				{
					if (Sioux.IsInfo) Sioux.Info("Restarting queue " + this.Id + " ('" + this.Name + "') after config change...");
					Reboot();
				}

				return mustReboot;
			}

			/// <summary>
			/// Replaces this queue's configuration with the given queue element. The root must be
			/// named "queue" and carry this queue's id, or an ArgumentException is thrown.
			/// </summary>
			public void UpdateInfo(XmlElement root, bool sync = false, bool updatePasswords = true)
			{
				Contract.NotNull(root, nameof(root));

				if (root.Name != "queue")
				{
					throw new ArgumentException("root node 'queue' expected!", nameof(root));
				}

				// must be for us !
				if (root.GetAttribute("id") != this.Id)
				{
					throw new ArgumentException("The XML document is referencing a different queue than " + this.Id + " (=" + root.GetAttribute("id") + ")");
				}

				if (updatePasswords)
				{
					// Password values in the incoming XML are encrypted before anything is written
					// to config.
					this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(root);
				}

				// write new config
				lock (this)
				{
					OnBeforeUpdateInfo(root);

					// For ordinary updates, any checkout section in the input is discarded and the
					// current one is copied in. Only UpdateCostInfo changes checkout data; sync
					// updates take the input as it is.
					if (!sync)
					{
						// remove /checkout !
						var oldNode = root.SelectSingleNode("checkout");
						if (oldNode?.ParentNode != null)
						{
							lock (oldNode.ParentNode) oldNode.ParentNode.RemoveChild(oldNode);
						}

						// if we have one in our config, copy it !
						var checkout = m_config.SelectSingleNode("checkout");
						if (checkout != null)
						{
							var xmlNode = root.OwnerDocument.CreateElement("checkout");
							root.AppendChild(xmlNode).InnerXml = checkout.InnerXml;
						}
					}

					// get our node in config
					var node = Context.ConfigRoot.SelectSingleNode(m_xpath);
					if (node == null)
					{
						throw new InvalidOperationException("Node '" + this.Id + "' not found in config");
					}

					// update local config
					node.InnerXml = root.InnerXml;
					m_config.Update();

					// Sync copies version metadata from the source, defaulting to 0, MinValue or
					// null when an attribute is absent. Local edits increment the version and
					// issue a fresh etag.
					if (sync)
					{
						m_config.SetLong("@item-version", Tools.KTL.GetAttributeLong(root, "item-version", 0));
						m_config.SetDate("@item-modified", Tools.KTL.GetAttributeDate(root, "item-modified", DateTime.MinValue));
						m_config.SetDate("@item-modified-utc", Tools.KTL.GetAttributeDate(root, "item-modified-utc", DateTime.MinValue));
						m_config.SetString("@item-etag", Tools.KTL.GetAttribute(root, "item-etag", null));
					}
					else
					{
						m_config.SetLong("@item-version", this.ItemVersion + 1);
						m_config.SetDate("@item-modified", DateTime.Now);
						m_config.SetDate("@item-modified-utc", DateTime.UtcNow);
						m_config.SetString("@item-etag", Guid.NewGuid().ToString());
					}

					// Save, cache reset, the possible reboot and the database sync all run in this
					// order inside the queue lock.
					Config.SaveLater();

					ResetInternalCache(true);

					OnAfterUpdateInfo(false);

					SynchConfigWithDatabase();
				}
			}

			/// <summary>
			/// Accepts XML whose root is "checkout" or "cost" and replaces the contents of that
			/// child of the queue node, creating the child if it is missing. Malformed XML is
			/// rethrown as an ArgumentException that wraps the parse error.
			/// </summary>
			public void UpdateCostInfo(string xml, bool dontSaveNow)
			{
				Contract.NotNull(xml, nameof(xml));

				var dom = new XmlDocument();
				try
				{
					dom.LoadXml(xml);
				}
				catch (XmlException ex)
				{
					throw new ArgumentException("Invalid XML data! " + ex.Message, ex);
				}

				var node = dom.DocumentElement?.Name;
				if (node != "checkout" && node != "cost")
				{
					throw new ArgumentException("root node 'checkout' or 'cost' expected!", nameof(xml));
				}

				lock (this)
				{
					// get our node in config
					var target = Config.SelectSingleNode(m_xpath);
					if (target == null)
					{
						throw new InvalidOperationException("Node '" + this.Id + "' not found in config");
					}

					// get our node in config
					var cfgNode = target.SelectSingleNode(node) ?? Config.CreateNode(m_xpath, node);

					// update local config
					cfgNode.InnerXml = dom.DocumentElement.InnerXml;
					m_config.Update();

					// After the config node changes, the version is bumped, internal caches are
					// reset and the database is resynced, in that order.
					BumpVersionAndClearCaches(dontSaveNow);
				}
			}

			private void BumpVersionAndClearCaches(bool dontSaveNow)
			{
				BumpVersion(dontSaveNow);
				ResetInternalCache(true);
				SynchConfigWithDatabase();
			}

			public void BumpVersion(bool dontSaveNow)
			{
				// For example, version 4 becomes 5, with new local and UTC modification dates and
				// a new random etag. The dontSaveNow flag chooses a deferred save over an
				// immediate one.
				var ver = this.ItemVersion + 1;
				if (Sioux.IsInfo) Sioux.Info($"Bumping version of queue {this.Id} to {ver}");

				m_config.SetLong("@item-version", ver);
				m_config.SetDate("@item-modified", DateTime.Now);
				m_config.SetDate("@item-modified-utc", DateTime.UtcNow);
				m_config.SetString("@item-etag", Guid.NewGuid().ToString());

				if (dontSaveNow)
				{
					Config.SaveLater();
				}
				else
				{
					Config.Save();
				}
			}

			protected void BumpVersionAndNotify(string reason, bool delayNotification = false)
			{
				// The delay flag both defers the save and is passed to the server's "queues"
				// change notification.
				this.BumpVersion(delayNotification);
				this.ResetInternalCache(true);
				this.Server.ConfigHasChanged("queues", delayNotification);
			}

			public void NotifyAssetsHaveChanged()
			{
				// Asset changes use the delayed save and delayed notification.
				BumpVersionAndNotify("AssetsChanged", delayNotification: true);
			}

			#endregion

			public void RazMonitors()
			{
				lock (this)
				{
					// Only job queues have monitors to reset. For other queues the method returns
					// before the model cache step below.
					if (!(this is JobQueue jq)) return;
					var monitor = jq.Shadow;
					if (Sioux.IsInfo) Sioux.Info("Resetting NETMON profiles for " + this.Id + " ('" + this.Name + "') ...");
					monitor?.RebootMonitor(true);
					if (Sioux.IsDebug) Sioux.Debug("Profiles RAZed for " + this.Id + " ('" + this.Name + "')");
				}

				// clears and reloads the dmo/pdl list
				var engine = this.FinishingEditor.IppAttributeComputer;
				if (engine != null)
				{
					// The cache clear and model recompute run in a background task that is not
					// awaited, so the method returns before the model is rebuilt; inside the task,
					// the clear always completes before the recompute starts.
					_ = Task.Run(async () =>
					{
						await engine.ClearModelCache(CancellationToken.None);
						await engine.ComputePrinterModel(CancellationToken.None);
					});
				}
			}

        }

}
