/*
 * Maps Watchdoc 5.4 statistics entities, plus the 6.0 migration form of a document, onto their
 * Watchdoc 6.0 entity types. The CanConvert overloads answer, by entity type descriptor or by CLR
 * type, whether a source and target pair is one of eight fixed pairs. TryConvert tests the runtime
 * type of an entity, checks that the requested target is its single allowed counterpart, and calls
 * the matching static mapping method. Convert and Convert<T> wrap TryConvert and throw when it
 * fails. Each mapping method builds a new 6.0 object from its source, mostly by copying fields one
 * by one; the document mappings also derive some fields. The converter keeps no state, and callers
 * share the one Default instance.
 */
using System;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using src = Renvolia.Watchdoc.Statistics.Entities.V54;
using dst = Renvolia.Watchdoc.Statistics.Entities.V60;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>
	/// Converter of Watchdoc 5.4 statistics entities to 6.0 equivalents.
	/// </summary>
	public class Watchdoc54To60EntityConverter : IEntityConverter
	{
		/// <summary>
		/// Private, so Default is the only instance; the class has no fields, so sharing that
		/// instance carries nothing from one call to the next.
		/// </summary>
		private Watchdoc54To60EntityConverter() { }

		/// <summary>
		/// Converter from Watchdoc 5.4 entities to 6.0 equivalent. Can be used concurrently.
		/// </summary>
		public static readonly Watchdoc54To60EntityConverter Default = new Watchdoc54To60EntityConverter();

		/// <inheritdoc />
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			// valid inputs
			Contract.NotNull(from);
			Contract.NotNull(into);
			// Each source descriptor has exactly one allowed target, and the answer is true only
			// when into is that target. Both sides are compared with == against the descriptors of
			// the singleton data models.
			if (from == src.Watchdoc54DataModel.Instance.Documents) return into == dst.Watchdoc60DataModel.Instance.Documents;
			if (from == src.Watchdoc54DataModel.Instance.DocumentsEvents) return into == dst.Watchdoc60DataModel.Instance.DocumentsEvents;
			if (from == src.Watchdoc54DataModel.Instance.Members) return into == dst.Watchdoc60DataModel.Instance.Members;
			if (from == src.Watchdoc54DataModel.Instance.Roles) return into == dst.Watchdoc60DataModel.Instance.Roles;
			if (from == src.Watchdoc54DataModel.Instance.Incidents) return into == dst.Watchdoc60DataModel.Instance.Incidents;
			if (from == src.Watchdoc54DataModel.Instance.ServerCounters) return into == dst.Watchdoc60DataModel.Instance.ServerCounters;
			if (from == src.Watchdoc54DataModel.Instance.QueueCounters) return into == dst.Watchdoc60DataModel.Instance.QueueCounters;
			// The migration descriptor belongs to the 6.0 model, yet it is a source here: it
			// converts into the regular 6.0 Documents type, just as the 5.4 Documents type does.
			// Any descriptor not listed falls through to false.
			if (from == dst.Watchdoc60DataModel.Instance.DocumentsMigrate54) return into == dst.Watchdoc60DataModel.Instance.Documents;
			return false;
		}

		/// <inheritdoc />
		public bool CanConvert(Type from, Type into)
		{
			// valid inputs
			Contract.NotNull(from);
			Contract.NotNull(into);
			// Exact type equality is used, so a subclass of a listed source type is not accepted
			// here, though the is-tests in TryConvert would accept it. A pair with the same type
			// on both sides is also answered false, while TryConvert hands such an entity back
			// unchanged.
			if (from == typeof(src.Document54Entity)) return into == typeof(dst.Document60Entity);
			if (from == typeof(src.DocumentsEvents54Entity)) return into == typeof(dst.DocumentsEvents60Entity);
			if (from == typeof(src.Member54Entity)) return into == typeof(dst.Member60Entity);
			if (from == typeof(src.Role54Entity)) return into == typeof(dst.Role60Entity);
			if (from == typeof(src.Incident54Entity)) return into == typeof(dst.Incident60Entity);
			if (from == typeof(src.QueueCounter54Entity)) return into == typeof(dst.QueueCounter60Entity);
			if (from == typeof(src.ServerCounter54Entity)) return into == typeof(dst.ServerCounter60Entity);
			if (from == typeof(dst.DocumentMigrate54To60Entity)) return into == typeof(dst.Document60Entity);
			return false;
		}

		/// <inheritdoc />
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity);
			Contract.NotNull(into);
			// An unsupported entity, or a target other than its counterpart, makes TryConvert
			// return false, which becomes an ArgumentException naming the entity and the target
			// type name.
			if (!TryConvert(entity, into, out var result)) throw new System.ArgumentException($"Cannot convert entity {entity} into type {into.Name}");
			return result;
		}

		/// <inheritdoc />
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity) where TEntityInfo : IEntityInfo
		{
			// The cast holds whenever Convert returns: TryConvert only succeeds with an object
			// whose runtime type is exactly the requested type, either the entity itself or a
			// newly built 6.0 entity of that type.
			return (TEntityInfo) this.Convert(entity, typeof(TEntityInfo));
		}

		/// <inheritdoc />
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo? result)
		{
			// valid input?
			result = null;
			// Here nulls give false, with result left null, instead of going through Contract
			// checks.
			if (entity == null) return false;
			if (into == null) return false;

			// Same type?
			if (entity.GetType() == into)
			{
				// The input object itself is returned, not a copy, so later changes to result also
				// change entity. Because this check comes first, it also accepts 6.0 entities and
				// types the converter otherwise does not know.
				result = entity;
				return true;
			}

			// The is-tests run in this order and match subclasses too. The first one that matches
			// decides, and if into is not its counterpart the method returns false at once without
			// trying later tests. For example, a Document54Entity with into set to Member60Entity
			// returns false here.
			if (entity is src.Document54Entity doc54)
			{ // -> Document60
				// into is compared by exact type, so asking for a base type or interface of
				// Document60Entity fails here even though the result would fit it.
				if (into != typeof(dst.Document60Entity)) return false;
				result = Document54To60(doc54);
				return true;
			}

			if (entity is src.DocumentsEvents54Entity docEv54)
			{ // -> DocumentsEvents60
				if (into != typeof(dst.DocumentsEvents60Entity)) return false;
				result = DocumentEvents54To60(docEv54);
				return true;
			}

			if (entity is src.Member54Entity mem54)
			{ // -> Member60
				if (into != typeof(dst.Member60Entity)) return false;
				result = Member54To60(mem54);
				return true;
			}

			if (entity is src.Role54Entity role54)
			{ // -> Role60
				if (into != typeof(dst.Role60Entity)) return false;
				result = Role54To60(role54);
				return true;
			}

			if (entity is src.Incident54Entity incident54)
			{ // -> Incident60
				if (into != typeof(dst.Incident60Entity)) return false;
				result = Incident54To60(incident54);
				return true;
			}

			if (entity is src.ServerCounter54Entity counter54sv)
			{ // -> ServerCounter60
				if (into != typeof(dst.ServerCounter60Entity)) return false;
				result = ServerCounter54To60(counter54sv);
				return true;
			}

			if (entity is src.QueueCounter54Entity counter54q)
			{ // -> QueueCounter60
				if (into != typeof(dst.QueueCounter60Entity)) return false;
				result = QueueCounter54To60(counter54q);
				return true;
			}

			// The migration entity lives in the 6.0 namespace but is handled as a source; its
			// target is the same Document60Entity as for a 5.4 document.
			if (entity is dst.DocumentMigrate54To60Entity migrate54)
			{ // -> Document60
				if (into != typeof(dst.Document60Entity)) return false;
				result = DocumentMigrate54To60(migrate54);
				return true;
			}
			// Any other runtime type is unsupported, and result stays null.
			return false;
		}

		/// <summary>
		/// Convert a Watchdoc54 document into a Watchdoc60 document
		/// </summary>
		public static dst.Document60Entity Document54To60(src.Document54Entity source)
		{
			Contract.NotNull(source);

			// Builds a new entity. Apart from the fields below that are set to constants or
			// derived, every value is copied one to one from the 5.4 document.
			var result = new dst.Document60Entity();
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
			// ToUpper without arguments upper-cases with the current culture's rules; a null Media
			// stays null through the ?. operator.
			result.Media = source.Media?.ToUpper();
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
			result.SpoolerNup = source.SpoolerNup;
			result.SourceId = source.SourceId;

			result.SpoolerCopies = source.SpoolerCopies;
			result.SpoolerPages = source.SpoolerPages;
			result.NumCopies = source.NumCopies;
			result.SpoolFormat = source.SpoolFormat;
			// The In* fields take the same source values as their output counterparts (IsColor,
			// Sheets, LogicalPages, ColorPages, IsDuplex), so a converted document reports equal
			// input and output figures.
			result.InIsColor = source.IsColor;
			result.InSheets = source.Sheets;
			result.InLogicalPages = source.LogicalPages;
			result.InColorPages = source.ColorPages;
			result.InIsDuplex = source.IsDuplex;
			result.InNumCopies = 1; // best guess !!
			result.CutPagesColorCount = 0; // not existing

			result.TimeSpooling = source.TimeSpooling;
			result.TimeWaitParsing = source.TimeWaitParsing;
			result.TimeParsing = source.TimeParsing;
			result.TimeAuthUser = source.TimeAuthUser;
			result.TimeWaitUser = source.TimeWaitUser;
			result.TimeWaitQueue = source.TimeWaitQueue;
			result.TimePrinting = source.TimePrinting;

			// Completed and Modified are copied here, whereas DocumentMigrate54To60 derives
			// Completed from Status and sets Modified to its default.
			result.Completed = source.Completed;
			result.Modified = source.Modified;

			result.PhysicalInput = source.PhysicalInput;
			result.PhysicalOutput = source.PhysicalOutput;
			result.Saving = source.Saving;
			result.TransfoProfile = source.TransfoProfile;

			result.SpoolerJobId = source.SpoolerJobId;
			result.SpoolerUserId = source.SpoolerUserId;
			result.SpoolerServerId = source.SpoolerServerId;
			result.SpoolerServerType = source.SpoolerServerType;
			result.SpoolerServerVersion = source.SpoolerServerVersion;
			result.SpoolerDate = source.SpoolerDate;
			result.SpoolerRetries = source.SpoolerRetries;

			result.ActorType = source.ActorType;
			result.ActorVer = source.ActorVer;
			result.ActorOrigin = source.ActorOrigin;
			result.ActorUserId = source.ActorUserId;
			result.ActorTargetType = source.ActorTargetType;
			result.ActorTargetInfo = source.ActorTargetInfo;

			result.LocationId = null; // best guess

			// A document is large when the surface per logical page exceeds 1197 or the source
			// Media is exactly "A3". Math.Max keeps the divisor at least 1, so a LogicalPages of 0
			// divides by 1 instead of by zero. Example: Surface 2400 over 2 pages gives 1200,
			// which is large; over 3 pages it gives 800, which is not large unless Media is "A3".
			// The Media test uses the source value, not the upper-cased copy, and == is
			// case-sensitive.
			result.IsLarge = source.Surface / System.Math.Max(source.LogicalPages, 1) > 1197L || source.Media == "A3";

			// Fields with no 5.4 counterpart are left null.
			result.Extra1 = null;
			result.Extra2 = null;
			result.Extra3 = null;
			result.SourceType = null;

			return result;
		}

		/// <summary>
		/// Builds a 6.0 document from the migration entity. Most fields are copied, including
		/// InNumCopies and CutPagesColorCount; the completion, saving, physical, spooler and actor
		/// fields are derived from Type and Status instead of copied.
		/// </summary>
		public static dst.Document60Entity DocumentMigrate54To60(dst.DocumentMigrate54To60Entity source)
		{
			Contract.NotNull(source);

			var result = new dst.Document60Entity();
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
			result.Media = source.Media?.ToUpper();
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
			result.SourceId = source.SourceId;

			result.NumCopies = source.NumCopies;
			result.SpoolFormat = source.SpoolFormat;
			result.SpoolerCopies = source.SpoolerCopies;
			result.SpoolerNup = source.SpoolerNup;
			result.SpoolerPages = source.SpoolerPages;
			result.InIsColor = source.IsColor;
			result.InSheets = source.Sheets;
			result.InLogicalPages = source.LogicalPages;
			result.InColorPages = source.ColorPages;
			result.InIsDuplex = source.IsDuplex;
			result.InNumCopies = source.InNumCopies;
			result.CutPagesColorCount = source.CutPagesColorCount;

			result.TimeSpooling = source.TimeSpooling;
			result.TimeWaitParsing = source.TimeWaitParsing;
			result.TimeParsing = source.TimeParsing;
			result.TimeAuthUser = source.TimeAuthUser;
			result.TimeWaitUser = source.TimeWaitUser;
			result.TimeWaitQueue = source.TimeWaitQueue;
			result.TimePrinting = source.TimePrinting;

			// notSaving is true unless Status is one of five exact, case-sensitive values.
			// Example: Status "Failed" with IsPrinted false gives notSaving false, so Completed is
			// false and Saving is true. With IsPrinted true, Completed becomes true while Saving
			// stays true. Status "Printed" gives Completed true and Saving false.
			var notSaving = source.Status != "Cancelled"
			 && source.Status != "Deleted"
			 && source.Status != "Failed"
			 && source.Status != "Ignored"
			 && source.Status != "NotPrinted";
			result.Completed = source.IsPrinted || notSaving;
			// Modified, and further down SpoolerRetries, take the default of their type.
			result.Modified = default;

			// Both flags come from exact string matches on Type and Status. Type "copy" with
			// Status "Printed" gives PhysicalInput true and PhysicalOutput true. Type "scan" gives
			// PhysicalInput true and PhysicalOutput false. Type "print" with Status "Emailed"
			// gives both false.
			result.PhysicalInput = source.Type == "scan" || source.Type == "copy";
			result.PhysicalOutput = !(source.Type == "scan" || source.Type == "pdf" || source.Status == "Saved" || source.Status == "Emailed");
			result.Saving = !notSaving;
			result.TransfoProfile = null;

			// The spooler fields reuse the job id as text, the server id and the spool date.
			// SpoolerServerType is "winspool" for every Type except "scan", which gets "unknown".
			result.SpoolerJobId = source.JobId.ToString();
			result.SpoolerUserId = null;
			result.SpoolerServerId = source.ServerId;
			result.SpoolerServerType = source.Type != "scan" ? "winspool" : "unknown";
			result.SpoolerServerVersion = null;
			result.SpoolerDate = source.DateSpooled;
			result.SpoolerRetries = default;

			// Actor data is not rebuilt: ActorType is always "unknown", and ActorTargetType is
			// "device" for every Type except "scan".
			result.ActorType = "unknown";
			result.ActorVer = null;
			result.ActorOrigin = null;
			result.ActorUserId = null;
			result.ActorTargetType = source.Type != "scan" ? "device" : "unknown";
			result.ActorTargetInfo = null;

			result.LocationId = null; // best guess

			// Same size rule as in Document54To60; it also tests the source Media before
			// upper-casing.
			result.IsLarge = source.Surface / System.Math.Max(source.LogicalPages, 1) > 1197L || source.Media == "A3";

			result.Extra1 = null;
			result.Extra2 = null;
			result.Extra3 = null;
			result.SourceType = null;

			return result;
		}

		/// <summary>
		/// Convert a Watchdoc54 document event into a Watchdoc60 document event
		/// </summary>
		public static dst.DocumentsEvents60Entity DocumentEvents54To60(src.DocumentsEvents54Entity source)
		{
			Contract.NotNull(source);

			// A field-for-field copy into a new object; no value is derived or defaulted.
			var result = new dst.DocumentsEvents60Entity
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
			return result;
		}

		/// <summary>
		/// Convert a Watchdoc54 member into a Watchdoc60 member
		/// </summary>
		public static dst.Member60Entity Member54To60(src.Member54Entity source)
		{
			Contract.NotNull(source);

			// Both ids, DocId and RoleId, are copied unchanged.
			var result = new dst.Member60Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId,
			};
			return result;
		}

		/// <summary>
		/// Convert a Watchdoc54 role into a Watchdoc60 role
		/// </summary>
		public static dst.Role60Entity Role54To60(src.Role54Entity source)
		{
			Contract.NotNull(source);

			// Copies Id and the three descriptive fields unchanged.
			var result = new dst.Role60Entity
			{
				Id = source.Id,

				Filter = source.Filter,
				Name = source.Name,
				Description = source.Description,
			};
			return result;
		}

		/// <summary>
		/// Convert a Watchdoc54 incident into a Watchdoc60 incident
		/// </summary>
		public static dst.Incident60Entity Incident54To60(src.Incident54Entity source)
		{
			Contract.NotNull(source);

			// Every listed field is copied unchanged, including the Cache* date parts, so they are
			// not recomputed from DateCreated.
			var result = new dst.Incident60Entity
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
				SourceId = source.SourceId,
			};
			return result;
		}

		/// <summary>
		/// Convert a Watchdoc54 server counter into a Watchdoc60 server counter
		/// </summary>
		public static dst.ServerCounter60Entity ServerCounter54To60(src.ServerCounter54Entity source)
		{
			Contract.NotNull(source);

			// A straight copy: every target field set here comes from the source field of the same
			// name.
			var result = new dst.ServerCounter60Entity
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
			return result;
		}

		/// <summary>
		/// Convert a Watchdoc54 queue counter into a Watchdoc60 queue counter
		/// </summary>
		public static dst.QueueCounter60Entity QueueCounter54To60(src.QueueCounter54Entity source)
		{
			Contract.NotNull(source);

			// The counters are copied unchanged; only Serial and MacAddress, which get no source
			// value, are set to null.
			var result = new dst.QueueCounter60Entity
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

				Serial = null,
				MacAddress = null,
			};
			return result;

		}

	}


}
