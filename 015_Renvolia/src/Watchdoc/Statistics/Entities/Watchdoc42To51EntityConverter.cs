using System;
using Renvolia.Data.Entities;
using Renvolia.Watchdoc.Statistics.Entities.V42;
using Renvolia.Watchdoc.Statistics.Entities.V51;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>
	/// Watchdoc 4.2 to 5.1 Entity Converter
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	public class Watchdoc42To51EntityConverter : IEntityConverter
	{

		/// <summary>
		/// The converter holds no state. The constructor is private, so callers go through Default.
		/// </summary>
		private Watchdoc42To51EntityConverter()
		{
		}

		/// <summary>Default instance</summary>
		public static Watchdoc42To51EntityConverter Default = new Watchdoc42To51EntityConverter();

		#region IEntityConverter Members

		/// <summary>
		/// Determines whether the current entity converter can convert an entity of a specific entity type into another specific entity type.
		/// </summary>
		/// <param name="from">The type of entity to convert.</param>
		/// <param name="into">The target entity type.</param>
		/// <returns>
		///   <c>true</c> if the entity converter can convert from source entity type into target entity type, otherwise <c>false</c>.
		/// </returns>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(from, "from");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(into, "into");
			// The operands are interface-typed, so == compares references. This relies on both
			// data models exposing single shared IEntityType instances.
			if (from == Watchdoc42DataModel.Instance.Documents) return into == Watchdoc51DataModel.Instance.Documents;
			if (from == Watchdoc42DataModel.Instance.Members) return into == Watchdoc51DataModel.Instance.Members;
			if (from == Watchdoc42DataModel.Instance.Roles) return into == Watchdoc51DataModel.Instance.Roles;
			if (from == Watchdoc42DataModel.Instance.Incidents) return into == Watchdoc51DataModel.Instance.Incidents;
			if (from == Watchdoc42DataModel.Instance.ServerCounters) return into == Watchdoc51DataModel.Instance.ServerCounters;
			if (from == Watchdoc42DataModel.Instance.QueueCounters) return into == Watchdoc51DataModel.Instance.QueueCounters;
			// Only the six 4.2 to 5.1 pairs are accepted. A same-type pair also returns false,
			// even though TryConvert passes such an entity through unchanged.
			return false;
		}

		/// <summary>
		/// Determines whether the current entity converter can convert an entity of a specific CLR type into another specific CLR type.
		/// </summary>
		/// <param name="from">The type of entity to convert.</param>
		/// <param name="into">The target entity type.</param>
		/// <returns>
		///   <c>true</c> if the entity converter can convert from source CLR type into target CLR type, otherwise <c>false</c>.
		/// </returns>
		public bool CanConvert(Type from, Type into)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(from, "from");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(into, "into");
			// Exact Type equality means derived entity types are not recognised here.
			if (from == typeof(Document42Entity)) return into == typeof(Document51Entity);
			if (from == typeof(Member42Entity)) return into == typeof(Member51Entity);
			if (from == typeof(Role42Entity)) return into == typeof(Role51Entity);
			if (from == typeof(Incident42Entity)) return into == typeof(Incident51Entity);
			if (from == typeof(QueueCounter42Entity)) return into == typeof(QueueCounter51Entity);
			if (from == typeof(ServerCounter42Entity)) return into == typeof(ServerCounter51Entity);
			return false;
		}

		/// <summary>
		/// Converts the specified entity into a different entity type.
		/// </summary>
		/// <param name="entity">The instance of the source entity to convert.</param>
		/// <param name="into">The target entity type.</param>
		/// <returns>The converted entity.</returns>
		/// <exception cref="System.ArgumentException">The entity cannot be converted into the target type.</exception>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(entity, "entity");
			Renvolia.Diagnostics.Contracts.Contract.NotNull(into, "into");
			IEntityInfo result;
			// The contract checks above have already rejected nulls, so this exception only
			// reports an unsupported source and target pair.
			if (!this.TryConvert(entity, into, out result))
				throw new ArgumentException(string.Format("Cannot convert entity {0} into type {1}", entity, into.Name));
			return result;
		}

		/// <summary>
		/// Converts the specified entity into a different entity type.
		/// </summary>
		/// <typeparam name="TEntityInfo">The target entity type.</typeparam>
		/// <param name="entity">The instance of the source entity to convert.</param>
		/// <returns>The converted entity.</returns>
		/// <exception cref="System.ArgumentException">The entity cannot be converted into the target type.</exception>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : IEntityInfo
		{
			// When TEntityInfo is the entity's own runtime type, this returns the same instance,
			// cast.
			return (TEntityInfo)Convert(entity, typeof(TEntityInfo));
		}

		/// <summary>
		/// Attempts to convert the specified entity into a target entity type.
		/// </summary>
		/// <param name="entity">The source entity instance to convert.</param>
		/// <param name="into">The target entity type.</param>
		/// <param name="result">The converted entity.</param>
		/// <returns><c>true</c> if the entity could be converted into the specified entity type, otherwise <c>false</c>.</returns>
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			// Unlike Convert, this method never throws on null input. It returns false with a null
			// result.
			result = null;
			if (entity == null) return false;
			if (into == null) return false;
			// The type test is exact, so a subclass of the target does not take this path. A
			// same-type request hands back the very instance passed in, not a copy, so later edits
			// to the result also change the input.
			if (entity.GetType() == into)
			{
				result = entity;
				return true;
			}

			{
				// Once the source matches one of the 4.2 types, a mismatched target returns false
				// at once and no later block is tried. Each source type has exactly one permitted
				// target.
				Document42Entity x = entity as Document42Entity;
				if (x != null)
				{
					if (into != typeof(Document51Entity)) return false;
					result = Document42To51(x);
					return true;
				}
			}

			{
				Member42Entity x = entity as Member42Entity;
				if (x != null)
				{
					if (into != typeof(Member51Entity)) return false;
					result = Member42To51(x);
					return true;
				}
			}

			{
				Role42Entity x = entity as Role42Entity;
				if (x != null)
				{
					if (into != typeof(Role51Entity)) return false;
					result = Role42To51(x);
					return true;
				}
			}

			{
				Incident42Entity x = entity as Incident42Entity;
				if (x != null)
				{
					if (into != typeof(Incident51Entity)) return false;
					result = Incident42To51(x);
					return true;
				}
			}

			{
				ServerCounter42Entity x = entity as ServerCounter42Entity;
				if (x != null)
				{
					if (into != typeof(ServerCounter51Entity)) return false;
					result = ServerCounter42To51(x);
					return true;
				}
			}

			{
				QueueCounter42Entity x = entity as QueueCounter42Entity;
				if (x != null)
				{
					if (into != typeof(QueueCounter51Entity)) return false;
					result = QueueCounter42To51(x);
					return true;
				}
			}

			// Any entity type not listed here, including 5.1 entities aimed at a different type,
			// ends in false.
			return false;
		}

		#endregion

		/// <summary>
		/// Converts an instance of type <see cref="Document42Entity" /> into type <see cref="Document51Entity" />.
		/// </summary>
		/// <param name="source">The source instance to convert.</param>
		/// <returns>The converted instance.</returns>
		/// <exception cref="System.ArgumentNullException">source</exception>
		public static Document51Entity Document42To51(Document42Entity source)
		{
			// Each static converter can also be called directly, and it checks for a null source
			// itself rather than relying on TryConvert.
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
			// The copy is field by field, so reference-typed values such as strings end up shared
			// between the source and the result.
			var result = new Document51Entity();
			result.Id=source.Id;
			result.Queue=source.Queue;
			result.JobId=source.JobId;
			result.JobKey=source.JobKey;
			result.Title=source.Title;
			result.Domain=source.Domain;
			result.User=source.User;
			result.StationId=source.StationId;
			result.IpAddress=source.IpAddress;
			result.Code=source.Code;
			result.DateSpooled=source.DateSpooled;
			result.Sheets=source.Sheets;
			result.Density=source.Density;
			result.Saturation=source.Saturation;
			result.Media=source.Media;
			result.Surface=source.Surface;
			result.Size=source.Size;
			result.DateOperation=source.DateOperation;
			result.Printer=source.Printer;
			result.Status=source.Status;
			result.IsPrinted=source.IsPrinted;
			result.TransactionId=source.TransactionId;
			result.IsColor=source.IsColor;
			result.Type=source.Type;
			result.CacheYear=source.CacheYear;
			result.CacheMonth=source.CacheMonth;
			result.CacheDay=source.CacheDay;
			result.CacheHour=source.CacheHour;
			result.Price=source.Price;
			result.FullName=source.FullName;
			result.GroupId=source.GroupId;
			result.ServerId=source.ServerId;
			result.OperatingSystem=source.OperatingSystem;
			result.JobUid=source.JobUid;
			result.Destination=source.Destination;
			result.ColorPages=source.ColorPages;
			result.LogicalPages=source.LogicalPages;
			result.VirtualCost=source.VirtualCost;
			result.IsDuplex=source.IsDuplex;
			result.IsStapled=source.IsStapled;
			result.IsFolded=source.IsFolded;
			result.PaperType=source.PaperType;
			result.InputTray=source.InputTray;
			result.Features=source.Features;
			result.RedirectedFrom=source.RedirectedFrom;
			result.DateUnblocked=source.DateUnblocked;
			result.RealCost=source.RealCost;
			result.Filter=source.Filter;
			result.IsEconomode=source.IsEconomode;
			result.MovedFlag=source.MovedFlag;
			result.PrintedPages=source.PrintedPages;
			result.QueueStatus=source.QueueStatus;
			result.QueueLoad=source.QueueLoad;
			result.NumCopies=source.NumCopies;
			result.SpoolFormat=source.SpoolFormat;

			//new columns
			result.InIsColor = source.IsColor;
			result.InSheets = source.Sheets;
			result.InLogicalPages = source.LogicalPages;
			result.InColorPages = source.ColorPages;
			result.InIsDuplex = source.IsDuplex;
			// InNumCopies is always 1, whatever NumCopies holds, while the other In* columns,
			// starting with InIsColor just above, take the same 4.2 values already copied to their
			// output counterparts. A converted record therefore starts with In* equal to the
			// output fields, except for the copy count.
			result.InNumCopies = 1;
			// This is set to 0, not null, so every converted 4.2 document reports zero cut color
			// pages.
			result.CutPagesColorCount = 0;

			//time counters (not available in the source)
			result.TimeSpooling = null;
			// Null keeps these apart from a measured zero in any later sums or averages over the
			// 5.1 table.
			result.TimeWaitParsing = null;
			result.TimeParsing = null;
			result.TimeAuthUser = null;
			result.TimeWaitUser = null;
			result.TimeWaitQueue = null;
			result.TimePrinting = null;
			
			return result;
		}

		/// <summary>
		/// Converts an instance of type <see cref="Member42Entity" /> into type <see cref="Member51Entity" />.
		/// </summary>
		/// <param name="source">The source instance to convert.</param>
		/// <returns>The converted instance.</returns>
		/// <exception cref="System.ArgumentNullException">source</exception>
		public static Member51Entity Member42To51(Member42Entity source)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
			// A membership record carries only the document and role identifiers, and both are
			// copied unchanged.
			var result = new Member51Entity();
			result.DocId=source.DocId;
			result.RoleId=source.RoleId;
			return result;
		}

		/// <summary>
		/// Converts an instance of type <see cref="Role42Entity" /> into type <see cref="Role51Entity" />.
		/// </summary>
		/// <param name="source">The source instance to convert.</param>
		/// <returns>The converted instance.</returns>
		/// <exception cref="System.ArgumentNullException">source</exception>
		public static Role51Entity Role42To51(Role42Entity source)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
			// The role keeps its Id, so memberships converted separately still point to it.
			var result = new Role51Entity();
			result.Id=source.Id;
			result.Filter=source.Filter;
			result.Name=source.Name;
			result.Description=source.Description;
			return result;
		}

		/// <summary>
		/// Converts an instance of type <see cref="Incident42Entity" /> into type <see cref="Incident51Entity" />.
		/// </summary>
		/// <param name="source">The source instance to convert.</param>
		/// <returns>The converted instance.</returns>
		/// <exception cref="System.ArgumentNullException">source</exception>
		public static Incident51Entity Incident42To51(Incident42Entity source)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
			// The document link, the cached date parts and the resolution date all carry over
			// unchanged. No 5.1-only fields are set here.
			var result = new Incident51Entity();
			result.Id=source.Id;
			result.Type=source.Type;
			result.Station=source.Station;
			result.Queue=source.Queue;
			result.Code=source.Code;
			result.MovedFlag=source.MovedFlag;
			result.Title=source.Title;
			result.IsDeleted=source.IsDeleted;
			result.QueueGroup=source.QueueGroup;
			result.CacheDay=source.CacheDay;
			result.CacheDayOfWeek=source.CacheDayOfWeek;
			result.CacheHour=source.CacheHour;
			result.CacheMinute=source.CacheMinute;
			result.CacheMonth=source.CacheMonth;
			result.CacheYear=source.CacheYear;
			result.DateCreated=source.DateCreated;
			result.DateResolved=source.DateResolved;
			result.Description=source.Description;
			result.DocId=source.DocId;
			result.Error=source.Error;
			result.IsRefund=source.IsRefund;
			result.QueueSite=source.QueueSite;
			result.User=source.User;
			return result;
		}

		/// <summary>
		/// Converts an instance of type <see cref="ServerCounter42Entity" /> into type <see cref="ServerCounter51Entity" />.
		/// </summary>
		/// <param name="source">The source instance to convert.</param>
		/// <returns>The converted instance.</returns>
		/// <exception cref="System.ArgumentNullException">source</exception>
		public static ServerCounter51Entity ServerCounter42To51(ServerCounter42Entity source)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
			// Every counter the 4.2 layout recorded is copied. The version, the queue and device
			// counts and the per-component load averages start as null because they have no 4.2
			// source.
			var result = new ServerCounter51Entity()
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
			return result;
		}

		/// <summary>
		/// Converts an instance of type <see cref="QueueCounter42Entity" /> into type <see cref="QueueCounter51Entity" />.
		/// </summary>
		/// <param name="source">The source instance to convert.</param>
		/// <returns>The converted instance.</returns>
		/// <exception cref="System.ArgumentNullException">source</exception>
		public static QueueCounter51Entity QueueCounter42To51(QueueCounter42Entity source)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
			// The consumable levels, sheet counters and status durations are copied as they are.
			// IPAddress, the coverage-banded color sheet counts and the two extra sheet counters
			// have no 4.2 value and stay null.
			var result = new QueueCounter51Entity()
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
			};
			return result;
		}
	}
}
