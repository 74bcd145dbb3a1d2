using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Renvolia.Tools.Crystal;
using Renvolia.Tools;
using Renvolia.Diagnostics;
using Renvolia.Charting;
using Renvolia.Monitoring.Reporting;
using Renvolia.Authentication;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.Archiving.Local;
using Renvolia.Globalization.Wml;
using Renvolia.Watchdoc.DSP.Rest;


namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{

	/// <summary>Fournit les services d'accès au spool pour les consoles Crystal</summary>
	/// <remarks>Dérive de <c>MarshalByRefObject</c> pour pouvoir être exporté avec Remoting</remarks>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		#region Jobs..

		/// <summary>Modifie les pages d'un jobs</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="jobid">Identifiant du job cuble</param>
		/// <param name="xml">Fichier XML de progr</param>
		/// <remarks>The program is applied directly on the job. This means that the original version is lost (although both versions can be printed!)</remarks>
		public void JobProcess(string session_id, string jobid, string xml)
		{
			try
			{
				if (!this.CheckTokenIsValid(session_id))
				{
					throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
				}

				var token = this.GetToken(session_id);

				var job = this.Context.GetJob(jobid) as Job;
				if (job == null)
				{	
					throw new System.ArgumentException("Unknown job id '" + jobid + "'", "jobid");
				}
				if (!job.Queue.IsJobDeletable(token, job))
				{
					throw new System.Security.SecurityException(WmlMessages.CurrentApplication.GetLanguagePack(token.Culture).GetMessage("security/access/denied"));
				}

				var xdoc = new System.Xml.XmlDocument();
				xdoc.XmlResolver = null;
				JobProcessingProgram program;

				try
				{
					xdoc.LoadXml(xml);
				}
				catch (System.Xml.XmlException x)
				{
					throw new System.ArgumentException("Invalid job processing xml definition!", "xml", x);
				}
				if (xdoc.DocumentElement.Name != "Convert")
				{
					throw new System.ArgumentException("Invalid job processing xml format: 'Process' node expected, '" + xdoc.DocumentElement.Name + "' found!", "xml");
				}

				program = new JobProcessingProgram();

				foreach (System.Xml.XmlNode node in xdoc.SelectNodes("/Convert/*"))
				{
					// c'est une instruction de conversion
					string name = node.Name.ToLowerInvariant();
					switch (name)
					{
						case "deletepages":
							{
								var str = node.InnerText;
								var filter = KTL.DecodeWordPages(str, job.LogicalPages, true);
								program.AddCommand(JobProcessingCommand.DeletePages, filter);
							}
							break;
						case "deletepagesafter":
							program.AddCommand(JobProcessingCommand.DeletePagesAfter, node.InnerText);
							break;
						case "toblack":
							program.AddCommand(JobProcessingCommand.ToBlack, node.InnerText);
							break;

						default:
							throw new System.ArgumentException("Unknown instruction '" + node.Name + "' found in job processing xml!", "xml");

					}
				}

				bool bConverted = job.ProcessProgram(
					program,
					job.Queue.IsSpoolTransformationEnabled,
					job.Queue.UseWesAccounting
				);

				if (!bConverted)
				{
					Sioux.Warning("Job processing failed silently for " + job.ToString());
				}
			}
			catch (Exception ex)
			{
				throw ReportError("JobProcess," + jobid + ",...", ex);
			}
		}

		/// <summary>
		/// Débloque un ou plusieurs job
		/// </summary>
		/// <param name="session_id"></param>
		/// <param name="idlist"></param>
		/// <param name="target"></param>
		/// <param name="delete"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		/// <remarks>
		/// Les différents format de target sont :
		/// - nomfichier.pdf : conversion
		/// - pc : imprimante
		/// - imprimante@pc : imprimante précise
		/// </remarks>
		public string JobUnblock(string session_id, string idlist, string target, bool delete, string key)
		{
			return this.Jobs.Unblock(session_id, idlist, target, delete, key);
		}

		/// <summary>
		/// Pays and unblocks the specified pending jobs (i.e. move job files from the freeze directory to the spool directory)
		/// </summary>
		/// <param name="sessionId">unique id of the caller session</param>
		/// <param name="idList"><c>'|'</c> delimited list of pending job ids to obtain</param>
		/// <param name="target">file name for PDF download</param>
		/// <param name="codeList"><c>'|'</c> delimited list of payment codes matching the id list</param>
		/// <returns>XML output API response</returns>
		public string PayAndUnblockJobs(string sessionId, string idList, string target, string codeList)
		{
			return this.Jobs.PayAndUnblockJobs(sessionId, idList, target, codeList);
		}

		/// <summary>Archive les travaux</summary>
		/// <param name="session_id"></param>
		/// <param name="idlist"></param>
		/// <param name="delete"></param>
		/// <returns></returns>
		/// <remarks>
		/// Seul les jobs actuellement répertoriés en tant que terminés sont archivables.
		/// Pour archiver des travaux en attente, il faut d'abord les débloquer.
		/// </remarks>
		public string JobArchive(string session_id, string idlist, bool delete)
		{
			return this.Archives.JobArchive(session_id, idlist, delete);
		}

		/// <summary>Supprime les archives</summary>
		/// <param name="session_id"></param>
		/// <param name="id_list"></param>
		public void ArchiveDelete(string session_id, string id_list)
		{
			try
			{
				if (!this.CheckTokenIsValid(session_id))
				{
					throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
				}

				var token = this.GetToken(session_id);

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				if (string.IsNullOrEmpty(id_list))
				{
					throw new System.ArgumentNullException("id_list");
				}

				if (Sioux.IsVerbose)
				{
					Sioux.Verbose(string.Format("ArchiveDelete({0},{1}) by {2}", token.Account, id_list, token));
				}

				string[] ids = id_list.Split('|');

				var archives = this.Context.Archives;
				foreach (string id in ids)
				{
					IHALArchive archive = archives.GetInfo(id);
					if (archive != null)
					{
						if (archive.IsValid)
						{
							if (string.Equals(archive.Owner, token.Account, System.StringComparison.OrdinalIgnoreCase))
							{
								archives.Delete(archive);
							}
							else if (Sioux.IsAudit)
							{
								Sioux.Audit("User " + token.Account + " tried to delete archive #" + id + " owned by " + archive.Owner, true);
							}
						}
						else
						{
							Sioux.Warning("Cannot delete invalid archive #" + id + " !");
						}
					}
					else
					{
						Sioux.Warning("Cannot delete nonexistent archive #" + id + " !");
					}
				}

			}
			catch (Exception ex)
			{
				throw ReportError("ArchiveDelete", ex);
			}
		}

		/// <summary>Obtient les infos d'un ou plusieurs archives (multiple)</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="id_list">Liste des ids d'archive (multiple par '|')</param>
		/// <returns></returns>
		public string ArchiveGetInfo(string session_id, string id_list)
		{
			try
			{
				if (!this.CheckTokenIsValid(session_id))
				{
					throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
				}

				var token = this.GetToken(session_id);

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				if (string.IsNullOrEmpty(id_list))
				{
					throw new System.ArgumentNullException("id_list");
				}

				var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);
				var builder = s_builder.OpenResponse();

				this.OutputSessionInfo(builder, token);
				this.OutputInstanceInfo(builder, token.Instance, token.Culture);
				this.OutputLicenseInfo(builder, false);

				var ids = id_list.Split('|');

				//On renvoit maintenant la description des archives qui ont pour id les ids envoyées en entrée 
				s_builder.WriteLine(builder, "<awd:archives>", 1);
				var archives = this.Context.Archives;
				foreach (var id in ids)
				{
					IHALArchive archive = archives.GetInfo(id);
					if (archive != null)
					{
						this.OutputArchiveInfo(builder, archive, token);
					}
				}
				s_builder.WriteLine(builder, "</awd:archives>", 1);

				// On renvoie toujours les infos des queues pour le menu de traitement en ligne
				this.Queues.OutputQueuesInfo(builder, false, token, wmlPack, CrystalQueueDetails.Compact);

				// le PC appelant reçoit systématiquement les infos d'économies qui lui sont propres en plus des infos classiques d'état serveur
				this.OutputCostInfo(builder, token.Instance);

				string result = s_builder.CloseResponse(builder);

				return result;

			}
			catch (Exception ex)
			{
				throw ReportError("ArchiveGetInfo", ex);
			}
		}

		/// <summary>Supprime un ou plusieurs jobs</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="idlist">Liste des ids job séparés par des | (pas d'espace)</param>
		/// <remarks>La session doit être de type admin</remarks>
		public string JobDelete(string session_id, string idlist)
		{
			return this.Jobs.Delete(session_id, idlist);
		}

		/// <summary>Obtient les infos d'un job</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="jobid">Identifiant de job</param>
		public string JobGetInfo(string session_id, string jobid)
		{
			return this.Jobs.GetInfo(session_id, jobid);
		}

		/// <summary>Obtient les infos d'un ou plusieurs jobs</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="idlist">Identifiant(s) de job(s), séparés par '|'</param>
		public string JobGetInfos(string session_id, string idlist)
		{
			return this.Jobs.GetInfos(session_id, idlist);
		}

		/// <summary>Génère le graph d'un job</summary>
		/// <param name="jobid">Identifiant du job</param>
		/// <param name="key">NA</param>
		/// <param name="type">NA</param>
		/// <param name="width">Largeur de l'image</param>
		/// <param name="height">Hauteur de l'image</param>
		/// <param name="codec">Codec demandé (BMP, GIF, PNG, JPG) ou vide pour le codec par défaut du serveur.<remarks>Le format TIFF n'est pas supporté, mais peut l'être dans une version future</remarks></param>
		/// <returns>
		/// Dual histogram of # of characters and surface of images (in pixel)
		/// </returns>
		public byte[] JobGraphs(string session_id, string jobid, string key, string type, int width, int height, string codec, string background)
		{
			try
			{
				if (codec == null) codec = "";
				if (type == null) type = "";
				string gid = null;

				if (type.Length == 0) type = "TEXT";
				type = type.ToUpper();

				ImageFormat format = (codec.Length == 0) ? Context.PreviewCache.CacheFormat : KTL.ParseImageFormat(codec);

				var job = this.Context.GetJob(jobid) as Job;
				if (job == null)
				{
					// ce n'est pas normal!
					Sioux.Debug("Job[" + jobid + "] inexistant!");
					var cachePreview = Context.PreviewCache.ThumbnailParams(false, 1);
					return GraphHelper.RenderERROR("Document\nnot found", cachePreview.Width, cachePreview.Height, format);
				}

				if (!job.IsAnalyzed)
				{	// le job n'est pas encore disponible!
					Sioux.Warning("Graphs du job " + job.ToString() + " impossible, car non encore analysé") ;
					return GraphHelper.RenderERROR("Document\nnot\nready", width, height, format);
				}

				int pages = job.LogicalPages;

				GraphData nbCharGraph = new GraphData(pages);
				GraphData surfImgGraph = new GraphData(pages);

				var doc = job.IsAnalyzed ? job.Document : null;
				if (doc != null)
				{
					for (int p = 0; p < pages; p++)
					{
						var page = doc.GetPage(p);
						nbCharGraph.Values[p].Y = page.TextLength;
						surfImgGraph.Values[p].Y = page.ImagesSurface;
					}
				}
				nbCharGraph.YMax = nbCharGraph.ComputeYMax() * 1.2;
				surfImgGraph.YMax = surfImgGraph.ComputeYMax() * 1.2;

				var ctx = new GraphContext(
					width, height,
					background,
					gid,
					Context.ConfigWorkingHours,
					Context.ConfigWeekEndDays
				);

				using (var image = GraphHelper.RenderDualHistoGraph(nbCharGraph, surfImgGraph, ctx))
				{
					// don't allow jobs thumnails to be larger than 128kb
					return GraphCustom.EncodeImage(image, null, 131072);
				}

			}
			catch (Exception ex)
			{
				throw ReportError(string.Format("JobGraphs,{0},{1},{2},{3}x{4},{5},{6}", jobid, key, type, width, height, codec, background), ex);
			}
		}

		/// <summary>Génère la prévisualisation d'un job</summary>
		/// <param name="session_id">NA</param>
		/// <param name="jobid">Identifiant du job</param>
		/// <param name="key">NA</param>
		/// <param name="page">Page à rendre</param>
		/// <param name="size">Format d'impression (vide = taille réelle)</param>
		/// <param name="width">Largeur max en pixels</param>
		/// <param name="height">Hauteur max en pixels</param>
		/// <param name="quality">NA</param>
		/// <param name="codec">Format de l'image de résultat (vide ou absent pour le codec par défaut)</param>
		/// <param name="compression">NA</param>
		/// <param name="disabled">Emuler un impression non autorisée (test de sécurité)</param>
		/// <returns>image rendue</returns>
		[Obsolete("Use JobPreviewRender(..., filters) instead", true)]
		public byte[] JobPreview(string session_id, string jobid, string key, int page, string size, int width, int height, string quality, string codec, int compression, bool disabled)
		{
			try
			{
				throw new NotSupportedException("This method is not supported anymore");
			}
			catch (Exception ex)
			{
				throw ReportError("JobPreview," + jobid + ",...", ex);
			}
		}

		/// <summary>Génère la prévisualisation d'un job</summary>
		/// <param name="session_id">NA</param>
		/// <param name="jobid">Identifiant du job</param>
		/// <param name="key">NA</param>
		/// <param name="page">Page à rendre</param>
		/// <param name="purpose"></param>
		/// <param name="size">Format d'impression (vide = taille réelle)</param>
		/// <param name="width">Largeur max en pixels. 0 pour la resolution d'origine</param>
		/// <param name="height">Hauteur max en pixels. 0 pour la resolution d'origine</param>
		/// <param name="quality">NA</param>
		/// <param name="codec">Format de l'image de résultat (vide ou absent pour le codec par défaut)</param>
		/// <param name="filters">Une ou plusieurs glyphe(s), séparés par des séparateurs de type arcsight : |, /, ., -, _ ou encore space</param>
		/// <returns></returns>
		public byte[] JobPreviewRender(string session_id, string jobid, string key, int page, string purpose, string size, int width, int height, string quality, string codec, string filters)
		{
			return this.Jobs.Preview(session_id, jobid, key, page, purpose, size, width, height, quality, codec, filters);
		}

		#endregion

		#region Scan..

		/// <summary>Returns the list of all scan destinations, with their technical informations</summary>
		///<param name="session_id">Administrator NET session identifier</param>
		/// <returns></returns>
		/// <remarks>Scan destinations technical informations are only sent to the caller if the instance licences are checked valid. Entire backup and restore operations usualy need updating destination info, and will behave properly only if the result is completed by the valid instance licences</remarks>
		public string AdminScanDestinationsList(string session_id)
		{
			return this.Scans.List(session_id);
		}

		public string AdminScanDestinationGetInfo(string session_id, string scanDestinationId)
		{
			return this.Scans.GetInfo(session_id, scanDestinationId);
		}

		public string AdminScanDestinationGetCreateInfo(string session_id)
		{
			return this.Scans.GetCreateInfo(session_id);
		}


		/// <summary>Create a new scan destination</summary>
		///<param name="session_id">Administrator NET session identifier</param>
		/// <param name="id"></param>
		/// <param name="xml"></param>
		public void AdminScanDestinationCreate(string session_id, string id, string xml)
		{
			this.Scans.Create(session_id, id, xml);
		}

		/// <summary>Mise à jour d'une destination de scan existante</summary>
		/// <param name="session_id">Administrator NET session identifier</param>
		/// <param name="scanDestinationId"></param>
		/// <param name="xml">Update information as xml</param>
		public void AdminScanDestinationUpdateInfo(string session_id, string scanDestinationId, string xml)
		{
			this.Scans.UpdateInfo(session_id, scanDestinationId, xml);
		}

		/// <summary>Remove a scan destination</summary>
		///<param name="session_id">Administrator NET session identifier</param>
		/// <param name="scanDestinationId"></param>
		public void AdminScanDestinationDelete(string session_id, string scanDestinationId)
		{
			this.Scans.Delete(session_id, scanDestinationId);
		}

		#endregion

		#region Archives..

		/// <summary>Obtient les infos d'un ou plusieurs archives (multiple)</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="id_list">Liste des ids d'archive (multiple par '|')</param>
		public string AdminArchiveGetInfo(string session_id, string id_list)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives manager is not enabled on this server.");
				}

				if (string.IsNullOrEmpty(id_list))
				{
					throw new System.ArgumentNullException("id_list");
				}

				var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);
				var builder = s_builder.OpenResponse();

				this.OutputSessionInfo(builder, token);
				this.OutputRolesInfo(builder, token);
				this.OutputServerInfo(builder, false);
				this.OutputLicenseInfo(builder, false);

				var ids = id_list.Split('|');
				//On renvoit maintenant la description des archives qui ont pour id les ids envoyées en entrée 
				s_builder.WriteLine(builder, "<awd:archives>", 1);

				var archives = this.Context.Archives;
				foreach (var id in ids)
				{
					IHALArchive archive = archives.GetInfo(id);
					if (archive != null)
					{
						this.OutputArchiveInfo(builder, archive, token);
					}
				}

				s_builder.WriteLine(builder, "</awd:archives>", 1);

				// On renvoie toujours les infos des queues pour le menu de traitement en ligne
				this.Queues.OutputQueuesInfo(builder, true, token, wmlPack, CrystalQueueDetails.Compact);

				return s_builder.CloseResponse(builder);
			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveGetInfo", ex);
			}
		}

		/// <summary>Liste les archives.</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="filter_domain">Filtre sur le domaine du propriétaire</param>
		/// <param name="filter_user">Filtre sur l'utilisateur</param>
		/// <param name="filter_fullname">Filtre sur le nom complet du propriétaire</param>
		/// <param name="filter_title">Filtre sur le titre du job</param>
		/// <param name="filter_type">Filtre sur le type de pilote</param>
		/// <param name="filter_code">Filtre sur le code du pilote</param>
		/// <param name="filter_station">Filtre sur le poste qui a imprimé le travail</param>
		/// <param name="filter_queue">Filtre sur l'id de la queue</param>
		/// <param name="date_from">Date de début</param>
		/// <param name="date_to">Date de fin</param>
		/// <param name="sort">Comparaison pour le tri</param>
		/// <param name="start">Premier item à renvoyer (0 = premier)</param>
		/// <param name="count">Nombre d'item (-1 = tous)</param>
		/// <returns>format Xml</returns>
		public string AdminArchiveList(string session_id, string filter_domain, string filter_user, string filter_fullname,
		                               string filter_title, string filter_type, string filter_code,
		                               string filter_station, string filter_queue, string date_from, string date_to,
		                               string sort, int start, int count)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				// Interprétation des dates 
				DateTime from, to;
				KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out from, out to);
				to = KTL.Time2359(to);

				var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);

				var builder = s_builder.OpenResponse();
				this.OutputServerInfo(builder, false);
				this.OutputSessionInfo(builder, token);
				this.OutputRolesInfo(builder, token);
				this.OutputLicenseInfo(builder, false);

				// On renvoie toujours les infos des queues pour le menu de traitement en ligne
				this.Queues.OutputQueueGroupsInfo(builder, true, token, wmlPack, null);
				this.Queues.OutputJobPoolsInfo(builder, wmlPack);
				this.Queues.OutputQueuesInfo(builder, false, token, wmlPack, CrystalQueueDetails.Compact);

				if (!this.AdminUserCanSeeEverything(token) && string.IsNullOrWhiteSpace(filter_queue))
				{	// require to specify a queue filter
					s_builder.WriteLine(builder, "<awd:archives>", 1);
					s_builder.WriteLine(builder, "<awd:warning code=\"QUEUE_FILTER_REQUIRED\"/>", 2);
					s_builder.WriteLine(builder, "</awd:archives>", 1);
				}
				else
				{
					long archives_count;

					var archives = this.Context.Archives.SearchIDs(filter_domain, filter_user, filter_fullname,
					                                               filter_title,
					                                               filter_type, filter_code, filter_station, filter_queue,
					                                               from, to, sort, start, count, out archives_count);

					// print the results
					s_builder.Write(builder, "<awd:archives", 1);
					s_builder.WriteAttribute(builder, "count", archives_count);
					s_builder.WriteLine(builder, ">");
					foreach (var archive_id in archives)
					{
						try
						{
							IHALArchive archive = this.Context.Archives.GetInfo(archive_id);
							if (archive.IsValid)
							{
								OutputArchiveInfo(builder, archive, token);
							}
							else
							{
								Sioux.Warning("Discarding invalid archive #" + archive.Id + " ...");
							}
						}
						catch (System.Exception e1)
						{
							Sioux.Warning("Internal archive #" + archive_id + " error: " + e1.Message, e1);
						}
					}
					s_builder.WriteLine(builder, "</awd:archives>", 1);
				}

				string result = s_builder.CloseResponse(builder);

				return result;
			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveList", ex);
			}
		}


		/// <summary>Supprime une archive AW</summary>
		/// <param name="session_id">NA</param>
		/// <param name="archive_id">Identifiant d'archive</param>
		public void AdminArchiveDelete(string session_id, string archive_id)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.TAKEAWAY);

				if (Sioux.IsInfo)
				{
					Sioux.Info(string.Format("AdminArchiveDelete({0}) by {1}", archive_id, token));
				}

				if (this.Context.Archives == null)
				{
					throw new InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				IHALArchive archive = this.Context.Archives.GetInfo(archive_id);
				if (archive == null)
				{
					throw new ArgumentException("The archive #" + archive_id + " does not exist on thi server.", "archive_id");
				}
				this.Context.Archives.Delete(archive);
			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveDelete", ex);
			}
		}

		/// <summary>Supprime une liste d'archive AW</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="id_list">Liste des ids d'archive (multiple par '|')</param>
		public void AdminArchiveDeleteList(string session_id, string id_list)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info(string.Format("AdminArchiveDeleteList({0}) by {1}", id_list, token));
				}

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				if (string.IsNullOrEmpty(id_list))
				{
					throw new System.ArgumentNullException("id_list");
				}

				string[] ids = id_list.Split('|');

				var archives = this.Context.Archives;
				foreach (string id in ids)
				{
					IHALArchive archive = archives.GetInfo(id);
					if (archive != null)
					{
						if (archive.IsValid)
						{
							archives.Delete(archive);
						}
						else
						{
							Sioux.Warning("Cannot delete invalid archive #" + id + " !");
						}
					}
					else
					{
						Sioux.Warning("Cannot delete nonexistent archive #" + id + " !");
					}
				}

			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveDeleteList", ex);
			}
		}

		/// <summary>Supprime les archives AW correspondant aux filtres</summary>
		/// <param name="session_id">Identifiant de session</param>
		/// <param name="filter_domain">Filtre sur le domaine du propriétaire</param>
		/// <param name="filter_user">Filtre sur l'utilisateur</param>
		/// <param name="filter_fullname">Filtre sur le nom complet du propriétaire</param>
		/// <param name="filter_title">Filtre sur le titre du job</param>
		/// <param name="filter_type">Filtre sur le type de pilote</param>
		/// <param name="filter_code">Filtre sur le code du pilote</param>
		/// <param name="filter_station">Filtre sur le poste qui a imprimé le travail</param>
		/// <param name="filter_queue">Filtre sur l'id de la queue</param>
		/// <param name="date_from">Date de début</param>
		/// <param name="date_to">Date de fin</param>
		public void AdminArchiveDeleteAll(string session_id, string filter_domain, string filter_user,
		                                  string filter_fullname, string filter_title,
		                                  string filter_type, string filter_code, string filter_station, string filter_queue,
		                                  string date_from, string date_to)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (filter_queue == null) filter_queue = "";
				if (filter_station == null) filter_station = "";
				if (filter_domain == null) filter_domain = "";
				if (filter_user == null) filter_user = "";
				if (filter_fullname == null) filter_fullname = "";
				if (filter_title == null) filter_title = "";
				if (filter_type == null) filter_type = "";
				if (filter_code == null) filter_code = "";

				if (Sioux.IsInfo)
				{
					Sioux.Info(string.Format("AdminArchiveDeleteAll({0},{1},{2},{3},{4},{5}) by {6}", filter_queue,
					                         filter_station, filter_user, filter_title, filter_type, filter_code, token));
				}

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				// Interprétation des dates 
				DateTime from, to;
				KTL.Date2FromTo(date_from, date_to, DateTime.Now, true, out from, out to);
				to = KTL.Time2359(to);

				var jobs = new List<Job>();

				// On construit la liste des jobs à renvoyer
				if (filter_queue != null && filter_queue.Length > 0)
				{
					var queue = this.Context.GetQueue(filter_queue) as JobQueue;
					if (queue == null)
					{
						throw new ArgumentException("Queue '" + filter_queue + "' is unknown", "filter_queue");
					}

					queue.ListJobs(token, jobs, true, null, null);
				}
				else
				{
					this.EnumJobsVisibleByAdmin(token, jobs);
				}

				long archives_count;

				// Recup des archives conformes aux filtres
				var archives_ids = this.Context.Archives.SearchIDs(filter_domain, filter_user, filter_fullname, filter_title,
				                                                   filter_type, filter_code, filter_station, filter_queue,
				                                                   from, to, "-DATE", 0, -1, out archives_count);

				if ((archives_count > 0) && (archives_ids != null))
				{
					var archives = this.Context.Archives;
					foreach (var id in archives_ids)
					{
						try
						{
							IHALArchive archive = archives.GetInfo(id);
							if (archive != null)
							{
								archives.Delete(archive);
							}
						}
						catch (System.Exception e)
						{
							throw new Exception("Impossible to delete the archive #" + id + ": " + e.Message, e);
						}
					}
				}

			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveDeleteAll", ex);
			}
		}

		/// <summary>Ordonne le moteur d'archive de rafraichir son index</summary>
		/// <param name="session_id">Identifiant de session</param>
		public void AdminArchiveRefreshIndex(string session_id)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				this.Context.Archives.RefreshIndex();
				if (Sioux.IsInfo)
				{
					Sioux.Info(string.Format("Archive index refreshed by {0}", token));
				}

			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveRefreshIndex", ex);
			}

		}

		/// <summary>Sets the sticky attribute of a BoOwW archive.</summary>
		/// <param name="session_id">NET session identifier</param>
		/// <param name="id_list">Archive list in the form 'id1|id2|...|idn'</param>
		/// <param name="sticky">if set to <c>true</c> then the archive will become sticky otherwise it will become unsticky.</param>
		public void ArchiveSetSticky(string session_id, string id_list, bool sticky)
		{
			try
			{
				if (!this.CheckTokenIsValid(session_id))
				{
					throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
				}

				var token = this.GetToken(session_id);

				var archives = this.Context.Archives;
				if (archives == null)
				{
					throw new InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				string[] ids = id_list.Split('|');
				foreach (string id in ids)
				{
					try
					{
						IHALArchive archive = archives.GetInfo(id);
						if (archive != null && archive.IsValid)
						{
							if (string.Equals(archive.Owner, token.Account, System.StringComparison.OrdinalIgnoreCase))
							{
								archive.IsSticky = sticky;
								archive.Update();
							}
							else if (Sioux.IsAudit)
							{
								Sioux.Audit("User " + token.Account + " tried to change sticky attribute of archive #" + id + " owned by " + archive.Owner, true);
							}
						}
					}
					catch (Exception e1)
					{
						Sioux.Warning("Failed to set sticky attribute for archive #" + id + " : " + e1.Message);
					}
				}

			}
			catch (Exception ex)
			{
				throw ReportError("ArchiveSetSticky", ex);
			}
		}

		/// <summary>ReEdite un job à partir d'une archive (unique)</summary>
		/// <param name="session_id"></param>
		/// <param name="id_list"></param>
		/// <param name="queue_id"></param>
		/// <param name="xml">XML contenant les info de libération</param>
		public string ArchiveRespawn(string session_id, string id_list, string queue_id, string xml)
		{
			try
			{
				if (queue_id == null) queue_id = "";

				if (!this.CheckTokenIsValid(session_id))
				{
					throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
				}

				var token = this.GetToken(session_id);

				if (string.IsNullOrEmpty(id_list))
				{
					throw new System.ArgumentNullException("id_list");
				}

				if (Sioux.IsVerbose)
				{
					Sioux.Verbose("ArchiveRePrint(\"" + id_list + "\",\"" + queue_id + "\");");
				}

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
				xdoc.XmlResolver = null;
				xdoc.LoadXml(xml);

				string[] ids = id_list.Split('|');
				bool force = false;

				foreach (string id in ids)
				{
					IHALArchive archive = this.Context.Archives.GetInfo(id);
					if (archive != null && archive.IsValid)
					{
						if (!string.Equals(archive.Owner, token.Account, System.StringComparison.OrdinalIgnoreCase))
						{
							if (Sioux.IsAudit)
							{
								Sioux.Audit("User " + token.Account + " tried to respawn archive #" + id + " owned by " + archive.Owner, true);
							}
							continue;
						}

						var queue = this.Context.GetQueue(String.IsNullOrEmpty(queue_id) ? archive.QueueId : queue_id) as JobQueue;
						if (queue == null)
						{
							throw new ArgumentException("Queue '" + queue_id + "' is unknown", "queue_id");
						}
						queue.Respawn(archive, force);

						if (!archive.IsSticky)
						{
							this.Context.Archives.Delete(archive);
						}
					}
				}

				return "<ok/>";
			}
			catch (Exception ex)
			{
				throw ReportError("ArchiveRespawn", ex);
			}
		}

		/// <summary>Sets the sticky attribute of a BoOwW archive.</summary>
		/// <param name="session_id">Administrator NET session identifier</param>
		/// <param name="id_list">Archive list in the form 'id1|id2|...|idn'</param>
		/// <param name="sticky">if set to <c>true</c> then the archive will become sticky otherwise it will become unsticky.</param>
		public void AdminArchiveSetSticky(string session_id, string id_list, bool sticky)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsVerbose)
				{
					Sioux.Verbose(string.Format("AdminArchiveSetSticky({0},{1}) by {2}", id_list, sticky, token));
				}

				var archives = this.Context.Archives;
				if (archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				string[] ids = id_list.Split('|');
				foreach (string id in ids)
				{
					try
					{
						IHALArchive archive = archives.GetInfo(id);
						if (archive != null && archive.IsValid)
						{
							archive.IsSticky = sticky;
							archive.Update();
						}
					}
					catch (Exception e1)
					{
						Sioux.Warning("Failed to set sticky attribute for archive #" + id + " : [" + e1.GetType().Name + "] " + e1.Message);
					}
				}
			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveSetSticky", ex);
			}
		}

		/// <summary>ReEdite un ensemble de jobs à partir d'archives (multiple)</summary>
		/// <param name="session_id"></param>
		/// <param name="id_list">Liste d'ids</param>
		/// <param name="queue_id">Si non vide, remplace la queue d'origine</param>
		/// <param name="xml">XML contenant les info de libération</param>
		public string AdminArchiveRespawn(string session_id, string id_list, string queue_id, string xml)
		{
			try
			{
				var token = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (string.IsNullOrEmpty(id_list))
				{
					throw new System.ArgumentNullException("id_list");
				}

				if (this.Context.Archives == null)
				{
					throw new System.InvalidOperationException("Archives Manager is not enabled on this server.");
				}

				System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
				xdoc.XmlResolver = null;
				xdoc.LoadXml(xml);
				if (xdoc.DocumentElement?.Name != "archive")
				{
					throw new ArgumentException("Invalid root '" + xdoc.DocumentElement?.Name + "' found. 'archive' expected!", "xml");
				}

				queue_id = KTL.GetTag(xdoc, "/archive/queue", queue_id);

				bool block = KTL.GetTagBool(xdoc, "/archive/block", true);
				string action = KTL.GetTag(xdoc, "/archive/action", "PRINT");
				string[] ids = id_list.Split('|');

				var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);
				var builder = s_builder.OpenResponse();

				this.OutputSessionInfo(builder, token);
				this.OutputRolesInfo(builder, token);
				this.OutputServerInfo(builder, false);

				s_builder.WriteLine(builder, "<awd:archives>", 1);

				var archives = this.Context.Archives;
				foreach (string id in ids)
				{
					s_builder.Write(builder, "<awd:archive", 2);
					s_builder.WriteAttribute(builder, "id", id);

					IHALArchive archive = archives.GetInfo(id);
					if (archive == null)
					{
						s_builder.WriteAttribute(builder, "status", "NOTFOUND");
					}
					else if (!archive.IsValid)
					{
						s_builder.WriteAttribute(builder, "status", "NOTFOUND");
					}
					else
					{
						string target_queue_id = string.IsNullOrEmpty(queue_id) ? archive.QueueId : queue_id;

						var queue = this.Context.GetQueue(target_queue_id) as JobQueue;
						if (queue == null)
						{
							s_builder.WriteAttribute(builder, "status", "NOQUEUE");
							Sioux.Warning("Queue '" + target_queue_id + "' is unknown! (archive #" + id + ")");
						}
						else
						{
							s_builder.WriteAttribute(builder, "queue", queue.Id);
							try
							{
								var job = queue.Respawn(archive, !block);
								s_builder.WriteAttribute(builder, "status", "OK");
								s_builder.WriteAttribute(builder, "job", job.JobId);

								if (action == "PRINTDELETE")
								{
									// Il ne faut pas supprimer directement l'archive, elle est peut-être sticky! On délègue le problème à l'agent d'archive...
									archives.Delete(archive);
									s_builder.WriteAttribute(builder, "deleted", true);
								}
							}
							catch (System.Exception e1)
							{
								Sioux.Warning("Respawning failed for #" + id + ": " + e1.Message, e1);
								s_builder.WriteAttribute(builder, "status", "FAILED");
								s_builder.WriteAttribute(builder, "error", e1.Message);
							}
						}
					}
					s_builder.CloseTag(builder);
				}
				s_builder.WriteLine(builder, "</awd:archives>", 1);

				// On renvoie toujours les infos des queues pour le menu de traitement en ligne
				this.Queues.OutputQueuesInfo(builder, false, token, wmlPack, CrystalQueueDetails.Compact);

				string result = s_builder.CloseResponse(builder);

				return result;

			}
			catch (Exception ex)
			{
				throw ReportError("AdminArchiveRespawn", ex);
			}
		}

		#endregion

		/// <summary>Obtient la liste des files et leur état sur un écran de veille.</summary>
		/// <param name="session_id">NA</param>
		public string ScreenQueues(string session_id)
		{
			try
			{
				if (!this.CheckTokenIsValid(session_id))
				{
					throw new System.Security.SecurityException("Identifiant de session invalide ou expiré.");
				}

				var token = this.GetToken(session_id);
				var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);
				var builder = s_builder.OpenResponse();

				this.OutputSessionInfo(builder, token);
				this.OutputInstanceInfo(builder, token.Instance, null);
				this.OutputLicenseInfo(builder, false);

				var list = this.Context.SelectPrinterQueues<PrinterQueue, string>(token.Instance, (q, x) => q.IsVisibleByInstance(x), false);
				s_builder.WriteLine(builder, "<awd:queues count=\"" + list.Count.ToString() + "\">", 1);
				foreach (var queue in SortQueuesBy(list, "name", "default"))
				{
					this.Queues.OutputQueueInfo(builder, queue, true, false, null, wmlPack, CrystalQueueDetails.All);
				}
				s_builder.WriteLine(builder, "</awd:queues>", 1);

				string result = s_builder.CloseResponse(builder);
				return result;

			}
			catch (Exception ex)
			{
				throw ReportError("ScreenQueues", ex);
			}
		}

		#region AWEB...

		/// <summary>Obtient les informations de session d'un administrateur à partir d'un nom d'utilisateur</summary>
		/// <param name="ip">Adresse ip du PC</param>
		/// <remarks>
		/// Les informations contenues dans le token sont contrôlées par rapport au domaines d'authentifications
		/// de la WDTK
		/// </remarks>
		public string AdminLogin(string ip)
		{
			try
			{
				if (Sioux.IsVerbose) Sioux.Verbose("AdminLogin(" + ip + ")");

				var builder = s_builder.OpenResponse();
				this.OutputInstanceInfo(builder, "$admin", null);
				this.OutputLicenseInfo(builder, false);
				this.OutputServerInfo(builder, false);

				var adminRole = this.Context.Filters["$ROLE_ADMIN"];
				if (adminRole != null && adminRole.Rules.Length != 0)
				{
					this.Directories.OutputListDirectoriesInfo(builder, false);
				}

				// get the OAuth configuration
				try
				{
					string url = WatchdocRestApi.GetEndpointExternalUrl(this.Context, "RestServices", "StartOAuthProcess", null);
					s_builder.WriteLine(builder, "<awd:oauth>", 1);
					s_builder.WriteTextNode(builder, "oauth-endpoint", url, 2);
					s_builder.WriteLine(builder, "</awd:oauth>", 1);
				}
				catch (Exception e)
				{
					if (Sioux.IsError) Sioux.Error("Failed to get the OAuth endpoint. No external authentication will be available. Error is: ", e);
				}

				string result = s_builder.CloseResponse(builder);
				return result;

			}
			catch (Exception ex)
			{
				throw ReportError("AdminLogin," + ip, ex);
			}
		}
		#endregion
	}
}
