/*
 * Converts Watchdoc 6.0 statistics entities into their Watchdoc 5.4 counterparts for seven kinds:
 * documents, document events, members, roles, incidents, server counters and queue counters. The
 * two CanConvert overloads say whether a pairing is supported, one from data-model entity
 * descriptors and the other from CLR types. Convert and its generic form delegate to TryConvert.
 * TryConvert hands back the input unchanged when it already has the requested type; otherwise it
 * picks the matching static mapper by the input's runtime type. Each mapper builds a new 5.4
 * object by assigning properties from the source. The class holds no state and is reached through
 * the single Default instance, and callers can also invoke the static mappers directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Statistics.Entities.V54;
using Renvolia.Watchdoc.Statistics.Entities.V60;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>Converts entities from Watchdoc 6.0 into Watchdoc 5.4</summary>
	public class Watchdoc60To54EntityConverter : IEntityConverter
	{
		/// <summary>
		/// The constructor is private, so Default is the only instance that can exist; with no
		/// fields, that one object serves every caller.
		/// </summary>
		private Watchdoc60To54EntityConverter()
		{ }

		/// <summary>
		/// Shared entry point for callers that need an IEntityConverter rather than the static
		/// mappers.
		/// </summary>
		public static readonly Watchdoc60To54EntityConverter Default = new Watchdoc60To54EntityConverter();

		/// <summary>
		/// Answers with == against the descriptors exposed by the two data-model singletons; each
		/// 6.0 kind accepts only its same-named 5.4 kind, so 6.0 Documents into 5.4 Members gives
		/// false. Any source that is not one of the seven 6.0 descriptors, including a 5.4
		/// descriptor, falls through to false. Unlike TryConvert, a descriptor paired with itself
		/// is not reported as convertible.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == Watchdoc60DataModel.Instance.Documents)
			{
				return into == Watchdoc54DataModel.Instance.Documents;
			}
			else if (from == Watchdoc60DataModel.Instance.DocumentsEvents)
			{
				return into == Watchdoc54DataModel.Instance.DocumentsEvents;
			}
			else if (from == Watchdoc60DataModel.Instance.Members)
			{
				return into == Watchdoc54DataModel.Instance.Members;
			}
			else if (from == Watchdoc60DataModel.Instance.Roles)
			{
				return into == Watchdoc54DataModel.Instance.Roles;
			}
			else if (from == Watchdoc60DataModel.Instance.Incidents)
			{
				return into == Watchdoc54DataModel.Instance.Incidents;
			}
			else if (from == Watchdoc60DataModel.Instance.ServerCounters)
			{
				return into == Watchdoc54DataModel.Instance.ServerCounters;
			}
			else if (from == Watchdoc60DataModel.Instance.QueueCounters)
			{
				return into == Watchdoc54DataModel.Instance.QueueCounters;
			}

			return false;
		}

		/// <summary>
		/// Uses exact type equality, so a subclass of a 6.0 entity type gives false here, while
		/// TryConvert's as-casts would still accept such an instance. The pairings mirror the
		/// descriptor overload above, one 6.0 type to one 5.4 type.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == typeof(Document60Entity))
			{
				return into == typeof(Document54Entity);
			}
			else if (from == typeof(DocumentsEvents60Entity))
			{
				return into == typeof(DocumentsEvents54Entity);
			}
			else if (from == typeof(Member60Entity))
			{
				return into == typeof(Member54Entity);
			}
			else if (from == typeof(Role60Entity))
			{
				return into == typeof(Role54Entity);
			}
			else if (from == typeof(Incident60Entity))
			{
				return into == typeof(Incident54Entity);
			}
			else if (from == typeof(ServerCounter60Entity))
			{
				return into == typeof(ServerCounter54Entity);
			}
			else if (from == typeof(QueueCounter60Entity))
			{
				return into == typeof(QueueCounter54Entity);
			}

			return false;
		}

		/// <summary>
		/// Null arguments are rejected by the contract checks before TryConvert runs, unlike
		/// TryConvert itself, which just returns false on null. Any pairing TryConvert refuses
		/// becomes an ArgumentException whose message includes the entity's string form and the
		/// target type's name.
		/// </summary>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, nameof(entity));
			Contract.NotNull(into, nameof(into));

			IEntityInfo result;

			if (!this.TryConvert(entity, into, out result))
				throw new ArgumentException("Cannot convert entity " + entity + " into type " + into.Name);

			return result;
		}

		/// <summary>
		/// The cast cannot fail on a successful conversion, because TryConvert only succeeds when
		/// the result's runtime type is exactly the requested type: either the input itself when
		/// its type equals into, or a freshly built 5.4 entity of that exact type.
		/// </summary>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : IEntityInfo
		{
			return (TEntityInfo) this.Convert(entity, typeof(TEntityInfo));
		}

		/// <summary>
		/// Non-throwing core of the conversion: null inputs yield false with result null. The
		/// blocks below are tried in order, and the first as-cast that matches decides the outcome.
		/// Once a source kind matches, a wrong target returns false at once without trying later
		/// blocks. For example, a Role60Entity with into set to Member54Entity stops in the role
		/// block with false.
		/// </summary>
		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			result = null;
			if (entity == null) return false;
			if (into == null) return false;

			// Identity case: the same instance is returned, not a new object, so later changes to
			// the result also change the original. A 5.4 entity requested under a different 5.4
			// type matches none of the blocks below and ends in false.
			if (entity.GetType() == into)
			{ // same type
				result = entity;
				return true;
			}

			{
				// Each block has its own braces so every one can declare a variable named input
				// without clashing with the others.
				var input = entity as Document60Entity;

				if (input != null)
				{
					if (into != typeof(Document54Entity)) { 
						return false;
					}
					result = Document60To54(input);
					return true;
				}
			}

			{
				var input = entity as DocumentsEvents60Entity;

				if (input != null)
				{
					if (into != typeof(DocumentsEvents54Entity))
					{
						return false;
					}
					result = DocumentEvents60To54(input);
					return true;
				}
			}

			{
				var input = entity as Member60Entity;

				if (input != null)
				{ 
					if (into != typeof(Member54Entity))
					{
						return false;
					}
					result = Member60To54(input);
					return true;
				}
			}

			{
				var input = entity as Role60Entity;

				if (input != null)
				{
					if (into != typeof(Role54Entity)) {
						return false;
					}
					result = Role60To54(input);
					return true;
				}
			}

			{
				var input = entity as Incident60Entity;

				if (input != null)
				{
					if (into != typeof(Incident54Entity))
					{
						return false;
					}
					result = Incident60To54(input);
					return true;
				}
			}

			{
				var input = entity as ServerCounter60Entity;

				if (input != null)
				{
					if (into != typeof(ServerCounter54Entity))
					{
						return false;
					}
					result = ServerCounter60To54(input);
					return true;
				}
			}

			{
				var input = entity as QueueCounter60Entity;

				if (input != null)
				{
					if (into != typeof(QueueCounter54Entity))
					{
						return false;
					}
					result = QueueCounter60To54(input);
					return true;
				}
			}

			// The entity is neither of the requested type nor any of the seven 6.0 kinds.
			return false;
		}

		/// <summary>
		/// Builds a new 5.4 document by assigning each same-named property from the 6.0 source. The
		/// only exceptions are the In* group and the two constants set further down. Each call
		/// creates a separate target, so results of repeated conversions are independent objects.
		/// </summary>
		public static Document54Entity Document60To54(Document60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new Document54Entity();

			target.Id = source.Id;
			target.Queue = source.Queue;
			target.JobId = source.JobId;
			target.JobKey = source.JobKey;
			target.Title = source.Title;
			target.Domain = source.Domain;
			target.User = source.User;
			target.StationId = source.StationId;
			target.IpAddress = source.IpAddress;
			target.Code = source.Code;
			target.DateSpooled = source.DateSpooled;
			target.Sheets = source.Sheets;
			target.Density = source.Density;
			target.Saturation = source.Saturation;
			target.Media = source.Media;
			target.Surface = source.Surface;
			target.Size = source.Size;
			target.DateOperation = source.DateOperation;
			target.Printer = source.Printer;
			target.Status = source.Status;
			target.IsPrinted = source.IsPrinted;
			target.TransactionId = source.TransactionId;
			target.IsColor = source.IsColor;
			target.Type = source.Type;
			target.CacheYear = source.CacheYear;
			target.CacheMonth = source.CacheMonth;
			target.CacheDay = source.CacheDay;
			target.CacheHour = source.CacheHour;
			target.Price = source.Price;
			target.FullName = source.FullName;
			target.GroupId = source.GroupId;
			target.ServerId = source.ServerId;
			target.OperatingSystem = source.OperatingSystem;
			target.JobUid = source.JobUid;
			target.Destination = source.Destination;
			target.ColorPages = source.ColorPages;
			target.LogicalPages = source.LogicalPages;
			target.VirtualCost = source.VirtualCost;
			target.IsDuplex = source.IsDuplex;
			target.IsStapled = source.IsStapled;
			target.IsFolded = source.IsFolded;
			target.PaperType = source.PaperType;
			target.InputTray = source.InputTray;
			target.Features = source.Features;
			target.RedirectedFrom = source.RedirectedFrom;
			target.DateUnblocked = source.DateUnblocked;
			target.RealCost = source.RealCost;
			target.Filter = source.Filter;
			target.IsEconomode = source.IsEconomode;
			target.MovedFlag = source.MovedFlag;
			target.PrintedPages = source.PrintedPages;
			target.QueueStatus = source.QueueStatus;
			target.QueueLoad = source.QueueLoad;
			target.NumCopies = source.NumCopies;
			target.SpoolFormat = source.SpoolFormat;
			target.SpoolerCopies = source.SpoolerCopies;
			target.SpoolerNup = source.SpoolerNup;
			target.SpoolerPages = source.SpoolerPages;
			target.SourceId = source.SourceId;
			// The 5.4 input-side figures are taken from the 6.0 document's own output values, so
			// both sides agree. A source with Sheets 12, IsColor true and LogicalPages 24 yields
			// InSheets 12, InIsColor true and InLogicalPages 24.
			target.InIsColor = source.IsColor;
			target.InSheets = source.Sheets;
			target.InLogicalPages = source.LogicalPages;
			target.InColorPages = source.ColorPages;
			target.InIsDuplex = source.IsDuplex;
			// Fixed values regardless of the source: InNumCopies is always 1 and
			// CutPagesColorCount always 0, while NumCopies above still carries the source's own
			// count.
			target.InNumCopies = 1;
			target.CutPagesColorCount = 0;
			// From here on the timing, spooler and actor properties pass straight through under
			// identical names.
			target.TimeSpooling = source.TimeSpooling;
			target.TimeWaitParsing = source.TimeWaitParsing;
			target.TimeParsing = source.TimeParsing;
			target.TimeAuthUser = source.TimeAuthUser;
			target.TimeWaitUser = source.TimeWaitUser;
			target.TimeWaitQueue = source.TimeWaitQueue;
			target.TimePrinting = source.TimePrinting;
			target.Completed = source.Completed;
			target.Modified = source.Modified;
			target.PhysicalInput = source.PhysicalInput;
			target.PhysicalOutput = source.PhysicalOutput;
			target.Saving = source.Saving;
			target.TransfoProfile = source.TransfoProfile;
			target.SpoolerJobId = source.SpoolerJobId;
			target.SpoolerUserId = source.SpoolerUserId;
			target.SpoolerServerId = source.SpoolerServerId;
			target.SpoolerServerType = source.SpoolerServerType;
			target.SpoolerServerVersion = source.SpoolerServerVersion;
			target.SpoolerDate = source.SpoolerDate;
			target.SpoolerRetries = source.SpoolerRetries;
			target.ActorType = source.ActorType;
			target.ActorVer = source.ActorVer;
			target.ActorOrigin = source.ActorOrigin;
			target.ActorUserId = source.ActorUserId;
			target.ActorTargetType = source.ActorTargetType;
			target.ActorTargetInfo = source.ActorTargetInfo;

			return target;
		}

		/// <summary>
		/// Straight one-to-one copy under identical property names, EvenType included; no value is
		/// transformed or computed.
		/// </summary>
		public static DocumentsEvents54Entity DocumentEvents60To54(DocumentsEvents60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new DocumentsEvents54Entity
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

			return target;
		}

		/// <summary>
		/// Only the two identifiers DocId and RoleId are carried over into the new 5.4 entity.
		/// </summary>
		public static Member54Entity Member60To54(Member60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new Member54Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId
			};

			return target;
		}

		/// <summary>
		/// Copies the four properties Id, Filter, Name and Description into a new 5.4 role.
		/// </summary>
		public static Role54Entity Role60To54(Role60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new Role54Entity();

			target.Id = source.Id;
			target.Filter = source.Filter;
			target.Name = source.Name;
			target.Description = source.Description;

			return target;
		}

		/// <summary>
		/// Property-for-property copy. The cached date parts (year, month, day, day of week, hour,
		/// minute) are taken from the source as stored and are not recomputed from DateCreated.
		/// </summary>
		public static Incident54Entity Incident60To54(Incident60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new Incident54Entity();

			target.Id = source.Id;
			target.Type = source.Type;
			target.Station = source.Station;
			target.Queue = source.Queue;
			target.Code = source.Code;
			target.MovedFlag = source.MovedFlag;
			target.Title = source.Title;
			target.IsDeleted = source.IsDeleted;
			target.QueueGroup = source.QueueGroup;
			target.CacheDay = source.CacheDay;
			target.CacheDayOfWeek = source.CacheDayOfWeek;
			target.CacheHour = source.CacheHour;
			target.CacheMinute = source.CacheMinute;
			target.CacheMonth = source.CacheMonth;
			target.CacheYear = source.CacheYear;
			target.DateCreated = source.DateCreated;
			target.DateResolved = source.DateResolved;
			target.Description = source.Description;
			target.DocId = source.DocId;
			target.Error = source.Error;
			target.IsRefund = source.IsRefund;
			target.QueueSite = source.QueueSite;
			target.User = source.User;
			target.SourceId = source.SourceId;

			return target;
		}

		/// <summary>
		/// One-to-one copy into a new 5.4 server counter; no counter is scaled, summed or renamed,
		/// so the 5.4 values equal the 6.0 values exactly.
		/// </summary>
		public static ServerCounter54Entity ServerCounter60To54(ServerCounter60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new ServerCounter54Entity {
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

			return target;
		}

		/// <summary>
		/// One-to-one copy into a new 5.4 queue counter, covering supply levels, status flags,
		/// network figures and sheet tallies; totals such as SheetsTotal are copied as stored, not
		/// rebuilt from the per-category sheet counts.
		/// </summary>
		public static QueueCounter54Entity QueueCounter60To54(QueueCounter60Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var target = new QueueCounter54Entity {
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

			return target;
		}
	}
}
