/*
 * Describes one stored entity, DocumentMigrate51To54Entity, to the Renvolia.Data.Entities
 * framework. A static array holds 73 attribute definitions, each with a position, a name, a CLR
 * type, property flags and a size; a second array holds the relationships and is empty. One
 * instance is built through the private constructor, which passes both arrays and the names
 * "DocumentsMigrate51" and "DocumentMigrate51" to the EntityType base class. The nested
 * AttributeNames class gives each definition a named property that reads the array at a fixed
 * index, so callers write Instance.Attributes.Title rather than indexing by number.
 */
namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	#pragma warning disable 1591 // Disable warnings on missing comments

	/// <summary>
	/// GeneratedCodeAttribute marks the class as produced by the named tool at the given tool
	/// version, so analyzers that honour the attribute skip their checks on it.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentMigrate51To54Type : global::Renvolia.Data.Entities.EntityType<DocumentMigrate51To54Entity>
	{
		/// <summary>
		/// The constructor is private, so the only object of this type is the static Instance
		/// field. It forwards the two name strings and both definition arrays unchanged to the base
		/// class. At this point C# has already run the static initializers for AttributesDefinition
		/// and RelationshipsDefinition, because they appear above Instance in the source. If
		/// Instance were moved above them, this call would pass null for both arrays.
		/// </summary>
		private DocumentMigrate51To54Type()
			: base("DocumentsMigrate51", "DocumentMigrate51", AttributesDefinition, RelationshipsDefinition)
		{ }

		/// <summary>
		/// Returns the shared AttributeNames.Instance rather than a new object on each call.
		/// AttributeNames holds no state of its own and only reads the outer static array, so every
		/// caller sees the same definitions. Typical use is
		/// DocumentMigrate51To54Type.Instance.Attributes.Queue.
		/// </summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
		/// <summary>
		/// Returns the shared RelationshipNames singleton. That class declares no members, which
		/// matches the empty RelationshipsDefinition array, so this property gives nothing to look
		/// up today.
		/// </summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }
		/// <summary>
		/// Gives named, typed access to the entries of AttributesDefinition. Each property returns
		/// the array element at a hard-coded index, and that index equals the first constructor
		/// argument of the entry with the same name. Inserting, removing or reordering entries in
		/// the array without renumbering these getters would make a property return the wrong
		/// attribute, with no compile error. A new attribute is therefore safest appended at index
		/// 73, with a getter added here that reads the same index.
		/// </summary>
		public sealed class AttributeNames
		{
			/// <summary>
			/// Index 0 is the only entry flagged Key. It is a long with FixedLength and size 8.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Queue { get { return AttributesDefinition[1]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition JobId { get { return AttributesDefinition[2]; } }
			/// <summary>
			/// JobKey is a non-nullable string flagged OutOfLine with size 50. Its companion JobId
			/// at index 2 is a fixed-length int of size 4.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition JobKey { get { return AttributesDefinition[3]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Title { get { return AttributesDefinition[4]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Domain { get { return AttributesDefinition[5]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition User { get { return AttributesDefinition[6]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition StationId { get { return AttributesDefinition[7]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition IpAddress { get { return AttributesDefinition[8]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Code { get { return AttributesDefinition[9]; } }
			/// <summary>
			/// DateSpooled and DateOperation (index 17) are plain DateTime values, not DateTime?,
			/// and carry no Nullable flag. DateUnblocked at index 45 is the only nullable date in
			/// the array.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition DateSpooled { get { return AttributesDefinition[10]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Sheets { get { return AttributesDefinition[11]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Density { get { return AttributesDefinition[12]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Saturation { get { return AttributesDefinition[13]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Media { get { return AttributesDefinition[14]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Surface { get { return AttributesDefinition[15]; } }
			/// <summary>
			/// Size is a long? with Nullable and FixedLength and size 8. Surface, just above it at
			/// index 15, is a plain long without the Nullable flag.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Size { get { return AttributesDefinition[16]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition DateOperation { get { return AttributesDefinition[17]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Printer { get { return AttributesDefinition[18]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Status { get { return AttributesDefinition[19]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition IsPrinted { get { return AttributesDefinition[20]; } }
			/// <summary>
			/// TransactionId is the only entry that combines Nullable, SemiOptimized and
			/// FixedLength. SemiOptimized appears on no other attribute in the array.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition TransactionId { get { return AttributesDefinition[21]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition IsColor { get { return AttributesDefinition[22]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Type { get { return AttributesDefinition[23]; } }
			/// <summary>
			/// CacheYear, CacheMonth, CacheDay and CacheHour (indices 24 to 27) are four separate
			/// non-nullable ints, each of size 4. They are not a single date value.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition CacheYear { get { return AttributesDefinition[24]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition CacheMonth { get { return AttributesDefinition[25]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition CacheDay { get { return AttributesDefinition[26]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition CacheHour { get { return AttributesDefinition[27]; } }
			/// <summary>
			/// Price, VirtualCost (37) and RealCost (46) are all double? with size 8 and both the
			/// Nullable and FixedLength flags.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Price { get { return AttributesDefinition[28]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition FullName { get { return AttributesDefinition[29]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition GroupId { get { return AttributesDefinition[30]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition ServerId { get { return AttributesDefinition[31]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition OperatingSystem { get { return AttributesDefinition[32]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition JobUid { get { return AttributesDefinition[33]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Destination { get { return AttributesDefinition[34]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition ColorPages { get { return AttributesDefinition[35]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition LogicalPages { get { return AttributesDefinition[36]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition VirtualCost { get { return AttributesDefinition[37]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition IsDuplex { get { return AttributesDefinition[38]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition IsStapled { get { return AttributesDefinition[39]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition IsFolded { get { return AttributesDefinition[40]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition PaperType { get { return AttributesDefinition[41]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition InputTray { get { return AttributesDefinition[42]; } }
			/// <summary>
			/// Features is one of the nullable strings that also carries OutOfLine. The same pair
			/// of flags appears on IpAddress, OperatingSystem, JobUid, RedirectedFrom, Filter,
			/// QueueStatus and SpoolFormat.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Features { get { return AttributesDefinition[43]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition RedirectedFrom { get { return AttributesDefinition[44]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition DateUnblocked { get { return AttributesDefinition[45]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition RealCost { get { return AttributesDefinition[46]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition Filter { get { return AttributesDefinition[47]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition IsEconomode { get { return AttributesDefinition[48]; } }
			/// <summary>
			/// MovedFlag is an int?, not a bool. It has size 4, like the other nullable ints.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[49]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition PrintedPages { get { return AttributesDefinition[50]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition QueueStatus { get { return AttributesDefinition[51]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition QueueLoad { get { return AttributesDefinition[52]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition SourceId { get { return AttributesDefinition[53]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition NumCopies { get { return AttributesDefinition[54]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition SpoolFormat { get { return AttributesDefinition[55]; } }
			/// <summary>
			/// SpoolerPages, SpoolerCopies and SpoolerNup (indices 56 to 58) are all nullable ints.
			/// NumCopies at index 54 is a non-nullable int.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition SpoolerPages { get { return AttributesDefinition[56]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition SpoolerCopies { get { return AttributesDefinition[57]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition SpoolerNup { get { return AttributesDefinition[58]; } }
			/// <summary>
			/// Indices 59 to 64 repeat the names IsColor, Sheets, LogicalPages, ColorPages,
			/// IsDuplex and NumCopies with an "In" prefix. The un-prefixed versions are
			/// non-nullable bool or int, while these prefixed ones are bool? or int? with the
			/// Nullable flag.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition InIsColor { get { return AttributesDefinition[59]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition InSheets { get { return AttributesDefinition[60]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition InLogicalPages { get { return AttributesDefinition[61]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition InColorPages { get { return AttributesDefinition[62]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition InIsDuplex { get { return AttributesDefinition[63]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition InNumCopies { get { return AttributesDefinition[64]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition CutPagesColorCount { get { return AttributesDefinition[65]; } }
			/// <summary>
			/// Indices 66 to 72 are the only float attributes. Each is a float? with size 4.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition TimeSpooling { get { return AttributesDefinition[66]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition TimeWaitParsing { get { return AttributesDefinition[67]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition TimeParsing { get { return AttributesDefinition[68]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition TimeAuthUser { get { return AttributesDefinition[69]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition TimeWaitUser { get { return AttributesDefinition[70]; } }
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition TimeWaitQueue { get { return AttributesDefinition[71]; } }
			/// <summary>
			/// Index 72 is the last entry, so the array holds 73 definitions, numbered 0 to 72. Any
			/// getter index above 72 would throw IndexOutOfRangeException when read.
			/// </summary>
			public global::Renvolia.Data.Entities.IEntityAttributeDefinition TimePrinting { get { return AttributesDefinition[72]; } }

			/// <summary>
			/// The constructor is public even though Instance exists. Because the class has no
			/// fields, any extra instance behaves exactly like the shared one.
			/// </summary>
			public AttributeNames() { }

			/// <summary>
			/// Initialized once per AppDomain by the static initializer of AttributeNames. It does
			/// not depend on the outer Instance having been created, only on the outer
			/// AttributesDefinition array when a getter runs.
			/// </summary>
			public static readonly AttributeNames Instance = new AttributeNames();
		}

		/// <summary>
		/// Declares no members because the entity defines no relationships. It mirrors
		/// AttributeNames so callers can use Instance.Relationships in the same way on every entity
		/// type.
		/// </summary>
		public sealed class RelationshipNames
		{
			public RelationshipNames() { }
			/// <summary>
			/// Like AttributeNames.Instance, this is a stateless singleton, and the public
			/// constructor above allows more objects that are all equivalent to it.
			/// </summary>
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}


		/// <summary>
		/// Lists every attribute in position order; the first argument of each EntityAttribute
		/// equals its index in this array. The generic argument gives the CLR type, and nullable
		/// value types appear as Nullable&lt;T&gt; exactly when the Nullable flag is set. For
		/// strings, only the flag records whether null is allowed: Queue, User or Printer have no
		/// Nullable flag, but Title does. On FixedLength entries the last number is the byte width
		/// of the value type: 8 for long, double and DateTime, 4 for int and float, and 1 for bool.
		/// No string carries FixedLength, and the number on string entries ranges from 16 to 255.
		/// </summary>
		internal static readonly global::Renvolia.Data.Entities.IEntityAttributeDefinition[] AttributesDefinition = new global::Renvolia.Data.Entities.IEntityAttributeDefinition[]
		{
			new global::Renvolia.Data.Entities.EntityAttribute<long>(0, "Id", global::Renvolia.Data.Entities.EntityAttributeProperties.Key | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(1, "Queue", global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 64),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(2, "JobId", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(3, "JobKey", global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 50),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(4, "Title", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 255),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(5, "Domain", global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 64),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(6, "User", global::Renvolia.Data.Entities.EntityAttributeProperties.None, 128),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(7, "StationId", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 128),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(8, "IpAddress", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 50),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(9, "Code", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 255),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.DateTime>(10, "DateSpooled", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(11, "Sheets", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(12, "Density", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(13, "Saturation", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(14, "Media", global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 50),
			new global::Renvolia.Data.Entities.EntityAttribute<long>(15, "Surface", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<long>>(16, "Size", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.DateTime>(17, "DateOperation", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(18, "Printer", global::Renvolia.Data.Entities.EntityAttributeProperties.None, 255),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(19, "Status", global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 50),
			new global::Renvolia.Data.Entities.EntityAttribute<bool>(20, "IsPrinted", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 1),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<long>>(21, "TransactionId", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.SemiOptimized | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<bool>(22, "IsColor", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 1),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(23, "Type", global::Renvolia.Data.Entities.EntityAttributeProperties.None, 64),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(24, "CacheYear", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(25, "CacheMonth", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(26, "CacheDay", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(27, "CacheHour", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<double>>(28, "Price", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(29, "FullName", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 128),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(30, "GroupId", global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 64),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(31, "ServerId", global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 64),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(32, "OperatingSystem", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 50),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(33, "JobUid", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 255),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(34, "Destination", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 255),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(35, "ColorPages", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(36, "LogicalPages", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<double>>(37, "VirtualCost", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<bool>(38, "IsDuplex", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 1),
			new global::Renvolia.Data.Entities.EntityAttribute<bool>(39, "IsStapled", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 1),
			new global::Renvolia.Data.Entities.EntityAttribute<bool>(40, "IsFolded", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 1),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(41, "PaperType", global::Renvolia.Data.Entities.EntityAttributeProperties.None, 64),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(42, "InputTray", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 32),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(43, "Features", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 255),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(44, "RedirectedFrom", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 64),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<global::System.DateTime>>(45, "DateUnblocked", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<double>>(46, "RealCost", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(47, "Filter", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 64),
			new global::Renvolia.Data.Entities.EntityAttribute<bool>(48, "IsEconomode", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 1),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(49, "MovedFlag", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(50, "PrintedPages", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(51, "QueueStatus", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 16),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(52, "QueueLoad", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<long>>(53, "SourceId", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 8),
			new global::Renvolia.Data.Entities.EntityAttribute<int>(54, "NumCopies", global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<string>(55, "SpoolFormat", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.OutOfLine, 20),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(56, "SpoolerPages", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(57, "SpoolerCopies", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(58, "SpoolerNup", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<bool>>(59, "InIsColor", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 1),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(60, "InSheets", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(61, "InLogicalPages", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(62, "InColorPages", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<bool>>(63, "InIsDuplex", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 1),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(64, "InNumCopies", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<int>>(65, "CutPagesColorCount", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<float>>(66, "TimeSpooling", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<float>>(67, "TimeWaitParsing", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<float>>(68, "TimeParsing", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<float>>(69, "TimeAuthUser", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<float>>(70, "TimeWaitUser", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<float>>(71, "TimeWaitQueue", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
			new global::Renvolia.Data.Entities.EntityAttribute<global::System.Nullable<float>>(72, "TimePrinting", global::Renvolia.Data.Entities.EntityAttributeProperties.Nullable | global::Renvolia.Data.Entities.EntityAttributeProperties.FixedLength, 4),
		};
		
		/// <summary>
		/// An empty array rather than null, so the base class always receives a valid relationship
		/// list. Its length of zero matches the memberless RelationshipNames class.
		/// </summary>
		internal static readonly global::Renvolia.Data.Entities.IEntityRelationship[] RelationshipsDefinition = new global::Renvolia.Data.Entities.IEntityRelationship[0];

		/// <summary>
		/// This is the single public instance of the type, and it must stay below
		/// AttributesDefinition and RelationshipsDefinition. C# runs static field initializers in
		/// textual order, so both arrays exist before the private constructor reads them. Since the
		/// field is readonly, the base class is given its definitions exactly once.
		/// </summary>
		public static readonly DocumentMigrate51To54Type Instance = new DocumentMigrate51To54Type();
	}

	#pragma warning restore 1591
}
