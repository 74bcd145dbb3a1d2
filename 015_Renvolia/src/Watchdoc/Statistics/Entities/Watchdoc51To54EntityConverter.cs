/*
 * Converts statistics entities from the 5.1 data model into their 5.4 counterparts. The two
 * CanConvert overloads report whether a pair is supported, either as model descriptors or as CLR
 * types. TryConvert does the actual work: it checks the entity's runtime type and hands it to one
 * static mapping method per entity kind. Convert and Convert<T> wrap TryConvert and throw when it
 * fails. The class keeps no state, so the shared Default instance and the static mapping methods
 * can be called in any order.
 */
using System;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Statistics.Entities.V51;
using Renvolia.Watchdoc.Statistics.Entities.V54;
using V51 = Renvolia.Watchdoc.Statistics.Entities.V51;
using V54 = Renvolia.Watchdoc.Statistics.Entities.V54;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>
	/// Holds no fields of its own. Every mapping is a static method that builds a fresh 5.4 entity,
	/// so one instance can serve every caller through IEntityConverter.
	/// </summary>
	public class Watchdoc51To54EntityConverter : IEntityConverter
	{
		#region Statics...

		/// <summary>
		/// The constructor is private, so this field is how the converter is obtained as an
		/// IEntityConverter.
		/// </summary>
		public static Watchdoc51To54EntityConverter Default = new Watchdoc51To54EntityConverter();

		private Watchdoc51To54EntityConverter()
		{ }

		#endregion

		/// <summary>
		/// Descriptors are matched by reference against the singleton instances of the two data
		/// models, so a distinct but equivalent descriptor object is not recognised. Each 5.1
		/// descriptor is accepted only with its own 5.4 counterpart. For example, (Watchdoc51
		/// Documents, Watchdoc54 Members) returns false from the Documents branch without reaching
		/// the later checks.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			// Null descriptors fail the contract here, whereas TryConvert reports null input by
			// returning false.
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			// Any descriptor converts into itself, even one that belongs to neither model.
			if (object.ReferenceEquals(from, into))
			{
				return true;
			}

			if (object.ReferenceEquals(from, Watchdoc51DataModel.Instance.Documents))
			{
				return object.ReferenceEquals(into, Watchdoc54DataModel.Instance.Documents);
			}
			if (object.ReferenceEquals(from, Watchdoc51DataModel.Instance.DocumentsEvents))
			{
				return object.ReferenceEquals(into, Watchdoc54DataModel.Instance.DocumentsEvents);
			}
			if (object.ReferenceEquals(from, Watchdoc51DataModel.Instance.Members))
			{
				return object.ReferenceEquals(into, Watchdoc54DataModel.Instance.Members);
			}
			if (object.ReferenceEquals(from, Watchdoc51DataModel.Instance.Roles))
			{
				return object.ReferenceEquals(into, Watchdoc54DataModel.Instance.Roles);
			}
			if (object.ReferenceEquals(from, Watchdoc51DataModel.Instance.Incidents))
			{
				return object.ReferenceEquals(into, Watchdoc54DataModel.Instance.Incidents);
			}
			if (object.ReferenceEquals(from, Watchdoc51DataModel.Instance.ServerCounters))
			{
				return object.ReferenceEquals(into, Watchdoc54DataModel.Instance.ServerCounters);
			}
			if (object.ReferenceEquals(from, Watchdoc51DataModel.Instance.QueueCounters))
			{
				return object.ReferenceEquals(into, Watchdoc54DataModel.Instance.QueueCounters);
			}

			// The only 5.4-side source accepted is the DocumentsMigrate51 descriptor, and only
			// when the target is the 5.4 Documents descriptor. Every other pair ends as false.
			return
				from == Watchdoc54DataModel.Instance.DocumentsMigrate51
				&& into == Watchdoc54DataModel.Instance.Documents;
		}

		/// <summary>
		/// Mirrors the descriptor overload but works on entity CLR types. Each 5.1 type pairs only
		/// with the 5.4 type that TryConvert produces for it, so the two methods agree on which
		/// pairs are supported.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			// An identical source and target type is always accepted, matching the identity
			// shortcut in TryConvert.
			if (from == into)
			{
				return true;
			}

			if (from == typeof(Document51Entity))
			{
				return into == typeof(Document54Entity);
			}
			if (from == typeof(DocumentsEvents51Entity))
			{
				return into == typeof(DocumentsEvents54Entity);
			}
			if (from == typeof(Member51Entity))
			{
				return into == typeof(Member54Entity);
			}
			if (from == typeof(Role51Entity))
			{
				return into == typeof(Role54Entity);
			}
			if (from == typeof(Incident51Entity))
			{
				return into == typeof(Incident54Entity);
			}
			if (from == typeof(QueueCounter51Entity))
			{
				return into == typeof(QueueCounter54Entity);
			}
			if (from == typeof(ServerCounter51Entity))
			{
				return into == typeof(ServerCounter54Entity);
			}

			// DocumentMigrate51To54Entity is the one 5.4-side source type, and it converts only
			// into Document54Entity.
			return
				from == typeof(DocumentMigrate51To54Entity)
				&& into == typeof(Document54Entity);
		}

		/// <summary>
		/// Null arguments are stopped by the contracts first, so the null returns inside TryConvert
		/// are never reached from here. Any other failure, such as an unsupported type or a
		/// mismatched target, becomes an ArgumentException that names the entity and the target
		/// type.
		/// </summary>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, nameof(entity));
			Contract.NotNull(into, nameof(into));

			IEntityInfo result;
			if (!this.TryConvert(entity, into, out result))
			{
				throw new ArgumentException($"Cannot convert entity {entity} into type {into.Name}");
			}
			return result;
		}

		/// <summary>
		/// The cast cannot fail after a successful Convert. The result is either the input whose
		/// runtime type equals TEntityInfo, or a mapped entity whose 5.4 type TryConvert has just
		/// checked equals TEntityInfo.
		/// </summary>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : IEntityInfo
		{
			return (TEntityInfo)Convert(entity, typeof(TEntityInfo));
		}

		/// <summary>
		/// Returns false, never throws, for null input, unsupported entities and mismatched
		/// targets, and result stays null in those cases. Unlike CanConvert, it decides from the
		/// entity's runtime type.
		/// </summary>
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			result = null;
			if (entity == null)
			{
				return false;
			}
			if (into == null)
			{
				return false;
			}

			// Exact runtime-type equality returns the same instance, not a copy, so changes made
			// through the result also affect the input.
			if (entity.GetType() == into)
			{
				result = entity;
				return true;
			}

			{
				// Each branch is wrapped in its own braces so that the name x can be reused. The
				// as casts also match subclasses of the 5.1 types. The first branch that matches
				// decides the outcome: a Document51Entity asked to become anything other than
				// Document54Entity returns false immediately, without trying the later branches.
				var x = entity as V51.Document51Entity;
				if (x != null)
				{
					if (into != typeof(V54.Document54Entity)) { return false; }
					result = Document51To54(x);
					return true;
				}
			}

			{
				var x = entity as V51.DocumentsEvents51Entity;
				if (x != null)
				{
					if (into != typeof(V54.DocumentsEvents54Entity)) { return false; }
					result = DocumentEvents51To54(x);
					return true;
				}
			}

			{
				var x = entity as V51.Member51Entity;
				if (x != null)
				{
					if (into != typeof(V54.Member54Entity)) { return false; }
					result = Member51To54(x);
					return true;
				}
			}

			{
				var x = entity as V51.Role51Entity;
				if (x != null)
				{
					if (into != typeof(V54.Role54Entity)) { return false; }
					result = Role51To54(x);
					return true;
				}
			}

			{
				var x = entity as V51.Incident51Entity;
				if (x != null)
				{
					if (into != typeof(V54.Incident54Entity)) { return false; }
					result = Incident51To54(x);
					return true;
				}
			}

			{
				var x = entity as V51.ServerCounter51Entity;
				if (x != null)
				{
					if (into != typeof(V54.ServerCounter54Entity)) { return false; }
					result = ServerCounter51To54(x);
					return true;
				}
			}

			{
				var x = entity as V51.QueueCounter51Entity;
				if (x != null)
				{
					if (into != typeof(V54.QueueCounter54Entity)) { return false; }
					result = QueueCounter51To54(x);
					return true;
				}
			}

			{
				// Unlike the other sources, this one comes from the V54 namespace, yet its target
				// is still the plain 5.4 document type.
				var x = entity as V54.DocumentMigrate51To54Entity;
				if (x != null)
				{
					if (into != typeof(V54.Document54Entity)) { return false; }
					result = DocumentMigrate51To54(x);
					return true;
				}
			}

			// The entity is of none of the known source types, so result stays null.
			return false;
		}

		/// <summary>
		/// Copies the shared document fields one to one. It also seeds the In* fields from the
		/// current values: for example, InSheets takes Sheets and InIsColor takes IsColor. Fields
		/// with no 5.1 source, such as Modified, TransfoProfile, SpoolerUserId and the Actor*
		/// fields except ActorType and ActorTargetType, are set to null. SourceId is not assigned
		/// here, so it keeps its default.
		/// </summary>
		public static V54.Document54Entity Document51To54(V51.Document51Entity source)
		{
			// The static mapping methods reject a null source with the contract, even though
			// TryConvert never passes null to them.
			Contract.NotNull(source, nameof(source));

			// Flags are derived from case-sensitive string tests on Status and Type. Completed is
			// true when IsPrinted is true or when Status is none of Cancelled, Deleted, Failed,
			// Ignored or NotPrinted. Saving tests only Status: it is true exactly when Status is
			// in that list, so IsPrinted true with Status "Cancelled" gives Completed true and
			// Saving true. For Type "copy" with Status "Emailed", PhysicalInput is true and
			// PhysicalOutput is false. A null Type or Status never equals a literal, so a null
			// Status gives Completed true and Saving false, and a null Type gives winspool and
			// device.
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

				InIsColor = source.IsColor,
				InSheets = source.Sheets,
				InLogicalPages = source.LogicalPages,
				InColorPages = source.ColorPages,
				InIsDuplex = source.IsDuplex,
				NumCopies = source.NumCopies,
				InNumCopies = source.InNumCopies,

				CutPagesColorCount = source.CutPagesColorCount,
				SpoolFormat = source.SpoolFormat,

				TimeSpooling = source.TimeSpooling,
				TimeWaitParsing = source.TimeWaitParsing,
				TimeParsing = source.TimeParsing,
				TimeAuthUser = source.TimeAuthUser,
				TimeWaitUser = source.TimeWaitUser,
				TimeWaitQueue = source.TimeWaitQueue,
				TimePrinting = source.TimePrinting,

				Completed = source.IsPrinted || (source.Status != "Cancelled" && source.Status != "Deleted" && source.Status != "Failed" && source.Status != "Ignored" && source.Status != "NotPrinted"),
				Modified = null,
				PhysicalInput = source.Type == "scan" || source.Type == "copy",
				PhysicalOutput = source.Type != "scan" && source.Type != "pdf" && source.Status != "Saved" && source.Status != "Emailed",
				Saving = !(source.Status != "Cancelled" && source.Status != "Deleted" && source.Status != "Failed" && source.Status != "Ignored" && source.Status != "NotPrinted"),
				TransfoProfile = null,

				SpoolerJobId = source.JobId.ToString(),
				SpoolerUserId = null,
				SpoolerServerId = source.ServerId,
				SpoolerServerType = source.Type != "scan" ? "winspool" : "unknown",
				SpoolerServerVersion = null,
				SpoolerDate = source.DateSpooled,
				SpoolerRetries = null,

				ActorType = "unknown",
				ActorVer = null,
				ActorOrigin = null,
				ActorUserId = null,
				ActorTargetType = source.Type != "scan" ? "device" : "unknown",
				ActorTargetInfo = null,
			};
		}

		/// <summary>
		/// Performs the same mapping as Document51To54, including every derived flag and spooler or
		/// actor default, and also carries SourceId across from the migration entity. The rules are
		/// duplicated rather than shared, so a change to a derived field must be made in both
		/// methods to keep migrated and directly converted documents consistent.
		/// </summary>
		public static V54.Document54Entity DocumentMigrate51To54(V54.DocumentMigrate51To54Entity source)
		{
			Contract.NotNull(source, nameof(source));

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
				SourceId = source.SourceId,

				InIsColor = source.IsColor,
				InSheets = source.Sheets,
				InLogicalPages = source.LogicalPages,
				InColorPages = source.ColorPages,
				InIsDuplex = source.IsDuplex,
				NumCopies = source.NumCopies,
				InNumCopies = source.InNumCopies,

				CutPagesColorCount = source.CutPagesColorCount,
				SpoolFormat = source.SpoolFormat,

				TimeSpooling = source.TimeSpooling,
				TimeWaitParsing = source.TimeWaitParsing,
				TimeParsing = source.TimeParsing,
				TimeAuthUser = source.TimeAuthUser,
				TimeWaitUser = source.TimeWaitUser,
				TimeWaitQueue = source.TimeWaitQueue,
				TimePrinting = source.TimePrinting,

				Completed = source.IsPrinted || (source.Status != "Cancelled" && source.Status != "Deleted" && source.Status != "Failed" && source.Status != "Ignored" && source.Status != "NotPrinted"),
				Modified = null,
				PhysicalInput = source.Type == "scan" || source.Type == "copy",
				PhysicalOutput = source.Type != "scan" && source.Type != "pdf" && source.Status != "Saved" && source.Status != "Emailed",
				Saving = !(source.Status != "Cancelled" && source.Status != "Deleted" && source.Status != "Failed" && source.Status != "Ignored" && source.Status != "NotPrinted"),
				TransfoProfile = null,

				SpoolerJobId = source.JobId.ToString(),
				SpoolerUserId = null,
				SpoolerServerId = source.ServerId,
				SpoolerServerType = source.Type != "scan" ? "winspool" : "unknown",
				SpoolerServerVersion = null,
				SpoolerDate = source.DateSpooled,
				SpoolerRetries = null,

				ActorType = "unknown",
				ActorVer = null,
				ActorOrigin = null,
				ActorUserId = null,
				ActorTargetType = source.Type != "scan" ? "device" : "unknown",
				ActorTargetInfo = null,
			};
		}

		/// <summary>
		/// A straight copy of every event field with no derived values. A 5.4 event property that
		/// is not listed here keeps its default value.
		/// </summary>
		public static V54.DocumentsEvents54Entity DocumentEvents51To54(V51.DocumentsEvents51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			return new V54.DocumentsEvents54Entity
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
				Extra = source.Extra,
			};
		}

		/// <summary>
		/// Copies only the document id and role id that link a document to a role.
		/// </summary>
		public static V54.Member54Entity Member51To54(V51.Member51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			return new V54.Member54Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId,
			};
		}

		/// <summary>
		/// Copies the role's id, filter, name and description unchanged.
		/// </summary>
		public static V54.Role54Entity Role51To54(V51.Role51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			return new V54.Role54Entity
			{
				Id = source.Id,
				Filter = source.Filter,
				Name = source.Name,
				Description = source.Description,
			};
		}

		/// <summary>
		/// A straight copy of the incident fields. The cached date parts are taken as stored, not
		/// recomputed from DateCreated.
		/// </summary>
		public static V54.Incident54Entity Incident51To54(V51.Incident51Entity source)
		{
			Contract.NotNull(source, nameof(source));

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
				User = source.User,
			};
		}

		/// <summary>
		/// A straight copy of the server counter snapshot, including the per-component load
		/// averages. No value is rescaled or derived.
		/// </summary>
		public static V54.ServerCounter54Entity ServerCounter51To54(V51.ServerCounter51Entity source)
		{
			Contract.NotNull(source, nameof(source));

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
				WatchdocVersion = source.WatchdocVersion,
				NumQueues = source.NumQueues,
				NumFIR = source.NumFIR,
				NumFIL = source.NumFIL,
				NumWES = source.NumWES,
				WatchdocLoadAverage = source.WatchdocLoadAverage,
				SpoolerLoadAverage = source.SpoolerLoadAverage,
				SQLLoadAverage = source.SQLLoadAverage,
				LDAPLoadAverage = source.LDAPLoadAverage,
			};
		}

		/// <summary>
		/// A straight copy of the queue counter snapshot: consumable levels, sheet counts and
		/// status fields. A 5.4 property that is not listed here keeps its default value.
		/// </summary>
		public static V54.QueueCounter54Entity QueueCounter51To54(V51.QueueCounter51Entity source)
		{
			Contract.NotNull(source, nameof(source));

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
				IPAddress = source.IPAddress,
				SheetsColorLow = source.SheetsColorLow,
				SheetsColorMedium = source.SheetsColorMedium,
				SheetsColorHigh = source.SheetsColorHigh,
				SheetsExtra1 = source.SheetsExtra1,
				SheetsExtra2 = source.SheetsExtra2,
			};
		}
	}
}
