using Renvolia.Authentication;
using Renvolia.Authentification;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Web.V30.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace Renvolia.WES.Web.V30.Controllers
{
	/// <summary>
	/// Base of the panel controllers. OnBeforeActionAsync binds the device session and fills the
	/// shared ViewData before every action; derived classes supply the session and the login
	/// redirect.
	/// </summary>
	public abstract class Wes30WebControllerBase : MvcWebController
	{
		// Contants
		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.All;

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "Wes30WebControllerBase");

		/// <summary>Stratégie par défaut pour la génération des noms de vues, en fonction du contexte de la requête web</summary>
		private static readonly ViewNamesGeneratorStrategy DefaultViewNamesGenerator = new ViewNamesGeneratorStrategy();
		/// <summary>Stratègie actuelle pour la génération des noms de vues</summary>
		protected ViewNamesGeneratorStrategy m_viewNamesGenerator;

		/// <summary>Types MIME supportés pour les aperçus de pages</summary>
		private static readonly string[] PreviewSupportedMimeTypes = new[] { "image/png", "image/jpeg", "image/bmp", "image/gif", "application/octet-stream" };

		protected bool m_ignoreCultureCache;

		/// <summary>
		/// Called at the start of every action, and the returned handler becomes WesSession.
		/// </summary>
		protected abstract ValueTask<WesDeviceSessionHandler> GetSessionHandler();

		/// <summary>
		/// Used by JobPreview when no user is connected and m_redirectWhenNoUser is set.
		/// </summary>
		protected virtual DspResult RedirectToLogin() => DspResult.Forbidden;

		/// <summary>
		/// When false, login pages keep an open session and previews are served without a connected
		/// user.
		/// </summary>
		protected bool m_redirectWhenNoUser = true;
		protected bool m_redirectToDetails = true;

		/// <summary>
		/// Left empty to take the queue id of the session; a derived class may set it before
		/// OnBeforeActionAsync runs.
		/// </summary>
		protected string m_deviceId = "";

		protected Wes30WebControllerBase(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));

			this.Watchdoc = watchdoc;
		}

			#region Properties

		protected WesDeviceSessionHandler WesSession { get; set; }

		public virtual AdminLoginMode AdminLoginMode { get; set; }

		public WatchdocContext Watchdoc { get; }

		protected WesInstance Instance => WesSession?.WesInstance;

		protected JobQueue Queue => WesSession?.Queue;

		protected string QueueId => WesSession?.QueueId;

		protected Token UserToken => WesSession?.UserToken;

		/// <summary>Stratégie actuelle pour la génération des noms de vues</summary>
		protected ViewNamesGeneratorStrategy ViewNamesGenerator
		{
			// A null field falls back to the shared default, so assigning null restores the
			// default names.
			get { return m_viewNamesGenerator ?? DefaultViewNamesGenerator; }
			set { m_viewNamesGenerator = value; }
		}

		#endregion

		#region Lifetime...

		/// <summary>Invoked before the action</summary>
		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			// Getting a reference to the device session

			var sessionHandler = await GetSessionHandler();
			// Every later step dereferences WesSession, its WesInstance and its Queue without null
			// checks, so GetSessionHandler must return a session bound to a queue.
			this.WesSession = sessionHandler;

			// Getting a reference to the controller data
			if (String.IsNullOrEmpty(m_deviceId))
			{ // retrieve the deviceID from the session
				// Filled only when a derived controller has not preset it. It must be set before
				// the image URLs and the "DeviceId" entry below, which all carry it as the "d"
				// parameter.
				m_deviceId = QueueId;
			}

			// Getting a reference to the culture from the Http GET "forceLang" parameter of from the "wes_user_lang" header
			// cette logique s'applique aux actions :
			// _ Login
			// _ Selfreg
			WesSession.Culture = base.Culture = WesSession.GuessCulture(base.Request, this.m_ignoreCultureCache);

			// Getting a reference to the viewdata
			base.LangPack = "wes_v3";

			base.ViewData["DeviceId"] = m_deviceId;

			base.ViewData["Color"] = WesSession.WesInstance.ConfigNode.GetString("button-color", "#FF9015");
			base.ViewData["SpinnerUrl"] = base.ActionUrl("Image", "WesImg30", new { imageKey = "spinner", d = m_deviceId });
			base.ViewData["BannerUrl"] = base.ActionUrl("Image", "WesImg30", new { imageKey = "logo_small", d = m_deviceId });
			base.ViewData["LogoUrl"] = base.ActionUrl("Image", "WesImg30", new { imageKey = "logo", d = m_deviceId });

			base.ViewData["ContactName"] = WesSession.Queue.ContactName;
			base.ViewData["ContactEmail"] = WesSession.Queue.ContactMail;
			base.ViewData["ContactPhone"] = WesSession.Queue.ContactPhone;

			base.ViewData["QueueBrand"] = WesSession.Queue.Brand;
			base.ViewData["QueueName"] = WesSession.Queue.Name;
			base.ViewData["QueueModel"] = WesSession.Queue.Model;
			base.ViewData["QueueId"] = WesSession.Queue.Id;
			base.ViewData["QueueIpAddress"] = WesSession.Queue.IpAddress;
			base.ViewData["QueueStatus"] = WesSession.Queue.Status.ToString();

			base.ViewData["JQueryVersion"] = WesSession.JQueryVersion;

			base.ViewData["UserFullName"] = WesSession.UserToken?.FullName;

			if (WesSession.BillingCodesEnabled && String.IsNullOrEmpty(WesSession.UserToken?.Code) && WesSession.CodeMandatory)
			{
				// The key is written only when a code is required and the token has none, so views
				// must treat a missing entry as false.
				base.ViewData["MustSelectBillingCode"] = true;
			}

			return await base.OnBeforeActionAsync(args);
		}

		#endregion

		#region Actions...

		// Nota: les actions GET sont en fait essentiellement utilisée pour affecter les données de Views (ViewData) et pour afficher les vues

		/// <summary>Login Default GET (Redirige vers Identification en GET)</summary>
		[HttpGet]
		public virtual async Task<DspResult> Login()
		{
			// Exact, case-sensitive comparison; any other value, including null, leads to the
			// classical login page.
			if (Instance.LoginMode == "Gallery")
			{
				return Redirect(ActionUrl("Gallery", new { deviceId = m_deviceId }));
			}
			else
			{
				return Redirect(ActionUrl("ClassicalLogin", new { deviceId = m_deviceId }));
			}
		}

		/// <summary>Login Page GET</summary>
		[HttpGet]
		public virtual async Task<DspResult> ClassicalLogin()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			if (!Request.Params.Contains("forceLang"))
			{ // Langue du dispositif
				WesSession.Culture = WesSession.WesInstance.LanguageCode;
				// The device language is written into the session before guessing, so without
				// "forceLang" the guess starts from the device language rather than whatever
				// culture the session held.
				base.Culture = WesSession.Culture = WesSession.GuessCulture(Request, false);
			}
			if (Sioux.IsProfile) Sioux.Profile("Login view called by device (ip : " + Request.RemoteAddress + ")");

			// Showing a login page ends any open session so the panel starts logged out. This is
			// skipped when m_redirectWhenNoUser is false.
			if (WesSession.IsUserConnected && m_redirectWhenNoUser)
			{ // Clôturer la session de l'utilisateur actuel
				await WesSession.EndCurrentSessionAsync(Cancellation);
			}

			base.ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);

			var result = base.View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.Login, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
			return result;
		}

		/// <summary>Login Page GET</summary>
		[HttpGet]
		public virtual async Task<DspResult> Gallery()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			if (!Request.Params.Contains("forceLang"))
			{ // Langue du dispositif
				WesSession.Culture = WesSession.WesInstance.LanguageCode;
				// Same culture reset as on the classical login page.
				base.Culture = WesSession.Culture = WesSession.GuessCulture(Request, false);
			}
			if (Sioux.IsProfile) Sioux.Profile("Login view called by device (ip : " + Request.RemoteAddress + ")");

			if (WesSession.IsUserConnected && m_redirectWhenNoUser)
			{ // Clôturer la session de l'utilisateur actuel
				await WesSession.EndCurrentSessionAsync(Cancellation);
			}

			base.ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);

			var result = base.View(ViewNamesGenerator.Gallery, GetLoginNextGenViewModel(LoginPage.Login, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
			return result;
		}

		/// <summary>SelfReg Page GET</summary>
		[HttpGet]
		public virtual async Task<DspResult> Selfreg()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			if (Sioux.IsProfile) Sioux.Profile("SelfReg view called by device (ip : " + Request.RemoteAddress + ")");

			if (WesSession.IsUserConnected && m_redirectWhenNoUser)
			{ // Clôturer la session de l'utilisateur actuel
				await WesSession.EndCurrentSessionAsync(Cancellation);
			}

			base.ViewData["CardId"] = Request.Params["cardId"];

			var result = base.View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.Selfreg, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
			return result;
		}

		/// <summary>Second authentication Page GET</summary>
		[HttpGet]
		public virtual async Task<DspResult> SecondAuth(string login, string fullName)
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			if (Sioux.IsProfile) Sioux.Profile("SelfReg view called by device (ip : " + Request.RemoteAddress + ")");

			if (WesSession.IsUserConnected && m_redirectWhenNoUser)
			{ // Clôturer la session de l'utilisateur actuel
				await WesSession.EndCurrentSessionAsync(Cancellation);
			}
			base.ViewData["Login"] = login;
			base.ViewData["FullName"] = fullName;
			base.ViewData["CardId"] = Request.Params["cardId"];

			var result = base.View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.SecondAuthentication, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
			return result;
		}

		/// <summary>Jobs Page GET</summary>
		[HttpGet]
		public virtual async Task<DspResult> Jobs()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			// nonce
			if (WesSession.IsBackupSecurityEnabled && WesSession.IsUserConnected)
			{
				// A nonce is generated only when backup security is on and a user is connected, so
				// UserToken is present here.
				base.ViewData["Nonce"] = WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name, null, true);
			}

			if (Sioux.IsProfile) Sioux.Profile("Jobs view called by device (ip : " + Request.RemoteAddress + ")");
			var conf = Instance.ConfigNode;
			bool overridePrecision = conf.GetBoolean("pod/override-precision", false);

			// NOTE : Pour une question de performance on privilégie les données du WesInstance, on ne va pas chercher ailleurs
			//        à moins de ne pas en avoir en interne. Pour que ça fonctionne il faut s'assurer de ce qui n'a été aucune saisie faîte concernant les valeurs à 
			//        remplir pour l'affichage des éléments de prix.

			var manager = Watchdoc.Pricings;

			// The instance currency wins when overridden; otherwise only "COST" uses the cost unit
			// and every other mode uses the price unit.
			string currency = 
				Instance.OverrideCurrencyUnit ? Instance.CurrencyUnit :
				Instance.MonetaryDisplay == "COST" ? manager.CostUnit : manager.PriceUnit;

			// override-precision forces two decimals whatever the display mode; otherwise the
			// precision follows the pricing manager's COST or PRICE setting.
			int precision = overridePrecision ? 2 : (Instance.MonetaryDisplay == "COST" ? manager.CostPrecision : manager.PricePrecision);

			bool allowUnregister = WesSession.WesInstance.AllowUnregisterCard;
			// Unregistering is offered only when the instance allows it and the session returns a
			// non-empty current card number.
			if (allowUnregister)
			{
				var (cardNumber, _) = await WesSession.GetCurrentCardNumber(Cancellation);
				allowUnregister = !String.IsNullOrEmpty(cardNumber);
			}

			// PriceFactor is 1 unless the mode is exactly "PRICE". QuotaEnabled stays false when
			// the quota object could not be built, even if the instance enables quotas. EnableEdit
			// needs both the setting and spool transformation on the queue.
			var viewModel = new Jobs30ViewModel
			{
				AllowUnregister = allowUnregister,
				AllDocsChecked = Instance.AllDocumentChecked,
				EnableZoom = Instance.ConfigNode.GetBoolean("pod/zoom-page", true),
				EnableEdit = Instance.ConfigNode.GetBoolean("pod/edit-page", true) && Queue.IsSpoolTransformationEnabled,
				EnablePreviews = Instance.ConfigNode.GetBoolean("pod/job-preview", true),
				PriceDisplayMode = Instance.MonetaryDisplay,
				CurrencyUnit = currency,
				PriceFactor = Instance.MonetaryDisplay == "PRICE" ? manager.PriceFactor : 1,
				DisplayCurrencyBefore = GuessShouldDisplayCurrencyAfter(currency),
				PricePrecision = precision,
				QuotaEnabled = Instance.QuotaEnabled && WesSession.Quota != null,
				Quota = WesSession.Quota,
				BillingCodesEnabled = WesSession.BillingCodesEnabled,
				BillingCodeMandatory = Instance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false),
				CanChangeBillingCodes = WesSession.CanChangeBillingCode,
				CurrentBillingCode = UserToken?.Code,
				MustRegisterCode = !WesSession.CodeHasBeenSetToDevice,
				DisplayPolicyMsgs = WesSession.WesInstance.ConfigNode.GetBoolean("pod/policy-msgs-enabled", true),
				ErrorCode = Request.Params["error"]
			};

			// The quota is adjusted only when it was built; otherwise a warning is logged and the
			// model already has QuotaEnabled false.
			if (Instance.QuotaEnabled)
			{
				if (WesSession.Quota == null)
				{ // Si on a demandé le quota mais qu'on a pas réussi à le récupérer on affiche une erreur
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] configuration issue! quota is enabled but we could not generate the quota object, disabling quota");
				}
				else if (WesSession.IzlyExtraAmount != null)
				{
					// The balance is divided by 100.0, so it is counted in hundredths, and the
					// result is added to both the quota amount and what remains. For example, a
					// balance of 1250 with Amount 20 and Remaining 5 gives 32.5 and 17.5. This
					// happens only when a quota object exists and IzlyExtraAmount is set.
					var amount = WesSession.GetIzlyUserBalance(UserToken?.Account, Cancellation).GetAwaiter().GetResult() / 100.0;
					var total = viewModel.Quota.Amount + amount;
					var remaining = viewModel.Quota.Remaining + amount;
					if (Sioux.IsDebug) Sioux.Debug($"Adding Izly amount to user: '{UserToken?.Account}'. QB: '{viewModel.Quota.Amount}' QA: '{total}' RB: {viewModel.Quota.Remaining} RA: {remaining}");
					viewModel.Quota.Amount = total;
					viewModel.Quota.Remaining = remaining;
				}
			}

			var result = View(ViewNamesGenerator.Jobs, viewModel);

			// Set only after the view model is built, so MustRegisterCode is true on the first
			// Jobs or job page rendered in a session and false on every later one.
			WesSession.CodeHasBeenSetToDevice = true;
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
			return result;
		}

		/// <summary>Job Page GET (conservé pour références).</summary>
		[HttpGet]
		public virtual Task<DspResult> BrowsePages(string jobId)
		{
			// The view reads the job id from ViewData; the model is the same for browsing and
			// deleting pages.
			base.ViewData["JobId"] = jobId;
			return GetSingleJobView(ViewNamesGenerator.BrowsePages, Request.Params["error"]);
		}

		/// <summary>Job Page GET (conservé pour références).</summary>
		[HttpGet]
		public virtual Task<DspResult> DeletePages(string jobId)
		{
			base.ViewData["JobId"] = jobId;
			return GetSingleJobView(ViewNamesGenerator.DeletePages, Request.Params["error"]);
		}

		/// <summary>Job Page GET (conservé pour références).</summary>
		protected virtual async Task<DspResult> GetSingleJobView(string viewName, string errorCode)
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			if (WesSession.IsBackupSecurityEnabled && WesSession.IsUserConnected)
			{
				base.ViewData["Nonce"] = WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name, null, true);
			}

			if (Sioux.IsProfile) Sioux.Profile("JobDetails view called by device (ip : " + Request.RemoteAddress + ")");

			var conf = Instance.ConfigNode;
			bool overridePrecision = conf.GetBoolean("pod/override-precision", false);

			// NOTE : Pour une question de performance on privilégie les données du WesInstance, on ne va pas chercher ailleurs
			//        à moins de ne pas en avoir en interne. Pour que ça fonctionne il faut s'assurer de ce qui n'a été aucune saisie faîte concernant les valeurs à 
			//        remplir pour l'affichage des éléments de prix.

			var manager = Watchdoc.Pricings;

			string currency =
				Instance.OverrideCurrencyUnit ? Instance.CurrencyUnit :
				Instance.MonetaryDisplay == "COST" ? manager.CostUnit : manager.PriceUnit;

			int precision = overridePrecision ? 2 : (Instance.MonetaryDisplay == "COST" ? manager.CostPrecision : manager.PricePrecision);

			if (Instance.QuotaEnabled && WesSession.Quota == null)
			{ // Si on a demandé le quota mais qu'on a pas réussi à le récupérer on affiche une erreur
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] configuration issue! quota is enabled but we could not generate the quota object, disabling quota");
			}
			bool allowUnregister = WesSession.WesInstance.AllowUnregisterCard;
			if (allowUnregister)
			{
				// Same rule as in Jobs: a missing or empty card number hides the unregister
				// option.
				var (cardNumber, _) = await WesSession.GetCurrentCardNumber(Cancellation);
				allowUnregister = !String.IsNullOrEmpty(cardNumber);
			}

			// Built with the same rules as the Jobs model: PriceFactor only in "PRICE" mode, quota
			// only when the object exists, and editing only with spool transformation.
			var viewModel = new JobDetails30ViewModel
			{
				AllowUnregister = allowUnregister,
				EnableZoom = Instance.ConfigNode.GetBoolean("pod/zoom-page", true),
				EnableEdit = Instance.ConfigNode.GetBoolean("pod/edit-page", true) && Queue.IsSpoolTransformationEnabled,
				EnablePreviews = Instance.ConfigNode.GetBoolean("pod/job-preview", true),
				PriceDisplayMode = Instance.MonetaryDisplay,
				CurrencyUnit = currency,
				PriceFactor = Instance.MonetaryDisplay == "PRICE" ? manager.PriceFactor : 1,
				DisplayCurrencyBefore = GuessShouldDisplayCurrencyAfter(currency),
				PricePrecision = precision,
				QuotaEnabled = Instance.QuotaEnabled && WesSession.Quota != null,
				Quota = WesSession.Quota,
				BillingCodesEnabled = WesSession.BillingCodesEnabled,
				CanChangeBillingCodes = WesSession.CanChangeBillingCode,
				BillingCodeMandatory = Instance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false),
				CurrentBillingCode = UserToken?.Code,
				MustRegisterCode = !WesSession.CodeHasBeenSetToDevice,
				DisplayPolicyMsgs = WesSession.WesInstance.ConfigNode.GetBoolean("pod/policy-msgs-enabled", true),
				ErrorCode = errorCode
			};

			if (Instance.QuotaEnabled)
			{
				if (WesSession.Quota == null)
				{ // Si on a demandé le quota mais qu'on a pas réussi à le récupérer on affiche une erreur
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] configuration issue! quota is enabled but we could not generate the quota object, disabling quota");
				}
				else if (WesSession.IzlyExtraAmount != null)
				{
					// Same adjustment as in Jobs: a balance of 1250 adds 12.5 to both Amount and
					// Remaining of the quota shown.
					var amount = WesSession.GetIzlyUserBalance(UserToken?.Account, Cancellation).GetAwaiter().GetResult() / 100.0;
					var total = viewModel.Quota.Amount + amount;
					var remaining = viewModel.Quota.Remaining + amount;
					if (Sioux.IsDebug) Sioux.Debug($"Adding Izly amount to user: '{UserToken?.Account}'. QB: '{viewModel.Quota.Amount}' QA: '{total}' RB: {viewModel.Quota.Remaining} RA: {remaining}");
					viewModel.Quota.Amount = total;
					viewModel.Quota.Remaining = remaining;
				}
			}

			var result = View(viewName, viewModel);

			// Same ordering as in Jobs: the flag changes after the model has read it, so only the
			// first page of the session asks to register a code.
			WesSession.CodeHasBeenSetToDevice = true;
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
			return result;
		}

		/// <summary>Affiche un extrait d'un document en cours d'impression (WES pour PDF uniquement).</summary>
		[HttpGet(Extensions = new[] { ".jpg", ".png", ".bmp", ".gif", ".bin" })]
		public virtual async Task<DspResult> JobPreview(
			string deviceId,
			string id,
			string key,
			int p,
			int w,
			int h,
			string q,
			string flt = null,
			string o = null,
			string purpose = "thumb",
			string mimeType = null)
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			// Checked first, so a disconnected user is redirected even when the other parameters
			// are invalid. When m_redirectWhenNoUser is false, previews are served without a
			// connected user.
			if (!WesSession.IsUserConnected && m_redirectWhenNoUser)
			{ // L'utilisateur a été affiché du dispositif
				var result = RedirectToLogin();
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}
			if (Sioux.IsDebug) Sioux.Debug("preview called for job with id " + id + " and page " + p);
			if (String.IsNullOrEmpty(mimeType))
			{
				// An explicit mimeType parameter wins. Otherwise the best match among
				// PreviewSupportedMimeTypes is taken from the request, and if none matches, the
				// request is rejected before id and key are checked.
				mimeType = Request.MatchBestMimeType(PreviewSupportedMimeTypes);
			}
			if (String.IsNullOrEmpty(mimeType))
			{ 
				var result = InvalidParameter("mimeType", "Invalid or missing mimetype. It can be specified via the 'mimeType' query parameter, the file extension, or the 'Accept' HTTP header.");
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}
			if (String.IsNullOrEmpty(id))
			{
				var result = MissingParameter("id", "Invalid job id");
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}
			if (String.IsNullOrEmpty(key))
			{
				var result = MissingParameter("key", "Missing job key");
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}

			var response = await WesSession.Preview(id, key, p, Cancellation, mimeType, q, purpose, w, h, o, flt);

			WesSession.Logger.DumpDspResponse(WesTraceLevel.All, response, Response);
			return response;
		}

		#endregion

		[HttpGet]
		public virtual DspResult Identicon(string account, string fullName, string usage)
		{
			// A missing account or name falls back to the current user; both stay null when no one
			// is logged in.
			if (String.IsNullOrEmpty(account)) account = UserToken?.Account;

			if (String.IsNullOrEmpty(fullName)) fullName = UserToken?.FullName;

			if (String.IsNullOrEmpty(usage)) return InvalidParameter("size");

			var nfo = Watchdoc.IdenticonGenerator.GenerateIdenticon(fullName, account, usage);

			return DspResult.AsBinary(Encoding.UTF8.GetBytes(nfo), "image/svg+xml");
		}

		#region ViewModels...

		protected virtual LoginV30ViewModel GetLoginViewModel(LoginPage landingPage, string errCode)
		{
			var viewModel = new LoginV30ViewModel
			{
				LandingPage = landingPage,
				IsAuthAnonymousEnabled = Instance.AllowAnonymousLogin,
				AnonymousButtonText = Instance.AnonymousButtonLabel,
				IsAuthPUKEnabled = Instance.AuthPUKEnabled,
				IsAuthLoginPINEnabled = Instance.AuthLoginPINEnabled,
				IsAuthLoginPwdEnabled = Instance.AuthLoginPwdEnabled,
				IsCardEnabled = Instance.AuthCardEnabled,
				IsSelfRegPUKEnabled = Instance.SelfRegPUKEnabled,
				IsSelfRegLoginPINEnabled = Instance.SelfRegLoginPINEnabled,
				IsSelfRegLoginPwdEnabled = Instance.SelfRegLoginPwdEnabled,
				LargeBannerUrl = ActionUrl("Image", "WesImg30", new { imageKey = "banner_large", d = this.m_deviceId }),
				SmallBannerUrl = ActionUrl("Image", "WesImg30", new { imageKey = "banner_small", d = this.m_deviceId }),
				ErrorCode = errCode,
				BillingCodesEnabled = WesSession.BillingCodesEnabled,
				BillingCodeMandatory = WesSession.CodeMandatory,
				CanChangeBillingCode = true, // Preserver l'ancien comportement, ce n'est pas implémenté !!
				DisplayLang = false, // Pas implémenté !Feature E1440-S7131 "WINTEGV3-6556 Bouton de changment de langue sur l’écran de login dispositif
				DisplayHelp = false, // Pas implémenté !! Feature E172-S1926 "WINTEGV3-1270 Bandeau d’aide contextuelle"
				AdminLoginMode = this.AdminLoginMode,
			};
			return viewModel;
		}

		protected virtual GalleryV30ViewModel GetLoginNextGenViewModel(LoginPage landingPage, string errCode)
		{
			// Card login is always off on the gallery page, whatever the instance setting.
			var viewModel = new GalleryV30ViewModel
			{
				LandingPage = landingPage,
				IsAuthAnonymousEnabled = Instance.AllowAnonymousLogin,
				AnonymousButtonText = Instance.AnonymousButtonLabel,
				IsAuthPUKEnabled = Instance.AuthPUKEnabled,
				IsAuthLoginPINEnabled = Instance.AuthLoginPINEnabled,
				IsAuthLoginPwdEnabled = Instance.AuthLoginPwdEnabled,
				IsCardEnabled = false, // Nouveauté :D
				IsSelfRegPUKEnabled = Instance.SelfRegPUKEnabled,
				IsSelfRegLoginPINEnabled = Instance.SelfRegLoginPINEnabled,
				IsSelfRegLoginPwdEnabled = Instance.SelfRegLoginPwdEnabled,
				LargeBannerUrl = ActionUrl("Image", "WesImg30", new { imageKey = "banner_large", d = m_deviceId }),
				SmallBannerUrl = ActionUrl("Image", "WesImg30", new { imageKey = "banner_small", d = m_deviceId }),
				ErrorCode = errCode,
				BillingCodesEnabled = WesSession.BillingCodesEnabled,
				BillingCodeMandatory = WesSession.CodeMandatory,
				CanChangeBillingCode = true, // Preserver l'ancien comportement, ce n'est pas implémenté !!
				DisplayLang = false, // Pas implémenté !Feature E1440-S7131 "WINTEGV3-6556 Bouton de changment de langue sur l’écran de login dispositif
				DisplayHelp = false, // Pas implémenté !! Feature E172-S1926 "WINTEGV3-1270 Bandeau d’aide contextuelle"
				AdminLoginMode = this.AdminLoginMode,
				RootingTableBasePath = ComputeServerAddress(),
			};
			// With ByLogin search the placeholder lists only "login"; any other search type uses
			// the configured search attributes.
			viewModel.SearchPlaceHolder = Instance.SearchType != SearchType.ByLogin ? viewModel.GetSearchAttributes(Instance.SearchAttributes) : new List<string> { "login" };

			return viewModel;
		}

		#endregion



		private string ComputeServerAddress()
		{
			var address = Instance.ServerAddress;

			var ep = Watchdoc.HttpServer.EndPoints.FirstOrDefault(endPoint => endPoint.Secure);
			if (ep == null) return null; // no SSL enabled?

			var port = ep.ListeningPort;
			var isSecure = ep.Secure;

			return $"{(isSecure ? "https://" : "http://")}{address}:{port}";
		}

		#region Redirects...

		protected virtual DspResult RedirectToBrowsePages(string jobId, string error)
		{
			return Redirect(ActionUrl("BrowsePages", new { d = m_deviceId, i = jobId, error = error }));
		}

		protected virtual DspResult RedirectToDeletePages(string jobId, string error)
		{
			return Redirect(ActionUrl("DeletePages", new { d = m_deviceId, i = jobId, error = error }));
		}

		protected virtual DspResult RedirectToJobs(string error)
		{
			return Redirect(ActionUrl("Jobs", new { deviceId = m_deviceId, error = error }));
		}

		#endregion

		#region Currencies...

		// Ajouté suite à la résolution du bug WESDEV-2215 (production redmine SUPP-37)
		// Les devises suivantes s'affichent avant la quantité : Dollar, Livre, Yen et Ouguiya.
		private static readonly HashSet<string> s_beforeCurrencies = new HashSet<string>
		{
			"$", "£", "¥", "Ұ"
		};

		/// <summary>
		/// True means the symbol goes before the amount, and the result feeds
		/// DisplayCurrencyBefore. Matching is exact, so a unit such as "USD" or "US$" is not in the
		/// set and is shown after the amount.
		/// </summary>
		public static bool GuessShouldDisplayCurrencyAfter(string currency)
		{
			return s_beforeCurrencies.Contains(currency);
		}

		#endregion

		#region Generator of View names (abstraction of the addition of .mvc on non-production modes)

		/// <summary>Classe permettant de generer les noms de vues en fonction de la stratégie courante</summary>
		/// <remarks>
		/// Il est préférable d'utiliser les nom simple des vues (par exemple : "Login") parmis le code plutôt que "Login.mvc".
		/// Cette classe permet de générer ce dernier en fonction de la vue et du contexte.
		/// Deux utilisation :
		/// _ En prod, on ne rajoute rien : par exemple GenerateLoginUrl retournera : "Login"
		/// _ En mode dev, on rajoute ".mvc" : par exemple GenerateLoginUrl retournera : "Login.mvc"
		/// </remarks>
		protected class ViewNamesGeneratorStrategy
		{
			/// <summary>Page HTML utilisée pour l'identification</summary>
			public virtual string Login { get { return "Login"; } }

			/// <summary>Page HTML utilisée pour l'identification</summary>
			public virtual string Gallery { get { return "Gallery"; } }
									   
			/// <summary>Page HTML utilisée pour la selection des documents</summary> 
			public virtual string Jobs { get { return "Jobs"; } }

			/// <summary>Page HTML utilisée pour la selection d'un seul document</summary> 
			/// <remarks>Anciennement utilisée pour afficher les détails ainsi que les options d'impressions.</remarks>
			public virtual string JobDetails { get { return "JobDetails"; } }

			/// <summary>Page HTML utilisée pour l'affichage des pages d'un documents d'un seul document</summary> 
			/// <remarks>Anciennement utilisée pour voir les pages d'un document.</remarks>
			public virtual string BrowsePages { get { return "BrowsePages"; } }

			/// <summary>Page HTML utilisée pour effacer des pages</summary> 
			public virtual string DeletePages { get { return "DeletePages"; } }

			/// <summary>Page HTML par défaut de scan</summary>
			/// <remarks>EPSILON by default</remarks>
			public virtual string Scan { get { return "Scan"; } }

			/// <summary>Page HTML de scan EPSILON</summary>
			public virtual string ScanEpsilon { get { return "ScanEpsilon"; } }

			/// <summary>Page HTML de scan standard</summary> 
			public virtual string ScanOld { get { return "ScanOld"; } }
		}

		#endregion
	}
}
