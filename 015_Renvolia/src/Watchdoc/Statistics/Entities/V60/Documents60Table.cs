/*
 * Maps rows of the "documents" table to Document60Entity objects and back. It builds select,
 * insert, insert-with-identity and update queries through a SqlProxy, reads rows from a
 * DbDataReader by ordinal, and translates between column names, ordinals and entity attribute
 * names. All of these rely on one fixed order of 98 columns. That order is shared by the Columns
 * array, the GetColumnIndex switch, the FromReader ordinals and the order in which both insert
 * builders append their values, so adding or moving a column means changing each of them in step.
 * An update either writes every non-key column or only those that differ from a previously loaded
 * state, and it always selects the row by docID.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Renvolia;
using Renvolia.Serialization.Json;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using global::Renvolia.Data;

	/// <summary>
	/// The SerializedSchema string lists the same 98 columns in the same order as Columns. Its
	/// one-character prefixes match how FromReader reads each column: '@' entries are read as
	/// dates, '?' as booleans, '%' as floating-point numbers, '#' as integers or longs, and entries
	/// with no prefix as strings. FieldPrefix "doc" is the prefix that every column constant below
	/// carries.
	/// </summary>
	[Serializable]
	[global::System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("documents", Version = 10, FieldPrefix = "doc", SerializedSchema = "#docID!|docQUEUE|#docJOBID|docKEY|docTITLE|docDOMAIN|docUSER|docSTATION|docSTATIONIP|docCODE|@docDATESPOOLED|#docPAGES|#docDENSITY|#docSATURATION|docMEDIA|#docSURFACE|#docSIZE|@docDATEOPERATION|docPRINTER|docSTATUS|?docPRINTED|#docTRANSACTION|?docCOLOR|docTYPE|#docCACHEYEAR|#docCACHEMONTH|#docCACHEDAY|#docCACHEHOUR|%docCOST|docFULLNAME|docQGROUP|docQSITE|docOS|docUID|docDESTINATION|#docCPAGES|#docLPAGES|%docVCOST|?docDUPLEX|?docSTAPLED|?docFOLDED|docPAPER|docTRAY|docFEATURES|docREDIRECTED|@docDATEUNBLOCKED|%docRCOST|docFILTER|?docECONOMODE|#docMOVED|#docPPAGES|docQSTATUS|#docQLOAD|#docSOURCEID|#docNUMCOPIES|docSPLFMT|#docSPLRPAGES|#docSPLRCOPIES|#docSPLRNUP|?docINCOLOR|#docINSHEETS|#docINLPAGES|#docINCPAGES|?docINDUPLEX|#docINNUMCOPIES|#docCUTCPAGES|%docTIMESPOOLING|%docTIMEWAITPARSING|%docTIMEPARSING|%docTIMEAUTHUSER|%docTIMEWAITUSER|%docTIMEWAITQUEUE|%docTIMEPRINTING|?docCOMPLETED|#docMODIFIED|?docPHYSICALIN|?docPHYSICALOUT|?docSAVING|docTRANSFOPROFILE|docSPLRJOBID|docSPLRUSERID|docSPLRSRVID|docSPLRSRVTYPE|docSPLRSRVVER|@docSPLRDATE|#docSPLRRETRIES|docACTORTYPE|docACTORVER|docACTORORIGIN|docACTORUSERID|docACTORTARGETTYPE|docACTORTARGETINTO|docSOURCETYPE|docLOCATIONID|?docLARGE|docEXTRA1|docEXTRA2|%docEXTRA3")]
	public sealed class Documents60Table : IdentityBasedEntityStore<Document60Entity>
	{

		#region Internals...

		// Binds the store to a repository and names docID as the identity column that the base
		// store keys on; the repository is marked NotNull.
		public Documents60Table([NotNull] EntitySqlRepository repository)
			: base(repository, ColumnNameForPropertyId)
		{ }

		// Builds a store from an existing one over another repository; the base constructor
		// decides what is carried over from source.
		internal Documents60Table([NotNull] Documents60Table source, [NotNull] EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#endregion

		#region Select...

		/// <summary>Create a query to select an item based on its ID</summary>
		/// <param name="proxy">Proxy that will be used to build the query</param>
		/// <param name="entity">Entity used as a key for selecting the document</param>
		/// <returns>Query that, when executed, will return all the values, or null if no document was found with this id</returns>
		/// <remarks>Callers of this method will probably directly use the SqlSelectQuery, instead of going through the document, for reading the matching values</remarks>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Document60Entity entity)
		{
			// Both arguments are checked before any query object is created, so a null entity
			// fails here rather than later, when entity.Id is read.
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			// Selects every column with "*" so the row can be handed to FromReader. FromReader
			// accepts only rows of exactly 98 fields and reads them by ordinal, so the table's
			// physical column order has to match Columns.
			var q = proxy.CreateSelectQuery("*", this);
			// Only the key is taken from the entity and every other property is ignored, so an
			// entity holding just an Id is enough to look up a row. An Id of -1, which FromReader
			// gives a NULL docID, produces the filter docID = -1.
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return q;
		}

		#endregion

		#region Insert...

		/// <summary>Create a query to insert an item</summary>
		/// <param name="proxy">Proxy that will be used to build the query</param>
		/// <param name="entity">Entity that represents the item to insert</param>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Document60Entity entity)
		{
			// Same null checks as the other builders: a null proxy or entity throws before any
			// query is made.
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateInsertQuery(this);
			// 98 is the table's column count, docID included; it only sizes the query and does not
			// limit the values added.
			q.FieldsCountHint = 98;

			// No AddField calls are made here, and the value list starts at Queue and skips docID,
			// so values are placed by position. With FirstIsSeed set, the 97 values below line up
			// with columns 1 to 97 of Columns. Inserting, removing or reordering a single line
			// shifts every following value into the wrong column.
			q.FirstIsSeed = true;

			// String columns pass a length (64 here). The Ascii or plain overload and the length
			// chosen for each column are repeated in GetInsertWithIdentityQuery and
			// CreateUpdateQuery, so a change to one column's size or string kind has to be made in
			// all three.
			q.AddValueAscii(entity.Queue, 64);
			// Value types such as this int go through AddValue with no length; the overload is
			// picked by the property's compile-time type.
			q.AddValue(entity.JobId);
			q.AddValueAscii(entity.JobKey, 50);
			q.AddValue(entity.Title, 255);
			q.AddValueAscii(entity.Domain, 64);
			q.AddValue(entity.User, 128);
			q.AddValue(entity.StationId, 128);
			q.AddValueAscii(entity.IpAddress, 50);
			q.AddValue(entity.Code, 255);
			// DateTime.MinValue stands for no date here: when DateSpooled equals it, NULL is
			// written instead of the value, and any other date is written as is.
			q.AddValueOrNULL(entity.DateSpooled, DateTime.MinValue);
			q.AddValue(entity.Sheets);
			q.AddValue(entity.Density);
			q.AddValue(entity.Saturation);
			q.AddValueAscii(entity.Media, 50);
			q.AddValue(entity.Surface);
			q.AddValue(entity.Size);
			// Same rule as DateSpooled: a DateOperation equal to DateTime.MinValue becomes NULL.
			q.AddValueOrNULL(entity.DateOperation, DateTime.MinValue);
			q.AddValue(entity.Printer, 255);
			q.AddValueAscii(entity.Status, 50);
			// Boolean flags are written as their value; FromReader reads this column back with a
			// default of false when it is NULL.
			q.AddValue(entity.IsPrinted);
			// TransactionId is nullable and is read back with GetFieldLongNullable, so a NULL in
			// the column comes back as null rather than 0.
			q.AddValue(entity.TransactionId);
			q.AddValue(entity.IsColor);
			q.AddValue(entity.Type, 64);
			q.AddValue(entity.CacheYear);
			q.AddValue(entity.CacheMonth);
			q.AddValue(entity.CacheDay);
			q.AddValue(entity.CacheHour);
			// Price, VirtualCost and RealCost (docCOST, docVCOST, docRCOST) are nullable doubles
			// in FromReader, unlike the page counts around them, which default to 0.
			q.AddValue(entity.Price);
			q.AddValue(entity.FullName, 128);
			q.AddValueAscii(entity.GroupId, 64);
			q.AddValueAscii(entity.ServerId, 64);
			q.AddValueAscii(entity.OperatingSystem, 50);
			q.AddValueAscii(entity.JobUid, 255);
			q.AddValue(entity.Destination, 255);
			q.AddValue(entity.ColorPages);
			q.AddValue(entity.LogicalPages);
			q.AddValue(entity.VirtualCost);
			q.AddValue(entity.IsDuplex);
			q.AddValue(entity.IsStapled);
			q.AddValue(entity.IsFolded);
			q.AddValue(entity.PaperType, 64);
			q.AddValue(entity.InputTray, 32);
			q.AddValueAscii(entity.Features, 255);
			q.AddValueAscii(entity.RedirectedFrom, 64);
			// DateUnblocked is nullable, so unlike DateSpooled and DateOperation it goes through
			// AddValue with no DateTime.MinValue sentinel.
			q.AddValue(entity.DateUnblocked);
			q.AddValue(entity.RealCost);
			q.AddValueAscii(entity.Filter, 64);
			q.AddValue(entity.IsEconomode);
			q.AddValue(entity.MovedFlag);
			q.AddValue(entity.PrintedPages);
			// QueueStatus has the shortest string length in the table, 16, which it shares with
			// SpoolerServerType.
			q.AddValueAscii(entity.QueueStatus, 16);
			q.AddValue(entity.QueueLoad);
			q.AddValue(entity.SourceId);
			q.AddValue(entity.NumCopies);
			q.AddValueAscii(entity.SpoolFormat, 20);
			q.AddValue(entity.SpoolerPages);
			q.AddValue(entity.SpoolerCopies);
			q.AddValue(entity.SpoolerNup);
			q.AddValue(entity.InIsColor);
			q.AddValue(entity.InSheets);
			q.AddValue(entity.InLogicalPages);
			q.AddValue(entity.InColorPages);
			q.AddValue(entity.InIsDuplex);
			q.AddValue(entity.InNumCopies);
			q.AddValue(entity.CutPagesColorCount);
			// The seven Time* values follow in order from TimeSpooling to TimePrinting, matching
			// ordinals 66 to 72, where FromReader reads them as nullable floats.
			q.AddValue(entity.TimeSpooling);
			q.AddValue(entity.TimeWaitParsing);
			q.AddValue(entity.TimeParsing);
			q.AddValue(entity.TimeAuthUser);
			q.AddValue(entity.TimeWaitUser);
			q.AddValue(entity.TimeWaitQueue);
			q.AddValue(entity.TimePrinting);
			q.AddValue(entity.Completed);
			q.AddValue(entity.Modified);
			q.AddValue(entity.PhysicalInput);
			q.AddValue(entity.PhysicalOutput);
			q.AddValue(entity.Saving);
			// TransfoProfile opens the block of spooler and actor strings at ordinals 78 to 93,
			// where the ASCII and plain overloads alternate from column to column.
			q.AddValueAscii(entity.TransfoProfile, 128);
			q.AddValueAscii(entity.SpoolerJobId, 64);
			q.AddValue(entity.SpoolerUserId, 128);
			q.AddValueAscii(entity.SpoolerServerId, 64);
			q.AddValueAscii(entity.SpoolerServerType, 16);
			q.AddValueAscii(entity.SpoolerServerVersion, 32);
			// SpoolerDate is nullable and, like DateUnblocked, is added without a MinValue
			// sentinel.
			q.AddValue(entity.SpoolerDate);
			q.AddValue(entity.SpoolerRetries);
			q.AddValueAscii(entity.ActorType, 32);
			q.AddValueAscii(entity.ActorVer, 32);
			q.AddValueAscii(entity.ActorOrigin, 32);
			q.AddValue(entity.ActorUserId, 128);
			q.AddValueAscii(entity.ActorTargetType, 32);
			q.AddValue(entity.ActorTargetInfo, 128);
			q.AddValue(entity.SourceType, 64);
			q.AddValue(entity.LocationId, 64);
			q.AddValue(entity.IsLarge);
			// Extra1 and Extra2 are strings added with no length argument, unlike every other
			// string column. Extra3 is a nullable float and is the 97th and last value, matching
			// ordinal 97.
			q.AddValue(entity.Extra1);
			q.AddValue(entity.Extra2);
			q.AddValue(entity.Extra3);

			// The query is only built here; running it is left to the caller.
			return q;
		}

		/// <summary>Create a query to insert an item and retrieve the Identity that was attributed by the database</summary>
		/// <param name="proxy">Proxy that will be used to build the query</param>
		/// <param name="entity">Entity that represents the item to insert</param>
		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Document60Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 98;

			// Unlike GetInsertQuery, every column, docID included, is named explicitly, so values
			// are matched to these 98 names. The n-th AddField call must pair with the n-th
			// AddValue call below.
			q.AddField(ColumnNameForPropertyId);
			q.AddField(ColumnNameForPropertyQueue);
			q.AddField(ColumnNameForPropertyJobId);
			q.AddField(ColumnNameForPropertyJobKey);
			q.AddField(ColumnNameForPropertyTitle);
			q.AddField(ColumnNameForPropertyDomain);
			q.AddField(ColumnNameForPropertyUser);
			q.AddField(ColumnNameForPropertyStationId);
			q.AddField(ColumnNameForPropertyIpAddress);
			q.AddField(ColumnNameForPropertyCode);
			q.AddField(ColumnNameForPropertyDateSpooled);
			q.AddField(ColumnNameForPropertySheets);
			q.AddField(ColumnNameForPropertyDensity);
			q.AddField(ColumnNameForPropertySaturation);
			q.AddField(ColumnNameForPropertyMedia);
			q.AddField(ColumnNameForPropertySurface);
			q.AddField(ColumnNameForPropertySize);
			q.AddField(ColumnNameForPropertyDateOperation);
			q.AddField(ColumnNameForPropertyPrinter);
			q.AddField(ColumnNameForPropertyStatus);
			q.AddField(ColumnNameForPropertyIsPrinted);
			q.AddField(ColumnNameForPropertyTransactionId);
			q.AddField(ColumnNameForPropertyIsColor);
			q.AddField(ColumnNameForPropertyType);
			q.AddField(ColumnNameForPropertyCacheYear);
			q.AddField(ColumnNameForPropertyCacheMonth);
			q.AddField(ColumnNameForPropertyCacheDay);
			q.AddField(ColumnNameForPropertyCacheHour);
			q.AddField(ColumnNameForPropertyPrice);
			q.AddField(ColumnNameForPropertyFullName);
			q.AddField(ColumnNameForPropertyGroupId);
			q.AddField(ColumnNameForPropertyServerId);
			q.AddField(ColumnNameForPropertyOperatingSystem);
			q.AddField(ColumnNameForPropertyJobUid);
			q.AddField(ColumnNameForPropertyDestination);
			q.AddField(ColumnNameForPropertyColorPages);
			q.AddField(ColumnNameForPropertyLogicalPages);
			q.AddField(ColumnNameForPropertyVirtualCost);
			q.AddField(ColumnNameForPropertyIsDuplex);
			q.AddField(ColumnNameForPropertyIsStapled);
			q.AddField(ColumnNameForPropertyIsFolded);
			q.AddField(ColumnNameForPropertyPaperType);
			q.AddField(ColumnNameForPropertyInputTray);
			q.AddField(ColumnNameForPropertyFeatures);
			q.AddField(ColumnNameForPropertyRedirectedFrom);
			q.AddField(ColumnNameForPropertyDateUnblocked);
			q.AddField(ColumnNameForPropertyRealCost);
			q.AddField(ColumnNameForPropertyFilter);
			q.AddField(ColumnNameForPropertyIsEconomode);
			q.AddField(ColumnNameForPropertyMovedFlag);
			q.AddField(ColumnNameForPropertyPrintedPages);
			q.AddField(ColumnNameForPropertyQueueStatus);
			q.AddField(ColumnNameForPropertyQueueLoad);
			q.AddField(ColumnNameForPropertySourceId);
			q.AddField(ColumnNameForPropertyNumCopies);
			q.AddField(ColumnNameForPropertySpoolFormat);
			q.AddField(ColumnNameForPropertySpoolerPages);
			q.AddField(ColumnNameForPropertySpoolerCopies);
			q.AddField(ColumnNameForPropertySpoolerNup);
			q.AddField(ColumnNameForPropertyInIsColor);
			q.AddField(ColumnNameForPropertyInSheets);
			q.AddField(ColumnNameForPropertyInLogicalPages);
			q.AddField(ColumnNameForPropertyInColorPages);
			q.AddField(ColumnNameForPropertyInIsDuplex);
			q.AddField(ColumnNameForPropertyInNumCopies);
			q.AddField(ColumnNameForPropertyCutPagesColorCount);
			q.AddField(ColumnNameForPropertyTimeSpooling);
			q.AddField(ColumnNameForPropertyTimeWaitParsing);
			q.AddField(ColumnNameForPropertyTimeParsing);
			q.AddField(ColumnNameForPropertyTimeAuthUser);
			q.AddField(ColumnNameForPropertyTimeWaitUser);
			q.AddField(ColumnNameForPropertyTimeWaitQueue);
			q.AddField(ColumnNameForPropertyTimePrinting);
			q.AddField(ColumnNameForPropertyCompleted);
			q.AddField(ColumnNameForPropertyModified);
			q.AddField(ColumnNameForPropertyPhysicalInput);
			q.AddField(ColumnNameForPropertyPhysicalOutput);
			q.AddField(ColumnNameForPropertySaving);
			q.AddField(ColumnNameForPropertyTransfoProfile);
			q.AddField(ColumnNameForPropertySpoolerJobId);
			q.AddField(ColumnNameForPropertySpoolerUserId);
			q.AddField(ColumnNameForPropertySpoolerServerId);
			q.AddField(ColumnNameForPropertySpoolerServerType);
			q.AddField(ColumnNameForPropertySpoolerServerVersion);
			q.AddField(ColumnNameForPropertySpoolerDate);
			q.AddField(ColumnNameForPropertySpoolerRetries);
			q.AddField(ColumnNameForPropertyActorType);
			q.AddField(ColumnNameForPropertyActorVer);
			q.AddField(ColumnNameForPropertyActorOrigin);
			q.AddField(ColumnNameForPropertyActorUserId);
			q.AddField(ColumnNameForPropertyActorTargetType);
			q.AddField(ColumnNameForPropertyActorTargetInfo);
			q.AddField(ColumnNameForPropertySourceType);
			q.AddField(ColumnNameForPropertyLocationId);
			q.AddField(ColumnNameForPropertyIsLarge);
			q.AddField(ColumnNameForPropertyExtra1);
			q.AddField(ColumnNameForPropertyExtra2);
			// Extra3 closes the field list at 98 names, one for each entry of Columns and in the
			// same order.
			q.AddField(ColumnNameForPropertyExtra3);
			// -1 is the marker for an entity without an id, the same default FromReader uses for a
			// NULL docID. An Id of -1 sends NULL for docID, while an Id of 42 sends 42.
			q.AddValueOrNULL(entity.Id, -1L);
			// From here on, the values repeat GetInsertQuery one for one, with the same overloads,
			// lengths and DateTime.MinValue handling.
			q.AddValueAscii(entity.Queue, 64);
			q.AddValue(entity.JobId);
			q.AddValueAscii(entity.JobKey, 50);
			q.AddValue(entity.Title, 255);
			q.AddValueAscii(entity.Domain, 64);
			q.AddValue(entity.User, 128);
			q.AddValue(entity.StationId, 128);
			q.AddValueAscii(entity.IpAddress, 50);
			q.AddValue(entity.Code, 255);
			q.AddValueOrNULL(entity.DateSpooled, DateTime.MinValue);
			q.AddValue(entity.Sheets);
			q.AddValue(entity.Density);
			q.AddValue(entity.Saturation);
			q.AddValueAscii(entity.Media, 50);
			q.AddValue(entity.Surface);
			q.AddValue(entity.Size);
			q.AddValueOrNULL(entity.DateOperation, DateTime.MinValue);
			q.AddValue(entity.Printer, 255);
			q.AddValueAscii(entity.Status, 50);
			q.AddValue(entity.IsPrinted);
			q.AddValue(entity.TransactionId);
			q.AddValue(entity.IsColor);
			q.AddValue(entity.Type, 64);
			q.AddValue(entity.CacheYear);
			q.AddValue(entity.CacheMonth);
			q.AddValue(entity.CacheDay);
			q.AddValue(entity.CacheHour);
			q.AddValue(entity.Price);
			q.AddValue(entity.FullName, 128);
			q.AddValueAscii(entity.GroupId, 64);
			q.AddValueAscii(entity.ServerId, 64);
			q.AddValueAscii(entity.OperatingSystem, 50);
			q.AddValueAscii(entity.JobUid, 255);
			q.AddValue(entity.Destination, 255);
			q.AddValue(entity.ColorPages);
			q.AddValue(entity.LogicalPages);
			q.AddValue(entity.VirtualCost);
			q.AddValue(entity.IsDuplex);
			q.AddValue(entity.IsStapled);
			q.AddValue(entity.IsFolded);
			q.AddValue(entity.PaperType, 64);
			q.AddValue(entity.InputTray, 32);
			q.AddValueAscii(entity.Features, 255);
			q.AddValueAscii(entity.RedirectedFrom, 64);
			q.AddValue(entity.DateUnblocked);
			q.AddValue(entity.RealCost);
			q.AddValueAscii(entity.Filter, 64);
			q.AddValue(entity.IsEconomode);
			q.AddValue(entity.MovedFlag);
			q.AddValue(entity.PrintedPages);
			q.AddValueAscii(entity.QueueStatus, 16);
			q.AddValue(entity.QueueLoad);
			q.AddValue(entity.SourceId);
			q.AddValue(entity.NumCopies);
			q.AddValueAscii(entity.SpoolFormat, 20);
			q.AddValue(entity.SpoolerPages);
			q.AddValue(entity.SpoolerCopies);
			q.AddValue(entity.SpoolerNup);
			q.AddValue(entity.InIsColor);
			q.AddValue(entity.InSheets);
			q.AddValue(entity.InLogicalPages);
			q.AddValue(entity.InColorPages);
			q.AddValue(entity.InIsDuplex);
			q.AddValue(entity.InNumCopies);
			q.AddValue(entity.CutPagesColorCount);
			q.AddValue(entity.TimeSpooling);
			q.AddValue(entity.TimeWaitParsing);
			q.AddValue(entity.TimeParsing);
			q.AddValue(entity.TimeAuthUser);
			q.AddValue(entity.TimeWaitUser);
			q.AddValue(entity.TimeWaitQueue);
			q.AddValue(entity.TimePrinting);
			q.AddValue(entity.Completed);
			q.AddValue(entity.Modified);
			q.AddValue(entity.PhysicalInput);
			q.AddValue(entity.PhysicalOutput);
			q.AddValue(entity.Saving);
			q.AddValueAscii(entity.TransfoProfile, 128);
			q.AddValueAscii(entity.SpoolerJobId, 64);
			q.AddValue(entity.SpoolerUserId, 128);
			q.AddValueAscii(entity.SpoolerServerId, 64);
			q.AddValueAscii(entity.SpoolerServerType, 16);
			q.AddValueAscii(entity.SpoolerServerVersion, 32);
			q.AddValue(entity.SpoolerDate);
			q.AddValue(entity.SpoolerRetries);
			q.AddValueAscii(entity.ActorType, 32);
			q.AddValueAscii(entity.ActorVer, 32);
			q.AddValueAscii(entity.ActorOrigin, 32);
			q.AddValue(entity.ActorUserId, 128);
			q.AddValueAscii(entity.ActorTargetType, 32);
			q.AddValue(entity.ActorTargetInfo, 128);
			q.AddValue(entity.SourceType, 64);
			q.AddValue(entity.LocationId, 64);
			q.AddValue(entity.IsLarge);
			q.AddValue(entity.Extra1);
			q.AddValue(entity.Extra2);
			// This is the 98th value. If the number of values and the number of AddField names
			// drifted apart, values would be paired with the wrong columns.
			q.AddValue(entity.Extra3);
			return q;
		}

		#endregion

		#region Update...

		/// <summary>Create a query to update all fields of an item to the database</summary>
		/// <param name="proxy">Proxy that will be used to build the query</param>
		/// <param name="entity">Entity that contains the field values of the item to update</param>
		/// <returns>A new query that will update all the fields of the matching row with the values of the supplied entity.</returns>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Document60Entity entity)
		{
			// Passing null as the previous state selects full mode in CreateUpdateQuery, so every
			// non-key column gets a SET clause whether or not it changed.
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Create a query to update modified fields of an item to the database</summary>
		/// <param name="proxy">Proxy that will be used to build the query</param>
		/// <param name="entity">Entity that contains the field values of the item to update</param>
		/// <param name="previousState">Entity that was used to load the initial state of the item</param>
		/// <remarks>Callers of this method will probably directly use the SqlUpdateQuery, instead of going through the document, for reading the matching values</remarks>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Document60Entity entity, Document60Entity previousState)
		{
			// previousState is required because a null here would turn the diff into a full update
			// of every column.
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		// Builds the UPDATE for both public update methods. When before is null, each of the 97
		// non-key columns is set. Otherwise each property is compared with its value in before and
		// only the differing columns are set. docID is never set; it appears only in the WHERE
		// clause.
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Document60Entity entity, Document60Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateUpdateQuery(this);

			// full is decided once from before. Inside each check, full short-circuits the
			// comparison, so before is never dereferenced when it is null.
			bool full = before == null;
			// This is only a capacity hint, 98 in full mode and 24 for a diff; the real number of
			// SET clauses is whatever the checks below add.
			q.ValuesCountHint = full ? 98 : 24;

			// Strings compare by value with !=, and null differs from any non-null string. If
			// before.Queue and entity.Queue are both "A", nothing is added; "A" against null sets
			// the column.
			if (full || entity.Queue != before.Queue)
			{
				q.AddSetValueAscii(ColumnNameForPropertyQueue, entity.Queue, 64);
			}
			if (full || entity.JobId != before.JobId)
			{
				q.AddSetValue(ColumnNameForPropertyJobId, entity.JobId);
			}
			if (full || entity.JobKey != before.JobKey)
			{
				q.AddSetValueAscii(ColumnNameForPropertyJobKey, entity.JobKey, 50);
			}
			if (full || entity.Title != before.Title)
			{
				q.AddSetValue(ColumnNameForPropertyTitle, entity.Title, 255);
			}
			if (full || entity.Domain != before.Domain)
			{
				q.AddSetValueAscii(ColumnNameForPropertyDomain, entity.Domain, 64);
			}
			if (full || entity.User != before.User)
			{
				q.AddSetValue(ColumnNameForPropertyUser, entity.User, 128);
			}
			if (full || entity.StationId != before.StationId)
			{
				q.AddSetValue(ColumnNameForPropertyStationId, entity.StationId, 128);
			}
			if (full || entity.IpAddress != before.IpAddress)
			{
				q.AddSetValueAscii(ColumnNameForPropertyIpAddress, entity.IpAddress, 50);
			}
			if (full || entity.Code != before.Code)
			{
				q.AddSetValue(ColumnNameForPropertyCode, entity.Code, 255);
			}
			// Dates compare by value, so a DateSpooled that differs by a single tick still
			// produces a SET clause.
			if (full || entity.DateSpooled != before.DateSpooled)
			{
				q.AddSetValue(ColumnNameForPropertyDateSpooled, entity.DateSpooled);
			}
			// Non-nullable numbers compare by value: Sheets of 3 before and 5 after adds docPAGES
			// = 5.
			if (full || entity.Sheets != before.Sheets)
			{
				q.AddSetValue(ColumnNameForPropertySheets, entity.Sheets);
			}
			// Density is nullable. Null against null counts as equal and is skipped, while null
			// against 0 counts as a change.
			if (full || entity.Density != before.Density)
			{
				q.AddSetValue(ColumnNameForPropertyDensity, entity.Density);
			}
			if (full || entity.Saturation != before.Saturation)
			{
				q.AddSetValue(ColumnNameForPropertySaturation, entity.Saturation);
			}
			if (full || entity.Media != before.Media)
			{
				q.AddSetValueAscii(ColumnNameForPropertyMedia, entity.Media, 50);
			}
			if (full || entity.Surface != before.Surface)
			{
				q.AddSetValue(ColumnNameForPropertySurface, entity.Surface);
			}
			if (full || entity.Size != before.Size)
			{
				q.AddSetValue(ColumnNameForPropertySize, entity.Size);
			}
			if (full || entity.DateOperation != before.DateOperation)
			{
				q.AddSetValue(ColumnNameForPropertyDateOperation, entity.DateOperation);
			}
			if (full || entity.Printer != before.Printer)
			{
				q.AddSetValue(ColumnNameForPropertyPrinter, entity.Printer, 255);
			}
			if (full || entity.Status != before.Status)
			{
				q.AddSetValueAscii(ColumnNameForPropertyStatus, entity.Status, 50);
			}
			if (full || entity.IsPrinted != before.IsPrinted)
			{
				q.AddSetValue(ColumnNameForPropertyIsPrinted, entity.IsPrinted);
			}
			if (full || entity.TransactionId != before.TransactionId)
			{
				q.AddSetValue(ColumnNameForPropertyTransactionId, entity.TransactionId);
			}
			if (full || entity.IsColor != before.IsColor)
			{
				q.AddSetValue(ColumnNameForPropertyIsColor, entity.IsColor);
			}
			if (full || entity.Type != before.Type)
			{
				q.AddSetValue(ColumnNameForPropertyType, entity.Type, 64);
			}
			if (full || entity.CacheYear != before.CacheYear)
			{
				q.AddSetValue(ColumnNameForPropertyCacheYear, entity.CacheYear);
			}
			if (full || entity.CacheMonth != before.CacheMonth)
			{
				q.AddSetValue(ColumnNameForPropertyCacheMonth, entity.CacheMonth);
			}
			if (full || entity.CacheDay != before.CacheDay)
			{
				q.AddSetValue(ColumnNameForPropertyCacheDay, entity.CacheDay);
			}
			if (full || entity.CacheHour != before.CacheHour)
			{
				q.AddSetValue(ColumnNameForPropertyCacheHour, entity.CacheHour);
			}
			// Price is a nullable double, and != compares exactly. So 0.1 + 0.2 and 0.3 count as
			// different, and a NaN price differs from itself and is written on every diff.
			if (full || entity.Price != before.Price)
			{
				q.AddSetValue(ColumnNameForPropertyPrice, entity.Price);
			}
			if (full || entity.FullName != before.FullName)
			{
				q.AddSetValue(ColumnNameForPropertyFullName, entity.FullName, 128);
			}
			if (full || entity.GroupId != before.GroupId)
			{
				q.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64);
			}
			if (full || entity.ServerId != before.ServerId)
			{
				q.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			}
			if (full || entity.OperatingSystem != before.OperatingSystem)
			{
				q.AddSetValueAscii(ColumnNameForPropertyOperatingSystem, entity.OperatingSystem, 50);
			}
			if (full || entity.JobUid != before.JobUid)
			{
				q.AddSetValueAscii(ColumnNameForPropertyJobUid, entity.JobUid, 255);
			}
			if (full || entity.Destination != before.Destination)
			{
				q.AddSetValue(ColumnNameForPropertyDestination, entity.Destination, 255);
			}
			if (full || entity.ColorPages != before.ColorPages)
			{
				q.AddSetValue(ColumnNameForPropertyColorPages, entity.ColorPages);
			}
			if (full || entity.LogicalPages != before.LogicalPages)
			{
				q.AddSetValue(ColumnNameForPropertyLogicalPages, entity.LogicalPages);
			}
			if (full || entity.VirtualCost != before.VirtualCost)
			{
				q.AddSetValue(ColumnNameForPropertyVirtualCost, entity.VirtualCost);
			}
			if (full || entity.IsDuplex != before.IsDuplex)
			{
				q.AddSetValue(ColumnNameForPropertyIsDuplex, entity.IsDuplex);
			}
			if (full || entity.IsStapled != before.IsStapled)
			{
				q.AddSetValue(ColumnNameForPropertyIsStapled, entity.IsStapled);
			}
			if (full || entity.IsFolded != before.IsFolded)
			{
				q.AddSetValue(ColumnNameForPropertyIsFolded, entity.IsFolded);
			}
			if (full || entity.PaperType != before.PaperType)
			{
				q.AddSetValue(ColumnNameForPropertyPaperType, entity.PaperType, 64);
			}
			if (full || entity.InputTray != before.InputTray)
			{
				q.AddSetValue(ColumnNameForPropertyInputTray, entity.InputTray, 32);
			}
			if (full || entity.Features != before.Features)
			{
				q.AddSetValueAscii(ColumnNameForPropertyFeatures, entity.Features, 255);
			}
			if (full || entity.RedirectedFrom != before.RedirectedFrom)
			{
				q.AddSetValueAscii(ColumnNameForPropertyRedirectedFrom, entity.RedirectedFrom, 64);
			}
			// DateUnblocked is a nullable date; going from null to a date, or back to null, counts
			// as a change.
			if (full || entity.DateUnblocked != before.DateUnblocked)
			{
				q.AddSetValue(ColumnNameForPropertyDateUnblocked, entity.DateUnblocked);
			}
			if (full || entity.RealCost != before.RealCost)
			{
				q.AddSetValue(ColumnNameForPropertyRealCost, entity.RealCost);
			}
			if (full || entity.Filter != before.Filter)
			{
				q.AddSetValueAscii(ColumnNameForPropertyFilter, entity.Filter, 64);
			}
			if (full || entity.IsEconomode != before.IsEconomode)
			{
				q.AddSetValue(ColumnNameForPropertyIsEconomode, entity.IsEconomode);
			}
			if (full || entity.MovedFlag != before.MovedFlag)
			{
				q.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}
			if (full || entity.PrintedPages != before.PrintedPages)
			{
				q.AddSetValue(ColumnNameForPropertyPrintedPages, entity.PrintedPages);
			}
			if (full || entity.QueueStatus != before.QueueStatus)
			{
				q.AddSetValueAscii(ColumnNameForPropertyQueueStatus, entity.QueueStatus, 16);
			}
			if (full || entity.QueueLoad != before.QueueLoad)
			{
				q.AddSetValue(ColumnNameForPropertyQueueLoad, entity.QueueLoad);
			}
			if (full || entity.SourceId != before.SourceId)
			{
				q.AddSetValue(ColumnNameForPropertySourceId, entity.SourceId);
			}
			if (full || entity.NumCopies != before.NumCopies)
			{
				q.AddSetValue(ColumnNameForPropertyNumCopies, entity.NumCopies);
			}
			if (full || entity.SpoolFormat != before.SpoolFormat)
			{
				q.AddSetValueAscii(ColumnNameForPropertySpoolFormat, entity.SpoolFormat, 20);
			}
			if (full || entity.SpoolerPages != before.SpoolerPages)
			{
				q.AddSetValue(ColumnNameForPropertySpoolerPages, entity.SpoolerPages);
			}
			if (full || entity.SpoolerCopies != before.SpoolerCopies)
			{
				q.AddSetValue(ColumnNameForPropertySpoolerCopies, entity.SpoolerCopies);
			}
			if (full || entity.SpoolerNup != before.SpoolerNup)
			{
				q.AddSetValue(ColumnNameForPropertySpoolerNup, entity.SpoolerNup);
			}
			if (full || entity.InIsColor != before.InIsColor)
			{
				q.AddSetValue(ColumnNameForPropertyInIsColor, entity.InIsColor);
			}
			if (full || entity.InSheets != before.InSheets)
			{
				q.AddSetValue(ColumnNameForPropertyInSheets, entity.InSheets);
			}
			if (full || entity.InLogicalPages != before.InLogicalPages)
			{
				q.AddSetValue(ColumnNameForPropertyInLogicalPages, entity.InLogicalPages);
			}
			if (full || entity.InColorPages != before.InColorPages)
			{
				q.AddSetValue(ColumnNameForPropertyInColorPages, entity.InColorPages);
			}
			if (full || entity.InIsDuplex != before.InIsDuplex)
			{
				q.AddSetValue(ColumnNameForPropertyInIsDuplex, entity.InIsDuplex);
			}
			if (full || entity.InNumCopies != before.InNumCopies)
			{
				q.AddSetValue(ColumnNameForPropertyInNumCopies, entity.InNumCopies);
			}
			if (full || entity.CutPagesColorCount != before.CutPagesColorCount)
			{
				q.AddSetValue(ColumnNameForPropertyCutPagesColorCount, entity.CutPagesColorCount);
			}
			// The Time* floats compare exactly, like the doubles above.
			if (full || entity.TimeSpooling != before.TimeSpooling)
			{
				q.AddSetValue(ColumnNameForPropertyTimeSpooling, entity.TimeSpooling);
			}
			if (full || entity.TimeWaitParsing != before.TimeWaitParsing)
			{
				q.AddSetValue(ColumnNameForPropertyTimeWaitParsing, entity.TimeWaitParsing);
			}
			if (full || entity.TimeParsing != before.TimeParsing)
			{
				q.AddSetValue(ColumnNameForPropertyTimeParsing, entity.TimeParsing);
			}
			if (full || entity.TimeAuthUser != before.TimeAuthUser)
			{
				q.AddSetValue(ColumnNameForPropertyTimeAuthUser, entity.TimeAuthUser);
			}
			if (full || entity.TimeWaitUser != before.TimeWaitUser)
			{
				q.AddSetValue(ColumnNameForPropertyTimeWaitUser, entity.TimeWaitUser);
			}
			if (full || entity.TimeWaitQueue != before.TimeWaitQueue)
			{
				q.AddSetValue(ColumnNameForPropertyTimeWaitQueue, entity.TimeWaitQueue);
			}
			if (full || entity.TimePrinting != before.TimePrinting)
			{
				q.AddSetValue(ColumnNameForPropertyTimePrinting, entity.TimePrinting);
			}
			if (full || entity.Completed != before.Completed)
			{
				q.AddSetValue(ColumnNameForPropertyCompleted, entity.Completed);
			}
			if (full || entity.Modified != before.Modified)
			{
				q.AddSetValue(ColumnNameForPropertyModified, entity.Modified);
			}
			if (full || entity.PhysicalInput != before.PhysicalInput)
			{
				q.AddSetValue(ColumnNameForPropertyPhysicalInput, entity.PhysicalInput);
			}
			if (full || entity.PhysicalOutput != before.PhysicalOutput)
			{
				q.AddSetValue(ColumnNameForPropertyPhysicalOutput, entity.PhysicalOutput);
			}
			if (full || entity.Saving != before.Saving)
			{
				q.AddSetValue(ColumnNameForPropertySaving, entity.Saving);
			}
			if (full || entity.TransfoProfile != before.TransfoProfile)
			{
				q.AddSetValueAscii(ColumnNameForPropertyTransfoProfile, entity.TransfoProfile, 128);
			}
			if (full || entity.SpoolerJobId != before.SpoolerJobId)
			{
				q.AddSetValueAscii(ColumnNameForPropertySpoolerJobId, entity.SpoolerJobId, 64);
			}
			if (full || entity.SpoolerUserId != before.SpoolerUserId)
			{
				q.AddSetValue(ColumnNameForPropertySpoolerUserId, entity.SpoolerUserId, 128);
			}
			if (full || entity.SpoolerServerId != before.SpoolerServerId)
			{
				q.AddSetValueAscii(ColumnNameForPropertySpoolerServerId, entity.SpoolerServerId, 64);
			}
			if (full || entity.SpoolerServerType != before.SpoolerServerType)
			{
				q.AddSetValueAscii(ColumnNameForPropertySpoolerServerType, entity.SpoolerServerType, 16);
			}
			if (full || entity.SpoolerServerVersion != before.SpoolerServerVersion)
			{
				q.AddSetValueAscii(ColumnNameForPropertySpoolerServerVersion, entity.SpoolerServerVersion, 32);
			}
			if (full || entity.SpoolerDate != before.SpoolerDate)
			{
				q.AddSetValue(ColumnNameForPropertySpoolerDate, entity.SpoolerDate);
			}
			if (full || entity.SpoolerRetries != before.SpoolerRetries)
			{
				q.AddSetValue(ColumnNameForPropertySpoolerRetries, entity.SpoolerRetries);
			}
			if (full || entity.ActorType != before.ActorType)
			{
				q.AddSetValueAscii(ColumnNameForPropertyActorType, entity.ActorType, 32);
			}
			if (full || entity.ActorVer != before.ActorVer)
			{
				q.AddSetValueAscii(ColumnNameForPropertyActorVer, entity.ActorVer, 32);
			}
			if (full || entity.ActorOrigin != before.ActorOrigin)
			{
				q.AddSetValueAscii(ColumnNameForPropertyActorOrigin, entity.ActorOrigin, 32);
			}
			if (full || entity.ActorUserId != before.ActorUserId)
			{
				q.AddSetValue(ColumnNameForPropertyActorUserId, entity.ActorUserId, 128);
			}
			if (full || entity.ActorTargetType != before.ActorTargetType)
			{
				q.AddSetValueAscii(ColumnNameForPropertyActorTargetType, entity.ActorTargetType, 32);
			}
			if (full || entity.ActorTargetInfo != before.ActorTargetInfo)
			{
				q.AddSetValue(ColumnNameForPropertyActorTargetInfo, entity.ActorTargetInfo, 128);
			}
			if (full || entity.SourceType != before.SourceType)
			{
				q.AddSetValue(ColumnNameForPropertySourceType, entity.SourceType, 64);
			}
			if (full || entity.LocationId != before.LocationId)
			{
				q.AddSetValue(ColumnNameForPropertyLocationId, entity.LocationId, 64);
			}
			if (full || entity.IsLarge != before.IsLarge)
			{
				q.AddSetValue(ColumnNameForPropertyIsLarge, entity.IsLarge);
			}
			if (full || entity.Extra1 != before.Extra1)
			{
				q.AddSetValue(ColumnNameForPropertyExtra1, entity.Extra1);
			}
			if (full || entity.Extra2 != before.Extra2)
			{
				q.AddSetValue(ColumnNameForPropertyExtra2, entity.Extra2);
			}
			// Extra3 is a nullable float compared exactly. With this check, every non-key column
			// in Columns has been visited exactly once.
			if (full || entity.Extra3 != before.Extra3)
			{
				q.AddSetValue(ColumnNameForPropertyExtra3, entity.Extra3);
			}

			// A diff with no changed columns returns null instead of an UPDATE with an empty SET
			// list, so callers of GetUpdateModifiedFieldsQuery must treat null as nothing to
			// write. Full mode always adds 97 values, so it never returns null here.
			if (!q.HasValues)
				return null;

			// This key check runs only after at least one column has differed. When Id is the only
			// difference, HasValues is false and the method has already returned null. For
			// example, before.Id 10 and entity.Id 11 with a changed Title throws here. In full
			// mode, before is null and the check is skipped.
			if (before != null && entity.Id != before.Id)
			{
				throw new InvalidOperationException("Cannot update entity Document because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			}

			// The row is chosen by the entity's own Id; in full mode nothing ties that Id to a
			// previous state.
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return q;
		}

		#endregion

		#region Select...

		/// <summary>Loads an entity from the current position of a Data Reader</summary>
		/// <param name="reader">Open Data Reader that will be read from its current position. The reader will not be closed at the end.
		/// Caller is therefore responsible for positionning the reader on a valid row, and is also responsible for closing it afterward.
		/// If the entity is family-based, the reader MUST be positionned on the row matching the correct entity type. The type of the resulting entity will depend of the value of its "Type" discriminator column.</param>
		/// <returns>Entity filled with the values of the current row. The reader is NOT advanced to the next row.</returns>
		public override Document60Entity LoadItem(DbDataReader reader)
		{
			// Delegates to the static FromReader, which also serves callers that have no table
			// instance; the reader is neither advanced nor closed.
			return FromReader(reader);
		}

		/// <summary>Loads an entity from the current position of a Data Reader</summary>
		/// <param name="reader">Open Data Reader that will be read from its current position. The reader will not be closed at the end.
		/// Caller is therefore responsible for positionning the reader on a valid row, and is also responsible for closing it afterward.
		/// If the entity is family-based, the reader MUST be positionned on the row matching the correct entity type. The type of the resulting entity will depend of the value of its "Type" discriminator column.</param>
		/// <returns>Entity filled with the values of the current row. The reader is NOT advanced to the next row.</returns>
		public static Document60Entity FromReader([NotNull] DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");

			// The row must have exactly 98 fields, as a "*" select on this table returns. A query
			// listing only some columns, or a join that adds columns, throws here before any value
			// is read, because every field below is read by a fixed ordinal.
			if (reader.FieldCount != 98) throw new ArgumentException("Expecting 98 fields (got " + reader.FieldCount + "). Check that you are reading from a Document table, and that the Database version is correct", "reader");

			// A new entity is filled on each call; nothing is kept between rows.
			var item = new Document60Entity();
			// A NULL docID becomes -1, the same marker that GetInsertWithIdentityQuery turns back
			// into NULL.
			item.Id = reader.GetFieldLong(0, -1L);
			item.Queue = reader.GetFieldString(1);
			// Non-nullable ints take 0 when the column is NULL, so after loading a NULL cannot be
			// told apart from a stored 0. Nullable properties use the *Nullable getters and keep
			// null.
			item.JobId = reader.GetFieldInt(2, 0);
			item.JobKey = reader.GetFieldString(3);
			item.Title = reader.GetFieldString(4);
			item.Domain = reader.GetFieldString(5);
			item.User = reader.GetFieldString(6);
			item.StationId = reader.GetFieldString(7);
			item.IpAddress = reader.GetFieldString(8);
			item.Code = reader.GetFieldString(9);
			// DateSpooled and DateOperation use the non-nullable date getter, while DateUnblocked
			// and SpoolerDate use GetFieldDateNullable.
			item.DateSpooled = reader.GetFieldDate(10);
			item.Sheets = reader.GetFieldInt(11, 0);
			item.Density = reader.GetFieldIntNullable(12);
			item.Saturation = reader.GetFieldIntNullable(13);
			item.Media = reader.GetFieldString(14);
			// Surface defaults to 0 for NULL, while Size at the next ordinal stays null.
			item.Surface = reader.GetFieldLong(15, 0);
			item.Size = reader.GetFieldLongNullable(16);
			item.DateOperation = reader.GetFieldDate(17);
			item.Printer = reader.GetFieldString(18);
			item.Status = reader.GetFieldString(19);
			// Flags typed as plain bool default to false for NULL. Every flag from InIsColor at
			// ordinal 59 onward is nullable and keeps null.
			item.IsPrinted = reader.GetFieldBool(20, false);
			item.TransactionId = reader.GetFieldLongNullable(21);
			item.IsColor = reader.GetFieldBool(22, false);
			item.Type = reader.GetFieldString(23);
			item.CacheYear = reader.GetFieldInt(24, 0);
			item.CacheMonth = reader.GetFieldInt(25, 0);
			item.CacheDay = reader.GetFieldInt(26, 0);
			item.CacheHour = reader.GetFieldInt(27, 0);
			// The cost columns are nullable doubles: docCOST here, docVCOST at ordinal 37 and
			// docRCOST at 46.
			item.Price = reader.GetFieldDoubleNullable(28);
			item.FullName = reader.GetFieldString(29);
			item.GroupId = reader.GetFieldString(30);
			item.ServerId = reader.GetFieldString(31);
			item.OperatingSystem = reader.GetFieldString(32);
			item.JobUid = reader.GetFieldString(33);
			item.Destination = reader.GetFieldString(34);
			item.ColorPages = reader.GetFieldInt(35, 0);
			item.LogicalPages = reader.GetFieldInt(36, 0);
			item.VirtualCost = reader.GetFieldDoubleNullable(37);
			item.IsDuplex = reader.GetFieldBool(38, false);
			item.IsStapled = reader.GetFieldBool(39, false);
			item.IsFolded = reader.GetFieldBool(40, false);
			item.PaperType = reader.GetFieldString(41);
			item.InputTray = reader.GetFieldString(42);
			item.Features = reader.GetFieldString(43);
			item.RedirectedFrom = reader.GetFieldString(44);
			item.DateUnblocked = reader.GetFieldDateNullable(45);
			item.RealCost = reader.GetFieldDoubleNullable(46);
			item.Filter = reader.GetFieldString(47);
			item.IsEconomode = reader.GetFieldBool(48, false);
			item.MovedFlag = reader.GetFieldIntNullable(49);
			item.PrintedPages = reader.GetFieldInt(50, 0);
			item.QueueStatus = reader.GetFieldString(51);
			item.QueueLoad = reader.GetFieldIntNullable(52);
			item.SourceId = reader.GetFieldLongNullable(53);
			item.NumCopies = reader.GetFieldInt(54, 0);
			item.SpoolFormat = reader.GetFieldString(55);
			item.SpoolerPages = reader.GetFieldIntNullable(56);
			item.SpoolerCopies = reader.GetFieldIntNullable(57);
			item.SpoolerNup = reader.GetFieldIntNullable(58);
			item.InIsColor = reader.GetFieldBoolNullable(59);
			item.InSheets = reader.GetFieldIntNullable(60);
			item.InLogicalPages = reader.GetFieldIntNullable(61);
			item.InColorPages = reader.GetFieldIntNullable(62);
			item.InIsDuplex = reader.GetFieldBoolNullable(63);
			item.InNumCopies = reader.GetFieldIntNullable(64);
			item.CutPagesColorCount = reader.GetFieldIntNullable(65);
			// The timings at ordinals 66 to 72 are nullable floats.
			item.TimeSpooling = reader.GetFieldFloatNullable(66);
			item.TimeWaitParsing = reader.GetFieldFloatNullable(67);
			item.TimeParsing = reader.GetFieldFloatNullable(68);
			item.TimeAuthUser = reader.GetFieldFloatNullable(69);
			item.TimeWaitUser = reader.GetFieldFloatNullable(70);
			item.TimeWaitQueue = reader.GetFieldFloatNullable(71);
			item.TimePrinting = reader.GetFieldFloatNullable(72);
			item.Completed = reader.GetFieldBoolNullable(73);
			item.Modified = reader.GetFieldIntNullable(74);
			item.PhysicalInput = reader.GetFieldBoolNullable(75);
			item.PhysicalOutput = reader.GetFieldBoolNullable(76);
			item.Saving = reader.GetFieldBoolNullable(77);
			item.TransfoProfile = reader.GetFieldString(78);
			item.SpoolerJobId = reader.GetFieldString(79);
			item.SpoolerUserId = reader.GetFieldString(80);
			item.SpoolerServerId = reader.GetFieldString(81);
			item.SpoolerServerType = reader.GetFieldString(82);
			item.SpoolerServerVersion = reader.GetFieldString(83);
			item.SpoolerDate = reader.GetFieldDateNullable(84);
			item.SpoolerRetries = reader.GetFieldIntNullable(85);
			item.ActorType = reader.GetFieldString(86);
			item.ActorVer = reader.GetFieldString(87);
			item.ActorOrigin = reader.GetFieldString(88);
			item.ActorUserId = reader.GetFieldString(89);
			item.ActorTargetType = reader.GetFieldString(90);
			item.ActorTargetInfo = reader.GetFieldString(91);
			item.SourceType = reader.GetFieldString(92);
			item.LocationId = reader.GetFieldString(93);
			item.IsLarge = reader.GetFieldBoolNullable(94);
			item.Extra1 = reader.GetFieldString(95);
			item.Extra2 = reader.GetFieldString(96);
			// Ordinal 97 is the last valid index, given the 98-field check above.
			item.Extra3 = reader.GetFieldFloatNullable(97);
			return item;
		}

		#endregion

		#region Columns...

		// Each constant holds the database column for one entity property. Its text must match the
		// entry at the same position in Columns and in SerializedSchema, and the GetColumnIndex
		// switch uses these constants as its cases.
		public const string ColumnNameForPropertyId = "docID";
		public const string ColumnNameForPropertyQueue = "docQUEUE";
		public const string ColumnNameForPropertyJobId = "docJOBID";
		public const string ColumnNameForPropertyJobKey = "docKEY";
		public const string ColumnNameForPropertyTitle = "docTITLE";
		public const string ColumnNameForPropertyDomain = "docDOMAIN";
		public const string ColumnNameForPropertyUser = "docUSER";
		// Property and column names differ here and in several places below: StationId maps to
		// docSTATION and IpAddress to docSTATIONIP.
		public const string ColumnNameForPropertyStationId = "docSTATION";
		public const string ColumnNameForPropertyIpAddress = "docSTATIONIP";
		public const string ColumnNameForPropertyCode = "docCODE";
		public const string ColumnNameForPropertyDateSpooled = "docDATESPOOLED";
		// Sheets is stored in docPAGES. Separate columns hold logical pages (docLPAGES), color
		// pages (docCPAGES) and printed pages (docPPAGES).
		public const string ColumnNameForPropertySheets = "docPAGES";
		public const string ColumnNameForPropertyDensity = "docDENSITY";
		public const string ColumnNameForPropertySaturation = "docSATURATION";
		public const string ColumnNameForPropertyMedia = "docMEDIA";
		public const string ColumnNameForPropertySurface = "docSURFACE";
		public const string ColumnNameForPropertySize = "docSIZE";
		public const string ColumnNameForPropertyDateOperation = "docDATEOPERATION";
		public const string ColumnNameForPropertyPrinter = "docPRINTER";
		public const string ColumnNameForPropertyStatus = "docSTATUS";
		public const string ColumnNameForPropertyIsPrinted = "docPRINTED";
		public const string ColumnNameForPropertyTransactionId = "docTRANSACTION";
		public const string ColumnNameForPropertyIsColor = "docCOLOR";
		public const string ColumnNameForPropertyType = "docTYPE";
		public const string ColumnNameForPropertyCacheYear = "docCACHEYEAR";
		public const string ColumnNameForPropertyCacheMonth = "docCACHEMONTH";
		public const string ColumnNameForPropertyCacheDay = "docCACHEDAY";
		public const string ColumnNameForPropertyCacheHour = "docCACHEHOUR";
		// Price is stored in docCOST, next to docVCOST for VirtualCost and docRCOST for RealCost.
		public const string ColumnNameForPropertyPrice = "docCOST";
		public const string ColumnNameForPropertyFullName = "docFULLNAME";
		// GroupId and ServerId are stored in docQGROUP and docQSITE.
		public const string ColumnNameForPropertyGroupId = "docQGROUP";
		public const string ColumnNameForPropertyServerId = "docQSITE";
		public const string ColumnNameForPropertyOperatingSystem = "docOS";
		public const string ColumnNameForPropertyJobUid = "docUID";
		public const string ColumnNameForPropertyDestination = "docDESTINATION";
		public const string ColumnNameForPropertyColorPages = "docCPAGES";
		public const string ColumnNameForPropertyLogicalPages = "docLPAGES";
		public const string ColumnNameForPropertyVirtualCost = "docVCOST";
		public const string ColumnNameForPropertyIsDuplex = "docDUPLEX";
		public const string ColumnNameForPropertyIsStapled = "docSTAPLED";
		public const string ColumnNameForPropertyIsFolded = "docFOLDED";
		public const string ColumnNameForPropertyPaperType = "docPAPER";
		public const string ColumnNameForPropertyInputTray = "docTRAY";
		public const string ColumnNameForPropertyFeatures = "docFEATURES";
		public const string ColumnNameForPropertyRedirectedFrom = "docREDIRECTED";
		public const string ColumnNameForPropertyDateUnblocked = "docDATEUNBLOCKED";
		public const string ColumnNameForPropertyRealCost = "docRCOST";
		public const string ColumnNameForPropertyFilter = "docFILTER";
		public const string ColumnNameForPropertyIsEconomode = "docECONOMODE";
		public const string ColumnNameForPropertyMovedFlag = "docMOVED";
		public const string ColumnNameForPropertyPrintedPages = "docPPAGES";
		public const string ColumnNameForPropertyQueueStatus = "docQSTATUS";
		public const string ColumnNameForPropertyQueueLoad = "docQLOAD";
		public const string ColumnNameForPropertySourceId = "docSOURCEID";
		public const string ColumnNameForPropertyNumCopies = "docNUMCOPIES";
		public const string ColumnNameForPropertySpoolFormat = "docSPLFMT";
		public const string ColumnNameForPropertySpoolerPages = "docSPLRPAGES";
		public const string ColumnNameForPropertySpoolerCopies = "docSPLRCOPIES";
		public const string ColumnNameForPropertySpoolerNup = "docSPLRNUP";
		public const string ColumnNameForPropertyInIsColor = "docINCOLOR";
		public const string ColumnNameForPropertyInSheets = "docINSHEETS";
		public const string ColumnNameForPropertyInLogicalPages = "docINLPAGES";
		public const string ColumnNameForPropertyInColorPages = "docINCPAGES";
		public const string ColumnNameForPropertyInIsDuplex = "docINDUPLEX";
		public const string ColumnNameForPropertyInNumCopies = "docINNUMCOPIES";
		public const string ColumnNameForPropertyCutPagesColorCount = "docCUTCPAGES";
		public const string ColumnNameForPropertyTimeSpooling = "docTIMESPOOLING";
		public const string ColumnNameForPropertyTimeWaitParsing = "docTIMEWAITPARSING";
		public const string ColumnNameForPropertyTimeParsing = "docTIMEPARSING";
		public const string ColumnNameForPropertyTimeAuthUser = "docTIMEAUTHUSER";
		public const string ColumnNameForPropertyTimeWaitUser = "docTIMEWAITUSER";
		public const string ColumnNameForPropertyTimeWaitQueue = "docTIMEWAITQUEUE";
		public const string ColumnNameForPropertyTimePrinting = "docTIMEPRINTING";
		public const string ColumnNameForPropertyCompleted = "docCOMPLETED";
		public const string ColumnNameForPropertyModified = "docMODIFIED";
		public const string ColumnNameForPropertyPhysicalInput = "docPHYSICALIN";
		public const string ColumnNameForPropertyPhysicalOutput = "docPHYSICALOUT";
		public const string ColumnNameForPropertySaving = "docSAVING";
		public const string ColumnNameForPropertyTransfoProfile = "docTRANSFOPROFILE";
		public const string ColumnNameForPropertySpoolerJobId = "docSPLRJOBID";
		public const string ColumnNameForPropertySpoolerUserId = "docSPLRUSERID";
		public const string ColumnNameForPropertySpoolerServerId = "docSPLRSRVID";
		public const string ColumnNameForPropertySpoolerServerType = "docSPLRSRVTYPE";
		public const string ColumnNameForPropertySpoolerServerVersion = "docSPLRSRVVER";
		public const string ColumnNameForPropertySpoolerDate = "docSPLRDATE";
		public const string ColumnNameForPropertySpoolerRetries = "docSPLRRETRIES";
		public const string ColumnNameForPropertyActorType = "docACTORTYPE";
		public const string ColumnNameForPropertyActorVer = "docACTORVER";
		public const string ColumnNameForPropertyActorOrigin = "docACTORORIGIN";
		public const string ColumnNameForPropertyActorUserId = "docACTORUSERID";
		public const string ColumnNameForPropertyActorTargetType = "docACTORTARGETTYPE";
		// The column text is docACTORTARGETINTO. Columns and SerializedSchema spell it the same
		// way, so the constant has to keep this spelling to match the table.
		public const string ColumnNameForPropertyActorTargetInfo = "docACTORTARGETINTO";
		public const string ColumnNameForPropertySourceType = "docSOURCETYPE";
		public const string ColumnNameForPropertyLocationId = "docLOCATIONID";
		public const string ColumnNameForPropertyIsLarge = "docLARGE";
		public const string ColumnNameForPropertyExtra1 = "docEXTRA1";
		public const string ColumnNameForPropertyExtra2 = "docEXTRA2";
		public const string ColumnNameForPropertyExtra3 = "docEXTRA3";

		// Positions in this array are the ordinals used throughout the class. FromReader reads
		// field i as Columns[i], GetColumnIndex returns i for Columns[i], and GetColumnName and
		// MapToColumn index into it. It holds 98 entries, from docID at 0 to docEXTRA3 at 97.
		public static readonly string[] Columns = new string[] {
			"docID", "docQUEUE", "docJOBID", "docKEY", "docTITLE", "docDOMAIN", "docUSER",
				"docSTATION", "docSTATIONIP", "docCODE", "docDATESPOOLED", "docPAGES", "docDENSITY",
				"docSATURATION", "docMEDIA", "docSURFACE", "docSIZE", "docDATEOPERATION", "docPRINTER",
				"docSTATUS", "docPRINTED", "docTRANSACTION", "docCOLOR", "docTYPE", "docCACHEYEAR",
				"docCACHEMONTH", "docCACHEDAY", "docCACHEHOUR", "docCOST", "docFULLNAME", "docQGROUP",
				"docQSITE", "docOS", "docUID", "docDESTINATION", "docCPAGES", "docLPAGES", "docVCOST",
				"docDUPLEX", "docSTAPLED", "docFOLDED", "docPAPER", "docTRAY", "docFEATURES", "docREDIRECTED",
				"docDATEUNBLOCKED", "docRCOST", "docFILTER", "docECONOMODE", "docMOVED", "docPPAGES",
				"docQSTATUS", "docQLOAD", "docSOURCEID", "docNUMCOPIES", "docSPLFMT", "docSPLRPAGES",
				"docSPLRCOPIES", "docSPLRNUP", "docINCOLOR", "docINSHEETS", "docINLPAGES", "docINCPAGES",
				"docINDUPLEX", "docINNUMCOPIES", "docCUTCPAGES", "docTIMESPOOLING", "docTIMEWAITPARSING",
				"docTIMEPARSING", "docTIMEAUTHUSER", "docTIMEWAITUSER", "docTIMEWAITQUEUE", "docTIMEPRINTING",
				"docCOMPLETED", "docMODIFIED", "docPHYSICALIN", "docPHYSICALOUT", "docSAVING", "docTRANSFOPROFILE",
				"docSPLRJOBID", "docSPLRUSERID", "docSPLRSRVID", "docSPLRSRVTYPE", "docSPLRSRVVER", "docSPLRDATE",
				"docSPLRRETRIES", "docACTORTYPE", "docACTORVER", "docACTORORIGIN", "docACTORUSERID", "docACTORTARGETTYPE",
				"docACTORTARGETINTO", "docSOURCETYPE", "docLOCATIONID", "docLARGE", "docEXTRA1", "docEXTRA2", "docEXTRA3"
		};

		/// <summary>Get the column index from its name</summary>
		/// <param name="columnName">Name of the column</param>
		/// <returns>Position of the column, or an exception if not found</returns>
		public static int GetColumnIndex(string columnName)
		{
			// A null name fails this contract check before the switch is reached.
			Contract.NotNull(columnName, "columnName");
			// The switch matches exact, case-sensitive text, so "docTitle" or "DOCTITLE" falls
			// through to the exception, while "docTITLE" returns 4, and Columns[4] is "docTITLE"
			// again.
			switch (columnName)
			{
				// Each case returns the column's position in Columns. The values run from 0 to 97
				// without gaps and must stay in step with that array.
				case ColumnNameForPropertyId:
					return 0;
				case ColumnNameForPropertyQueue:
					return 1;
				case ColumnNameForPropertyJobId:
					return 2;
				case ColumnNameForPropertyJobKey:
					return 3;
				case ColumnNameForPropertyTitle:
					return 4;
				case ColumnNameForPropertyDomain:
					return 5;
				case ColumnNameForPropertyUser:
					return 6;
				case ColumnNameForPropertyStationId:
					return 7;
				case ColumnNameForPropertyIpAddress:
					return 8;
				case ColumnNameForPropertyCode:
					return 9;
				case ColumnNameForPropertyDateSpooled:
					return 10;
				case ColumnNameForPropertySheets:
					return 11;
				case ColumnNameForPropertyDensity:
					return 12;
				case ColumnNameForPropertySaturation:
					return 13;
				case ColumnNameForPropertyMedia:
					return 14;
				case ColumnNameForPropertySurface:
					return 15;
				case ColumnNameForPropertySize:
					return 16;
				case ColumnNameForPropertyDateOperation:
					return 17;
				case ColumnNameForPropertyPrinter:
					return 18;
				case ColumnNameForPropertyStatus:
					return 19;
				case ColumnNameForPropertyIsPrinted:
					return 20;
				case ColumnNameForPropertyTransactionId:
					return 21;
				case ColumnNameForPropertyIsColor:
					return 22;
				// docTYPE is at 23, matching item.Type, which FromReader reads at ordinal 23.
				case ColumnNameForPropertyType:
					return 23;
				case ColumnNameForPropertyCacheYear:
					return 24;
				case ColumnNameForPropertyCacheMonth:
					return 25;
				case ColumnNameForPropertyCacheDay:
					return 26;
				case ColumnNameForPropertyCacheHour:
					return 27;
				case ColumnNameForPropertyPrice:
					return 28;
				case ColumnNameForPropertyFullName:
					return 29;
				case ColumnNameForPropertyGroupId:
					return 30;
				case ColumnNameForPropertyServerId:
					return 31;
				case ColumnNameForPropertyOperatingSystem:
					return 32;
				case ColumnNameForPropertyJobUid:
					return 33;
				case ColumnNameForPropertyDestination:
					return 34;
				case ColumnNameForPropertyColorPages:
					return 35;
				case ColumnNameForPropertyLogicalPages:
					return 36;
				case ColumnNameForPropertyVirtualCost:
					return 37;
				case ColumnNameForPropertyIsDuplex:
					return 38;
				case ColumnNameForPropertyIsStapled:
					return 39;
				case ColumnNameForPropertyIsFolded:
					return 40;
				case ColumnNameForPropertyPaperType:
					return 41;
				case ColumnNameForPropertyInputTray:
					return 42;
				case ColumnNameForPropertyFeatures:
					return 43;
				case ColumnNameForPropertyRedirectedFrom:
					return 44;
				case ColumnNameForPropertyDateUnblocked:
					return 45;
				case ColumnNameForPropertyRealCost:
					return 46;
				case ColumnNameForPropertyFilter:
					return 47;
				case ColumnNameForPropertyIsEconomode:
					return 48;
				case ColumnNameForPropertyMovedFlag:
					return 49;
				case ColumnNameForPropertyPrintedPages:
					return 50;
				case ColumnNameForPropertyQueueStatus:
					return 51;
				case ColumnNameForPropertyQueueLoad:
					return 52;
				case ColumnNameForPropertySourceId:
					return 53;
				case ColumnNameForPropertyNumCopies:
					return 54;
				case ColumnNameForPropertySpoolFormat:
					return 55;
				case ColumnNameForPropertySpoolerPages:
					return 56;
				case ColumnNameForPropertySpoolerCopies:
					return 57;
				case ColumnNameForPropertySpoolerNup:
					return 58;
				case ColumnNameForPropertyInIsColor:
					return 59;
				case ColumnNameForPropertyInSheets:
					return 60;
				case ColumnNameForPropertyInLogicalPages:
					return 61;
				case ColumnNameForPropertyInColorPages:
					return 62;
				case ColumnNameForPropertyInIsDuplex:
					return 63;
				case ColumnNameForPropertyInNumCopies:
					return 64;
				case ColumnNameForPropertyCutPagesColorCount:
					return 65;
				case ColumnNameForPropertyTimeSpooling:
					return 66;
				case ColumnNameForPropertyTimeWaitParsing:
					return 67;
				case ColumnNameForPropertyTimeParsing:
					return 68;
				case ColumnNameForPropertyTimeAuthUser:
					return 69;
				case ColumnNameForPropertyTimeWaitUser:
					return 70;
				case ColumnNameForPropertyTimeWaitQueue:
					return 71;
				case ColumnNameForPropertyTimePrinting:
					return 72;
				case ColumnNameForPropertyCompleted:
					return 73;
				case ColumnNameForPropertyModified:
					return 74;
				case ColumnNameForPropertyPhysicalInput:
					return 75;
				case ColumnNameForPropertyPhysicalOutput:
					return 76;
				case ColumnNameForPropertySaving:
					return 77;
				case ColumnNameForPropertyTransfoProfile:
					return 78;
				case ColumnNameForPropertySpoolerJobId:
					return 79;
				case ColumnNameForPropertySpoolerUserId:
					return 80;
				case ColumnNameForPropertySpoolerServerId:
					return 81;
				case ColumnNameForPropertySpoolerServerType:
					return 82;
				case ColumnNameForPropertySpoolerServerVersion:
					return 83;
				case ColumnNameForPropertySpoolerDate:
					return 84;
				case ColumnNameForPropertySpoolerRetries:
					return 85;
				case ColumnNameForPropertyActorType:
					return 86;
				case ColumnNameForPropertyActorVer:
					return 87;
				case ColumnNameForPropertyActorOrigin:
					return 88;
				case ColumnNameForPropertyActorUserId:
					return 89;
				case ColumnNameForPropertyActorTargetType:
					return 90;
				case ColumnNameForPropertyActorTargetInfo:
					return 91;
				case ColumnNameForPropertySourceType:
					return 92;
				case ColumnNameForPropertyLocationId:
					return 93;
				case ColumnNameForPropertyIsLarge:
					return 94;
				case ColumnNameForPropertyExtra1:
					return 95;
				case ColumnNameForPropertyExtra2:
					return 96;
				case ColumnNameForPropertyExtra3:
					return 97;
				// Unknown names throw ArgumentException rather than returning a sentinel, so
				// callers need no -1 check.
				default:
					throw new ArgumentException("The column '" + columnName + "' does not exist in entity Document", "columnName");
			}
		}

		/// <summary>Get the name of a column from its position</summary>
		/// <param name="index">Position of the column (0-based)</param>
		/// <returns>Name of the column</returns>
		[Pure]
		public static string GetColumnName(int index)
		{
			// Valid positions run from 0 to Columns.Length - 1, that is 0 to 97; -1 or 98 throw
			// ArgumentOutOfRangeException carrying the bad index.
			if (index < 0 || index >= Columns.Length)
			{
				throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			}
			// GetColumnName(4) returns "docTITLE", the reverse of GetColumnIndex("docTITLE").
			return Columns[index];
		}

		/// <summary>Return the column name that is attached to the given property</summary>
		/// <param name="attributeName">Name of the entity type attribute</param>
		/// <returns>Name of the database column</returns>
		public static string MapToColumn(string attributeName)
		{
			// The attribute index from Documents60Type is used directly as a position in Columns,
			// so that type's attribute order must match this array's column order.
			// GetAttributeIndex decides how an unknown name is handled.
			return Columns[Documents60Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Return a list of columns that are attached to the corresponding list of property names</summary>
		/// <param name="attributeNames">Names of entity type attributes</param>
		/// <returns>List of matching database columns</returns>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			// The result has one entry per input name, in the same order. An empty list gives an
			// empty array, and an explicit null array throws NullReferenceException when Length is
			// read.
			var res = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				// Each name is mapped the same way as in MapToColumn, so one unknown name ends the
				// whole call with whatever GetAttributeIndex does.
				res[i] = Columns[Documents60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			// The array is new on each call, so callers may change it without affecting Columns.
			return res;
		}

		#endregion

	}

}
