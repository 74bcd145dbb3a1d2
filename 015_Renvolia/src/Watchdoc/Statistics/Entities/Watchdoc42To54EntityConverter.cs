/*
 * Converts statistics entities from the V42 data model into their V54 counterparts. The two
 * CanConvert overloads report whether a source/target pairing is supported, one comparing
 * data-model entity types and the other comparing CLR types. Convert and its generic form delegate
 * to TryConvert, which picks the mapping from the entity's runtime type and calls one of the
 * public static per-kind methods. The class holds no state: callers use the shared Default
 * instance or call the static mappings directly.
 */
using System;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>
	/// Each of the six supported V42 kinds maps only to its same-named V54 kind; no cross-kind
	/// pairing is accepted by any method here.
	/// </summary>
	public class Watchdoc42To54EntityConverter : IEntityConverter
	{

		/// <summary>
		/// The private constructor leaves Default as the only instance, which is enough because
		/// nothing here keeps per-instance state.
		/// </summary>
		private Watchdoc42To54EntityConverter()
		{ }

		/// <summary>
		/// The parameters are typed as interfaces, so == compares them by reference against the
		/// singleton entity types exposed by each data model's Instance. Only those exact objects
		/// match.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, "from");
			Contract.NotNull(into, "into");

			// Once the source type is recognised, the method returns at once. For example, V42
			// Documents into V54 Members yields false and does not try the later pairs.
			if (from == V42.Watchdoc42DataModel.Instance.Documents) return into == V54.Watchdoc54DataModel.Instance.Documents;
			if (from == V42.Watchdoc42DataModel.Instance.Members) return into == V54.Watchdoc54DataModel.Instance.Members;
			if (from == V42.Watchdoc42DataModel.Instance.Roles) return into == V54.Watchdoc54DataModel.Instance.Roles;
			if (from == V42.Watchdoc42DataModel.Instance.Incidents) return into == V54.Watchdoc54DataModel.Instance.Incidents;
			if (from == V42.Watchdoc42DataModel.Instance.ServerCounters) return into == V54.Watchdoc54DataModel.Instance.ServerCounters;
			if (from == V42.Watchdoc42DataModel.Instance.QueueCounters) return into == V54.Watchdoc54DataModel.Instance.QueueCounters;

			return false;
		}

		/// <summary>
		/// The comparison is on exact types, so a class derived from a V42 entity returns false
		/// here. TryConvert uses `as` casts and would still accept such an instance.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, "from");
			Contract.NotNull(into, "into");

			if (from == typeof(V42.Document42Entity)) return into == typeof(V54.Document54Entity);
			if (from == typeof(V42.Member42Entity)) return into == typeof(V54.Member54Entity);
			if (from == typeof(V42.Role42Entity)) return into == typeof(V54.Role54Entity);
			if (from == typeof(V42.Incident42Entity)) return into == typeof(V54.Incident54Entity);
			if (from == typeof(V42.ServerCounter42Entity)) return into == typeof(V54.ServerCounter54Entity);
			if (from == typeof(V42.QueueCounter42Entity)) return into == typeof(V54.QueueCounter54Entity);

			return false;
		}


		/// <summary>
		/// Null arguments fail the contract checks before TryConvert runs, even though TryConvert
		/// itself would only return false. Any unsupported pairing becomes an ArgumentException
		/// whose message names both the entity and the target type.
		/// </summary>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, "entity");
			Contract.NotNull(into, "into");

			IEntityInfo result;
			if (!this.TryConvert(entity, into, out result))
			{
				throw new ArgumentException(string.Format("Cannot convert entity {0} into type {1}", entity, into.Name));
			}
			return result;
		}


		/// <summary>
		/// The cast holds because TryConvert only succeeds with an instance of the requested type.
		/// Asking for V54.Role54Entity with a V42 role, for example, returns the Role42To54 result.
		/// An unsupported request throws from Convert before the cast is reached.
		/// </summary>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : IEntityInfo
		{
			return (TEntityInfo)this.Convert(entity, typeof(TEntityInfo));
		}

		/// <summary>
		/// Never throws on bad input. Null arguments and unsupported pairs return false and leave
		/// result null, so callers must check the return value before using result.
		/// </summary>
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			result = null;

			if (entity == null) return false;

			if (into == null) return false;

			// Identity case: when the entity already has the target type, the same instance comes
			// back rather than a copy. Passing a V54 document with typeof(V54.Document54Entity)
			// returns that document itself.
			if (entity.GetType() == into)
			{
				result = entity;
				return true;
			}

			// The `as` tests run in a fixed order and the first matching kind decides the result.
			// A recognised entity with the wrong target returns false straight away, with result
			// still null.
			V42.Document42Entity document = entity as V42.Document42Entity;
			if (document != null)
			{
				if (into != typeof(V54.Document54Entity)) return false;
				result = Document42To54(document);
			}
			else
			{
				V42.Member42Entity member = entity as V42.Member42Entity;
				if (member != null)
				{
					if (into != typeof(V54.Member54Entity)) return false;
					result = Member42To54(member);
				}
				else
				{
					V42.Role42Entity role = entity as V42.Role42Entity;
					if (role != null)
					{
						if (into != typeof(V54.Role54Entity)) return false;
						result = Role42To54(role);
					}
					else
					{
						V42.Incident42Entity incident = entity as V42.Incident42Entity;
						if (incident != null)
						{
							if (into != typeof(V54.Incident54Entity)) return false;
							result = Incident42To54(incident);
						}
						else
						{
							V42.ServerCounter42Entity counter = entity as V42.ServerCounter42Entity;
							if (counter != null)
							{
								if (into != typeof(V54.ServerCounter54Entity)) return false;
								result = ServerCounter42To54(counter);
							}
							else
							{
								V42.QueueCounter42Entity queueCounter = entity as V42.QueueCounter42Entity;
								if (queueCounter != null)
								{
									if (into != typeof(V54.QueueCounter54Entity)) return false;
									result = QueueCounter42To54(queueCounter);
								}
								else
								{
									// The entity is none of the six V42 kinds, so there is no
									// mapping for it.
									return false;
								}
							}
						}
					}
				}
			}

			return true;
		}
		/// <summary>
		/// Most V54 fields are copied as they stand. The In* fields record the job's input state
		/// and are seeded from the same source values as their plain counterparts, for example
		/// InSheets = Sheets. InNumCopies is fixed at 1 and CutPagesColorCount at 0, and every
		/// Time* duration is null because V42 has nothing to supply them.
		/// </summary>
		public static V54.Document54Entity Document42To54(V42.Document42Entity source)
		{
			Contract.NotNull(source, "source");

			// The flags come from exact, case-sensitive string comparisons. Completed is true when
			// IsPrinted is set or Status is none of Cancelled, Deleted, Failed, Ignored or
			// NotPrinted. Saving is true exactly when Status is one of those five, whatever
			// IsPrinted says, so Cancelled with IsPrinted false gives Completed false and Saving
			// true. PhysicalInput is true for the types scan and copy. PhysicalOutput is false for
			// scan, pdf, Saved or Emailed. A scan gets "unknown" for the spooler type and actor
			// target; every other type gets "winspool" and "device".
			return new V54.Document54Entity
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
				InIsColor = source.IsColor,
				InSheets = source.Sheets,
				InLogicalPages = source.LogicalPages,
				InColorPages = source.ColorPages,
				InIsDuplex = source.IsDuplex,
				InNumCopies = 1,
				CutPagesColorCount = 0,
				TimeSpooling = null,
				TimeWaitParsing = null,
				TimeParsing = null,
				TimeAuthUser = null,
				TimeWaitUser = null,
				TimeWaitQueue = null,
				TimePrinting = null,
				Completed = source.IsPrinted || ((source.Status != "Cancelled") && (source.Status != "Deleted") && (source.Status != "Failed") && (source.Status != "Ignored") && (source.Status != "NotPrinted")),
				Modified = null,
				PhysicalInput = source.Type == "scan" || source.Type == "copy",
				PhysicalOutput = source.Type != "scan" && source.Type != "pdf" && source.Status != "Saved" && source.Status != "Emailed",
				Saving = (source.Status != "Cancelled") && (source.Status != "Deleted") && (source.Status != "Failed") && (source.Status != "Ignored") && (source.Status != "NotPrinted") ?
                false :
                true,
				TransfoProfile = null,// donnée d'audit : Watchdoc n'a vraiment aucune idée des transfo!
				SpoolerJobId = source.JobId.ToString(),
				SpoolerUserId = null, // donnée d'audit
				SpoolerServerId = source.ServerId,
				SpoolerServerType = source.Type == "scan" ? "unknown": "winspool",
				SpoolerServerVersion = null, // donnée d'audit
				SpoolerDate = source.DateSpooled,
				SpoolerRetries = null,
				ActorType = "unknown", // donnée d'audit
				ActorVer = null, // donnée d'audit
				ActorOrigin = null, // donnée d'audit
				ActorUserId = null, // donnée d'audit
				ActorTargetType = source.Type == "scan" ? "unknown" : "device",
				ActorTargetInfo = null, // donnée d'audit
			};
		}

		/// <summary>
		/// Only the document/role link is carried over: DocId and RoleId.
		/// </summary>
		public static V54.Member54Entity Member42To54(V42.Member42Entity source)
		{
			Contract.NotNull(source, "source");

			return new V54.Member54Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId
			};
		}

		/// <summary>
		/// Plain field-for-field copy, with no derived or defaulted values.
		/// </summary>
		public static V54.Role54Entity Role42To54(V42.Role42Entity source)
		{
			Contract.NotNull(source, "source");

			return new V54.Role54Entity
			{
				Id = source.Id,
				Filter = source.Filter,
				Name = source.Name,
				Description = source.Description,
			};
		}

		/// <summary>
		/// Every V54 incident field listed has a V42 source of the same name, including the cached
		/// date parts, so no value is computed or defaulted here.
		/// </summary>
		public static V54.Incident54Entity Incident42To54(V42.Incident42Entity source)
		{
			Contract.NotNull(source, "source");

			return new V54.Incident54Entity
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
		}

		/// <summary>
		/// The metrics added in V54 (version, queue counts and the per-subsystem load averages) are
		/// set to null rather than 0. A converted row thus reads as "not measured" instead of as a
		/// zero reading.
		/// </summary>
		public static V54.ServerCounter54Entity ServerCounter42To54(V42.ServerCounter42Entity source)
		{
			Contract.NotNull(source, "source");

			return new V54.ServerCounter54Entity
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

				// new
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
		/// The V54 additions (IPAddress and the colour-tier and extra sheet counts) are null for
		/// the same reason as in the server counters, so totals over the new columns are not skewed
		/// by zeros that V42 never measured.
		/// </summary>
		public static V54.QueueCounter54Entity QueueCounter42To54(V42.QueueCounter42Entity source)
		{
			Contract.NotNull(source, "source");

			return new V54.QueueCounter54Entity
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

				// new
				IPAddress = null,
				SheetsColorLow = null,
				SheetsColorMedium = null,
				SheetsColorHigh = null,
				SheetsExtra1 = null,
				SheetsExtra2 = null,
			};
		}

		/// <summary>
		/// Shared instance for callers that need an IEntityConverter; the static mapping methods
		/// can be used without it.
		/// </summary>
		public static Watchdoc42To54EntityConverter Default = new Watchdoc42To54EntityConverter();
	}
}
