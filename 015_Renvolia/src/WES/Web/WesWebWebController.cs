using System;
using System.IO;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.Web.Templating;
using Renvolia.WES.Models;
using Renvolia.WES.Web.Models;
using JetBrains.Annotations;
using Renvolia.Web;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Renvolia.FinishingEdition;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Web
{
	/// <summary>Contrôleur Web d'un pod WES</summary>
	public abstract class WesWebWebController : MvcWebController
	{
		/// <summary>Log des communications <= WES => Serveur Web</summary>
		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.All;

		/// <summary>
		/// The log sink is static and shared. Each call is guarded by IsProfile or IsDebug, so
		/// messages are formatted only when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(WesWebWebController));

		/// <summary>Instance de net.watchdoc</summary>
		protected WatchdocContext Watchdoc { get; }

		/// <summary>Session WES liée au GUID fourni dans l'URL WES</summary>
		protected WesDeviceSessionHandler? WesSession { get; set; }

		/// <summary>Instance Watchdoc liée au GUID fourni dans l'URL WES</summary>
		protected WesInstance Instance => this.WesSession!.WesInstance;

		/// <summary>Queue Watchdoc liée au GUID fourni dans l'URL WES</summary>
		protected JobQueue Queue => this.WesSession!.Queue;

		/// <summary>Id de la queue Watchdoc liée au GUID fourni dans l'URL WES</summary>
		protected string QueueId => this.WesSession!.QueueId;

		/// <summary>Jeton portant le nom d'utilisateur et de station en cours</summary>
		protected Authentication.Token? UserToken => this.WesSession!.UserToken;

		/// <summary>Renvoi la session utilisée pour tout ce qui concerne cette requête</summary>
		protected abstract ValueTask<WesDeviceSessionHandler?> GetSessionHandler();

		/// <summary>
		/// The list pairs application/octet-stream with the four image types accepted as extensions
		/// by JobPreview.
		/// </summary>
		private static readonly string[] PreviewSupportedMimeTypes = { "image/png", "image/jpeg", "image/bmp", "image/gif", "application/octet-stream" };

		/// <summary>Controlleur de base pour WES</summary>
		/// <param name="watchdoc">Instance Watchdoc</param>
		protected WesWebWebController(WatchdocContext watchdoc)
		{
			// A null context is rejected at construction, so Watchdoc is never null afterwards.
			Contract.NotNull(watchdoc);
			this.Watchdoc = watchdoc;
		}

		/// <summary>Hook called just after the controller has been initialized, and before the action method is called.</summary>
		/// <remarks>
		/// <para>A controller is initialized immediately after it is created by the <see cref="MvcRouter"/>, and its <see cref="ActionName"/>, <see cref="ControllerName"/>,
		/// <see cref="Request"/>, <see cref="Response"/>, <see cref="RequestContext"/>, <see cref="HttpContext"/>, <see cref="Log"/> properties have been assigned.</para>
		/// <para>This call occurs just before the method required by the router is called, and therefore allows you to apply a filter before each MVC action method is executed.</para>
		/// </remarks>
		/// <param name="args">An array holding the parameter values that are about to be passed to the method that implements the MVC action that will be invoked.</param>
		protected override DspResult OnBeforeAction(object?[]? args)
		{
			this.LangPack = "wes";
			// The session must be resolved before anything else runs, because Instance, Queue,
			// QueueId and UserToken all read it through WesSession. The call blocks on the
			// handler's task. If the handler returns null, the next line throws, so every request
			// that reaches an action needs a non-null session.
			this.WesSession = this.GetSessionHandler().GetAwaiter().GetResult();
			// One guessed culture is assigned to both the session and the controller, so views and
			// session messages use the same language.
			this.WesSession!.Culture = this.Culture = this.WesSession.GuessCulture(this.Request);

			var data = this.ViewData;

			data["CostSettings"] = Models.CostSettingsViewModel.Default(this.Watchdoc);
			data["PriceSettings"] = Models.PriceSettingsViewModel.Default(this.Watchdoc);
			// This defaults to false when the key is missing from the configuration.
			data["OverridePrecision"] = this.Instance.ConfigNode.GetBoolean("pod/override-precision", false);
			data["QueueId"] = this.QueueId;

			// OEM
			// Pour avoir en paramètres d'URL qui permettent de déterminer si on est sous OEM
			// Et déterminer la classe css spécfique à charger dans l'Index
			this.ViewData["IsOem"] = Oem.IsOem;
			this.ViewData["OemCode"] = Oem.Code;
			// The CSS class is empty when not OEM. An OEM code "x" gives "logo-x".
			this.ViewData["OemLogoClass"] = Oem.IsOem ? $"logo-{Oem.Code}" : string.Empty;

			// est ce que les conversions de spool sont activées pour ce pod ?
			bool spoolingQueueOK = this.WesSession.IsSpoolingQueueOk();
			data["CustomSpoolerEnabled"] = this.WesSession.IsSpoolTransformationEnabled;
			data["SpoolingQueueOK"] = spoolingQueueOK;

			// The base filter runs last, after the session and view data are set, and its result
			// is returned as is.
			return base.OnBeforeAction(args);
		}

		/// <summary>Verifie si l'utilisateur est connecté. Voit la page de login en cas de d'accès de la part du device.</summary>
		[HttpGet]
		public virtual async Task<DspResult> Login()
		{
			// The request is logged before any check, so redirects are traced as well.
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			if (Sioux.IsProfile) Sioux.Profile($"Login view called by device (ip : {this.Request.RemoteAddress})");

			// A user still connected when the login page is requested has their session ended
			// first. This happens only when m_redirectWhenNoUser is set, and it is false unless a
			// derived class sets it.
			if (this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			var result = View(this.ViewNamesGenerator.Login, GetLoginViewModel());
			this.WesSession.Logger.DumpViewResult(TRACE_LEVEL, result, this.Response);
			return result;
		}

		/// <summary>Prepare the view model for the LoginUser view</summary>
		/// <returns></returns>
		protected virtual LoginViewModel GetLoginViewModel()
		{
			LoginMode mode = LoginMode.none;

			var instance = this.Instance!;

			// The keyboard mode is read only when keyboard login is enabled, and it is parsed
			// ignoring case. An unknown value falls back to none.
			if (instance.AuthKeybEnabled && !Enum.TryParse(instance.KeyboardMode, true, out mode))
			{
				mode = LoginMode.none;
			}

			// The interval is stored in seconds, with a default of 300, and the view expects
			// milliseconds: 300 gives 300000. Values above 2147483 seconds do not fit in an int
			// after the conversion.
			int pingDelay = instance.ConfigNode.GetInt("failover/polling-interval", 300);

			var viewModel = new LoginViewModel
			{
				AuthCEnabled = instance.AuthCardEnabled,
				AuthCDomain = instance.CardDomain,
				AuthKEnabled = instance.AuthKeybEnabled,
				AuthKDomain = instance.KeyboardDomain,
				AuthKMode = mode,
				AuthAllowAnonymous = instance.AllowAnonymousLogin,
				AdminMail = string.IsNullOrEmpty(this.Queue.ContactInfos.AdminEmail) ? "" : this.Queue.ContactInfos.AdminEmail,
				AdminName = string.IsNullOrEmpty(this.Queue.ContactInfos.AdminName) ? "" : this.Queue.ContactInfos.AdminName,
				AdminPhone = string.IsNullOrEmpty(this.Queue.ContactInfos.AdminPhone) ? "" : this.Queue.ContactInfos.AdminPhone,
				WatchdocVersion = AWDSpoolMonitor.Version.ToString(),
				PingDelayMs = pingDelay * 1000 // stored as second, but used as ms
			};

			if (Sioux.IsProfile) Sioux.Profile($"LoginViewModel is : {viewModel}");

			return viewModel;

		}

		/// <summary>Page de login pour auto-enregistrement.</summary>
		[HttpGet]
		public virtual async Task<DspResult> SelfReg()
		{
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			// The same rule as Login applies: an open user session is closed before
			// self-registration is shown.
			if (this.WesSession!.IsUserConnected && m_redirectWhenNoUser)
			{
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			// cardId may be null, and it is passed to the view unchanged.
			string? cardId = this.Request.Params["cardId"];

			if (Sioux.IsProfile) Sioux.Profile($"SelfReg view called for card id {cardId}");

			LoginMode selfregMode;
			if (!Enum.TryParse<LoginMode>(this.Instance.SelfRegMode, true, out selfregMode))
			{
				selfregMode = LoginMode.none;
			}
			// Unlike the login page, empty contact fields become null here, not "".
			var viewModel = new SelfRegViewModel
			{
				SelfRegMode = selfregMode,
				AdminMail = string.IsNullOrEmpty(this.Queue!.ContactInfos.AdminEmail) ? null : this.Queue.ContactInfos.AdminEmail,
				AdminName = string.IsNullOrEmpty(this.Queue!.ContactInfos.AdminName) ? null : this.Queue.ContactInfos.AdminName,
				AdminPhone = string.IsNullOrEmpty(this.Queue!.ContactInfos.AdminPhone) ? null : this.Queue.ContactInfos.AdminPhone,
				WatchdocVersion = AWDSpoolMonitor.Version.ToString(),
				CardId = cardId,
			};

			var result = View(this.ViewNamesGenerator.SelfReg, viewModel);
			this.WesSession.Logger.DumpViewResult(TRACE_LEVEL, result, this.Response);
			return result;
		}

		/// <summary>Cette méthode affiche la liste des travaux en attente.</summary>
		/// <remarks>
		/// - Vérifie d'abord si l'utilisateur est authentifié, redirige vers la page de login si non.
		/// - Vérifie si l'utilisateur (ne) doit (pas) saisir de codes. Si oui, redirige vers la page de saisie de code
		/// - Envoie la liste des jobs, avec le prix calculé en fonction de la config du Watchdoc.
		/// Le prix peut également être envoyé à part, si le choix du Watchdoc à choisi cette option.
		/// En ajax, renvoie la liste dans un fragment de page à injecter dans la liste de la balise &lt;ul&gt;.
		///</remarks>
		[HttpGet]
		public virtual async Task<DspResult> Jobs()
		{
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			if (!this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				DspResult dsp = RedirectToLogin();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			// An empty referrer counts as arriving from the login page. doNotGotoBillingCode is
			// set when the referrer is one of the redirect URLs, so a reload after those redirects
			// stays on the list instead of asking for a code again.
			bool referrerContainsUserLogin = this.Request.UrlReferrer == String.Empty || this.Request.UrlReferrer.Contains("LoginUser");
			// (CGT - 2015/06/22) - Le RedirectToJobs() marque l'url de redirection avec un argument crypto aléatoire,
			// donc c'est un refresh => on renvoie pas sur la page de saisie du code
			bool doNotGotoBillingCode =
				this.Request.UrlReferrer != null &&
				(this.Request.UrlReferrer.Contains("RedirectToJobs")
				 || this.Request.UrlReferrer.Contains("RedirectToJobDetails"));
			//Si l'utilisateur n'a pas de code de saisi pour le moment
			if (this.WesSession.BillingCodesEnabled && string.IsNullOrEmpty(this.UserToken.Code) && (this.WesSession.CodeMandatory || referrerContainsUserLogin) && !doNotGotoBillingCode)
			{
				// The redirect happens only when codes are enabled, the token has no code, and
				// either the code is mandatory or the user comes from login. Rnd gives each
				// redirect URL a different value. This path returns without dumping the response.
				DspResult dsp = RedirectToAction("BillingCodes", new { Id = QueueId, Rnd = new Random().Next() });
				return dsp;
			}

			if (Sioux.IsDebug) Sioux.Debug($"Jobs view called on queue {this.QueueId}");

			(Job[] jobs, int pendingJobsCount) = await this.WesSession.GetUserJobsSorted(string.Empty, 0, 0, this.Cancellation).ConfigureAwait(false);
			if (Sioux.IsDebug && this.UserToken != null)
			{
				Sioux.Debug($"found {pendingJobsCount} pending jobs for user {this.UserToken.Name} logged on queue {this.QueueId}");
			}

			// Si il y a qu'un seul document en attente, on passe directement a la page des details
			if (pendingJobsCount == 1 && jobs.Length == 1 && m_redirectToDetails)
			{
				// Both counts must be 1. Only then is the single pending job also the single
				// returned one, and the list page is skipped for its details page.
				DspResult dsp = RedirectToJobDetails(jobs[0].GlobalId);
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			var monetaryDisplay = this.Instance.MonetaryDisplay;
			Func<Job, double?>? priceSelector = null;
			// Only the exact string "PRICE" switches to the user price. Any other value leaves
			// priceSelector null, so Price stays null and only the hardware cost is filled.
			if (monetaryDisplay == "PRICE")
			{
				priceSelector = j => j.Cost(this.UserToken, this.Queue);
			}

			// The quota is shown only when quotas are enabled, a quota exists, and Remaining has a
			// value other than double.MaxValue. A null Remaining hides it here, unlike on the
			// detail, zoom and edit pages.
			bool displayQuota = this.WesSession.QuotaEnabled && this.WesSession.Quota != null && this.WesSession.Quota.Remaining.HasValue && this.WesSession.Quota.Remaining != Double.MaxValue;

			// In PRICE mode the edit popup prices come from the user price. Otherwise they come
			// from the queue's real cost. Every popup price below is computed for one copy
			// (nbCopies = 1).
			Func<Job, Authentication.Token?, PrinterQueue, bool?, bool?, int?, double> getEditedPrice = monetaryDisplay == "PRICE"
						? (job, token, queue, forceMono, forceDuplex, nbCopies) => job.Cost(token, queue, forceMono, forceDuplex, nbCopies)
						: (job, token, queue, forceMono, forceDuplex, nbCopies) => queue.ComputeRealCost(job, forceMono, forceDuplex, nbCopies);

			// The (decimal) casts from double throw OverflowException for NaN, infinity or values
			// beyond the decimal range.
			var jobsViewModel = new JobsViewModel()
			{
				AllDocsChecked = this.Instance.AllDocumentChecked,
				PriceDisplayMode = monetaryDisplay,
				JobsCount = pendingJobsCount,
				// a job that its release disposes while it is read here has left the list, as ListJobs leaves out deleted jobs
				Jobs = jobs.Select(j => { try { return new WesDetailedJob
				{
					Id = j.GlobalId,
					Key = j.Key,
					Date = j.Date,
					Title = j.OriginalTitle,
					Type = j.Type,
					Sheets = j.Sheets,
					Pages = j.LogicalPages,
					ColorPages = j.GetColorPages(this.Queue),
					Copies = j.Copies,
					Cost = (decimal)this.Queue.ComputeRealCost(j), // prix du cout matériel, affiché en display mode cost. Utilisé même en display mode Price pour comparaison possible
					Price = (decimal?)priceSelector?.Invoke(j), // en display mode Price, le prix réel utilisateur est affiché à la place du cout matériel
					IsColor = j.GetIsColor(this.Queue),
					IsDuplex = j.GetIsDuplex(this.Queue),
					Features = j.ComputeJobFeatures(this.WesSession.Queue),
					SpoolTransformationTicket = j.SpoolTransformationTicket ?? new JobFinishingOptions(),
					IsDisabled = !this.WesSession.CanPrintJob(j, out string? disabledMsgKey), // d'office en single mode ?
					DisabledMsgKey = disabledMsgKey,

					// used by edit popup
					SingleCopyPrice = getEditedPrice(j, this.UserToken, this.Queue, null, null, 1),
					ToMonoPrice = getEditedPrice(j, this.UserToken, this.Queue, true, null, 1),
					ToMonoDuplexPrice = getEditedPrice(j, this.UserToken, this.Queue, true, true, 1),
					ToMonoSimplexPrice = getEditedPrice(j, this.UserToken, this.Queue, true, false, 1),
					ToDuplexPrice = getEditedPrice(j, this.UserToken, this.Queue, null, true, 1),
					ToSimplexPrice = getEditedPrice(j, this.UserToken, this.Queue, null, false, 1),

					// en display mode PRICE et délai activé, la durée affichée correspond à un multiple de durée incrémentée (durée du timeout1 ou 2, multiplié par le numéro du run)
					Delay = j.GetDelay(this.Queue),
				}; } catch (Exception) when (j.IsDeleted) { return null; } }).Where(j => j != null).ToList(),
				DisplayQuota = displayQuota,
				Quota = displayQuota ? this.WesSession.Quota : null,
				BillingCode = this.UserToken?.Code
			};
			//Warning, it is possible that some CanPrint can be enabled if the user has one unused code on session. In this case, we must avoid displaying the "Change code" button
			jobsViewModel.ShowBillingCode = this.WesSession.BillingCodesEnabled;
			// A lifted comparison with null is false. So a missing DataSourceWrapper or a null
			// CodesCount disables the change-code button rather than throwing.
			jobsViewModel.CanChangeBillingCode = this.WesSession.BillingCodesEnabled && (this.WesSession.DataSourceWrapper?.UserView.CodesCount > 0);

			if (Sioux.IsProfile) Sioux.Profile($"JobsViewModel is {jobsViewModel}");

			var result = View(this.ViewNamesGenerator.Jobs, jobsViewModel);
			this.WesSession.Logger.DumpViewResult(TRACE_LEVEL, result, this.Response);
			return result;
		}

		/// <summary>Cette méthode redirige vers la même page que <see cref="Jobs"/>, en enlevant le code de saisi en session.</summary>
		/// <remarks>Utilisé pour éviter d'avoir à faire une deuxième page de "Afficher tous les travaux"</remarks>
		[HttpGet]
		public virtual Task<DspResult> JobsWithoutBillingCode()
		{
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			if (!this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				DspResult dsp = RedirectToLogin();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return Task.FromResult(dsp);
			}

			//On enlève le code de facturation saisi pour pouvoir afficher tous les travaux en attente
			this.UserToken!.Code = null;
			// UserToken belongs to the session, so the code stays cleared for later requests too.
			// Jobs logs the request again. It may send the user back to BillingCodes when the code
			// is mandatory, unless the referrer is one of the redirect URLs.
			return Jobs();
		}

		/// <summary>Renvoie et affiche les propriétés d'un travail donné</summary>
		[HttpGet]
		public virtual async Task<DspResult> JobDetails(string id)
		{
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			if (!this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				DspResult dsp = RedirectToLogin();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			if (Sioux.IsProfile) Sioux.Profile($"JobDetails view called for job with id {id}");

			(Job[] jobs, int pendingJobsCount) = await this.WesSession.GetUserJobsSorted(string.Empty, 0, 0, this.Cancellation).ConfigureAwait(false);

			var job = jobs.FirstOrDefault(j => j.GlobalId == id);
			// An id that is not among this user's jobs, including an empty one, sends the user
			// back to the list rather than to an error page.
			if (job == null)
				return RedirectToJobs();

			var instance = this.Instance!;
			var zoomPage = instance.ConfigNode.GetBoolean("pod/zoom-page", true);
			var editPage = instance.ConfigNode.GetBoolean("pod/edit-page", true);
			var priceDisplayMode = instance.MonetaryDisplay;

			// These detail pages show the quota when Remaining is null or below decimal.MaxValue
			// as a double, about 7.9e28. The job list uses a different rule: it hides a null
			// Remaining and hides only double.MaxValue.
			bool displayQuota = this.WesSession.QuotaEnabled && this.WesSession.Quota is not null && (this.WesSession.Quota.Remaining is null || this.WesSession.Quota.Remaining < (double) decimal.MaxValue);

			Func<Job, Authentication.Token?, PrinterQueue, bool?,bool?, int?, double> getEditedPrice = priceDisplayMode == "PRICE"
						? (job, token, queue, forceMono, forceDuplex, nbCopies) => job.Cost(token, queue, forceMono, forceDuplex, nbCopies)
						: (job, token, queue, forceMono, forceDuplex, nbCopies) => queue.ComputeRealCost(job, forceMono, forceDuplex, nbCopies);

			JobDetailsViewModel viewModel;
			// Any InvalidOperationException while building the model, including from the price
			// casts and UserToken!.Code, redirects to the job list.
			try
			{
				// Obfuscation des ids des jobs dans le zoom
				var jobIdWanted = id;
				// The view receives only the ordered ids of the user's jobs, in the order
				// GetUserJobsSorted returned them, for moving between jobs.
				var jobIdz = jobs.Select(j => j.GlobalId).ToArray();

				var currentJob = new WesDetailedJob()
				{
					Id = job.GlobalId,
					Key = job.Key,
					Date = job.Date,
					Title = job.OriginalTitle,
					Type = job.Type,
					Sheets = job.Sheets,
					Pages = job.LogicalPages,
					ColorPages = job.GetColorPages(this.Queue),
					Copies = job.Copies,
					Cost = (decimal) this.Queue.ComputeRealCost(job), // prix du cout matériel
					Price = (decimal) job.Cost(this.UserToken, this.Queue), // en display mode Price, le prix réel utilisateur est affiché à la place du cout matériel
					IsColor = job.GetIsColor(this.Queue),
					IsDuplex = job.GetIsDuplex(this.Queue),
					StationName = job.StationName,
					StationDns = job.StationDNS,
					Delay = job.GetDelay(this.Queue), // en display mode PRICE et délai activé, la durée affichée correspond à un multiple de durée incrémentée (durée du timeout1 ou 2, multiplié par le numéro du run)
					Features = job.ComputeJobFeatures(this.WesSession.Queue),
					SpoolTransformationTicket = job.SpoolTransformationTicket,
					IsDisabled = !this.WesSession.CanPrintJob(job, out string? disabledMsgKey), // d'office en single mode ?
					DisabledMsgKey = disabledMsgKey,

					// used by edit popup
					SingleCopyPrice = getEditedPrice(job, this.UserToken, this.Queue, null, null, 1),
					ToMonoPrice = getEditedPrice(job, this.UserToken, this.Queue, true, null, 1),
					ToMonoDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, true, 1),
					ToMonoSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, false, 1),
					ToDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, true, 1),
					ToSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, false, 1),
				};

				viewModel = new JobDetailsViewModel()
				{
					PriceDisplayMode = priceDisplayMode,
					EnableZoom = zoomPage,
					EnableEdit = editPage,
					JobsCount = pendingJobsCount,
					JobIdWanted = jobIdWanted,
					JobWanted = currentJob,
					Jobs = jobIdz,
					DisplayQuota = displayQuota,
					Quota = displayQuota ? this.WesSession.Quota : null,
					BillingCode = this.UserToken!.Code,
					ShowBillingCode = this.WesSession.BillingCodesEnabled,
					CanChangeBillingCode = this.WesSession.DataSourceWrapper?.UserView.CodesCount > 0
				};
			}
			catch (InvalidOperationException)
			{
				// Cette exception peut être levée dans le cas où l'utilisateur n'a pas pu choisir son compte lors de sa démarche de login
				// Cela ne devrait pas arriver mais avec le flow actuel, il est possible de le faire
				return RedirectToJobs();
			}

			if (Sioux.IsProfile) Sioux.Profile($"JobDetails view model is {viewModel}");

			var result = View(this.ViewNamesGenerator.JobDetails, viewModel);
			this.WesSession.Logger.DumpViewResult(TRACE_LEVEL, result, this.Response);
			return result;
		}

		/// <summary>Renvoie et affiche les propriétés d'un travail donné</summary>
		[HttpGet]
		public virtual async Task<DspResult> JobZoom(string id, int page = 0)
		{
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			if (!this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				DspResult dsp = RedirectToLogin();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			if (Sioux.IsProfile) Sioux.Profile($"JobZoom view called for job with id {id}");

			// Only negative offsets are rejected. There is no upper bound here, and the offset is
			// passed to the view as given.
			if (page < 0)
			{
				DspResult dsp = InvalidParameter(nameof(page), "Page must be a positive interger");
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			var instance = this.Instance!;
			(Job[] jobs, int pendingJobsCount) = await this.WesSession.GetUserJobsSorted(string.Empty, 0, 0, this.Cancellation).ConfigureAwait(false);

			var job = jobs.FirstOrDefault(j => j.GlobalId == id);
			if (job == null)
				return RedirectToJobs();
			var editPage = instance.ConfigNode.GetBoolean("pod/edit-page", true);
			var priceDisplayMode = instance.MonetaryDisplay;

			//Obuscation des ids des jobs dans le zoom
			var jobIds = jobs.Select(j => j.GlobalId).ToList();

			Func<Job, Authentication.Token?, PrinterQueue, bool?, bool?, int?, double> getEditedPrice = priceDisplayMode == "PRICE"
						? (job, token, queue, forceMono, forceDuplex, nbCopies) => job.Cost(token, queue, forceMono, forceDuplex, nbCopies)
						: (job, token, queue, forceMono, forceDuplex, nbCopies) => queue.ComputeRealCost(job, forceMono, forceDuplex, nbCopies);

			// SpoolTransformationTicket falls back to JobFinishingOptions here, in JobEdit and in the
			// job list, and JobDetails keeps a null ticket as null.
			var detailedJob = new WesDetailedJob()
			{
				Id = job.GlobalId,
				Key = job.Key,
				Sheets = job.Sheets ,
				Pages = job.LogicalPages,
				Copies = job.Copies,
				Cost = (decimal)this.Queue.ComputeRealCost(job), // prix du cout matériel
				IsColor = job.GetIsColor(this.Queue),
				IsDuplex = job.GetIsDuplex(this.Queue),
				Delay = job.GetDelay(this.Queue), // en display mode PRICE et délai activé, la durée affichée correspond à un multiple de durée incrémentée (durée du timeout1 ou 2, multiplié par le numéro du run)
				Price = (decimal)job.Cost(this.UserToken, this.Queue), // en display mode Price, le prix réel utilisateur est affiché à la place du cout matériel
				Features = job.ComputeJobFeatures(this.WesSession.Queue),
				SpoolTransformationTicket = job.SpoolTransformationTicket ?? new JobFinishingOptions(),
				IsDisabled = !this.WesSession.CanPrintJob(job, out string? disabledMsgKey), // d'office en single mode ?
				DisabledMsgKey = disabledMsgKey,

				// used by edit popup
				SingleCopyPrice = getEditedPrice(job, this.UserToken, this.Queue, null, null, 1),
				ToMonoPrice = getEditedPrice(job, this.UserToken, this.Queue, true, null, 1),
				ToMonoDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, true, 1),
				ToMonoSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, false, 1),
				ToDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, true, 1),
				ToSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, false, 1),
			};

			bool displayQuota = this.WesSession.QuotaEnabled && this.WesSession.Quota is not null && (this.WesSession.Quota.Remaining is null || this.WesSession.Quota.Remaining < (double) decimal.MaxValue);

			var viewModel = new JobZoomViewModel()
			{
				JobIdWanted = id,
				EnableEdit = editPage,
				PriceDisplayMode = priceDisplayMode,
				CurrentJob = detailedJob,
				PageOffset = page,
				Jobs = jobIds,
				JobCount = pendingJobsCount,
				DisplayQuota = displayQuota,
				Quota = displayQuota ? this.WesSession.Quota : null,
			};

			if (Sioux.IsProfile) Sioux.Profile($"JobZoom view model is {viewModel}");

			var result = View(this.ViewNamesGenerator.JobZoom, viewModel);
			this.WesSession.Logger.DumpViewResult(TRACE_LEVEL, result, this.Response);
			return result;
		}

		/// <summary>Renvoi la page d'edition du job</summary>
		[HttpGet]
		public virtual async Task<DspResult> JobEdit(string id)
		{
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			if (!this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				DspResult dsp = RedirectToLogin();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			if (Sioux.IsProfile) Sioux.Profile($"JobEdit view called");
			var zoomPage = this.Instance!.ConfigNode.GetBoolean("pod/zoom-page", true);
			var priceDisplayMode = this.Instance.MonetaryDisplay;

			// The job is fetched by token and id, not from the sorted list. An unknown id gives
			// 404 here, whereas details and zoom redirect to the list.
			var job = await this.WesSession.GetJob(this.UserToken!, id, this.Cancellation).ConfigureAwait(false);
			if (job == null)
			{
				DspResult dsp = NotFound();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			bool displayQuota = this.WesSession.QuotaEnabled && this.WesSession.Quota is not null && (this.WesSession.Quota.Remaining is null || this.WesSession.Quota.Remaining < (double) decimal.MaxValue);

			Func<Job, Authentication.Token?, PrinterQueue, bool?, bool?, int?, double> getEditedPrice = priceDisplayMode == "PRICE"
						? (job, token, queue, forceMono, forceDuplex, nbCopies) => job.Cost(token, queue, forceMono, forceDuplex, nbCopies)
						: (job, token, queue, forceMono, forceDuplex, nbCopies) => queue.ComputeRealCost(job, forceMono, forceDuplex, nbCopies);

			var viewModel = new JobEditViewModel()
			{
				PriceDisplayMode = priceDisplayMode,
				EnableZoom = zoomPage,
				Job = new WesDetailedJob
				{
					Id = job.GlobalId,
					Key = job.Key,
					Pages = job.LogicalPages,
					Sheets = job.Sheets,
					Cost = (decimal) this.Queue.ComputeRealCost(job), // prix du cout matériel
					Price = (decimal) job.Cost(this.UserToken, this.Queue), // en display mode Price, le prix réel utilisateur est affiché à la place du cout matériel
					Copies = job.Copies,
					IsColor = job.GetIsColor(this.Queue),
					IsDuplex = job.GetIsDuplex(this.Queue),
					Features = job.ComputeJobFeatures(this.WesSession.Queue),
					SpoolTransformationTicket = job.SpoolTransformationTicket ?? new JobFinishingOptions(),
					// used by edit popup
					SingleCopyPrice = getEditedPrice(job, this.UserToken, this.Queue, null, null, 1),
					ToMonoPrice = getEditedPrice(job, this.UserToken, this.Queue, true, null, 1),
					ToMonoDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, true, 1),
					ToMonoSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, false, 1),
					ToDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, true, 1),
					ToSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, false, 1),

				},
				DisplayQuota = displayQuota,
				Quota = displayQuota ? this.WesSession.Quota : null
			};

			if (Sioux.IsProfile) Sioux.Profile($"JobEdit view model is {viewModel}");

			var result = View(this.ViewNamesGenerator.JobEdit, viewModel);
			this.WesSession.Logger.DumpViewResult(TRACE_LEVEL, result, this.Response);
			return result;
		}

		/// <summary>Présente les codes de facturation au pod pour les faire choisir à l'utilisateur</summary>
		[HttpGet]
		public virtual async Task<DspResult> BillingCodes()
		{
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);

			if (!this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				DspResult dsp = RedirectToLogin();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			if (Sioux.IsDebug) Sioux.Debug($"BillingCodes view called on queue {this.QueueId}");
			if (!this.WesSession.BillingCodesEnabled)
			{
				if (Sioux.IsDebug) Sioux.Debug($"BillingCodes view called on queue {this.QueueId} but codes aren't enabled in Session");
				DspResult dsp = RedirectToJobs();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			try
			{
				// A missing view, or one that is not hierarchical, throws. The general catch below
				// turns this into the error view with DatabaseAvailable set to false.
				var view = this.WesSession.DataSourceWrapper?.UserView as IHierarchicalDataSourceView;
				if (view == null) throw new InvalidOperationException("UserView in DataSourceWrapper is null");

				var model = new BillingCodesViewModel
				{
					UserId = this.UserToken!.Name,
					IsFlat = view.IsFlat,
					IsTrieEnabled = view.HasTrieInMemory,
					IsMandatory = this.WesSession.CodeMandatory,
					MaxCodeCount = (short)this.WesSession.DataSourceWrapper.UserView.CodesCount,
					DatabaseAvailable = true,
				};

				// Si l'utilisateur n'a pas de codes de facturation, erreur explicite
				if (this.WesSession.DataSourceWrapper?.UserView.CodesCount <= 0)
				{
					// With no codes the error view is returned directly, without dumping the view
					// result to the trace log.
					model.IsFlat = true;
					model.IsTrieEnabled = false;
					model.ViewType = BillingCodesViewType.Error;
					model.CodeCount = 0;
					return View(this.ViewNamesGenerator.BillingCodes, model);
				}

				// Si il n'y a qu'un seul code de Facturation, pas besoin de demander, on y va direct
				if (this.WesSession.DataSourceWrapper?.UserView.CodesCount == 1)
				{
					string? code = null;
					if (this.WesSession.DataSourceWrapper?.DataSource is SqlHierarchicalDataSource db)
					{
						// This asks for one selectable code starting at offset 0. An empty list
						// makes list[0] throw, which ends in the error view. If the data source is
						// neither kind, code stays null.
						var list = db.ListCodesUnder(null, null, view, 0, 1, out _, true, SelectableStatus.SelectableOnly, true);
						if (list != null) code = list[0].Value;
					}
					else if (this.WesSession.DataSourceWrapper?.DataSource is IListableDataSource)
					{
						(var list, _) = await this.WesSession!.GetUserCodesList(0, 1, this.Cancellation);
						if (list != null) code = list[0].Value;
					}
					this.UserToken!.Code = code;
					DspResult dsp = RedirectToJobs();
					this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
					return dsp;
				}

				// Last used codes, depth and active count are filled for any hierarchical source,
				// whether its view is flat or not.
				if (this.WesSession.DataSourceWrapper?.DataSource is IHierarchicalDataSource ds)
				{
					var lastUsed = ds.LastUsedCodes(view);
					if (lastUsed != null)
						model.LastUsedCodes = lastUsed.Cast<BillingCode>().ToList();
					model.MaxCodeDepth = view.MaxActiveDepth;
					model.CodeCount = (short)(view.NumberOfActiveSelectableNode);
				}

				// Any value other than true takes the hierarchical branch.
				if (view.IsFlat == true)
				{
					model.ViewType = BillingCodesViewType.Flat;

					var db = this.WesSession.DataSourceWrapper?.DataSource as IHierarchicalDataSource;

					// The full list is shown only when the user's code count fits within
					// MaxCodesDisplayed. Otherwise the view offers first letters to narrow the
					// search.
					if (db != null && model.MaxCodeCount <= this.WesSession.WesInstance.MaxCodesDisplayed)
					{
						// C'est flat, mais ce sont des codes sans niveaux hiérarchiques donc juste une liste plate
						model.ViewType = BillingCodesViewType.Full;

						// The in-memory flat list is preferred. The database query is capped at
						// MaxCodesDisplayed entries.
						if (view.FlatCodesWithoutTries?.Count > 0)
						{
							model.Codes = view.FlatCodesWithoutTries.Cast<BillingCode>().ToList();
						}
						else
						{
							model.Codes = db.ListCodesUnder(string.Empty, null, view, 0, this.WesSession.WesInstance.MaxCodesDisplayed, out _, true, SelectableStatus.SelectableOnly, true).Cast<BillingCode>().ToList();
						}
					}
					else
					{
						var byValue = view.TrieByValue.ChildrenWithCount("");
						var byLabel = view.TrieByLabel.ChildrenWithCount("");

						if (byValue != null && byLabel != null)
						{
							// Value and label tries can report the same first letter. When they
							// do, the higher count is kept. For example, 'A' with 3 codes by value
							// and 'A' with 5 by label gives one entry, 'A' with 5.
							model.FirstLetters = byValue.Concat(byLabel).GroupBy(kvp => kvp.Key, kvp => kvp.Value).Select(grp => new KeyValuePair<char, int>(grp.Key, grp.Max())).ToList();
						}
						else if (byValue != null)
						{
							model.FirstLetters = byValue.ToList();
						}
						else if (byLabel != null)
						{
							model.FirstLetters = byLabel.ToList();
						}
						else
						{
							// With neither trie holding root keys, the catch below shows the error
							// view.
							throw new KeyNotFoundException("No root keys => no records");
						}
					}
				}
				else
				{
					model.ViewType = BillingCodesViewType.Hierarchical;

					var userView = this.WesSession.DataSourceWrapper?.UserView;
					switch (this.WesSession.DataSourceWrapper?.DataSource)
					{
						// The cases are tried in order. A source that is listable and has codes
						// loads them all through the session, even if it is also hierarchical. If
						// no case matches, Codes is left unset.
						case IListableDataSource when userView.CodesCount > 0:
						{
							(var bCodes, _) = await this.WesSession!.GetUserCodesList(0, this.WesSession.DataSourceWrapper!.UserView.CodesCount, this.Cancellation);
							model.Codes = bCodes;
							break;
						}
						case IHierarchicalDataSource db2:
						{
							BillingCodeHierarchical? bc = null;
							// The page size of 32767 equals short.MaxValue.
							var rootCodes = db2.ListCodesUnder(null, null, view, 0, 32767, out _, false, SelectableStatus.All, true);
							var bCodes = rootCodes.ToList();
							int loopMax = 0;
							// This walks down while a level holds exactly one code and that code
							// has children, so a single chain of parents is skipped. It stops
							// after at most 5 steps. For a chain A > B > C where each has one
							// child, it lands on C's children.
							while (bCodes.Count == 1 && bCodes[0].HasChildren)
							{
								bc = bCodes[0];
								bCodes = db2.ListCodesUnder(bc.Value, null, view, 0, 32767, out _, false, SelectableStatus.All, true).ToList();
								loopMax++;
								if (loopMax >= 5) break;
							}

							// If the walk stopped after 5 steps and the level is still a single
							// parent, the view shows the root codes and root path instead of the
							// deepest level reached.
							if (bCodes.Count == 1 && bCodes[0].HasChildren)
							{
								model.Codes = rootCodes.Cast<BillingCode>().ToList();
								model.Path = db2.GetCodePath(string.Empty, view).Cast<BillingCode>().ToList();
							}
							else
							{
								model.Codes = bCodes.Cast<BillingCode>().ToList();
								model.Path = db2.GetCodePath(bc, view).Cast<BillingCode>().ToList();
							}

							break;
						}
					}
				}

				if (Sioux.IsProfile) Sioux.Profile($"BillingCodesViewModel is {model}");

				var result = View(this.ViewNamesGenerator.BillingCodes, model);
				this.WesSession.Logger.DumpViewResult(TRACE_LEVEL, result, this.Response);
				return result;
			}
			catch (OperationCanceledException ct)
			{
				// Si la connexion à la base est perdue
				var model = new BillingCodesViewModel
				{
					DatabaseAvailable = false,
					IsMandatory = this.WesSession.CodeMandatory,
					UserId = UserToken!.Name,
					IsFlat = true,
					IsTrieEnabled = false,
					ViewType = BillingCodesViewType.Error
				};
				if (Sioux.IsDebug) Sioux.Debug($"OperationCanceledException on BillingCodes : {ct.Message}");
				return View(this.ViewNamesGenerator.BillingCodes, model);
			}
			catch (Exception e)
			{
				// Renvoie d'erreur
				var model = new BillingCodesViewModel
				{
					DatabaseAvailable = false,
					IsMandatory = this.WesSession.CodeMandatory,
					UserId = UserToken!.Name,
					IsFlat = true,
					IsTrieEnabled = false,
					ViewType = BillingCodesViewType.Error
				};
				if (Sioux.IsDebug) Sioux.Debug($"Exception on BillingCodes : {e.Message}");
				return View(this.ViewNamesGenerator.BillingCodes, model);
			}
		}
		///<summary>Génère une prévisualisation au format image d'un document pour le WES</summary>
		///<param name="queueId">L'id de la Queue d'impression</param>
		///<param name="id">L'id du travail d'impression</param>
		///<param name="key">La clé de sécurité</param>
		///<param name="p">Le numéro de la première page à retourner en image</param>
		///<param name="w">La largeur en pixel de l'image (image de fond, attention dans tous les cas!)</param>
		///<param name="h">La hauteur en pixel de l'image (image de fond, attention dans tous les cas!)</param>
		///<param name="q">Le niveau de qualité pour restituer l'image</param>
		///<param name="flt">Le filtre de l'aperçu (watermark)</param>
		///<param name="o">Le replacement en overlay du filtre de l'aperçu (watermark)</param>
		///<param name="purpose">L'intention de prévisualisation</param>
		///<param name="mimeType">Override de la réponse demandée</param>
		[HttpGet(Extensions = [".jpg", ".png", ".bmp", ".gif", ".bin"])]
		public virtual async Task<DspResult> JobPreview(string queueId, string id, string key, int p, int w, int h, string q, string? flt = null, string? o = null, string purpose = "thumb", string? mimeType = null)
		{
			this.WesSession!.Logger.DumpTextRequest(TRACE_LEVEL, this.Request);
			
			if (!this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				DspResult dsp = RedirectToLogin();
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			if (Sioux.IsDebug) Sioux.Debug($"preview called for job with id {id} and page {p}");

			//On vérifie l'accept header
			if (String.IsNullOrEmpty(mimeType))
			{
				// An explicit mimeType parameter wins. Otherwise the Accept header is matched
				// against PreviewSupportedMimeTypes. The checks run in a fixed order: MIME type
				// first, then id, then key, and each failure is logged before returning.
				mimeType = this.Request.MatchBestMimeType(PreviewSupportedMimeTypes);
			}
			if (String.IsNullOrEmpty(mimeType))
			{
				DspResult dsp = InvalidParameter("mimeType", "Invalid or missing mimetype. It can be specified via the 'mimeType' query parameter, the file extension, or the 'Accept' HTTP header.");
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			if (String.IsNullOrEmpty(id))
			{
				DspResult dsp = MissingParameter(nameof(id), "Invalid job id");
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			if (String.IsNullOrEmpty(key))
			{
				DspResult dsp = MissingParameter(nameof(key), "Missing job key");
				this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dsp, this.Response);
				return dsp;
			}

			var dspResult = await this.WesSession.Preview(id, key, p, this.Cancellation, mimeType, q, purpose, w, h, o, flt).ConfigureAwait(false);
			this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, dspResult, this.Response);
			return dspResult;
		}

		/// <summary>Strategy to choose views for a user</summary>
		protected class ViewNamesGeneratorStrategy
		{
			/// <summary>Nom de la vue de login</summary>
			public virtual string Login => "Login";

			/// <summary>Nom de la vue d'auto-enregistrement</summary>
			public virtual string SelfReg => "SelfReg";

			/// <summary>Nom de la vue des travaux</summary>
			public virtual string Jobs => "Jobs";

			/// <summary>Nom de la vue des détails des travaux</summary>
			public virtual string JobDetails => "JobDetails";

			/// <summary>Nom de la vue du zoom des travaux</summary>
			public virtual string JobZoom => "JobZoom";

			/// <summary>Nom de la vue de l'édition des travaux</summary>
			public virtual string JobEdit => "JobEdit";

			/// <summary>Nom de la vue des codes de facturation</summary>
			public virtual string BillingCodes => "BillingCodes";
		}

		// ReSharper disable once ConvertToAutoProperty
		/// <summary>Strategy for getting view names</summary>
		protected ViewNamesGeneratorStrategy? ViewNamesGenerator
		{
			// A null setter restores the shared default, so the getter never returns null. The
			// default instance is shared by every controller.
			get => this.m_viewNamesGenerator ?? DefaultViewNamesGenerator;
			set => this.m_viewNamesGenerator = value;
		}

		private static readonly ViewNamesGeneratorStrategy DefaultViewNamesGenerator = new ViewNamesGeneratorStrategy();
		private ViewNamesGeneratorStrategy? m_viewNamesGenerator;

		/// <summary>True if the controller is configured to redirect the user to the login page, when no user and session are available</summary>
		protected bool m_redirectWhenNoUser;

		// ReSharper disable once MemberCanBePrivate.Global
		/// <summary>Redirige vers la page de login</summary>
		protected abstract DspResult RedirectToLogin();

		// ReSharper disable once MemberCanBePrivate.Global
		/// <summary>Redirige vers la page de details d'un job</summary>
		protected abstract DspResult RedirectToJobDetails(string jobId);

		// ReSharper disable once MemberCanBePrivate.Global
		/// <summary>Redirige vers la page des jobs</summary>
		protected abstract DspResult RedirectToJobs();

		/// <summary>True if we call the details of a job if there's only one (true by default)</summary>
		protected bool m_redirectToDetails = true;
	}

}
