/*
 * Base classes for scan post-processors, which send a scanned file to a processing step defined by
 * a subclass and then route the result back to the scan ticket it came from. The generic
 * StartPostProcessing stores a DocumentReference in the JSON database under a new GUID and
 * triggers processing with that GUID. When processing ends, PostProcessingFinished looks up the
 * reference by that id and passes the ticket id, file id and file name to the
 * OnAfterPostProcessing callback. The configuration XML node backs the replication properties.
 * Init must run before StartPostProcessing.
 */
namespace Renvolia.WES.Scan.ScanPostProcessing
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using System.Xml;
	using Renvolia.Data;
	using Renvolia.Diagnostics.Contracts;

	public abstract class ScanPostProcessor : IDisposable, IReplicableItem
	{

		/// <summary>
		/// Every Item* property reads this node on each access, and ItemGetData returns its
		/// OuterXml.
		/// </summary>
		private readonly XmlNode m_config;
		protected bool m_initiated;

		public abstract string Type { get; }

		public string ItemType { get { return "scanPostProcessor"; } }

		public string ItemGUID { get { return m_config.GetAttribute("item-guid", string.Empty); } }
		public long ItemVersion { get { return m_config.GetAttributeLong("item-version", 0); } }
		/// <summary>
		/// The item is local unless an "is-global" tag is true, so a missing tag means local.
		/// </summary>
		public bool ItemScopeIsLocal { get { return !m_config.GetTagBool("is-global", false); } }
		public string ItemLocalId { get { return m_config.GetAttribute("id", string.Empty); } }
		public string ItemOwner { get { return m_config.GetAttribute("item-owner", null); } }
		public DateTime ItemLastModified { get { return m_config.GetAttributeDate("item-modified", DateTime.MinValue); } }
		public DateTime ItemLastModifiedUtc { get { return m_config.GetAttributeDate("item-modified-utc", DateTime.MinValue); } }
		public string ItemEtag { get { return m_config.GetAttribute("item-etag", null); } }

		public string Id { get; }
		public string Name { get; }

		public JsonDatabase JsonDb { get; }
		/// <summary>
		/// The callback receives, in order: ticket id, file id, result stream, error flag, file
		/// name with extension, and a cancellation token.
		/// </summary>
		public Func<string, string, Stream, bool, string, CancellationToken, Task> OnAfterPostProcessing { get; }

		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "ScanPostProcessor");


		protected ScanPostProcessor(string id, string name, XmlNode config, JsonDatabase jsonDb, Func<string, string, Stream, bool, string, CancellationToken, Task> onAfterPostProcessing)
		{
			this.Id = id;
			this.Name = name;
			this.m_config = config;
			this.JsonDb = jsonDb;
			this.OnAfterPostProcessing = onAfterPostProcessing;
		}

		public string ItemGetData(out string format)
		{

			format = "xml";

			return this.m_config.OuterXml;

		}

		public List<IReplicableItem> ItemGetDependencies()
		{

			// Returns null instead of an empty list when there are no dependencies.
			return null;

		}

		/// <summary>
		/// Only sets the initiated flag. Overrides must call the base method, or
		/// StartPostProcessing will throw.
		/// </summary>
		public virtual void Init(CancellationToken? linkedToken = null)
		{

			this.m_initiated = true;

		}

		public virtual void Stop()
		{
		}

		public bool IsInitated
		{
			get { return m_initiated; }
		}

		/// <summary>
		/// The stream is disposed before File.Delete runs, so the file is no longer held open when
		/// deleted. The file is deleted even when no reference is found, but not if the inner call
		/// throws.
		/// </summary>
		public async Task PostProcessingFinished(string filePath, string fileId, string serverId, CancellationToken ct)
		{

			using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
			{
				await this.PostProcessingFinished(fileId, isError: false, fileContent: fs, extension: Path.GetExtension(filePath), ct: ct);
			}

			File.Delete(filePath);

		}

		/// <summary>
		/// Same as the success path but flagged as an error, and the file is left on disk.
		/// </summary>
		public async Task PostProcessingError(string filePath, string fileId, string serverId, CancellationToken ct)
		{

			using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
			{
				await this.PostProcessingFinished(fileId, isError: true, fileContent: fs, extension: Path.GetExtension(filePath), ct: ct);
			}

		}

		/// <summary>
		/// fileId must be the post-processing GUID, because references are stored under
		/// PostProcessingId. If no reference is found, a warning is logged and the callback is
		/// skipped. The name is the stored base name plus the result's extension, for example
		/// "invoice" + ".pdf" gives "invoice.pdf".
		/// </summary>
		public async Task PostProcessingFinished(string fileId, bool isError, Stream fileContent, string extension, CancellationToken ct)
		{

			var reference = await this.GetDocumentReference(fileId, ct);

			if (reference == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("PostProcessor[" + this.Id + "] DocId[" + fileId + "] PostProcessing finished but cannot find attached reference, dropping file.");
				}
				return;
			}

			await this.OnAfterPostProcessing(reference.ScanTicketId, reference.FileId, fileContent, isError, reference.FileName + extension, ct);
		}

		/// <summary>
		/// Adds this processor's id under the "DOX_PostProcessorId" key, then lets the subclass add
		/// its own settings.
		/// </summary>
		public void AppendSettingsToProfile(ProfileDetails profileDetails)
		{

			Contract.NotNull(profileDetails, nameof(profileDetails));

			profileDetails.AvailableSettings.Add(Tokens.PostProcessorIdKey, ScanSettingValues.FromValue(this.Id));

			this.AppendCommandSettingsToProfile(profileDetails);
		}

		protected abstract void AppendCommandSettingsToProfile(ProfileDetails profile);


		protected Task StoreReference(DocumentReference reference, CancellationToken ct)
		{
			// Stored under PostProcessingId, the key that GetDocumentReference later uses.
			return this.JsonDb.SetAsync<DocumentReference>(reference.PostProcessingId, reference, ct);
		}

		protected Task<DocumentReference> GetDocumentReference(string docId, CancellationToken ct)
		{
			return this.JsonDb.GetAsync<DocumentReference>(docId, ct);
		}

		public abstract Task StartPostProcessing(string ticketId, string fileId, string fileName, JsonObject scanSettings, Stream fileContent, CancellationToken ct);

		public abstract Dictionary<string, string> GetLabels();

		public abstract void Dispose();

		public class DocumentReference
		{
			public string PostProcessingId { get; set; }
			public string ScanTicketId { get; set; }
			public string FileId { get; set; }
			public string FileName { get; set; }
		}

		public static class Tokens
		{
			public static readonly string PostProcessingPrefix = "DOX_";

			public static readonly string PostProcessorIdKey = "DOX_PostProcessorId";
			public static readonly char CommandSeparatorChar = '|';
		}
	}

	public abstract class ScanPostProcessor<TCommand> : ScanPostProcessor
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "ScanPostProcessor");

		protected ScanPostProcessor(string id, string name, XmlNode config, JsonDatabase jsonDb, Func<string, string, Stream, bool, string, CancellationToken, Task> onAfterPostProcessing)
			: base(id, name, config, jsonDb, onAfterPostProcessing)
		{
		}
		/// <summary>
		/// Builds the command before storing anything, so settings that fail to convert leave no
		/// reference behind. The reference is stored before processing is triggered, so it exists
		/// before a result can be reported. For example, "scan.tiff" is stored as FileName "scan",
		/// and ".tiff" is passed to TriggerPostProcessing as the extension.
		/// </summary>
		public override async Task StartPostProcessing(string ticketId, string fileId, string fileName, JsonObject scanSettings, Stream fileContent, CancellationToken ct)
		{

			if (!m_initiated)
			{
				throw new InvalidOperationException("Component is not initiated...");
			}

			var command = this.GetCommand(scanSettings);

			string postProcessingId = Guid.NewGuid().ToString();

			var docRef = new DocumentReference()
			{
				FileId = fileId,
				PostProcessingId = postProcessingId,
				ScanTicketId = ticketId,
				FileName = Path.GetFileNameWithoutExtension(fileName)
			};

			await StoreReference(docRef, ct);

			if (Sioux.IsInfo)
			{

				Sioux.Info("ScanPostProcessor[" + this.Id + "] will trigger post processing for ticket["
					   + ticketId + "] fileId=" + fileId + ", will use postProcessingId=" + postProcessingId);
			}

			await this.TriggerPostProcessing(postProcessingId, Path.GetExtension(fileName), command, fileContent, ct);

		}

		/// <summary>
		/// id is the post-processing GUID, which must come back as fileId when
		/// PostProcessingFinished is called.
		/// </summary>
		protected abstract Task TriggerPostProcessing(string id, string extension, TCommand command, Stream fileContent, CancellationToken ct);

		public abstract TCommand GetCommand(JsonObject userSelectedValue);
	}
}
