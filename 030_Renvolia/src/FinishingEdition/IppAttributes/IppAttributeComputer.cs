#region References

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.ExpertSystem;
using Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.IPP.Serialisation;
using Renvolia.Spooling.IPP.Transport;
using NodaTime;

#endregion

namespace Renvolia.FinishingEdition.IppAttributes
{
	public class IppAttributeComputer
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "IppAttributeComputer");
		private bool m_isInitialized;
		private IppAttributeComputerRunner m_runner;
		private JsonObject m_model;
		/// <summary>
		/// Identifier of the computer, in the form TYPE:IDENTIFIER, for  example: QUEUE:id
		/// </summary>
		[NotNull]
		public string Id { get; }

		public bool IsInitialized => m_isInitialized;

		[CanBeNull] public Func<string> GetModelCacheVersion { get; }
		[CanBeNull] public Action<string, JsonObject, IppAttributeCapabilities> SaveNewIppModelConfig { get; }
		[CanBeNull] public IppClientFactory IppClientFactory { get; }

		[NotNull] public RulesManager RulesManager { get; }
		
		[CanBeNull] public IppAttributeComputerRunner Runner => m_runner;

		public bool IsSecure { get; private set; }

		
		/// <summary>
		/// Clock use by the underlying machines.
		/// </summary>
		[NotNull]
		public IClock Clock { get; }

		/// <summary>
		/// Holds version of the rule, and rule identifiers
		/// </summary>
		[NotNull]
		public (string, List<string>) ModelRules { get; }

		/// <summary>
		/// Contains rule identifiers, to compute attributes
		/// </summary>
		public List<string> GetAttributesRules { get; set; }

		/// <summary>
		/// Model for the printer computed by the expert system
		/// </summary>
		[CanBeNull]
		public JsonObject PrinterModel => m_model;

		#region Constructors, Initialisation...

		/// <param name="id">Unique identifier of the printer parameters/caps computer</param>
		/// <param name="getModelCacheVersion">Method to retrieve iip model version from config, use to check if let's use RAM or db cache for model, or determine if we need to reload model</param>
		/// <param name="saveNewIppModelConfig">Method to save new ipp model version from config</param>
		/// <param name="modelRules">Rules to be used to compute printer model (from ipp via printer-uri, or virtual one), as static attributes as capabilities it capabilities are expected to be constant during the operation of this printer queue manager</param>
		/// <param name="attrRules">Rules to be used to compute attributes</param>
		public IppAttributeComputer(
			string id,
			[CanBeNull] IppClientFactory factory,
			Func<string> getModelCacheVersion,
			Action<string, JsonObject, IppAttributeCapabilities> saveNewIppModelConfig,
			(string, List<IppAttributeComputerRule>)? modelRules = default,
			List<IppAttributeComputerRule> attrRules = null,
			IClock clock = null)
		{
			Id = id;
			Clock = clock ?? SystemClock.Instance;
			IppClientFactory = factory;
			GetModelCacheVersion = getModelCacheVersion;
			SaveNewIppModelConfig = saveNewIppModelConfig;
			// When no rules are given, the built-in model and attribute rule sets are used. The
			// RulesManager holds both sets, without duplicates, so one runner serves both graphs.
			modelRules = modelRules ?? Renvolia.SpoolEditing.IppAttributes.IppAttributeComputerRules.IppModelRules.GetModelRules();
			ModelRules = (modelRules.Value.Item1, modelRules.Value.Item2.Select(r => r.Id).ToList());
			attrRules = attrRules ?? Renvolia.SpoolEditing.IppAttributes.IppAttributeComputerRules.AttributesRules.GetAttrRules();
			GetAttributesRules = attrRules.Select(r => r.Id).ToList();
			RulesManager = new RulesManager(modelRules.Value.Item2.Concat(attrRules).Distinct());
		}
		
		/// <summary>
		/// Initialize an IppAttributerComputer. Will check if a stocked model exists and init the computer on it, or initialize a runner to be ready to compute an IPP model from the printer-uri
		/// </summary>
		public async Task Init(bool secure, CancellationToken ct)
		{
			// Must be set before any fetch, because it chooses IPPS over IPP for every later
			// printer request.
			IsSecure = secure;
			var model = await GetPrinterModelFromCache(ct);
			if (model != null)
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{Id}] found ippModel from cache, ippAttributes computer initialized");
				}
				m_model = model;
				m_isInitialized = true;
			}
			else
			{
				// If the printer attributes cannot be read, the computer stays uninitialised and
				// no exception is thrown.
				m_isInitialized = await InitRunner(ct);
			}
		}

		/// <summary>
		/// Compute printer model by calling printer-uri and running it against ModelRules, eg compute the instance of IppModel from printer attributes
		/// </summary>
		public async Task<IppAttributeCapabilities> ComputePrinterModel(CancellationToken ct)
		{
			JsonObject model = await GetPrinterModelFromCache(ct);
			IppAttributeCapabilities caps = null; 
			if (model != null)
			{
				// The model is swapped atomically, so concurrent readers of PrinterModel see
				// either the old model or the new one, never a partial one.
				Interlocked.Exchange(ref m_model, model);
				caps = new IppAttributeCapabilities(model.Get<Dictionary<string, bool>>("IppAttrCapabilities"));
				string cacheVersion = model.Get<string>("ModelCacheVersion") ?? ComputeCacheVersion(model);
				SaveNewIppModelConfig?.Invoke(cacheVersion, model, caps);
				return caps;
			}

			var currentModel = new JsonObject();
			var rules = this.ModelRules;
			var graphs = RulesManager.GetGraph(rules.Item2, currentModel, "printerModel");
			JsonObject printerAttributes = await GetPrinterAttributesJson(ct);
			if (printerAttributes == null)
			{
				return null;
			}
			await WaitForRunnerToBeReady(printerAttributes, ct);

			var evaluation = await Runner.RunGraphAsync(graphs, currentModel, ct);
			model = new JsonObject();

			//remove TEMP rules, we only need caps, not other variables stocked in rules
			foreach (var pair in evaluation)
			{
				// Keys starting with "temp" (any case) are working variables of the rules, not
				// capabilities, and are dropped before the model is cached or hashed.
				if (!pair.Key.StartsWith("temp", StringComparison.OrdinalIgnoreCase))
				{
					model.Add(pair);
				}
			}
			// The rules version is added before hashing, so a change of rules version also changes
			// ModelCacheVersion. ModelCacheVersion itself is added after hashing and is not part
			// of its own hash.
			model["ModelRulesVersion"] = rules.Item1;
			string version = ComputeCacheVersion(model);
			model["ModelCacheVersion"] = version;
			
			Interlocked.Exchange(ref m_model, model);
			// The model is stored under Id before the configuration callback is told its version.
			await IppClientFactory.SaveIppModel(Id, model, ct);
			
			caps = new IppAttributeCapabilities(model.Get<Dictionary<string, bool>>("IppAttrCapabilities"));
			SaveNewIppModelConfig?.Invoke(version, model, caps);
			return caps;
		}

		public Task ClearModelCache(CancellationToken ct)
		{
			ResetInternalCache();
			// Clears the RAM model and also the model stored for this Id.
			return IppClientFactory.ClearModelCache(Id, ct);
		}

		/// <summary>
		/// Reset model cache whithout removing anything from the ipp db
		/// </summary>
		public void ResetInternalCache()
		{
			m_model = null;
		}

		/// <summary>
		/// Returns <see cref="m_model"/> if it exist and the version read from the configuration is equal to the one in the model, and only then. Otherwise, retrieve a cached model from Printer queue manager ram cache if it exists
		/// </summary>
		public async Task<JsonObject> GetPrinterModelFromCache(CancellationToken ct)
		{
			// The RAM model is used only while the version read from configuration equals its
			// ModelCacheVersion. With no GetModelCacheVersion delegate, it matches only a model
			// that has no ModelCacheVersion.
			JsonObject model = m_model;
			if (m_model != null)
			{
				string modelCacheVersion = null;
				if (this.GetModelCacheVersion != null)
				{
					modelCacheVersion = this.GetModelCacheVersion();
				}

				if (model.Get<string>("ModelCacheVersion") == modelCacheVersion)
				{
					return model;
				}
			}
			model = await IppClientFactory.GetIppModel(Id, ct);
			
			//reset model, if it does not exist, model set yet (but ram), or version has changed
			if (model == null)
			{
				return null;
			}
				
			string modelRulesVersion = model.Get<string>("ModelRulesVersion");
			// A stored model with a missing or different rules version is removed from RAM and
			// from the store. Null is returned so the caller recomputes it with the current rules.
			if (String.IsNullOrEmpty(modelRulesVersion) || modelRulesVersion != ModelRules.Item1)
			{
				await this.ClearModelCache(ct).ConfigureAwait(false);
				return null;
			}
			return model;
		}

		private async Task<bool> InitRunner(CancellationToken ct, JsonObject printerAttributes = null)
		{
			if (printerAttributes == null)
			{
				printerAttributes = await GetPrinterAttributesJson(ct);
				if (printerAttributes == null)
				{
					return false;
				}
			}
			// The runner resolves rules through RulesManager and starts with these printer
			// attributes.
			IppAttributeComputerRunner runner = new IppAttributeComputerRunner(Id, RulesManager.GetRule, printerAttributes, Clock);
			Interlocked.Exchange(ref this.m_runner, runner);
			return true;
		}
		
		private async Task<JsonObject> GetPrinterAttributesJson(CancellationToken ct)
		{
			IppMessage printerAttReply = await IppClientFactory.GetPrinterAttributes(Id, IsSecure, ct);
			if (printerAttReply == null || printerAttReply.PrinterAttributes == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{Id}] Could not retrieve printer attribute using " + (IsSecure ? "IPPS" : "IPP"));
				}
				return null;
			}
			// Attribute keys are turned into strings and each value into JSON, giving the input
			// the model rules read.
			return new JsonObject(printerAttReply.PrinterAttributes.ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value.AsJson()));
		}
		#endregion Constructors, Initialisation...

		#region Computing

		/// <summary>
		/// Compute resulting ipp attributes to apply to job - ippAttributes - corresponding to finishing edition
		/// </summary>
		/// <returns>Ipp attributes or EmptyJsonObject</returns>
		[NotNull]
		public async Task<JsonObject> ComputeIppAttributes([CanBeNull] List<FinishingModification> transformations,
			[CanBeNull] Dictionary<FinishingType, JsonObject> finishingTemplates, CancellationToken ct)
		{
			//Check if computer was initiated from ipp
			if (PrinterModel == null || PrinterModel.Count == 0)
			{
				if (await ComputePrinterModel(ct) == null)
				{
					return JsonObject.Empty;
				}
			}
			if (transformations == null)
			{
				return JsonObject.Empty;
			}

			// Temp inputs are added to this object, which starts from the printer model. m_model
			// itself receives none of them.
			var currentVals = new JsonObject(PrinterModel);
			if (finishingTemplates != null)
			{
				foreach (var f in finishingTemplates)
				{
					if (f.Key == FinishingType.InputTray)
					{
						// Only the Trays template is passed on. Templates of other finishing types
						// are ignored here.
						currentVals.Add("temp.FinishingTemplates.Trays", JsonValue.FromValue(f.Value));
					}
				}
			}

			foreach (var transformation in transformations)
			{
				switch (transformation.Type)
				{
					case FinishingOption.ChangeCopies:
						currentVals.Add("temp.NbCopiesMode", transformation.NbCopies);
						break;
					case FinishingOption.DeletePages:
						currentVals.Add("temp.PagesToDelete", JsonValue.FromValue(transformation.PageNumbers));
						break;
					case FinishingOption.ToSimplex:
					case FinishingOption.ToDuplexLongEdge:
					case FinishingOption.ToDuplexShortEdge:
						// Simplex and both duplex options share one key, and the requested option
						// itself is the value the rules read. The colour options at the next key
						// work the same way.
						currentVals.Add("temp.DuplexMode", JsonValue.FromValue(transformation.Type)); 
						break;
					case FinishingOption.Color:
					case FinishingOption.ToMono:
						currentVals.Add("temp.ColorMode", JsonValue.FromValue(transformation.Type)); 
						break;
					case FinishingOption.ChangeTray:
						currentVals.Add("temp.TraySelected", JsonValue.FromValue(transformation.Tray)); 
						break;
					case FinishingOption.ChangeMediaSize:
						currentVals.Add("temp.MediaSelected", JsonValue.FromValue(transformation.MediaSize)); 
						break;
				}
			}
			var graphs = RulesManager.GetGraph(GetAttributesRules, currentVals, "ippAttributes");
			// Printer attributes are fetched again on every call. If the printer cannot be
			// reached, no finishing attributes are returned rather than an error.
			JsonObject printerAttributes = await GetPrinterAttributesJson(ct);
			if (printerAttributes == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{Id}] Cannot compute IPP attribute, skipping finishing edition with ippAttributes");
				}

				return new JsonObject();
			}
			await WaitForRunnerToBeReady(printerAttributes, ct);

			var result = await Runner.RunGraphAsync(graphs, currentVals, ct);
			var ippAttributes = new JsonObject();
			foreach (var pair in result)
			{
				// Result keys are expected as "ippattr.<operation>.<attribute>" (any case). They
				// are grouped per operation: "ippattr.job.copies" = 2 becomes {"job": {"copies":
				// 2}}.
				if (pair.Key.StartsWith("ippattr.", StringComparison.OrdinalIgnoreCase))
				{
					string[] splitted = pair.Key.Split('.');
					string kOperation = splitted[1];
					string kAttribName = splitted[2];
					if (!ippAttributes.TryGetValue(kOperation, out var value))
					{
						value = new JsonObject();
						ippAttributes[kOperation] = value;
					}
					((JsonObject)value).Add(kAttribName, pair.Value);
				}
			}
			return ippAttributes;
		}

		/// <summary>
		/// Wait for <see cref="Runner"/> to be running, and initialise with printerAttribute
		/// </summary>
		public async Task WaitForRunnerToBeReady([NotNull] JsonObject printerAttributes, CancellationToken ct, Duration? timeout = default)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(printerAttributes, nameof(printerAttributes));
			if (Runner == null)
			{
				await InitRunner(ct, printerAttributes);
			}

			if (Runner == null)
			{
				throw new InvalidOperationException("Could not init IPP attribute computer runner");
			}

			timeout = timeout ?? Duration.FromSeconds(3);
			Instant begin = Clock.GetCurrentInstant();
			// Waits up to the timeout for the runner to reach RUNNING, polling every timeout/50.
			// With the default of 3 s that is a check every 60 ms, about 50 checks in all.
			// Cancelling the token ends the wait with an exception from Task.Delay.
			while (Runner.Status != InstanceStatus.RUNNING && Clock.GetCurrentInstant() - begin < timeout)
			{
				await Task.Delay((int) timeout.Value.TotalMilliseconds / 50, ct);
			}

			if (Runner.Status != InstanceStatus.RUNNING)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"IppAttributeCompter[{Id}] runner seems to be locked in {Runner.Status} status...");
				}
				throw new InvalidOperationException($"IppAttributeCompter[{Id}] runner seems to be locked in {Runner.Status} status...");
			}
			// The new printer attributes are given to the runner only after it is RUNNING, so each
			// graph run sees the attributes fetched for that call.
			Runner.SwitchPrinterAttributes(printerAttributes);
		}

		#endregion Computing

		private string ComputeCacheVersion(JsonObject model)
		{
			var nodeAsJson = model.ToJson();
			// FNV-1 32-bit hash of the JSON text, as a decimal string. Any change in the model's
			// content or serialisation gives a new version.
			return Renvolia.IO.Hashing.Fnv1Hash32.FromString(
				text: nodeAsJson, 
				caseSensitive: true, 
				encoding: null).ToString();
		}

		#region Static

		private static JsonArray DeserializeList(XmlNode values, string valueNodeName = "Value")
		{
			var list = new JsonArray();
			// Only children with the expected name and non-empty inner XML are kept. The inner XML
			// text is kept as it stands.
			for (int i = 0; i < values.ChildNodes.Count; i++)
			{
				if (values.ChildNodes.Item(i).Name == valueNodeName && !String.IsNullOrEmpty(values.ChildNodes.Item(i).InnerXml))
				{
					list.Add(values.ChildNodes.Item(i).InnerXml);
				}
			}
			return list;
		}

		private static JsonObject DeserializeSupportedWithDefault(Renvolia.Configuration.ConfigNode ippNode, string path)
		{
			var jsonHolder = new JsonObject();
			jsonHolder.Add("Type", ippNode.GetString(path + "/type"));
			jsonHolder.Add("Default", ippNode.GetString(path + "/default"));
			jsonHolder.Add("Supported", DeserializeList(ippNode.GetOrCreateNode(path + "/supported")));
			return jsonHolder;
		}

		private static JsonObject DeserializeRangeWithDefault(Renvolia.Configuration.ConfigNode ippNode, string path)
		{
			var jsonRange = new JsonObject();
			jsonRange.Add("Min", ippNode.GetInt(path + "/min"));
			jsonRange.Add("Max", ippNode.GetInt(path + "/max"));
			jsonRange.Add("Default", ippNode.GetInt(path + "/default"));
			return jsonRange;
		}

		/// <summary>
		/// Create an ipp printer model from a stocked queue config
		/// </summary>
		public static JsonObject FromModelConfig(ConfigNode queueConfig)
		{
			// Returns null when the queue configuration or its ipp-model node is missing.
			// Otherwise only the sections present in the configuration are added.
			if (!queueConfig.Exists)
			{
				return null;
			}
			var ippNode = queueConfig.GetConfigNode("ipp-model");
			if (!ippNode.Exists)
			{
				return null;
			}
			var ippModel = new JsonObject();
			if (ippNode.NodeExists("MediaSourceSupported"))
			{
				JsonArray mediaSourceSupported = DeserializeList(ippNode.GetOrCreateNode("MediaSourceSupported"));
				ippModel.Add("MediaSourceSupported", mediaSourceSupported);
			}
			if (ippNode.NodeExists("DocTypesSupported"))
			{
				JsonArray mediaSupported = DeserializeList(ippNode.GetOrCreateNode("DocTypesSupported"));
				ippModel.Add("DocTypesSupported", mediaSupported);
			}
			if (ippNode.NodeExists("SidesSupported"))
			{
				JsonObject sidesSupported = DeserializeSupportedWithDefault(ippNode, "SidesSupported");
				ippModel.Add("SidesSupported", sidesSupported);
			}
			// The configuration node and the model key use this spelling, the same as in
			// GetVirtualQueueModel.
			if (ippNode.NodeExists("ColorSuppored"))
			{
				JsonObject colorSupported = DeserializeSupportedWithDefault(ippNode, "ColorSuppored");
				ippModel.Add("ColorSuppored", colorSupported);
			}
			if (ippNode.NodeExists("MediaSupported"))
			{
				JsonObject mediaSupported = DeserializeSupportedWithDefault(ippNode, "MediaSupported");
				ippModel.Add("MediaSupported", mediaSupported);
			}
			if (ippNode.NodeExists("CopiesSupported"))
			{
				JsonObject copiesSupported = DeserializeRangeWithDefault(ippNode, "CopiesSupported");
				ippModel.Add("CopiesSupported", copiesSupported);
			}
			return ippModel;
		}

		/// <summary>
		/// Get a json string of an ipp model corresponding to Watchdoc virtual anonymous surface
		/// </summary>
		public static JsonObject GetVirtualQueueModel()
		{
			// Some arrays have trailing commas, so this text needs a parser that accepts them.
			var jsonString = @"{""IsSupported"": true,""DocTypesSupported"": [""application/pdf"",""application/octet-stream"",],""CreationAttributesSupported"": [""copies"",""media-col"",""print-color-mode"",""sides"",""number-up"",],""MediaSourceSupported"": [""auto""],""PageRangeSupported"": true,""SidesSupported"": {""Default"": ""on-sided"",""Supported"": [""one-sided"",""two-sided-long-edge"",""two-sided-short-edge""],""Type"": ""Zero""},""MediaSupported"": {""Default"": ""iso_a4_210x297mm"",""Supported"": [""iso_a3_297x420mm"",""iso_a4_210x297mm"",],""Type"": ""Zero""},""NumberUpSupported"": {""Default"": 1,""Supported"": [1,2,4,6,9,16],""Type"": ""Zero""},""ColorSuppored"": {""Default"": ""auto"",""Supported"": [""auto"",""color"",""monochrome""],""Type"": ""Zero""},""CopiesSupported"": {""Min"": 1,""Max"": 9999,""Default"": 1},""IppAttrCapabilities"": {""Mono"": true,""Copies"": true,""DeletePages"": true,""Duplex"": true,""Tray"": true,""MediaSize"": true}}";
			return CrystalJson.ParseObject(jsonString);
		}

		#endregion
	}
}
