/*
 * Serves version 1.0 of a REST API over a WatchdocContext, covering printer queues (list, detail,
 * photo, jobs) and per-user quota accounts (view, debit, credit, reset, lock, unlock). Each
 * handler first negotiates the response type and returns 415 when neither XML nor JSON (or
 * PNG/JPEG for photos) is acceptable; apart from the queue list, every handler that accepts JSON
 * answers it with 501. User endpoints map an empty or "_" domain to the default directory, then
 * obtain a Token through GetUserToken before touching accounts. XML is written through a
 * CrystalXmlBuilder, and the URL helpers produce href attributes that point back to these same
 * routes.
 */
namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Payment.Pmv;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Pricings;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.Crystal;
	using Renvolia.Watchdoc.Statistics;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Mvc.Security;

	#region REST Api v1.0

	/// <summary>Controller for exposing Watchdoc via a REST API</summary>
	// ReSharper disable once ClassNeverInstantiated.Global
	public sealed partial class RestApi10Controller : ApiController
	{
		/// <summary>
		/// Shared diagnostics sink for all requests. Each Profile call below is guarded by
		/// IsProfile, so its interpolated message is only built when profiling is on.
		/// </summary>
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new ("WES", "RestApi10Controller");

		/// <summary>
		/// Injected context that every handler reads queues, directories, authentication, quotas,
		/// pricings and statistics from.
		/// </summary>
		private WatchdocContext Watchdoc { get; }

		public RestApi10Controller(WatchdocContext watchdoc)
		{
			// A null context is rejected here, so the handlers never null-check Watchdoc.
			Renvolia.Diagnostics.Contracts.Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		#region Queues...

		/// <summary>Returns the list of available queues</summary>
		[HttpGet("~/1.0/queues", Extensions = [ ".xml", ".json" ])]
		public DspResult QueuesIndex(bool onlyEnabled = true, bool onlyVirtual = false)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QueuesList(onlyEnabled={onlyEnabled}, onlyVirtual={onlyVirtual}, {this.Request.FileExtension}) from {this.Request.RemoteAddress}");

			// Picks the best acceptable type among XML and JSON. A null result means the client
			// accepts neither, which ends the request with 415 before any queue is read.
			string? mime = this.Request.MatchBestMimeType(MimeTypes.XmlOrJson);
			// ReSharper disable once InvertIf
			if (mime == null)
				return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");
			// The content type is set before branching so both the JSON and the XML answers carry
			// the negotiated type.
			this.Response.ContentType = mime;

			if (mime is MimeTypes.Json)
			{ // JSON

				// Only queues of type Job or Virtual are kept. The two query flags then narrow
				// this list further; onlyEnabled defaults to true, so disabled queues appear only
				// when a caller passes onlyEnabled=false.
				var queues = this.Watchdoc.SelectPrinterQueues<IPrinterQueue>(q => (q.Type == QueueType.Job || q.Type == QueueType.Virtual), false);

				if (onlyEnabled) queues = queues.Where(q => q.IsEnabled).ToList();
				if (onlyVirtual) queues = queues.Where(q => q.IsVirtualQueue).ToList();

				var items = new List<object>(queues.Count);
				foreach (var queue in queues)
				{
					// Each queue becomes a flat anonymous object whose device and driver come from
					// the queue's input. The list is wrapped under "items" when serialized.
					items.Add(new
					{
						Id = queue.Id,
						Name = queue.Name,
						IsVirtual = queue.IsVirtualQueue,
						IsEnabled = queue.IsEnabled,
						DeviceName = queue.Input.Name,
						DriverName = queue.Input.Device.Driver
					});
				}

				return this.Json(new
				{
					items
				});
			}
			else
			{
				// The XML branch has no user, so it builds a fresh token in the "$MAINTENANCE"
				// domain with IsAdmin set. UsersDetails also treats that domain as admin.
				var token = Token.Create(null);
				token.Domain = "$MAINTENANCE";
				token.IsAdmin = true;

				var builder = WatchdocRestApi.OpenCrystalBuilder();
				{
					// The language pack follows the culture of the fresh token, unlike the
					// single-queue endpoints, which use the default culture code.
					var pack = Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(token.Culture);
					this.Watchdoc.Crystal.Queues.OutputQueuesInfo(builder.Response, false, token, pack, CrystalQueueDetails.All);
				}
				return this.Xml(builder);
			}
		}

		/// <summary>Returns the detailed status of a single queue</summary>
		[HttpGet("~/1.0/queues/{queueId}", Extensions = [ ".xml", ".json", "*" ])]
		public DspResult QueueInfo(string queueId)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QueueInfo({queueId}, {this.Request.FileExtension}) from {this.Request.RemoteAddress}");

			string? mime = this.Request.MatchBestMimeType(MimeTypes.XmlOrJson);
			if (mime == null)
				return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");
			this.Response.ContentType = mime;

			// Messages in the queue output are resolved with the default culture's language pack
			// rather than one chosen per request.
			string culture = Renvolia.Globalization.Wml.WmlMessages.DefaultCultureCode;
			var pack = Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(culture);

			if (mime is MimeTypes.Json)
			{ // JSON
				return DspResult.AsHttp(HttpStatusCode.NotImplemented, "JSON not supported yet!");
			}
			else
			{ // XML

				// With required: false an unknown id yields null, which is turned into a 404
				// naming the id.
				var queue = this.Watchdoc.GetQueue(queueId, required: false);
				if (queue == null)
					return DspResult.AsHttp(HttpStatusCode.NotFound, $"Printer queue '{queueId}' not found on this server");

				var builder = WatchdocRestApi.OpenCrystalBuilder();
				this.Watchdoc.Crystal.Queues.OutputQueueInfo(builder.Response, queue, false, false, null, pack, CrystalQueueDetails.All);

				// Only a JobQueue carries shared and shadow devices. Each one present is written
				// with isShadow telling the two apart.
				if (queue is JobQueue jobQueue)
				{ 
					if (jobQueue.Shared != null)
					{ //: shared device
						this.Watchdoc.Crystal.Queues.OutputDeviceInfo(builder.Response, jobQueue.Shared.Device, isShadow: false, false, pack);
					}
					if (jobQueue.Shadow != null)
					{ //: shadow device
						this.Watchdoc.Crystal.Queues.OutputDeviceInfo(builder.Response, jobQueue.Shadow.Device, isShadow: true, false, pack);
					}
				}

				// The queue element is closed here, after any device info, so that the device
				// elements come before its closing tag.
				builder.WriteLine("</awd:queue>", 1);
				return this.Xml(builder);
			}

		}

		[HttpGet("~/1.0/queues/{queueId}/photo", Extensions = [ ".png", ".jpg" ])]
		public DspResult QueuePhoto(string queueId)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QueuePhoto({queueId}, {this.Request.FileExtension}) from {this.Request.RemoteAddress}");

			// Photos negotiate PNG or JPEG instead of XML or JSON. The chosen type is passed both
			// to the picture renderer and to the binary result.
			string? mime = this.Request.MatchBestMimeType(MimeTypes.PngOrJpeg);
			if (mime == null)
				return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only image/png and image/jpeg are supported");

			var queue = this.Watchdoc.GetQueue(queueId, required: false);
			if (queue == null)
				return DspResult.AsHttp(HttpStatusCode.NotFound, "PrinterQueue not found");

			// The picture is requested at "normal" size in the negotiated image format for the id
			// given in the URL.
			var buf = this.Watchdoc.Crystal.QueuePicture(null, queueId, null, "normal", null, null, null, mime);

			return DspResult.AsBinary(buf, mime);
		}


		/// <summary>Returns the list of jobs in a queue</summary>
		[HttpGet("~/1.0/queues/{queueId}/jobs", Extensions = [ ".xml", ".json" ])]
		public DspResult QueueJobs(string queueId)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QueueJobs({queueId}, {this.Request.FileExtension}) from {this.Request.RemoteAddress}");

			string? mime = this.Request.MatchBestMimeType(MimeTypes.XmlOrJson);
			if (mime == null)
				return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");
			this.Response.ContentType = mime;

			string culture = Renvolia.Globalization.Wml.WmlMessages.DefaultCultureCode;
			var pack = Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(culture);

			if (mime is MimeTypes.Json)
			{ // JSON
				return DspResult.AsHttp(HttpStatusCode.NotImplemented, "JSON not supported yet!");
			}
			else
			{ // XML

				var queue = this.Watchdoc.GetQueue(queueId, required: false);
				if (queue == null)
					return DspResult.AsHttp(HttpStatusCode.NotFound, $"Printer queue '{queueId}' not found on this server");

				// Unlike QueueInfo, the queue element is closed right after its own info, so the
				// <awd:jobs> list that follows is its sibling, not its child.
				var builder = WatchdocRestApi.OpenCleanBuilder();
				this.Watchdoc.Crystal.Queues.OutputQueueInfo(builder.Response, queue, false, true, null, pack, CrystalQueueDetails.All);
				builder.WriteLine("</awd:queue>", 1);

				if (queue is JobQueue jobQueue)
				{
					var jobs = new List<Job>();
					// The job list is filled in place from the queue. A queue that is not a
					// JobQueue gets no jobs element at all.
					jobQueue.ListJobs(null, jobs, true, null, jobQueue);

					builder.WriteLine("<awd:jobs>", 1);
					foreach (var job in jobs)
					{
						this.Watchdoc.Crystal.Jobs.OutputJobInfo(builder.Response, job, null, null, pack);
					}
					builder.WriteLine("</awd:jobs>", 1);
				}

				return this.Xml(builder);
			}

		}
		#endregion

		/// <summary>
		/// Builds a user URL from a token's domain and name. Note it uses the token's own (possibly
		/// alias) identity.
		/// </summary>
		internal static string ComputeUserActionUrl(Token token, string? action, string? ext)
		{
			return ComputeUserActionUrl(token.Domain, token.Name, action, ext);
		}

		internal static string ComputeUserActionUrl(UserDirectory directory, string login, string? action, string? ext)
		{
			return ComputeUserActionUrl(directory.Id, login, action, ext);
		}

		/// <summary>
		/// Domain is upper-cased and login lower-cased, and a null domain becomes "_", which the
		/// handlers map back to the default directory. Example: ("corp", "Alice", "details",
		/// ".xml") gives "/1.0/users/CORP/alice/details.xml"; a null action returns just
		/// "/1.0/users/CORP/alice".
		/// </summary>
		internal static string ComputeUserActionUrl(string? domain, string login, string? action, string? ext)
		{
			string url = $"/1.0/users/{(domain == null ? "_" : Uri.EscapeUriString(domain.ToUpperInvariant()))}/{Uri.EscapeUriString(login.ToLowerInvariant())}";
			if (action != null)
			{
				action = Uri.EscapeUriString(action);
				// The extension is appended to the action segment only, so the response format
				// carries over into the linked URL.
				if (!string.IsNullOrEmpty(ext)) action += ext;
				url = url + "/" + action;
			}
			return url;
		}

		/// <summary>
		/// Writes a self-closing &lt;user&gt; element with the identity attributes and the links a
		/// client can follow next.
		/// </summary>
		internal void OutputUserInfo(CrystalXmlBuilder builder, Token token, string? ext)
		{
			builder.Write("<user", 1);

			// For an aliased token, name and domain hold the real account while the name-alias and
			// domain-alias attributes hold what was logged in. href-alias links the alias and
			// href-details links the real account.
			if (token.IsAliased)
			{
				builder.WriteAttribute("name", token.AliasedAccount);
				builder.WriteAttribute("domain", token.AliasedDomain);
				builder.WriteAttribute("is-alias", true);
				builder.WriteAttribute("name-alias", token.Name);
				builder.WriteAttribute("domain-alias", token.Domain);
				if (token.IsAdmin) builder.WriteAttribute("is-admin", true);

				builder.WriteAttribute("href-alias", this.Request.MapVirtualPath(ComputeUserActionUrl(token, "details", ext)));
				builder.WriteAttribute("href-details", this.Request.MapVirtualPath(ComputeUserActionUrl(token.AliasedDomain!, token.AliasedAccount!, "details", ext)));
			}
			else
			{

				builder.WriteAttribute("name", token.Name);
				builder.WriteAttribute("domain", token.Domain);
				builder.WriteAttribute("fullname", token.FullName);
				builder.WriteAttribute("mail", token.EMail);
				if (token.IsAdmin) builder.WriteAttribute("is-admin", true);

				builder.WriteAttribute("href-details", this.Request.MapVirtualPath(ComputeUserActionUrl(token, "details", ext)));

				// The quotas link is offered only when the bank is enabled, and only in the
				// non-aliased branch.
				if (this.Watchdoc.Bank.IsEnabled)
					builder.WriteAttribute("href-quotas", this.Request.MapVirtualPath(ComputeUserActionUrl(token, "quotas", ext)));
			}

			builder.WriteLine("/>");
		}

		/// <summary>
		/// Logs the given login into a fresh token. It returns false on refusal or on a non-fatal
		/// exception, and the exceptions are not rethrown. Token is assigned before the try, so the
		/// out value is set even when the call fails.
		/// </summary>
		private bool GetUserToken(string? domain, string login, out Token token)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(login, nameof(login));

			// A null domain falls back to the default directory, so callers may pass it
			// unresolved.
			domain ??= this.Watchdoc.Directories.DefaultDirectory;

			token = Token.Create(null);
			try
			{
				if (!this.Watchdoc.Authentication.Login(token, LoginOptions.Default, login, domain))
				{
					// A refusal with ErrorOccured is logged as an error, while a plain refusal
					// (such as wrong credentials) is only a warning.
					if (token.ErrorOccured)
						Sioux.Error("User login error for " + domain + @"\" + login + " from " + this.Request.RemoteAddress);
					else
						Sioux.Warning("User login failed for " + domain + @"\" + login + " from " + this.Request.RemoteAddress);
					return false;
				}
				return true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Security exceptions and failures not classed as likely bugs are logged as
				// warnings with only the message. Anything else is logged as an error with the
				// full exception.
				if (e is System.Security.SecurityException || !e.IsLikelyBug())
					Sioux.Warning($"User login failed for {domain}\\{login} from {this.Request.RemoteAddress}: [{e.GetType().Name}] {e.Message}");
				else
					Sioux.Error($"User login error for {domain}\\{login} from {this.Request.RemoteAddress}", e);
				return false;
			}


		}

		/// <summary>
		/// The bare user route answers exactly like /details.
		/// </summary>
		[HttpGet("~/1.0/users/{domain}/{login}")]
		[Authorize]
		public DspResult UsersIndex(string domain, string login)
		{
			return this.UsersDetails(domain: domain, login: login);
		}

		//note: in MOC, GET /users/{domain}/{login} returns the details

		[HttpGet("~/1.0/users/{domain}/{login}/details", Extensions = [ ".xml", ".json" ])]
		[Authorize]
		public DspResult UsersDetails(string domain, string login)
		{
			if (Sioux.IsProfile) Sioux.Profile($"UsersDetails({domain},{login}) from {this.Request.RemoteAddress}");

			// sortie au format xml?
			string? mime = this.Request.MatchBestMimeType(MimeTypes.XmlOrJson);
			// The order of checks sets which error wins: type negotiation (415), then JSON (501),
			// then missing login, then unknown domain, then failed login (404).
			if (mime == null) return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");
			//note: return Json/Xml

			if (mime is MimeTypes.Json)
			{ // JSON
				return DspResult.AsHttp(HttpStatusCode.NotImplemented, "JSON not supported yet!");
			}

			// champs obligatoires
			if (String.IsNullOrEmpty(login))
			{
				return this.MissingParameter("login");
			}

			// valeurs par défaut
			if (String.IsNullOrEmpty(domain) || domain == "_") domain = this.Watchdoc.Directories.DefaultDirectory;

			// With redirect=true, an aliased user is answered with a redirect to the aliased
			// login's details instead of its data.
			bool doRedirect = this.Request.Params.AsBoolean("redirect", false);

			// valider le domaine
			var dir = this.Watchdoc.Directories[domain];
			// The domain must name a known directory; otherwise the client gets an
			// invalid-parameter error before any login is tried.
			if (dir == null) return this.InvalidParameter("domain", "Invalid domain");

			Token token;

			// tester le login
			if (!GetUserToken(domain, login, out token!))
				return FailUserNotFound();

			if (token.IsAliased && doRedirect)
			{ // redirect to aliased login
				return Redirect(this.Request.MapVirtualPath(ComputeUserActionUrl(token, "details", this.Request.FileExtension)));
			}

			// The admin flag is set only on this response's token, either from the "$MAINTENANCE"
			// domain or from the "$ROLE_ADMIN" role check, so is-admin appears in the output.
			if (token.Domain == "$MAINTENANCE" || this.Watchdoc.Filters.CheckRole(token, "$ROLE_ADMIN"))
			{
				token.IsAdmin = true;
			}

			var builder = WatchdocRestApi.OpenCleanBuilder();

			OutputUserInfo(builder, token, ext: this.Request.FileExtension);

			return base.Xml(builder);
		}

		#region Pricings...

		/// <summary>
		/// Writes the pricing settings a client needs to display amounts: multiplier, number of
		/// digits, currency unit, its ISO 4217 name, and a format string built from them.
		/// </summary>
		private void OutputQuotaDisplayOptions(CrystalXmlBuilder builder)
		{
			var mgr = this.Watchdoc.Pricings;
			var factor = mgr.PriceFactor;
			int precision = mgr.PricePrecision;
			string unit = mgr.PriceUnit;
			string unitName = PricingManager.GetIso4217Name(unit)!;
			string format = PricingManager.GetJavaStringFormat(precision, unit, unitName);

			builder.Write("<displayOptions", 1);

			builder.WriteAttribute("coeff", factor);
			builder.WriteAttribute("digits", precision);
			builder.WriteAttribute("unit", unit);
			builder.WriteAttribute("unit-name", unitName);
			builder.WriteAttribute("format", format);

			builder.WriteLine("/>");
		}

		/// <summary>
		/// Writes one &lt;account&gt; element at the given indent depth. Accounting accounts are
		/// labelled "inc" and counting ones "dec".
		/// </summary>
		private void OutputQuotaInfo(CrystalXmlBuilder builder, IPmvAccount account, int depth, bool withLinks, string? ext)
		{
			builder.Write("<account", depth);

			builder.WriteAttribute("id", account.Code);
			builder.WriteAttribute("name", account.Name);
			builder.WriteAttribute("mode", account.IsAccounting ? "inc" : "dec");

			builder.WriteAttribute("amount", account.Value);
			builder.WriteAttribute("locked", account.IsLocked);
			// Remaining is shown for any account with a quota and for every non-accounting
			// account. A limit appears only when a quota exists, and a margin only when one is
			// set.
			if (account.HasQuota || !account.IsAccounting)
			{ // remaining
				builder.WriteAttribute("remaining", account.Remaining);
			}
			if (account.HasQuota)
			{ // limite
				builder.WriteAttribute("limit", account.Quota);
			}
			if (account.HasMargin)
			{ // marge
				builder.WriteAttribute("margin", account.Margin);
			}
			builder.WriteAttribute("total", account.TotalUsed);

			// The links mirror what PerformQuotaOperation allows. Details and debit are always
			// offered; reset is offered for accounting accounts and credit for the others. Lock or
			// unlock is chosen by the current lock state.
			if (withLinks)
			{
				builder.WriteAttribute("href-details", this.Request.MapVirtualPath(this.ComputePmvAccountActionUrl(account, "details", ext)));
				builder.WriteAttribute("href-debit", this.Request.MapVirtualPath(this.ComputePmvAccountActionUrl(account, "debit", ext)));
				if (account.IsAccounting)
				{
					builder.WriteAttribute("href-reset", this.Request.MapVirtualPath(this.ComputePmvAccountActionUrl(account, "reset", ext)));
				}
				else
				{
					builder.WriteAttribute("href-credit", this.Request.MapVirtualPath(this.ComputePmvAccountActionUrl(account, "credit", ext)));
				}
				if (account.IsLocked)
				{
					builder.WriteAttribute("href-unlock", this.Request.MapVirtualPath(this.ComputePmvAccountActionUrl(account, "unlock", ext)));
				}
				else
				{
					builder.WriteAttribute("href-lock", this.Request.MapVirtualPath(this.ComputePmvAccountActionUrl(account, "lock", ext)));
				}
			}

			builder.WriteLine("/>");


		}

		/// <summary>
		/// Builds the user's quotas URL without an extension, then appends the escaped account code
		/// and the action with its extension. Example: CORP, alice, code QID1, "debit", ".xml"
		/// gives "/1.0/users/CORP/alice/quotas/QID1/debit.xml". Unlike ComputeUserActionUrl, an
		/// empty action is treated like null.
		/// </summary>
		private string ComputePmvAccountActionUrl(IPmvAccount account, string? action, string? ext)
		{
			string url = ComputeUserActionUrl(account.UserDomain, account.UserName, "quotas", null) + "/" + Uri.EscapeUriString(account.Code);
			if (!String.IsNullOrEmpty(action))
			{
				action = Uri.EscapeUriString(action);
				if (!String.IsNullOrEmpty(ext)) action += ext;
				url = url + "/" + action;
			}
			return url;
		}
		#endregion

		#region Services Privés...

		/// <summary>
		/// Used whenever GetUserToken fails, so a refused login and an unknown user both reach the
		/// client as the same 404.
		/// </summary>
		internal static DspResult FailUserNotFound()
		{
			return DspResult.AsHttp(HttpStatusCode.NotFound, "User Not Found");
		}
		#endregion

		#region List...

		[HttpGet("~/1.0/users/{domain}/{login}/quotas", Extensions = [ ".xml", ".json" ])]
		[Authorize]
		public DspResult QuotasList(string domain, string login)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QuotasList({domain},{login}) from {this.Request.RemoteAddress}");

			// sortie au format xml?
			var mime = this.Request.MatchBestMimeType(MimeTypes.XmlOrJson);
			if (mime == null) return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");
			//note: return Json/Xml

			if (mime is MimeTypes.Json)
			{ // JSON
				return DspResult.AsHttp(HttpStatusCode.NotImplemented, "JSON not supported yet!");
			}

			// champs obligatoires
			if (String.IsNullOrEmpty(login))
				return this.MissingParameter("login");

			// valeurs par défaut
			if (String.IsNullOrEmpty(domain) || domain == "_") domain = this.Watchdoc.Directories.DefaultDirectory;

			// tester le login
			Token token;
			// The accounts listed belong to the logged-in token, which may differ from the URL's
			// login when the user is aliased.
			if (!GetUserToken(domain, login, out token!))
				return FailUserNotFound();

			// lookup quotas
			var list = this.Watchdoc.Quotas.GetUserAccountList(token);

			//note: RDY: <quotas>
			//			 <accounts count="2">
			//			   <account id="QID1" name="Gentils" mode="dec" amount="12.00" locked="false" remaining="5.0000" limit="6.0000" total="8.0000" href-debit="..." href-credit="..." href-lock="..." href-details="..." href-reset=".../>
			//			   <account id="QID4" name="Méchants" mode="inc" amount="-4.00" locked="false" total="8.0000" href-debit="..." href-reset="..." href-lock="..." href-details="..."/>
			//			 </accounts>
			//			</quotas>
			var builder = WatchdocRestApi.OpenCleanBuilder();

			// la racine
			builder.WriteLine("<quotas>");

			// affichage des quotas
			OutputQuotaDisplayOptions(builder);

			// nb comptes
			int count = list.Count;
			// The count is written as an attribute so a client can read it even when the element
			// is empty.
			builder.Write("<accounts", 1);
			builder.WriteAttribute("count", count);

			// With no accounts the element is self-closed, giving <accounts count="0"/> instead of
			// an empty open/close pair.
			if (count == 0)
			{
				builder.WriteLine("/>");
			}
			else
			{
				builder.WriteLine(">");

				// output each account
				foreach (var acc in list)
				{
					// Accounts are nested at depth 2 inside <accounts> and carry action links that
					// use the request's extension.
					OutputQuotaInfo(builder, acc, 2, withLinks: true, ext: this.Request.FileExtension);
				}

				// fermer le noeud
				builder.WriteLine("</accounts>", 1);
			}

			builder.WriteLine("</quotas>");

			return base.Xml(builder);
		}

		#endregion

		#region Index / Details...

		/// <summary>
		/// The bare quota route answers exactly like /details.
		/// </summary>
		[HttpGet("~/1.0/users/{domain}/{login}/quotas/{code}")]
		[Authorize]
		public DspResult QuotasIndex(string domain, string login, string code)
		{
			return QuotasDetails(domain, login, code);
		}

		[HttpGet("~/1.0/users/{domain}/{login}/quotas/{code}/details", Extensions = [ ".xml", ".json" ])]
		[Authorize]
		public DspResult QuotasDetails(string domain, string login, string code)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QuotasDetails({domain},{login},{code}) from {this.Request.RemoteAddress}");

			// sortie au format xml?
			var mime = this.Request.MatchBestMimeType(MimeTypes.XmlOrJson);
			if (mime == null) return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");
			if (mime is MimeTypes.Json)
				return DspResult.AsHttp(HttpStatusCode.NotImplemented, "JSON not supported yet!");

			// champs obligatoires
			if (String.IsNullOrEmpty(login))
				return this.MissingParameter("login");
			if (String.IsNullOrEmpty(domain) || domain == "_") domain = this.Watchdoc.Directories.DefaultDirectory;

			// The quota code is checked before the login, so an unknown code gives "Quota Not
			// Found" even for an unknown user.
			var pmvCode = this.Watchdoc.Quotas.GetPmvCode(code, required: false);
			if (pmvCode == null)
				return this.Failed(HttpStatusCode.NotFound, "Quota Not Found");

			Token token;
			if (!GetUserToken(domain, login, out token!))
				return FailUserNotFound();

			// A known code for which this user has no account is also a 404, with a slightly
			// different message.
			var account = this.Watchdoc.Quotas.GetUserAccountByCode(pmvCode, token);
			if (account == null)
				return this.Failed(HttpStatusCode.NotFound, "Quota not found.");

			var builder = WatchdocRestApi.OpenCleanBuilder();
			builder.WriteLine("<quota>");
			this.OutputQuotaDisplayOptions(builder);
			this.OutputQuotaInfo(builder, account, depth: 1, withLinks: true, ext: this.Request.FileExtension);
			builder.WriteLine("</quota>");
			return base.Xml(builder);
		}

		#endregion

		#region Debit/Credit/Reset/Lock/Unlock...

		[HttpPost("~/1.0/users/{domain}/{login}/quotas/{code}/debit")]
		[Authorize]
		public DspResult QuotasDebit(string domain, string login, string code)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QuotasDebit({domain},{login},{code}) from {this.Request.RemoteAddress}");
			// Each POST route only profiles and hands its operation to PerformQuotaOperation,
			// which holds all validation and side effects.
			return PerformQuotaOperation(QuotaOperation.Debit, domain, login, code);
		}

		[HttpPost("~/1.0/users/{domain}/{login}/quotas/{code}/credit")]
		[Authorize]
		public DspResult QuotasCredit(string domain, string login, string code)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QuotasCredit({domain},{login},{code}) from {this.Request.RemoteAddress}");
			return PerformQuotaOperation(QuotaOperation.Credit, domain, login, code);
		}

		[HttpPost("~/1.0/users/{domain}/{login}/quotas/{code}/reset")]
		[Authorize]
		public DspResult QuotasReset(string domain, string login, string code)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QuotasReset({domain},{login},{code}) from {this.Request.RemoteAddress}");
			return PerformQuotaOperation(QuotaOperation.Reset, domain, login, code);
		}

		[HttpPost("~/1.0/users/{domain}/{login}/quotas/{code}/lock")]
		[Authorize]
		public DspResult QuotasLock(string domain, string login, string code)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QuotasLock({domain},{login},{code}) from {this.Request.RemoteAddress}");
			return PerformQuotaOperation(QuotaOperation.Lock, domain, login, code);
		}

		[HttpPost("~/1.0/users/{domain}/{login}/quotas/{code}/unlock")]
		[Authorize]
		public DspResult QuotasUnlock(string domain, string login, string code)
		{
			if (Sioux.IsProfile) Sioux.Profile($"QuotasUnlock({domain},{login},{code}) from {this.Request.RemoteAddress}");
			return PerformQuotaOperation(QuotaOperation.Unlock, domain, login, code);
		}

		/// <summary>
		/// The operation chosen by the POST route. It picks the branch in PerformQuotaOperation and
		/// is written by name in the details output.
		/// </summary>
		private enum QuotaOperation
		{
			Debit,
			Credit,
			Lock,
			Unlock,
			Reset
		}

		/// <summary>
		/// Validates the request, resolves the code, user and account, applies the operation and
		/// its optional statistics transaction, then answers with XML details, a plain-text payment
		/// key, or a bare success.
		/// </summary>
		private DspResult PerformQuotaOperation(QuotaOperation operation, string domain, string login, string code)
		{
			// sortie au format xml?
			var mime = this.Request.MatchBestMimeType(MimeTypes.XmlOrJson);
			if (mime == null) return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");

			if (mime is MimeTypes.Json)
			{ // JSON
				return DspResult.AsHttp(HttpStatusCode.NotImplemented, "JSON not supported yet!");
			}

			// champs obligatoires
			if (String.IsNullOrEmpty(login))
				return this.MissingParameter("login");
			// The login is lower-cased before use, matching the lower-casing done when URLs are
			// built.
			login = login.ToLowerInvariant();

			// valeurs par défaut
			if (String.IsNullOrEmpty(domain) || domain == "_")
				domain = this.Watchdoc.Directories.DefaultDirectory;

			// champs obligatoires
			if (String.IsNullOrEmpty(code))
				return this.MissingParameter("code", "PMV code is missing");

			// idem, pour le montant d'une opération de débit/crédit
			double? amount = this.Request.Params.AsDouble("amount");
			// Amount is required and must be strictly positive only for credit and debit. For
			// other operations it is still parsed, and a value given there makes before/after
			// appear in the details output.
			if (operation == QuotaOperation.Credit || operation == QuotaOperation.Debit)
			{ // le montant est obligatoire et dot être > 0
				if (!amount.HasValue)
					return this.MissingParameter("amount", "Amount is missing or malformed");
				if (amount.Value <= 0) // on veut ABSOLUMENT > 0
					return this.InvalidParameter("amount", "Amount must be greater than zero");
			}

			// valeurs par défaut
			var source = this.Request.Params.AsString("source", "EXT0").ToUpperInvariant();
			// Overdraft is forwarded to Credit and Debit; whether it allows going past a limit is
			// decided by the account.
			bool overdraft = this.Request.Params.AsBoolean("overdraft", false);

			// retour de détails
			bool details = this.Request.Params.AsBoolean("details", false);

			// récupérer le quota
			var pmvCode = this.Watchdoc.Quotas.GetPmvCode(code, required: false);
			if (pmvCode == null)
				return this.Failed(HttpStatusCode.NotFound, "Quota Not Found");

			// tester le login
			Token token;
			if (!GetUserToken(domain, login, out token!))
				return FailUserNotFound();

			// récupérer le compte de l'utilisateur
			IPmvAccount account;
			try
			{
				// Lookup exceptions are turned into a 500 with the code and account logged; a null
				// result becomes a 404 just below.
				account = this.Watchdoc.Quotas.GetUserAccountByCode(pmvCode, token)!;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error($"Could not get the PMV account {code} for user '{token.Account}': [{e.GetType().Name}] {e.Message}");
				return this.Failed(HttpStatusCode.InternalServerError, "Could not get quota");
			}

			// valider le compte
			if (account == null)
				return this.Failed(HttpStatusCode.NotFound, "Quota not found.");

			// appliquer
			TransactionErrorCode err;
			// A transaction exists only when statistics are ready and writable. It stays null for
			// lock and unlock, so those are never recorded.
			IPaymentTransaction? tr = null;
			string? returnPaymentKey = null;

			switch (operation)
			{
				// Credit is refused with 405 on accounting accounts. For those, the offered
				// operation is reset.
				case QuotaOperation.Credit:
				{ // le compte DOIT être de type compteur
					if (account.IsAccounting)
						return this.Failed(HttpStatusCode.MethodNotAllowed, "Accounting quotas do not support this operation");

					// le terminal devenant obligatoire, il faut le prendre de l'utilisateur autorisé en cas d'absenc
					var user_sourceId = this.Request.Params.AsString("tid", null) ?? token.Account!;

					// avec ou sans stats...
					if (this.Watchdoc.Statistics.IsReady && !this.Watchdoc.Statistics.IsReadOnly)
					{
						// The transaction is opened before the credit with the expected balance
						// change. Example: value 10 and amount 5 give before 10, after 15,
						// recorded as a Gift.
						tr = this.Watchdoc.Statistics.TransactionStart(account.UserDomain, account.UserName, account.FullName, source, user_sourceId,
							amount!.Value, account.Value, account.Value + amount!.Value, "PMV" + account.Code,
							TransactionOperationCode.Gift, this.Request.RemoteAddress, "RESTAPI10");
					}
					err = account.Credit(amount!.Value, overdraft);

					// The payment key records the requested amount and the account's previous
					// value, tagged "OK" or "ERR" by the result.
					returnPaymentKey = Bank.BuildPaymentKey(source, account.Code, user_sourceId, amount.Value, account.PreviousValue, err == 0 ? "OK" : "ERR");
					break;
				}
				case QuotaOperation.Debit:
				{ // avec ou sans stats...
					if (this.Watchdoc.Statistics.IsReady && !this.Watchdoc.Statistics.IsReadOnly)
					{
						// Debit records a negated amount as a Payment. Example: value 10 and
						// amount 4 give -4, before 10, after 6. There is no account-type check
						// here, so both kinds accept debits.
						tr = this.Watchdoc.Statistics.TransactionStart(account.UserDomain, account.UserName, account.FullName, source, token.Account!,
							-amount!.Value, account.Value, account.Value - amount!.Value, "PMV" + account.Code,
							TransactionOperationCode.Payment, this.Request.RemoteAddress, "RESTAPI10");
					}
					err = account.Debit(amount!.Value, overdraft, null, null, null);

					returnPaymentKey = Bank.BuildPaymentKey(source, account.Code, token.Account!, amount.Value, account.PreviousValue, err == 0 ? "OK" : "ERR");
					break;
				}
				// Reset is allowed only on accounting accounts.
				case QuotaOperation.Reset:
				{ // le compte DOIT être de type accounting
					if (!account.IsAccounting)
						return this.Failed(HttpStatusCode.MethodNotAllowed, "This quota does not support this operation");

					// Unlike credit and debit, the reset runs before the transaction is opened,
					// because the effective amount and resulting values are only known afterwards.
					err = account.Reset(true, this.Watchdoc.Quotas.DoPmvPeriodicCheckOnlyOnceIfMissed, out double effectiveAmount);
					if (this.Watchdoc.Statistics.IsReady && !this.Watchdoc.Statistics.IsReadOnly)
					{
						tr = this.Watchdoc.Statistics.TransactionStart(account.UserDomain, account.UserName, account.FullName, source, token.Account!,
							effectiveAmount, account.PreviousValue, account.Value, "PMV" + account.Code,
							TransactionOperationCode.Gift, this.Request.RemoteAddress, "RESTAPI10");
					}

					returnPaymentKey = Bank.BuildPaymentKey(source, account.Code, token.Account!, effectiveAmount, account.PreviousValue, err == 0 ? "OK" : "ERR");
					break;
				}
				case QuotaOperation.Lock:
				{
					err = account.Lock();
					break;
				}
				case QuotaOperation.Unlock:
				{
					err = account.UnLock();
					break;
				}
				default:
					// Only reachable if a new QuotaOperation value is added without a case here.
					throw new NotSupportedException(operation.ToString());
			}

			// vérifier le retour
			if (err != 0)
			{
				// On failure the transaction, if any, is aborted with the error text and the
				// client gets a 500 naming the operation and error.
				if (Sioux.IsError) Sioux.Error("Failed to " + operation + " " + amount + " units on quota '" + account.Code + "' ('" + token.Account + "') because: " + err + " ! The transaction has been aborted.");
				if (tr != null)
					tr.Abort(err.ToString());

				return this.Failed(HttpStatusCode.InternalServerError, "Could not {0} this quota: {1}", operation, err);
			}

			// The transaction is committed only after a successful operation.
			if (tr != null)
				tr.Commit();

			// Only credit, debit and reset produce a key, and it is shrink-wrapped before being
			// returned.
			if (returnPaymentKey != null)
				returnPaymentKey = Bank.ShrinkWrapPaymentKey(returnPaymentKey);

			// retourner le nouvel état du compte?
			if (details)
			{ // <quota><operation type="Debit" result="OK" before="0.000000" after="-1.000000" key="3Eg1..."/><account id="QID4" name="Méchants" mode="inc" amount="-4.00" total="8.0000"/></quota>
				// With details=true the answer is XML: display options, an operation element
				// (type, result, balances, transaction id, key), then the account without action
				// links.
				var builder = WatchdocRestApi.OpenCleanBuilder();

				// la racine
				builder.WriteLine("<quota>");

				// affichage des quotas
				this.OutputQuotaDisplayOptions(builder);

				// résultat de l'opération
				builder.Write("<operation", 1);
				builder.WriteAttribute("type", operation.ToString());
				builder.WriteAttribute("result", err.ToString());
				if (amount != null)
				{
					builder.WriteAttribute("before", account.PreviousValue);
					builder.WriteAttribute("after", account.Value);
				}
				if (tr != null) builder.WriteAttribute("tid", tr.Id);
				if (returnPaymentKey != null) builder.WriteAttribute("key", returnPaymentKey);
				builder.WriteLine("/>");

				// output quota
				this.OutputQuotaInfo(builder, account, depth: 1, withLinks: false, ext: this.Request.FileExtension);

				// fermer le tout
				builder.WriteLine("</quota>");

				return this.Xml(builder);
			}

			// valider qu'on a retourné un PmvKey codé
			if (returnPaymentKey != null)
			{ // text
				// Without details, operations that produced a key return it as text/plain; lock
				// and unlock fall through to a bare success.
				return this.Content(returnPaymentKey, contentType: "text/plain");
			}

			// le résultat est juste la code 200 OK
			return DspResult.Success;
		}

		#endregion

	}
	#endregion
}
