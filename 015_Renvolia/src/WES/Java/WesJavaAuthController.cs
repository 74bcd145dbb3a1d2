/*
 * Serves the device authentication endpoints: login (anonymous or with credentials), logout, card
 * self-registration and billing-code selection, all acting on the shared WesSession of the
 * controller. Login and self-registration first close any session still open, then read fields
 * from the dynamic request body and hand them to WesSession. A credentialed login stores a fresh
 * CurrentSessionId and a nonce, and returns the nonce as SessionId. Billing-code selection needs a
 * session id from the request context equal to CurrentSessionId, then either validates one code or
 * lists the codes matching a filter. AddQuotaInfos and GetPriceInfo attach per-job-type page
 * prices when quotas are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Remoting;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using Renvolia.WES.Models;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES.Java
{
	[MvcController(ControllerName = "WesJavaAuth10", VirtualPath = "~/1.0/Auth")]
	public class WesJavaAuthController : WesJavaControllerBase
	{
		/// <summary>
		/// Both flags are forwarded unchanged as the last two arguments of WesSession.Login; being
		/// protected, subclasses can set them differently.
		/// </summary>
		protected bool m_sanitizeLogin = false;
		protected bool m_needsJobsAtLogin = true;

		public WesJavaAuthController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		[HttpPost("~/1.0/Auth/Login")]
		public virtual async Task<DspResult> Login()
		{
			var (res, error) = await PerformLogin();
			if (error != null) return this.Error(error);

			return this.Result(res);
		}

		protected virtual async Task<(WesLoginResult Result, WesError Error)> PerformLogin()
		{
			// A session left open is closed before any new login, so the new user does not inherit
			// the previous session.
			if (WesSession.IsUserConnected)
			{
				if (Sioux.IsWarning) Sioux.Warning(string.Format("User '{0}' was still connected is the session {1}", UserToken?.Name ?? "???", WesSession.CurrentSessionId));
				await WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			// The license is checked before the body is read, so an unlicensed device gets a
			// license error even for a malformed request.
			if (!WesSession.CheckLicenseValidity()) return (null, WesError.WesLicenseError(WesSession.WMLMessage("license/noweslicensedesc")));

			dynamic req = this.RequestData;
			if (req == null) return (null, WesError.MissingBody());

			string mode = req.Mode;
			string login = req.Login;
			string domain = req.Domain;
			string password = req.Password;

			// ANON is matched case-sensitively and before the login check, so an anonymous login
			// needs no Login field; "anon" in lower case falls through to the credentialed path
			// instead.
			if (mode == "ANON")
			{
				// Create anonymous token from the configuration
				var userToken = await WesSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
				var rights    = WesSession.ComputeUserRights(userToken);

				await WesSession.BeginNewSessionAsync("anonymous", userToken, rights, false, this.Cancellation);

				return (new WesLoginResult()
				{
					BillingCode = userToken.Code,
					HasJobs = false,
					SessionId = WesSession.CurrentSessionId.ToString(),
					User = new WesDetailedUser(userToken, rights)
				}, null);
			}

			if (string.IsNullOrEmpty(login))
			{
				return (null, WesError.MissingArgument("Request.Login", "login cannot be empty"));
			}
			// TryParse ignores case here, and a null mode makes it return false, which ends in the
			// invalid-mode error.
			if (!Enum.TryParse(mode, true, out LoginMode typeLogin))
			{
				if (Sioux.IsWarning) Sioux.Warning("Login attempt with unknown login mode [" + mode + "] on WES Java Device '" + QueueId + "'");
				return (null, WesError.InvalidArgument("mode", "invalid login mode"));
			}

			// Only these two modes reject a null password; an empty string still passes, and other
			// modes may send no password at all.
			if (typeLogin == LoginMode.loginpwd || typeLogin == LoginMode.loginpin)
			{
				if (password is null)
				{
					if (Sioux.IsWarning) Sioux.Warning("Login attempt in mode [" + mode + "] with missing password on WES Java Device '" + QueueId + "'");
					return (null, WesError.MissingArgument("Request.Password", "password cannot be null"));
				}
			}

			var (res, error) = await WesSession.Login(typeLogin, login, password, domain, base.Request.RemoteAddress, this.Cancellation, m_needsJobsAtLogin, m_sanitizeLogin);
			if (error != null) return (null, error);

			// A null result without an error is still reported to the device as a generic server
			// error.
			if (res == null)
			{
				return (null, WesError.ServerError("unknown", "unknown error occurred"));
			}

			// On this path the response SessionId is the nonce built from the user's domain and
			// login, kept as CurrentNonce, while CurrentSessionId gets a new Guid; the ANON path
			// returns CurrentSessionId itself.
			WesSession.CurrentSessionId = Guid.NewGuid();

			res.SessionId = WesSession.GenerateNonceToken(res.User.Domain, res.User.Login);
			WesSession.CurrentNonce = res.SessionId;
			return (res, null);
		}

		/// <summary>
		/// Quota is always copied onto the user; Prices stays null when quotas are disabled,
		/// otherwise it holds four entries in the order Copy, Scan, Fax, Print.
		/// </summary>
		protected void AddQuotaInfos(WesDetailedUser user)
		{
			List<WesPrice> wesPrice = null;
			if (WesSession.QuotaEnabled)
			{
				wesPrice = new List<WesPrice>
					   {
						   GetPriceInfo(WesJobType.Copy),
						   GetPriceInfo(WesJobType.Scan),
						   GetPriceInfo(WesJobType.Fax),
						   GetPriceInfo(WesJobType.Print),
					   };
			}

			user.Quota = WesSession.Quota;
			user.Prices = wesPrice;
		}

		protected WesPrice GetPriceInfo(WesJobType type)
		{
			// Any type other than Scan, Fax or Print, Copy included, is priced with the copy
			// scheme.
			var scheme = type switch
			{
				WesJobType.Scan => WesSession.ScanScheme,
				WesJobType.Fax => WesSession.FaxScheme,
				WesJobType.Print => WesSession.PrintScheme,
				_ => WesSession.CopyScheme
			};

			// All eight prices start at zero, so a missing scheme or disabled quota still yields a
			// WesPrice, just with zero values.
			var a3BwSimplex = 0.0;
			var a3ColorSimplex = 0.0;
			var a4BwSimplex = 0.0;
			var a4ColorSimplex = 0.0;
			var a3BwDuplex = 0.0;
			var a3ColorDuplex = 0.0;
			var a4BwDuplex = 0.0;
			var a4ColorDuplex = 0.0;
			if (scheme != null && WesSession.QuotaEnabled)
			{
				a4BwSimplex = scheme.EvaluateOnePage(PageFormat.A4, color: false, duplex: false);
				a4BwDuplex = scheme.EvaluateOnePage(PageFormat.A4, color: false, duplex: true);
				a4ColorSimplex = scheme.EvaluateOnePage(PageFormat.A4, color: true, duplex: false);
				a4ColorDuplex = scheme.EvaluateOnePage(PageFormat.A4, color: true, duplex: true);
				a3BwSimplex = scheme.EvaluateOnePage(PageFormat.A3, color: false, duplex: false);
				a3BwDuplex = scheme.EvaluateOnePage(PageFormat.A3, color: false, duplex: true);
				a3ColorSimplex = scheme.EvaluateOnePage(PageFormat.A3, color: true, duplex: false);
				a3ColorDuplex = scheme.EvaluateOnePage(PageFormat.A3, color: true, duplex: true);
			}
			// A3 prices fill the Large fields and A4 prices fill the Small fields.
			return new WesPrice
				   {
					   Type = type,
					   LargeBWSimplex = a3BwSimplex,
					   LargeBWDuplex = a3BwDuplex,
					   LargeColorSimplex = a3ColorSimplex,
					   LargeColorDuplex = a3ColorDuplex,
					   SmallBWSimplex = a4BwSimplex,
					   SmallBWDuplex = a4BwDuplex,
					   SmallColorSimplex = a4ColorSimplex,
					   SmallColorDuplex = a4ColorDuplex
				   };
		}

		[HttpPost("~/1.0/Auth/Logout")]
		public virtual async Task<DspResult> Logout()
		{
			// Logout with no connected user still returns success, so repeated logouts are
			// harmless.
			if (WesSession.IsUserConnected)
			{
				if (Sioux.IsInfo) Sioux.Info("Closing session for user '" + UserToken?.Name + "' on " + QueueId);
				await WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			return this.Success();
		}

		[HttpPost("~/1.0/Auth/SelfReg")]
		public virtual async Task<DspResult> SelfReg()
		{
			if (WesSession.IsUserConnected)
			{
				if (Sioux.IsWarning) Sioux.Warning(string.Format("User '{0}' was still connected is the session {1}", UserToken?.Name, WesSession.CurrentSessionId));
				await WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			dynamic jo = this.RequestData;
			if (jo == null) return this.Error(WesError.MissingBody());

			string mode   = jo.Mode;
			string cardId = jo.CardId;
			string puk    = jo.PukCode;
			string login  = jo.Login;
			string pwd    = jo.Password;

			// CardId is required in every mode and is checked before the mode is resolved.
			if (string.IsNullOrWhiteSpace(cardId)) return this.Error(WesError.MissingArgument("Request.CardId"));

			// An empty mode falls back to the instance's configured self-registration mode; the
			// switch compares in upper case, so the mode is case-insensitive.
			if (string.IsNullOrEmpty(mode))
			{
				mode = Instance.SelfRegMode;
			}

			string loginFound;
			string domain;

			switch (mode.ToUpperInvariant())
			{
				case "PUK":
				{
					if (string.IsNullOrWhiteSpace(puk)) return this.Error(WesError.MissingArgument("Request.PukCode"));

					// In PUK mode the data source supplies both the login and the domain of the
					// card owner.
					if (!WesSession.SelfReg(cardId, puk, out loginFound, out domain))
					{
						if (Sioux.IsError) Sioux.Error("Failed to self reg cardId=" + cardId + " with the provided puk code");
						return this.Error(WesError.InvalidUserCredentials("Invalid PUK code"));
					}

					break;
				}
				case "LOGINPWD":
				{
					if (string.IsNullOrWhiteSpace(login)) return this.Error(WesError.MissingArgument("Request.Login"));
					if (string.IsNullOrWhiteSpace(pwd)) return this.Error(WesError.MissingArgument("Request.Password"));

					// In LOGINPWD mode the returned domain is not used; the response echoes the
					// login sent by the client.
					if (!WesSession.SelfReg(cardId, login, pwd, out domain))
					{
						return this.Error(WesError.InvalidUserCredentials("The card owner could not be recognized"));
					}

					loginFound = login;
					break;
				}
				case "LOGINPIN":
				{
					if (string.IsNullOrWhiteSpace(login)) return this.Error(WesError.MissingArgument("Request.Login"));
					if (string.IsNullOrWhiteSpace(pwd)) return this.Error(WesError.MissingArgument("Request.Password"));

					// The second tuple element is discarded; only success decides the outcome.
					var (ok, _) = await WesSession.SelfRegLoginPIN(cardId, login, pwd, Cancellation);

					if (!ok)
					{
						return this.Error(WesError.InvalidUserCredentials("The card owner could not be recognized"));
					}

					loginFound = login;

					break;
				}
				default:
					return this.Error(WesError.InvalidArgument("Request.Mode"));
			}

			// Self-registration opens no session and returns only the login tied to the card.
			return this.Result(new
			{
				login = loginFound
			});
		}

		[HttpPost("~/1.0/Auth/BillingCode")]
		public virtual async Task<DspResult> SelectBillingCode()
		{
			// EnsureUserSessionIsValid signals failure by throwing; any exception here becomes an
			// error response and the body is never read.
			try { EnsureUserSessionIsValid(); }
			catch (Exception e)
			{
				return Error(e);
			}

			dynamic jo = this.RequestData;
			if (jo == null) return this.Error(WesError.MissingBody());

			string billingName = jo.BillingCode;
			bool? noBillingCode = jo.NoBillingCode;
			string searchOptions = jo.CodeFilter;

			// A blank CodeFilter means the client picks one code directly; a non-blank one means
			// it asks for a filtered list.
			if (string.IsNullOrWhiteSpace(searchOptions))
			{
				// A null NoBillingCode is handled like false by the default branch, so a code is
				// required unless the flag is explicitly true.
				switch (noBillingCode)
				{
					default:
						if (string.IsNullOrEmpty(billingName))
						{
							return this.Error(WesError.InvalidArgument("BillingCode", "Analytical code is required"));
						}
						ValidationError vr;
						try
						{
							// If DataSourceWrapper is null the nullable result has no value and
							// .Value throws; the filter catches it and returns it as an error like
							// any other non-fatal exception.
							vr = (WesSession.DataSourceWrapper?.DataSource.Validate(billingName, WesSession.DataSourceWrapper?.UserView)).Value;
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							return this.Error(e);
						}
						if (vr != ValidationError.None) return this.Error(WesError.InvalidArgument("BillingCode", vr.ToString()));
						// The code is recorded as the account's last selection only after it has
						// validated.
						Watchdoc.LastSelectedBillingCodes.AddItem(UserToken.Account, billingName);
						UserToken.Code = billingName;
						break;

					case true:
						if(this.Instance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false))
						{
							return this.Error(WesError.InvalidArgument("NoBillingCode", "NoBillingCode selected when analytical code is mandatory"));
						}
						// Opting out leaves UserToken.Code untouched and reports a null
						// BillingCode.
						billingName = null;
						break;
				}

				int? fullNameMaxLen = this.WesSession.WesInstance.ConfigNode.GetInt("misc/fullname-max-len");
				var user            = new WesDetailedUser(UserToken, WesSession.ComputeUserRights(UserToken), fullNameMaxLen);

				AddQuotaInfos(user);

				var result = new WesLoginResult
				{
					SessionId = WesSession.CurrentSessionId.ToString(),
					User = user,
					HasJobs = WesSession.HasJobs ?? false,
					BillingCode = billingName
				};
				return this.Result(result);
			}

			// A free-text data source has no list to search, so filtered selection is refused.
			if (WesSession.DataSourceWrapper?.DataSource.Kind == DataSourceKind.FreeText)
			{
				return this.Error(WesError.ConfigError("SelectionMode", "Selection mode is filtred list with a free text type datasource"));
			}

			// Options sent by the client have their Matching replaced by CodeFilter; without them
			// a starts-with search is built. Both compare case-insensitively.
			dynamic opts = jo.SearchOptions;
			if (opts == null)
			{
				opts = DataSourceSearchOptions.StartingWith(searchOptions);
				opts.StringComparison = StringComparison.InvariantCultureIgnoreCase;
			}
			else
			{
				opts.Matching = searchOptions;
				opts.StringComparison = StringComparison.InvariantCultureIgnoreCase;
			}

			var source = (WesSession.DataSourceWrapper as IListableDataSource);
			if (source is null) return this.Error(WesError.ConfigError("DataSource", "Unknown datasource type"));

			// At most maxNbre codes are fetched from offset 0, while count gives the total number
			// of matches. With the default 19, a count of 1 selects that code, 25 returns
			// TooManyResult, and 0 returns an empty list and leaves the code unchanged.
			var maxNbre = Instance.ConfigNode.GetInt("billingcode/maxnumber", 19);
			int count = 0;
			IEnumerable<BillingCode> list = source.ListCodes(opts, WesSession.UserToken, 0, maxNbre, out count);
			if (count == 1)
			{
				// The single match is recorded as the last selected code only if its value is
				// non-empty.
				UserToken.Code = list.FirstOrDefault().Value;
				if (!string.IsNullOrEmpty(UserToken.Code))
				{
					Watchdoc.LastSelectedBillingCodes.AddItem(UserToken.Account, UserToken.Code);
				}
			}
			else if(count > maxNbre)
			{
				return this.Error(new WesError {Code = WesErrorCode.InvalidRequest, Reason = "TooManyResult", Message = "The request returned too many result, please improve filtering"});
			}

			// An existing List is reused rather than enumerating the codes a second time.
			var revert = list as List<BillingCode> ?? list.ToList();

			return this.Result(new
			{
				Data = revert
			});
		}

		/// <summary>
		/// Both failures throw DspRequestAbortException carrying the error result, so callers can
		/// turn the abort into a response. The id must be non-blank and equal, ignoring case, to
		/// the string form of CurrentSessionId.
		/// </summary>
		protected void EnsureUserSessionIsValid()
		{
			string id = GetSessionIdFromContext(ControllerContext);

			if (string.IsNullOrWhiteSpace(id))
			{
				throw new DspRequestAbortException(Error(WesError.MissingSessionId()));
			}

			if (!string.Equals(WesSession.CurrentSessionId.ToString(), id, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsWarning) Sioux.Warning($"X-DSP-Session-Id ({id}) differs from current session id ({WesSession.CurrentSessionId}) for {WesSession.NetPodId}");
				throw new DspRequestAbortException(Error(WesError.InvalidSessionId()));
			}
		}

		private static readonly SiouxSink Sioux = new("WES", nameof(WesJavaAuthController));
	}
}
