/*
 * Runs card top-ups through an external hosted payment page and credits the paying user's quota
 * account when the gateway confirms payment. BeginTrans validates the request parameters and
 * writes an XML element with the form fields and an HMAC-SHA512 over them. It also stores a
 * "pending:" record in a JSON database, keyed by a generated order reference. The gateway's
 * server-to-server notification reaches PayBoxIPN, which checks source IP and RSA signature, logs
 * the user in, credits the account and moves the record to "done:". Cancel, refuse and failure
 * paths move it to "canceled:", "refused:" or "error:" instead, and CleanupPayboxTransaction
 * deletes records older than a number of hours.
 */
using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Configuration;
using Renvolia.Data.JsonDb;
using Renvolia.Payment.Pmv;
using Renvolia.Security.Certificates;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Web;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Statistics;

namespace Renvolia.Watchdoc.Quotas
{
	/// <summary>
	/// Lifecycle: construct with a context, then Init (called lazily by BeginTrans when Site is
	/// empty), and Shutdown to release the database; Reset alone clears the merchant settings but
	/// keeps the database open.
	/// </summary>
	public class PayBox
	{
		#region PayBox parameters tags

		/// <summary>
		/// Parameter names used only to build the error messages in TryValidatePayBoxParameters.
		/// </summary>
		private const string PAYBOX_PARAMETER_SITE = "PBX_SITE";
		private const string PAYBOX_PARAMETER_RANG = "PBX_RANG";
		private const string PAYBOX_PARAMETER_IDENTIFIANT = "PBX_IDENTIFIANT";
		private const string PAYBOX_PARAMETER_TOTAL = "PBX_TOTAL";
		private const string PAYBOX_PARAMETER_DEVISE = "PBX_DEVISE";
		private const string PAYBOX_PARAMETER_CMD = "PBX_CMD";
		private const string PAYBOX_PARAMETER_PORTEUR = "PBX_PORTEUR";
		private const string PAYBOX_PARAMETER_RETOUR = "PBX_RETOUR";
		private const string PAYBOX_PARAMETER_HASH = "PBX_HASH";
		private const string PAYBOX_PARAMETER_TIME = "PBX_TIME";
		private const string PAYBOX_PARAMETER_HMAC = "PBX_HMAC";
		private const string PAYBOX_PARAMETER_TYPEPAIEMENT = "PBX_TYPEPAIEMENT";
		private const string PAYBOX_PARAMETER_TYPECARTE = "PBX_TYPECARTE";
		private const string PAYBOX_PARAMETER_EFFECTUE = "PBX_EFFECTUE";
		private const string PAYBOX_PARAMETER_REFUSE = "PBX_REFUSE";
		private const string PAYBOX_PARAMETER_ANNULE = "PBX_ANNULE";
		private const string PAYBOX_PARAMETER_ATTENTE = "PBX_ATTENTE";
		private const string PAYBOX_PARAMETER_REPONDRE_A = "PBX_REPONDRE_A";
		private const string PAYBOX_PARAMETER_DSP2_SHOPPINGCART = "PBX_SHOPPINGCART";
		private const string PAYBOX_PARAMETER_DSP2_BILLING = "PBX_BILLING";

		#endregion


		/// <summary>
		/// Logging sink; every call is guarded by its level flag so message strings are only built
		/// when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PBX", "PayBox");

		/// <summary>
		/// ISO 4217 numeric currency code for the euro, sent as PBX_DEVISE and checked as exactly
		/// three digits.
		/// </summary>
		private const int DEVISE_EURO = 978;

		/// <summary>
		/// Used by Init when the "pbx_url" setting is absent; emitted as the "pbxurl" attribute so
		/// the client knows where to post the form.
		/// </summary>
		private const string PAYBOX_DEFAULT_URL = "https://tpeweb.paybox.com/cgi/MYchoix_pagepaiement.cgi";

		// See http://www1.paybox.com/espace-integrateur-documentation/kit-dintegration/dans-cette-partie/les-pages-de-restitution-transactionnelle
		public static string PayboxPublicKey = "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDe+hkicNP7ROHUssGNtHwiT2EwHFrSk/qwrcq8v5metRtTTFPE/nmzSkRnTs3GMpi57rBdxBBJW5W9cpNyGUh0jNXcVrOSClpD5Ri2hER/GcNrxVRP7RlWOqB1C03q4QYmwjHZ+zlM4OUhCCAtSWflB4wCKa1g88CjFwRw/PB9kwIDAQAB";

		#region Instance properties

		/// <summary>
		/// A null or empty Site means the object is not configured; BeginTrans uses that as its
		/// signal to call Init.
		/// </summary>
		private string Site
		{
			get;
			set;
		}

		private string Rang
		{
			get;
			set;
		}

		private string Identifiant
		{
			get;
			set;
		}

		private string Secretkey
		{
			get;
			set;
		}

		private string RepondreUrl
		{
			get;
			set;
		}

		private string PayboxUrl
		{
			get;
			set;
		}

		/// <summary>
		/// One extra source address accepted by the IP check in PayBoxIPN, on top of the three
		/// fixed ones.
		/// </summary>
		private string CustomIP
		{
			get;
			set;
		}

		/// <summary>
		/// When false, PayBoxIPN skips the source address check entirely.
		/// </summary>
		private bool IPCheck
		{
			get;
			set;
		}

		/// <summary>
		/// When false, PayBoxIPN accepts notifications without verifying the RSA signature in the
		/// Key parameter.
		/// </summary>
		private bool PerformSignatureCheck
		{
			get;
			set;
		}

		/// <summary>
		/// RSA key built by Init from the base64 PayboxPublicKey constant; used only by
		/// SignatureCheck.
		/// </summary>
		private RSA PublicKey
		{
			get;
			set;
		}

		private JsonDatabase Db
		{
			get;
			set;
		}

		/// <summary>
		/// Age limit in hours for stored pending records, passed to CleanupPayboxTransaction at the
		/// start of each BeginTrans; defaults to 1.
		/// </summary>
		private long Pendingcleanup
		{
			get;
			set;
		}

		public WatchdocContext Context { get; }

		#endregion

		public PayBox(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));
			Context = context;
		}

		/// <summary>
		/// Reads the "paybox" configuration node, checks the three merchant identifiers against
		/// their digit patterns, and throws SiouxConfigurationException on the first bad value. It
		/// also builds the notification URL, opens the database once, and loads the public key.
		/// </summary>
		public void Init()
		{
			var config = Context.GetConfigNode("paybox", true);

			this.Site = config.GetString("pbx_site", null);
			if (String.IsNullOrEmpty(this.Site))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong PayBox configuration! pbx_site cannot be null or empty.");
				throw new SiouxConfigurationException("Wrong PayBox configuration!");
			}

			// Site must be exactly seven digits, e.g. "1234567" passes and "123456" or "12345AB"
			// throw; the same rule is rechecked by TryValidatePayBoxParameters for every
			// transaction.
			if (!Regex.IsMatch(this.Site, @"^[0-9]{7}$"))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong PayBox configuration! pbx_site length must be 7 and can only contain digits.");
				throw new SiouxConfigurationException("Wrong PayBox configuration!");
			}

			this.Rang = config.GetString("pbx_rang", null);
			if (String.IsNullOrEmpty(this.Rang))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong PayBox configuration! pbx_rang cannot be null or empty.");
				throw new SiouxConfigurationException("Wrong PayBox configuration!");
			}

			if (!Regex.IsMatch(this.Rang, @"^[0-9]{2}$"))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong PayBox configuration! pbx_rang length must be 2 and can only contain digits.");
				throw new SiouxConfigurationException("Wrong PayBox configuration!");
			}

			this.Identifiant = config.GetString("pbx_identifiant", null);
			if (String.IsNullOrEmpty(this.Identifiant))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong PayBox configuration! pbx_identifiant cannot be null or empty.");
				throw new SiouxConfigurationException("Wrong PayBox configuration!");
			}

			// Identifiant accepts one to nine digits, so "1" and "123456789" pass while
			// "1234567890" throws.
			if (!Regex.IsMatch(this.Identifiant, @"^[0-9]{1,9}$"))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong PayBox configuration! pbx_identifiant length must be between at least 1 and at most 9 characters long and can only contain digits.");
				throw new SiouxConfigurationException("Wrong PayBox configuration!");
			}

			// Secretkey is a hex string; ComputeHMAC hex-decodes it into the HMAC key.
			this.Secretkey = config.GetString("pbx_secretkey", null);
			this.PayboxUrl = config.GetString("pbx_url", PAYBOX_DEFAULT_URL);
			this.CustomIP = config.GetString("pbx_customip", null);
			this.IPCheck = config.GetBoolean("pbx_ipcheck", true);
			this.PerformSignatureCheck = config.GetBoolean("pbx_signaturecheck", true);
			this.Pendingcleanup = config.GetLong("pbx_pendingcleanup", 1);

			string exturl = config.GetString("pbx_exturl", null);

			// Secretkey and exturl are only checked after Site, Rang and Identifiant have been
			// assigned, so this branch has to undo Site itself.
			if (String.IsNullOrEmpty(this.Secretkey) || String.IsNullOrEmpty(exturl))
			{
				if (Sioux.IsFatal) Sioux.Fatal("Wrong PayBox configuration! Please check System configuration section.");
				// Clearing Site makes the next BeginTrans run Init again instead of using a
				// half-configured object.
				this.Site = null;
				throw new SiouxConfigurationException("Wrong PayBox configuration!");
			}

			// The server-to-server notification URL is built from the configured external host,
			// not from the request host, and is URL-encoded once here because it is embedded as a
			// form value.
			this.RepondreUrl = UrlEncoding.EncodeData(this.Context.Notifications.HttpPrefix + exturl + this.Context.Notifications.UrlWebPrefix + "/paybox/ipn.asp");

			// The database survives Reset and repeated Init calls; only Shutdown disposes it and
			// sets it to null so a later Init opens a fresh one.
			if (this.Db == null)
			{
				this.Db = new JsonDatabase("PayBox", JsonDbDiskConfiguration.FromPath(PathEnv.MapPath("%data%")));
				this.Db.Open();
			}

			this.PublicKey = CertificateHelper.LoadRsaPublicKey(Convert.FromBase64String(PayboxPublicKey));
		}

		/// <summary>
		/// Clears the merchant settings so the next BeginTrans re-reads configuration through Init;
		/// the database, flags and public key are left as they are.
		/// </summary>
		public void Reset()
		{
			this.RepondreUrl = this.Secretkey = this.Identifiant = this.Rang = this.Site = null;
		}

		public void Shutdown()
		{
			Reset();
			this.Db?.Dispose();
			this.Db = null;
		}

		/// <summary>
		/// Builds one payment request and appends it to sb as a self-closing awd:paybox element; it
		/// either returns true or throws, InvalidOperationException on invalid parameters and
		/// SiouxConfigurationException from Init. The amount goes out unchanged as PBX_TOTAL and is
		/// stored in the pending record for crediting later.
		/// </summary>
		public bool BeginTrans(StringBuilder sb, Token token, int amount, string email, string httpServerName, string account, string webInstance, string serverId, string firstName = "", string lastName = "", string address = "", string city = "", string postalCode = "", string countryCode = "")
		{
			if (String.IsNullOrEmpty(this.Site))
			{
				Init();
			}

			// Supprime les anciennes transactions ayant expirés
			try
			{
				// Expired pending records are purged first; any failure there is swallowed so it
				// cannot block a new payment.
				CleanupPayboxTransaction("pending", this.Pendingcleanup);
			}
			catch (Exception)
			{

			}

			// The database counter makes each reference unique even when two requests fall in the
			// same second.
			long cmdref = this.Db.Increment("counter", default);

			DateTime now = DateTime.Now;
			// The "o" round-trip format yields an ISO 8601 string that satisfies the PBX_TIME
			// pattern in TryValidatePayBoxParameters and can be parsed back by
			// CleanupPayboxTransaction.
			string time = now.ToString("o");
			// Reference format is "WD_" plus twelve timestamp digits plus "_" plus the counter,
			// e.g. counter 42 gives WD_<12 digits>_42; this string becomes the Ref value the
			// gateway returns and the key suffix of the stored record.
			string cmd = "WD_" + now.ToString(@"yyMMddHHmmss") + "_" + cmdref;

			string porteur = email;

			//  "U:Url paiement;M:Montant;R:Référence;S:Numero d'abonnement;H:Hash carte;Auto:Référence d'autorisation;Erreur:Erreur;Key:Signature MAC"
			string retour = "Mt:M;Ref:R;Auto:A;Erreur:E;Key:K";

			string hash = "SHA512";

			string error;
			// Amount is validated as a decimal string of 3 to 10 digits, so 500 passes while 50
			// fails and throws. The return template lists Key last, which SignatureCheck depends
			// on when it cuts the query string at "&Key".
			if (!TryValidatePayBoxParameters(this.Site, this.Rang, Convert.ToString(amount), Convert.ToString(DEVISE_EURO), cmd, porteur, retour, this.Identifiant, hash, time, out error))
				throw new InvalidOperationException(error);

			// Browser return pages are built from the host name of the current request, while the
			// notification URL uses the configured external host.
			string urlprefix = UrlEncoding.EncodeData(this.Context.Notifications.HttpPrefix + httpServerName + this.Context.Notifications.UrlWebPrefix + "/paybox/");

			// Server and instance identifiers are appended to every return URL so the return page
			// can route back to the right instance.
			string extradata = UrlEncoding.EncodeData("?server=" + serverId + "&instance=" + webInstance);

			// This string is only used as the HMAC input; its field order and values must match
			// the form fields the client posts, or the gateway will compute a different HMAC.
			StringBuilder args = new StringBuilder(512);

			args.Append("PBX_SITE=").Append(this.Site);
			args.Append("&PBX_RANG=").Append(this.Rang);
			args.Append("&PBX_IDENTIFIANT=").Append(this.Identifiant);
			args.Append("&PBX_TOTAL=").Append(amount);
			args.Append("&PBX_DEVISE=").Append(DEVISE_EURO);
			args.Append("&PBX_CMD=").Append(cmd);
			args.Append("&PBX_PORTEUR=").Append(email);
			args.Append("&PBX_RETOUR=").Append(retour);
			args.Append("&PBX_HASH=").Append(hash);
			args.Append("&PBX_TIME=").Append(time);
			args.Append("&PBX_TYPEPAIEMENT=CARTE");
			args.Append("&PBX_EFFECTUE=").Append(urlprefix).Append("accepted.asp").Append(extradata);
			args.Append("&PBX_REFUSE=").Append(urlprefix).Append("refused.asp").Append(extradata);
			args.Append("&PBX_ANNULE=").Append(urlprefix).Append("canceled.asp").Append(extradata);
			args.Append("&PBX_ATTENTE=").Append(urlprefix).Append("queued.asp").Append(extradata);
			args.Append("&PBX_REPONDRE_A=").Append(this.RepondreUrl);

			// Shopping Cart data
			var shoppingCartInfo = new PayBoxShoppingCartInfos();
			// An empty cart object is serialized as-is; the same XML string goes into both the
			// HMAC input and the "pbxcart" attribute, so they stay identical.
			var pbxshoppingcart = shoppingCartInfo.ToXml().Close();
			args.Append("&PBX_SHOPPINGCART=").Append(pbxshoppingcart);

			// Billing data
			var billingInfo = new PayBoxBillingInfos()
			{
				FirstName = firstName,
				LastName = lastName,
				Address1 = address,
				City = city,
				ZipCode = postalCode,
				CountryCode = countryCode
			};

			var pbxbilling = billingInfo.ToXml().Close();
			args.Append("&PBX_BILLING=").Append(pbxbilling);

			// XML result

			var writer = new CrystalXmlWriter();

			// The element carries each signed value as an attribute, plus the hmac and the gateway
			// URL, for the client to render as a form.
			writer.Write(sb, "<awd:paybox", 0);

			writer.WriteAttribute(sb, "site", Site);
			writer.WriteAttribute(sb, "rang", Rang);
			writer.WriteAttribute(sb, "identifiant", Identifiant);
			writer.WriteAttribute(sb, "total", amount);
			writer.WriteAttribute(sb, "devise", DEVISE_EURO);
			writer.WriteAttribute(sb, "cmd", cmd);
			writer.WriteAttribute(sb, "porteur", email);
			writer.WriteAttribute(sb, "retour", retour);
			writer.WriteAttribute(sb, "hash", "SHA512");
			writer.WriteAttribute(sb, "time", time);
			writer.WriteAttribute(sb, "typepaiement", "CARTE");
			writer.WriteAttribute(sb, "effectue", urlprefix + "accepted.asp" + extradata);
			writer.WriteAttribute(sb, "refuse", urlprefix + "refused.asp" + extradata);
			writer.WriteAttribute(sb, "annule", urlprefix + "canceled.asp" + extradata);
			writer.WriteAttribute(sb, "attente", urlprefix + "queued.asp" + extradata);
			writer.WriteAttribute(sb, "repondrea", this.RepondreUrl);
			// The HMAC covers every PBX_ field appended to args above, including the cart and
			// billing XML.
			writer.WriteAttribute(sb, "hmac", ComputeHMAC(args.ToString(), this.Secretkey));
			writer.WriteAttribute(sb, "pbxurl", PayboxUrl);
			writer.WriteAttribute(sb, "pbxcart", pbxshoppingcart);
			writer.WriteAttribute(sb, "pbxbilling", pbxbilling);

			writer.WriteLine(sb, "/>", 1);

			// The pending record is what PayBoxIPN, PayBoxCanceledTrans and PayBoxRefusedTrans
			// look up by the returned Ref; it keeps the login and domain so the notification can
			// act as that user.
			this.Db.Set("pending:" + cmd, new PayBoxTransaction
			{
				account = account,
				cmd = cmd,
				email = email,
				time = time,
				total = amount,
				userdomain = token.Domain,
				userlogin = token.Name
			});

			return true;
		}

		/// <summary>
		/// Handles the gateway's notification. Checks run in order: reference present, pending
		/// record found, source IP, signature, gateway error code, quota bank ready, user login,
		/// account found. Each failure reports a failure event, and most of them move the record to
		/// "error:" with a reason code. On success the account is credited, the transaction is
		/// recorded in statistics, and the record moves to "done:".
		/// </summary>
		public void PayBoxIPN(string serverIp, string queryString)
		{
			if (Sioux.IsProfile) Sioux.Profile("Args = " + queryString + ", IP=" + serverIp);

			NameValueCollection args = UrlEncoding.ParseQueryString(queryString);

			// Keys come from the return template built in BeginTrans: A maps to Auto, R to Ref, E
			// to Erreur and K to Key.
			string autorization = args["Auto"];
			string cmdref = args["Ref"];
			string error = args["Erreur"];

			if (string.IsNullOrEmpty(cmdref))
			{
				this.Context.Statistics.FailureSafeAddPrinter(null, FailureCode.SystemError, HAL.FailureType.Error, "Paybox : problème de rechargement.", "Référence de commande non précisée");

				if (Sioux.IsError) Sioux.Error("Paybox : can't refill the quota, cmdref is empty.");
				return;
			}

			// Convert error to int

			int errorCode;
			// A missing or non-numeric Erreur becomes -1, which later counts as a payment error
			// and stops the credit.
			if (!int.TryParse(error, out errorCode))
			{
				if (Sioux.IsError) Sioux.Error("Cannot parse 'erreur' to int: " + error);
				errorCode = -1;
			}

			// Find the original transaction

			var transaction = this.Db.Get<PayBoxTransaction>("pending:" + cmdref);
			if (transaction == null)
			{
				this.Context.Statistics.FailureSafeAddPrinter(null, FailureCode.SystemError, HAL.FailureType.Error, "Paybox : problème de rechargement.", "Référence de commande " + cmdref + " inconnue (Erreur=" + error + ")");

				// An unknown reference with error 0 is logged as an error, since a paid order was
				// lost; with any other code it is only debug-logged.
				if (errorCode == 0)
				{
					if (Sioux.IsError) Sioux.Error("Cannot find command #" + cmdref);
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Cannot find command " + cmdref + " with error=" + error);
				}
				return;
			}

			// Sanity checks
			if (
				this.IPCheck
				&& !String.Equals("195.101.99.76", serverIp)
				&& !String.Equals("194.2.122.190", serverIp)
				&& !String.Equals("195.25.67.22", serverIp)
				&& !String.Equals(this.CustomIP, serverIp)
			)
			{
				// Reached when IPCheck is on and serverIp equals none of the three fixed addresses
				// nor CustomIP; when CustomIP is null it matches no non-null address.
				if (Sioux.IsError) Sioux.Error("Bad source IP=" + serverIp + ", transaction=" + cmdref + ", user=" + transaction.userdomain + @"\" + transaction.userlogin);

				this.Context.Statistics.FailureSafeAddPrinter(
					null,
					FailureCode.SystemError,
					HAL.FailureType.Error,
					"Paybox: Security Warning",
					"The IP address " + serverIp + " is not in the list of trusted origins for the Paybox server (user=" + transaction.userlogin + ")"
				);

				// Moving the record out of "pending:" means a repeat notification with the same
				// Ref hits the unknown-reference branch and cannot credit twice.
				transaction.error = "badip";
				this.Db.Set("error:" + cmdref, transaction);
				this.Db.Delete("pending:" + cmdref);

				return;
			}

			// Signature checking happens only after the IP check and after the pending record is
			// found, so bad signatures for unknown references are never examined.
			if (this.PerformSignatureCheck && !SignatureCheck(args, queryString))
			{
				if (Sioux.IsError) Sioux.Error("Bad signature. Possible hack attempt from " + serverIp + "? (" + transaction.userdomain + @"\" + transaction.userlogin + ") : " + queryString);

				this.Context.Statistics.FailureSafeAddPrinter(
					null,
					FailureCode.SystemError,
					HAL.FailureType.Error,
					"Paybox: Security Warning",
					"The signature check has failed from " + serverIp + " (user=" + transaction.userlogin + ")"
				);

				transaction.error = "badsignature";
				this.Db.Set("error:" + cmdref, transaction);
				this.Db.Delete("pending:" + cmdref);

				return;
			}

			// Any non-zero code, including -1 from a parse failure, stops here without moving the
			// record; it stays in "pending:" until CleanupPayboxTransaction deletes it.
			if (errorCode != 0)
			{
				if (Sioux.IsError) Sioux.Error("PayBox : erreur " + error + " au paiement pour la commande " + cmdref + ". (" + transaction.userdomain + @"\" + transaction.userlogin + ")");

				this.Context.Statistics.FailureSafeAddPrinter(
					null,
					FailureCode.SystemError,
					HAL.FailureType.Error,
					"Paybox: notification d'erreur de Paybox lors du paiement.",
					"Référence de commande " + cmdref + ", erreur " + error + " (" + transaction.userlogin + ")"
				);
				return;
			}

			// check PMV access and user
			if (!this.Context.Bank.IsReady)
			{
				if (Sioux.IsError) Sioux.Error("PMV manager is not ready.");

				this.Context.Statistics.FailureSafeAddPrinter(
					null,
					FailureCode.SystemError,
					HAL.FailureType.Error,
					"Paybox: problème de rechargement.",
					"La base PMV n'est pas prête. (cmd=" + cmdref + ", utilisateur=" + transaction.userlogin + ")"
				);

				transaction.error = "pmvdbnotready";
				this.Db.Set("error:" + cmdref, transaction);
				this.Db.Delete("pending:" + cmdref);

				return;
			}

			// A fresh token is logged in with the stored login and domain because the notification
			// arrives without the paying user's session.
			var queryToken = Token.Create();
			if (!this.Context.Authentication.Login(queryToken, LoginOptions.None, transaction.userlogin, transaction.userdomain))
			{
				if (Sioux.IsError)
				{
					Sioux.Error("User login error for " + transaction.userdomain + @"\" + transaction.userlogin);

					if (queryToken.ErrorOccured)
					{
						Sioux.Error(queryToken.Error.Message);
					}
				}

				this.Context.Statistics.FailureSafeAddPrinter(
					null,
					FailureCode.SystemError,
					HAL.FailureType.Error,
					"Paybox: problème de rechargement.",
					"Impossible de connecter l'utilisateur " + transaction.userdomain + @"\" + transaction.userlogin + ", commande=" + cmdref
				);

				transaction.error = "baduser";
				this.Db.Set("error:" + cmdref, transaction);
				this.Db.Delete("pending:" + cmdref);

				return;
			}

			// The account code saved at BeginTrans time selects which of the user's accounts is
			// credited.
			var pmv = this.Context.Quotas.GetUserAccount(queryToken, transaction.account);
			if (pmv == null)
			{
				if (Sioux.IsError) Sioux.Error("Can't find PMV " + transaction.account + " for user " + transaction.userdomain + @"\" + transaction.userlogin);

				this.Context.Statistics.FailureSafeAddPrinter(
					null,
					FailureCode.SystemError,
					HAL.FailureType.Error,
					"Paybox: problème de rechargement.",
					"Impossible de trouver le quota de l'utilisateur " + transaction.userdomain + @"\" + transaction.userlogin + " pour la commande " + cmdref
				);

				transaction.error = "nopmv";
				this.Db.Set("error:" + cmdref, transaction);
				this.Db.Delete("pending:" + cmdref);
				return;
			}

			// process credit

			var oldValue = transaction.total / (this.Context.Pricings.PriceFactor * 100.0);
			// The credit above divides the stored total by PriceFactor times 100, e.g. total 500
			// with PriceFactor 1 gives 5.0. The balance before crediting is kept here for the
			// statistics entry.
			var oldAmount = pmv.Value;

			// Only TransactionErrorCode.Success counts; any other result sends the record to
			// "error:" with reason "crediterror".
			var result = pmv.Credit(oldValue, true);

			if (result != TransactionErrorCode.Success)
			{
				if (Sioux.IsError) Sioux.Error("Can't credit PMV " + transaction.account + " for user " + transaction.userdomain + @"\" + transaction.userlogin);

				this.Context.Statistics.FailureSafeAddPrinter(
					null,
					FailureCode.SystemError,
					HAL.FailureType.Error,
					"Paybox: problème de rechargement.",
					"Impossible de créditer le quota de l'utilisateur " + transaction.userdomain + @"\" + transaction.userlogin + " pour la commande " + cmdref
				);

				transaction.error = "crediterror";
				this.Db.Set("error:" + cmdref, transaction);
				this.Db.Delete("pending:" + cmdref);
				return;
			}

			// The statistics entry is best-effort: it is skipped when the store is not ready or
			// read-only, and any exception it throws is swallowed, so the credit already applied
			// stands either way.
			if (this.Context.Statistics.IsReady && !this.Context.Statistics.IsReadOnly)
			{
				try
				{
					// The amount is passed negated, with the balances before and after the credit
					// and the gateway authorization number.
					this.Context.Statistics.TransactionPerform(
						queryToken,
						"PAYBOX",
						cmdref,
						-oldValue,
						oldAmount,
						pmv.Value,
						"PMV" + pmv.Code,
						TransactionOperationCode.Transfert,
						"127.0.0.1",
						autorization
					);
				}
				catch
				{
					;
				}
			}

			// The done record keeps the gateway error text, "0" on this path, and the
			// authorization number alongside the original request data.
			transaction.error = error;
			transaction.autorization = autorization;

			this.Db.Set("done:" + cmdref, transaction);
			this.Db.Delete("pending:" + cmdref);
		}

		/// <summary>
		/// Handles the cancel return page. A known pending record moves to "canceled:" with the
		/// returned Erreur value; an unknown reference is only logged. Exceptions from lookup or
		/// storage are swallowed.
		/// </summary>
		public void PayBoxCanceledTrans(string args, StringBuilder sb)
		{
			NameValueCollection parameters = UrlEncoding.ParseQueryString(args);
			string cmdref = parameters["Ref"];
			// Without a Ref nothing is logged or changed.
			if (string.IsNullOrEmpty(cmdref)) return;

			try
			{
				var transaction = this.Db.Get<PayBoxTransaction>("pending:" + cmdref);
				if (transaction == null)
				{
					if (Sioux.IsInfo) Sioux.Info("The unknown Paybox transaction " + cmdref + " has been canceled.");
					return;
				}

				if (Sioux.IsInfo) Sioux.Info("The Paybox transaction " + cmdref + " has been canceled by " + transaction.userdomain + @"\" + transaction.userlogin);

				this.Context.Statistics.FailureSafeAddPrinter(
					null,
					FailureCode.SystemError,
					HAL.FailureType.Error,
					"Paybox : annulation de rechargement.",
					"L'utilisateur " + transaction.userlogin + " a annulé le rechargement " + cmdref
				);

				transaction.error = parameters["Erreur"];
				this.Db.Set("canceled:" + cmdref, transaction);
				this.Db.Delete("pending:" + cmdref);
			}
			catch
			{ }
		}

		/// <summary>
		/// Handles the refused return page, moving a known pending record to "refused:" with the
		/// returned error; exceptions from lookup or storage are swallowed.
		/// </summary>
		public void PayBoxRefusedTrans(string args, StringBuilder sb)
		{
			NameValueCollection parameters = UrlEncoding.ParseQueryString(args);
			string cmdref = parameters["Ref"];
			string error = parameters["Erreur"];
			if (string.IsNullOrEmpty(cmdref)) return;

			// The failure event is raised before the lookup, so refusals for unknown or
			// already-handled references are still reported.
			this.Context.Statistics.FailureSafeAddPrinter(
				null,
				FailureCode.SystemError,
				HAL.FailureType.Error,
				"Paybox : paiement refusé.",
				"Le paiement de la commande " + cmdref + " a été refusé. Erreur : " + error
			);

			try
			{
				var transaction = this.Db.Get<PayBoxTransaction>("pending:" + cmdref);
				if (transaction == null)
				{
					if (Sioux.IsWarning) Sioux.Warning("The unknown Paybox transaction " + cmdref + " has been refused. (" + error + ")");
					return;
				}

				if (Sioux.IsWarning) Sioux.Warning("The Paybox transaction " + cmdref + " has been refused for user " + transaction.userdomain + @"\" + transaction.userlogin + ". (" + error + ")");
				transaction.error = error;
				this.Db.Set("refused:" + cmdref, transaction);
				this.Db.Delete("pending:" + cmdref);
			}
			catch
			{ }

		}

		/// <summary>
		/// Returns the HMAC-SHA512 of the UTF-8 bytes of message, keyed with the hex-decoded
		/// secret, as a hex string of 128 characters.
		/// </summary>
		private static string ComputeHMAC(string message, string secret)
		{
			var bytes = Encoding.UTF8.GetBytes(message);
			var key = KTL.HexDecodeArray(secret);

			using (var hmac = new HMACSHA512(key))
			{
				var hash = hmac.ComputeHash(bytes);
				return KTL.HexEncode(hash, 0, hash.Length);
			}
		}

		/// <summary>
		/// Verifies the gateway's RSA signature. The signed data is the raw query string up to
		/// "&amp;Key", and the signature is the base64 Key value. Any missing input or exception
		/// yields false.
		/// </summary>
		private bool SignatureCheck(NameValueCollection args, string queryString)
		{
			if (Sioux.IsDebug) Sioux.Debug("Checking signature: " + queryString);

			if (args == null || string.IsNullOrEmpty(queryString))
			{
				if (Sioux.IsError) Sioux.Error("Paybox: cannot verify signature because query string is missing.");

				return false;
			}

			string signature = args["Key"];
			if (string.IsNullOrEmpty(signature))
			{
				if (Sioux.IsError) Sioux.Error("Paybox: cannot verify signature because Key parameter is missing.");

				return false;
			}

			try
			{
				byte[] data = Convert.FromBase64String(signature);
				// If "&Key" is absent, IndexOf returns -1 and Substring throws; the catch below
				// turns that into false. This cut only works because Key is the last field of the
				// return template.
				queryString = queryString.Substring(0, queryString.IndexOf("&Key", StringComparison.Ordinal));

				// PKCS#1 v1.5 verification with SHA-1 over the UTF-8 bytes of the truncated query
				// string.
				return CertificateHelper.VerifyPkcs1Signature(Encoding.UTF8.GetBytes(queryString), data, this.PublicKey, "SHA1");
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Paybox: cannot verify signature.", e);

				return false;
			}
		}

		/// <summary>
		/// Deletes records of one status whose stored time is more than hours old. Unreadable
		/// records are logged and kept, and a failure on one key does not stop the loop. Only
		/// pending cleanups raise a failure event.
		/// </summary>
		public void CleanupPayboxTransaction(string status, long hours)
		{
			if (this.Db == null)
			{
				if (Sioux.IsInfo) Sioux.Info("Paybox database not initialized, skiping...");

				return;
			}
			if (Sioux.IsInfo) Sioux.Info("Cleaning up " + status + " Paybox transactions");

			DateTime now = DateTime.Now;

			// The stored key is rebuilt below by prefixing status to each enumerated key before
			// reading and deleting it.
			var keys = this.Db.EnumKeys(status + ":*");
			int clean = 0;

			foreach (var key in keys)
			{
				try
				{
					string query = status + ":" + key;
					var transaction = this.Db.Get<PayBoxTransaction>(query);
					if (transaction == null)
					{
						if (Sioux.IsError) Sioux.Error("PayBox : Error during cleanup on transaction " + key + " (NULL)");
						continue;
					}

					DateTime date;
					// The time was written with the "o" format in BeginTrans; a value that will
					// not parse leaves the record in place.
					if (!DateTime.TryParse(transaction.time, out date))
					{
						if (Sioux.IsError) Sioux.Error("PayBox : Error during cleanup on transaction " + key + " (DATE)");
						continue;
					}

					// Comparison uses local time on both sides, e.g. with hours 1 a record written
					// 90 minutes ago gives 1.5 and is deleted, while one 40 minutes old stays.
					if ((now - date).TotalHours > hours)
					{
						if (Sioux.IsDebug) Sioux.Debug("PayBox : cleaning up transaction " + key + " ...");

						this.Db.Delete(query);
						clean++;
					}

				}
				catch (Exception e)
				{
					if (Sioux.IsError) Sioux.Error("PayBox : Error during cleanup on transaction " + key, e);
				}
			}

			if (clean > 0)
			{
				if (Sioux.IsInfo) Sioux.Info(string.Format("Paybox : Cleaned up {0} {1} transactions.", clean, status));

				if (status == "pending")
				{
					this.Context.Statistics.FailureSafeAddPrinter(null, FailureCode.SystemError, HAL.FailureType.Error, "Paybox : Nettoyage de la base", string.Format("{0} {1} transactions ont été supprimées.", clean, status));
				}
			}
		}

		/// <summary>Checks that the input values are valid accordingly to Paybox regular expressions</summary>
		public bool TryValidatePayBoxParameters(string site, string rang, string total, string devise, string cmd, string porteur, string retour, string identifiant, string hash, string time, out string error)
		{
			// Checks run field by field in a fixed order and return at the first failure with
			// error set; on success error stays null.
			error = null;

			// Validate all the provided parameters

			// Site
			if (string.IsNullOrEmpty(site))
			{
				error = "Property PBX_SITE cannot be null or empty.";
				return false;
			}

			if (site.Length != 7)
			{
				error = string.Format("Property {0} must be 7 digits long. (was: {1}).", PAYBOX_PARAMETER_SITE, site.Length);
				return false;
			}

			if (!Regex.IsMatch(site, @"^[0-9]{7}$"))
			{
				error = "Property PBX_SITE can only contain digits.";
				return false;
			}

			// Rang
			if (string.IsNullOrEmpty(rang))
			{
				error = "Property PBX_RANG cannot be null or empty.";
				return false;
			}

			if (rang.Length != 2)
			{
				error = string.Format("Property {0} must be 2 characters long (was: {1}).", PAYBOX_PARAMETER_RANG, rang.Length);
				return false;
			}

			if (!Regex.IsMatch(rang, @"^[0-9]{2}$"))
			{
				error = "Property PBX_RANG can only contain digits.";
				return false;
			}

			// Identifiant
			if (string.IsNullOrEmpty(identifiant))
			{
				error = "Property PBX_IDENTIFIANT cannot be null or empty.";
				return false;
			}

			if (identifiant.Length > 9)
			{
				error = string.Format("Property {0} must be at most 9 digits long. (was: {1}).", PAYBOX_PARAMETER_IDENTIFIANT, identifiant.Length);
				return false;
			}

			if (!Regex.IsMatch(identifiant, @"^[0-9]{1,9}$"))
			{
				error = "Property PBX_IDENTIFIANT can only contain digits.";
				return false;
			}

			// Total
			if (string.IsNullOrEmpty(total))
			{
				error = "Property PBX_TOTAL cannot be null or empty.";
				return false;
			}

			// Total must be 3 to 10 digits, e.g. "100" passes and "99" fails on length.
			if (total.Length < 3 || total.Length > 10)
			{
				error = string.Format("Property {0} must be at least 3 and at most 10 digits long. (was: {1}).", PAYBOX_PARAMETER_TOTAL, total.Length);
				return false;
			}

			if (!Regex.IsMatch(total, @"^[0-9]{3,10}$"))
			{
				error = "Property PBX_TOTAL can only contain digits.";
				return false;
			}

			// Devise
			if (string.IsNullOrEmpty(devise))
			{
				error = "Property PBX_DEVISE cannot be null or empty.";
				return false;
			}

			if (devise.Length != 3)
			{
				error = string.Format("Property {0} must be 3 digits long. (was: {1}).", PAYBOX_PARAMETER_DEVISE, devise.Length);
				return false;
			}

			if (!Regex.IsMatch(devise, @"^[0-9]{3}$"))
			{
				error = "Property PBX_DEVISE can only contain digits.";
				return false;
			}

			// Cmd
			if (string.IsNullOrEmpty(cmd))
			{
				error = "Property PBX_CMD cannot be null or empty.";
				return false;
			}

			if (cmd.Length > 250)
			{
				error = string.Format("Property {0} must be at most 250 characters long. (was: {1}).", PAYBOX_PARAMETER_CMD, cmd.Length);
				return false;
			}

			// Porteur
			if (string.IsNullOrEmpty(porteur))
			{
				error = "Property PBX_PORTEUR cannot be null or empty.";
				return false;
			}

			if (porteur.Length < 6 || porteur.Length > 120)
			{
				error = string.Format("Property {0} must be at least 6 at most 120 characters long. (was: {1}).", PAYBOX_PARAMETER_PORTEUR, porteur.Length);
				return false;
			}

			// The address check only requires an "@" and a "." somewhere in a 6 to 120 character
			// string.
			if (porteur.IndexOf("@", StringComparison.OrdinalIgnoreCase) == -1 || porteur.IndexOf(".", StringComparison.OrdinalIgnoreCase) == -1)
			{
				error = "Property PBX_PORTEUR must be a valid e-mail address.";
				return false;
			}

			// Retour
			if (string.IsNullOrEmpty(retour))
			{
				error = "Property PBX_RETOUR cannot be null or empty.";
				return false;
			}

			if (retour.Length > 150)
			{
				error = string.Format("Property {0} must be at most 150 characters long. (was: {1}).", PAYBOX_PARAMETER_RETOUR, retour.Length);
				return false;
			}

			// Each segment is letters, a colon, one letter and an optional semicolon, e.g.
			// "Mt:M;Ref:R;Auto:A;Erreur:E;Key:K" matches; a two-letter code after the colon does
			// not.
			string retourRegExp = @"^([a-zA-Z]+[:]{1}[a-zA-Z]{1}[;]{0,1})*$";
			if (!Regex.IsMatch(retour, retourRegExp))
			{
				error = "Property PBX_RETOUR does not respect the format. (must be string:char separated with ';' except for the end of string)";
				return false;
			}

			// Last char must be a K
			if (retour[retour.Length - 1] != 'K')
			{
				error = string.Format("Property {0} last character must be 'K'. (was: {1}).", PAYBOX_PARAMETER_RETOUR, retour.Length);
				return false;
			}

			// Hash (only a few hash algorithms are accepted by Paybox)
			if (string.IsNullOrEmpty(hash))
			{
				error = "Property PBX_HASH cannot be null or empty.";
				return false;
			}

			// Exact, case-sensitive match against the six listed algorithm names.
			if (hash != "SHA512" && hash != "SHA256" && hash != "RIPEMD160" && hash != "SHA384" && hash != "SHA224" && hash != "MDC2")
			{
				error = "Property PBX_HASH can only be one of those values: [SHA512, SHA256, RIPEMD160, SHA384, SHA224, MDC2].";
				return false;
			}

			// Time
			if (string.IsNullOrEmpty(time))
			{
				error = "Property PBX_TIME cannot be null or empty.";
				return false;
			}

			// https://www.w3.org/TR/xmlschema-2/#dateTime
			// (postfix change from z to Z)
			string regExpTime = @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d+)?(([+-]\d\d:\d\d)|Z)?$";
			// Matches the "o" output such as a date with seven fractional digits and a +hh:mm
			// offset; IgnoreCase lets a trailing "z" pass as well as "Z".
			if (!Regex.IsMatch(time, regExpTime, RegexOptions.IgnoreCase))
			{
				error = "Property PBX_TIME must be in ISO8601 format.";
				return false;
			}

			return true;
		}

		/// <summary>
		/// Record stored in the JSON database under "pending:", "done:", "error:", "canceled:" or
		/// "refused:" plus the order reference; the lowercase property names are what gets
		/// serialized.
		/// </summary>
		private sealed class PayBoxTransaction
		{
			public string cmd { get; set; }
			public string time { get; set; }
			public string userdomain { get; set; }
			public string userlogin { get; set; }
			public string account { get; set; }
			/// <summary>
			/// Same integer that was sent as PBX_TOTAL; PayBoxIPN converts it to the credited value
			/// using the pricing factor.
			/// </summary>
			public int total { get; set; }
			public string email { get; set; }
			public string autorization { get; set; }
			/// <summary>
			/// Holds the gateway's Erreur value, or a local reason code such as "badip",
			/// "badsignature", "pmvdbnotready", "baduser", "nopmv" or "crediterror".
			/// </summary>
			public string error { get; set; }
		}
	}
}
