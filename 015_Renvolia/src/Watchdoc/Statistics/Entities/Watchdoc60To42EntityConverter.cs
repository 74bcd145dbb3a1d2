namespace Renvolia.Watchdoc.Statistics.Entities
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data.Entities;
	using Renvolia.Watchdoc.Statistics.Entities.V60;
	using Renvolia.Watchdoc.Statistics.Entities.V42;

	/// <summary>Provides methods to extract data about entities from one schema version to another one</summary>
	/// <remarks>Conversions may fail if some data has changed so much that they cannot be mapped, for example if it has been normalized in some way</remarks>
	public class Watchdoc60To42EntityConverter : IEntityConverter
	{
		/// <summary>Singleton instance of the converter</summary>
		public static readonly Watchdoc60To42EntityConverter Default = new Watchdoc60To42EntityConverter();

		/// <summary>
		/// Instances are never created outside this class, so Default is the only one.
		/// </summary>
		private Watchdoc60To42EntityConverter() { }

		/// <summary>
		/// Each source model type maps to exactly one target type. The comparison uses object
		/// identity on the model singletons, so only the instances held by
		/// Watchdoc60DataModel.Instance and Watchdoc42DataModel.Instance are recognised. Identity
		/// pairs are not listed, so this returns false for them.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == Watchdoc60DataModel.Instance.Documents) return into == Watchdoc42DataModel.Instance.Documents;
			if (from == Watchdoc60DataModel.Instance.Members) return into == Watchdoc42DataModel.Instance.Members;
			if (from == Watchdoc60DataModel.Instance.Roles) return into == Watchdoc42DataModel.Instance.Roles;
			if (from == Watchdoc60DataModel.Instance.Incidents) return into == Watchdoc42DataModel.Instance.Incidents;
			if (from == Watchdoc60DataModel.Instance.ServerCounters) return into == Watchdoc42DataModel.Instance.ServerCounters;
			if (from == Watchdoc60DataModel.Instance.QueueCounters) return into == Watchdoc42DataModel.Instance.QueueCounters;

			return false;
		}

		/// <summary>
		/// Types are compared for exact equality, so derived types and identity pairs return false
		/// here, even though TryConvert accepts both.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == typeof(Document60Entity)) return into == typeof(Document42Entity);
			if (from == typeof(Member60Entity)) return into == typeof(Member42Entity);
			if (from == typeof(Role60Entity)) return into == typeof(Role42Entity);
			if (from == typeof(Incident60Entity)) return into == typeof(Incident42Entity);
			if (from == typeof(QueueCounter60Entity)) return into == typeof(QueueCounter42Entity);
			if (from == typeof(ServerCounter60Entity)) return into == typeof(ServerCounter42Entity);

			return false;
		}

		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, nameof(entity));
			Contract.NotNull(into, nameof(into));

			IEntityInfo retVal;
			// Every failure, including an entity type that is not handled, becomes an
			// ArgumentException naming the entity and the target type.
			if (!TryConvert(entity, into, out retVal))
			{
				throw new ArgumentException($"Cannot convert entity {entity} into type {into.Name}");
			}
			return retVal;
		}

		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity) where TEntityInfo : IEntityInfo
		{
			// The cast cannot fail after a successful Convert, because TryConvert only succeeds
			// when the result's runtime type is exactly TEntityInfo.
			return (TEntityInfo)Convert(entity, typeof(TEntityInfo));
		}

		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			// Start by the end ;)
			result = null;

			if (entity == null)
			{ // Null entity cannot be converted; return null (failure)
				return false;
			}

			Type outType = into;
			if (outType == null)
			{ // Cannot convert an entity into a null type
				return false;
			}

			// Only an exact runtime type match counts as identity. The same instance is returned,
			// not a copy, so later changes to the result also change the source. This check runs
			// before the typed branches, so a version 42 entity asked for its own type succeeds
			// here.
			if (entity.GetType() == into)
			{ // Identity conversion (most effective form)
				result = entity;
				return true;
			}

			// The "as" casts also match subclasses of the version 60 types, unlike the exact type
			// checks in CanConvert. The first branch that matches decides the result; a mismatched
			// target returns false without trying the later branches.
			var doc60 = entity as Document60Entity;
			if (doc60 != null)
			{ // Document
				if (into != typeof(Document42Entity)) return false;

				result = Document60To42(doc60);

				return true;
			}

			var member60 = entity as Member60Entity;
			if (member60 != null)
			{ // Member
				if (into != typeof(Member42Entity)) return false;

				result = Member60To42(member60);

				return true;
			}

			var role60 = entity as Role60Entity;
			if (role60 != null)
			{ // Role
				if (into != typeof(Role42Entity)) return false;

				result = Role60To42(role60);

				return true;
			}

			var incident60 = entity as Incident60Entity;
			if (incident60 != null)
			{ // Incident
				if (into != typeof(Incident42Entity)) return false;

				result = Incident60To42(incident60);

				return true;
			}

			var serverCounter60 = entity as ServerCounter60Entity;
			if (serverCounter60 != null)
			{ // Server Counter
				if (into != typeof(ServerCounter42Entity)) return false;

				result = ServerCounter60To42(serverCounter60);

				return true;
			}

			var queueCounter60 = entity as QueueCounter60Entity;
			if (queueCounter60 != null)
			{ // Queue Counter
				if (into != typeof(QueueCounter42Entity)) return false;

				result = QueueCounter60To42(queueCounter60);

				return true;
			}

			// This is reached for any entity that is neither an exact match for the target type
			// nor one of the six version 60 entity types.
			return false;
		}

		#region Specific Converter Methods

		// ReSharper disable InconsistentNaming

		/// <summary>Convert a <see cref="Document60Entity">document</see> from version 60 to 42 of the model.</summary>
		/// <param name="source">Instance of the entity version 60.0 (that was loaded from the database)</param>
		/// <returns>Instance of the entity version 42.0 (that can be saved into the target database)</returns>
		public static Document42Entity Document60To42(Document60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			// Each column is copied one by one with no transformation. A column added to either
			// schema must be mapped here by hand, or it is silently left at its default. Reference
			// values such as strings are shared with the source, not duplicated.
			var retVal = new Document42Entity();
			// The Id is kept unchanged so that Member and Incident rows, which point at documents
			// through DocId, still resolve in the target database.
			retVal.Id = source.Id;

			retVal.Queue = source.Queue;
			retVal.JobId = source.JobId;
			retVal.JobKey = source.JobKey;
			retVal.Title = source.Title;
			retVal.Domain = source.Domain;
			retVal.User = source.User;
			retVal.StationId = source.StationId;
			retVal.IpAddress = source.IpAddress;
			retVal.Code = source.Code;
			retVal.DateSpooled = source.DateSpooled;
			retVal.Sheets = source.Sheets;
			retVal.Density = source.Density;
			retVal.Saturation = source.Saturation;
			retVal.Media = source.Media;
			retVal.Surface = source.Surface;
			retVal.Size = source.Size;
			retVal.DateOperation = source.DateOperation;
			retVal.Printer = source.Printer;
			retVal.Status = source.Status;
			retVal.IsPrinted = source.IsPrinted;
			retVal.TransactionId = source.TransactionId;
			retVal.IsColor = source.IsColor;
			retVal.Type = source.Type;
			retVal.CacheYear = source.CacheYear;
			retVal.CacheMonth = source.CacheMonth;
			retVal.CacheDay = source.CacheDay;
			retVal.CacheHour = source.CacheHour;
			retVal.Price = source.Price;
			retVal.FullName = source.FullName;
			retVal.GroupId = source.GroupId;
			retVal.ServerId = source.ServerId;
			retVal.OperatingSystem = source.OperatingSystem;
			retVal.JobUid = source.JobUid;
			retVal.Destination = source.Destination;
			retVal.ColorPages = source.ColorPages;
			retVal.LogicalPages = source.LogicalPages;
			retVal.VirtualCost = source.VirtualCost;
			retVal.IsDuplex = source.IsDuplex;
			retVal.IsStapled = source.IsStapled;
			retVal.IsFolded = source.IsFolded;
			retVal.PaperType = source.PaperType;
			retVal.InputTray = source.InputTray;
			retVal.Features = source.Features;
			retVal.RedirectedFrom = source.RedirectedFrom;
			retVal.DateUnblocked = source.DateUnblocked;
			retVal.RealCost = source.RealCost;
			retVal.Filter = source.Filter;
			retVal.IsEconomode = source.IsEconomode;
			retVal.MovedFlag = source.MovedFlag;
			retVal.PrintedPages = source.PrintedPages;
			retVal.QueueStatus = source.QueueStatus;
			retVal.QueueLoad = source.QueueLoad;
			retVal.NumCopies = source.NumCopies;
			retVal.SpoolFormat = source.SpoolFormat;
			retVal.SpoolerPages = source.SpoolerPages;
			retVal.SpoolerCopies = source.SpoolerCopies;
			retVal.SpoolerNup = source.SpoolerNup;
			retVal.SourceId = source.SourceId;

			return retVal;
		}


		/// <summary>Convert a <see cref="Member60Entity">member</see> from version 60 to 42 of the model.</summary>
		/// <param name="source">Instance of the entity version 60.0 (that was loaded from the database)</param>
		/// <returns>Instance of the entity version 42.0 (that can be saved into the target database)</returns>
		public static Member42Entity Member60To42(Member60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			// Members carry no Id of their own, only the document and role pair. They stay valid
			// only because Document60To42 and Role60To42 keep their Ids unchanged.
			return new Member42Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId
			};
		}

		/// <summary>Convert an <see cref="Role60Entity">role</see> from version 60 to 42 of the model.</summary>
		/// <param name="source">Instance of the entity version 60.0 (that was loaded from the database)</param>
		/// <returns>Instance of the entity version 42.0 (that can be saved into the target database)</returns>
		public static Role42Entity Role60To42(Role60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var retVal = new Role42Entity();
			// The Id is kept so that the RoleId of converted members still points at this role.
			retVal.Id = source.Id;

			retVal.Filter = source.Filter;
			retVal.Name = source.Name;
			retVal.Description = source.Description;

			return retVal;
		}

		/// <summary>Convert an <see cref="Incident60Entity">incident</see> from version 60 to 42 of the model.</summary>
		/// <param name="source">Instance of the entity version 60.0 (that was loaded from the database)</param>
		/// <returns>Instance of the entity version 42.0 (that can be saved into the target database)</returns>
		public static Incident42Entity Incident60To42(Incident60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var retVal = new Incident42Entity();
			// Incident keeps both its own Id and DocId, so the link to its document survives only
			// if the document was converted with the same Id.
			retVal.Id = source.Id;

			retVal.Type = source.Type;
			retVal.Station = source.Station;
			retVal.Queue = source.Queue;
			retVal.Code = source.Code;
			retVal.MovedFlag = source.MovedFlag;
			retVal.Title = source.Title;
			retVal.IsDeleted = source.IsDeleted;
			retVal.QueueGroup = source.QueueGroup;
			retVal.CacheDay = source.CacheDay;
			retVal.CacheDayOfWeek = source.CacheDayOfWeek;
			retVal.CacheHour = source.CacheHour;
			retVal.CacheMinute = source.CacheMinute;
			retVal.CacheMonth = source.CacheMonth;
			retVal.CacheYear = source.CacheYear;
			retVal.DateCreated = source.DateCreated;
			retVal.DateResolved = source.DateResolved;
			retVal.Description = source.Description;
			retVal.DocId = source.DocId;
			retVal.Error = source.Error;
			retVal.IsRefund = source.IsRefund;
			retVal.QueueSite = source.QueueSite;
			retVal.User = source.User;

			return retVal;
		}

		/// <summary>Convert a <see cref="ServerCounter60Entity">server counters</see> from version 60 to 42 of the model.</summary>
		/// <param name="source">Instance of the entity version 60.0 (that was loaded from the database)</param>
		/// <returns>Instance of the entity version 42.0 (that can be saved into the target database)</returns>
		public static ServerCounter42Entity ServerCounter60To42(ServerCounter60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			// Counter rows have no Id to carry over, so each conversion produces a new row.
			// Converting the same source twice yields two rows with identical values.
			return new ServerCounter42Entity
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
				Uptime = source.Uptime
			};
		}

		/// <summary>Convert a <see cref="QueueCounter60Entity">queue counters</see> from version 60 to 42 of the model.</summary>
		/// <param name="source">Instance of the entity version 60.0 (that was loaded from the database)</param>
		/// <returns>Instance of the entity version 42.0 (that can be saved into the target database)</returns>
		public static QueueCounter42Entity QueueCounter60To42(QueueCounter60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			return new QueueCounter42Entity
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
				StorageFreeDisk = source.StorageFreeDisk
			};
		}

		// ReSharper restore InconsistentNaming

		#endregion

	}
}
