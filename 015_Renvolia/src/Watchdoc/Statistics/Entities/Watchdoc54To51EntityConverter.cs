using System;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	using Renvolia.Watchdoc.Statistics.Entities.V51;
	using Renvolia.Watchdoc.Statistics.Entities.V54;

	/// <summary>Entity Converter between Watchdoc 5.4 and Watchdoc 5.1</summary>
	public class Watchdoc54To51EntityConverter : IEntityConverter
	{

		/// <summary>
		/// The converter keeps no state, so callers share the Default instance instead of
		/// constructing their own.
		/// </summary>
		private Watchdoc54To51EntityConverter()
		{ }

		/// <summary>Default instance of the entity converter</summary>
		public static readonly Watchdoc54To51EntityConverter Default = new Watchdoc54To51EntityConverter();

		/// <summary>Determines if this instance can convert from one type of entity to another type of entity</summary>
		/// <param name="from">Type of the source entity</param>
		/// <param name="into">Type of the target entity. The static type of the returned entity will of this type if the conversion was successful</param>
		/// <returns>True if this instance can convert this type into the other type</returns>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, "from");
			Contract.NotNull(into, "into");

			// These are reference comparisons against the singleton data models. Each 5.4 entity
			// type pairs only with its 5.1 counterpart, and this list has to stay in step with the
			// Type overload and with TryConvert. A pair whose from and into are the same returns
			// false here, although TryConvert accepts an entity already of the target type.
			if (from == V54.Watchdoc54DataModel.Instance.Documents) return into == V51.Watchdoc51DataModel.Instance.Documents;
			if (from == V54.Watchdoc54DataModel.Instance.DocumentsEvents) return into == V51.Watchdoc51DataModel.Instance.DocumentsEvents;
			if (from == V54.Watchdoc54DataModel.Instance.Members) return into == V51.Watchdoc51DataModel.Instance.Members;
			if (from == V54.Watchdoc54DataModel.Instance.Roles) return into == V51.Watchdoc51DataModel.Instance.Roles;
			if (from == V54.Watchdoc54DataModel.Instance.Incidents) return into == V51.Watchdoc51DataModel.Instance.Incidents;
			if (from == V54.Watchdoc54DataModel.Instance.ServerCounters) return into == V51.Watchdoc51DataModel.Instance.ServerCounters;
			if (from == V54.Watchdoc54DataModel.Instance.QueueCounters) return into == V51.Watchdoc51DataModel.Instance.QueueCounters;

			return false;
		}

		/// <summary>Determines if this instance can convert from one type of entity to another type of entity</summary>
		/// <param name="from">Type of the source entity</param>
		/// <param name="into">Type of the target entity</param>
		/// <returns>True if this instance can convert this type into the other type</returns>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, "from");
			Contract.NotNull(into, "into");

			// Types are compared for exact equality, so a subclass of a 5.4 entity returns false
			// here while TryConvert still converts it through its "as" tests.
			if (from == typeof (Document54Entity)) return into == typeof (Document51Entity);
			if (from == typeof (DocumentsEvents54Entity)) return into == typeof (DocumentsEvents51Entity);
			if (from == typeof (Member54Entity)) return into == typeof (Member51Entity);
			if (from == typeof (Role54Entity)) return into == typeof (Role51Entity);
			if (from == typeof (Incident54Entity)) return into == typeof (Incident51Entity);
			if (from == typeof (ServerCounter54Entity)) return into == typeof (ServerCounter51Entity);
			if (from == typeof (QueueCounter54Entity)) return into == typeof (QueueCounter51Entity);

			return false;
		}

		/// <summary>Converts an entity included an instance of the source type, into the target type if possible</summary>
		/// <param name="entity">Entity whose type will be converted</param>
		/// <param name="into">Type of the target entity</param>
		/// <returns>If the <paramref name="entity"/> is an instance of the source type, then a new entity is returned of the target type; otherwise throws an exception</returns>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, "entity");
			Contract.NotNull(into, "into");

			IEntityInfo result;
			// Any pair TryConvert rejects, including an unknown entity type, becomes an
			// ArgumentException carrying the entity's ToString and the target type name.
			if (!TryConvert(entity, into, out result))
			{
				throw new ArgumentException(string.Format("Cannot convert entity {0} into type {1}", entity, into.Name));
			}
			return result;
		}

		/// <summary>Converts an entity included an instance of the source type, into the target type if possible</summary>
		/// <param name="entity">Entity whose type will be converted</param>
		/// <returns>If the <paramref name="entity"/> is an instance of the source type, then a new entity is returned of the target type; otherwise throws an exception</returns>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : IEntityInfo
		{
			// The cast cannot fail once Convert returns, because every successful path yields an
			// instance whose runtime type equals the requested type.
			return (TEntityInfo) Convert(entity, typeof (TEntityInfo));
		}

		/// <summary>Converts a one entity included an instance of the source type, into the target type if possible</summary>
		/// <param name="entity">Entity whose type will be converted</param>
		/// <param name="into">Type of the target entity</param>
		/// <param name="result">If the <paramref name="entity"/> is an instance of the source type, then a new entity is returned of the target type; otherwise returns null</param>
		/// <returns>True if the entity was successfully converted; otherwise false</returns>
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			// The out parameter is set before any early return, so every false result leaves it
			// null.
			result = null;
			// Null arguments return false instead of throwing, unlike Convert and the static
			// converters, which check their arguments through Contract.
			if (entity == null) return false;
			if (into == null) return false;
			// An exact runtime-type match returns the same instance rather than a copy, so changes
			// made through the result also change the input. A subclass of the target type does
			// not count as the same type here.
			if (entity.GetType() == into)
			{ // Same type, don't need to convert
				result = entity;
				return true;
			}

			{
				// The "as" test also matches subclasses of the 5.4 type. The first block that
				// matches decides the result, and a wrong target then returns false without trying
				// the other blocks.
				var source = entity as V54.Document54Entity;
				if (source != null)
				{
					// The target must be exactly the 5.1 class. Asking for a base type or an
					// interface returns false even though the new entity would be assignable to
					// it.
					if (into != typeof (V51.Document51Entity)) return false;
					result = Document54To51(source);
					return true;
				}
			}
			{
				var source = entity as V54.DocumentsEvents54Entity;
				if (source != null)
				{
					if (into != typeof (V51.DocumentsEvents51Entity)) return false;
					result = DocumentEvents54To51(source);
					return true;
				}
			}
			{
				var source = entity as V54.Member54Entity;
				if (source != null)
				{
					if (into != typeof (V51.Member51Entity)) return false;
					result = Member54To51(source);
					return true;
				}
			}
			{
				var source = entity as V54.Role54Entity;
				if (source != null)
				{
					if (into != typeof (V51.Role51Entity)) return false;
					result = Role54To51(source);
					return true;
				}
			}
			{
				var source = entity as V54.Incident54Entity;
				if (source != null)
				{
					if (into != typeof (V51.Incident51Entity)) return false;
					result = Incident54To51(source);
					return true;
				}
			}
			{
				var source = entity as V54.ServerCounter54Entity;
				if (source != null)
				{
					if (into != typeof (V51.ServerCounter51Entity)) return false;
					result = ServerCounter54To51(source);
					return true;
				}
			}
			{
				var source = entity as V54.QueueCounter54Entity;
				if (source != null)
				{
					if (into != typeof (V51.QueueCounter51Entity)) return false;
					result = QueueCounter54To51(source);
					return true;
				}
			}

			// unknown...
			return false;
		}

		/// <summary>Converts an entity of type <see cref="V54.Document54Entity"/> into a <see cref="V51.Document51Entity"/></summary>
		/// <param name="source">Source entity that will be converted</param>
		/// <returns>New entity of the new type</returns>
		public static Document51Entity Document54To51(Renvolia.Watchdoc.Statistics.Entities.V54.Document54Entity source)
		{
			Contract.NotNull(source, "source");

			// Only the properties assigned below reach the 5.1 record. A property added to either
			// schema keeps its default value in the result until it is mapped here.
			var result = new Document51Entity();
			result.Id = source.Id;
			result.Queue = source.Queue;
			result.JobId = source.JobId;
			result.JobKey = source.JobKey;
			result.Title = source.Title;
			result.Domain = source.Domain;
			result.User = source.User;
			result.StationId = source.StationId;
			result.IpAddress = source.IpAddress;
			result.Code = source.Code;
			result.DateSpooled = source.DateSpooled;
			result.Sheets = source.Sheets;
			result.Density = source.Density;
			result.Saturation = source.Saturation;
			result.Media = source.Media;
			result.Surface = source.Surface;
			result.Size = source.Size;
			result.DateOperation = source.DateOperation;
			result.Printer = source.Printer;
			result.Status = source.Status;
			result.IsPrinted = source.IsPrinted;
			result.TransactionId = source.TransactionId;
			result.IsColor = source.IsColor;
			result.Type = source.Type;
			result.CacheYear = source.CacheYear;
			result.CacheMonth = source.CacheMonth;
			result.CacheDay = source.CacheDay;
			result.CacheHour = source.CacheHour;
			result.Price = source.Price;
			result.FullName = source.FullName;
			result.GroupId = source.GroupId;
			result.ServerId = source.ServerId;
			result.OperatingSystem = source.OperatingSystem;
			result.JobUid = source.JobUid;
			result.Destination = source.Destination;
			result.ColorPages = source.ColorPages;
			result.LogicalPages = source.LogicalPages;
			result.VirtualCost = source.VirtualCost;
			result.IsDuplex = source.IsDuplex;
			result.IsStapled = source.IsStapled;
			result.IsFolded = source.IsFolded;
			result.PaperType = source.PaperType;
			result.InputTray = source.InputTray;
			result.Features = source.Features;
			result.RedirectedFrom = source.RedirectedFrom;
			result.DateUnblocked = source.DateUnblocked;
			result.RealCost = source.RealCost;
			result.Filter = source.Filter;
			result.IsEconomode = source.IsEconomode;
			result.MovedFlag = source.MovedFlag;
			result.PrintedPages = source.PrintedPages;
			result.QueueStatus = source.QueueStatus;
			result.QueueLoad = source.QueueLoad;
			result.NumCopies = source.NumCopies;
			result.SpoolFormat = source.SpoolFormat;

			// The In* values come from the same source fields as IsColor, Sheets, LogicalPages,
			// ColorPages and IsDuplex, so every converted record shows input equal to output.
			// InNumCopies is always 1 whatever source.NumCopies holds, and CutPagesColorCount is
			// always 0.
			result.InIsColor = source.IsColor;
			result.InSheets = source.Sheets;
			result.InLogicalPages = source.LogicalPages;
			result.InColorPages = source.ColorPages;
			result.InIsDuplex = source.IsDuplex;
			result.InNumCopies = 1;
			result.CutPagesColorCount = 0;

			// The timing measurements are copied one to one after the input-side values.
			result.TimeSpooling = source.TimeSpooling;
			result.TimeWaitParsing = source.TimeWaitParsing;
			result.TimeParsing = source.TimeParsing;
			result.TimeAuthUser = source.TimeAuthUser;
			result.TimeWaitUser = source.TimeWaitUser;
			result.TimeWaitQueue = source.TimeWaitQueue;
			result.TimePrinting = source.TimePrinting;

			return result;
		}

		/// <summary>Converts an entity of type <see cref="V54.DocumentsEvents54Entity"/> into a <see cref="V51.DocumentsEvents51Entity"/></summary>
		/// <param name="source">Source entity that will be converted</param>
		/// <returns>New entity of the new type</returns>
		public static DocumentsEvents51Entity DocumentEvents54To51(V54.DocumentsEvents54Entity source)
		{
			Contract.NotNull(source, "source");

			// Every event field is copied unchanged, so the 5.1 event refers to the same document
			// through DocumentID.
			return new DocumentsEvents51Entity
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

		/// <summary>Converts an entity of type <see cref="V54.Member54Entity"/> into a <see cref="V51.Member51Entity"/></summary>
		/// <param name="source">Source entity that will be converted</param>
		/// <returns>New entity of the new type</returns>
		public static Member51Entity Member54To51(V54.Member54Entity source)
		{
			Contract.NotNull(source, "source");

			// A membership is only the link between a document and a role. The converted Document
			// and Role records have to keep the same Id values for these keys to resolve.
			return new Member51Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId,
			};
		}

		/// <summary>Converts an entity of type <see cref="V54.Role54Entity"/> into a <see cref="V51.Role51Entity"/></summary>
		/// <param name="source">Source entity that will be converted</param>
		/// <returns>New entity of the new type</returns>
		public static Role51Entity Role54To51(V54.Role54Entity source)
		{
			Contract.NotNull(source, "source");

			// Id is copied unchanged so that Member51Entity.RoleId still points at this role.
			var result = new Role51Entity();
			result.Id = source.Id;
			result.Filter = source.Filter;
			result.Name = source.Name;
			result.Description = source.Description;

			return result;
		}

		/// <summary>Converts an entity of type <see cref="V54.Incident54Entity"/> into a <see cref="V51.Incident51Entity"/></summary>
		/// <param name="source">Source entity that will be converted</param>
		/// <returns>New entity of the new type</returns>
		public static Incident51Entity Incident54To51(V54.Incident54Entity source)
		{
			Contract.NotNull(source, "source");

			// The cached date parts are copied as they are, not recomputed from DateCreated, so
			// they only agree with it if they agreed in the source.
			var result = new Incident51Entity();
			result.Id = source.Id;
			result.Type = source.Type;
			result.Station = source.Station;
			result.Queue = source.Queue;
			result.Code = source.Code;
			result.MovedFlag = source.MovedFlag;
			result.Title = source.Title;
			result.IsDeleted = source.IsDeleted;
			result.QueueGroup = source.QueueGroup;
			result.CacheDay = source.CacheDay;
			result.CacheDayOfWeek = source.CacheDayOfWeek;
			result.CacheHour = source.CacheHour;
			result.CacheMinute = source.CacheMinute;
			result.CacheMonth = source.CacheMonth;
			result.CacheYear = source.CacheYear;
			result.DateCreated = source.DateCreated;
			result.DateResolved = source.DateResolved;
			result.Description = source.Description;
			result.DocId = source.DocId;
			result.Error = source.Error;
			result.IsRefund = source.IsRefund;
			result.QueueSite = source.QueueSite;
			result.User = source.User;

			return result;
		}

		/// <summary>Converts an entity of type <see cref="V54.ServerCounter54Entity"/> into a <see cref="V51.ServerCounter51Entity"/></summary>
		/// <param name="source">Source entity that will be converted</param>
		/// <returns>New entity of the new type</returns>
		public static ServerCounter51Entity ServerCounter54To51(V54.ServerCounter54Entity source)
		{
			Contract.NotNull(source, "source");

			// Every counter and load average is copied unchanged for the same ServerId and
			// Timeslot.
			return new ServerCounter51Entity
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

		/// <summary>Converts an entity of type <see cref="V54.QueueCounter54Entity"/> into a <see cref="V51.QueueCounter51Entity"/></summary>
		/// <param name="source">Source entity that will be converted</param>
		/// <returns>New entity of the new type</returns>
		public static QueueCounter51Entity QueueCounter54To51(V54.QueueCounter54Entity source)
		{
			Contract.NotNull(source, "source");

			// Every supply level, sheet count and status duration is copied unchanged for the same
			// QueueId, ServerId and Timeslot.
			return new QueueCounter51Entity()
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
