/*
 * Works out which pricing scheme prices a queue's job, which PMV codes pay for it and which of
 * them to use, and records statistics for jobs reported from outside the spooler.
 * GetRealCostScheme, SelectPricingScheme and SelectPmvCode each first pick a configuration node
 * (the queue's own, its group's, or the server's) and then walk XML condition nodes in document
 * order, matching filters through Context.Filters. AddExternalLog fills in missing fields of a
 * HALLogEntry, rejects duplicates, may log the user in, prices the entry, calls the before and
 * after hooks and then updates or adds the statistics row. The static AddExternalStat overloads
 * only do the duplicate check and the insert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.IO;
using Renvolia.Payment;
using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Statistics;

namespace Renvolia.Watchdoc.Queues
{
	public abstract partial class PrinterQueue : IPrinterQueue
	{

		/// <summary>
		/// Returns null when the needed group or server is missing, when no filter matches, or when
		/// the configured id is not found. With cost/use-group set, the group config is used, or
		/// the server settings if the group sets cost/use-server; both must be non-null first, else
		/// the method warns and gives up.
		/// </summary>
		internal PricingScheme GetRealCostScheme(IJob job)
		{
			ConfigNode config = m_config;

			// Even though this flag is read from the queue config, cost/use-filters and
			// cost/real-pricing are then read from whichever node is chosen here.
			if (config.GetBoolean("cost/use-group", false))
			{
				if (this.Group == null)
				{
					Sioux.Warning($"Unable to retrieve the RealCostScheme Group configuration for the job {job}");
					return null;
				}
				if (this.Group.ConfigNode.GetBoolean("cost/use-server", false) && this.Server == null)
				{
					Sioux.Warning($"Unable to retrieve the RealCostScheme Server configuration for the job {job}");
					return null;
				}

				config = this.Group.ConfigNode.GetBoolean("cost/use-server", false) ? this.Server.Settings.ConfigNode : this.Group.ConfigNode;
			}

			// Filters and the single real-pricing id are mutually exclusive: with filters on,
			// cost/real-pricing is never consulted, even when no condition matches.
			if (config.GetBoolean("cost/use-filters", false))
			{
				XmlNodeList nodes = config.SelectNodes("cost/conditions/condition");
				string filterExpression;
				string schemeId;
				foreach (XmlNode node in nodes)
				{
					filterExpression = KTL.GetAttribute(node, "filter", string.Empty);
					schemeId = KTL.GetAttribute(node, "pricing", string.Empty);
					// Conditions lacking either attribute are skipped. The first matching
					// condition in document order wins.
					if (filterExpression.Length > 0 && schemeId.Length > 0)
					{
						try
						{
							// No token is passed here, so filters see only the job and the queue.
							if (Context.Filters.Match(filterExpression, null, job, this))
							{
								if (Sioux.IsDebug && Context.Pricings.IsPricingDebug)
								{
									Sioux.Debug(string.Format("Using filtered realcost {0} for {1}", schemeId, job));
								}

								PricingScheme result = Context.Pricings[schemeId];
								if (result == null)
								{
									Sioux.Warning("The queue '" + Id + "' links to missing pricing scheme " + schemeId);
								}

								// A match ends the search even when the referenced scheme is
								// missing, so a later condition is not tried and the caller gets
								// null.
								return result;
							}}
						catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
						{
							// A non-fatal filter error only drops this condition; the loop goes on
							// to the next one. Fatal errors are not caught.
							Sioux.Warning("Execution of filter '" + filterExpression + "' on queue " + Id + " ('" + Name + "') has failed (GetRealCostScheme): [" + e.GetType().Name + "] " + e.Message);
						}
					}
				}//END FOREACH
				return null;
			}
			else
			{	//Fallback
				// Without filters, one fixed scheme id is used. An empty or absent id means no
				// real cost.
				string schemeId = config.GetString("cost/real-pricing", null);
				if (string.IsNullOrEmpty(schemeId))
				{
					return null;
				}

				PricingScheme result = Context.Pricings[schemeId];
				if (result == null)
				{
					if (Sioux.IsVerbose)
					{
						Sioux.Warning("Could not find real-cost pricing '" + schemeId + "' for queue " + Id + " ('" + Name + "')");
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Returns 0.0 when there is no job or no scheme. The optional overrides are handed
		/// straight to the scheme's evaluation.
		/// </summary>
		public double ComputeRealCost(IJob job, bool? forceMono = null, bool? forceDuplex = null, int? nbCopies = null)
		{
			if (job == null)
			{
				return 0.0;
			}

			PricingScheme scheme = GetRealCostScheme(job);
			if (scheme == null)
			{
				return 0.0;
			}

			return scheme.Evaluate(job, this, forceMono, forceDuplex, nbCopies);
		}

		/// <summary>
		/// The log entry overload resolves the scheme through the virtual OnComputeRealCost, so a
		/// derived queue can choose it differently, but evaluates it on the log entry itself.
		/// </summary>
		public double ComputeRealCost(HALLogEntry log, Token token)
		{
			if (log == null)
			{
				return 0.0;
			}

			PricingScheme scheme = OnComputeRealCost(log, token);
			if (scheme == null)
			{
				return 0.0;
			}

			return scheme.Evaluate(log);
		}

		/// <summary>
		/// Wraps the log entry and token in an ExternalJob so the same job-based filter rules used
		/// for spooled jobs apply to external entries.
		/// </summary>
		public virtual PricingScheme OnComputeRealCost(HALLogEntry log, Token token)
		{
			return GetRealCostScheme(new ExternalJob(this, log, token));
		}

		/// <summary>
		/// Same configuration resolution as GetRealCostScheme but under checkout/ keys. Returns
		/// null if paying for printing is off, no condition matches, or the matched id is unknown.
		/// </summary>
		public PricingScheme SelectPricingScheme(Token token, IJob job)
		{
			Contract.NotNull(job, "job");

			ConfigNode config = m_config;

			// use groups pricings
			if (config.GetBoolean("checkout/use-group", false))
			{
				// Example: with checkout/use-group on and the group's checkout/use-server on, a
				// queue with no server yields null and a warning rather than falling back to the
				// group config.
				if (Group == null)
				{
					Sioux.Warning(String.Format("Unable to retrieve the PricingScheme Group configuration for the job {0}", job));
					return null;
				}

				if (Group.ConfigNode.GetBoolean("checkout/use-server", false) && Server == null)
				{
					Sioux.Warning(String.Format("Unable to retrieve the PricingScheme Server configuration for the job {0}", job));
					return null;
				}

				config = Group.ConfigNode.GetBoolean("checkout/use-server", false) ? Server.Settings.ConfigNode : Group.ConfigNode;
			}

			// Read from the chosen node, so a group or server can turn payment off for the queue.
			if (!config.GetBoolean("checkout/pay-for-printing", false))
			{
				return null;
			}

			// squeeze payment
			string fixedPricingId = config.GetString("checkout/conditions/@default", "");
			// A non-empty @default pricing bypasses every condition. It is returned without
			// checking that the scheme exists.
			if (fixedPricingId.Length > 0)
			{
				if (Sioux.IsDebug && Context.Pricings.IsPricingDebug)
				{
					Sioux.Debug(String.Format("Using default pricing {0} for job {1}", fixedPricingId, job));
				}
				return Context.Pricings[fixedPricingId];
			}

			// Unlike GetRealCostScheme, the token is passed to the filters, so conditions can
			// depend on the user.
			XmlNodeList nodes = config.SelectNodes("checkout/conditions/condition");
			foreach (XmlNode node in nodes)
			{
				string filterExpression = KTL.GetAttribute(node, "filter", string.Empty);
				string pricingId = KTL.GetAttribute(node, "pricing", string.Empty);
				if (filterExpression.Length > 0 && pricingId.Length > 0)
				{
					try
					{
						if (Context.Filters.Match(filterExpression, token, job, this))
						{
							if (Sioux.IsDebug && Context.Pricings.IsPricingDebug)
							{
								Sioux.Debug(String.Format("Using filtered pricing {0} for job {1}", pricingId, job));
							}

							PricingScheme result = Context.Pricings[pricingId];
							if (result == null)
							{
								Sioux.Warning("The queue " + this.Id + " ('" + Name + "') links to missing pricing scheme " + pricingId);
							}

							return result;
						}}
					catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
					{
						Sioux.Warning("Execution of filter '" + filterExpression + "' on queue " + this.Id + " ('" + Name + "') has failed (SelectPricingScheme): [" + e.GetType().Name + "] " + e.Message);
					}
				}

			}//END FOREACH

			if (Sioux.IsDebug && Context.Pricings.IsPricingDebug)
			{
				Sioux.Debug(String.Format("No valid pricing found for job {0}", job));
			}
			return null;
		}

		/// <summary>
		/// Returns true when printing may proceed. On true, codes holds one or more codes to
		/// charge, or stays null when no code is required (no-pmv or a matching $NONE). On false,
		/// codes is null.
		/// </summary>
		public bool SelectPmvCode(Token token, IJob job, out List<PmvCode> codes)
		{
			Contract.NotNull(job, "job");

			codes = null;
			ConfigNode config = m_config;

			//use groups pricings
			if (config.GetBoolean("checkout/payments/use-group", false))
			{
				// Config resolution mirrors the pricing methods, using the checkout/payments/
				// keys.
				if (Group == null)
				{
					Sioux.Warning(String.Format("Unable to retrieve the PmvCode Group Configuration for the job {0}", job));
					return false;
				}

				if (Group.ConfigNode.GetBoolean("checkout/payments/use-server", false) && Server == null)
				{
					Sioux.Warning(String.Format("Unable to retrieve the PmvCode Server configuration for the job {0}", job));
					return false;
				}

				config = Group.ConfigNode.GetBoolean("checkout/payments/use-server", false) ? Server.Settings.ConfigNode : Group.ConfigNode;
			}

			// Disables code selection entirely; codes stays null and the job is allowed.
			if (config.GetBoolean("checkout/payments/no-pmv", false))
			{
				return true;
			}

			// squeeze payment
			string fixedCode = config.GetString("checkout/payments/@default", null);
			// A default code fixes the choice and skips all payment nodes. A missing default code
			// refuses the job.
			if (!String.IsNullOrEmpty(fixedCode))
			{
				PmvCode pmv = Context.Quotas.GetPmvCode(fixedCode, false);
				if (pmv == null)
				{
					Sioux.Warning("The queue " + this.Id + " ('" + Name + "') links to missing PMV code " + fixedCode);
					return false;
				}
				else
				{
					codes = new List<PmvCode> { pmv };
					// The backup becomes the second code only when it resolves; an unknown backup
					// is ignored without warning.
					string backupCode = config.GetString("checkout/payments/@backup", null);
					if (!String.IsNullOrEmpty(backupCode))
					{
						pmv = Context.Quotas.GetPmvCode(backupCode, false);
						if (pmv != null)
						{
							codes.Add(pmv);
						}
					}
					return true;
				}
			}

			// Taken together with each node's continue attribute: only when both are true does a
			// match keep collecting codes from later nodes instead of returning at once.
			bool forceCodeIfEmpty = config.GetBoolean("checkout/payments/continue-if-empty", false);
			XmlNodeList nodes = config.SelectNodes("checkout/payments/payment");
			foreach (XmlNode node in nodes)
			{
				string filterExpression = KTL.GetAttribute(node, "filter", string.Empty);
				string code = KTL.GetAttribute(node, "pmv", string.Empty);
				// Example: continue-if-empty on, nodes A (continue) and B both match: codes
				// becomes [A, B]. With continue-if-empty off, the result is [A] only.
				bool @continue = KTL.GetAttributeBool(node, "continue", false);
				if (!String.IsNullOrEmpty(filterExpression) && !String.IsNullOrEmpty(code))
				{
					try
					{
						if (Context.Filters.Match(filterExpression, token, job, this))
						{
							// The $NONE keyword returns success immediately. Codes gathered from
							// earlier continuing nodes are kept.
							if (code == "$NONE")
							{
								return true;
							}
							PmvCode pmv = Context.Quotas.GetPmvCode(code, false);
							if (pmv != null)
							{
								if (Sioux.IsDebug && Context.Bank.IsDebugPMV)
								{
									Sioux.Debug(string.Format("Using filtered PMV '{0}' for job {1}", pmv.Name, job));
								}
								if (codes == null)
								{
									codes = new List<PmvCode>();
								}
								codes.Add(pmv);
								if (forceCodeIfEmpty && @continue)
								{
									continue;
								}
								return true;
							}
							// An unknown code on a matching node only warns; the loop goes on, so
							// a later node can still supply a code.
							Sioux.Warning("The queue '" + Id + "' links to missing PMV code " + code);
						}}
					catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
					{
						Sioux.Warning("Execution of filter '" + filterExpression + "' on queue " + this.Id + " ('" + Name + "') has failed (SelectPmvCode): [" + e.GetType().Name + "] " + e.Message);
					}
				}
			}
			// Reached when the loop ends without returning, including after continuing matches.
			if (codes != null && codes.Count > 0)
			{
				return true;
			}
			// With no usable code, the job passes only if multiple-bypass is set.
			codes = null;
			return config.GetBoolean("checkout/payments/multiple-bypass", false);
		}

		/// <summary>
		/// Returns the first code whose account can cover minimumAmount, or the first code of the
		/// list when none can or when the bank is not ready.
		/// </summary>
		[Obsolete("This method is really slow with 2 or more PMV codes! Needs refactoring!!!")]
		public PmvCode GetFirstUsablePmvCode(Token token, List<PmvCode> codes, double minimumAmount)
		{
			Contract.NotNull(token, "token");

			// A single code is returned without any account check.
			if (codes == null || codes.Count == 0)
			{
				return null;
			}
			if (codes.Count == 1)
			{
				return codes[0];
			}

			if (!Context.Bank.IsReady)
			{
				return codes[0];
			}

			foreach (PmvCode code in codes)
			{
				if (code != null)
				{
					IPmvAccount pmv = Context.Quotas.GetUserAccountByCode(code, token);
					// Accounts that are missing, empty or locked are skipped.
					if (pmv != null && !pmv.IsEmpty && !pmv.IsLocked)
					{
						// Written as a negation so a zero, negative or NaN minimum accepts the
						// account without simulating a debit. Example: codes [A, B], minimum 2.5,
						// A empty, B's simulated debit succeeds: B is returned.
						if (!(minimumAmount > 0.0))
						{
							return code;
						}
						else if (pmv.SimulateDebit(minimumAmount) == TransactionErrorCode.Success)
						{
							return code;
						}
					}
				}
			}

			return codes[0];
		}

		/// <summary>
		/// The context is used without a null check. Exceptions from the duplicate check are logged
		/// and the entry is dropped; exceptions from the insert itself propagate to the caller.
		/// </summary>
		public static void AddExternalStat(WatchdocContext context, HALLogEntry entry)
		{
			Contract.NotNull(entry, "entry");

			try
			{
				// The spooler id takes part in the lookup only for entries with no SpoolerSource,
				// defaulting to 0. Example: empty source and null SpoolerId gives 0; any source
				// gives null, so only the key is used.
				int? id = String.IsNullOrEmpty(entry.SpoolerSource) ? entry.SpoolerId ?? 0 : default(int?);
				long oldId = context.Statistics.DocumentFindOperation(id, entry.Key);
				if (oldId != 0L)
				{ //found an existing job with the same FileName
					if (Sioux.IsDebug)
					{
						Sioux.Debug("Log entry " + entry.JobId + " discarded on queue " + entry.Queue + " (duplicate)");
					}
					return;
				}
			}
			catch (Exception e)
			{
				Sioux.Error(String.Format("Failed to check log entry {0} ({1} pages) on queue {2}: [{3}] {4}",
					entry.JobId, entry.Pages, entry.Queue, e.GetType().Name, e.Message));
				return;
			}

			context.Statistics.DocumentAddExternal(entry);
		}

		/// <summary>
		/// Same as the two-argument overload, but attaches the given roles to the new row when the
		/// insert returns a positive id.
		/// </summary>
		public static void AddExternalStat(WatchdocContext context, HALLogEntry entry, string[] role)
		{
			long id;
			try
			{
				int? tmp = String.IsNullOrEmpty(entry.SpoolerSource) ? entry.SpoolerId ?? 0 : default(int?);
				long oldId = context.Statistics.DocumentFindOperation(tmp, entry.Key);
				if (oldId != 0L)
				{ //found an existing job with the same FileName
					if (Sioux.IsDebug)
					{
						Sioux.Debug("Log entry " + entry.JobId + " discarded on queue " + entry.Queue + " (duplicate)");
					}
					return;
				}
			}
			catch (Exception e)
			{
				Sioux.Error(String.Format("Failed to check log entry {0} ({1} pages) on queue {2}: [{3}] {4}",
					entry.JobId, entry.Pages, entry.Queue, e.GetType().Name, e.Message));
				return;
			}

			id = context.Statistics.DocumentAddExternal(entry);
			if (id > 0L)
			{
				context.Statistics.DocumentAddRoles(id, role);
			}
		}

		/// <summary>
		/// Store a new statistics entry for a job that was not spooled by Watchdoc
		/// </summary>
		/// <param name="entry">Entry that need to be registered in the queue's stats</param>
		public void AddExternalLog(HALLogEntry entry)
		{
			// Without a token, AddExternalLog may log the user in itself.
			AddExternalLog(entry, (Token) null);
		}

		/// <summary>
		/// Store a new statistics entry for a job that was not spooled by Watchdoc
		/// </summary>
		/// <param name="entry">Entry that need to be registered in the queue's stats</param>
		/// <param name="ct">Cancellation Token</param>
		/// <returns>Unique document identifier, or -1 if it was not</returns>
		public Task<long> AddExternalLogAsync(HALLogEntry entry, Token token, CancellationToken ct)
		{
			Contract.NotNull(entry, "entry");
			// Checked before and inside the task, so a token already cancelled throws
			// synchronously and a cancellation while queued stops the work before it starts.
			ct.ThrowIfCancellationRequested();

			return Task.Run(
				() =>
				{
					ct.ThrowIfCancellationRequested();
					return AddExternalLog(entry, token);
				}, ct);
		}

		/// <summary>
		/// Store a new statistics entry for a job that was not spooled by Watchdoc
		/// </summary>
		/// <param name="entry">Entry that need to be registered in the queue's stats</param>
		/// <param name="token"></param>
		/// <returns>Unique document identifier, or -1 if it was not</returns>
		public long AddExternalLog(HALLogEntry entry, Token token)
		{
			// Returns -1 for empty entries, statistics not ready, duplicates, a failed duplicate
			// check or a failed store. The entry is changed in place throughout, so callers see
			// the filled-in values.
			Contract.NotNull(entry, "entry");
			if (entry.Pages == 0)
			{
				return -1L; // empty entry
			}

			if (!Context.Statistics.IsReady)
			{
				return -1L;
			}
			// The entry is always attributed to this queue, overwriting any queue it carried.
			entry.Queue = Id;
			if (String.IsNullOrEmpty(entry.Printer))
			{
				entry.Printer = Name;
			}
			JobType type;
			// Only print jobs (or untyped ones) are reclassified. The title filter may rewrite the
			// title and sets the job type, which becomes the type keyword.
			if (String.IsNullOrEmpty(entry.Type) || entry.Type == "print")
			{
				if (!String.IsNullOrEmpty(entry.Title))
				{
					entry.Title = JobTitleFilter.Filter(entry.Title, entry.Application, out type);
					entry.Type = JobTitleFilter.JobTypeToKeyword(type);
				}
				else
				{
					entry.Type = JobTitleFilter.JobTypeToKeyword(JobType.Print);
				}

				if (String.IsNullOrEmpty(entry.Domain))
				{
					entry.Domain = Context.Directories.DefaultDirectory;
				}
			}

			// Keeps IsCompleted consistent with the status: it ends true exactly when the status
			// is not one of CompletingIncomplete, AnnulingIncomplete, Deleted or AlreadyCopied.
			if (entry.IsCompleted)
			{
				if (entry.Status == DocumentStatusCode.CompletingIncomplete || entry.Status == DocumentStatusCode.AnnulingIncomplete || entry.Status == DocumentStatusCode.Deleted || entry.Status == DocumentStatusCode.AlreadyCopied)
				{ //When IsCompleted flag is FALSE, status MUST BE an... uncompleted status
					entry.IsCompleted = false;
					if (Sioux.IsWarning)
					{
						Sioux.Warning(String.Format("Silently fixed 'IsCompleted' flag to FALSE for log entry of Job[{0}] of type {1} on queue {2} in status {3}. Please investigate!", entry.JobId, entry.Type, entry.Queue, entry.Status));
					}
				}
			}
			else
			{ //When IsCompleted flag is TRUE, status MUST NOT BE an... uncompleted status
				if (entry.Status != DocumentStatusCode.CompletingIncomplete && entry.Status != DocumentStatusCode.AnnulingIncomplete && entry.Status != DocumentStatusCode.Deleted && entry.Status != DocumentStatusCode.AlreadyCopied)
				{
					entry.IsCompleted = true;
					if (Sioux.IsWarning)
					{
						Sioux.Warning(String.Format("Silently fixed 'IsCompleted' flag to TRUE for log entry of Job[{0}] of type {1} on queue {2} in status {3}. Please investigate!", entry.JobId, entry.Type, entry.Queue, entry.Status));
					}
				}
			}

			// Builds a replacement title from localized labels. Example: type "print", JobId 12, 3
			// pages, black and white, media "A4" gives "<print label> #12 3p <bw label> A4". Runs
			// after the type is settled because the type feeds the label.
			if (String.IsNullOrEmpty(entry.Title) || IsObfuscateTitle)
			{
				WmlLanguagePack pack = WmlMessages.CurrentApplication.GetLanguagePack(null, false);
				entry.Title = String.Format("{0} #{1} {2}p {3} {4}",
							pack.GetMessage("stats/types/" + entry.Type.ToLowerInvariant(), entry.Type),
							entry.JobId,
							entry.Pages,
							pack.GetMessage("stats/colors/" + (entry.IsColor ? "color" : "bw")),
							entry.Media
					  );
			}

			// The key must be set before the duplicate check below, which looks rows up by it. The
			// legacy key uses the title, so it is built after the title is final.
			if (String.IsNullOrEmpty(entry.Key))
			{
				if (String.IsNullOrEmpty(entry.SpoolerSource))
				{
					entry.Key = Job.GenerateLegacyJobKey("KEY", entry.SpoolerId ?? 0, entry.Size, entry.Date, entry.Title);
				}
				else
				{
					entry.Key = Job.GenerateJobKey(entry.JobId);
				}
			}

			int? id;
			try
			{
				// Same id rule as AddExternalStat: the spooler id is used only when there is no
				// SpoolerSource.
				id = String.IsNullOrEmpty(entry.SpoolerSource) ? entry.SpoolerId ?? 0 : default(int?);
				long oldId = Context.Statistics.DocumentFindOperation(id, entry.Key);
				if (oldId != 0L)
				{ //found an existing job with the same FileName
					if (Sioux.IsDebug)
					{
						Sioux.Debug("Log entry " + entry.JobId + " discarded on queue " + Id + " (duplicate)");
					}
					return -1L;
				}
			}
			catch (Exception e)
			{
				Sioux.Error(String.Format("Failed to check log entry {0} ({1} pages) on queue {2}: [{3}] {4}",
					entry.JobId, entry.Pages, Id, e.GetType().Name, e.Message));
				return -1L;
			}

			// Group and site are stamped only after the duplicate check, so discarded entries are
			// left without them.
			entry.QueueGroup = GroupId;
			entry.QueueSite = ServerId;

			// A zero surface is derived from logical pages times the per-page surface of the
			// media, truncated to int, with A4 assumed when the media is unknown.
			if (entry.Surface == 0)
			{
				if (String.IsNullOrEmpty(entry.Media))
				{
					entry.Media = "A4";
				}
				entry.Surface = (int)(entry.LogicalPages * PageFormat.GetSurfaceFromName(entry.Media));
			}

			if (!String.IsNullOrEmpty(entry.User) && String.IsNullOrEmpty(entry.Domain))
			{
				entry.Domain = Context.Directories.DefaultDirectory;
			}

			//workaround for products that are not executing the login during spool
			if (token == null && !entry.LoginTrusted && !String.IsNullOrEmpty(entry.Domain) && !String.IsNullOrEmpty(entry.User))
			{
				// The login runs only when the domain resolves to a known directory; otherwise the
				// entry keeps its names as given.
				UserDirectory userDirectory = Context.Directories.GetDirectory(entry.Domain, false);
				if (userDirectory != null)
				{
					// The token created here replaces the null argument and is used later for role
					// storage and by the hooks.
					token = Token.Create();
					long chrono = HiPerfTimer.Ticks;

					try
					{
						if (Context.Authentication.Login(token, LoginOptions.Default, entry.User, entry.Domain, null))
						{
							if (!String.IsNullOrEmpty(token.FullName))
							{
								entry.FullName = token.FullName;
							}
							entry.Domain = token.Domain;
							entry.User = token.Name;
							if (!String.IsNullOrEmpty(token.Code) && String.IsNullOrEmpty(entry.Code))
							{
								entry.Code = token.Code;
							}
						}
						else
						{
							// On a refused login the full name is prefixed with "?" and the token
							// becomes anonymous, so roles stored later are those of the anonymous
							// account.
							Sioux.Warning("Login failed for " + entry.Domain + "\\" + entry.User);
							entry.FullName = "?" + (!String.IsNullOrEmpty(entry.FullName) ? entry.FullName : entry.Domain + "\\" + entry.User);
							token.IsAnonymous = true;
							token.Account = "NULL:\\ANONYMOUS";
							token.Domain = "";
							token.Name = "anonymous";
						}
					}
					catch (Exception e)
					{
						// On an exception the name is marked the same way, but the token keeps
						// whatever state the failed login left.
						Sioux.Warning("Login failure on " + this.Id + " for " + entry.Domain + "\\" + entry.User + " : " + e.Message);
						entry.FullName = "?" + (!String.IsNullOrEmpty(entry.FullName) ? entry.FullName : entry.Domain + "\\" + entry.User);
					}

					// Timed so that logins taking over a second are reported.
					chrono = HiPerfTimer.Ticks - chrono;
					TimeSpan timeSpan = HiPerfTimer.GetDuration(chrono);
					if (timeSpan.TotalSeconds > 1.0)
					{
						Sioux.Warning("External user login Freeze (" + HiPerfTimer.FormatDurationSec(chrono, 1) + ") for " + entry.Domain + "\\" + entry.User + " !");
					}
				}
			}
			// Defaults applied whether or not a login happened. Full name falls back to the
			// token's, then a name made from the user, then the station, then "Anonymous".
			if (String.IsNullOrEmpty(entry.User))
			{
				entry.User = "anonymous";
			}
			if (String.IsNullOrEmpty(entry.Domain))
			{
				entry.Domain = Context.Directories.DefaultDirectory;
			}
			if (String.IsNullOrEmpty(entry.FullName))
			{
				if (!String.IsNullOrEmpty(token?.FullName))
				{
					entry.FullName = token.FullName;
				}
				else if (!String.IsNullOrEmpty(entry.User))
				{
					entry.FullName = KTL.FullNamize(entry.User);
				}
				else if (!String.IsNullOrEmpty(entry.Station))
				{
					entry.FullName = entry.Station;
				}
				else
				{
					entry.FullName = "Anonymous";
				}
			}

			// Resolves a station given only by name into its IP and DNS name; the Station field is
			// replaced with the DNS form.
			if (String.IsNullOrEmpty(entry.StationIP) && !String.IsNullOrEmpty(entry.Station))
			{
				Station station = Context.AcquireStation(entry.Station, null);
				entry.StationIP = station.IP;
				entry.Station = station.DNS;
			}

			// The reverse case: only an IP is known, so the DNS name is looked up from it.
			if (String.IsNullOrEmpty(entry.Station) && !String.IsNullOrEmpty(entry.StationIP))
			{
				Station station = Context.AcquireStation(entry.StationIP, null);
				entry.Station = station.DNS;
			}

			// The date falls back to DateUnblocked, then Operation, then the current local time.
			if (entry.Date == DateTime.MinValue)
			{
				if (entry.DateUnblocked != DateTime.MinValue)
				{
					entry.Date = entry.DateUnblocked;
				}
				else if (entry.Operation != DateTime.MinValue)
				{
					entry.Date = entry.Operation;
				}
				else
				{
					entry.Date = DateTime.Now;
				}
			}

			// A minimum created date is stored as null. A missing operation date takes the final
			// Date, so both are always set from here on.
			if (entry.DateCreated == DateTime.MinValue)
			{
				entry.DateCreated = null;
			}
			if (entry.Operation == DateTime.MinValue)
			{
				entry.Operation = entry.Date;
			}

			// The before hook runs ahead of pricing, so anything it sets on the entry, including
			// RealCost, is seen by the cost step.
			AddExternalLogBefore(entry, token);
			// A positive cost already on the entry is kept. A failure to price is logged and
			// leaves the entry stored with its current cost.
			if (entry.RealCost <= 0.0)
			{
				try
				{
					entry.RealCost = ComputeRealCost(entry, token);
				}
				catch (Exception e)
				{
					Sioux.Warning(String.Format("Failed to compute real cost for log entry {0} ({1} pages) on queue {2}: [{3}] {4}", entry.JobId, entry.Pages, Id, e.GetType().Name, e.Message));
				}
			}

			try
			{
				// The after hook's failure is logged but does not stop the entry from being
				// stored; only a returned transaction's id is recorded.
				IPaymentTransaction paymentTransaction = AddExternalLogAfter(entry, token);
				if (paymentTransaction != null)
				{
					entry.TransactionId = paymentTransaction.Id;
				}
			}
			catch (Exception e)
			{
				Sioux.Error(String.Format("Failed to do externalLogAfter fo {0} ({1} pages) on queue {2}: [{3}] {4}", entry.JobId, entry.Pages, Id, e.GetType().Name, e.Message));
			}

			try
			{
				long docId = -1;
				// An entry with a UID is first offered as an update. A negative result means no
				// update was done, and it falls through to an insert.
				if (!String.IsNullOrEmpty(entry.UID))
				{ //analyzes deletion and updats entry
					docId = Context.Statistics.DocumentUpdateExternal(entry);
				}

				if (docId < 0)
				{//new entry or disk full encountered
					docId = Context.Statistics.DocumentAddExternal(entry);

					try
					{
						// Roles are stored only for new rows with a positive id and a token. A
						// role failure is logged without undoing the insert.
						if (token != null && docId > 0L)
						{
							Context.Statistics.DocumentAddRoles(docId, token);
						}
					}
					catch (Exception e)
					{
						Sioux.Error(String.Format("Failed to store user role for entry {0} ({1} pages) on queue {2}: [{3}] {4}", entry.JobId, entry.Pages, Id, e.GetType().Name, e.Message));
					}

					if (Sioux.IsInfo)
					{
						Sioux.Info(String.Format("Log entry #{0} [title={1};type={2};pg={3};sz={4};prn={5};{6}) added on {7} for user {8}\\{9}",
							entry.JobId,
							entry.Title,
							entry.Type,
							entry.Pages,
							entry.Size,
							entry.Printer,
							entry.Status,
							Id,
							entry.Domain,
							entry.User));
					}
				}

				// The id from the update or the insert. Any exception from either ends in -1
				// below.
				return docId;
			}
			catch (Exception e)
			{
				Sioux.Error(String.Format("Failed to store log entry {0} ({1} pages) on queue {2}: [{3}] {4}",
					entry.JobId, entry.Pages, Id, e.GetType().Name, e.Message));
			}

			return -1L;
		}
	}
}
