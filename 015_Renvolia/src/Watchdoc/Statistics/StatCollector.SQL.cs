/*
 * Writes print-job, log-entry and incident records into the statistics database through the query
 * builders on SQLProxy, and reads some of them back. DocumentUpdateOperation and
 * DocumentUpdateExternal refresh one documents row from a live job or a HAL log entry, and
 * DocumentUpdateStatus later moves that row's status, printed pages and docMOVED flag. The clear
 * methods purge documents rows and then any members rows left without a document, and the Failure
 * methods build, page and insert incident rows. Columns added by later schema versions are only
 * touched when DatabaseVersion reaches the matching StatDbVersion, and each SQL failure that is
 * not fatal is logged with the query text and then rethrown.
 */
using System;
using System.Data;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Data.Replication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Pricings;

namespace Renvolia.Watchdoc.Statistics
{

	public partial class StatCollector
	{

		#region DOCUMENTS ...
		#region docUpdateOperation...

		/// <summary>
		/// Rewrites every tracked column of the documents row whose docID equals job.StatId from
		/// the job's current state, and returns the affected row count from ExecuteNonQuery. It
		/// resets job.CanUpdateInColumns, so it changes the job as well as the row.
		/// </summary>
		public long DocumentUpdateOperation(Jobs.Job job)
		{
			if (Sioux.IsProfile) Sioux.Profile(String.Format("StatCollector.DocumentUpdateOperation(Job[{0}])", job.JobId));
			var sql = SQLProxy.CreateUpdateQuery(StatCollector.Tables.Documents);
			sql.AddWhereEQ(StatCollector.Fields.docID, job.StatId);

			sql.AddSetValue(StatCollector.Fields.docTITLE, job.Title, FIELD_docTITLE_MAX);
			sql.AddSetValueAscii(StatCollector.Fields.docDOMAIN, job.Domain);
			sql.AddSetValue(StatCollector.Fields.docUSER, job.User, 128);
			sql.AddSetValue(StatCollector.Fields.docFULLNAME, job.FullName, 128);
			sql.AddSetValue(StatCollector.Fields.docSTATION, job.StationDNS);
			sql.AddSetValueAscii(StatCollector.Fields.docSTATIONIP, job.StationIP);
			sql.AddSetValue(StatCollector.Fields.docCODE, job.Code);
			sql.AddSetValue(StatCollector.Fields.docPAGES, job.Sheets);
			sql.AddSetValue(StatCollector.Fields.docDENSITY, job.ImageDensity);
			sql.AddSetValue(StatCollector.Fields.docMEDIA, (job.MediaName != null ? job.MediaName.ToUpper() : "A4"), FIELD_docKEY_MAX);
			sql.AddSetValue(StatCollector.Fields.docSURFACE, job.Surface);
			sql.AddSetValue(StatCollector.Fields.docCOLOR, job.IsColor);
			sql.AddSetValue(StatCollector.Fields.docTYPE, job.Type);
			// A job that is not yet unblocked is stored as Manage, and an unblocked one as
			// Finished.
			sql.AddSetValueAscii(StatCollector.Fields.docSTATUS, job.IsUnblocked ? DocumentStatusCode.Finished.ToString() : DocumentStatusCode.Manage.ToString());
			sql.AddSetValue(StatCollector.Fields.docPRINTED, false);
			sql.AddSetValue(StatCollector.Fields.docCPAGES, job.ColorPages * job.Copies);
			// le docLPAGES correspond au nombre de pages imprimees
			// si les pages logiques sont a 0, alors on compte les exemplaires pour pouvoir facturer le nombre d'ex
			// cf doc imprimé 05 avr 12 + doc demande client sur les passe-dos
			int app_logicalPages = job.LogicalPages * job.Copies;
			// Worked cases: 3 logical pages × 2 copies gives 6; 3 pages × 0 copies gives 0, then
			// 3; 0 pages with any copy count gives 1. The stored value is never 0.
			if (app_logicalPages == 0)
			{
				if ((job.Copies == 0) && (job.LogicalPages > 0)) app_logicalPages = job.LogicalPages; // ISSUE DNP00366 - si 0 copies reçues, on "triple" le nombre de pages
				else app_logicalPages = 1;
			}
			sql.AddSetValue(StatCollector.Fields.docLPAGES, app_logicalPages);
			sql.AddSetValueOrNULL(StatCollector.Fields.docVCOST, job.InitialCost, 0.0);
			// A document whose page count times copies is exactly 1 is never stored as duplex,
			// even when the job reports duplex.
			sql.AddSetValue(StatCollector.Fields.docDUPLEX, job.LogicalPages * job.Copies != 1 && job.IsDuplex);
			sql.AddSetValue(StatCollector.Fields.docSTAPLED, job.IsStapled);
			sql.AddSetValue(StatCollector.Fields.docFOLDED, job.IsFolded);

			string app_paper = job.Paper;
			string app_originalQueue = job.OriginalQueueId;
			DateTime app_dateUnblocked = job.DateUnblocked;
	
			sql.AddSetValue(StatCollector.Fields.docPAPER, (app_paper ?? "STANDARD").ToUpperInvariant());
			sql.AddSetValue(StatCollector.Fields.docTRAY, job.Tray);
			// Ordinal comparison: an original queue id that differs from the printing queue only
			// by letter case still counts as a redirection.
			bool app_isRedirected = (!String.Equals(app_originalQueue, job.Printer.Queue.Id, StringComparison.Ordinal));
			if (app_isRedirected)
			{
				sql.AddSetValue(StatCollector.Fields.docREDIRECTED, app_originalQueue);
			}
			else
			{ // on met a jour uniquement si il n'est pas redirigé
				sql.AddSetNULL(StatCollector.Fields.docREDIRECTED);
			}
			// DateTime.MaxValue is the job's marker for "not unblocked" and is stored as NULL
			// rather than as a date.
			if (app_dateUnblocked == DateTime.MaxValue)
				sql.AddSetNULL(StatCollector.Fields.docDATEUNBLOCKED);
			else
				sql.AddSetValue(StatCollector.Fields.docDATEUNBLOCKED, app_dateUnblocked);


			string app_logUID = job.LogUID;
			// When the job has no log UID the column is left out of the SET list, so any UID
			// already on the row is kept.
			if (!String.IsNullOrEmpty(app_logUID))
			{ // on est sur d'avoir un log pour ce job!
				sql.AddSetValue(StatCollector.Fields.docUID, app_logUID);	// prise en compte de l'UID des sources semi-bloquantes !
			}

			sql.AddSetValueOrNULL(StatCollector.Fields.docRCOST, job.RealCost, 0.0);
			sql.AddSetValue(StatCollector.Fields.docFILTER, job.LastFilterId);
			sql.AddSetValue(StatCollector.Fields.docECONOMODE, job.IsEconoMode);
			sql.AddSetValue(StatCollector.Fields.docQSTATUS, job.Queue.Status.ToString());
			sql.AddSetValue(StatCollector.Fields.docQLOAD, job.Queue.PagesToPrint);
			sql.AddSetValue(StatCollector.Fields.docMOVED, DataReplicationManager.MovedFlags.StillAlive); // reveil du document (le document est en cours de traitement)

			// Each DatabaseVersion gate keeps the UPDATE from naming columns that an older schema
			// does not have.
			if (this.DatabaseVersion >= StatDbVersion.v1_42_docNewStats) // 14 avril 2011 - version 1.42
			{
				// With zero copies the copy column keeps its previous value instead of being set
				// to 0.
				if (job.Copies > 0) sql.AddSetValue(StatCollector.Fields.docNUMCOPIES, job.Copies); // Nb exemplaires du document en sortie
				sql.AddSetValue(StatCollector.Fields.docSPLFMT, job.SpoolFormat, 20);
				sql.AddSetValue(StatCollector.Fields.docSPLRPAGES, job.SpoolerPages);
				sql.AddSetValue(StatCollector.Fields.docSPLRCOPIES, job.SpoolerCopies);
				sql.AddSetValue(StatCollector.Fields.docSPLRNUP, job.SpoolerNup);
			}

			// mise à jour du temps spooling et temps d'attente pour les pages parsées
			if (this.DatabaseVersion >= StatDbVersion.v1_51_docNewTimePrinting)
			{
				// mise a jour des colonnes quansité du doc (peuvent changer au fil de l'impression)
				if (job.CanUpdateInColumns)
				{
					// The In* columns are written once per setting of CanUpdateInColumns; clearing
					// the flag right after means later updates leave them as they are until
					// something sets it again. The copy count is raised to at least 1.
					sql.AddSetValue(StatCollector.Fields.docINNUMCOPIES, Math.Max(1, job.InCopies));
					sql.AddSetValue(StatCollector.Fields.docINDUPLEX, job.InIsDuplex);
					sql.AddSetValue(StatCollector.Fields.docINCPAGES, job.InColorPages);
					sql.AddSetValue(StatCollector.Fields.docINLPAGES, job.InLogicalPages);
					sql.AddSetValue(StatCollector.Fields.docINSHEETS, job.InSheets);
					job.CanUpdateInColumns = false;
				}

				// Only timings the job has measured are written; a null timing leaves the column
				// untouched rather than clearing it.
				if (job.TimeSpooling != null) sql.AddSetValue(StatCollector.Fields.docTIMESPOOLING, job.TimeSpooling.Value);
				if (job.TimeWaitParsing != null) sql.AddSetValue(StatCollector.Fields.docTIMEWAITPARSING, job.TimeWaitParsing.Value);
				if (job.TimeParsing != null) sql.AddSetValue(StatCollector.Fields.docTIMEPARSING, job.TimeParsing.Value);
				if (job.TimeAuthUser != null) sql.AddSetValue(StatCollector.Fields.docTIMEAUTHUSER, job.TimeAuthUser.Value);
				if (job.TimeWaitUser != null) sql.AddSetValue(StatCollector.Fields.docTIMEWAITUSER, job.TimeWaitUser.Value);
				if (job.TimeWaitQueue != null) sql.AddSetValue(StatCollector.Fields.docTIMEWAITQUEUE, job.TimeWaitQueue.Value);
				if (job.TimePrinting != null) sql.AddSetValue(StatCollector.Fields.docTIMEPRINTING, job.TimePrinting.Value);
			}


			if (this.DatabaseVersion >= StatDbVersion.v1_54_docCompleted)
			{ // msi200475
				// Every operation update sets docCOMPLETED back to false; DocumentUpdateStatus is
				// the one that can set it true.
				sql.AddSetValue(StatCollector.Fields.docCOMPLETED, false);
				sql.AddSetValue(StatCollector.Fields.docMODIFIED, job.IsModified);
			}

			// v1.60 - on contrôle toujours docLARGE et on essaie de le rapprocher des docs imprimés pour pouvoir calculer plus tard le nb de docs A3
			if (this.DatabaseVersion >= StatDbVersion.v1_60_docAddLarge)
			{
				// A document is large when its media is A3 or its surface per logical page is
				// above 1197; for example, surface 2400 over 2 logical pages gives 1200, which is
				// large. Zero logical pages divide by 1.
				bool app_docLarge = (job.MediaName ?? "A4") == "A3"
					|| (job.Surface / (job.LogicalPages > 0 ? job.LogicalPages : 1)) > 1197;
				sql.AddSetValue(StatCollector.Fields.docLARGE, app_docLarge);
			}

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug(String.Format("StatCollector.DocumentUpdateOperation(Job[{0}]) : {1}", job.JobId, sql));
			long res;
			try
			{
				// The exception filter lets fatal errors pass through without being logged; any
				// other error is logged with the row id and the SQL, then rethrown unchanged.
				res = ExecuteNonQuery(sql);
			}
			catch (Exception err) when (!ExceptionExtensions.IsFatalError(err))
			{
				Sioux.Error(String.Format("Error while updating SQL history for Job[{0}] row #{1}  ({2}) : {3}", new object[]{ job.JobId, job.StatId, sql, SqlHelper.GetErrorMessage(err, SQLProxy) }));
				throw;
			}

			return res;
		}

		#endregion

		#region docUpdateExternal...

		/// <summary>
		/// Updates the documents row whose docUID matches the log entry's UID. If exactly one row
		/// changed, it reads that row's docID back and returns it; otherwise, or when the read
		/// finds nothing, it returns -1.
		/// </summary>
		public long DocumentUpdateExternal(Watchdoc.HAL.HALLogEntry log)
		{
			if (Sioux.IsProfile) Sioux.Profile(String.Format("StatCollector.DocumentUpdateExternal(LogEntry[{0}, {1}, {2}])", log.JobId, log.Queue, log.UID));

			var sql = this.SQLProxy.CreateUpdateQuery(StatCollector.Tables.Documents);
			sql.AddWhereEQ(StatCollector.Fields.docUID, log.UID);

			sql.AddSetValueAscii(StatCollector.Fields.docDOMAIN, log.Domain);
			sql.AddSetValue(StatCollector.Fields.docPAGES, log.Pages);
			sql.AddSetValue(StatCollector.Fields.docMEDIA, (log.Media != null ? log.Media.ToUpper() : "A4"), FIELD_docKEY_MAX);
			sql.AddSetValue(StatCollector.Fields.docSURFACE, log.Surface);
			sql.AddSetValue(StatCollector.Fields.docCOLOR, log.IsColor);
			// A null, empty or "unknown" type leaves the stored type as it is.
			if (!String.IsNullOrEmpty(log.Type) && !String.Equals(log.Type, "unknown", StringComparison.Ordinal))
			{
				// on ne met à jour le type que s'il est correctement renseigné
				sql.AddSetValue(StatCollector.Fields.docTYPE, log.Type);
			}
			sql.AddSetValueAscii(StatCollector.Fields.docSTATUS, log.Status.ToString());
			sql.AddSetValue(StatCollector.Fields.docPRINTED, log.IsPrinted);
			sql.AddSetValue(StatCollector.Fields.docCPAGES, log.ColorPages);
			// le docLPAGES correspond au nombre de pages imprimees
			// si les pages logiques sont a 0, alors on compte les exemplaires pour pouvoir facturer le nombre d'ex
			// cf doc imprimé 05 avr 12 + doc demande client sur les passe-dos
			int app_logicalPages = log.LogicalPages;
			// Unlike DocumentUpdateOperation, copies are not multiplied in here: the log entry's
			// logical pages are stored as they come, with 0 raised to 1.
			if (app_logicalPages == 0) app_logicalPages = 1;
			sql.AddSetValue(StatCollector.Fields.docLPAGES, app_logicalPages);
			// Uses the adjusted page count, so 0 logical pages with 1 copy counts as a single page
			// and is stored as not duplex.
			sql.AddSetValue(StatCollector.Fields.docDUPLEX, (app_logicalPages * log.Copies != 1) && log.IsDuplex);
			sql.AddSetValue(StatCollector.Fields.docSTAPLED, log.IsStapled);
			sql.AddSetValue(StatCollector.Fields.docFOLDED, log.IsFolded);
	
			string app_paper = log.Paper;
			sql.AddSetValue(StatCollector.Fields.docPAPER, (app_paper ?? "STANDARD").ToUpperInvariant());
			sql.AddSetValue(StatCollector.Fields.docTRAY, log.Tray);
			sql.AddSetValue(StatCollector.Fields.docDATEUNBLOCKED, log.DateUnblocked);

			sql.AddSetValueOrNULL(StatCollector.Fields.docRCOST, log.RealCost, 0.0);
			sql.AddSetValue(StatCollector.Fields.docECONOMODE, log.IsEconoMode);

			// For a status that is not final, docMOVED is left as it is.
			if (IsStatusFinal(log.Status)) sql.AddSetValue(StatCollector.Fields.docMOVED, (string)null); // le document est terminé: on retire le filtre des fichiers en cours de traitement

			if (this.DatabaseVersion >= StatDbVersion.v1_42_docNewStats) // 14 avril 2011 - version 1.42
			{
				// Zero or negative copies are not written, so an existing copy count stays on the
				// row; a warning is logged when that level is enabled.
				if (log.Copies > 0) sql.AddSetValue(StatCollector.Fields.docNUMCOPIES, log.Copies); // Nb exemplaires du document en sortie
				else if (Sioux.IsWarning) Sioux.Warning(String.Format("LogEntry[{0}, {1}, {2}] have a numcopies equal to {3}, which will raise dividebyzero exceptions if we update the record ... Investigate the wes accounting", log.JobId, log.Queue, log.UID, log.Copies));
				sql.AddSetValue(StatCollector.Fields.docSPLFMT, log.SpoolFormat, 20);
				sql.AddSetValue(StatCollector.Fields.docSPLRPAGES, log.SpoolerPages);
				sql.AddSetValue(StatCollector.Fields.docSPLRCOPIES, log.SpoolerCopies);
				sql.AddSetValue(StatCollector.Fields.docSPLRNUP, log.SpoolerNup);
			}

			// v1.60 - on contrôle toujours docLARGE et on essaie de le rapprocher des docs imprimés pour pouvoir calculer plus tard le nb de docs A3
			if (this.DatabaseVersion >= StatDbVersion.v1_60_docAddLarge)
			{
				bool app_docLarge = (log.Media ?? "A4") == "A3"
					|| (log.Surface / (log.LogicalPages > 0 ? log.LogicalPages : 1)) > 1197;
				sql.AddSetValue(StatCollector.Fields.docLARGE, app_docLarge);
			}

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug(String.Format("StatCollector.DocumentUpdateExternal(LogEntry[{0}, {1}, {2}]) : {3}", log.JobId, log.Queue, log.UID, sql));
			long res;
			try
			{
				// The read-back uses the same UID filter as the update, so it only runs once the
				// update has confirmed a single matching row.
				res = ExecuteNonQuery(sql);
				// on récupère l'identifiant du document mis à jour
				if (res == 1)
				{
					var readSql = this.SQLProxy.CreateSelectQuery(StatCollector.Fields.docID, StatCollector.Tables.Documents);
					readSql.AddWhereEQ(StatCollector.Fields.docUID, log.UID);
					res = ExecuteScalarInt64(readSql, -1L);
				}
				else
					res = -1;
			}
			catch (Exception err) when (!ExceptionExtensions.IsFatalError(err))
			{
				Sioux.Error(String.Format("Error while updating SQL history for LogEntry[{0}, {1}, {2}] ({3}) : {4}", log.JobId, log.Queue, log.UID, sql, SqlHelper.GetErrorMessage(err, SQLProxy)));
				throw;
			}

			return res;
		}

		#endregion

		#region docUpdateStatus...

		/// <summary>
		/// Sets a new status on the documents row with docID id and returns true only when exactly
		/// one row was updated. Optional values are only written when they are given: title and
		/// type when not null, cost when above 0, the transaction when PaymentTransaction accepts
		/// its id, and the filter when not null.
		/// </summary>
		public bool DocumentUpdateStatus(long id, DocumentStatusCode newstatus, double cost, long transactionId, bool completed, bool printed, string lastFilterId, string title = null, string type = null)
		{
			if (Sioux.IsProfile) Sioux.Profile(String.Format("StatCollector.DocumentUpdateStatus(Job[{0}], {1}, {2}, {3}, {4}, {5})",
				id, newstatus, cost, transactionId, (printed ? "Printed" : "NotPrinted"), lastFilterId));

			// One timestamp feeds the unblocked date, the operation date and all four cache
			// columns, so they always agree.
			DateTime app_now = DateTime.Now;
			var sql = SQLProxy.CreateUpdateQuery(StatCollector.Tables.Documents);
			if (title!=null)
			{
				sql.AddSetValue(StatCollector.Fields.docTITLE, title);
			}
			if (type!=null)
			{
				sql.AddSetValue(StatCollector.Fields.docTYPE, type);
			}
			if (cost > 0) sql.AddSetValue(StatCollector.Fields.docCOST, cost);
			if (PaymentTransaction.IsNotEmptyId(transactionId)) sql.AddSetValue(StatCollector.Fields.docTRANSACTION, transactionId);
			
			if (newstatus == DocumentStatusCode.Finished) sql.AddSetValue(StatCollector.Fields.docDATEUNBLOCKED, app_now);
			// A document waiting for payment keeps its earlier operation date and
			// year/month/day/hour cache columns.
			if (newstatus != DocumentStatusCode.Waiting)
			{ // on ne met a jour la date de l'operation que si il n'est pas en attente de paiement
				sql.AddSetValue(StatCollector.Fields.docDATEOPERATION, app_now);
				sql.AddSetValue(StatCollector.Fields.docCACHEYEAR, app_now.Year);
				sql.AddSetValue(StatCollector.Fields.docCACHEMONTH, app_now.Month);
				sql.AddSetValue(StatCollector.Fields.docCACHEDAY, app_now.Day);
				sql.AddSetValue(StatCollector.Fields.docCACHEHOUR, app_now.Hour);
			}
			sql.AddSetValueAscii(StatCollector.Fields.docSTATUS, newstatus.ToString());
			if (printed)
			{
				sql.AddSetValue(StatCollector.Fields.docPRINTED, true);
				// A raw SET expression: the database copies docLPAGES into docPPAGES itself, so
				// the value computed by the earlier update is used without reading it back.
				sql.AddSet(StatCollector.Fields.docPPAGES + " = " + StatCollector.Fields.docLPAGES); // le nombre de pages imprimées = le nombre de pages logiques
				sql.AddSetNULL(StatCollector.Fields.docMOVED); // document plus actif, on le libere pour les envois (ancien status = "moved")
			}
			else
			{
				// A document that is not printed gets 0 printed pages. It is then released from
				// docMOVED only when the new status is final, and is otherwise marked still alive.
				sql.AddSetValue(StatCollector.Fields.docPPAGES, 0);
				if (IsStatusFinal(newstatus))
				{
					sql.AddSetNULL(StatCollector.Fields.docMOVED); // document plus actif, on le libere pour les envois (ancien status = "moved")
				}
				else
				{
					sql.AddSetValue(StatCollector.Fields.docMOVED, DataReplicationManager.MovedFlags.StillAlive);
				}
			}
			if (lastFilterId != null)
			{//msis174291 il ne faut pas écraser la valeur de docFILTER si elle n'a pas changée
				sql.AddSetValueAscii(StatCollector.Fields.docFILTER, lastFilterId);
			}
			if (DatabaseVersion >= StatDbVersion.v1_54_docCompleted)
			{//msi173597
				sql.AddSetValue(StatCollector.Fields.docCOMPLETED, completed);
			}
			sql.AddWhereEQ(StatCollector.Fields.docID, id);

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug(String.Format("StatCollector.DocumentUpdateStatus(Job[{0}], {1}, {2}, {3}, {4}, {5}) : {6}", id, newstatus, cost, transactionId, (printed ? "Printed" : "NotPrinted"), lastFilterId, sql));
			long nproc;
			try
			{
				nproc = ExecuteNonQuery(sql);
			}
			catch (Exception err) when (!ExceptionExtensions.IsFatalError(err))
			{
				Sioux.Error(String.Format("Error while updating SQL status for row #{0} ({1}) : {2}", id, sql, SqlHelper.GetErrorMessage(err, SQLProxy)));
				throw;
			}

			return nproc == 1;
		}

		#endregion

		#region docClearQueue & docClearByDate...

		/// <summary>
		/// Deletes every documents row of the given queue and then every members row whose mbrDOC
		/// no longer matches any document. The members purge is not limited to this queue, and it
		/// has to run after the documents delete to catch the rows that delete orphaned.
		/// </summary>
		public void DocumentClearQueue(string queue)
		{
			Contract.NotNullOrEmpty(queue, "queue");

			if (Sioux.IsProfile) Sioux.Profile("StatCollector.DocumentClearQueue(" + queue + ")");

			// delete from Documents
			var sql = this.SQLProxy.CreateDeleteQuery(StatCollector.Tables.Documents);
			// The trailing true is passed for the queue match, as in the other queue and group
			// filters here.
			sql.AddWhereEQ(StatCollector.Fields.docQUEUE, queue, true);
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("StatCollector.DocumentClearQueue(" + queue + ")" + " [DOCUMENTS] : " + sql);
			this.ExecuteNonQuery(sql);

			// delete from Members
			var membersSql = this.SQLProxy.Type.IsSQLite
				? this.SQLProxy.CreateRawQuery("DELETE FROM members WHERE rowid in (SELECT members.rowid FROM members LEFT OUTER JOIN documents ON members.mbrDOC=documents.docID WHERE documents.docID IS NULL)")
				: this.SQLProxy.CreateRawQuery("DELETE members FROM members LEFT OUTER JOIN documents ON members.mbrDOC=documents.docID WHERE documents.docID IS NULL");
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug(String.Format("StatCollector.DocumentClearQueue({0}) [MEMBERS] : {1}", queue, membersSql));
			this.ExecuteNonQuery(membersSql);
		}
		/// <summary>
		/// Deletes documents rows matching the filters that are set: an empty queue or group, a
		/// DateTime.MinValue start or a DateTime.MaxValue end adds no condition. If none of them is
		/// set, the DELETE has no WHERE clause. Unlike DocumentClearQueue, members rows are not
		/// purged here.
		/// </summary>
		public void DocumentClearByDate(string filter_queue, string filter_queuegroup, DateTime date_from, DateTime date_to)
		{
			if (Sioux.IsProfile) Sioux.Profile("StatCollector.DocumentClearByDate(" + filter_queue + ", " + filter_queuegroup + ", " + date_from.ToDateTimeString() + ", " + date_to.ToDateTimeString() + ")");

			// delete from Documents
			var sql = SQLProxy.CreateDeleteQuery(StatCollector.Tables.Documents);
			if (!String.IsNullOrEmpty(filter_queue))
			{
				sql.AddWhereEQ(StatCollector.Fields.docQUEUE, filter_queue, true);
			}
			if (!String.IsNullOrEmpty(filter_queuegroup))
			{
				sql.AddWhereEQ(StatCollector.Fields.docQGROUP, filter_queuegroup, true);
			}
			if (date_from != DateTime.MinValue)
			{
				sql.AddWhereGE(StatCollector.Fields.docDATEOPERATION, date_from);
			}
			if (date_to != DateTime.MaxValue)
			{
				// The end date goes through Time2359 before the less-or-equal test, as in the
				// incident query below.
				sql.AddWhereLE(StatCollector.Fields.docDATEOPERATION, date_to.Time2359());
			}
			// il manquait la date de fin pour la purge des documents 
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug(String.Format("StatCollector.DocumentClearByDate({0}, {1}, {2}, {3}) : {4}", filter_queue, filter_queuegroup, date_from.ToDateTimeString(), date_to.ToDateTimeString(), sql));
			ExecuteNonQuery(sql);
		}

		#endregion


		#endregion

		#region MISC ...

		/// <summary>
		/// Returns the earliest docDATEOPERATION in documents, found by sorting ascending and
		/// limiting the result to one row. An empty table gives DateTime.Now, and so does a first
		/// row whose date GetFieldDate cannot read, since Now is its fallback.
		/// </summary>
		public DateTime DocumentGetOldestJobDate()
		{
			if (SiouxLog.IsProfile) Sioux.Profile("StatCollector.DocumentGetOldestJobDate");
			var sql = SQLProxy.CreateSelectQuery(StatCollector.Fields.docDATEOPERATION, StatCollector.Tables.Documents);
			sql.OrderBy = StatCollector.Fields.docDATEOPERATION + " ASC";
			sql.Count = 1;
			// CloseConnection makes disposing the reader at the end of the using block close the
			// connection as well.
			using (DbDataReader reader = ExecuteReader(sql, CommandBehavior.CloseConnection))
			{
				if (reader.HasRows)
				{
					reader.Read();
					return reader.GetFieldDate(0, DateTime.Now);
				}
				else
				{
					return DateTime.Now;
				}
			}
		}

		#endregion

		#region INCIDENTS ...

		#region failListByQueue...

		/// <summary>
		/// Pages incidents as XML in two queries. A count(*) runs first with its ordering removed;
		/// if it is 0, an empty "Failures" document is returned. Otherwise the saved ordering is
		/// put back and all columns are selected for the window filter.Start/filter.Count, with the
		/// total count attached.
		/// </summary>
		public string FailureGetByQueueAsXML(SearchFiltersQuery filter)
		{
			Contract.NotNull(filter, "filter");
			var sql = CreateFailureGetByQueueQuery("count(*)", filter);
			// The sort is saved before it is cleared because the same query object is reused for
			// the second, ordered select.
			string sort = sql.OrderBy;
			sql.OrderBy = null;
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug(String.Format("FailureGetByQueueAsXML(1): {0}", sql));
			int tableCount = ExecuteScalarInt32(sql, 0);

			if (tableCount == 0) return ExecuteXMLEmptyQuery("Failures", filter.Start);

			sql.Select = "*";
			sql.OrderBy = sort;
			sql.Start = filter.Start;
			sql.Count = filter.Count;
			sql.TableCount = tableCount;

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug(String.Format("FailureGetByQueueAsXML(2): {0}", sql));
			return ExecuteXMLQuery(sql, "Failures", "Failure", filter.Start, tableCount, false, "inc");
		}

		/// <summary>
		/// Returns an open reader over the incidents that match the filter, with the columns in the
		/// numbered order above. The caller must dispose it, and doing so also closes the
		/// connection.
		/// </summary>
		public DbDataReader ListFailuresByDateExport(SearchFiltersQuery filter)
		{
			// incQUEUE is selected again under the alias queueId and that alias is passed on, so
			// the ORDER BY names queueId; incQUEUE itself also appears several times in the list.
			var sql = CreateFailureGetByQueueQuery(
				//	1	  2	    3		4		5			6				7			8			9				10		11:14				15		16				17				18			19			
				"incID, incCODE, incTYPE, incDATE, incERROR, incDESCRIPTION, incQSITE, incQGROUP, incQUEUE as queueId, incQUEUE, incQUEUE, incQUEUE, incDOCUMENTID, incUSER, incTITLE, incSTATION, incDATERESOLVED",
				filter,
				"queueId"
			);
			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug(String.Format("ListFailuresByDateExport: {0}", sql));
			return ExecuteReader(sql, CommandBehavior.CloseConnection);
		}

		/// <summary>Recherche les incidents dans la base en fonction de quelques filtres</summary>
		/// <param name="filter">Critères d'extraction</param>
		/// <param name="queueColumnAlias">Alias de la colonne contenant le Nom de de la file, (si il s'agit pas du simple nom de colonne)</param>
		private SqlSelectQuery CreateFailureGetByQueueQuery(string what, SearchFiltersQuery filter, string queueColumnAlias = null)
		{
			// Throws ArgumentException when both dates are set and the start is after the end. A
			// DateTo of DateTime.MinValue means "no end" and skips this check.
			if (filter.DateTo != DateTime.MinValue && filter.DateFrom > filter.DateTo) throw new ArgumentException("filter.DateFrom cannot be after filter.DateTo!", "filter");

			// On définit les filtres
			string app_sort = filter.Sort;
			// The sort key is upper-cased, and an empty one becomes "-DATE", newest first. A
			// leading '-' is removed and sets reverse; for example, "-queue" gives key QUEUE,
			// reversed.
			app_sort = (String.IsNullOrEmpty(app_sort) ? "-DATE" : app_sort.ToUpperInvariant());
			bool reverse = false;
			if (app_sort[0] == '-')
			{
				reverse = true;
				app_sort = app_sort.Substring(1);
			}
			// Without an alias, ordering uses the plain incQUEUE column.
			queueColumnAlias = queueColumnAlias ?? "incQUEUE";
			string app_orderby;
			switch (app_sort)
			{
				case "DATE": app_orderby = StatCollector.Fields.incDATE + ", "+ queueColumnAlias; break;
				case "TITLE": app_orderby = StatCollector.Fields.incTITLE + ", " + StatCollector.Fields.incSTATION + ", " + queueColumnAlias; break;
				case "STATION": app_orderby = StatCollector.Fields.incSTATION + ", " + StatCollector.Fields.incDATE + " DESC"; break;
				case "QUEUE": app_orderby = queueColumnAlias + ", " + StatCollector.Fields.incDATE + " DESC"; break;
				case "USER": app_orderby = StatCollector.Fields.incUSER + ", " + StatCollector.Fields.incDATE + " DESC"; break;
				case "ERROR": app_orderby = StatCollector.Fields.incTYPE + ", " + StatCollector.Fields.incDATE + " DESC"; break;
				// Any unknown sort key falls back to ordering by date alone.
				default: app_orderby = StatCollector.Fields.incDATE; break;
			}
			if (reverse)
			{
				// With reverse set, the whole ORDER BY list is passed to SqlHelper.ReverseSortBy.
				app_orderby = SqlHelper.ReverseSortBy(app_orderby);
			}


			var sql = SQLProxy.CreateSelectQuery(what, StatCollector.Tables.Incidents);
			if (!String.IsNullOrEmpty(app_orderby)) sql.OrderBy = app_orderby;

			if (filter.DateFrom != DateTime.MinValue)
			{
				sql.AddWhereGE(StatCollector.Fields.incDATE, filter.DateFrom);
			}
			// The end bound is only added when DateTo is neither DateTime.MinValue nor
			// DateTime.MaxValue; both mean "no end".
			if ((filter.DateTo != DateTime.MinValue) && (filter.DateTo != DateTime.MaxValue))
			{
				sql.AddWhereLE(StatCollector.Fields.incDATE, filter.DateTo.Time2359());
			}

			// Users are stored as "domain\login". Domain and login together give an exact match, a
			// domain alone matches "domain\%", and a login alone matches "%\login".
			if (!String.IsNullOrEmpty(filter.UserDomain))
			{
				if (!String.IsNullOrEmpty(filter.UserLogin))
				{
					sql.AddWhereEQ(StatCollector.Fields.incUSER, filter.UserDomain + "\\" + filter.UserLogin);
				}
				else
				{
					sql.AddWhereLK(StatCollector.Fields.incUSER, filter.UserDomain + "\\%");
				}
			}
			else if (!String.IsNullOrEmpty(filter.UserLogin))
			{
				sql.AddWhereLK(StatCollector.Fields.incUSER, "%\\" + filter.UserLogin);
			}
			if (!String.IsNullOrEmpty(filter.Server)) sql.AddWhereEQ(StatCollector.Fields.incQSITE, filter.Server, true);
			if (!String.IsNullOrEmpty(filter.QueueGroup)) sql.AddWhereEQ(StatCollector.Fields.incQGROUP, filter.QueueGroup, true);
			if (!String.IsNullOrEmpty(filter.Queue)) sql.AddWhereEQ(StatCollector.Fields.incQUEUE, filter.Queue, true);
			// Title and station are partial matches, built by SqlHelper.LikeMatch.
			if (!String.IsNullOrEmpty(filter.Title)) sql.AddWhereLK(StatCollector.Fields.incTITLE, SqlHelper.LikeMatch(filter.Title));
			if (!String.IsNullOrEmpty(filter.Station)) sql.AddWhereLK(StatCollector.Fields.incSTATION, SqlHelper.LikeMatch(filter.Station));

			return sql;
		}

		#endregion

		#region failAdd...

		/// <summary>
		/// Same as FailureAddDocument, except that it returns silently, adding nothing, until
		/// IsReady is set or while the StatsIsOnline flag is off.
		/// </summary>
		public void FailureSafeAddDocument(Watchdoc.HAL.IJob job, FailureCode code, Watchdoc.HAL.FailureType type, string error, string description)
		{
			// ne pas créer d'incidents lors du startup avant d'avoir terminé LoadRelatedData (+ il peut y en avoir énormément) !!
			if (!IsReady) return;
			// ne pas créer d'incidents pendant la période où les stats sont offline!
			if (!Context.StatusFlags.StatsIsOnline) return;

			FailureAddDocument(job, code, type, error, description);
		}

		/// <summary>
		/// Inserts one incident row for the job with positional values, so their order must follow
		/// the incidents table's column order. Throws if nothing is inserted, and rethrows
		/// non-fatal SQL errors after logging them.
		/// </summary>
		public void FailureAddDocument(Watchdoc.HAL.IJob job, FailureCode code, Watchdoc.HAL.FailureType type, string error, string description)
		{
			Contract.NotNull(job, "job");

			if (Sioux.IsProfile) Sioux.Profile(String.Format("FailureAddDocument,Job[{0}],{1},{2},{3},{4}",
				job.JobId, code, type, error, description));

			var sql = SQLProxy.CreateInsertQuery(StatCollector.Tables.Incidents);
			sql.FirstIsSeed = true;
			sql.AddValue((int)code);
			// From schema v1.42 on, a job without a positive StatId is stored with a NULL document
			// reference instead of its id.
			if (job.StatId <= 0 && this.DatabaseVersion >= StatDbVersion.v1_42_docNewStats) sql.AddNULL();
			else sql.AddValue(job.StatId);
			// One timestamp feeds the date column and its year, month, day, hour, weekday and
			// minute columns, so they always agree.
			DateTime current = DateTime.Now;
			sql.AddValue(current);
			sql.AddValueAscii(job.QueueId);
			sql.AddValue(error, FIELD_docTITLE_MAX);
			sql.AddValue(description);
			sql.AddValue(0); // SQL2000: extra
			sql.AddValue(0); // SQL2000: extra2
			sql.AddValue((int)type);
			sql.AddValue(job.Domain + "\\" + job.User);
			sql.AddValue(job.Title);
			sql.AddValue(job.StationName);
			sql.AddValue(current.Year);
			sql.AddValue(current.Month);
			sql.AddValue(current.Day);
			sql.AddValue(current.Hour);
			sql.AddValue((int)current.DayOfWeek);
			sql.AddValue(current.Minute);
			sql.AddValueAscii(job.Parent.GroupId);
			sql.AddValueAscii(job.Parent.ServerId);
			sql.AddNULL(); // incDATERESOLVED = not solved yet
			// The two trailing NULLs exist only from v1.42 on, so the number of values matches the
			// schema version.
			if (this.DatabaseVersion >= StatDbVersion.v1_42_docNewStats)
			{ // 09/02/2011	- vmfix 1343 & 1164
				sql.AddNULL();
				sql.AddNULL();
			}

			if (Sioux.IsDebug && IsDebugStats) Sioux.Debug("FailureAddDocument: " + sql);

			try
			{
				// A zero row count raises an exception inside the try. The filter accepts it, so
				// it is logged like an SQL error and then rethrown.
				long nproc = ExecuteNonQuery(sql);
				if (nproc == 0)
				{ // SQL Error ?
					throw new Exception("L'enregistrement de la statistique du document a échoué sans provoquer d'erreur SQL!");
				}
			}
			catch (Exception err) when (!ExceptionExtensions.IsFatalError(err))
			{
				Sioux.Error(String.Format("Failed to add an entry into the failure table ({0}) : {1}", sql, SqlHelper.GetErrorMessage(err, SQLProxy)));
				throw;
			}
		}

		/// <summary>
		/// Hands the call to FailureInternalAddPrinter with true as the last argument.
		/// </summary>
		public void FailureAddPrinter(Watchdoc.HAL.IPrinterQueue queue, FailureCode code, Watchdoc.HAL.FailureType type, string error, string description)
		{
			FailureInternalAddPrinter(queue, code, type, error, description, true);
		}

		/// <summary>
		/// Returns silently under the same IsReady and StatsIsOnline guards as
		/// FailureSafeAddDocument, and otherwise hands the call to
		/// FailureInternalAddAuthenticationIssue with false as the last argument.
		/// </summary>
		public void FailureSafeAddAuthenticationIssue(Watchdoc.HAL.IPrinterQueue queue, FailureCode code, Watchdoc.HAL.FailureType type, string error, string description, string user = null)
		{
			// ne pas créer d'incidents lors du startup avant d'avoir terminé LoadRelatedData (+ il peut y en avoir énormément) !!
			if (!IsReady) return;
			// ne pas créer d'incidents pendant la période où les stats sont offline!
			if (!Context.StatusFlags.StatsIsOnline) return;

			FailureInternalAddAuthenticationIssue(queue, code, type, error, description, user, false);
		}

		#endregion

		#endregion

	}

}
