/*
 * Converts statistics entities from the v41 layout into the v51 layout for three kinds of record:
 * documents, members and roles. The two CanConvert overloads report whether a pair is supported,
 * one by data-model entity type and one by CLR type. TryConvert dispatches on the entity's runtime
 * type to the static mapping methods, and Convert wraps it with an exception on failure. Each
 * mapping builds a new v51 object from the source's properties and leaves the source untouched.
 * The converter keeps no state and is reached through Default.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Statistics.Entities.Legacy;
using Renvolia.Watchdoc.Statistics.Entities.V51;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>Helper class to convert between v41 and v51 entities</summary>
	public class Watchdoc41To51EntityConverter : IEntityConverter
	{

		/// <summary>
		/// Shared instance; the constructor is private, so this field is how outside code gets the
		/// converter.
		/// </summary>
		public static Watchdoc41To51EntityConverter Default = new Watchdoc41To51EntityConverter();

		private Watchdoc41To51EntityConverter()
		{ }

		#region IEntityConverter...

		/// <summary>
		/// Accepts only each v41 model type paired with its own v51 counterpart; any other source,
		/// a v51 type included, returns false.
		/// </summary>
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == Watchdoc41DataModel.Instance.Documents)
			{
				return into == Watchdoc51DataModel.Instance.Documents;
			}
			if (from == Watchdoc41DataModel.Instance.Members)
			{
				return into == Watchdoc51DataModel.Instance.Members;
			}
			if (from == Watchdoc41DataModel.Instance.Roles)
			{
				return into == Watchdoc51DataModel.Instance.Roles;
			}

			return false;
		}

		/// <summary>
		/// Same pairing on CLR types with exact equality, so subclasses and identical from/into
		/// pairs give false, although TryConvert returns the entity itself for identical types.
		/// </summary>
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			if (from == typeof(Document41Entity))
			{
				return into == typeof(Document51Entity);
			}
			if (from == typeof(Member41Entity))
			{
				return into == typeof(Member51Entity);
			}
			if (from == typeof(Role41Entity))
			{
				return into == typeof(Role51Entity);
			}

			return false;
		}

		/// <summary>
		/// A pair that TryConvert refuses, such as Role41Entity into Document51Entity, becomes an
		/// ArgumentException naming the entity and the target type.
		/// </summary>
		public IEntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, nameof(entity));
			Contract.NotNull(into, nameof(into));

			IEntityInfo result;
			if (!TryConvert(entity, into, out result))
			{
				throw new ArgumentException(string.Format("Cannot convert entity {0} into type {1}", entity, into.Name));
			}
			return result;
		}

		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : IEntityInfo
		{
			// The cast holds once Convert returns, because TryConvert only succeeds with an object
			// of exactly the requested type.
			return (TEntityInfo)Convert(entity, typeof(TEntityInfo));
		}

		public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
		{
			result = null;
			// Null inputs give false here, whereas Convert throws for them.
			if (entity == null) return false;
			if (into == null) return false;
			// The caller gets back the same instance, not a copy.
			if (entity.GetType() == into)
			{ // meme type
				result = entity;
				return true;
			}
			// 'is' also matches subclasses of the v41 types, but the target must be exactly the
			// v51 type; a v41 document requested as Member51Entity returns false without trying
			// the later branches.
			if (entity is Document41Entity doc41)
			{
				if (into != typeof(Document51Entity)) return false;
				result = Document41To51(doc41);
				return true;
			}
			if (entity is Member41Entity member41 )
			{
				if (into != typeof(Member51Entity)) return false;
				result = Member41To51(member41);
				return true;
			}
			if (entity is Role41Entity role41 )
			{
				if (into != typeof(Role51Entity)) return false;
				result = Role41To51(role41);
				return true;
			}

			return false;
		}

		#endregion

		#region v40 => Legacy

		public static Document51Entity Document41To51(Document41Entity source)
		{
			Contract.NotNull(source, nameof(source));

			// NumCopies and InNumCopies are fixed at 1, the In* fields repeat their plain
			// counterparts, CutPagesColorCount is 0 and every timing field is null. SpoolFormat
			// comes from an ordinal, case-sensitive search of Queue: "P1.REMOTE.S" matches at
			// index 2 and yields the upper-cased OEM name plus "/AGENT". A null Queue, a Queue
			// without the marker, or one with the marker at index 0 yields "OTHER".
			var doc = new Document51Entity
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
				NumCopies = 1,
				SpoolFormat = source.Queue != null && source.Queue.IndexOf(".REMOTE.", StringComparison.Ordinal) > 0 ? $"{Oem.Watchdoc.Name.ToUpperInvariant()}/AGENT" : "OTHER",

				// fields INVERSED
				InIsColor = source.IsColor,		// NOTE: ISCOLOR est à l'envers!
				InSheets = source.Sheets,		// NOTE: INSHEETS: NbFeuilles, OUTSHEETS: nombre de feuilles imprimées
				InLogicalPages = source.LogicalPages,
				InColorPages = source.ColorPages,
				InIsDuplex = source.IsDuplex,
				InNumCopies = 1,
				// fields OUT
				CutPagesColorCount = 0,
				// auditing
				TimeSpooling = default(float?),
				TimeWaitParsing = default(float?),
				TimeParsing = default(float?),
				TimeAuthUser = default(float?),
				TimeWaitUser = default(float?),
				TimeWaitQueue = default(float?),
				TimePrinting = default(float?)
			};
			return doc;
		}

		/// <summary>
		/// Copies DocId and RoleId only; Role41To51 below likewise copies just Id, Filter, Name and
		/// Description.
		/// </summary>
		public static Member51Entity Member41To51(Member41Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var member = new Member51Entity
			{
				DocId = source.DocId,
				RoleId = source.RoleId
			};
			return member;
		}

		public static Role51Entity Role41To51(Role41Entity source)
		{
			Contract.NotNull(source, nameof(source));

			var role = new Role51Entity
			{
				Id = source.Id,
				Filter = source.Filter,
				Name = source.Name,
				Description = source.Description
			};
			return role;
		}
		#endregion
	}
}
