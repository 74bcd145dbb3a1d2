/*
 * Converts statistics entities from the v60 layout into the v51 layout for seven kinds of record:
 * documents, document events, members, roles, incidents, server counters and queue counters.
 * CanConvert reports whether a pair is supported, either by data-model entity type or by CLR type.
 * TryConvert picks the static mapping method from the entity's runtime type, and Convert throws
 * when TryConvert refuses. Each mapping method checks its source against null and returns a newly
 * built v51 object filled from the source's properties, leaving the source unchanged. The class
 * keeps no state and is used through the read-only Default instance.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Statistics.Entities.V60;
using Renvolia.Watchdoc.Statistics.Entities.V51;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>Helper class to convert between v60 and v51 entities</summary>
	public class Watchdoc60To51EntityConverter : IEntityConverter
	{
		/// <summary>
		/// Private, so Default is the only instance, created once when the class is first used.
		/// </summary>
		private Watchdoc60To51EntityConverter()
		{ }

		public static readonly Watchdoc60To51EntityConverter Default = new Watchdoc60To51EntityConverter();

		#region IEntityConverter...

		/// <summary>
		/// Tests the source against each of the seven v60 model types in turn and accepts only its
		/// own v51 counterpart; an unlisted source, for example any v51 type, returns false.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == Watchdoc60DataModel.Instance.Documents)
			{
				return into == Watchdoc51DataModel.Instance.Documents;
			}
			if (from == Watchdoc60DataModel.Instance.DocumentsEvents)
			{
				return into == Watchdoc51DataModel.Instance.DocumentsEvents;
			}
			if (from == Watchdoc60DataModel.Instance.Members)
			{
				return into == Watchdoc51DataModel.Instance.Members;
			}
			if (from == Watchdoc60DataModel.Instance.Roles)
			{
				return into == Watchdoc51DataModel.Instance.Roles;
			}
			if (from == Watchdoc60DataModel.Instance.Incidents)
			{
				return into == Watchdoc51DataModel.Instance.Incidents;
			}
			if (from == Watchdoc60DataModel.Instance.ServerCounters)
			{
				return into == Watchdoc51DataModel.Instance.ServerCounters;
			}
			if (from == Watchdoc60DataModel.Instance.QueueCounters)
			{
				return into == Watchdoc51DataModel.Instance.QueueCounters;
			}

			return false;
		}

		/// <summary>
		/// Type-based twin of the overload above; comparisons are exact, so derived types and
		/// identical from/into pairs give false, though TryConvert returns the entity itself for
		/// identical types.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == typeof(Document60Entity))
			{
				return into == typeof(Document51Entity);
			}
			if (from == typeof(DocumentsEvents60Entity))
			{
				return into == typeof(DocumentsEvents51Entity);
			}
			if (from == typeof(Member60Entity))
			{
				return into == typeof(Member51Entity);
			}
			if (from == typeof(Role60Entity))
			{
				return into == typeof(Role51Entity);
			}
			if (from == typeof(Incident60Entity))
			{
				return into == typeof(Incident51Entity);
			}
			if (from == typeof(QueueCounter60Entity))
			{
				return into == typeof(QueueCounter51Entity);
			}
			if (from == typeof(ServerCounter60Entity))
			{
				return into == typeof(ServerCounter51Entity);
			}

			return false;
		}

		/// <summary>
		/// Null arguments fail the contracts before TryConvert runs; a refused pair, for instance
		/// an Incident60Entity into Role51Entity, becomes an ArgumentException whose message names
		/// the entity and the target type's short name.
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
			// The cast cannot fail once Convert returns, because TryConvert only succeeds with an
			// object whose type is exactly the requested one.
			return (TEntityInfo)Convert(entity, typeof(TEntityInfo));
		}

		/// <summary>
		/// Returns false instead of throwing on null input or an unsupported pair; on success,
		/// result is either the original entity or a new v51 object.
		/// </summary>
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			result = null;
			if (entity == null) return false;
			if (into == null) return false;
			// Identity case: the entity itself is handed back, so the caller and the source share
			// one object.
			if (entity.GetType() == into)
			{ // meme type
				result = entity;
				return true;
			}
			// Each branch casts with 'as', so subclasses of a v60 type also match. Once a source
			// type matches, a wrong target ends the search with false: a ServerCounter60Entity
			// requested as QueueCounter51Entity reaches the server-counter branch and stops there.
			Document60Entity doc60 = entity as Document60Entity;
			if (doc60 != null)
			{
				if (into != typeof(Document51Entity)) return false;
				result = Document60To51(doc60);
				return true;
			}
			DocumentsEvents60Entity evt60 = entity as DocumentsEvents60Entity;
			if (evt60 != null)
			{
				if (into != typeof(DocumentsEvents51Entity)) return false;
				result = DocumentEvents60To51(evt60);
				return true;
			}
			Member60Entity member60 = entity as Member60Entity;
			if (member60 != null)
			{
				if (into != typeof(Member51Entity)) return false;
				result = Member60To51(member60);
				return true;
			}
			Role60Entity role60 = entity as Role60Entity;
			if (role60 != null)
			{
				if (into != typeof(Role51Entity)) return false;
				result = Role60To51(role60);
				return true;
			}
			Incident60Entity incident60 = entity as Incident60Entity;
			if (incident60 != null)
			{
				if (into != typeof(Incident51Entity)) return false;
				result = Incident60To51(incident60);
				return true;
			}
			ServerCounter60Entity sv60 = entity as ServerCounter60Entity;
			if (sv60 != null)
			{
				if (into != typeof(ServerCounter51Entity)) return false;
				result = ServerCounter60To51(sv60);
				return true;
			}
			QueueCounter60Entity qc60 = entity as QueueCounter60Entity;
			if (qc60 != null)
			{
				if (into != typeof(QueueCounter51Entity)) return false;
				result = QueueCounter60To51(qc60);
				return true;
			}
			// Reached by any entity outside the seven v60 types, such as a v51 entity requested as
			// a different v51 type.
			return false;
		}

		#endregion

		/// <summary>
		/// Unlike Document41To51, this takes NumCopies, SpoolFormat, the Spooler* counts, SourceId
		/// and the seven timing fields from the source. InNumCopies is still fixed at 1 and
		/// CutPagesColorCount at 0, whatever the source holds. The In* fields repeat their plain
		/// counterparts: a v60 document with NumCopies 3 and Sheets 10 becomes one with NumCopies
		/// 3, Sheets 10, InSheets 10 and InNumCopies 1.
		/// </summary>
		public static Document51Entity Document60To51(Document60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var doc = new Document51Entity
			{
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
				SpoolerCopies = source.SpoolerCopies,
				SpoolerNup = source.SpoolerNup,
				SpoolerPages = source.SpoolerPages,
				SourceId = source.SourceId,
				// fields INVERSED
				InIsColor = source.IsColor,		// NOTE: ISCOLOR est à l'envers!
				InSheets = source.Sheets,		// NOTE: INSHEETS: NbFeuilles, OUTSHEETS: nombre de feuilles imprimées
				InLogicalPages = source.LogicalPages,
				InColorPages = source.ColorPages,
				InIsDuplex = source.IsDuplex,
				InNumCopies = 1,
				// fields OUT
				CutPagesColorCount = 0,
				TimeSpooling = source.TimeSpooling,
				TimeWaitParsing = source.TimeWaitParsing,
				TimeParsing = source.TimeParsing,
				TimeAuthUser = source.TimeAuthUser,
				TimeWaitUser = source.TimeWaitUser,
				TimeWaitQueue = source.TimeWaitQueue,
				TimePrinting = source.TimePrinting
			};
			return doc;
		}

		/// <summary>
		/// Copies fifteen properties one to one into a new v51 event; nothing is derived or
		/// defaulted.
		/// </summary>
		public static DocumentsEvents51Entity DocumentEvents60To51(DocumentsEvents60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var evt = new DocumentsEvents51Entity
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
			return evt;
		}

		/// <summary>
		/// Carries over only DocId and RoleId; a null source fails the contract before anything is
		/// built.
		/// </summary>
		public static Member51Entity Member60To51(Member60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var member = new Member51Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId
			};
			return member;
		}

		/// <summary>
		/// Copies Id, Filter, Name and Description unchanged.
		/// </summary>
		public static Role51Entity Role60To51(Role60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var role = new Role51Entity
			{
				Id = source.Id,
				Filter = source.Filter,
				Name = source.Name,
				Description = source.Description
			};
			return role;
		}

		/// <summary>
		/// Straight copy of the incident into a new v51 incident, including DocId, the creation and
		/// resolution dates and the cached date parts from year down to minute plus day of week.
		/// </summary>
		public static Incident51Entity Incident60To51(Incident60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var incident = new Incident51Entity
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
				User = source.User
			};
			return incident;
		}

		/// <summary>
		/// Copies the server counter snapshot field for field: document and page totals, memory and
		/// disk figures, the per-component load averages and the NumFIR, NumFIL and NumWES counts
		/// as they stand.
		/// </summary>
		public static ServerCounter51Entity ServerCounter60To51(ServerCounter60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var ctr = new ServerCounter51Entity()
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

			return ctr;
		}

		/// <summary>
		/// Copies the queue counter field for field: supply levels, sheet totals by kind, network,
		/// coverage and status values, and the identifiers QueueId, ServerId and GroupId. No value
		/// is recomputed, so totals such as SheetsTotal reach v51 exactly as the source holds them.
		/// </summary>
		public static QueueCounter51Entity QueueCounter60To51(QueueCounter60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var counter = new QueueCounter51Entity()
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
				IPAddress = source.IPAddress,
				SheetsColorLow = source.SheetsColorLow,
				SheetsColorMedium = source.SheetsColorMedium,
				SheetsColorHigh = source.SheetsColorHigh,
				SheetsExtra1 = source.SheetsExtra1,
				SheetsExtra2 = source.SheetsExtra2
			};

			return counter;
		}

	}

}
