using System;
using System.Runtime.CompilerServices;

namespace Renvolia.Data
{
	/// <summary>
	/// A database server kind packed into one SqlServerSubType value: the high byte is the family
	/// and the low byte the version within it. Equality compares SubType, or only Family when
	/// compared with a SqlServerFamily.
	/// </summary>
	public struct SqlServerType
	{
		public readonly SqlServerSubType SubType;
		public readonly SqlServerFamily Family;

		private SqlServerType(SqlServerSubType value)
		{
			this.SubType = value;
			// The shift keeps only the high byte, so a sub-type of 0x0203 belongs to family 2.
			this.Family = (SqlServerFamily)((short)value >> 8);
		}

		public static SqlServerType FromSubType(SqlServerSubType value)
		{
			return new SqlServerType(value);
		}

		public static SqlServerType FromFamily(SqlServerFamily value)
		{
			// A family value becomes the sub-type with low byte 0. For example, family 2 gives
			// 0x0200, the generic member of that family.
			return new SqlServerType((SqlServerSubType)((short)value << 8));
		}

		/// <summary>Convertit un mot-clef parsé dans la connection string en type de serveur</summary>
		/// <param name="value">"MSSQL", "MSSQL2005", "SQLITE", etc..</param>
		/// <returns>Type connu (ou Invalid si inconnu)</returns>
		public static SqlServerType FromKeyword(string value)
		{
			// Matching ignores case. Null, empty or unknown keywords give Invalid and never throw.
			if (String.IsNullOrEmpty(value)) return SqlServerType.Invalid;

			switch (value.ToUpperInvariant())
			{
				case "MSSQL":
				case "MSDE":
				case "SQLSERVER":
				case "FREETDS":
				case "SQLEXPRESS":
					{
						//default qui supporte qu même niveau de features que 2000. Si on utilise du SQL2005, il faut demander plus spécifiquement
						return SqlServerType.MSSQL;
					}
				case "MSSQL2000":
					{
						return FromSubType(SqlServerSubType.MSSQL2000);
					}
				case "MSSQL2005":
					{
						return FromSubType(SqlServerSubType.MSSQL2005);
					}
				case "MSSQL2008":
					{
						return FromSubType(SqlServerSubType.MSSQL2008);
					}
				case "MSSQL2012":
					{
						return FromSubType(SqlServerSubType.MSSQL2012);
					}
				case "MSSQL2014":
					{
						return FromSubType(SqlServerSubType.MSSQL2014);
					}
				case "MSSQL2016":
					{
						return FromSubType(SqlServerSubType.MSSQL2016);
					}

				case "SQLITE":
					{
						return SqlServerType.SQLite;
					}
				case "POSTGRESQL":
				case "PGSQL":
					{
						return SqlServerType.PostgreSQL;
					}
				case "ORACLE":
					{
						return SqlServerType.Oracle;
					}
				default:
					{
						return SqlServerType.Invalid;
					}
			}
		}

		/// <summary>
		/// Uses only the family name, so the version is dropped and MSSQL2005 gives the same
		/// keyword as MSSQL.
		/// </summary>
		public static string ToKeyword(SqlServerType type)
		{
			return type.Family.ToString().ToUpperInvariant();
		}

		public static readonly SqlServerType Invalid = new SqlServerType(SqlServerSubType.Invalid);
		public static readonly SqlServerType MSSQL = new SqlServerType(SqlServerSubType.MSSQL);
		public static readonly SqlServerType SQLite = new SqlServerType(SqlServerSubType.SQLite);
		public static readonly SqlServerType Oracle = new SqlServerType(SqlServerSubType.Oracle);
		public static readonly SqlServerType PostgreSQL = new SqlServerType(SqlServerSubType.PostgreSQL);
		public static readonly SqlServerType Firebird = new SqlServerType(SqlServerSubType.Firebird);

		public static readonly SqlServerType MSSQL2000 = new SqlServerType(SqlServerSubType.MSSQL2000);
		public static readonly SqlServerType MSSQL2005 = new SqlServerType(SqlServerSubType.MSSQL2005);
		public static readonly SqlServerType MSSQL2008 = new SqlServerType(SqlServerSubType.MSSQL2008);
		public static readonly SqlServerType MSSQL2012 = new SqlServerType(SqlServerSubType.MSSQL2012);
		public static readonly SqlServerType MSSQL2014 = new SqlServerType(SqlServerSubType.MSSQL2014);
		public static readonly SqlServerType MSSQL2016 = new SqlServerType(SqlServerSubType.MSSQL2016);

		public static readonly SqlServerType PostgreSQL82 = new SqlServerType(SqlServerSubType.PostgreSQL82);
		public static readonly SqlServerType PostgreSQL83 = new SqlServerType(SqlServerSubType.PostgreSQL83);
		public static readonly SqlServerType PostgreSQL84 = new SqlServerType(SqlServerSubType.PostgreSQL84);
		public static readonly SqlServerType PostgreSQL90 = new SqlServerType(SqlServerSubType.PostgreSQL84);

		public static bool operator ==(SqlServerType a, SqlServerType b)
		{
			return a.SubType == b.SubType;
		}

		public static bool operator !=(SqlServerType a, SqlServerType b)
		{
			return a.SubType != b.SubType;
		}

		public static bool operator ==(SqlServerType a, SqlServerSubType b)
		{
			return a.SubType == b;
		}

		public static bool operator !=(SqlServerType a, SqlServerSubType b)
		{
			return a.SubType != b;
		}

		public static bool operator ==(SqlServerType a, SqlServerFamily b)
		{
			return a.Family == b;
		}

		public static bool operator !=(SqlServerType a, SqlServerFamily b)
		{
			return a.Family != b;
		}

		/// <summary>
		/// Also accepts a boxed SqlServerSubType or SqlServerFamily. A family matches every
		/// sub-type that shares its high byte.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (obj is SqlServerType)
				return ((SqlServerType)obj).SubType == this.SubType;
			else if (obj is SqlServerSubType)
			{
				var other = (SqlServerSubType)obj;
				return other == this.SubType;
			}
			else if (obj is SqlServerFamily)
			{
				var other = (SqlServerFamily)obj;
				return other == this.Family;
			}
			else return false;
		}

		public override int GetHashCode()
		{
			// Hash of SubType, matching operator == between two SqlServerType values.
			return (int)this.SubType;
		}

		public override string ToString()
		{
			return this.SubType.ToString();
		}

		/// <summary>Vrai si le type n'est pas défini ou invalide</summary>
		public bool IsInvalid
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.SubType == SqlServerSubType.Invalid; }
		}

		/// <summary>Vrai s'il y a n'importe quelle version de SQL Server (2000 ou plus) avec ou sans Compatibility Level (par ex si on a MSSQL != MSSQL2000)</summary>
		public bool IsMSSQL
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.MSSQL; }
		}

		/// <summary>Vrai s'il y a n'importe quelle version de PostgreSQL connue</summary>
		public bool IsPostgreSQL
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.PostgreSQL; }
		}

		/// <summary>Vrai s'il s'agit d'Oracle v11g ou plus</summary>
		public bool IsOracle
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.Oracle; }
		}

		/// <summary>Vrai s'il s'agit de SQLite 3.x ou plus</summary>
		public bool IsSQLite
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.SQLite; }
		}

		/// <summary>Indique s'il a hériter du niveau de support de n'importe quel sous-type de serveur déclaré ci-dessus</summary>
		public bool HasSubType
		{
			// True only when the low (version) byte is 0, that is, for the generic member of a
			// family as FromFamily builds it.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.SubType & (SqlServerSubType)0xFF) == 0; }
		}

		/// <summary>Indique si ce serveur requiert une ';' à la fin de chaque statement</summary>
		public bool EndsWithSemicolon
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.SQLite; }
		}

		/// <summary>Indique si ce serveur supporte l'ajout de plusieures valeurs dans un même INSERT</summary>
		/// <remarks>Sur PostgreSQL, le fait de grouper les inserts de plusieures rows peut améliorer les performances d'un facteur x2</remarks>
		public bool CanInsertMultipleValues
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.PostgreSQL; }
		}

		/// <summary>Indique si des différences entre deux date sont des entiers ou des décimaux (floats/doubles/numeric)</summary>
		/// <remarks>Cette propriétaire est utile lors de l'ajout d'un décalage en nombre de jours (par exemple)</remarks>
		public bool DateDiffsAreIntegers
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.MSSQL || this.Family == SqlServerFamily.SQLite; }
		}

		/// <summary>Indique si le serveur suppoprte les requetes de type PIVOT</summary>
		public bool CanPivot
		{
			// Version checks compare enum values numerically, so they rely on later versions
			// having higher values within the family. The family test keeps other families with
			// higher values from passing.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.MSSQL && this.SubType >= SqlServerSubType.MSSQL2005; }
		}

		/// <summary>Indique si le serveur suppoprte les requetes de type UNPIVOT</summary>
		public bool CanUnpivot
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.MSSQL && this.SubType >= SqlServerSubType.MSSQL2005; }
		}

		public bool HasNativeGuidType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// True for every family other than PostgreSQL, Invalid included. PostgreSQL needs
				// a sub-type at or above PostgreSQL82.
				return this.Family != SqlServerFamily.PostgreSQL || this.SubType >= SqlServerSubType.PostgreSQL82;
			}
		}

		/// <summary>Indique si le serveur suppoprte les clauses de type ORDER BY xxx OFFSET x FETCH NEXT y</summary>
		public bool MsSupportsOffsetFetchNext
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.MSSQL && this.SubType >= SqlServerSubType.MSSQL2012; }
		}

		/// <summary>Indique si le serveur suppoprte le type hierarchyId</summary>
		public bool MsSupportsHierarchyIdDataType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.MSSQL && this.SubType >= SqlServerSubType.MSSQL2008; }
		}

		/// <summary>Indique si le serveur supporte les clauses de type SELECT TOP n</summary>
		public bool SupportsTop
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.MSSQL; }
		}

		/// <summary>Indique si le serveur supporte les clauses de type SELECT xxx LIMIT n</summary>
		public bool SupportsLimit
		{
			// MSSQL is left out here and is covered by SupportsTop instead.
			get { return this.Family == SqlServerFamily.SQLite || this.Family == SqlServerFamily.PostgreSQL || this.Family == SqlServerFamily.Oracle; }
		}

		/// <summary>Indique si le serveur supporte les clauses de type DELETE FROM xxx LIMIT n</summary>
		/// <remarks>En fait seul SQLite l'accepte directement, mais il faut quand même utiliser les sous-requêtes pour Oracle !?</remarks>
		public bool SupportsDeleteLimit
		{
			// PostgreSQL is in SupportsLimit but not in this list.
			get { return this.Family == SqlServerFamily.SQLite || this.Family == SqlServerFamily.Oracle; }
		}

		/// <summary>Indique si le serveur a besoin d'une valeur NULL insérée dans une colonne IDENTITY lors d'un INSERT</summary>
		public bool RequiresNullSuffixForIdentities
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.SQLite; }
		}

		/// <summary>Indique si le serveur a besoin d'une clause DEFAULT VALUES à la fin de l'INSERT</summary>
		public bool RequiresDefaultSuffixForIdentities
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Family == SqlServerFamily.PostgreSQL; }
		}

	}
}
