namespace Renvolia.Watchdoc.Statistics
{
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Pricings;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using System;
	using Renvolia.Data.Replication;
	using Renvolia.FinishingEdition;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;

	#region Collecteur de statistiques

	public partial class StatCollector
	{

		#region Méthodes d'ajout d'entrées...

		/// <summary>
		/// Ajoute ou met à jour une entrée dans les statistiques
		/// </summary>
		/// <param name="log">Log d'une opération externe</param>
		/// <returns>L'indentifiant dans la table XREF</returns>
		public long DocumentAddExternal(HALLogEntry log)
		{
			// The profile message is built only when profiling is enabled.
			if (Sioux.IsProfile)
			{
				Sioux.Profile("StatCollector.DocumentAddExternal(LogEntry[" + log.JobId + ", " + log.Queue + "])");
			}
			Contract.NotNull(log);

			try
			{
				// A validation failure is always rethrown after logging. A stack trace is logged
				// only for likely bugs; other failures log only their type and message.
				log.Validate();
			}
			catch (Exception errValidation)
			{
				if (errValidation.IsLikelyBug())
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Failed to validate an external log #" + log.JobId, errValidation);
					}
				}
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error("Failed to validate an external log #" + log.JobId + ": [" + errValidation.GetType().Name + "] " + errValidation.Message);
					}
				}

				throw;
			}

			// The title and printer defaults are also written back into the caller's log entry.
			if (string.IsNullOrEmpty(log.Title)) log.Title = "No Title #" + log.JobId;
			if (string.IsNullOrEmpty(log.Printer)) log.Printer = log.Station ?? log.Queue;

			var queue = log.Queue;

			// Values are appended by position, so every AddValue/AddNULL, placeholders included,
			// must stay in the table's column order. Each version block below adds the columns
			// that exist from that schema version on. The blocks are cumulative and must keep the
			// same value count as in DocumentAddOperation.
			var q = SQLProxy.CreateInsertQuery(StatCollector.Tables.Documents);
			q.FirstIsSeed = true;
			q.AddValue(queue); // docSPOOLER
			q.AddValue(log.SpoolerId ?? default); // docSPOOLERID
			q.AddValueAscii(log.Key); // docKEY
			q.AddValue(log.Title, StatCollector.FIELD_docTITLE_MAX); // docTITLE
			q.AddValue(log.Domain); // docDOMAIN
			q.AddValue(log.User, 128); // docLOGIN
			q.AddValue(log.Station, 128); // docCOMPUTER
			q.AddValue(log.StationIP?.StartsWith("file://", StringComparison.Ordinal) == true ? "127.0.0.1" : log.StationIP, StatCollector.FIELD_docKEY_MAX); // docIP
			q.AddValue(log.Code, StatCollector.FIELD_docTITLE_MAX); // docCODE
			q.AddValue(log.Date); // docDATE
			q.AddValue(log.Pages); // docPAGES
			q.AddValue(log.Density); // docDENSITY
			q.AddNULL(); // docBACK
			q.AddValue(log.Media?.ToUpper() ?? "A4", StatCollector.FIELD_docKEY_MAX); // docSIZE
			q.AddValue(log.Surface); // docSURFACE
			
			// A size of zero or less is stored as NULL.
			if (log.Size <= 0) 
				q.AddNULL(); // docOCTETS
			else 
				q.AddValue(log.Size); // docOCTETS

			// The operation date falls back from Operation to DateUnblocked to Date, and then to
			// now. Year, month, day and hour are all taken from this one value so they agree.
			var opDate = (log.Operation != DateTime.MinValue) ? log.Operation : (log.DateUnblocked != DateTime.MinValue) ? log.DateUnblocked : log.Date;
			if (opDate == DateTime.MinValue) opDate = DateTime.Now;
			q.AddValue(opDate); // docOPERATION
			q.AddValue(log.Printer, StatCollector.FIELD_docTITLE_MAX); // docPRINTER
			q.AddValue(log.Status.ToString()); // docSTATUS
			q.AddValue(log.IsPrinted); // docPRINTED
			if (PaymentTransaction.IsNotEmptyId(log.TransactionId))
				q.AddValue(log.TransactionId); // docTRANSID
			else
				q.AddNULL(); // docTRANSID
			q.AddValue(log.IsColor); // docCOLOR
			q.AddValue(log.Type); // docTYPE
			q.AddValue(opDate.Year); // docYEAR
			q.AddValue(opDate.Month); // docMONTH
			q.AddValue(opDate.Day); // docDAY
			q.AddValue(opDate.Hour); // docHOUR

			// A cost of zero or less is stored as NULL.
			if (log.Cost > 0.0) 
				q.AddValue(log.Cost); // docPRICE
			else 
				q.AddNULL();

			q.AddValue(log.FullName, 128); // docFULLNAME
			q.AddValue(log.QueueGroup); // docFILE
			// Falls back to this server's id when the log names no site.
			if (!string.IsNullOrEmpty(log.QueueSite)) 
				q.AddValue(log.QueueSite); // docSITE
			else 
				q.AddValue(Context.ServerId);
			q.AddNULL(); // docGROUP
			q.AddValue(log.UID); // docUID
			if (!string.IsNullOrEmpty(log.Destination)) 
				q.AddValue(log.Destination); // docDEST
			else 
				q.AddNULL();
			q.AddValue(log.ColorPages); // docCOLORPAGES
			var formattedPages = log.LogicalPages;
			// Zero logical pages is stored as 1 here, but docPRINTEDPAGES below still uses the raw
			// count.
			if(0 == formattedPages) formattedPages = 1;
			q.AddValue(formattedPages); // docFORMATEDPAGES 
			q.AddValueOrNULL(log.RealCost, 0.0); // docREALCOST
			// A single-page job is never stored as duplex.
			q.AddValue(log.LogicalPages != 1 && log.IsDuplex); // docDUPLEX
			q.AddValue(log.IsStapled); // docSTAPLED
			q.AddValue(log.IsFolded); // docFOLDED
			q.AddValue((log.Paper ?? "STANDARD").ToUpperInvariant(), 64); // docPAPER
			q.AddValue(log.Tray); // docTRAY

			q.AddNULL(); // docORIGINALQUEUE

			q.AddNULL(); // docUNBLOCK

			// An unblock date is written when one is known. A job that was neither printed nor a
			// scan (with a non-null Type) gets NULL. Any other job uses its Date, or NULL when
			// Date is MinValue.
			if (log.DateUnblocked != DateTime.MinValue)
				q.AddValue(log.DateUnblocked); // docDATEUNBLOCK
			else if (!log.IsPrinted && log.Type != null && !log.Type.StartsWith("scan", StringComparison.Ordinal))
				q.AddNULL(); // docDATEUNBLOCK
			else
				q.AddValueOrNULL(log.Date, DateTime.MinValue); // docDATEUNBLOCK
			q.AddValueOrNULL(log.RealCost, 0.0); // docCOST
			q.AddNULL(); // docFILTER
			q.AddValue(log.IsEconoMode); // docECONO
			// Only Ok, Failed and Refused are treated as not final; those rows get the StillAlive
			// marker. Every other status writes NULL.
			if(IsStatusFinal(log.Status))
			{
				q.AddNULL(); // docMOVED
			}
			else
			{
				q.AddValue(DataReplicationManager.MovedFlags.StillAlive); //docMOVED
			}
			q.AddValue(log.IsPrinted ? log.LogicalPages : 0); // docPRINTEDPAGES
			q.AddNULL(); // docCURRENTQUEUESTATE
			q.AddNULL(); // docCURRENTQUEUEPAGES
			if(DatabaseVersion >= StatDbVersion.V42)
			{
				q.AddNULL(); //docGRAFTING: obsolete
				// The copy count is stored as at least 1.
				q.AddValue(Math.Max(1, log.Copies)); //docCOPIES
				q.AddValueAscii(log.SpoolFormat ?? "EXTERNAL"); //docSPOOLFORMAT
				// A spooler value of zero or less is stored as NULL, here and in the next two
				// columns.
				if (log.SpoolerPages > 0) 
					q.AddValue(log.SpoolerPages); //docSPOOLERPAGES
				else 
					q.AddNULL();
				if (log.SpoolerCopies > 0) 
					q.AddValue(log.SpoolerCopies); //docSPOOLERCOPIES
				else 
					q.AddNULL();
				if (log.SpoolerNup > 0) 
					q.AddValue(log.SpoolerNup); //docSPOOLERNUP
				else 
					q.AddNULL();
			}
			if (DatabaseVersion >= StatDbVersion.V51)
			{
				q.AddValue(log.IsColor);
				if (log.Copies > 1)
				{
					// Input values for a multi-copy external job are the totals divided by the
					// copy count and rounded up. For example, 7 pages over 2 copies gives 4.
					q.AddValue(Math.Ceiling(log.Pages / (double)log.Copies));
					q.AddValue(Math.Ceiling(log.LogicalPages / (double)log.Copies));
					q.AddValue(Math.Ceiling(log.ColorPages / (double)log.Copies));
				}
				else
				{
					q.AddValue(log.Pages);
					q.AddValue(log.LogicalPages);
					q.AddValue(log.ColorPages);
				}
				q.AddValue(log.IsDuplex);
				q.AddValue(Math.Max(1, log.Copies));
				// docCUTPAGESCOLOR is 0, followed by seven NULLs for the timing columns that
				// DocumentAddOperation fills.
				q.AddValue(0);
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
			}
			if (DatabaseVersion >= StatDbVersion.V54)
			{
				var spooler = log.SpoolerSource != null ? log.SpoolerSource + ":" + log.SpoolerId : log.SpoolerId?.ToString();
				// The value is cut to 63 characters plus "*", which keeps it at 64 and marks the
				// truncation.
				if (spooler?.Length > 64) spooler = spooler.Substring(0, 63) + "*";

				// The truncation is written back into the caller's log entry.
				if (log.ActorVersion?.Length > FIELD_docTRAY_MAX) log.ActorVersion = log.ActorVersion.Substring(0, FIELD_docTRAY_MAX);

				q.AddValue(log.IsCompleted); // docCOMPLETED
				q.AddNULL(); // docJOBGUID
				q.AddValue(log.Type == "scan" || log.Type == "copy"); // docMODIFIED: job arrivé par cette voie "SCANNED" modifié par défaut
				q.AddValue(log.Type != "scan" && log.Status != DocumentStatusCode.Blocked && log.Status != DocumentStatusCode.NotEnoughMoney && log.Status != DocumentStatusCode.AuthenticationRequired); // docSAVING: a priori les jobs distant sont sauvegardés sur place
				q.AddNULL(); // docRATIO
				q.AddNULL(); // docTIMETOTAL
				q.AddValueAscii(spooler); // docSPOOLERID
				q.AddNULL(); // docSPOOLERUSER (aussi appelé "Owner" : un compte distant ne peut pas être associé à ce champ car il peut appartenir à n'importe quel domaine (cf. Var_Id_Users))
				q.AddNULL(); // docSPOOLERTYPE
				q.AddValue("EXTERNAL"); // docSPOOLERVERSION: External jobs can only come from a spooler file (for now)
				q.AddNULL(); // docSPOOLERORIGIN: Application FinishingEdition (pour les jobs spoolés par le spooleur Watchdoc)
				q.AddNULL(); // docSPOOLERASSOCIATION: reference DMC (chaîne d'api.wDoc.dll)
				q.AddNULL(); // docSPOOLERUSERMODE: Mode d'authentification
				q.AddValue(log.ActorType); // docACTORTYPE: type/origine de la source du job
				q.AddValue(log.ActorVersion); // docACTORVERSION: sous type/version de la source du job (généralement: version de l'application)
				q.AddValue(log.ActorOrigin); // docACTORORIGIN: origine 

				q.AddNULL(); //docRULEID: added for 5.2 (SQLite)
				q.AddNULL(); //docPRINTERCLASS: added for 5.3/5.5/5.6 (MSSQL)
				q.AddNULL(); //docNBPRINTERS: added for 5.6 (MSSQL)
			}

			if (DatabaseVersion >= StatDbVersion.V60)
			{
				var printerQueue = Context.GetQueue(log.Queue);
				var siteId = printerQueue?.GeoSiteId;
				if (!string.IsNullOrEmpty(siteId))
					q.AddValue(siteId); //docGEOSITEID
				else
					q.AddNULL();

				// A job counts as foldable when it is A3, or when its surface per logical page
				// exceeds 1197. For example, surface 2400 over 2 pages gives 1200, which is
				// foldable. Zero logical pages divides by 1.
				var isDocFoldable = (log.Media ?? "A4") == "A3" || ((log.Surface / (log.LogicalPages > 0 ? log.LogicalPages : 1)) > 1197);
				q.AddValue(isDocFoldable); //docFOLDABLE
				q.AddNULL(); //docSPARE7
				q.AddNULL(); //docSPARE8
				q.AddNULL(); //docSPARE9
				q.AddNULL(); //docSPARE10
			}

			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug("StatCollector.DocumentAddExternal(LogEntry[" + log.JobId + ", " + log.Queue + "]) : " + q);
			}
			try
			{
				// The insert and the identity lookup run together. A null id is treated as a
				// failed insert.
				object id = ExecuteNonQueryThenScalar(q, q.Proxy.GetLastIdentityQuery(StatCollector.Tables.Documents, "docID"));
				if (id == null) throw new Exception("L'enregistrement de la statistique du document a échoué sans provoquer d'erreur SQL!");
				return SqlHelper.ObjectToLong(id);
			}
			catch (Exception e)
			{
				Sioux.Error(string.Format("Error while adding an external log ({0}) : {1}", q, e.GetErrorMessage(SQLProxy)));
				throw;
			}
		}

		/// <summary>Indique si un statut déclenche la marque du document comme terminé</summary>
		private bool IsStatusFinal(DocumentStatusCode status)
		{
			if (status == DocumentStatusCode.Ok) return false;
			if (status == DocumentStatusCode.Failed) return false;
			if (status == DocumentStatusCode.Refused) return false;

			return true;
		}

		/// <summary>Ajoute ou met à jour une entrée dans les documents</summary>
		/// <returns>L'indentifiant dans la table XREF</returns>
		public long DocumentAddOperation(Job job, DocumentStatusCode status, bool completed, bool printed, long? transactionId, string printerName = null, string queueId = null)
		{
			Contract.NotNull(job);
			if (Sioux.IsProfile)
			{
				Sioux.Profile(string.Format("StatCollector.DocumentAddOperation(Job[{0}], {1}, {2}, {3}, {4})", job.JobId, status, completed ? "Completed" : "NotCompleted", printed ? "Printed" : "NotPrinted", transactionId));
			}

			var q = SQLProxy.CreateInsertQuery(StatCollector.Tables.Documents);
			q.FirstIsSeed = true;
			q.AddValueAscii(job.Queue.Id); // docSPOOLER
			q.AddValue(job.StatJobId ?? default); // docSPOOLERID
			q.AddValueAscii(job.Key); // docKEY
			q.AddValue(job.Title, StatCollector.FIELD_docTITLE_MAX); // docTITLE
			q.AddValueAscii(job.Domain); // docDOMAIN
			q.AddValue(job.User, 128); // docLOGIN
			q.AddValue(job.StationDNS); // docCOMPUTER
			q.AddValue(job.StationIP); // docIP
			q.AddValue(job.Code); // docCODE
			q.AddValue(job.Date); // docDATE
			q.AddValue(job.Sheets); // docPAGES
			q.AddValue(job.ImageDensity); // docDENSITY
			q.AddNULL(); // docBACK
			q.AddValue(job.MediaName?.ToUpper() ?? "A4", StatCollector.FIELD_docKEY_MAX); // docSIZE
			q.AddValue(job.Surface); // docSURFACE
			
			if (job.Size <= 0) q.AddNULL(); //docOCTETS
			else q.AddValue(job.Size); // docOCTETS

			// One timestamp feeds the operation date and its year, month, day and hour columns, so
			// they cannot straddle a boundary.
			var now = DateTime.Now;
			q.AddValue(now); // docOPERATION: date de demande d'impression (au sens de validation du PIN)
			q.AddValue(printerName ?? job.Printer.Name); // docPRINTER
			q.AddValueAscii(status.ToString());
			q.AddValue(printed); // docPRINTED
			if (PaymentTransaction.IsEmptyId(transactionId)) 
				q.AddNULL(); // docTRANSID
			else 
				q.AddValue(transactionId.Value); // docTRANSID
			q.AddValue(job.IsColor); // docCOLOR
			q.AddValue(job.Type); // docTYPE
			q.AddValue(now.Year); // docYEAR
			q.AddValue(now.Month); // docMONTH
			q.AddValue(now.Day); // docDAY
			q.AddValue(now.Hour); // docHOUR
			//8/10/15 abandon de la mise à jour de docPRICE car seule cette colonne indique le coût à facturer lors d'une impression réussie (en tout cas en v5.x)
			if (job.UnblockCost > 0.0) 
				q.AddValue(job.UnblockCost); // docPRICE
			else 
				q.AddNULL();
			
			q.AddValue(job.FullName, 128); // docFULLNAME
			q.AddValueAscii(job.Queue.GroupId); // docFILE
			q.AddValueAscii(job.Queue.ServerId); // docSITE
			q.AddValueAscii(job.StationOS); // docGROUP
			q.AddValueAscii(job.LogUID); // docUID
			q.AddNULL(); // docDEST
			// Colour pages are stored as totals across all copies.
			q.AddValue(job.ColorPages * job.Copies); // docCOLORPAGES
			var formattedPages = job.LogicalPages * job.Copies;
			// When the total is zero or less, a job with zero copies but some pages keeps its page
			// count, and anything else becomes 1. For example, 3 pages with 0 copies gives 3.
			if(formattedPages <= 0) formattedPages = job.Copies == 0 && job.LogicalPages>0? job.LogicalPages : 1;
			q.AddValue(formattedPages); // docFORMATEDPAGES 
			q.AddValueOrNULL(job.InitialCost, 0.0); // docREALCOST
			// The page total across all copies decides this, so exactly one printed page is never
			// stored as duplex.
			q.AddValue(job.LogicalPages * job.Copies != 1 && job.IsDuplex); // docDUPLEX
			q.AddValue(job.IsStapled); // docSTAPLED
			q.AddValue(job.IsFolded); // docFOLDED
			
			var paper = job.Paper;
			q.AddValue( (paper ?? "STANDARD").ToUpperInvariant()); // docPAPER
			q.AddValue(job.Tray); // docTRAY

			q.AddNULL();

			var originalQueueId = job.OriginalQueueId;
			// The original queue is stored only when it differs from the given queue, or from the
			// printer's queue when none is given. Otherwise it is NULL.
			q.AddValue(originalQueueId != (queueId ?? job.Printer.Queue.Id) ? originalQueueId : null); // docORIGINALQUEUE

			q.AddValue(job.DateUnblocked); // docDATEUNBLOCK
			q.AddValueOrNULL(job.RealCost, 0.0); // docCOST
			q.AddValue(job.LastFilterId); // docFILTER
			q.AddValue(job.IsEconoMode); // docECONO

			if(IsStatusFinal(status))
			{
				q.AddNULL(); // docMOVED
			}
			else
			{
				q.AddValue(DataReplicationManager.MovedFlags.StillAlive); //docMOVED
			}
			q.AddValue(printed ? job.LogicalPages * job.Copies : 0); // docPRINTEDPAGES
			var queue = job.Queue;
			q.AddValue(queue.Status.ToString()); // docCURRENTQUEUESTATE
			// Shows the pages to print when the job is unblocked, and the blocked pages otherwise.
			q.AddValue(job.IsUnblocked? queue.PagesToPrint : queue.PagesBlocked); // docCURRENTQUEUEPAGES
			
			if (DatabaseVersion >= StatDbVersion.V42)
			{
				q.AddNULL(); //docGRAFTING: obsolete
				q.AddValue(Math.Max(1, job.Copies)); //docCOPIES
				q.AddValueAscii(job.SpoolFormat, 20); //docSPOOLFORMAT
				q.AddValue(job.SpoolerPages); //docSPOOLERPAGES
				q.AddValue(job.SpoolerCopies); //docSPOOLERCOPIES
				q.AddValue(job.SpoolerNup); //docSPOOLERNUP
			}
			if (DatabaseVersion >= StatDbVersion.V51)
			{
				q.AddValue(job.InIsColor); //docINPUTCOLOR
				q.AddValue(job.InSheets); //docINPUTSHEETS
				q.AddValue(job.InLogicalPages); //docINPUTPAGES
				q.AddValue(job.InColorPages); //docINPUTCOLORPAGES
				q.AddValue(job.InIsDuplex); //docINPUTDUPLEX
				q.AddValue(Math.Max(1, job.InCopies)); //docINPUTCOPIES
				q.AddValue(job.CutPagesColorCount); //docCUTPAGESCOLOR
				q.AddValue(job.TimeSpooling); //docTIMESPOOLING
				q.AddValue(job.TimeWaitParsing); //docTIMEWAITPARSING
				q.AddValue(job.TimeParsing); //docTIMEPARSING
				q.AddValue(job.TimeAuthUser); //docTIMEAUTHUSER
				q.AddValue(job.TimeWaitUser); //docTIMEWAITUSER
				q.AddValue(job.TimeWaitQueue); //docTIMEWAITQUEUE
				q.AddValue(job.TimePrinting); //docTIMEPRINTING
			}
			if (DatabaseVersion >= StatDbVersion.V54)
			{
				// docJOBGUID: identifiant unique du job selon son spooleur d'entrée (à ne pas confondre avec docSPOOLERID qui unique, mais spooleur/site local)
				var spooler = job.SpoolerSource + ":" + job.SpoolerId;
				if (spooler.Length > 64) spooler = spooler.Substring(0, 63) + "*";

				q.AddValue(completed); // docCOMPLETED
				q.AddValue(job.IsModified); // docMODIFIED
				q.AddValue(job.HasPhysicalInput); // docSAVING
				q.AddValue(job.HasPhysicalOutput); // docRATIO
				q.AddValue(job.IsSaving); // docTIMETOTAL
				q.AddNULL(); // docJOBGUID
				q.AddValueAscii(spooler); // docSPOOLERID
				q.AddValue(job.HALJob?.User); // docSPOOLERUSER (aussi appelé "Owner")
				q.AddValue(job.ServerId); // docSPOOLERTYPE (now contains the job's source type: LOCAL or REMOTE)
				if (job.IsRemoteJob)
				{
					q.AddValue("REMOTE"); // docSPOOLERVERSION (ready for versioning remote spoolers)
					q.AddNULL(); // docSPOOLERORIGIN (only for local jobs)
				}
				else
				{
					q.AddValue("LOCAL"); // docSPOOLERVERSION
					q.AddValue(Context.ServerVersion); // docSPOOLERORIGIN
				}
				q.AddNULL(); // docSPOOLERASSOCIATION: reference DMC (chaîne d'api.wDoc.dll)
				q.AddNULL(); // docSPOOLERUSERMODE: Mode d'authentification

				var desired = job.JobConfiguration;
				var appVersion = desired?.ApplicationVersion;
				if (appVersion?.Length > FIELD_docTRAY_MAX) appVersion = appVersion.Substring(0, FIELD_docTRAY_MAX);
				// A job without a configuration is recorded as "winspl".
				q.AddValue(desired?.Application ?? "winspl"); // docACTORTYPE: type/origine du job
				q.AddValue(appVersion); // docACTORVERSION: version de l'application
				q.AddValue(desired?.Origin); // docACTORORIGIN: origine de la source ("LOCAL.IMPRESSION", "LOCAL.FOLDER", "EXTERNAL")
				q.AddValue(desired?.ApplicationUser); // docACTORUSER

				q.AddNULL(); //docRULEID: added for 5.2 (SQLite)
				q.AddNULL(); //docPRINTERCLASS: added for 5.3/5.5/5.6 (MSSQL)
			}

			if (DatabaseVersion >= StatDbVersion.V60)
			{
				// doc.GeoSite is nullable (but non zero length string only)
				if (!string.IsNullOrEmpty(job.Queue.GeoSiteId))
					q.AddValue(job.Queue.GeoSiteId); //docGEOSITEID
				else
					q.AddNULL(); //docGEOSITEID

				var isDocFoldable = (job.MediaName ?? "A4") == "A3" || ((job.Surface / (job.LogicalPages > 0 ? job.LogicalPages : 1)) > 1197);
				q.AddValue(isDocFoldable); //docFOLDABLE
				q.AddNULL(); //docSPARE7
				q.AddNULL(); //docSPARE8
				q.AddNULL(); //docSPARE9
				q.AddNULL(); //docSPARE10
			}

			if (Sioux.IsDebug && IsDebugStats)
			{
				Sioux.Debug(string.Format("StatCollector.DocumentAddOperation(Job[{0}], {1}, {2}, {3}) : {4}", job.JobId, status, printed ? "Printed" : "NotPrinted", transactionId, q));
			}
			long dbId;
			try
			{
				object id = ExecuteNonQueryThenScalar(q, q.Proxy.GetLastIdentityQuery(StatCollector.Tables.Documents, "docID"));
				if (id == null) throw new Exception("Recording of the stat entry for Job[" + job.JobId + "] has failed without any error! Database may be read-only.");
				dbId = SqlHelper.ObjectToLong(id);
				// The event rows are written after the document row exists. Any failure while
				// writing them is logged and rethrown as a failure of the whole job.
				DocumentEventAdd(dbId, job);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error(string.Format("Error while adding SQL infos for Job[{0}] ({1}) : {2}", job.JobId, q, e.GetErrorMessage(SQLProxy)));
				throw;
			}
			return dbId;
		}

		/// <summary>Enregistrer les transformations sur les pages ou les copies d'un document</summary>
		/// <param name="docID">Identifiant du document auquel doit être rattaché l'événement (table Documents, required)</param>
		/// <param name="job">Source de cet événement (Job, required)</param>
		public void DocumentEventAdd(long docID, Job job)
		{
			// Enregistrer les transformations en mode scan (table DocumentsEvents)
			if (DatabaseVersion >= StatDbVersion.V51)
			{
				var queue = job.Queue;
				var inputLogicalPages = job.InLogicalPages;
				var inputColorPages = job.InColorPages;
				var inputCopies = job.InCopies;
				var inputColor = job.InIsColor;
				var inputDuplex = job.InIsDuplex;
				// -1 when copies were reduced, +1 when they were increased, 0 when unchanged or
				// not transformed. For example, InCopies 5 and Copies 2 gives -1. A reduction is
				// recorded before the page cuts, and an increase is recorded last.
				var copiesTransformationFilter = job.CopiesTransformation != FinishingModificationType.None
					&& job.InCopies != job.Copies
					? (job.InCopies - job.Copies > 0 ? -1 : 1) : 0;

				// Savings are chained. Each step below recomputes them with its change applied and
				// records the difference from the previous figure, so the order of the steps
				// decides which change each saving is attributed to. For example, 10 before and 7
				// after gives 3 for that step.
				var savings = job.TransformationSavings(queue,
					inputLogicalPages,
					inputColorPages,
					inputCopies,
					inputColor,
					inputDuplex,job.MediaName,job.SurfaceRatio);

				// enregistrer l'evenement de conversion couleur
				if (job.TargetQueue != null)
				{
					// From here on, every saving is computed against the target queue. The
					// redirection event keeps the price difference between the two queues.
					queue = job.TargetQueue;
					var newSavings = job.TransformationSavings(queue,
						inputLogicalPages,
						inputColorPages,
						inputCopies,
						inputColor,
						inputDuplex,job.MediaName,job.SurfaceRatio);

					var conversionSavings = savings - newSavings;
					savings = newSavings;

					DocumentEventAddRedirectionOperation(job.JobId, docID, job.Queue.Name, null, 1, conversionSavings);
				}

				// enregistrer la copie par document
				if (copiesTransformationFilter == -1) // copy per document
				{
					inputCopies = job.Copies;
					var newSavings = job.TransformationSavings(queue,
						inputLogicalPages,
						inputColorPages,
						inputCopies,
						inputColor,
						inputDuplex,job.MediaName,job.SurfaceRatio);

					var copyPerDocumentSavings = savings - newSavings;
					savings = newSavings;

					// Event 4 records the original copy count as the previous value and the new
					// count as the value.
					DocumentEventAddTransformationOperation(job.JobId, docID, (int)DocumentEvents_Transformation.NumCopies, null, (int)job.CopiesTransformation, job.InCopies, inputCopies, copyPerDocumentSavings);
				}

				// enregistrer le cut des pages couleurs
				if (job.CutPagesColorCount > 0)
				{
					// A colour cut removes pages from both the logical and the colour counts. The
					// colour flag then follows whatever colour pages remain.
					inputLogicalPages -= job.CutPagesColorCount;
					inputColorPages -= job.CutPagesColorCount;
					inputColor = inputColorPages > 0;

					var newSavings = job.TransformationSavings(queue,
						inputLogicalPages,
						inputColorPages,
						inputCopies,
						inputColor,
						inputDuplex,job.MediaName,job.SurfaceRatio);

					var colorPageCutSavings = savings - newSavings;
					savings = newSavings;

					DocumentEventAddTransformationOperation(job.JobId, docID, (int)DocumentEvents_Transformation.CutPagesColor, null, 1, null /* input */, job.CutPagesColorCount /* changed */, colorPageCutSavings);
				}

				// entrée bouton "NB>MONO"
				if (job.CutPagesMonoCount > 0)
				{
					// A mono cut removes only logical pages, so the colour count and flag stay as
					// they are.
					inputLogicalPages -= job.CutPagesMonoCount;

					var newSavings = job.TransformationSavings(queue,
						inputLogicalPages,
						inputColorPages,
						inputCopies,
						inputColor,
						inputDuplex, job.MediaName, job.SurfaceRatio);

					var MonoPageCutSavings = savings - newSavings;
					savings = newSavings;

					DocumentEventAddTransformationOperation(job.JobId, docID, (int)DocumentEvents_Transformation.CutPagesMono, null, 1, null /* input */, job.CutPagesMonoCount /* changed */, MonoPageCutSavings);
				}

				// enregistrer la duplexisation
				if (job.DuplexTransformation != FinishingModificationType.None)
				{
					// The input duplex flag is replaced by the final one. The event is 3 when the
					// input was already duplex and 2 otherwise.
					inputDuplex = job.IsDuplex;

					var newSavings = job.TransformationSavings(queue,
						inputLogicalPages,
						inputColorPages,
						inputCopies,
						inputColor,
						inputDuplex,job.MediaName,job.SurfaceRatio);
					var docTransEventDuplex = (int)(job.InIsDuplex ? DocumentEvents_Transformation.DuplexToSimplex : DocumentEvents_Transformation.SimplexToDuplex);
					var duplexSavings = savings - newSavings;
					savings = newSavings;

					DocumentEventAddTransformationOperation(job.JobId, docID, docTransEventDuplex, null, (int)job.DuplexTransformation, (job.InIsDuplex ? 1 : 0), (inputDuplex ? 1 : 0), duplexSavings);
				}

				// enregistrer la transformation en monochrome
				if (job.ColorTransformation != FinishingModificationType.None)
				{
					var oldInputColorPages = inputColorPages;
					// Colour conversion zeroes the colour pages. The event records the count from
					// before the conversion as the previous value.
					inputColorPages = 0;
					inputColor = false;
					var newSavings = job.TransformationSavings(queue,
						inputLogicalPages,
						inputColorPages,
						inputCopies,
						inputColor,
						inputDuplex,job.MediaName,job.SurfaceRatio);

					var docTransEventMono = (int)DocumentEvents_Transformation.ColorToBW;
					var colorConversionSavings = savings - newSavings;
					savings = newSavings;

					DocumentEventAddTransformationOperation(job.JobId, docID, docTransEventMono, null, (int)job.ColorTransformation,
						oldInputColorPages, 0, colorConversionSavings);
				}

				// enregistrer la copie par page
				if (copiesTransformationFilter == 1) // copy per page
				{
					inputCopies = job.Copies;
					var newSavings = job.TransformationSavings(queue,
						inputLogicalPages,
						inputColorPages,
						inputCopies,
						inputColor,
						inputDuplex,job.MediaName,job.SurfaceRatio);

					var copyPerDocumentSavings = savings - newSavings;
					savings = newSavings;

					DocumentEventAddTransformationOperation(job.JobId, docID, (int)DocumentEvents_Transformation.NumCopies, null, (int)job.CopiesTransformation, job.InCopies, inputCopies, copyPerDocumentSavings);
				}
			}
		}

		/// <summary>Enregistrer une transformation sur le document</summary>
		/// <param name="jobId">identifiant public du document affecté à ce job (context)</param>
		/// <param name="docID">Identifiant du document affecté</param>
		/// <param name="transevtID">Identifiant de l'action d'impression effectuée lors de la transformation</param>
		/// <param name="docevtFILTER">Identifiant du filtre appliqué à ce job (si applicable)</param>
		/// <param name="docevtTYPE">type de la modification enregistrée (FinishingModificationType)</param>
		/// <param name="docevtPREVIOUS">valeur antérieure: valeur du champ concerné avant sa modification</param>
		/// <param name="docevtVALUE">nouvelle valeur: paramètre de l'effet appliqué</param>
		/// <param name="docevtSAVINGS">économie réalisée suite à cette opération (ignored if NULL)</param>
		/// <returns>true si l'enregistrement a réussi ou false sinon</returns>
		public bool DocumentEventAddTransformationOperation(string jobId, long docID, int transevtID, string docevtFILTER, int? docevtTYPE, int? docevtPREVIOUS, int? docevtVALUE, double? docevtSAVINGS)
		{
			try
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile(string.Format("StatCollector.DocumentEventAddTransformationOperation(Job[{0}], {1})", jobId, transevtID));
				}

				var q = SQLProxy.CreateInsertQuery(StatCollector.Tables.DocumentsEvents);
				q.FirstIsSeed = false;
				q.AddValue(docID); // docevtDOCID
				// Operation 1 marks a transformation, while the redirection insert writes 2.
				q.AddValue((int)DocumentEventsType.Transformation); // docevtOPERATION
				q.AddValue(DateTime.Now); // docevtDATE
				if (string.IsNullOrEmpty(docevtFILTER))
					q.AddNULL(); // docevtFILTER: HAL
				else
					q.AddValue(docevtFILTER); // docevtFILTER
				// econo
				if (docevtSAVINGS.HasValue)
					q.AddValue(docevtSAVINGS); // docevtPRICE
				else
					q.AddNULL(); // docevtPRICE
				q.AddNULL(); // docevtORIGINALQUEUE: pas de transfert interne dans le cas d'une modification (uniquement pour les redirections)
				q.AddNULL(); // docevtDEST: destination de l'impression (ex: pour le transfert en PDF)
				q.AddNULL(); // docevtUID: Identifiant du compte utilisateur utilisé pour développer le job si différent de celui qui lance l'impression (ex: désactivation du décompte de crédit/quotas sous un compte "MACHINE")
				q.AddValue(transevtID); // docevtTR
				q.AddValue(docevtVALUE); // docevtVALUE
				q.AddValue(docevtPREVIOUS); // docevtPREVIOUS
				// A missing type is stored as 0.
				q.AddValue(docevtTYPE.HasValue ? docevtTYPE.Value : 0); // docevtTYPE
				// Trailing NULLs fill the remaining columns of the positional insert.
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
				if (Sioux.IsDebug && IsDebugStats)
				{
					Sioux.Debug(string.Format("StatCollector.DocumentEventAddTransformationOperation(Job[{0}]) : {1}", jobId, q));
				}

				// Returns false only when no row was affected. Errors are rethrown after logging.
				return ExecuteNonQuery(q) > 0;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error(string.Format("Error while adding SQL transformation event infos for Job[{0}] (transformation event: {1}) : {2}", jobId, transevtID, e.GetErrorMessage(SQLProxy)));
				throw;
			}
		}

		/// <summary>Enregistrer une redirection du document</summary>
		/// <param name="jobId">jobId (public) du job associé au document</param>
		/// <param name="docID">Identifiant du document affecté</param>
		/// <param name="sourceQueueId">Identifiant de la file d'attente ici</param>
		/// <param name="docevtFILTER">Identifiant du filtre appliqué à ce job (si applicable)</param>
		/// <param name="docevtTYPE">HAL or FinishingModificationType.Redirection (nombre)</param>
		/// <param name="docevtSAVINGS">The cost of the transformation (in €): problably the new price</param>
		/// <returns>true si l'enregistrement a réussi ou false sinon</returns>
		public bool DocumentEventAddRedirectionOperation(string jobId, long docID, string sourceQueueId, string docevtFILTER, int? docevtTYPE, double? docevtSAVINGS)
		{
			try
			{
				if (Sioux.IsProfile)
				{
					Sioux.Profile("StatCollector.DocumentEventAddRedirectionOperation(Job[" + jobId + "], " + sourceQueueId + ")");
				}
				var q = SQLProxy.CreateInsertQuery(StatCollector.Tables.DocumentsEvents);
				q.FirstIsSeed = false;
				q.AddValue(docID); // docevtDOCID
				q.AddValue((int)DocumentEventsType.Redirection); // docevtOPERATION
				q.AddValue(DateTime.Now); // docevtDATE
				if (string.IsNullOrEmpty(docevtFILTER))
					q.AddNULL(); // docevtFILTER: HAL
				else
					q.AddValue(docevtFILTER); // docevtFILTER
				// econo
				q.AddValue(docevtSAVINGS); // docevtPRICE
				q.AddNULL();
				q.AddValue(sourceQueueId);
				
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
				// A missing type is stored as 0.
				q.AddValue(docevtTYPE.HasValue ? docevtTYPE.Value : 0); // docevtTYPE
				q.AddNULL();
				q.AddNULL();
				q.AddNULL();
				if (Sioux.IsDebug && IsDebugStats)
				{
					Sioux.Debug(string.Format("StatCollector.DocumentEventAddRedirectionOperation(Job[{0}]) : {1}", jobId, q));
				}

				return ExecuteNonQuery(q) > 0;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Error while adding SQL redirection event infos for Job[" + jobId + "] (source queue id : " + sourceQueueId + ") : " + e.GetErrorMessage(SQLProxy));
				throw;
			}
		}
		#endregion

	}
	#endregion
}
