/*
 * Maps the three 4.1 statistics entities (documents, members and roles) onto their 4.2
 * counterparts. CanConvert answers either by entity descriptor or by CLR type. TryConvert
 * dispatches on the runtime type to one static copy method per pair, and Convert wraps TryConvert
 * and throws when it reports false. Each copy method builds a new 4.2 object field by field, and
 * only documents receive values that are not read from a same-named source property. The class has
 * no fields, so the single Default instance can be shared.
 */
using System;
using Renvolia.Data.Entities;
using Renvolia.Watchdoc.Statistics.Entities.V42;
using Renvolia.Diagnostics.Contracts;
using EntityInfo = Renvolia.Data.Entities.IEntityInfo;
using Legacy = Renvolia.Watchdoc.Statistics.Entities.Legacy;
using V42 = Renvolia.Watchdoc.Statistics.Entities.V42;


namespace Renvolia.Watchdoc.Statistics.Entities
{
	/// <summary>Implémente un 'Data Object Mapper' qui sait convertir les types de la DataBase 41 en leur équivalent de la base 42</summary>
	public class Watchdoc41To42EntityConverter : IEntityConverter
	{
		/// <summary>Mapper shared instance</summary>
		public static readonly Watchdoc41To42EntityConverter Default = new Watchdoc41To42EntityConverter();

		/// <summary>
		/// Being private, this constructor leaves Default as the only instance reachable from
		/// outside; there are no fields to set up.
		/// </summary>
		private Watchdoc41To42EntityConverter()
		{ }

		#region IDataMapper...

		/// <inheritdoc />
		public bool CanConvert(IEntityType from, IEntityType into)
		{
			// Null descriptors are rejected by the Contract guards here, whereas TryConvert just
			// returns false on null input.
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			// Descriptors are compared by reference against the data-model singletons, and each
			// source kind accepts only its own 4.2 kind. For example, 4.1 Documents to 4.2
			// Documents is true, but 4.1 Documents to 4.2 Roles is false.
			if (ReferenceEquals(from, Legacy.Watchdoc41DataModel.Instance.Documents))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.Documents);
			}

			if (ReferenceEquals(from, Legacy.Watchdoc41DataModel.Instance.Members))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.Members);
			}

			if (ReferenceEquals(from, Legacy.Watchdoc41DataModel.Instance.Roles))
			{
				return ReferenceEquals(into, V42.Watchdoc42DataModel.Instance.Roles);
			}

			// Any other source gives false, including a 4.2 descriptor paired with itself.
			return false;
		}

		/// <inheritdoc />
		public bool CanConvert(Type from, Type into)
		{
			Contract.NotNull(from, nameof(from));
			Contract.NotNull(into, nameof(into));

			// Uses exact type equality, so subclasses of the listed types do not match; only the
			// three cross-version pairs are reported, not the same-type case that TryConvert
			// accepts.
			if (from == typeof(Legacy.Document41Entity))
			{
				return into == typeof(V42.Document42Entity);
			}
			if (from == typeof(Legacy.Member41Entity))
			{
				return into == typeof(V42.Member42Entity);
			}
			if (from == typeof(Legacy.Role41Entity))
			{
				return into == typeof(V42.Role42Entity);
			}

			return false;
		}

		/// <inheritdoc />
		public EntityInfo Convert(IEntityInfo entity, Type into)
		{
			Contract.NotNull(entity, nameof(entity));
			Contract.NotNull(into, nameof(into));

			// Delegates to TryConvert and turns its false result into an ArgumentException naming
			// the entity and the target type's name.
			if (!TryConvert(entity, into, out EntityInfo result))
			{
				throw new ArgumentException($"Cannot convert entity {entity} into type {into.Name}");
			}

			return result;
		}

		/// <summary>
		/// Typed wrapper that passes typeof(TEntityInfo) as the target and casts the result, so a
		/// Member41Entity requested as Member42Entity comes back already typed.
		/// </summary>
		public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity)
			where TEntityInfo : EntityInfo
		{
			return (TEntityInfo) this.Convert(entity, typeof(TEntityInfo));
		}

		/// <inheritdoc />
		public bool TryConvert(EntityInfo entity, Type into, out EntityInfo result)
		{
			// The out value is cleared first so that every false path leaves it null.
			result = null;

			// Null arguments give false rather than an exception, unlike Convert.
			if (entity == null) return false;
			if (into == null) return false;

			// An entity already of the requested runtime type is returned as the same instance,
			// not as a copy.
			if (entity.GetType() == into)
			{
				result = entity;
				return true;
			}

			// Dispatch is by runtime type. A matched source with the wrong target, such as a
			// document requested as Role42Entity, returns false at once without trying the later
			// branches.
			if (entity is Legacy.Document41Entity document)
			{
				if (into != typeof(V42.Document42Entity)) return false;
				result = Document41To42(document);
				return true;
			}

			if (entity is Legacy.Member41Entity member)
			{
				if (into != typeof(V42.Member42Entity)) return false;
				result = Member41To42(member);
				return true;
			}

			if (entity is Legacy.Role41Entity role)
			{
				if (into != typeof(V42.Role42Entity)) return false;
				result = Role41To42(role);
				return true;
			}
			return false;
		}

		#endregion

		#region Documents...

		/// <summary>
		/// Builds a new 4.2 document and copies each listed 4.1 column one-to-one; the source
		/// object is only read.
		/// </summary>
		public static V42.Document42Entity Document41To42(Legacy.Document41Entity source)
		{
			Contract.NotNull(source, nameof(source));

			// NumCopies is not copied but set to 1. SpoolFormat is derived from Queue by an
			// ordinal, case-sensitive search for ".REMOTE." at an index above 0, which yields the
			// upper-cased Oem.Watchdoc.Name followed by "/AGENT"; otherwise it is "OTHER". For
			// example, "PRN1.REMOTE.HQ" finds the marker at index 4 and gets the agent value,
			// while ".REMOTE.HQ" (index 0), "prn1.remote.hq" and a null queue all get "OTHER".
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

				NumCopies = 1,
				SpoolFormat = source.Queue != null && source.Queue.IndexOf(".REMOTE.", StringComparison.Ordinal) > 0 ? $"{Oem.Watchdoc.Name.ToUpperInvariant()}/AGENT" : "OTHER"
			};
			return target;
		}

		#endregion

		#region Members...

		/// <summary>
		/// Copies only the DocId and RoleId of the membership link into a new 4.2 member.
		/// </summary>
		public static V42.Member42Entity Member41To42(Legacy.Member41Entity source)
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
		/// Copies the role's Id, Filter, Name and Description into a new 4.2 role.
		/// </summary>
		public static V42.Role42Entity Role41To42(Legacy.Role41Entity source)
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
	}


}
