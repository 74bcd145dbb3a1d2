/*
 * Converts Watchdoc statistics entities from the 5.4 model to the 4.2 model for six kinds:
 * documents, members, roles, incidents, server counters and queue counters. The constructor is
 * private, so callers use the single instance exposed through Default. Callers can check first
 * through either CanConvert overload, each of which pairs a 5.4 kind only with its 4.2
 * counterpart. TryConvert picks the mapping method from the entity's runtime type, and Convert
 * wraps it and throws ArgumentException on failure. The static 54To42 methods each build a new 4.2
 * entity by assigning its properties one by one from the source.
 */
namespace Renvolia.Watchdoc.Statistics.Entities
{
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using System;
	using SrcTypes = Renvolia.Watchdoc.Statistics.Entities.V54;
	using DstTypes = Renvolia.Watchdoc.Statistics.Entities.V42;

	/// <summary>Converter de la version 5.4 vers la version 4.2</summary>
	public class Watchdoc54To42EntityConverter : IEntityConverter
	{
		/// <summary>Default instance of the converter</summary>
		public static readonly Watchdoc54To42EntityConverter Default = new Watchdoc54To42EntityConverter();

		/// <summary>
		/// Private so that the Default field above is the only instance; the converter has no
		/// instance fields, so that one instance can serve every caller.
		/// </summary>
		private Watchdoc54To42EntityConverter()
		{ }

		/// <summary>
		/// Answers by comparing the two descriptors with the ones exposed by the 5.4 and 4.2 data
		/// model instances. Once from matches a 5.4 descriptor, the result depends only on into
		/// being the matching 4.2 descriptor, so Documents into Members returns false without
		/// checking further. Any other source, including a 4.2 descriptor, gives false.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, "from");
			Contract.NotNull(into, "into");

			if (from == SrcTypes.Watchdoc54DataModel.Instance.Documents) return into == DstTypes.Watchdoc42DataModel.Instance.Documents;

			if (from == SrcTypes.Watchdoc54DataModel.Instance.Members) return into == DstTypes.Watchdoc42DataModel.Instance.Members;

			if (from == SrcTypes.Watchdoc54DataModel.Instance.Roles) return into == DstTypes.Watchdoc42DataModel.Instance.Roles;

			if (from == SrcTypes.Watchdoc54DataModel.Instance.Incidents) return into == DstTypes.Watchdoc42DataModel.Instance.Incidents;

			if (from == SrcTypes.Watchdoc54DataModel.Instance.ServerCounters) return into == DstTypes.Watchdoc42DataModel.Instance.ServerCounters;

			if (from == SrcTypes.Watchdoc54DataModel.Instance.QueueCounters) return into == DstTypes.Watchdoc42DataModel.Instance.QueueCounters;

			return false;
		}

		/// <summary>
		/// Uses the same pairing as the descriptor overload, but on CLR types with exact type
		/// equality. A subclass of a 5.4 entity type is therefore reported as not convertible, even
		/// though TryConvert, which tests with as, accepts it. Identical from and into types also
		/// give false here.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, "from");
			Contract.NotNull(into, "into");

			if (from == typeof(SrcTypes.Document54Entity)) return into == typeof(DstTypes.Document42Entity);

			if (from == typeof(SrcTypes.Member54Entity)) return into == typeof(DstTypes.Member42Entity);

			if (from == typeof(SrcTypes.Role54Entity)) return into == typeof(DstTypes.Role42Entity);

			if (from == typeof(SrcTypes.Incident54Entity)) return into == typeof(DstTypes.Incident42Entity);

			if (from == typeof(SrcTypes.QueueCounter54Entity)) return into == typeof(DstTypes.QueueCounter42Entity);

			if (from == typeof(SrcTypes.ServerCounter54Entity)) return into == typeof(DstTypes.ServerCounter42Entity);

			return false;
		}

		/// <summary>
		/// Checks the arguments, then leaves the work to TryConvert. A false result, such as a
		/// Role54Entity requested as Member42Entity, becomes an ArgumentException whose message
		/// shows the entity and the target type name.
		/// </summary>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, "entity");
			Contract.NotNull(into, "into");

			IEntityInfo converted;
			if (!TryConvert(entity, into, out converted))
				throw new ArgumentException(string.Format("Cannot convert entity {0} into type {1}", entity, into.Name));

			return converted;
		}

		/// <summary>
		/// Passes typeof(TEntityInfo) to the non-generic Convert and casts the result. For example,
		/// Convert&lt;Role42Entity&gt;(role54) ends in Role54To42, and the cast succeeds because
		/// that method returns a Role42Entity.
		/// </summary>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity) where TEntityInfo : IEntityInfo
		{
			return (TEntityInfo)this.Convert(entity, typeof(TEntityInfo));
		}

		/// <summary>
		/// Unlike Convert, null arguments give false here rather than going through the contract
		/// checks. Each source kind is tried in turn with as, and the first match decides. A
		/// mismatched target then returns false instead of moving on to the other kinds.
		/// </summary>
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			result = null;
			if (entity == null) return false;
			if (into == null) return false;

			// When the entity already has the requested type, the same instance is returned rather
			// than a new one. This holds for any entity type, including types that no mapping
			// method handles.
			if (entity.GetType() == into)
			{
				result = entity;
				return true;
			}

			var document54 = entity as SrcTypes.Document54Entity;
			if (document54 != null)
			{
				// A 5.4 document can only become a 4.2 document; any other target ends the attempt
				// here.
				if (into != typeof(DstTypes.Document42Entity)) return false;
				result = Document54To42(document54);
				return true;
			}

			var member54 = entity as SrcTypes.Member54Entity;
			if (member54 != null)
			{
				if (into != typeof(DstTypes.Member42Entity)) return false;
				result = Member54To42(member54);
				return true;
			}

			var role54 = entity as SrcTypes.Role54Entity;
			if (role54 != null)
			{
				if (into != typeof(DstTypes.Role42Entity)) return false;
				result = Role54To42(role54);
				return true;
			}

			var incident54 = entity as SrcTypes.Incident54Entity;
			if (incident54 != null)
			{
				if (into != typeof(DstTypes.Incident42Entity)) return false;
				result = Incident54To42(incident54);
				return true;
			}

			var serverCounter54 = entity as SrcTypes.ServerCounter54Entity;
			if (serverCounter54 != null)
			{
				if (into != typeof(DstTypes.ServerCounter42Entity)) return false;
				result = ServerCounter54To42(serverCounter54);
				return true;
			}

			var queueCounter54 = entity as SrcTypes.QueueCounter54Entity;
			if (queueCounter54 != null)
			{
				if (into != typeof(DstTypes.QueueCounter42Entity)) return false;
				result = QueueCounter54To42(queueCounter54);
				return true;
			}

			// Reached for entities of any other type, such as a 4.2 entity requested as a
			// different type.
			return false;
		}

		/// <summary>
		/// Creates a new 4.2 document and assigns each property from the same-named property of the
		/// source, with no renaming or computed values. A property added to the 4.2 document keeps
		/// its default value in the result until an assignment for it is added here.
		/// </summary>
		public static DstTypes.Document42Entity Document54To42(SrcTypes.Document54Entity source)
		{
			Contract.NotNull(source, "source");
			var e = new DstTypes.Document42Entity();
			e.Id = source.Id;
			e.Queue = source.Queue;
			e.JobId = source.JobId;
			e.JobKey = source.JobKey;
			e.Title = source.Title;
			e.Domain = source.Domain;
			e.User = source.User;
			e.StationId = source.StationId;
			e.IpAddress = source.IpAddress;
			e.Code = source.Code;
			e.DateSpooled = source.DateSpooled;
			e.Sheets = source.Sheets;
			e.Density = source.Density;
			e.Saturation = source.Saturation;
			e.Media = source.Media;
			e.Surface = source.Surface;
			e.Size = source.Size;
			e.DateOperation = source.DateOperation;
			e.Printer = source.Printer;
			e.Status = source.Status;
			e.IsPrinted = source.IsPrinted;
			e.TransactionId = source.TransactionId;
			e.IsColor = source.IsColor;
			e.Type = source.Type;
			e.CacheYear = source.CacheYear;
			e.CacheMonth = source.CacheMonth;
			e.CacheDay = source.CacheDay;
			e.CacheHour = source.CacheHour;
			e.Price = source.Price;
			e.FullName = source.FullName;
			e.GroupId = source.GroupId;
			e.ServerId = source.ServerId;
			e.OperatingSystem = source.OperatingSystem;
			e.JobUid = source.JobUid;
			e.Destination = source.Destination;
			e.ColorPages = source.ColorPages;
			e.LogicalPages = source.LogicalPages;
			e.VirtualCost = source.VirtualCost;
			e.IsDuplex = source.IsDuplex;
			e.IsStapled = source.IsStapled;
			e.IsFolded = source.IsFolded;
			e.PaperType = source.PaperType;
			e.InputTray = source.InputTray;
			e.Features = source.Features;
			e.RedirectedFrom = source.RedirectedFrom;
			e.DateUnblocked = source.DateUnblocked;
			e.RealCost = source.RealCost;
			e.Filter = source.Filter;
			e.IsEconomode = source.IsEconomode;
			e.MovedFlag = source.MovedFlag;
			e.PrintedPages = source.PrintedPages;
			e.QueueStatus = source.QueueStatus;
			e.QueueLoad = source.QueueLoad;
			e.NumCopies = source.NumCopies;
			e.SpoolFormat = source.SpoolFormat;

			return e;
		}

		/// <summary>
		/// Only the document and role identifiers are carried over, since those are the only
		/// properties this mapping sets on the new 4.2 member.
		/// </summary>
		public static DstTypes.Member42Entity Member54To42(SrcTypes.Member54Entity source)
		{
			Contract.NotNull(source, "source");
			return new DstTypes.Member42Entity() { DocId = source.DocId, RoleId = source.RoleId };
		}

		/// <summary>
		/// Copies the identifier, filter, name and description into a new 4.2 role.
		/// </summary>
		public static DstTypes.Role42Entity Role54To42(SrcTypes.Role54Entity source)
		{
			Contract.NotNull(source, "source");
			var e = new DstTypes.Role42Entity();
			e.Id = source.Id;
			e.Filter = source.Filter;
			e.Name = source.Name;
			e.Description = source.Description;
			return e;
		}

		/// <summary>
		/// Copies each property into a new 4.2 incident, one by one. The cached year, month, day,
		/// day of week, hour and minute values are taken as they are, not recomputed from
		/// DateCreated.
		/// </summary>
		public static DstTypes.Incident42Entity Incident54To42(SrcTypes.Incident54Entity source)
		{
			Contract.NotNull(source, "source");
			var e = new DstTypes.Incident42Entity();
			e.Id = source.Id;
			e.Type = source.Type;
			e.Station = source.Station;
			e.Queue = source.Queue;
			e.Code = source.Code;
			e.MovedFlag = source.MovedFlag;
			e.Title = source.Title;
			e.IsDeleted = source.IsDeleted;
			e.QueueGroup = source.QueueGroup;
			e.CacheDay = source.CacheDay;
			e.CacheDayOfWeek = source.CacheDayOfWeek;
			e.CacheHour = source.CacheHour;
			e.CacheMinute = source.CacheMinute;
			e.CacheMonth = source.CacheMonth;
			e.CacheYear = source.CacheYear;
			e.DateCreated = source.DateCreated;
			e.DateResolved = source.DateResolved;
			e.Description = source.Description;
			e.DocId = source.DocId;
			e.Error = source.Error;
			e.IsRefund = source.IsRefund;
			e.QueueSite = source.QueueSite;
			e.User = source.User;
			return e;
		}

		/// <summary>
		/// Builds the 4.2 server counter with an object initializer, taking each property unchanged
		/// from the same-named source property.
		/// </summary>
		public static DstTypes.ServerCounter42Entity ServerCounter54To42(SrcTypes.ServerCounter54Entity source)
		{
			Contract.NotNull(source, "source");
			return new DstTypes.ServerCounter42Entity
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

		/// <summary>
		/// Follows the same pattern for queue counters. Every property set in the initializer, from
		/// toner, drum and tray levels to sheet and status counts, is copied unchanged. Any
		/// property left out of the initializer keeps its default value in the result.
		/// </summary>
		public static DstTypes.QueueCounter42Entity QueueCounter54To42(SrcTypes.QueueCounter54Entity source)
		{
			Contract.NotNull(source, "source");
			return new DstTypes.QueueCounter42Entity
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
		}

	}

}
