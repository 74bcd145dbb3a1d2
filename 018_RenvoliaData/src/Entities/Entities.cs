namespace Renvolia.Data.Entities
{
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Serialization;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Globalization;
    using System.Xml;

    #region Entity Management...

    /// <summary>Base class for a collection of entity stores</summary>
    public abstract class EntityRepository : IEntityRepository
    {
        protected string m_name;

        private bool m_isReadOnly;

        private bool m_logQueries;

        private bool m_benchStats;

        /// <summary>
        /// A null name is derived from the class name with the "Repository" suffix removed. For
        /// example, "SqliteRepository" becomes "Sqlite", since the suffix has 10 characters.
        /// </summary>
        protected EntityRepository(string name)
        {
            if (name == null)
            {
                name = GetType().Name;
                if (name.EndsWith("Repository", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 10);
            }
            m_name = name;
        }

        /// <summary>Return an instance of an entity store based on its name</summary>
        public abstract IEntityStore GetStore(string entityTypeName);

        public virtual IEntityStore GetStore(IEntityType entityType)
        {
            return GetStore(entityType.Name);
        }

        /// <summary>Return an instance of an entity store for the specified entity</summary>
        public abstract IEntityStore GetStore(IEntityInfo entity);

        /// <summary>
        /// Derived repositories must override this to support lookup by CLR type.
        /// </summary>
        public virtual IEntityStore GetStore(Type typeOfEntity)
        {
            throw new NotImplementedException();
        }

        public IEntityStore this[string id] => GetStore(id);

        public string Name => m_name;

        public bool IsReadOnly { get { return m_isReadOnly; } set { m_isReadOnly = value; } }

        public bool IsLogQueries { get { return m_logQueries; } set { m_logQueries = value; } }

        public bool IsBenchStats { get { return m_benchStats; } set { m_benchStats = value; } }
    }

    /// <summary>
    /// Registering the same table name or entity type again replaces the earlier store. Unknown
    /// names or types return null rather than throwing.
    /// </summary>
    public class DynamicEntityRepository : EntitySqlRepository
    {
        private readonly Dictionary<string, IEntityStore> m_storesByName = new Dictionary<string, IEntityStore>(StringComparer.Ordinal);
        private readonly Dictionary<Type, IEntityStore> m_storesByEntityType = new Dictionary<Type, IEntityStore>(TypeEqualityComparer.Default);

        public DynamicEntityRepository(string name, SqlProxy proxy) : base(name, proxy)
        {
        }

        /// <summary>Register a new entity store, attached to a Type</summary>
        public void RegisterStore(string tableName, IEntityStore table, Type entityType)
        {
            Contract.NotNull(tableName, nameof(tableName));
            Contract.NotNull(table, nameof(table));
            Contract.NotNull(entityType, nameof(entityType));

            m_storesByName[tableName] = table;
            m_storesByEntityType[entityType] = table;
        }

        public override IEntityStore GetStore(IEntityInfo entity)
        {
            Contract.NotNull(entity, nameof(entity));

            IEntityStore store;
            // Lookup uses the entity's runtime type, so a subclass of a registered type finds no
            // store.
            if (!m_storesByEntityType.TryGetValue(entity.GetType(), out store)) return null;
            return store;
        }

        public override IEntityStore GetStore(string tableName)
        {
            Contract.NotNull(tableName, nameof(tableName));
            IEntityStore store;
            if (!m_storesByName.TryGetValue(tableName, out store)) return null;
            return store;
        }
    }

    #endregion

    #region Entities...

    public abstract class EntityInfo : IEntityInfo, IEquatable<IEntityInfo>, ICloneable
	{

		#region Data Store...

		/// <summary>
		/// Uses SecuredConnectionString so that log output goes through that property rather than
		/// the raw connection string.
		/// </summary>
		private static string ProxyInfoOrNull(SqlProxy p)
		{ // for log output only !
			return p != null ? p.SecuredConnectionString : "<null>";
		}

		private static string TableNameOrNull(IEntityStore t)
		{ // for log output only !
			return t != null ? t.TableName : "<null>";
		}

		#endregion

		#region Copy/Clone...

		/// <summary>
		/// Clone goes through Copy, so it throws unless the derived class overrides Copy.
		/// </summary>
		object ICloneable.Clone()
		{ // we will hide this one and overrides with a typed version for descendants
			return Copy();
		}

		/// <summary>
		/// Must be overridden by any entity passed to TrackedDataContext.Attach with a known state,
		/// or to Update on an untracked entity, since both call Copy.
		/// </summary>
		public virtual IEntityInfo Copy()
		{ // returns an identical copy
			throw new NotImplementedException(Renvolia.Serialization.TypeHelper.GetFriendlyName(GetType()) + ".Copy()");
		}

		/// <summary>
		/// The default is reference identity. Key-based subclasses override this to compare primary
		/// keys.
		/// </summary>
		public virtual bool IsSame(IEntityInfo other)
		{ // same reference ?
			return this == other;
		}

		#endregion

		#region Meta Information...

		public virtual IEntityType GetEntityType()
		{
			throw new NotImplementedException();
		}

		public virtual string GetEntityName()
		{
			return GetType().Name;
		}

		public virtual int GetEntityPriority()
		{
			return 1;
		}

		public virtual object GetField(string field)
		{
			throw new NotImplementedException();
		}

		public virtual object GetField(int index)
		{
			throw new NotImplementedException();
		}

		public virtual void SetField(string field, object value)
		{
			throw new NotImplementedException();
		}

		public virtual void SetField(int index, object value)
		{
			throw new NotImplementedException();
		}

		public object this[string field]
		{
			get { return GetField(field); }
			set { SetField(field, value); }
		}

		public object this[int index]
		{
			get { return GetField(index); }
			set { SetField(index, value); }
		}

		public object this[IEntityAttributeDefinition field]
		{
			get
			{
				CheckField(field);
				return GetField(field.Index);
			}
			set
			{
				CheckField(field);
				SetField(field.Index, value);
			}
		}

		protected void CheckField(IEntityAttributeDefinition field)
		{
			if (field == null)
				throw new ArgumentNullException(nameof(field));
		}

		/// <summary>
		/// -1 means the field count is not known. Equals then compares no fields, so any two
		/// instances of the same class are equal.
		/// </summary>
		public virtual int GetFieldsCount()
		{
			return -1;
		}

		/// <summary>
		/// Bools become lowercase "true" or "false", DateTime and TimeSpan use XML formats, and
		/// float and double use the invariant culture. Other types use their own ToString().
		/// </summary>
		public virtual string GetFieldAsString(int index)
		{
			var f = GetField(index);
			if (f == null) return null;
			if (f is string) return f as string;
			if (f is bool)
			{
				if (!((bool)f)) return "false";
				else return "true";
			}
			else if (f is DateTime)
			{
				// Unspecified mode writes the value without a time zone offset.
				return XmlConvert.ToString((DateTime)f, XmlDateTimeSerializationMode.Unspecified);
			}
			else if (f is TimeSpan)
			{
				return XmlConvert.ToString((TimeSpan)f);
			}
			else if (f is float)
			{
				return ((float)f).ToString(CultureInfo.InvariantCulture);
			}
			else if (f is double)
			{
				return ((double)f).ToString(CultureInfo.InvariantCulture);
			}
			return f.ToString();
		}

		public virtual void SetFieldFromString(int index, string value)
		{
			if (value == null)
			{
				SetField(index, null);
			}
			throw new NotSupportedException();
		}

		public virtual string GetFieldName(int index)
		{
			throw new NotImplementedException();
		}

		public virtual Type GetFieldType(int index)
		{
			throw new NotImplementedException();
		}

		public virtual bool HasKey()
		{
			return false;
		}
		public virtual bool HasData()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The exception names the field reported by CheckNotNullConstraints. The base version
		/// always passes.
		/// </summary>
		public void VerifyConstraints()
		{
			int index;
			if (!CheckNotNullConstraints(out index)) throw new InvalidOperationException("The entity " + this.ToString() + " does not verify the NOT NULL constaint on property " + GetFieldName(index));
		}

		protected virtual bool CheckNotNullConstraints(out int fieldIndex)
		{
			fieldIndex = -1;
			return true;
		}

		#endregion

		#region IEquatable<IEntityInfo>...

		bool IEquatable<IEntityInfo>.Equals(IEntityInfo other)
		{
			return Equals(other);
		}

		/// <summary>
		/// Classes must match exactly, so a subclass instance never equals its base. Two nulls in
		/// the same field are equal. Values are compared with object.Equals, so a boxed int 1 and a
		/// boxed long 1 differ.
		/// </summary>
		public virtual bool Equals(IEntityInfo other)
		{
			if (ReferenceEquals(this, other)) return true;
			if (other == null) return false;
			Type m1 = other.GetType();
			Type m2 = GetType();
			if (m1 != m2) return false; // not the same class!

			int max = GetFieldsCount();
			for (int i = 0; i < max; i++)
			{
				var n1 = GetField(i);
				var n2 = other.GetField(i);
				if (n1 == null)
				{
					if (n2 != null) return false;
					continue;
				}
				if (!n1.Equals(n2)) return false;
			}
			return true;
		}

		public override bool Equals(object obj)
		{
			return this == obj || (obj is IEntityInfo && Equals((IEntityInfo)obj));
		}

		#endregion

	}

	/// <summary>
	/// The key comparer matches by primary key through IsSame, and the default comparer matches by
	/// all fields through Equals.
	/// </summary>
	public class EntityComparer<TEntity> : IEqualityComparer<TEntity>, System.Collections.IEqualityComparer
		where TEntity : EntityInfo
	{

		private static EntityComparer<TEntity> s_defaultComparer;
		private static EntityComparer<TEntity> s_keyComparer;

		/// <summary>
		/// Lazy creation is not synchronized, so two threads may each build an instance. Both
		/// behave the same.
		/// </summary>
		public static EntityComparer<TEntity> DefaultComparer => s_defaultComparer ?? (s_defaultComparer = new EntityComparer<TEntity>(false));

		public static EntityComparer<TEntity> KeyComparer => s_keyComparer ?? (s_keyComparer = new EntityComparer<TEntity>(true));

		private readonly bool m_keyOnly;

		private EntityComparer(bool keyOnly)
		{
			m_keyOnly = keyOnly;
		}

		public bool Equals(TEntity x, TEntity y)
		{
			if (x == null) return y == null;
			if (y == null) return false;
			if (object.ReferenceEquals(x, y)) return true;
			return m_keyOnly ? x.IsSame(y) : x.Equals(y);
		}

		public int GetHashCode(TEntity obj)
		{
			return obj != null ? obj.GetHashCode() : 0;
		}

		/// <summary>
		/// If x is a TEntity but y is not, the cast gives null and the result is false.
		/// </summary>
		bool System.Collections.IEqualityComparer.Equals(object x, object y)
		{
			if (x == null) return y == null;
			TEntity a = x as TEntity;
			if (a != null) return Equals(a, y as TEntity);
			return x.Equals(y);
		}

		int System.Collections.IEqualityComparer.GetHashCode(object obj)
		{
			return obj != null ? obj.GetHashCode() : 0;
		}
	}

	#endregion

    #region TrackedEntities...

	/// <summary>Base class for all tables that are using a single PK of unique type as a key (int, string, Guid, ...)</summary>
	/// <typeparam name="TKey">Type of the value in the PK</typeparam>
	/// <remarks>Where possible, prefer using the derived specialized implementation for known key types: <see cref="IdentityBasedEntityInfo"/>, <see cref="StringBasedEntityInfo"/>, ...</remarks>
	[System.Diagnostics.DebuggerDisplay("Id={Id}")]
	public abstract class UniqueKeyEntityInfo<TKey> : TrackableEntityInfo
	{
		public TKey Id;

		/// <summary>Compares the current Primary Key if this entity with another value</summary>
		/// <param name="value">Value to compare to</param>
		/// <returns>Negative if <paramref name="value"/> is smaller than the current value; Zero if both value are identical; or Positive is <paramref name="value"/> is greater than the current value</returns>
		protected abstract int ComparePrimaryKeyTo(TKey value);

		/// <summary>
		/// Only the key is compared, not the concrete class. Two entities sharing the same
		/// UniqueKeyEntityInfo&lt;TKey&gt; base with equal keys count as the same.
		/// </summary>
		public override bool IsSame(IEntityInfo info)
		{
			if (info == null) return false;
			if (this == info) return true;
			var other = info as UniqueKeyEntityInfo<TKey>;
			if (other == null) return false;
			return ComparePrimaryKeyTo(other.Id) == 0;
		}

		public IEntityKey GetEntityKey()
		{
			return new UniqueKey(this.Id);
		}

		internal class UniqueKey : IEntityUniquePrimaryKey
		{

			private readonly TKey m_key;

			public UniqueKey(TKey key)
			{
				m_key = key;
			}

			public TKey Key => m_key;

			public object GetPrimaryKey()
			{
				return m_key;
			}

		}
	}

	/// <summary>Base class for all tables using an Integer Identity as a primary key</summary>
	public abstract class IdentityBasedEntityInfo : UniqueKeyEntityInfo<long>
	{
		/// <summary>
		/// HasKey requires a positive Id, so 0 and NotFound both mean no key.
		/// </summary>
		public const long NotFound = -1;

		protected override int ComparePrimaryKeyTo(long value)
		{
			// Explicit comparison avoids overflow. Id - value with Id = long.MinValue and value =
			// 1 would wrap to a positive number.
			if (Id != value) return Id < value ? -1 : 1;
			return 0;
		}

		public override bool HasKey()
		{
			return Id > 0;
		}

		public override int GetHashCode()
		{
			// Folds the high and low 32 bits. For example, Id = 4294967297 (2^32 + 1) gives 1 ^ 1
			// = 0.
			return (int)Id ^ (int)(Id >> 32);
		}

		public override string GetTrackingId()
		{
			return IdentityBasedEntityStore<IdentityBasedEntityInfo>.ConvertToTrackingId(Id);
		}
	}

	/// <summary>Base class for Entities that use a string as their Primary Key</summary>
	public abstract class StringBasedEntityInfo : UniqueKeyEntityInfo<string>
	{
		protected override int ComparePrimaryKeyTo(string value)
		{
			// Ordinal comparison. A null Id sorts before any string, and two nulls are equal.
			return String.CompareOrdinal(this.Id, value);
		}

		public override bool HasKey()
		{
			// An empty string counts as no key, like null.
			return this.Id != null && this.Id.Length > 0;
		}

		public override int GetHashCode()
		{
			return this.Id != null ? this.Id.GetHashCode() : 0;
		}

		public override string GetTrackingId()
		{
			return StringBasedEntityStore<StringBasedEntityInfo>.ConvertToTrackingId(this.Id);
		}
	}

	/// <summary>Base class for Entities that use a GUID as their Primary Key</summary>
	public abstract class GuidBasedEntityInfo : UniqueKeyEntityInfo<Guid>
	{
		/// <summary>
		/// Compares the 16 bytes in the struct's memory layout, so the order depends on byte order
		/// rather than on Guid.CompareTo. IsSame only relies on the zero result.
		/// </summary>
		protected unsafe override int ComparePrimaryKeyTo(Guid value)
		{
			var left = this.Id;
			byte* pl = (byte*)&left;
			byte* pr = (byte*)&value;
			for (int i = 0; i < sizeof(Guid); i++)
			{
				byte vl = *pl++, vr = *pr++;
				if (vl < vr) return -1;
				if (vl > vr) return 1;
			}
			return 0;
		}

		public override bool HasKey()
		{
			return this.Id != Guid.Empty;
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}

		public override string GetTrackingId()
		{
			return GuidBasedEntityStore<GuidBasedEntityInfo>.ConvertToTrackingId(this.Id);
		}
	}


	/// <summary>Represents an entity in a Date Dimension Table</summary>
    [System.Diagnostics.DebuggerDisplay("Id={Id}, Date={Date}")]
    public abstract class DateDimensionEntityInfo : UniqueKeyEntityInfo<Int32>
    {
        public DateTime Date;

        protected override int ComparePrimaryKeyTo(int value)
        {
            // Explicit comparison, matching the long-keyed version, avoids overflow that
            // subtraction would cause near int.MinValue.
            if (this.Id != value) return this.Id < value ? -1 : 1;
            return 0;
        }

        public override string GetTrackingId()
        {
            return DateDimensionEntityStore<DateDimensionEntityInfo>.ConvertToTrackingId(this.Id);
        }
    }

    /// <summary>Represents an entity in a Time Dimension Table</summary>
    [System.Diagnostics.DebuggerDisplay("Id={Id}, Time={Time}")]
    public abstract class TimeDimensionEntityInfo : UniqueKeyEntityInfo<Int32>
    {
        public TimeSpan Time;

        protected override int ComparePrimaryKeyTo(int value)
        {
            if (this.Id != value) return this.Id < value ? -1 : 1;
            return 0;
        }

        public override string GetTrackingId()
        {
            return TimeDimensionEntityStore<TimeDimensionEntityInfo>.ConvertToTrackingId(this.Id);
        }
    }

    #endregion

    #region Entity Converters...

    /// <summary>
    /// The identity converter succeeds only for the exact runtime type and returns the same
    /// instance, not a copy.
    /// </summary>
    public class DefaultEntityConverter : IEntityConverter
    {
        public static readonly IEntityConverter Default = new DefaultEntityConverter();

        private DefaultEntityConverter()
        { }

        public bool CanConvert(IEntityType from, IEntityType to)
        {
            return ReferenceEquals(from, to) || from.GetInstanceType() == to.GetInstanceType();
        }

        public bool CanConvert(Type from, Type to)
        {
            return from == to;
        }

        public IEntityInfo Convert(IEntityInfo entity, Type into)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (into == null) throw new ArgumentNullException(nameof(into));

            IEntityInfo result;
            if (!TryConvert(entity, into, out result)) throw new ArgumentException("Cannot convert entity " + entity + " into type " + into.Name);
            return result;
        }

        public TEntityInfo Convert<TEntityInfo>(IEntityInfo entity) where TEntityInfo : IEntityInfo
        {
            return (TEntityInfo)Convert(entity, typeof(TEntityInfo));
        }

        public bool TryConvert(IEntityInfo entity, Type into, out IEntityInfo result)
        {
            // A subclass instance requested as its base type fails, because the runtime types must
            // be identical.
            if (entity == null || entity.GetType() != into)
            {
                result = null;
                return false;
            }
            else
            {
                result = entity;
                return true;
            }
        }
    }

	/// <summary>Base class used to convert entities between two known representation</summary>
	/// <typeparam name="TSource">Type of the source entity (must implement <see cref="IEntityInfo"/>)</typeparam>
	/// <typeparam name="TTarget">Type of the target entity (must implement <see cref="IEntityInfo"/>)</typeparam>
	public abstract class EntityConverter<TSource, TTarget>
		where TSource : class, IEntityInfo
		where TTarget : IEntityInfo
	{

		/// <summary>Convert an item of type TSource into an item of type TTarget</summary>
		public abstract TTarget Convert(TSource entity);

		/// <summary>Returns the supported source type for this converter</summary>
		public Type SourceType => typeof(TSource);

		/// <summary>Returns the supported target type for this converter</summary>
		public Type TargetType => typeof(TTarget);

		/// <summary>Returns true if this converter can convert instances of this type into instance of <typeparamref name="TTarget"/></summary>
		/// <param name="source"></param>
		/// <returns></returns>
		public bool CanConvertFrom(IEntityInfo source)
		{
			return source != null && source is TSource;
		}

		/// <summary>Returns true if the entity is an instance of <typeparamref name="TTarget"/></summary>
		/// <param name="target"></param>
		/// <returns></returns>
		public bool CanConvertTo(IEntityInfo target)
		{
			return target != null && target is TTarget;
		}

		/// <summary>
		/// Non-generic entry point. A null entity or one of the wrong type throws before the typed
		/// Convert is called.
		/// </summary>
		public IEntityInfo Convert(IEntityInfo entity)
		{
			if (entity == null) throw new ArgumentNullException("entity");
			// verify that we are being called with the correct type of entity
			var source = entity as TSource;
			if (source == null) throw new ArgumentException("Incorrect entity type " + TypeHelper.GetFriendlyName(entity.GetType()), nameof(entity));
			// convert the target and validate that it is the correct type
			return this.Convert(source);
		}

	}

	#endregion
}
