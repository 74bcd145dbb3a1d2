/*
 * Maps six 5.1 statistics entities (documents, members, roles, incidents, server counters and
 * queue counters) back onto their 4.2 counterparts. CanConvert answers either by entity descriptor
 * or by CLR type. TryConvert dispatches on the runtime type to one static copy method per pair,
 * and Convert wraps TryConvert and throws when it reports false. Each copy method builds a fresh
 * 4.2 object in which every assigned value comes straight from the same-named source property,
 * with nothing computed or set to a constant. The class holds no fields and is reached through the
 * shared Default instance.
 */
using System;
using Renvolia.Data.Entities;
using Renvolia.Watchdoc.Statistics.Entities.V42;
using Renvolia.Diagnostics.Contracts;
using EntityInfo = Renvolia.Data.Entities.IEntityInfo;
using V42 = Renvolia.Watchdoc.Statistics.Entities.V42;
using V51 = Renvolia.Watchdoc.Statistics.Entities.V51;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>Implémente un 'Data Object Mapper' qui sait convertir les types de la DataBase 51 en leur équivalent de la base 42</summary>
	public class Watchdoc51To42EntityConverter : IEntityConverter
	{
		/// <summary>Mapper shared instance</summary>
		public static readonly Watchdoc51To42EntityConverter Default = new Watchdoc51To42EntityConverter();

		/// <summary>
		/// Private, so Default is the only instance that callers outside the class can obtain.
		/// </summary>
		private Watchdoc51To42EntityConverter()
		{ }

		#region IDataMapper...

		/// <inheritdoc />
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			// The Contract guards reject null descriptors here; TryConvert, by contrast, returns
			// false for null input.
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			// Descriptors are matched by reference against the model singletons, and each 5.1
			// descriptor accepts only the same-kind 4.2 descriptor. For example, 5.1 Incidents to
			// 4.2 Incidents is true, but 5.1 Incidents to 4.2 Documents is false.
			if (ReferenceEquals(from, V51.Watchdoc51DataModel.Instance.Documents))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.Documents);
			}

			if (ReferenceEquals(from, V51.Watchdoc51DataModel.Instance.Members))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.Members);
			}

			if (ReferenceEquals(from, V51.Watchdoc51DataModel.Instance.Roles))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.Roles);
			}

			// Incidents and the two counter kinds follow the same one-to-one pairing as documents,
			// members and roles.
			if (ReferenceEquals(from, V51.Watchdoc51DataModel.Instance.Incidents))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.Incidents);
			}

			if (ReferenceEquals(from, V51.Watchdoc51DataModel.Instance.ServerCounters))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.ServerCounters);
			}

			if (ReferenceEquals(from, V51.Watchdoc51DataModel.Instance.QueueCounters))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.QueueCounters);
			}

			// Any descriptor outside the six 5.1 ones gives false, including a 4.2 descriptor
			// paired with itself.
			return false;
		}

		/// <inheritdoc />
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			// Uses exact type equality: subclasses of the listed types do not match, and same-type
			// pairs are not listed even though TryConvert returns such an entity unchanged.
			if (from == typeof(V51.Document51Entity))
			{
				return into == typeof(V42.Document42Entity);
			}
			if (from == typeof(V51.Member51Entity))
			{
				return into == typeof(V42.Member42Entity);
			}
			if (from == typeof(V51.Role51Entity))
			{
				return into == typeof(V42.Role42Entity);
			}
			if (from == typeof(V51.Incident51Entity))
			{
				return into == typeof(V42.Incident42Entity);
			}
			// The queue-counter and server-counter checks are independent, so their order relative
			// to each other does not change any answer.
			if (from == typeof(V51.QueueCounter51Entity))
			{
				return into == typeof(V42.QueueCounter42Entity);
			}
			if (from == typeof(V51.ServerCounter51Entity))
			{
				return into == typeof(V42.ServerCounter42Entity);
			}

			return false;
		}

		/// <inheritdoc />
		public EntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, nameof(entity));
			Contract.NotNull(into, nameof(into));

			// Any false from TryConvert, whether from an unsupported type or from a mismatched
			// target, becomes an ArgumentException that shows the entity and the target type's
			// name.
			if (!TryConvert(entity, into, out EntityInfo result))
			{
				throw new ArgumentException($"Cannot convert entity {entity} into type {into.Name}");
			}

			return result;
		}

		/// <summary>
		/// Passes typeof(TEntityInfo) as the target and casts the result, so a caller asking for
		/// Incident42Entity receives that type without casting it.
		/// </summary>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : EntityInfo
		{
			return (TEntityInfo) this.Convert(entity, typeof(TEntityInfo));
		}

		/// <inheritdoc />
		public bool TryConvert(EntityInfo entity, Type into, out EntityInfo result)
		{
			// The out value starts as null so that each failing branch below can simply return
			// false.
			result = null;

			// Null entity or target yields false instead of throwing, unlike Convert and
			// CanConvert.
			if (entity == null) return false;
			if (into == null) return false;

			// When the runtime type already equals the target, the same instance is handed back,
			// not a copy.
			if (entity.GetType() == into)
			{
				result = entity;
				return true;
			}

			// Branches test the runtime type in turn. A matched source paired with the wrong
			// target, such as a document requested as Member42Entity, returns false immediately
			// without trying the later branches.
			if (entity is V51.Document51Entity document)
			{
				if (into != typeof(V42.Document42Entity)) return false;
				result = Document51To42(document);
				return true;
			}

			if (entity is V51.Member51Entity member)
			{
				if (into != typeof(V42.Member42Entity)) return false;
				result = Member51To42(member);
				return true;
			}

			if (entity is V51.Role51Entity role)
			{
				if (into != typeof(V42.Role42Entity)) return false;
				result = Role51To42(role);
				return true;
			}

			// Incidents, server counters and queue counters are handled here in the same way as
			// the three kinds that the 4.1 converter also supports.
			if (entity is V51.Incident51Entity incident)
			{
				if (into != typeof(V42.Incident42Entity)) return false;
				result = Incident51To42(incident);
				return true;
			}

			if (entity is V51.ServerCounter51Entity serverCounter)
			{
				if (into != typeof(V42.ServerCounter42Entity)) return false;
				result = ServerCounter51To42(serverCounter);
				return true;
			}

			if (entity is V51.QueueCounter51Entity queueCounter)
			{
				if (into != typeof(V42.QueueCounter42Entity)) return false;
				result = QueueCounter51To42(queueCounter);
				return true;
			}

			// Any other runtime type returns false with the out value left null.
			return false;
		}

		#endregion

		#region Documents...

		/// <summary>
		/// NumCopies and SpoolFormat are carried over from the 5.1 document rather than set to 1 or
		/// derived from the queue name as in the 4.1 path; every other assigned column is copied
		/// one-to-one.
		/// </summary>
		public static V42.Document42Entity Document51To42(V51.Document51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new V42.Document42Entity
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
			};
			return target;
		}

		#endregion

		#region Members...

		/// <summary>
		/// Only DocId and RoleId are set on the new 4.2 member.
		/// </summary>
		public static V42.Member42Entity Member51To42(V51.Member51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			return new V42.Member42Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId,
			};
		}

		#endregion

		#region Roles...

		/// <summary>
		/// Creates a new 4.2 role holding the source's Id, Filter, Name and Description.
		/// </summary>
		public static V42.Role42Entity Role51To42(V51.Role51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new V42.Role42Entity
			{
				Id = source.Id,
				Filter = source.Filter,
				Name = source.Name,
				Description = source.Description,
			};
			return target;
		}

		#endregion

		#region Incidents...

		/// <summary>
		/// Copies the incident's identifiers, its location fields (Station, Queue, QueueSite,
		/// QueueGroup), its creation and resolution dates, its cached date parts and its IsDeleted
		/// and IsRefund flags into a new 4.2 incident.
		/// </summary>
		public static V42.Incident42Entity Incident51To42(V51.Incident51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new V42.Incident42Entity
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
			return target;
		}

		#endregion

		#region ServerCounters...

		/// <summary>
		/// Copies the server snapshot, including the document and page totals, memory, spool disk,
		/// load, uptime, stations and SQL query count, together with ServerId, Date and Timeslot,
		/// and returns the new object directly.
		/// </summary>
		public static V42.ServerCounter42Entity ServerCounter51To42(V51.ServerCounter51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			return new V42.ServerCounter42Entity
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
			};
		}

		#endregion

		#region QueueCounters...

		/// <summary>
		/// Copies the queue metrics into a new 4.2 queue counter: consumable levels, per-colour
		/// coverage, sheet counts by kind and size, status indicators and network figures, along
		/// with QueueId, ServerId, GroupId, Date and Timeslot.
		/// </summary>
		public static V42.QueueCounter42Entity QueueCounter51To42(V51.QueueCounter51Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new V42.QueueCounter42Entity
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
			};
			return target;
		}

		#endregion

	}


}
