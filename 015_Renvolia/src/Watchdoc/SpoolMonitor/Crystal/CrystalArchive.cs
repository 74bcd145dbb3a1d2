namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using System;
	using System.Collections.Generic;
	using System.Security;
	using System.Text;
	using System.Threading;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Tools.Crystal;
	using Renvolia.Threading.Tasks;

	/// <summary>
	/// Defines the methods to deal with archiving.
	/// </summary>
	public class CrystalArchive
	{
		/// <summary>
		/// SIOUX log sink
		/// </summary>
		static private readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalArchive");

		/// <summary>
		/// Reference to the Watchdoc context.
		/// </summary>
		public WatchdocContext Context { get; }

		/// <summary>
		/// Reference to the Crystal AWD instance..
		/// </summary>
		private CrystalAWD Crystal { get; }

		/// <summary>
		/// Returns the main XML builder.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = new CrystalXmlWriter("crystal", "awd", "http://www.printvendor.example/XML/Watchdoc/1.1");

		/// <summary>
		/// Creates an instance of CrystalArchive.
		/// </summary>
		/// <param name="crystal"></param>
		public CrystalArchive(CrystalAWD crystal)
		{
			this.Context = crystal.Context;
			this.Crystal = crystal;
		}

		/// <summary>
		/// Checks the session validity and requests admin rights.
		/// </summary>
		/// <param name="sessionId">SessionId</param>
		/// <param name="xml">XML Configuration. Archive operation to execute.</param>
		/// <param name="filterQueue">Filter - Queue name. Optional.</param>
		/// <param name="filterQueueGroup">Filter - Queue group name. Optional.</param>
		/// <param name="filterStation">Filter - StationName, station name.</param>
		/// <param name="filterDomain">Filter - Domain name.</param>
		/// <param name="filterUser">Filter - User name.</param>
		/// <param name="filterFullName">Filter - Full name of the user.</param>
		/// <param name="filterTitle">Filter - Job title.</param>
		/// <param name="filterType">Filter - Job language type name.</param>
		/// <param name="filterCode">Filter - Comparative code.</param>
		public void AdminQueuesArchiveAllJobs(
			string sessionId,
			string xml,
			string filterQueue,
			string filterQueueGroup,
			string filterStation,
			string filterDomain,
			string filterUser,
			string filterFullName,
			string filterTitle,
			string filterType,
			string filterCode
		)
		{
			try
			{
				this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);
				Token token = this.Context.Authentication.GetToken(sessionId);

				// Null filters become empty so the Length checks and the later filter call see
				// strings.
				if (filterQueue == null)
				{
					filterQueue = "";
				}
				if (filterQueueGroup == null)
				{
					filterQueueGroup = String.Empty;
				}
				if (filterStation == null)
				{
					filterStation = String.Empty;
				}
				if (filterDomain == null)
				{
					filterDomain = String.Empty;
				}
				if (filterUser == null)
				{
					filterUser = String.Empty;
				}
				if (filterFullName == null)
				{
					filterFullName = String.Empty;
				}
				if (filterTitle == null)
				{
					filterTitle = String.Empty;
				}
				if (filterType == null)
				{
					filterType = String.Empty;
				}
				if (filterCode == null)
				{
					filterCode = String.Empty;
				}

				if (Sioux.IsInfo) Sioux.Info("CrystalArchive.AdminQueuesArchiveAllJobs(" + filterQueue + "," + filterStation + "," + filterUser + "," + filterTitle + "," + filterType + ")");

				XmlDocument xDoc = new XmlDocument();
				xDoc.LoadXml(xml);

				if (xDoc.DocumentElement?.Name != "archive")
				{
					throw new ArgumentException("Invalid root '" + xDoc.DocumentElement?.Name + "' found. 'archive' expected!", "xml");
				}
				// The values are uppercased so the XML values match InternalArchiveJob's cases
				// regardless of letter case. Missing tags default to archive-then-delete into the
				// owner's storage.
				string tagValue = KTL.GetTag(xDoc, "/archive/action", "ARCHIVEDELETE").ToUpperInvariant();
				string storageValue = KTL.GetTag(xDoc, "/archive/storage", "OWNER").ToUpperInvariant();
				bool lockArchiveValue = KTL.GetTagBool(xDoc, "/archive/locked", false);

				List<Job> list = new List<Job>();

				// recherche simple

				if (filterQueue.Length > 0)
				{ //get Jobs for a specific queue
					JobQueue queue = this.Context.GetQueue(filterQueue, false) as JobQueue;
					if (queue == null)
					{
						throw new ArgumentException("Queue '" + filterQueue + "' is unknown", "filterQueue");
					}
					queue.ListJobs(token, list, true, null, null);
				}
				else if (filterQueueGroup.Length > 0)
				{ //get Jobs for a group of queues
					PrinterQueueGroup group = this.Context.GetGroup(filterQueueGroup, false);
					if (group == null)
					{
						throw new ArgumentException("The queue group  '" + filterQueueGroup + "' is unknown", "filterQueueGroup");
					}
					foreach (var _q in group.GetMembers()) //iterate on queues
					{
						// Only members that are JobQueue instances are listed; other member types
						// are skipped.
						if (_q is JobQueue queue)
						{
							queue.ListJobs(token, list, true, null, null);
						}
					}
				}
				else
				{ //get all Jobs visualisable by admin (proxies)
					this.Crystal.EnumJobsVisibleByAdmin(token, list);
				}

				//execute filter
				this.Crystal.Jobs.AdminJobsListFilter(list, filterStation, filterDomain, filterUser, filterFullName, filterTitle, filterType, filterCode);

				// for each job in list : archiving
				foreach (Job job in list)
				{
					// Each job is isolated so one failure is logged and the rest are still
					// archived. Thread aborts are rethrown so the request can still be torn down.
					try
					{
						bool sticky = job.Queue.IsBackupStickyEnabled;
						DateTime expire = DateTime.MaxValue;
						// The expiry is taken from the job's own queue, using the sticky timeout
						// when sticky backup is on. A zero or negative delay keeps
						// DateTime.MaxValue, so the archive never expires. For example, a 2-hour
						// timeout at 10:00 expires at 12:00.
						TimeSpan delay = sticky
						   ? job.Queue.BackupStickyTimeout
						   : job.Queue.BackupTimeout;
						if (delay > TimeSpan.Zero)
						{
							expire = DateTime.Now.Add(delay);
						}

						this.InternalArchiveJob(token, job, null, tagValue, storageValue, sticky, lockArchiveValue, expire);
					}
					catch (System.Threading.ThreadAbortException)
					{
						throw;
					}
					catch (Exception ex)
					{
						if (ex.IsLikelyBug())
						{
							Sioux.Error(string.Format("Impossible to archive {0}", job), ex);
						}
						else
						{
							Sioux.Error(string.Format("Impossible to archive {0}: [{1}] {2}", job, ex.GetType().Name, ex.Message));
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Only setup, lookup and filter errors reach this handler; per-job archive errors
				// were already logged and swallowed.
				throw CrystalAWD.ReportError("CrystalArchive.AdminQueuesArchiveAllJobs,...," + filterQueue + "," + filterQueueGroup + "," + filterStation + "," + filterDomain + "," + filterUser + "," + filterFullName + "," + filterTitle + "," + filterType + "," + filterCode, ex);
			}
		}

		/// <summary>
		/// Backups a list of jobs.
		/// </summary>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="idlist">Job list, comma separated.</param>
		/// <param name="delete">True to delete the file from the queue.</param>
		public string JobArchive(
			string sessionId,
			string idlist,
			bool delete
		)
		{
			try
			{
				// Check that current session is still active
				if (!this.Context.Authentication.VerifyToken(sessionId))
				{
					throw new SecurityException("Identifiant de session invalide ou expiré.");
				}

				Token token = this.Context.Authentication.GetToken(sessionId);
				if (this.Context.Archives == null)
				{
					throw new InvalidOperationException("Archiving features are disabled on this version");
				}

				if (idlist == null)
				{
					idlist = String.Empty;
				}

				List<Job> list = this.Crystal.Jobs.GetSelectedJobs(token, idlist);

				if (Sioux.IsInfo) Sioux.Info($"CrystalArchive.JobArchive(\"{idlist}\",{(delete ? "delete" : "keep")}) by {token}");

				StringBuilder b = s_builder.OpenResponse(null);
				this.Crystal.OutputSessionInfo(b, token);
				this.Crystal.OutputInstanceInfo(b, token.Instance, token.Culture);
				s_builder.Write(b, "<awd:jobs", 1);
				s_builder.WriteAttribute(b, "list", idlist);
				s_builder.WriteLine(b, ">", 0);
				foreach (Job job in list)
				{
					s_builder.Write(b, "<awd:job", 2);
					s_builder.WriteAttribute(b, "id", job.JobId);
					// If reading job details fails, the element keeps the attributes written so
					// far plus id and result, and the job is still processed.
					try
					{
						s_builder.WriteAttribute(b, "title", job.Title);
						s_builder.WriteAttribute(b, "pages", job.Sheets);
						s_builder.WriteAttribute(b, "username", job.Token.Name ?? job.User);
						s_builder.WriteAttribute(b, "color", job.IsColor);
						s_builder.WriteAttribute(b, "media", job.MediaName);
						s_builder.WriteAttribute(b, "duplex", job.IsDuplex);
						s_builder.WriteAttribute(b, "orientation", job.IsLandscape ? "landscape" : "portrait");
						s_builder.WriteAttribute(b, "useraccount", job.Token.Account);
						s_builder.WriteAttribute(b, "userfullname", job.Token.FullName ?? job.User);
						s_builder.WriteAttribute(b, "stationname", job.StationName);
						s_builder.WriteAttribute(b, "stationip", job.StationIP);
						s_builder.WriteAttribute(b, "key", job.Key);
					}
					catch (System.Threading.ThreadAbortException)
					{
						throw;
					}
					catch (Exception)
					{
					}

					if (job.Queue.IsJobArchivable(token, job))
					{
						try
						{
							bool sticky = job.Queue.IsBackupStickyEnabled;
							DateTime expire = DateTime.MaxValue;
							TimeSpan delay = sticky
							   ? job.Queue.BackupStickyTimeout
							   : job.Queue.BackupTimeout;
							if (delay > TimeSpan.Zero)
							{
								expire = DateTime.Now.Add(delay);
							}
							// The archive is stored under the caller's own token, is never locked,
							// and the job is deleted only after it succeeds.
							job.Archive(null, token, token, sticky, locked: false, expire: expire);

							if (delete)
							{
								job.Delete(JobDeletionReason.Archived);
							}
							// OK is written only after any deletion. A delete failure therefore
							// reports FAILED even though the archive was already made.
							s_builder.WriteAttribute(b, "result", "OK");
						}
						catch (System.Threading.ThreadAbortException)
						{
							throw;
						}
						catch (Exception ex)
						{
							if (ex.IsLikelyBug())
							{
								Sioux.Error(string.Format("Backup error for {0}", job), ex);
							}
							else
							{
								Sioux.Error(string.Format("Backup error for {0}: [{1}] {2}", job, ex.GetType().Name, ex.Message));
							}
							s_builder.WriteAttribute(b, "result", "FAILED");
							s_builder.WriteAttribute(b, "errormsg", ex.Message);
						}
					}
					else
					{
						// Jobs the queue refuses to archive are reported as NOTDELETABLE and left
						// untouched.
						s_builder.WriteAttribute(b, "result", "NOTDELETABLE");
					}
					s_builder.WriteLine(b, "/>", 0);
				}
				s_builder.Write(b, "</awd:jobs>", 1);
				string reponse = s_builder.CloseResponse(b);
				return reponse;
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError($"JobArchive,{idlist},{delete}", ex);
			}
		}

		/// <summary>
		/// Checks the session validity and requests admin rights.
		/// </summary>
		/// <param name="sessionId">SessionId</param>
		/// <param name="jobId">Id of the job.</param>
		/// <param name="xml">XML Configuration. Archive operation to execute.</param>
		/// <returns>Archive file identifier.</returns>
		public string AdminQueuesArchiveJob(
			 string sessionId,
			 string jobId,
			 string xml
		)
		{
			try
			{
				Token user = this.Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.TAKEAWAY);

				if (Sioux.IsInfo) Sioux.Info("CrystalArchive.AdminQueuesArchiveJob(" + jobId + ", ...)");

				if (this.Context.Archives == null)
				{
					throw new InvalidOperationException("Archiving features are disabled on this version");
				}

				// A missing id and an item that is not a Job both end up as null here.
				Job job = this.Context.GetJob(jobId) as Job;
				if (job == null)
				{
					throw new ArgumentException("Job [" + jobId + "] not found", "jobId");
				}

				XmlDocument xDoc = new XmlDocument();
				xDoc.LoadXml(xml);
				if (xDoc.DocumentElement?.Name != "archive")
				{
					throw new ArgumentException("Invalid root '" + xDoc.DocumentElement?.Name + "' found. 'archive' expected!", "xml");
				}

				string title = KTL.GetTag(xDoc, "/archive/title", null);
				string action = KTL.GetTag(xDoc, "/archive/action", "ARCHIVEDELETE").ToUpperInvariant();
				string storage = KTL.GetTag(xDoc, "/archive/storage", "OWNER").ToUpperInvariant();
				// The XML may override the queue's sticky setting, and the timeout below follows
				// the resolved value.
				bool sticky = KTL.GetTagBool(xDoc, "/archive/sticky", job.Queue.IsBackupStickyEnabled);
				bool lockArchiveValue = KTL.GetTagBool(xDoc, "/archive/locked", false);

				DateTime expire = DateTime.MaxValue;
				TimeSpan delay = sticky
				   ? job.Queue.BackupStickyTimeout
				   : job.Queue.BackupTimeout;
				if (delay > TimeSpan.Zero)
				{
					expire = DateTime.Now.Add(delay);
				}

				return this.InternalArchiveJob(user, job, title, action, storage, sticky, lockArchiveValue, expire);
			}
			catch (Exception ex)
			{
				throw CrystalAWD.ReportError("AdminQueuesArchiveJob," + jobId + ",...", ex);
			}
		}

		/// <summary>
		/// Creates a backup file and performs a given operation.
		/// </summary>
		/// <param name="user">user or job owner.</param>
		/// <param name="job">job to backup.</param>
		/// <param name="title">archive title. Service default if null.</param>
		/// <param name="action">Archive operation : ARCHIVE, ARCHIVEDELETE or ARCHIVEUNBLOCK</param>
		/// <param name="storage">archive storage : SHARE, OWNER or USER</param>
		/// <param name="sticky">sliding expire enabled.</param>
		/// <param name="locked">set the archive locked.</param>
		/// <param name="expire">Expiration date.</param>
		/// <returns>Name of the backup created.</returns>
		private string InternalArchiveJob(
			 Token user,
			 Job job,
			 string title,
			 string action,
			 string storage,
			 bool sticky,
			 bool locked,
			 DateTime expire
		)
		{
			// The guard avoids building the message when debug logging is off.
			if (Sioux.IsDebug)
			{
				Sioux.Debug($"InternalArchiveJob({user.Account},Job[{job.JobId}],{title ?? "-"},{action},{storage},{sticky},{locked},{expire.ToDateTimeString()}");
			}

			Token archiveStorage;
			Token archiveOperator;
			// An unknown storage value throws here, before any archive exists. USER files the
			// archive under the job owner but records the caller as operator. OWNER uses the owner
			// for both. SHARE passes no storage token.
			switch (storage)
			{
				case "USER":
					archiveStorage = job.Token;
					archiveOperator = user;
					break;
				case "OWNER":
					archiveStorage = job.Token;
					archiveOperator = job.Token;
					break;
				case "SHARE":
					archiveStorage = null;
					archiveOperator = user;
					break;
				default:
					throw new ArgumentException("Invalid storage type '" + storage + "'", "storage");
			}

			// The archive is created before the action runs, so if it throws, the job is neither
			// deleted nor unblocked. An action other than ARCHIVEDELETE or ARCHIVEUNBLOCK, such as
			// ARCHIVE, only archives and leaves the job queued.
			string archiveName = job.Archive(title, archiveStorage, archiveOperator, sticky, locked, expire);

			switch (action)
			{
				case "ARCHIVEDELETE":
					// The deletion is attributed to the requesting user.
					job.Delete(JobDeletionReason.Archived, user);
					break;
				case "ARCHIVEUNBLOCK":
					// Blocks until the unblock task completes, so the returned archive name
					// follows a finished release.
					TaskHelpers.AwaitCompletion(job.Unblock(true, true, null, CancellationToken.None));
					break;
			}

			return archiveName;
		}
	}
}
