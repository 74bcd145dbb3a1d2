/*
 * Maps statistics entities from the 42 data model to their 60 counterparts for documents, members,
 * roles, incidents, server counters and queue counters. The two CanConvert overloads answer
 * whether a pair is supported, checked by entity-type descriptor or by CLR type. Convert delegates
 * to TryConvert, which picks a static mapping method from the entity's runtime type. Each mapping
 * method copies the fields both models share. It fills fields that exist only in 60 with null, a
 * fixed default, or a value inferred from the 42 Status and Type strings. The converter holds no
 * state and is reached through the static Default instance.
 */
using System;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Statistics.Entities.V42;
using Renvolia.Watchdoc.Statistics.Entities.V60;

namespace Renvolia.Watchdoc.Statistics.Entities
{

	/// <summary>
	/// Has no instance fields, so one shared object serves every caller; the conversion pairs are
	/// fixed in code rather than registered.
	/// </summary>
	public class Watchdoc42To60EntityConverter : IEntityConverter
	{

		/// <summary>
		/// Private, so code outside the class obtains the converter only through Default.
		/// </summary>
		private Watchdoc42To60EntityConverter()
		{
		}

		/// <summary>
		/// Each 42 descriptor supports exactly one target, its 60 counterpart, and any other pair
		/// returns false. Unlike TryConvert, a descriptor paired with itself is not reported as
		/// convertible. The descriptors are compared by identity against the Instance singletons,
		/// so a separately built descriptor with the same shape does not match.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == Watchdoc42DataModel.Instance.Documents) return into == Watchdoc60DataModel.Instance.Documents;
			if (from == Watchdoc42DataModel.Instance.Members) return into == Watchdoc60DataModel.Instance.Members;
			if (from == Watchdoc42DataModel.Instance.Roles) return into == Watchdoc60DataModel.Instance.Roles;
			if (from == Watchdoc42DataModel.Instance.Incidents) return into == Watchdoc60DataModel.Instance.Incidents;
			if (from == Watchdoc42DataModel.Instance.ServerCounters) return into == Watchdoc60DataModel.Instance.ServerCounters;
			if (from == Watchdoc42DataModel.Instance.QueueCounters) return into == Watchdoc60DataModel.Instance.QueueCounters;
			return false;
		}

		/// <summary>
		/// Uses exact type equality, so a subclass of a 42 entity type gives false here. TryConvert
		/// matches with `as`, so it would still convert an instance of such a subclass.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == typeof(Document42Entity)) return into == typeof(Document60Entity);
			if (from == typeof(Member42Entity)) return into == typeof(Member60Entity);
			if (from == typeof(Role42Entity)) return into == typeof(Role60Entity);
			if (from == typeof(Incident42Entity)) return into == typeof(Incident60Entity);
			if (from == typeof(QueueCounter42Entity)) return into == typeof(QueueCounter60Entity);
			if (from == typeof(ServerCounter42Entity)) return into == typeof(ServerCounter60Entity);
			return false;
		}

		/// <summary>
		/// Throwing counterpart of TryConvert: the same pairs succeed, and every case where
		/// TryConvert returns false becomes an ArgumentException.
		/// </summary>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, nameof(entity));
			Contract.NotNull(into, nameof(into));

			IEntityInfo result;
			if (!this.TryConvert(entity, into, out result))
			{
				// The message embeds the entity's ToString output and only the short Name of the
				// target type, not its namespace.
				throw new ArgumentException("Cannot convert entity " + entity + " into type " + into.Name);
			}

			return result;
		}

		/// <summary>
		/// On success the result's runtime type is exactly typeof(TEntityInfo): either the same
		/// instance, or a new entity of that type. The cast therefore holds, and failures surface
		/// as the ArgumentException from Convert.
		/// </summary>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : IEntityInfo
		{
			return (TEntityInfo)(object)this.Convert(entity, typeof(TEntityInfo));
		}

		/// <summary>
		/// Returns false for null arguments rather than going through Contract. When the entity
		/// already has the requested runtime type, the same instance is returned, not a copy, so
		/// later changes to the result also change the input. Otherwise the 42 kinds are tried in
		/// order. The first kind that matches the entity decides the outcome, and a wrong target
		/// for that kind returns false without trying the rest.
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

			var entity42 = entity as Document42Entity;
			if (entity42 != null)
			{
				// Example: a Document42Entity with into set to typeof(Member60Entity) stops here
				// and returns false, leaving result null.
				if (into != typeof(Document60Entity)) return false;
				result = Document42To60(entity42);
				return true;
			}

			var member42 = entity as Member42Entity;
			if (member42 != null)
			{
				if (into != typeof(Member60Entity)) return false;
				result = Member42To60(member42);
				return true;
			}

			var role42 = entity as Role42Entity;
			if (role42 != null)
			{
				if (into != typeof(Role60Entity)) return false;
				result = Role42To60(role42);
				return true;
			}

			var incident42 = entity as Incident42Entity;
			if (incident42 != null)
			{
				if (into != typeof(Incident60Entity)) return false;
				result = Incident42To60(incident42);
				return true;
			}

			var counter42 = entity as ServerCounter42Entity;
			if (counter42 != null)
			{
				if (into != typeof(ServerCounter60Entity)) return false;
				result = ServerCounter42To60(counter42);
				return true;
			}

			var queue42 = entity as QueueCounter42Entity;
			if (queue42 != null)
			{
				if (into != typeof(QueueCounter60Entity)) return false;
				result = QueueCounter42To60(queue42);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Builds a new Document60Entity from the 42 row. The shared columns are copied unchanged,
		/// and the In* columns repeat the source's colour, sheet, page and duplex values. The
		/// remaining 60 columns are null, fixed defaults or inferred values.
		/// </summary>
		public static Document60Entity Document42To60(Document42Entity source)
		{
			Contract.NotNull(source, nameof(source));

			// Status is compared case-sensitively against five terminal-failure values, so any
			// other status counts as completed, including a null Status. Examples: "Failed" gives
			// false; "Printed" gives true.
			bool completed = source.Status != "Cancelled" && source.Status != "Deleted" && source.Status != "Failed" && source.Status != "Ignored" && source.Status != "NotPrinted";

			// Completed is IsPrinted OR the status test, but Saving uses only the negated status
			// test. For example, Status "Failed" with IsPrinted true yields Completed true and
			// Saving true. PhysicalInput is true only for Type "scan" or "copy". PhysicalOutput is
			// false for Type "scan" or "pdf" and for Status "Saved" or "Emailed". IsLarge divides
			// Surface by LogicalPages, with a minimum divisor of 1 so zero pages cannot divide by
			// zero. Example: Surface 2400 over 2 pages gives 1200, above 1197, so the document is
			// large; Media "A3" is large regardless.
			return new Document60Entity()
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
				SpoolerNup = source.SpoolerNup,
				SourceId = source.SourceId,
				SpoolerCopies = source.SpoolerCopies,
				SpoolerPages = source.SpoolerPages,
				NumCopies = source.NumCopies,
				SpoolFormat = source.SpoolFormat,

				InIsColor = source.IsColor,
				InSheets = source.Sheets,
				InLogicalPages = source.LogicalPages,
				InColorPages = source.ColorPages,
				InIsDuplex = source.IsDuplex,
				InNumCopies = 1, // default assume 1 copy

				CutPagesColorCount = 0, // previously not supported

				TimeSpooling = null, // not available
				TimeWaitParsing = null, // not available
				TimeParsing = null, // not available
				TimeAuthUser = null, // not available
				TimeWaitUser = null, // not available
				TimeWaitQueue = null, // not available
				TimePrinting = null, // not available

				Completed = source.IsPrinted || completed, // guess

				Modified = null, // no converted available
				PhysicalInput = source.Type == "scan" || source.Type == "copy",
				PhysicalOutput = source.Type != "scan" && source.Type != "pdf" && source.Status != "Saved" && source.Status != "Emailed", // guess
				Saving = !completed,
				TransfoProfile = null, // not available

				SpoolerJobId = source.JobId.ToString(), // whatever
				SpoolerUserId = null, // not available
				SpoolerServerId = source.ServerId,
				SpoolerServerType = source.Type == "scan" ? "unknown" : "winspool", // guess
				SpoolerServerVersion = null, // not available
				SpoolerDate = source.DateSpooled,
				SpoolerRetries = null, // not available

				ActorType = "unknown", // not available
				ActorVer = null, // not available
				ActorOrigin = null, // not available
				ActorUserId = null, // not available
				ActorTargetType = source.Type == "scan" ? "unknown" : "device", // guess
				ActorTargetInfo = null, // not available

				LocationId = null, // not available

				IsLarge = source.Surface / Math.Max(source.LogicalPages, 1) > 1197L || source.Media == "A3",

				Extra1 = null, // available in Spooling Monitor only
				Extra2 = null, // available in Spooling Monitor only
				Extra3 = null, // available in Spooling Monitor only

				SourceType = null, // not available
			};
		}

		/// <summary>
		/// Copies only the document-to-role link, the DocId and RoleId pair; no fields are derived.
		/// </summary>
		public static Member60Entity Member42To60(Member42Entity source)
		{
			Contract.NotNull(source, nameof(source));

			return new Member60Entity()
			{
				DocId = source.DocId,
				RoleId = source.RoleId
			};
		}

		/// <summary>
		/// One-to-one copy of the role's id, filter, name and description; nothing is inferred.
		/// </summary>
		public static Role60Entity Role42To60(Role42Entity source)
		{
			Contract.NotNull(source, nameof(source));

			return new Role60Entity()
			{
				Id = source.Id,
				Filter = source.Filter,
				Name = source.Name,
				Description = source.Description
			};
		}

		/// <summary>
		/// Copies every incident field, including the cached date parts and the resolution data;
		/// the 60 model adds no fields that need defaults here.
		/// </summary>
		public static Incident60Entity Incident42To60(Incident42Entity source)
		{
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
			};
		}

		/// <summary>
		/// Copies the 42 server metrics as they are. Fields that exist only in 60 stay null,
		/// because the 42 row has no source for them: the version, the queue and component counts,
		/// and the per-subsystem load averages. Readers of converted rows must allow for those
		/// nulls.
		/// </summary>
		public static ServerCounter60Entity ServerCounter42To60(ServerCounter42Entity source)
		{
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
				WatchdocVersion = null,

				NumQueues = null,
				NumFIR = null,
				NumFIL = null,
				NumWES = null,

				WatchdocLoadAverage = null,
				SpoolerLoadAverage = null,
				SQLLoadAverage = null,
				LDAPLoadAverage = null,
			};
		}

		/// <summary>
		/// Copies the device counters, levels and statuses field for field. IPAddress, Serial,
		/// MacAddress, the colour-tier sheet counts and the extra sheet counters stay null, because
		/// the 42 row carries no values for them.
		/// </summary>
		public static QueueCounter60Entity QueueCounter42To60(QueueCounter42Entity source)
		{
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
				IPAddress = null,

				SheetsColorLow = null,
				SheetsColorMedium = null,
				SheetsColorHigh = null,
				SheetsExtra1 = null,
				SheetsExtra2 = null,
				Serial = null,
				MacAddress = null
			};
		}

		/// <summary>
		/// The only instance reachable from outside the class, since the constructor is private.
		/// </summary>
		public static Watchdoc42To60EntityConverter Default = new Watchdoc42To60EntityConverter();

	}

}
