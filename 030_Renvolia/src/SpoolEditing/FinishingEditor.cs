/*
 * Decides, per queue, how requested finishing changes are applied: by rewriting the spool, by IPP
 * attributes at send time, or both. CreateAsync builds an editor and awaits Init, which drops each
 * requested mode whose prerequisites are missing or fail, builds a FinishingCapabilities from the
 * surviving modes, and sets the initialized flag only if at least one mode survives. ComputeValues
 * refuses to work until that flag is set, asks Capabilities to split the modifications by mode,
 * then runs the spool editor and the IPP attribute computer in turn. It returns the edited spool
 * and the sender parameters, either of which may be null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.IPP.Transport;
using Renvolia.Watchdoc.PDL;
using Renvolia.FinishingEdition;
using Renvolia.FinishingEdition.SpoolEdition;
using Renvolia.SpoolEditing.SpoolEdition;
using Renvolia.Diagnostics;
using Renvolia.Tools;

namespace Renvolia.SpoolEditing
{
	/// <summary>
	/// This class will be used by the simulation representation toolkit or by the job manager to propose / apply a given finishing mode
	/// </summary>
	public class FinishingEditor
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "FinishingEditor");
		public string QueueId { get; }

		public IppAttributeComputer IppAttributeComputer { get; private set; }

		public IppClientFactory Factory { get; private set; }

		public string SpoolEditionProfile { get; private set; }

		public SpoolEditor SpoolEditor { get; private set; }

		public FinishingCapabilities Capabilities { get; private set; }

		public List<AlterFinishingMode> PreferedAlterFinishingModes { get; private set; }
		/// <summary>
		/// 0 or 1, read by IsInitialized; it is an int so that Interlocked.Exchange can set it
		/// atomically.
		/// </summary>
		private int m_isInitialized = 0;

		/// <summary>
		/// Any exception from Init, such as an empty mode list, propagates to the caller and no
		/// editor is returned.
		/// </summary>
		public static async Task<FinishingEditor> CreateAsync(
			string queueId,
			List<AlterFinishingMode> preferedModes,
			SpoolEditor spoolEditor,
			string spoolEditionProfile,
			bool secureIpp,
			IppClientFactory factory,
			Func<string> getCurrentIppModelCacheVersion,
			Action<string, JsonObject, IppAttributeCapabilities> saveNewIppModelConfig,
			CancellationToken ct)
		{
			var editor = new FinishingEditor(queueId, factory);
			await editor.Init(preferedModes, spoolEditor, spoolEditionProfile, secureIpp, getCurrentIppModelCacheVersion, saveNewIppModelConfig, ct).ConfigureAwait(false);
			return editor;
		}

		public FinishingEditor(string queueId, IppClientFactory factory)
		{
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			QueueId = queueId;
			Factory = factory;
			// Starts with an empty capability set so Capabilities is never null before Init runs.
			Capabilities = new FinishingCapabilities(new Dictionary<AlterFinishingMode, IFinishingCapabilities>(), new List<AlterFinishingMode>());
		}
		
		/// <summary>
		/// Initialize the components to start the computation of the different params
		/// </summary>
		/// <exception cref="InvalidOperationException"></exception>
		public async Task Init(List<AlterFinishingMode> preferedModes, SpoolEditor spoolEditor, string spoolEditionProfile, bool secureIpp, Func<string> getCurrentIppModelCacheVersion, Action<string, JsonObject, IppAttributeCapabilities> saveNewIppModelCache, CancellationToken ct)
		{
			Contract.NotNull(preferedModes, nameof(preferedModes));
			// A null list fails the contract above; an empty list throws here because no mode
			// could ever become active.
			if (preferedModes.Count == 0)
			{
				throw new InvalidOperationException($"{nameof(FinishingEditor)}[{QueueId}] The list of the {nameof(AlterFinishingMode)} (parameter: {nameof(preferedModes)} is empty. The component cannot be initialized !");
			}
			// Clears the flag first, so a re-initialization makes ComputeValues return nulls until
			// the final exchange below.
			Interlocked.Exchange(ref m_isInitialized, 0);
			if (Sioux.IsDebug) { Sioux.Debug($"Queue[{QueueId}] Will init finishing editor (modes={string.Join(", ", preferedModes)}, profile={spoolEditionProfile}, secureIpp={secureIpp})"); }
			var capas = new Dictionary<AlterFinishingMode, IFinishingCapabilities>();
			// The caller's list is modified in place by the Remove calls below and then kept as
			// PreferedAlterFinishingModes, so the caller sees the dropped modes too.
			if (preferedModes.Contains(AlterFinishingMode.SpoolTransfo))
			{
				if (Sioux.IsDebug) { Sioux.Debug($"Queue[{QueueId}] will init {nameof(SpoolEditor)}..."); }
				// Both are needed because the profile string is also the brand key passed to
				// SpoolEditionCapabilities.GetInstance.
				if (spoolEditor != null && !String.IsNullOrEmpty(spoolEditionProfile))
				{
					SpoolEditor = spoolEditor;
					// An unknown profile still yields the base capabilities, which refuse most
					// changes, so the mode stays enabled but can do little.
					capas.Add(AlterFinishingMode.SpoolTransfo, EditionCapabilities.SpoolEditionCapabilities.GetInstance(spoolEditionProfile));
					SpoolEditionProfile = spoolEditionProfile;
				}
				else
				{
					if (Sioux.IsWarning) { Sioux.Warning($"Queue[{QueueId}] trying to enable SpoolEdition without all the necessary parameters, skipping the activation..."); }
					preferedModes.Remove(AlterFinishingMode.SpoolTransfo);
				}
			}
			if (preferedModes.Contains(AlterFinishingMode.IppAttribute))
			{
				// Factory comes from the constructor and may be null, in which case IPP mode is
				// dropped.
				if (Factory != null)
				{
					if (Sioux.IsDebug) { Sioux.Debug($"Queue[{QueueId}] will init {nameof(IppAttributeComputer)}..."); }
					IppAttributeComputer ippComputer = null;
					// Non-fatal errors from construction or Init are logged and swallowed;
					// ippComputer is then null or not initialized, and the check below drops the
					// mode.
					try
					{
						ippComputer = new IppAttributeComputer(QueueId, Factory, getCurrentIppModelCacheVersion, saveNewIppModelCache);
						await ippComputer.Init(secureIpp, ct).ConfigureAwait(false);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// Errors that look like bugs are logged with the full exception; expected
						// ones only with their type name and message.
						if (e.IsLikelyBug())
						{
							if (Sioux.IsWarning) { Sioux.Warning($"Queue[{QueueId}] failed to initialize finishing editor", e); }
						}
						else
						{
							if (Sioux.IsWarning) { Sioux.Warning($"Queue[{QueueId}] failed to initialize finishing editor: [{e.GetType().Name}] {e.Message}"); }
						}
					}
					// When the printer model comes back null, the IppAttribute mode stays in the
					// list but gets no capability entry.
					if(ippComputer?.IsInitialized == true)
					{
						var ippCpas = await ippComputer.ComputePrinterModel(ct).ConfigureAwait(false);
						if (ippCpas != null)
						{
							capas.Add(AlterFinishingMode.IppAttribute, ippCpas);
							if (Sioux.IsInfo) { Sioux.Info($"Queue[{QueueId}] supported IPP capabilities: " + string.Join(", ", ippCpas.GetCapabilities().Select(x => x.Value ? $"{x.Key}=ON" : $"{x.Key}=off"))); }
						}
					}
					else
					{
						if (Sioux.IsDebug) { Sioux.Debug($"Queue[{QueueId}] does not seem to support IPP? {nameof(IppAttributeComputer)} did not initialize"); }
						preferedModes.Remove(AlterFinishingMode.IppAttribute);
					}
					// Stored even when null or not initialized; ComputeValues checks IsInitialized
					// again before using it.
					IppAttributeComputer = ippComputer;
				}
				else
				{
					if (Sioux.IsWarning) { Sioux.Warning($"{nameof(FinishingEditor)}[{QueueId}] trying to enable SpoolEdition without all the necessary parameters, skipping the activation..."); }
					preferedModes.Remove(AlterFinishingMode.IppAttribute);
				}
			}
			PreferedAlterFinishingModes = preferedModes;
			Capabilities = new FinishingCapabilities(capas, preferedModes);
			if (Sioux.IsDebug) { Sioux.Info($"Queue[{QueueId}] finishing editor initialized with {preferedModes.Count} prefered modes: {string.Join(", ", preferedModes)}"); }
			// Example: both modes requested, spoolEditor null and IPP init failing, so both are
			// removed, the count is 0 and the flag stays 0.
			Interlocked.Exchange(ref m_isInitialized, (PreferedAlterFinishingModes.Count) > 0 ? 1 : 0);
		}

		/// <summary>
		/// Turns the ticket into a list of modifications for this job, then delegates to the
		/// overload below. When not initialized it returns a completed task holding two nulls.
		/// </summary>
		public Task<(SerializableNWE, JsonObject)> ComputeValues(JobDocument job, DesiredJobConfiguration jobConfig, string spoolLanguage, Func<NoWriteEditableFile> getEditableFile, JobFinishingOptions ticket, Dictionary<FinishingType, JsonObject> finishingTemplates, ConversionQueueParameters queueParams, CancellationToken ct)
		{
			Contract.NotNull(job, nameof(job));
			Contract.NotNull(ticket, nameof(ticket));
			Contract.NotNull(getEditableFile, nameof(getEditableFile));
			if (!IsInitialized)
			{
				if (Sioux.IsWarning) { Sioux.Warning($"{nameof(FinishingEditor)}[{QueueId}] trying to compute elements on job while not initialized... Skipping finishing edition..."); }
				return Task.FromResult((null as SerializableNWE, null as JsonObject));
			}
			var modifications = ticket.GetFinishingOptions(job, jobConfig);
			return ComputeValues(job, spoolLanguage, getEditableFile, modifications, finishingTemplates, queueParams, ct);
		}

		public bool IsInitialized => (m_isInitialized == 1);

		/// <summary>
		/// spoolLanguage must be non-null here, unlike in the ticket overload, where it is passed
		/// on unchecked.
		/// </summary>
		public async Task<(SerializableNWE spl, JsonObject senderParams)> ComputeValues(JobDocument job, string spoolLanguage, Func<NoWriteEditableFile> getEditableFile, List<FinishingModification> transformations, Dictionary<FinishingType, JsonObject> finishingTemplates, ConversionQueueParameters queueParams, CancellationToken ct)
		{
			Contract.NotNull(job, nameof(job));
			Contract.NotNull(spoolLanguage, nameof(spoolLanguage));
			Contract.NotNull(getEditableFile, nameof(getEditableFile));
			if (!IsInitialized)
			{
				if (Sioux.IsWarning) { Sioux.Warning($"{nameof(FinishingEditor)}[{QueueId}] trying to compute elements on job while not initialized... Skipping finishing edition..."); }
				return (null, null);
			}
			// Returns the modifications grouped by the mode that can apply them, plus those no
			// capability accepted.
			var (transforsByMode, remainingOptions) = Capabilities.AfftectMode(transformations, job, spoolLanguage);
			if (remainingOptions.Count > 0 && Sioux.IsWarning)
			{
				Sioux.Warning($"Cannot apply {remainingOptions.Count} finishing edition, no suitable capability found");
				// The per-option details are only written when warnings are enabled as well, since
				// they sit inside the warning check.
				if (Sioux.IsDebug)
				{
					foreach (var missingCapability in remainingOptions)
					{
						Sioux.Debug($"{nameof(FinishingEditor)}[{QueueId}] Capability {nameof(FinishingOption)}.{missingCapability.Type} not found to apply the finishing edition on job with SpoolId: {job.SpoolId}.");
					}
				}
			}
			if (transforsByMode.ContainsKey(AlterFinishingMode.SpoolTransfo) && Sioux.IsInfo) { Sioux.Info($"Job[{job.SpoolId}] Finishing editor will apply the following modifications by altering the spool {string.Join(", ", transforsByMode[AlterFinishingMode.SpoolTransfo].Select(t => t.Type))}"); }
			if (transforsByMode.ContainsKey(AlterFinishingMode.IppAttribute) && Sioux.IsInfo) { Sioux.Info($"Job[{job.SpoolId}] Finishing editor will apply the following modifications using IPP Attribute at send {string.Join(", ", transforsByMode[AlterFinishingMode.IppAttribute].Select(t => t.Type))}"); }
			JsonObject senderParams = null;
			SerializableNWE splFile = null;
			// Each mode runs in its own try, so a failure in one mode still lets the other run;
			// the failed mode's result stays null.
			foreach (var kvp in transforsByMode)
			{
				try
				{
					switch (kvp.Key)
					{
						case AlterFinishingMode.SpoolTransfo:
							if (SpoolEditor == null)
							{
								if (Sioux.IsWarning) { Sioux.Warning($"{nameof(FinishingEditor)}[{QueueId}] cannot edit spool, spoolEditor is not ready, skiping {kvp.Value.Count} options."); }
								// This continue jumps to the next mode of the foreach, not out of
								// the switch.
								continue;
							}
							splFile = await SpoolEditor.EditSpool(job, kvp.Value, getEditableFile, queueParams, ct).ConfigureAwait(false);
							break;
						case AlterFinishingMode.IppAttribute:
							if (IppAttributeComputer == null || !IppAttributeComputer.IsInitialized)
							{
								if (Sioux.IsWarning) { Sioux.Warning($"{nameof(FinishingEditor)}[{QueueId}] cannot compute ippAttribute, ippAttributeComputer is not ready, skiping {kvp.Value.Count} options."); }
								continue;
							}
							if (Sioux.IsDebug) { Sioux.Debug($"Job[{job.SpoolId}] should use IPP for sending to apply following options: " + string.Join("|", kvp.Value.Select(t => t.Type))); }
							// When this throws, senderParams keeps its null value and the spool
							// result, if any, is still returned.
							senderParams = await IppAttributeComputer.ComputeIppAttributes(kvp.Value, finishingTemplates, ct).ConfigureAwait(false);
							break;
						default:
							if (Sioux.IsWarning) { Sioux.Warning($"{nameof(FinishingEditor)}[{QueueId}] unknown alterFinishingMode {kvp.Key}, skipping {kvp.Value.Count} options"); }
							break;
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					if (Sioux.IsWarning) { Sioux.Warning($"Error while performing finishing edition of type {kvp.Key}: {ex.Message}, finishing edition will be at least partially skipped"); }
				}
			}
			// An element is null when its mode was not chosen, was skipped, or failed.
			return (splFile, senderParams);
		}
	}
}
