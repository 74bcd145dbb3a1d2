/*
 * Applies finishing changes to a print spool by running groups of expert-system rules and writing
 * the byte edits those rules produce. An EditSpool call copies the job's useful metadata into a
 * JSON object. It walks the requested finishing modifications, setting "spooledition.*" values and
 * collecting rule ids, then runs them through a runner borrowed from a shared worker pool. When
 * queue parameters are given, a second pass runs the conversion rules with tokens chosen from a
 * per-queue configuration. Edits from every pass are ordered, checked for overlap and written with
 * a running offset shift; the metadata object carries updated page offsets from one pass to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.ExpertSystem;
using Renvolia.FinishingEdition.SpoolEdition.ExpertSystemTypes;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Json;
using Renvolia.SpoolEditing.SpoolEdition;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL;
using NodaTime;

namespace Renvolia.FinishingEdition.SpoolEdition
{
	public class SpoolEditor : IDisposable
	{
		#region Static

		private static readonly SiouxSink Sioux = new SiouxSink("SplEdit", "SpoolEditor");
		/// <summary>
		/// The %data% prefix is resolved by PathEnv.MapPath in the constructor before the file is
		/// checked and parsed.
		/// </summary>
		public const string SPOOL_CONVERSION_FILE_PATH = "%data%\\SpoolConversionConfig.json";
		/// <summary>
		/// Passed as both size arguments of the worker pool, so at most this many runners are
		/// created.
		/// </summary>
		public static readonly int DefaultMaxNbWorkers = 32;


		#endregion

		#region Properties

		/// <summary>
		/// Keyed by queue id, model or brand, which FindConfig tries in that order. It is static,
		/// so it is shared by all instances and replaced by each constructor.
		/// </summary>
		public static Dictionary<string, SpoolEditorConfig> SpoolConversionConfig { get; private set; }


		/// <summary>
		/// A runner is taken from this pool for each rule pass in RunAndEditSpool and goes back
		/// when the borrowed handle is disposed.
		/// </summary>
		public AsyncWorkerPool<SpoolEditionRunner> WorkerPool { get; }


		/// <summary>
		/// Built from the combined rules of every group; runners resolve rule ids through its
		/// GetRule.
		/// </summary>
		public RulesManager RulesManager { get; }


		public IClock Clock { get; }


		/// <summary>
		/// Each group property stores only rule ids; RulesManager.GetGraph turns a list of ids into
		/// the graph a runner executes.
		/// </summary>
		public List<string> ToDuplexLongEdgeRules { get; }


		public List<string> ToDuplexShortEdgeRules { get; }


		public List<string> ToSimplexRules { get; }


		public List<string> ToMonoRules { get; }


		public List<string> ChangeCopiesRules { get; }


		public List<string> DeletePagesRules { get; }


		public List<string> ChangeComputerNameRules { get; }


		public List<string> ChangeJobNameRules { get; }


		public List<string> ChangeUserNameRules { get; }


		public List<string> AddJobTokenRules { get; }


		public List<string> ChangeBillingCodeRules { get; }


		public List<string> ConvertSpoolRules { get; }


		#endregion

		#region Constructor

		/// <summary>
		/// Each group left null falls back to its default set from SpoolEditionRules, so the
		/// parameters only need to be passed to override a group.
		/// </summary>
		public SpoolEditor(List<SpoolEditionRule> toDuplexLongEdgeRules = null,
						   List<SpoolEditionRule> toDuplexShortEdgeRules = null,
						   List<SpoolEditionRule> toSimplexRules = null, List<SpoolEditionRule> toMonoRules = null,
						   List<SpoolEditionRule> changeCopiesRules = null, List<SpoolEditionRule> deletePagesRules = null,
						   List<SpoolEditionRule> changeComputerNameRules = null, List<SpoolEditionRule> changeJobNameRules = null,
						   List<SpoolEditionRule> changeUserNameRules = null, List<SpoolEditionRule> addJobTokenRules = null,
						   List<SpoolEditionRule> changeBillingCodeRules = null, List<SpoolEditionRule> convertSpoolRules = null,
						   IClock clock = null)
		{
			this.Clock = clock ?? SystemClock.Instance;

			// Both duplex groups start with the shared ToDuplex rules, so those rules appear twice
			// in the combined list; Distinct at RulesManager creation drops the repeats by the
			// rule type's equality.
			toDuplexLongEdgeRules = toDuplexLongEdgeRules ?? (SpoolEditionRules.ToDuplexRules.GetRules().Concat(SpoolEditionRules.ToDuplexLongEdgeRules.GetRules()).ToList()) ?? new List<SpoolEditionRule>();
			toDuplexShortEdgeRules = toDuplexShortEdgeRules ?? (SpoolEditionRules.ToDuplexRules.GetRules().Concat(SpoolEditionRules.ToDuplexShortEdgeRules.GetRules()).ToList()) ?? new List<SpoolEditionRule>();
			toSimplexRules = toSimplexRules ?? SpoolEditionRules.ToSimplexRules.GetRules() ?? new List<SpoolEditionRule>();
			toMonoRules = toMonoRules ?? SpoolEditionRules.ToMonoRules.GetRules() ?? new List<SpoolEditionRule>();
			changeCopiesRules = changeCopiesRules ?? SpoolEditionRules.ChangeCopiesRules.GetRules() ?? new List<SpoolEditionRule>();
			deletePagesRules = deletePagesRules ?? SpoolEditionRules.DeletePagesRules.GetRules() ?? new List<SpoolEditionRule>();
			changeComputerNameRules = changeComputerNameRules ?? SpoolEditionRules.ChangeComputerNameRules.GetRules() ?? new List<SpoolEditionRule>();
			changeJobNameRules = changeJobNameRules ?? SpoolEditionRules.ChangeJobNameRules.GetRules() ?? new List<SpoolEditionRule>();
			changeUserNameRules = changeUserNameRules ?? SpoolEditionRules.ChangeUserNameRules.GetRules() ?? new List<SpoolEditionRule>();
			addJobTokenRules = addJobTokenRules ?? SpoolEditionRules.AddJobTokenRules.GetRules() ?? new List<SpoolEditionRule>();
			changeBillingCodeRules = changeBillingCodeRules ?? SpoolEditionRules.ChangeBillingCodeRules.GetRules() ?? new List<SpoolEditionRule>();
			convertSpoolRules = convertSpoolRules ?? SpoolEditionRules.ConvertSpoolRules.GetRules() ?? new List<SpoolEditionRule>();

			//Why ToList? the problem is the lazy call to doGetRules() in GetRules extension method: it is calculated when it's first accessed but if doGetRulesoGet calls referenced variables
			// and the content of referenced vairiables are modified later then doGetRules is lazy called with new the modifed content. I don't want this to happen because lazy init most
			// occurs in constructor, so here it is forced.

			ToDuplexLongEdgeRules = toDuplexLongEdgeRules.ToList(r => r.Id);
			ToDuplexShortEdgeRules = toDuplexShortEdgeRules.ToList(r => r.Id);
			ToMonoRules = toMonoRules.ToList(r => r.Id);
			ToSimplexRules = toSimplexRules.ToList(r => r.Id);
			ChangeCopiesRules = changeCopiesRules.ToList(r => r.Id);
			DeletePagesRules = deletePagesRules.ToList(r => r.Id);
			ChangeComputerNameRules = changeComputerNameRules.ToList(r => r.Id);
			ChangeJobNameRules = changeJobNameRules.ToList(r => r.Id);
			ChangeUserNameRules = changeUserNameRules.ToList(r => r.Id);
			AddJobTokenRules = addJobTokenRules.ToList(r => r.Id);
			ChangeBillingCodeRules = changeBillingCodeRules.ToList(r => r.Id);
			ConvertSpoolRules = convertSpoolRules.ToList(r => r.Id);

			// Every group feeds one combined list so a single RulesManager can resolve any id from
			// any group.
			var rules = new List<ExpertSystemRule>();
			rules.AddRange(toDuplexLongEdgeRules);
			rules.AddRange(toDuplexShortEdgeRules);
			rules.AddRange(toSimplexRules);
			rules.AddRange(toMonoRules);
			rules.AddRange(changeCopiesRules);
			rules.AddRange(deletePagesRules);
			rules.AddRange(addJobTokenRules);
			rules.AddRange(changeComputerNameRules);
			rules.AddRange(changeJobNameRules);
			rules.AddRange(changeUserNameRules);
			rules.AddRange(changeBillingCodeRules);
			rules.AddRange(convertSpoolRules);

			var rManager = new RulesManager(rules.Distinct());
			// Each new runner gets a fresh GUID string as its name, the manager's rule lookup and
			// the editor's clock.
			this.WorkerPool = new AsyncWorkerPool<SpoolEditionRunner>(DefaultMaxNbWorkers, DefaultMaxNbWorkers, () => new SpoolEditionRunner(Guid.NewGuid().ToString(), rManager.GetRule, this.Clock));
			this.RulesManager = rManager;

			var configFilePath = PathEnv.MapPath(SPOOL_CONVERSION_FILE_PATH);
			// The parsed file must be an object whose keys are queue ids, models or brands and
			// whose values are SpoolEditorConfig entries.
			if (System.IO.File.Exists(configFilePath))
			{
				var jConfig = CrystalJson.ParseFrom(configFilePath);
				SpoolConversionConfig = jConfig?.As<Dictionary<string, SpoolEditorConfig>>();
			}
			else
			{
				// With no file, an empty dictionary is installed, so FindConfig matches nothing
				// and no conversion tokens are added.
				if (Sioux.IsError)
				{
					Sioux.Error($"Spool Conversion Config file was not found at expected location: '{configFilePath}'");
				}

				SpoolConversionConfig = new Dictionary<string, SpoolEditorConfig>();
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Turns the ticket into a list of modifications with GetFinishingOptions, using the job
		/// and the desired configuration, then delegates.
		/// </summary>
		public Task<SerializableNWE> EditSpool(JobDocument job, JobFinishingOptions ticket, Func<NoWriteEditableFile> getEditableFile, DesiredJobConfiguration jobConfig, ConversionQueueParameters queueParams, CancellationToken ct)
		{
			Contract.NotNull(job, nameof(job));
			Contract.NotNull(ticket, nameof(ticket));
			Contract.NotNull(getEditableFile, nameof(getEditableFile));

			return this.EditSpool(job, ticket.GetFinishingOptions(job, jobConfig), getEditableFile, queueParams, ct);
		}

		/// <summary>
		/// The editable file comes from the factory and is disposed only after the edit has
		/// finished and the serializable result has been built.
		/// </summary>
		public async Task<SerializableNWE> EditSpool(JobDocument job, IList<FinishingModification> finishingOptions, Func<NoWriteEditableFile> getEditableFile, ConversionQueueParameters queueParams, CancellationToken ct)
		{
			Contract.NotNull(job, nameof(job));
			Contract.NotNull(finishingOptions, nameof(finishingOptions));
			Contract.NotNull(getEditableFile, nameof(getEditableFile));

			using (var editable = getEditableFile())
			{
				return await this.EditSpool(editable, job, finishingOptions, queueParams, ct);
			}
		}

		/// <summary>
		/// Main entry point: collects rule ids per modification, runs them in one pass, then
		/// optionally runs a conversion pass, and returns the edited spool in serializable form.
		/// </summary>
		public async Task<SerializableNWE> EditSpool(NoWriteEditableFile spool, JobDocument job, IList<FinishingModification> finishingOptions, ConversionQueueParameters queueParams, CancellationToken ct)
		{
			Contract.NotNull(spool, nameof(spool));
			Contract.NotNull(job, nameof(job));
			Contract.NotNull(finishingOptions, nameof(finishingOptions));

			// The rules read this object as their facts; the switch below adds "spooledition.*"
			// inputs to it, and RunAndEditSpool writes updated page offsets back into it.
			var jobMetas = ExtractUsefullMetas(job);

			// toMono and plexing record what was actually requested, so the conversion pass can
			// describe the job's resulting color and plex mode.
			var toMono = false;
			FinishingOption? plexing = null;
			var rulesIds = new List<string>();

			foreach (var finishingModif in finishingOptions)
			{
				switch (finishingModif.Type)
				{
					case FinishingOption.DeletePages:
						// Page deletion runs in its own pass at once rather than joining rulesIds.
						// Its new page stack offsets are written back into jobMetas, so later
						// passes work on the shifted positions.
						jobMetas.Set("spooledition.pagestodelete", finishingModif.PageNumbers);
						await this.RunAndEditSpool(spool, jobMetas, this.DeletePagesRules, ct);
						break;

					case FinishingOption.ToDuplexLongEdge:
						// A duplex landscape job already counts as long edge (see the default at
						// the conversion step), so rules are added unless that is the current
						// state. Example: duplex and landscape means no rules and plexing stays
						// null.
						if (!job.Duplex || !job.DefaultFormat.IsLandscape)
						{
							rulesIds.AddRange(this.ToDuplexLongEdgeRules);
							// If several plex options are requested, all their rule ids are
							// collected but plexing keeps the last one.
							plexing = FinishingOption.ToDuplexLongEdge;
						}

						break;

					case FinishingOption.ToDuplexShortEdge:
						// Mirror of the long-edge case: a duplex portrait job already counts as
						// short edge and is left alone.
						if (!job.Duplex || job.DefaultFormat.IsLandscape)
						{
							rulesIds.AddRange(this.ToDuplexShortEdgeRules);
							plexing = FinishingOption.ToDuplexShortEdge;
						}

						break;

					case FinishingOption.ToSimplex:
						// Only a job that is currently duplex needs the simplex rules.
						if (job.Duplex)
						{
							rulesIds.AddRange(this.ToSimplexRules);
							plexing = FinishingOption.ToSimplex;
						}

						break;

					case FinishingOption.ToMono:
						// Mono rules run only when color was detected; toMono stays false
						// otherwise.
						if (job.ColorFound)
						{
							rulesIds.AddRange(this.ToMonoRules);
							toMono = true;
						}

						break;

					case FinishingOption.ChangeCopies:
						// Copies, computer name, job name, user name and billing code follow the
						// same pattern: rules and their "spooledition.*" input are added only when
						// the requested value differs from the job's current value.
						if (job.NbCopies != finishingModif.NbCopies)
						{
							rulesIds.AddRange(this.ChangeCopiesRules);
							jobMetas["spooledition.nbcopies"] = finishingModif.NbCopies;
						}

						break;

					case FinishingOption.AddJobToken:
						// The job token is added unconditionally, since there is no existing value
						// to compare against.
						rulesIds.AddRange(this.AddJobTokenRules);
						jobMetas["spooledition.jobtoken"] = finishingModif.JobToken;
						break;

					case FinishingOption.ChangeComputerName:
						if (job.Station != finishingModif.ComputerName)
						{
							rulesIds.AddRange(this.ChangeComputerNameRules);
							jobMetas["spooledition.computername"] = finishingModif.ComputerName;
						}
						
						break;

					case FinishingOption.ChangeJobName:
						if (job.Title != finishingModif.JobName)
						{
							rulesIds.AddRange(this.ChangeJobNameRules);
							jobMetas["spooledition.jobname"] = finishingModif.JobName;
						}

						break;

					case FinishingOption.ChangeUserName:
						if (job.UserName != finishingModif.UserName)
						{
							rulesIds.AddRange(this.ChangeUserNameRules);
							jobMetas["spooledition.username"] = finishingModif.UserName;
							// The password is passed along only when the user name actually
							// changes.
							jobMetas["spooledition.password"] = finishingModif.Password;
						}

						break;

					case FinishingOption.ChangeBillingCode:
						if (job.Code != finishingModif.BillingCode)
						{
							rulesIds.AddRange(this.ChangeBillingCodeRules);
							jobMetas["spooledition.billingcode"] = finishingModif.BillingCode;
						}

						break;
				}
			}

			// One pass applies every collected rule group together, after any page deletion.
			await this.RunAndEditSpool(spool, jobMetas, rulesIds, ct);

			// The conversion pass runs only when queue parameters are supplied.
			if (queueParams != null)
			{
				// This points at the stored conversion id list itself.
				rulesIds = this.ConvertSpoolRules;
				// Mono if mono was requested or no color was found; otherwise Color.
				jobMetas["spooledition.jobiscolor"] = toMono ? "Mono" : job.ColorFound ? "Color" : "Mono";
				// Without a requested plex change, the current state is used: duplex landscape
				// gives long edge, duplex portrait gives short edge, and simplex otherwise.
				jobMetas["spooledition.jobplexingmode"] = JsonValue.FromValue(plexing ?? (job.Duplex ? job.DefaultFormat.IsLandscape ? FinishingOption.ToDuplexLongEdge : FinishingOption.ToDuplexShortEdge : FinishingOption.ToSimplex));
				AddConversionTokens(queueParams, toMono, plexing, job, jobMetas);

				await this.RunAndEditSpool(spool, jobMetas, rulesIds, ct);
			}

			return spool.ToSerializable();
		}

		/// <summary>
		/// Borrows a runner, binds it to the spool, builds the graph for the given ids from the
		/// current metadata and runs it. It then collects the SpoolEditionParams found under the
		/// keys the runner reports as calculated.
		/// </summary>
		private async Task RunAndEditSpool(NoWriteEditableFile spool, JsonObject jobMetas, List<string> ruleIds, CancellationToken ct)
		{
			Contract.NotNull(spool, nameof(spool));
			Contract.NotNull(jobMetas, nameof(jobMetas));
			Contract.NotNull(ruleIds, nameof(ruleIds));

			// Waits for a free runner, honoring the cancellation token; disposing the handle
			// returns the runner to the pool.
			using (var runnerDisposable = await this.WorkerPool.TakeAsync(ct))
			{
				var runner = runnerDisposable.Value;

				runner.SetSpoolFile(spool);

				var graph = RulesManager.GetGraph(ruleIds, jobMetas);
				var resultContext = await runner.RunGraphAsync(graph, jobMetas, ct, false);

				var runnerValues = resultContext.Get<List<string>>("temp.runnervals.calculatedkeys");

				// A missing calculated-keys list means the rules produced nothing, so the spool is
				// left untouched.
				if (runnerValues == null)
					return;

				var spoolEditions = new List<SpoolEditionParams>(runnerValues.Count);

				foreach (var k in runnerValues)
				{
					// Keys with the "ignore." prefix, matched case-insensitively, are calculated
					// values that are not edits.
					if (k.StartsWith("ignore.", StringComparison.OrdinalIgnoreCase))
						continue;

					if (!resultContext.TryGetValue(k, out var val))
						continue;

					switch (k)
					{
						// Offsets are not edits: they overwrite the fact keys that
						// ExtractUsefullMetas seeded, so a following pass sees the positions after
						// this pass's edits.
						case "BeginPageStackOffsets":
							jobMetas["fact.PCL-XLBeginPageStackOffsets"] = val;
							break;

						case "EndPageStackOffsets":
							jobMetas["fact.PCL-XLEndPageStackOffsets"] = val;
							break;

						default:
						{
							// A calculated value holds either one edition or an array of them;
							// values that do not convert to an edition are skipped.
							if (!val.IsArray)
							{
								var editionParam = val.As<SpoolEditionParams>();
								if (editionParam != null)
								{
									spoolEditions.Add(editionParam);
								}
							}
							else
							{
								var editionParams = val.As<List<SpoolEditionParams>>();
								if (editionParams != null)
								{
									spoolEditions.AddRange(editionParams);
								}
							}

							break;
						}
					}
				}

				PerformEditions(spool, spoolEditions);
			}
		}

		/// <summary>
		/// Sets token flags in the metadata from the queue's configuration, according to the job's
		/// resulting color and plex mode. It does nothing when FindConfig finds no entry.
		/// </summary>
		private static void AddConversionTokens(ConversionQueueParameters queueParams, bool toMono, FinishingOption? plexing, JobDocument job, JsonObject metas)
		{
			var tConfig = FindConfig(queueParams);
			if (tConfig == null)
				return;

			if (toMono || !job.ColorFound)
			{
				AddTokens(metas, tConfig.Value.MonoActions, TokenDefinition.MonoDefinitions);
			}
			else
			{
				AddTokens(metas, tConfig.Value.ColorActions, TokenDefinition.ColorDefinitions);
			}

			// Same default plex mode as in EditSpool, so the tokens and
			// "spooledition.jobplexingmode" agree.
			plexing = plexing ?? (job.Duplex ? job.DefaultFormat.IsLandscape ? FinishingOption.ToDuplexLongEdge : FinishingOption.ToDuplexShortEdge : FinishingOption.ToSimplex);

			if (plexing == FinishingOption.ToDuplexLongEdge)
			{
				AddTokens(metas, tConfig.Value.DuplexLongEdgeActions, TokenDefinition.DuplexLongEdgeActions);
			}
			else if (plexing == FinishingOption.ToDuplexShortEdge)
			{
				AddTokens(metas, tConfig.Value.DuplexShortEdgeActions, TokenDefinition.DuplexShortEdgeActions);
			}
			else
			{
				AddTokens(metas, tConfig.Value.SimplexActions, TokenDefinition.SimplexActions);
			}
		}

		/// <summary>
		/// Applies explicit add and remove lists, then the default action to every definition not
		/// named in ToAdd, ToRemove or ToKeep. Example: definitions A, B and C, ToAdd [A], ToKeep
		/// [B], DefaultAction Remove sets A's add token and C's remove token.
		/// </summary>
		private static void AddTokens(JsonObject metas, ApplyActions actions, Dictionary<string, TokenDefinition> tokenDefinitions)
		{
			var applied = new HashSet<string>(tokenDefinitions.Count);

			AddTokens(metas, applied, actions.ToAdd, tokenDefinitions, d => d.AddToken, "add");
			AddTokens(metas, applied, actions.ToRemove, tokenDefinitions, d => d.RemoveToken, "remove");

			if (actions.ToKeep != null)
			{
				foreach (var keep in actions.ToKeep)
				{
					applied.Add(keep);
				}
			}

			Func<TokenDefinition, string> otherTokenKey;

			switch (actions.DefaultAction)
			{
				case DefaultAction.Add:
					otherTokenKey = d => d.AddToken;
					break;

				case DefaultAction.Remove:
					otherTokenKey = d => d.RemoveToken;
					break;

				// Any default action other than Add or Remove leaves the unnamed definitions
				// untouched.
				default:
					return;
			}

			foreach (var def in tokenDefinitions)
			{
				if (applied.Contains(def.Key))
					continue;

				var token = otherTokenKey(def.Value);
				// Tokens are flags: their presence with the value true is what the conversion
				// rules read.
				metas[token] = true;
			}
		}

		/// <summary>
		/// Sets, for each named action, the token that getToken picks from its definition;
		/// actionType only labels the warnings.
		/// </summary>
		private static void AddTokens(JsonObject metas, HashSet<string> applied, List<string> actions, Dictionary<string, TokenDefinition> tokenDefinitions,
			Func<TokenDefinition, string> getToken, string actionType)
		{
			if (actions == null)
				return;

			foreach (var action in actions)
			{
				// The name counts as applied even when the lookup below fails, so the default
				// action never targets it.
				applied.Add(action);

				if (!tokenDefinitions.TryGetValue(action, out var definition))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Cannot {actionType} token[{action}], not included in definitions...");

					}
					continue;
				}

				var token = getToken(definition);

				if (string.IsNullOrEmpty(token))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Cannot {actionType} token[{action}], {actionType} token is null...");
					}

					continue;
				}

				metas[token] = true;
			}
		}


		/// <summary>
		/// Looks the queue up by id, then model, then brand; the first non-empty field with a
		/// matching entry wins, and null is returned when none match.
		/// </summary>
		public static SpoolEditorConfig? FindConfig(ConversionQueueParameters queueParams)
		{
			if (queueParams == null)
				return null;

			if (!string.IsNullOrEmpty(queueParams.QueueId) && SpoolConversionConfig.TryGetValue(queueParams.QueueId, out var tConfig))
				return tConfig;

			if (!string.IsNullOrEmpty(queueParams.QueueModel) && SpoolConversionConfig.TryGetValue(queueParams.QueueModel, out tConfig))
				return tConfig;

			return !string.IsNullOrEmpty(queueParams.QueueBrand) && SpoolConversionConfig.TryGetValue(queueParams.QueueBrand, out tConfig) ? tConfig : null;
		}


		/// <summary>
		/// Copies every key starting with "fact." as it is and renames five specific keys into
		/// "fact." names. It then adds the last-page-blank flag and the per-page stack offsets the
		/// rules use.
		/// </summary>
		public static JsonObject ExtractUsefullMetas(JobDocument job)
		{
			var metas = job.Metas;
			var ret = new JsonObject(metas.Count);

			foreach (var kvp in metas)
			{
				if (kvp.Key.StartsWith("fact.", StringComparison.Ordinal))
				{
					ret.Add(kvp.Key, JsonValue.FromValue(kvp.Value));
				}
				else if (kvp.Key == "$PJL_HEADER_END")
				{
					ret.Add("fact.PJL_HEADER_END", JsonValue.FromValue(kvp.Value));
				}
				else if (kvp.Key == "EPSON")
				{
					ret.Add("fact.CanBeEpson", JsonValue.FromValue(kvp.Value));
				}
				else if (kvp.Key == "LEXMARK")
				{
					ret.Add("fact.CanBLexmark", JsonValue.FromValue(kvp.Value));
				}
				else if (kvp.Key == "HP")
				{
					ret.Add("fact.CanBeHP", JsonValue.FromValue(kvp.Value));
				}
				else if (kvp.Key == "LEXMARK_DRIVER")
				{
					ret.Add("fact.FromLxDriver", JsonValue.FromValue(kvp.Value));
				}
			}

			// Last throws on an empty page list, so the job must have at least one page.
			ret.Add("spooledition.lastpageblank", job.Pages.Last().MaybeEmpty);

			var @begin = new JsonArray(job.Pages.Count);
			var end = new JsonArray(job.Pages.Count);

			foreach (var jobPage in job.Pages)
			{
				// Each page contributes a pair: the stack start and the real position, for both
				// the page's begin and its end.
				@begin.Add(JsonArray.Create(jobPage.BeginPageStackStart, jobPage.RealStartPosition));
				end.Add(JsonArray.Create(jobPage.EndPageStackStart, jobPage.RealEndPosition));
			}

			ret.Add("fact.PCL-XLBeginPageStackOffsets", @begin);
			ret.Add("fact.PCL-XLEndPageStackOffsets", end);

			return ret;
		}


		/// <summary>
		/// Writes the editions in order of position. Each one is shifted by the sum of the
		/// LengthDelta values before it, since earlier writes change the length of the file.
		/// Example: an edit with LengthDelta 5 moves a later edit at 100..110 to 105..115.
		/// </summary>
		public static void PerformEditions(NoWriteEditableFile spoolFile, List<SpoolEditionParams> editions)
		{
			Contract.NotNull(spoolFile, nameof(spoolFile));

			if (editions == null)
				return;

			var delta = 0L;

			var orderedEditions = OrderAndCheck(editions);

			foreach (var edition in orderedEditions)
			{
				spoolFile.WriteBytes(@edition.Begin + delta, @edition.End + delta, edition.Edition);
				delta += edition.LengthDelta;
			}
		}


		/// <summary>
		/// Sorts editions by Begin and drops those nested in another. Ranges behave as
		/// end-exclusive, so 10..20 followed by 20..30 is not an overlap. Example: 10..50 then
		/// 20..30 keeps only 10..50; 10..30 then 10..40 keeps only 10..40; 10..30 then 20..40
		/// throws.
		/// </summary>
		internal static List<SpoolEditionParams> OrderAndCheck(List<SpoolEditionParams> editions)
		{
			Contract.NotNull(editions, nameof(editions));

			var ordered = editions.OrderBy(sep => sep.Begin).ToList();

			SpoolEditionParams previous = null;
			var goodEditions = new List<SpoolEditionParams>(ordered.Count);

			for (var i = 0; i < ordered.Count; i++)
			{
				var edition = ordered[i];
				if (edition == null)
				{
					ThrowHelper.ThrowArgumentException("edition");
				}

				// Only the most recently kept edition is compared, which is enough for nesting
				// because the list is sorted by Begin.
				if (previous != null && edition.Begin < previous.End) //overlap
				{
					if (edition.Begin <= previous.Begin && edition.End >= previous.End)
					{
						//new is bigger than previous and contains it
						//=> remove previous
						goodEditions.RemoveAt(goodEditions.Count - 1);
					}
					else if (previous.Begin <= edition.Begin && previous.End >= edition.End)
					{
						//previous is bigger than new and contains it
						//=> continue to next edition

						continue;
					}
					else
					{
						//<= should overlap but are not bigger than each other
						ThrowHelper.ThrowInvalidOperationException("overlapping spool editions!");
					}
				}

				goodEditions.Add(edition);
				previous = edition;
			}

			return goodEditions;
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Disposing the editor disposes the worker pool and so ends any further rule passes.
		/// </summary>
		public void Dispose()
		{
			this.WorkerPool.Dispose();
		}

		#endregion
	}
}
