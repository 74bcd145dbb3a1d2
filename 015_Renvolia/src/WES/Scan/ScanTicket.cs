/*
 * Keeps a scan ticket as a JSON object and reads and writes its fields through typed properties,
 * each bound to a key from Tokens. Scalar properties go through Get and Set. The scan files and
 * scan job statuses are JSON arrays changed in place by the internal list helpers, which add,
 * remove, update, override or upsert elements matched by a predicate. ToHALLogEntry turns the
 * ticket's destinations and its stored log entry fields into a HALLogEntry. The static
 * JsonSerialize, JsonDeserialize and JsonPack methods let the JSON layer read and write the ticket
 * as its raw content object.
 */
namespace Renvolia.WES.Scan
{
	using System;
	using System.Buffers;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Linq;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

	public class ScanTicket : IJsonPackable
	{

		/// <summary>
		/// Key names used inside the ticket's JSON object; renaming one means tickets already
		/// stored under the old key are no longer read by its property.
		/// </summary>
		public static class Tokens
		{
			public static readonly string Id			    = "Id";
			public static readonly string UserLogin		    = "UserLogin";
			public static readonly string UserDomain	    = "UserDomain";
			public static readonly string DateIndexKey	    = "DateIndexKey";
			public static readonly string ScanFiles		    = "ScanFiles";
			public static readonly string Destinations	    = "Destinations";
			public static readonly string NbFiles		    = "NbFiles";
			public static readonly string BaseFileName	    = "BaseFileName";
			public static readonly string QueueId           = "QueueId";
			public static readonly string Status            = "Status";
			public static readonly string HashToken		    = "HashToken";
			public static readonly string HalLogEntry	    = "HalLogEntry";
			public static readonly string UserSelectedSettings	= "UserSelectedSettings";
			public static readonly string ScanJobs              = "ScanJobs";
			public static readonly string AllScansStarted       = "AllScansStarted";
			public static readonly string PostProcessingId      = "PostProcessingId";
			public static readonly string PostProcessingCommand = "PostProcessingCommand";
		}

		/// <summary>Status of a ticket stored when its scan is started</summary>
		public const string STATUS_STARTED = "Started";

		/// <summary>
		/// Backing store for every property; it may be null when the JsonObject constructor is
		/// given null, which Count and JsonPack allow for.
		/// </summary>
		private  JsonObject m_content;

		public ScanTicket()
		{
			m_content = new JsonObject();
		}

		/// <summary>
		/// Wraps the given object as is, so later property writes change that same object.
		/// </summary>
		public ScanTicket(JsonObject content)
		{
			m_content = content;
		}

		/// <summary>
		/// Number of keys in the content, or 0 when there is no content object.
		/// </summary>
		public int Count => m_content?.Count ?? 0;

		public string Id
		{
			get { return Get<string>(Tokens.Id); }
			set { Set(Tokens.Id, value); }
		}
		
		public string QueueId
		{
			get { return Get<string>(Tokens.QueueId); }
			set { Set(Tokens.QueueId, value); }
		}

		public string Status
		{
			get { return Get<string>(Tokens.Status); }
			set { Set(Tokens.Status, value); }
		}

		public string BaseFileName
		{
			get { return Get<string>(Tokens.BaseFileName); }
			set { Set(Tokens.BaseFileName, value); }
		}

		public string UserLogin
		{
			get { return Get<string>(Tokens.UserLogin); }
			set { Set(Tokens.UserLogin, value); }
		}

		public string UserDomain
		{
			get { return Get<string>(Tokens.UserDomain); }
			set { Set(Tokens.UserDomain, value); }
		}

		/// <summary>
		/// Read only; files are changed through AddScanFile, RemoveScanFile and UpdateScanFile,
		/// which work on the stored array under the ScanFiles key.
		/// </summary>
		public IReadOnlyList<ScanFile> ScanFiles
		{
			get { return Get<List<ScanFile>>(Tokens.ScanFiles); }
		}

		public int NbFiles
		{
			get { return Get<int>(Tokens.NbFiles); }
			set { Set(Tokens.NbFiles, value); }
		}

		public string HashToken
		{
			get { return Get<string>(Tokens.HashToken); }
			set { Set(Tokens.HashToken, value); }
		}

		public string PostProcessingId
		{
			get { return Get<string>(Tokens.PostProcessingId); }
			set { Set(Tokens.PostProcessingId, value); }
		}

		public void AddScanFile(ScanFile scanFile)
		{
			AddToList<ScanFile>(Tokens.ScanFiles, scanFile);
		}

		/// <summary>
		/// Removes every file whose FileId matches, so duplicate ids all go; does nothing if no
		/// file was ever added.
		/// </summary>
		public void RemoveScanFile(string fileId)
		{
			RemoveFromList<ScanFile>(Tokens.ScanFiles, f => f.FileId == fileId);
		}

		/// <summary>
		/// Throws InvalidOperationException if no file list exists yet; if no file has this FileId,
		/// nothing changes and no error is raised.
		/// </summary>
		public void UpdateScanFile(string fileId, Action<ScanFile> update)
		{
			UpdateListElement<ScanFile>(Tokens.ScanFiles, f => f.FileId == fileId, update);
		}
	
		public IReadOnlyList<SelectedScanProfileDestination> Destinations
		{
			get { return Get<List<SelectedScanProfileDestination>>(Tokens.Destinations); }
			set { Set(Tokens.Destinations, value); }
		}

		public JsonObject UserSelectedSettings
		{
			get { return Get<JsonObject>(Tokens.UserSelectedSettings); }
			set { Set(Tokens.UserSelectedSettings, value); }
		}

		public JsonObject HalLogEntry
		{
			get { return Get<JsonObject>(Tokens.HalLogEntry); }
			set { Set(Tokens.HalLogEntry, value); }
		}

		/// <summary>
		/// Stored under the ScanJobs key; Item1 of each tuple is the job id, which the update
		/// methods match on.
		/// </summary>
		public IReadOnlyList<(string JobId, ScanJobStatus Status)> ScanJobStatuses
		{
			get { return Get<List<ValueTuple<string, ScanJobStatus>>>(Tokens.ScanJobs); }
			set { Set(Tokens.ScanJobs, value); }
		}

		public bool? AllScansStarted
		{
			get { return Get<bool?>(Tokens.AllScansStarted); }
			set { Set(Tokens.AllScansStarted, value);  }
		}
		
		public void AddScanJobStatus(ValueTuple<string, ScanJobStatus> elmt)
		{
			AddToList<ValueTuple<string, ScanJobStatus>>(Tokens.ScanJobs, elmt);
		}

		/// <summary>
		/// Replaces the whole tuple of the first job with this id; throws when no job list exists,
		/// and silently does nothing when the id is not found.
		/// </summary>
		public void UpdateScanJobStatus(string id, ScanJobStatus status)
		{
			OverrideListElement<ValueTuple<string, ScanJobStatus>>(Tokens.ScanJobs, t => t.Item1 == id, (id, status));
		}

		/// <summary>
		/// Upsert: with a stored list of ("j1", A), calling with "j1" replaces that entry, while
		/// calling with "j2" appends a new one; the list is created if missing.
		/// </summary>
		public void AddOrUpdateScanJobStatus(string id, ScanJobStatus status)
		{
			AddOrUpdateListElement<ValueTuple<string, ScanJobStatus>>(Tokens.ScanJobs, t => t.Item1 == id, (id, status));
		}

		/// <summary>
		/// Thin pass-through to the content object, so callers can reach keys that have no
		/// property; what required does is decided by JsonObject.Get.
		/// </summary>
		public T Get<T>(string key, bool required = false)
		{
			return m_content.Get<T>(key, required);
		}

		public void Set<T>(string key, T value)
		{
			m_content.Set<T>(key, value);
		}

		public void Remove(string key)
		{
			m_content.Remove(key);
		}

		#region Private methods

		/// <summary>
		/// Creates and stores an empty array under the key when none exists, then appends the
		/// element converted with JsonValue.FromValue.
		/// </summary>
		internal void AddToList<T>(string key, T elmt)
		{
			var list = m_content.Get<JsonArray>(key);
			if (list == null)
			{
				list = new JsonArray();
				m_content.Set(key, list);
			}
			list.Add(JsonValue.FromValue<T>(elmt));
		}

		/// <summary>
		/// A missing array is treated as nothing to remove; otherwise each element is converted to
		/// T and tested, and all matches are removed.
		/// </summary>
		internal void RemoveFromList<T>(string key, Func<T, bool> matches)
		{
			var list = m_content.Get<JsonArray>(key);
			if (list == null)
			{
				return;
			}

			list.RemoveAll(v => matches(v.As<T>()));
		}

		/// <summary>
		/// Only the first matching element is updated; elements after it are not tested.
		/// </summary>
		internal void UpdateListElement<T>(string key, Func<T, bool> select, Action<T> update)
		{
			var list = m_content.Get<JsonArray>(key);
			if (list == null)
			{
				throw new InvalidOperationException($"Ticket[{Id}] Cannot update element from list, list is empty...");
			}

			for (var i = 0; i < list.Count; i++)
			{
				// The element is read out as T, changed by update and then written back with
				// FromValue, so the change reaches the stored array and not only the local value.
				var s = list[i].As<T>();
				if (select(s))
				{
					update(s);
					list[i] = JsonValue.FromValue(s);
					return;
				}
			}
		}

		/// <summary>
		/// Like UpdateListElement but replaces the first match with a ready element instead of
		/// changing it; also throws when the key holds no array.
		/// </summary>
		internal void OverrideListElement<T>(string key, Func<T, bool> select, T element)
		{
			var list = m_content.Get<JsonArray>(key);
			if (list == null)
			{
				throw new InvalidOperationException($"Ticket[{Id}] Cannot update element from list, list is empty...");
			}

			for (var i = 0; i < list.Count; i++)
			{
				var s = list[i].As<T>();
				if (select(s))
				{
					list[i] = JsonValue.FromValue(element);
					return;
				}
			}
		}
		
		/// <summary>
		/// Unlike UpdateListElement and OverrideListElement, a missing array is created here, so
		/// this path never throws for an absent key.
		/// </summary>
		internal void AddOrUpdateListElement<T>(string key, Func<T, bool> select, T element)
		{
			var list = m_content.Get<JsonArray>(key);
			if (list == null)
			{
				list = new JsonArray();
				m_content.Set(key, list);
			}

			for (var i = 0; i < list.Count; i++)
			{
				var s = list[i].As<T>();
				if (select(s))
				{
					list[i] = JsonValue.FromValue(element);
					return;
				}
			}
			list.Add(JsonValue.FromValue(element));
		}

		#endregion
		
		/// <summary>
		/// Destinations must be set before calling: the join runs before any null check, and Select
		/// on a null list throws ArgumentNullException. Destination ids "a" and "b" give "a|b".
		/// </summary>
		public HALLogEntry ToHALLogEntry()
		{
			// One timestamp is read so Date and DateUnblocked are equal.
			var now = DateTime.Now;
			var entry = new HALLogEntry()
			{
				Date = now,
				DateUnblocked = now,

				Destination = string.Join("|", Destinations.Select(d => d.Id).ToArray())
			};

			// Without a stored log entry, the result carries only the dates and destinations, and
			// every other field keeps its default.
			if (HalLogEntry == null || HalLogEntry.IsNull)
			{
				return entry;
			}

			// Missing Title, FullName and Type fall back to "ScanJob", "anonymous" and "Scan";
			// other missing fields take whatever Get returns for their type.
			entry.Title				= HalLogEntry.Get<string>("Title") ?? "ScanJob";
			entry.FullName          = HalLogEntry.Get<string>("FullName") ?? "anonymous";
			entry.AlreadyPaid		= HalLogEntry.Get<bool>("AlreadyPaid");
			entry.Application		= HalLogEntry.Get<string>("Application");
			entry.Code				= HalLogEntry.Get<string>("Code");
			entry.ColorPages		= HalLogEntry.Get<int>("ColorPages");
			entry.Copies			= HalLogEntry.Get<int>("Copies");
			entry.Cost				= HalLogEntry.Get<double>("Cost");
			entry.Density			= HalLogEntry.Get<int>("Density");
			entry.AlreadyPaid		= HalLogEntry.Get<bool>("AlreadyPaid");
			entry.Application		= HalLogEntry.Get<string>("Application");
			entry.Domain			= HalLogEntry.Get<string>("Domain");
			entry.Driver			= HalLogEntry.Get<string>("Driver");
			entry.Features			= HalLogEntry.Get<string>("Features");
			entry.HasSeparatorPage	= HalLogEntry.Get<bool>("HasSeparatorPage");
			entry.IsDuplex			= HalLogEntry.Get<bool>("IsDuplex");
			entry.IsEconoMode		= HalLogEntry.Get<bool>("IsEconoMode");
			entry.IsFolded			= HalLogEntry.Get<bool>("IsFolded");
			entry.IsHighQuality		= HalLogEntry.Get<bool>("IsHighQuality");
			entry.IsLandscape		= HalLogEntry.Get<bool>("IsLandscape");
			entry.IsPrinted			= HalLogEntry.Get<bool>("IsPrinted");
			// Read as nullable so an absent IsCompleted can fall back to IsPrinted instead of
			// becoming false.
			entry.IsCompleted		= HalLogEntry.Get<bool?>("IsCompleted") ?? entry.IsPrinted;
			entry.IsStapled			= HalLogEntry.Get<bool>("IsStapled");
			entry.IsColor			= HalLogEntry.Get<bool>("IsColor");
			entry.JobId				= HalLogEntry.Get<string>("JobId");
			entry.Key				= HalLogEntry.Get<string>("Key");
			entry.LogicalPages		= HalLogEntry.Get<int>("LogicalPages");
			// Set to true whatever the stored entry holds.
			entry.LoginTrusted		= true;
			entry.Media				= HalLogEntry.Get<string>("Media");
			entry.NumJobs			= HalLogEntry.Get<int>("NumJobs");
			entry.Operation			= HalLogEntry.Get<DateTime>("Operation");
			entry.OutputBin			= HalLogEntry.Get<string>("OutputBin");
			entry.Pages				= HalLogEntry.Get<int>("Pages");
			entry.Queue				= HalLogEntry.Get<string>("Queue");
			entry.QueueSite			= HalLogEntry.Get<string>("QueueSite");
			entry.PrintServerIP		= HalLogEntry.Get<string>("PrintServerIP");
			entry.Size				= HalLogEntry.Get<long>("Size");
			entry.SpoolFormat		= HalLogEntry.Get<string>("SpoolFormat");
			entry.RealCost			= HalLogEntry.Get<double>("RealCost");
			entry.NumJobs			= HalLogEntry.Get<int>("NumJobs");
			entry.RemotePrint		= HalLogEntry.Get<bool>("RemotePrint");
			entry.Printer			= HalLogEntry.Get<string>("Printer");
			entry.SpoolerSource		= HalLogEntry.Get<string>("SpoolerSource");
			entry.SpoolerId			= HalLogEntry.Get<int?>("SpoolerId");
			entry.RemoteJobId		= HalLogEntry.Get<string>("RemoteJobId");
			entry.SpoolerCopies		= HalLogEntry.Get<int>("SpoolerCopies");
			entry.SpoolerNup		= HalLogEntry.Get<int>("SpoolerNup");
			entry.SpoolerPages		= HalLogEntry.Get<int>("SpoolerPages");
			entry.YDPI				= HalLogEntry.Get<int>("YDPI");
			entry.XDPI				= HalLogEntry.Get<int>("XDPI");
			entry.Version			= HalLogEntry.Get<int>("Version");
			entry.User				= HalLogEntry.Get<string>("User");
			entry.UID				= HalLogEntry.Get<string>("UID");
			entry.Type				= HalLogEntry.Get<string>("Type") ?? "Scan";
			entry.Tray				= HalLogEntry.Get<string>("Tray");
			entry.TransactionId		= HalLogEntry.Get<long?>("TransactionId");
			
			return entry;
		}

		/// <summary>
		/// Writes the content keys in their enumeration order; an absent or empty content is
		/// written as {} rather than null.
		/// </summary>
		public static void JsonSerialize(ScanTicket ticket, CrystalJsonWriter writer)
		{
			if (ticket.m_content == null || ticket.m_content.Count == 0)
			{
				writer.WriteEmptyObject();
				return;
			}
			var state = writer.BeginObject();
			foreach (var kv in ticket.m_content)
			{
				writer.WriteField(kv.Key, kv.Value);
			}
			writer.EndObject(state);
		}

		/// <summary>
		/// Builds the ticket around the object returned by AsObject(true), so the ticket and that
		/// object are the same instance from then on.
		/// </summary>
		public static ScanTicket JsonDeserialize(JsonValue value, ICrystalJsonTypeResolver resolver)
		{
			var obj = value.AsObject(true);
			return new ScanTicket(obj);
		}

		/// <summary>
		/// A null ticket or null content packs to JSON null; otherwise the ticket's own content
		/// object is returned, so changes to it show in the ticket.
		/// </summary>
		public static JsonValue JsonPack(ScanTicket ticket, CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			if (ticket == null || ticket.m_content == null)
			{
				return JsonNull.Null;
			}
			return ticket.m_content;
		}

		/// <summary>
		/// Explicit interface implementation that forwards to the static JsonPack so both entry
		/// points give the same result.
		/// </summary>
		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => JsonPack(this, settings, resolver);

		/// <summary>
		/// Overload for callers that already hold a JsonObject; it wraps the object directly with
		/// no conversion.
		/// </summary>
		public static ScanTicket JsonDeserialize(JsonObject value, ICrystalJsonTypeResolver resolver)
		{
			return new ScanTicket(value);
		}

	}
}
