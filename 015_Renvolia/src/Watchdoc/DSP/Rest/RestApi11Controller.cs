/*
 * Handles an authorized POST that hard-deletes one user's PMV quota account, picked by its code.
 * The request first passes content negotiation, and only clients that get XML go further. Then the
 * login and domain are normalised, the PMV code is resolved, and the user is turned into a token
 * by a login through GetUserToken. The account is then looked up from the code and the token.
 * Deleting its transactions is best-effort and only logged on failure, but a failed account
 * deletion returns 500.
 */
using System;
using System.Net;
using Renvolia.Web;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Security;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.DSP.Rest
{

	public sealed class RestApi11Controller : MvcController
	{

		#region Fields...

		/// <summary>
		/// Static, so every controller instance writes to the same log sink.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(RestApi11Controller));

		private WatchdocContext Watchdoc { get; }

		#endregion

		#region Constructor...

		public RestApi11Controller(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));

			this.Watchdoc = watchdoc;
		}

		#endregion

		#region QuotasDelete...

		[HttpPost("~/1.1/users/{domain}/{login}/quotas/{code}/delete")]
		[Authorize]
		public DspResult QuotasDelete(string domain, string login, string code)
		{
			// The trace string is only built when profiling is on, so normal requests skip the
			// concatenation.
			if (Sioux.IsProfile) Sioux.Profile(Oem.Watchdoc.Name + "RestController.QuotasDelete(" + domain + "," + login + "," + code + ")");

			// Quelle est le format de retour attendu ?
			string acceptedReturnedType = base.Request.MatchBestMimeType(MimeTypes.XmlOrJson);
			// A null match means the client accepts neither XML nor JSON. A client whose best
			// match is JSON gets 501 on the next line, so only XML requests reach the deletion.
			if (acceptedReturnedType == null) return DspResult.AsHttp(HttpStatusCode.UnsupportedMediaType, "Only text/xml and application/json are supported");
			if (acceptedReturnedType == "application/json") return DspResult.AsHttp(HttpStatusCode.NotImplemented, "JSON not supported yet!");

			// Identification de l'utilisateur
			if (String.IsNullOrEmpty(login)) return base.MissingParameter("login");
			// Lowercased here, so the token lookup and all later logs see the same casing whatever
			// the URL used.
			login = login.ToLowerInvariant();
			// "_" is a placeholder for the default directory, so
			// /1.1/users/_/alice/quotas/X/delete resolves alice in the default directory.
			if (String.IsNullOrEmpty(domain) || domain == "_") domain = this.Watchdoc.Directories.DefaultDirectory;

			// Identification de la quota
			if (String.IsNullOrEmpty(code)) return base.MissingParameter("code", "PMV code is missing");
			// A code with no PMV definition gives null and ends with 404 before any user lookup.
			var pmvInfos = this.Watchdoc.Quotas.GetPmvCode(code);
			// Est-ce que la quota demandée existe ?
			if (pmvInfos == null) return base.Failed(HttpStatusCode.NotFound, "Quota Not Found");

			// L'utilisateur demandé existe t-il ?
			Token authToken;
			// Any failure here gives the same 404, whether the login was refused or raised an
			// error. GetUserToken has already logged which one it was.
			if (!this.GetUserToken(domain, login, out authToken)) return base.Failed(HttpStatusCode.NotFound, "User Not Found");

			// Est-ce que le compte demandé existe ?
			IPmvAccount pmvAccount;
			// Fatal errors are rethrown. Any other lookup error is logged and turned into 500.
			try
			{
				pmvAccount = this.Watchdoc.Quotas.GetUserAccountByCode(pmvInfos, authToken);
			}
			catch (Exception err)
			{
				if (err.IsFatalError()) throw;
				if (Sioux.IsError) Sioux.Error("Could not get the PMV account " + code + " for user '" + authToken.Account + "': [" + err.GetType().Name + "] " + err.Message);
				return base.Failed(HttpStatusCode.InternalServerError, "Could not get quota");
			}

			// Null means the user exists but holds no account for this code.
			if (pmvAccount == null) return base.Failed(HttpStatusCode.NotFound, "Quota not found.");

			try
			{
				// The default is true, so transactions are kept unless the setting is explicitly
				// false. Deletion is keyed by "PMV" plus the account code.
				if (!Renvolia.Configuration.Config.GetBoolean("checkout/alwayskeeptransactions", true))
				{
					this.Watchdoc.Statistics.TransactionDeleteByAccount(pmvAccount.UserDomain, pmvAccount.UserName, "PMV" + pmvAccount.Code);
				}
			}
			catch (Exception err)
			{
				// This is only logged, so the account itself is still deleted below.
				if (Sioux.IsError) Sioux.Error("Error while deleting transaction for user " + pmvAccount.UserDomain + "\\" + pmvAccount.UserName + " for PMV" + pmvAccount.Code, err);
			}

			try
			{
				this.Watchdoc.Bank.Manager.DeletePmvById(pmvAccount.Id);
			}
			catch (Exception err)
			{
				if (Sioux.IsError) Sioux.Error("Error while deleting the PMV" + pmvAccount.Code + " for user " + pmvAccount.UserDomain + "\\" + pmvAccount.UserName, err);
				// on envoie une erreur
				return base.Failed(HttpStatusCode.InternalServerError, "Unable to delete the quota for the user");
			}

			// Si on arrive ici, c'est que tout est bon.
			if (Sioux.IsDebug) Sioux.Debug("The PMV account " + code + " for user " + authToken.Account + " has been hard deleted from the database");

			// Succès !!!
			return base.Success();
		}

		/// <summary>
		/// Always assigns token, even on failure, and returns true only when Login returns true. A
		/// refused login and a non-fatal exception both return false after logging. A token that
		/// reports an error is logged as an error, and any other refusal as a warning.
		/// </summary>
		private bool GetUserToken(string domain, string login, out Token token)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(login, "login");
			// Only null is replaced here. An empty domain is passed through as is.
			domain = domain ?? this.Watchdoc.Directories.DefaultDirectory;

			token = Token.Create(null);
			try
			{
				bool result = this.Watchdoc.Authentication.Login(token, default(LoginOptions), login, domain, null);
				if (!result)
				{
					if (token.ErrorOccured) Sioux.Error("User login error for " + domain + "\\" + login);
					else Sioux.Warning("User login failed for " + domain + "\\" + login);
					return false;
				}
				return true;
			}
			catch (Exception err)
			{
				if (err.IsFatalError()) throw;
				// A SecurityException counts as an ordinary refused login and is logged as a
				// warning without the exception. Other exceptions are logged as errors with the
				// exception attached.
				if (err is System.Security.SecurityException)
					Sioux.Warning("User login failed for " + domain + "\\" + login + " : " + err.Message);
				else
					Sioux.Error("User login error for " + domain + "\\" + login, err);
				return false;
			}
		}

		#endregion

	}

}
