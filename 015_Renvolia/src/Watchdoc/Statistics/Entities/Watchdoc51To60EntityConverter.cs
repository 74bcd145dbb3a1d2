/*
 * Converts Watchdoc statistics entities from the 5.1 data model into their 6.0 counterparts. Two
 * CanConvert overloads say whether a pair is supported, one by data-model entity type and one by
 * CLR class. TryConvert sends an entity instance to one of seven static mapping methods based on
 * its runtime type. Convert wraps TryConvert and throws when no mapping applies, and its generic
 * form casts the result. Most mappings are plain field copies, while the document mapping also
 * derives the 6.0 output, spooler and actor fields from the 5.1 status and type strings.
 */
using System;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Statistics.Entities.V51;
using Renvolia.Watchdoc.Statistics.Entities.V60;

namespace Renvolia.Watchdoc.Statistics.Entities
{

	/// <summary>Converter entités Watchdoc 5.1 -> 6.0</summary>
	public class Watchdoc51To60EntityConverter : IEntityConverter
	{

		#region Default instance...

		/// <summary>
		/// This is the only instance that can exist, because the constructor is private, and
		/// callers reach the converter through it.
		/// </summary>
		public static Watchdoc51To60EntityConverter Default = new Watchdoc51To60EntityConverter();

		private Watchdoc51To60EntityConverter()
		{ }

		#endregion

		/// <summary>
		/// Each of the seven 5.1 entity types maps only to the 6.0 type of the same name, and an
		/// unlisted source returns false. Identical types are accepted before the table, which
		/// matches TryConvert returning an entity unchanged when it already has the target type.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));
			if (from == into) return true;

			if (from == Watchdoc51DataModel.Instance.Documents) return into == Watchdoc60DataModel.Instance.Documents;
			if (from == Watchdoc51DataModel.Instance.DocumentsEvents) return into == Watchdoc60DataModel.Instance.DocumentsEvents;
			if (from == Watchdoc51DataModel.Instance.Members) return into == Watchdoc60DataModel.Instance.Members;
			if (from == Watchdoc51DataModel.Instance.Roles) return into == Watchdoc60DataModel.Instance.Roles;
			if (from == Watchdoc51DataModel.Instance.Incidents) return into == Watchdoc60DataModel.Instance.Incidents;
			if (from == Watchdoc51DataModel.Instance.ServerCounters) return into == Watchdoc60DataModel.Instance.ServerCounters;
			if (from == Watchdoc51DataModel.Instance.QueueCounters) return into == Watchdoc60DataModel.Instance.QueueCounters;
			// Besides the 5.1 sources, the 6.0 model's DocumentsMigrate54 entity type is accepted
			// as a source, and Documents is its only target.
			if (from == Watchdoc60DataModel.Instance.DocumentsMigrate54 && into == Watchdoc60DataModel.Instance.Documents) return true;

			return false;
		}

		/// <summary>
		/// This gives the same pairing as the other overload but is keyed on CLR entity classes.
		/// Matching uses exact Type equality, so a subclass of a listed 5.1 class returns false
		/// unless it equals into.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));
			if (from == into) return true;

			if (from == typeof(Document51Entity)) return into == typeof(Document60Entity);
			if (from == typeof(DocumentsEvents51Entity)) return into == typeof(DocumentsEvents60Entity);
			if (from == typeof(Member51Entity)) return into == typeof(Member60Entity);
			if (from == typeof(Role51Entity)) return into == typeof(Role60Entity);
			if (from == typeof(Incident51Entity)) return into == typeof(Incident60Entity);
			if (from == typeof(QueueCounter51Entity)) return into == typeof(QueueCounter60Entity);
			if (from == typeof(ServerCounter51Entity)) return into == typeof(ServerCounter60Entity);

			return false;
		}

		/// <summary>
		/// This is the strict form of TryConvert: a false result becomes an ArgumentException
		/// naming the entity and the target type. Callers that may meet unsupported pairs should
		/// call TryConvert or check CanConvert first.
		/// </summary>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, nameof(entity));
			Contract.NotNull(into, nameof(into));

			IEntityInfo result;
			if (!TryConvert(entity, into, out result))
			{
				throw new ArgumentException($"Cannot convert entity {entity} into type {into.Name}");
			}
			return result;
		}

		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : IEntityInfo
		{
			// TEntityInfo must be the concrete target class. An interface or base class matches
			// none of the exact type checks in TryConvert, so the call throws before the cast.
			// When Convert does return, the result's type equals TEntityInfo.
			return (TEntityInfo)Convert(entity, typeof(TEntityInfo));
		}

		/// <summary>
		/// Null arguments return false with result null, and no exception is thrown. An entity
		/// whose runtime type already equals into is returned as the same instance, not copied.
		/// Otherwise the first 5.1 class that matches through an as-test fixes the only acceptable
		/// target, and a different target returns false without trying the later cases. Each
		/// success builds a new 6.0 object.
		/// </summary>
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			result = null;
			if (entity == null) return false;
			if (into == null) return false;
			if (entity.GetType() == into)
			{
				result = entity;
				return true;
			}

			var doc51 = entity as Document51Entity;
			if (doc51 != null)
			{
				// For example, a Document51Entity asked for typeof(Member60Entity) stops here with
				// false.
				if (into != typeof(Document60Entity)) return false;
				result = Document51To60(doc51);
				return true;
			}

			var docEv51 = entity as DocumentsEvents51Entity;
			if (docEv51 != null)
			{
				if (into != typeof(DocumentsEvents60Entity)) return false;
				result = DocumentEvents51To60(docEv51);
				return true;
			}

			var member51 = entity as Member51Entity;
			if (member51 != null)
			{
				if (into != typeof(Member60Entity)) return false;
				result = Member51To60(member51);
				return true;
			}

			var role51 = entity as Role51Entity;
			if (role51 != null)
			{
				if (into != typeof(Role60Entity)) return false;
				result = Role51To60(role51);
				return true;
			}

			var incident51 = entity as Incident51Entity;
			if (incident51 != null)
			{
				if (into != typeof(Incident60Entity)) return false;
				result = Incident51To60(incident51);
				return true;
			}

			var servCount51 = entity as ServerCounter51Entity;
			if (servCount51 != null)
			{
				if (into != typeof(ServerCounter60Entity)) return false;
				result = ServerCounter51To60(servCount51);
				return true;
			}

			var queueCount51 = entity as QueueCounter51Entity;
			if (queueCount51 != null)
			{
				if (into != typeof(QueueCounter60Entity)) return false;
				result = QueueCounter51To60(queueCount51);
				return true;
			}

			// This is reached for any entity that is not one of the seven 5.1 classes, including a
			// 6.0 entity asked for a different type.
			return false;
		}

		/// <summary>Convertit une entité Document 5.1 en Document 6.0</summary>
		public static Document60Entity Document51To60([NotNull] Document51Entity source)
		{
			// The first block copies each 5.1 field into the 6.0 field of the same name. The
			// In-prefixed 6.0 fields repeat IsColor, Sheets, LogicalPages, ColorPages and
			// IsDuplex, except InNumCopies, which comes from the source's own InNumCopies rather
			// than from NumCopies.
			Contract.NotNull(source, nameof(source));

			// This is true when Status is none of the five listed values. The comparison is
			// ordinal and case-sensitive, so "failed" counts as unlisted. Example: Status "Failed"
			// gives false, so Completed equals IsPrinted and Saving is true. Status "Saved" gives
			// true, so Completed is true and Saving is false.
			var uncompletedStatus = !(
				   source.Status == "Cancelled"
				|| source.Status == "Deleted"
				|| source.Status == "Failed"
				|| source.Status == "Ignored"
				|| source.Status == "NotPrinted"
			);

			// PhysicalInput is true only for Type "scan" or "copy". PhysicalOutput is false when
			// Type is "scan" or "pdf" or Status is "Saved" or "Emailed", so a "copy" job saved
			// this way has input but no output. SpoolerJobId is JobId as text. SpoolerDate and
			// SpoolerServerId reuse DateSpooled and ServerId. SpoolerServerType and
			// ActorTargetType fall back to "unknown" only for scans. ActorType is always
			// "unknown". Modified, TransfoProfile, SpoolerUserId, SpoolerServerVersion,
			// SpoolerRetries and the other actor fields are null.
			return new Document60Entity()
			{
				// champs hérités de la version 5.1
				Id = source.Id,
				Queue = source.Queue,
				JobId = source.JobId,
				JobKey = source.JobKey,
				Title = source.Title,
				Domain = source.Domain,
				User = source.User,
				StationId = source.StationId,
				IpAddress = source.IpAddress,
				Code = source.Code,
				DateSpooled = source.DateSpooled,
				Sheets = source.Sheets,
				Density = source.Density,
				Saturation = source.Saturation,
				Media = source.Media,
				Surface = source.Surface,
				Size = source.Size,
				DateOperation = source.DateOperation,
				Printer = source.Printer,
				Status = source.Status,
				IsPrinted = source.IsPrinted,
				TransactionId = source.TransactionId,
				IsColor = source.IsColor,
				Type = source.Type,
				CacheYear = source.CacheYear,
				CacheMonth = source.CacheMonth,
				CacheDay = source.CacheDay,
				CacheHour = source.CacheHour,
				Price = source.Price,
				FullName = source.FullName,
				GroupId = source.GroupId,
				ServerId = source.ServerId,
				OperatingSystem = source.OperatingSystem,
				JobUid = source.JobUid,
				Destination = source.Destination,
				ColorPages = source.ColorPages,
				LogicalPages = source.LogicalPages,
				VirtualCost = source.VirtualCost,
				IsDuplex = source.IsDuplex,
				IsStapled = source.IsStapled,
				IsFolded = source.IsFolded,
				PaperType = source.PaperType,
				InputTray = source.InputTray,
				Features = source.Features,
				RedirectedFrom = source.RedirectedFrom,
				DateUnblocked = source.DateUnblocked,
				RealCost = source.RealCost,
				Filter = source.Filter,
				IsEconomode = source.IsEconomode,
				MovedFlag = source.MovedFlag,
				PrintedPages = source.PrintedPages,
				QueueStatus = source.QueueStatus,
				QueueLoad = source.QueueLoad,
				NumCopies = source.NumCopies,
				SpoolFormat = source.SpoolFormat,

				// champs hérités de la version 5.1
				InIsColor = source.IsColor,
				InSheets = source.Sheets,
				InLogicalPages = source.LogicalPages,
				InColorPages = source.ColorPages,
				InIsDuplex = source.IsDuplex,
				InNumCopies = source.InNumCopies,
				CutPagesColorCount = source.CutPagesColorCount,
				TimeSpooling = source.TimeSpooling,
				TimeWaitParsing = source.TimeWaitParsing,
				TimeParsing = source.TimeParsing,
				TimeAuthUser = source.TimeAuthUser,
				TimeWaitUser = source.TimeWaitUser,
				TimeWaitQueue = source.TimeWaitQueue,
				TimePrinting = source.TimePrinting,

				// -------------
				// *** OUTPUT ***
				// -------------

				Completed = source.IsPrinted || uncompletedStatus,

				Modified = null, // very new, not available in V5

				// currently define as scan + copy
				PhysicalInput = source.Type == "scan" || source.Type == "copy",

				// text but should depends on type and status for scan : is email or pdf
				PhysicalOutput = !(source.Type == "scan" || source.Type == "pdf" || source.Status == "Saved" || source.Status == "Emailed"),

				// cancel or deleted or failed or ignored or in the status NotPrinted
				Saving = !uncompletedStatus,

				// no information available currently in current version 6.0
				TransfoProfile = null,

				// -------------
				// * SPOOLER **
				// -------------

				SpoolerJobId       = source.JobId.ToString(),
				SpoolerUserId      = null, // not yet available : will be available on agency mode !!
				SpoolerServerId    = source.ServerId,
				SpoolerServerType  = source.Type != "scan" ? "winspool" : "unknown",
				SpoolerServerVersion = null,
				SpoolerDate      = source.DateSpooled,
				SpoolerRetries      = null,

				// -------------
				// * ACTOR ***
				// -------------
				// wait on agency mode
				ActorType        = "unknown",
				ActorVer         = null,
				ActorOrigin      = null,
				ActorUserId      = null,
				ActorTargetType  = source.Type != "scan" ? "device" : "unknown",
				ActorTargetInfo  = null
			};
		}

		/// <summary>Convertit une entité DocumentEvent 5.1 en DocumentEvent 6.0</summary>
		public static DocumentsEvents60Entity DocumentEvents51To60([NotNull] DocumentsEvents51Entity source)
		{
			// All fifteen properties are copied under identical names, including the EvenType
			// spelling shared by both models, and nothing is derived.
			Contract.NotNull(source, nameof(source));
			return new DocumentsEvents60Entity()
			{
				DocumentID = source.DocumentID,
				EvenType = source.EvenType,
				EventDate = source.EventDate,
				Filter = source.Filter,
				Savings = source.Savings,
				MovedFlag = source.MovedFlag,
				WatchdocObjectID = source.WatchdocObjectID,
				Origin = source.Origin,
				Field = source.Field,
				Value = source.Value,
				Previous = source.Previous,
				Flag = source.Flag,
				Amount = source.Amount,
				Text = source.Text,
				Extra = source.Extra
			};
		}

		/// <summary>Convertit une entité Member 5.1 en Member 6.0</summary>
		public static Member60Entity Member51To60([NotNull] Member51Entity source)
		{
			// Only DocId and RoleId are set, so any other 6.0 member property keeps its default
			// value.
			Contract.NotNull(source, nameof(source));
			return new Member60Entity()
			{
				DocId = source.DocId,
				RoleId = source.RoleId,
			};
		}

		/// <summary>Convertit une entité Role 5.1 en Role 6.0</summary>
		public static Role60Entity Role51To60([NotNull] Role51Entity source)
		{
			// The four role fields are copied one to one.
			Contract.NotNull(source, nameof(source));
			return new Role60Entity()
			{
				Id = source.Id,
				Filter = source.Filter,
				Name = source.Name,
				Description = source.Description
			};
		}

		/// <summary>Convertit une entité Incident 5.1 en Incident 6.0</summary>
		public static Incident60Entity Incident51To60([NotNull] Incident51Entity source)
		{
			// This is a straight copy, including the cached date parts, DateCreated and
			// DateResolved, with no value recomputed.
			Contract.NotNull(source, nameof(source));
			return new Incident60Entity()
			{
				Id = source.Id,
				Type = source.Type,
				Station = source.Station,
				Queue = source.Queue,
				Code = source.Code,
				MovedFlag = source.MovedFlag,
				Title = source.Title,
				IsDeleted = source.IsDeleted,
				QueueGroup = source.QueueGroup,
				CacheDay = source.CacheDay,
				CacheDayOfWeek = source.CacheDayOfWeek,
				CacheHour = source.CacheHour,
				CacheMinute = source.CacheMinute,
				CacheMonth = source.CacheMonth,
				CacheYear = source.CacheYear,
				DateCreated = source.DateCreated,
				DateResolved = source.DateResolved,
				Description = source.Description,
				DocId = source.DocId,
				Error = source.Error,
				IsRefund = source.IsRefund,
				QueueSite = source.QueueSite,
				User = source.User,
				SourceId = source.SourceId
			};
		}

		/// <summary>Convertit une entité ServerCounter 5.1 en ServerCounter 6.0</summary>
		public static ServerCounter60Entity ServerCounter51To60([NotNull] ServerCounter51Entity source)
		{
			// Every assigned 6.0 property takes the 5.1 property of the same name, and none is
			// derived or given a default.
			Contract.NotNull(source, nameof(source));
			return new ServerCounter60Entity()
			{
				MovedFlag = source.MovedFlag,
				Date = source.Date,
				DocsDeleted = source.DocsDeleted,
				DocsPrinted = source.DocsPrinted,
				DocsSpooled = source.DocsSpooled,
				FreeMemory = source.FreeMemory,
				Level = source.Level,
				LoadAverage = source.LoadAverage,
				PagesDeleted = source.PagesDeleted,
				PagesPrinted = source.PagesPrinted,
				PagesSpooled = source.PagesSpooled,
				QueuedJobs = source.QueuedJobs,
				ServerId = source.ServerId,
				ServerMemory = source.ServerMemory,
				SpoolFreeDisk = source.SpoolFreeDisk,
				SqlQueries = source.SqlQueries,
				Stations = source.Stations,
				Timeslot = source.Timeslot,
				Uptime = source.Uptime,
				WatchdocVersion = source.WatchdocVersion,
				NumQueues = source.NumQueues,
				NumFIR = source.NumFIR,
				NumFIL = source.NumFIL,
				NumWES = source.NumWES,
				WatchdocLoadAverage = source.WatchdocLoadAverage,
				SpoolerLoadAverage = source.SpoolerLoadAverage,
				SQLLoadAverage = source.SQLLoadAverage,
				LDAPLoadAverage = source.LDAPLoadAverage
			};
		}

		/// <summary>Convertit une entité QueueCounter 5.1 en QueueCounter 6.0</summary>
		public static QueueCounter60Entity QueueCounter51To60([NotNull] QueueCounter51Entity source)
		{
			// The counters, levels and statuses are copied one to one. Serial and MacAddress are
			// set to null rather than read from the source.
			Contract.NotNull(source, nameof(source));
			return new QueueCounter60Entity()
			{
				MovedFlag = source.MovedFlag,
				Timeslot = source.Timeslot,
				Uptime = source.Uptime,
				CoverageAverage = source.CoverageAverage,
				CoverageBlack = source.CoverageBlack,
				CoverageCyan = source.CoverageCyan,
				CoverageMagenta = source.CoverageMagenta,
				CoverageYellow = source.CoverageYellow,
				Date = source.Date,
				GroupId = source.GroupId,
				HasSnmp = source.HasSnmp,
				JobsQueued = source.JobsQueued,
				Level = source.Level,
				LevelDrumBlack = source.LevelDrumBlack,
				LevelDrumCyan = source.LevelDrumCyan,
				LevelDrumMagenta = source.LevelDrumMagenta,
				LevelDrumYellow = source.LevelDrumYellow,
				LevelFuser = source.LevelFuser,
				LevelInputManual = source.LevelInputManual,
				LevelInputOther = source.LevelInputOther,
				LevelInputTray1 = source.LevelInputTray1,
				LevelInputTray2 = source.LevelInputTray2,
				LevelInputTray3 = source.LevelInputTray3,
				LevelInputTray4 = source.LevelInputTray4,
				LevelOutputBin1 = source.LevelOutputBin1,
				LevelOutputBin2 = source.LevelOutputBin2,
				LevelOutputOther = source.LevelOutputOther,
				LevelStaples = source.LevelStaples,
				LevelTonerBlack = source.LevelTonerBlack,
				LevelTonerCyan = source.LevelTonerCyan,
				LevelTonerMagenta = source.LevelTonerMagenta,
				LevelTonerYellow = source.LevelTonerYellow,
				LevelTransfer = source.LevelTransfer,
				LevelWaste = source.LevelWaste,
				NetworkInbound = source.NetworkInbound,
				NetworkOutbound = source.NetworkOutbound,
				PacketLoss = source.PacketLoss,
				PagesQueued = source.PagesQueued,
				PingTime = source.PingTime,
				QueueId = source.QueueId,
				ServerId = source.ServerId,
				SheetsA3 = source.SheetsA3,
				SheetsA4 = source.SheetsA4,
				SheetsBlack = source.SheetsBlack,
				SheetsBlackCopy = source.SheetsBlackCopy,
				SheetsBlackPrint = source.SheetsBlackPrint,
				SheetsColor = source.SheetsColor,
				SheetsColorCopy = source.SheetsColorCopy,
				SheetsColorPrint = source.SheetsColorPrint,
				SheetsCopy = source.SheetsCopy,
				SheetsDuplex = source.SheetsDuplex,
				SheetsFax = source.SheetsFax,
				SheetsPrint = source.SheetsPrint,
				SheetsScan = source.SheetsScan,
				SheetsSession = source.SheetsSession,
				SheetsTotal = source.SheetsTotal,
				StatusError = source.StatusError,
				StatusOffline = source.StatusOffline,
				StatusPaused = source.StatusPaused,
				StatusPowerSave = source.StatusPowerSave,
				StatusProcessing = source.StatusProcessing,
				StatusReady = source.StatusReady,
				StatusUnreachable = source.StatusUnreachable,
				StatusWarmingUp = source.StatusWarmingUp,
				StorageFreeDisk = source.StorageFreeDisk,
				// new fields in 4.6
				IPAddress = source.IPAddress,
				SheetsColorLow = source.SheetsColorLow,
				SheetsColorMedium = source.SheetsColorMedium,
				SheetsColorHigh = source.SheetsColorHigh,
				SheetsExtra1 = source.SheetsExtra1,
				SheetsExtra2 = source.SheetsExtra2,
				// new fields in 4.7.3
				Serial = null,
				MacAddress = null
			};
		}

	}

}
