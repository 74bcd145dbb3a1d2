/*
 * Holds the asset lists and message-key tables for the web UI. It also has one method that turns a
 * message table into a JSON object of resolved text. The string arrays name stylesheets and
 * scripts by path. They are grouped into common sets, per-area sets for the jobs list, job cutting
 * and job browsing, and small-screen sets. Each dictionary maps a name used on the script side to
 * a key in the WML message store. GenerateWmlObject looks up every value through a WmlHelper and
 * returns the same names paired with the resolved text. Every member is static and built once, so
 * all callers share the same instances.
 */
namespace Renvolia.WES.V30
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Web;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Views;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>
	/// The class has no instance state. Every field is a static readonly collection built by the
	/// type initializer, and the single method reads only its arguments. A duplicate key in any
	/// dictionary initializer below would make Dictionary.Add throw during type initialization. The
	/// first touch of any member would then fail with a TypeInitializationException. Before adding
	/// an entry, check that its key is not already in that same dictionary.
	/// </summary>
	public static class Wes30Helper
	{

		#region Files

		/// <summary>
		/// Base stylesheets written as "~/" virtual paths, which ASP.NET resolves against the
		/// application root rather than the current request path. readonly protects only the array
		/// reference. Any code can still overwrite an element, and every later caller in the same
		/// app domain would see the change.
		/// </summary>
		public static readonly string[] CommonCssFiles =
		{
			"~/Content/CSS/Reset.css",
			"~/Content/CSS/Fonts.css",
			"~/Content/CSS/UiComponents.css",
			"~/Content/CSS/Tools.css",
			"~/Content/CSS/Core.css"
		};

		/// <summary>
		/// Unlike every other list here, these paths have no "~/" prefix, so they are plain
		/// relative paths and not application-root virtual paths. Keep that form when adding
		/// entries. The set differs from CommonCssFiles: it adds animation, generic, pagination,
		/// checkbox and skin sheets, and leaves out Fonts.css and UiComponents.css.
		/// </summary>
		public static readonly string[] CommonScanCssFiles =
		{
			"Content/CSS/Reset.css",
			"Content/CSS/Tools.css",
			"Content/CSS/Animations.css",
			"Content/CSS/Generic.css",
			"Content/CSS/PaginationButton.css",
			"Content/CSS/CheckboxButton.css",
			"Content/CSS/Core.css",
			"Content/CSS/Skins/Watchdoc.css"
		};

		/// <summary>
		/// Scripts shared across the areas. Array order is the only ordering these lists carry.
		/// Code that emits them in sequence loads the network and text helpers before the view
		/// components, and BaseView.js before the components after it. Core.js comes after most
		/// components but before FaceMessageView.js and LargeJobAlertWinView.js. Moving an entry
		/// changes which files have already run when it loads.
		/// </summary>
		public static readonly string[] CommonJsFiles =
		{
			"~/Content/Scripts/EnumsAndModels.js",
			"~/Content/Scripts/helpers/Network.js",
			"~/Content/Scripts/helpers/Helpers.js",
			"~/Content/Scripts/helpers/TextTruncator.js",
			"~/Content/Scripts/EnumsAndModels.js",
			"~/Content/Scripts/UiComponents/BaseView.js",
			"~/Content/Scripts/UiComponents/Button.js",
			"~/Content/Scripts/UiComponents/LoadingPlaceholderView.js",
			"~/Content/Scripts/UiComponents/CountingView.js",
			"~/Content/Scripts/UiComponents/EnvironmentImpactView.js",
			"~/Content/Scripts/UiComponents/AlertWinView.js",
			"~/Content/Scripts/UiComponents/JobAlertWinView.js",
			"~/Content/Scripts/UiComponents/ToastView.js",
			"~/Content/Scripts/UiComponents/Sidebar.js",
			"~/Content/Scripts/Core.js",
			"~/Content/Scripts/UiComponents/FaceMessageView.js",
			"~/Content/Scripts/UiComponents/LargeJobAlertWinView.js"
		};

		/// <summary>
		/// Area-specific scripts for the jobs list, with Jobs.js last after every component listed
		/// before it. None of CommonJsFiles is repeated here, so a page that needs both sets has to
		/// include both lists.
		/// </summary>
		public static readonly string[] JobsJsFiles =
		{
			"~/Content/Scripts/UiComponents/Checkbox.js",
			"~/Content/Scripts/UiComponents/LoadingView.js",
			"~/Content/Scripts/UiComponents/QuickAccessPopover.js",
			"~/Content/Scripts/UiComponents/JobListItemView.js",
			"~/Content/Scripts/UiComponents/QuickOverviewView.js",
			"~/Content/Scripts/UiComponents/ModalWinView.js",
			"~/Content/Scripts/UiComponents/JobOptionView.js",
			"~/Content/Scripts/UiComponents/NumericCountingView.js",
			"~/Content/Scripts/UiComponents/JobEditPropertiesWinView.js",
			"~/Content/Scripts/UiComponents/PaginationView.js",
			"~/Content/Scripts/UiComponents/JobsFilter.js",
			"~/Content/Scripts/UiComponents/RadioButtonsAlertWinView.js",
			"~/Content/Scripts/Jobs.js"
		};

		/// <summary>
		/// The first seven entries, LoadingView.js through PageView.js, are the same as in
		/// JobBrowsingJsFiles. After that this list has no HorizontalScrollView.js. It places
		/// JobCuttingSubPageView.js and ExtraZoomWinView.js before JobCutting.js, which is last.
		/// </summary>
		public static readonly string[] JobCuttingJsFiles =
		{
			"~/Content/Scripts/UiComponents/LoadingView.js",
			"~/Content/Scripts/UiComponents/ModalWinView.js",
			"~/Content/Scripts/UiComponents/JobOptionView.js",
			"~/Content/Scripts/UiComponents/NumericCountingView.js",
			"~/Content/Scripts/UiComponents/JobEditPropertiesWinView.js",
			"~/Content/Scripts/UiComponents/PaginationView.js",
			"~/Content/Scripts/UiComponents/PageView.js",
			"~/Content/Scripts/UiComponents/HorizontalPaginatedScrollView.js",
			"~/Content/Scripts/UiComponents/JobCuttingSubPageView.js",
			"~/Content/Scripts/UiComponents/ExtraZoomWinView.js",
			"~/Content/Scripts/JobCutting.js"
		};
		
		/// <summary>
		/// Shares its first seven entries with JobCuttingJsFiles. It adds HorizontalScrollView.js
		/// ahead of HorizontalPaginatedScrollView.js and uses JobPageZoomWinView.js in place of the
		/// cutting sub-page and zoom views, with JobBrowsing.js last.
		/// </summary>
		public static readonly string[] JobBrowsingJsFiles =
		{
			"~/Content/Scripts/UiComponents/LoadingView.js",
			"~/Content/Scripts/UiComponents/ModalWinView.js",
			"~/Content/Scripts/UiComponents/JobOptionView.js",
			"~/Content/Scripts/UiComponents/NumericCountingView.js",
			"~/Content/Scripts/UiComponents/JobEditPropertiesWinView.js",
			"~/Content/Scripts/UiComponents/PaginationView.js",
			"~/Content/Scripts/UiComponents/PageView.js",
			"~/Content/Scripts/UiComponents/HorizontalScrollView.js",
			"~/Content/Scripts/UiComponents/HorizontalPaginatedScrollView.js",
			"~/Content/Scripts/UiComponents/JobPageZoomWinView.js",
			"~/Content/Scripts/JobBrowsing.js"
		};
		

		/// <summary>
		/// Regular-screen stylesheets for the jobs list. If the sheets are emitted in array order,
		/// later files win equal-specificity ties in the CSS cascade, so reordering entries can
		/// change how a page looks.
		/// </summary>
		public static readonly string[] JobsCssFiles =
		{
			"~/Content/CSS/JobEditPropertiesWinView.css",
			"~/Content/CSS/Jobs.css"
		};
		
		/// <summary>
		/// Small-screen counterpart of JobsCssFiles: the same two file names under CSS/SmallScreen,
		/// in reverse order. Which of the two lists, or both, reaches a page is decided by the
		/// callers, not here.
		/// </summary>
		public static readonly string[] JobsSmallScreenCssFiles =
		{
			"~/Content/CSS/SmallScreen/Jobs.css",
			"~/Content/CSS/SmallScreen/JobEditPropertiesWinView.css"
		};
		
		/// <summary>
		/// Stylesheets for the cutting view. JobEditPropertiesWinView.css also heads JobsCssFiles
		/// and JobBrowsingCssFiles, and JobDetail.css is shared with JobBrowsingCssFiles. Only the
		/// last file is specific to cutting.
		/// </summary>
		public static readonly string[] JobCuttingCssFiles =
		{
			"~/Content/CSS/JobEditPropertiesWinView.css",
			"~/Content/CSS/JobDetail.css",
			"~/Content/CSS/JobCutting.css"
		};
		
		/// <summary>
		/// Small-screen counterpart of JobCuttingCssFiles: the same three file names under
		/// CSS/SmallScreen, with JobEditPropertiesWinView.css moved from first to last.
		/// </summary>
		public static readonly string[] JobCuttingSmallScreenCssFiles =
		{
			"~/Content/CSS/SmallScreen/JobDetail.css",
			"~/Content/CSS/SmallScreen/JobCutting.css",
			"~/Content/CSS/SmallScreen/JobEditPropertiesWinView.css"
		};
		
		/// <summary>
		/// Differs from JobCuttingCssFiles only in its last file, JobBrowsing.css in place of
		/// JobCutting.css. A style change meant for both detail views belongs in JobDetail.css or
		/// JobEditPropertiesWinView.css.
		/// </summary>
		public static readonly string[] JobBrowsingCssFiles =
		{
			"~/Content/CSS/JobEditPropertiesWinView.css",
			"~/Content/CSS/JobDetail.css",
			"~/Content/CSS/JobBrowsing.css"
		};
		
		/// <summary>
		/// Small-screen counterpart of JobBrowsingCssFiles, ordered like
		/// JobCuttingSmallScreenCssFiles with the browsing sheet in the middle.
		/// </summary>
		public static readonly string[] JobBrowsingSmallScreenCssFiles =
		{
			"~/Content/CSS/SmallScreen/JobDetail.css",
			"~/Content/CSS/SmallScreen/JobBrowsing.css",
			"~/Content/CSS/SmallScreen/JobEditPropertiesWinView.css"
		};

		/// <summary>
		/// Small-screen sheets not tied to one area, separate from the per-area SmallScreen lists
		/// above. The trailing comma after the last element is legal in a C# array initializer and
		/// adds no entry.
		/// </summary>
		public static readonly string[] SmallScreenCssFiles =
		{
			"~/Content/CSS/SmallScreen/SmallRightPanelView.css",
			"~/Content/CSS/SmallScreen/SmallScreen.css",
			"~/Content/CSS/SmallScreen/UiComponents.css",
		};

		/// <summary>
		/// The only small-screen script. It pairs with SmallRightPanelView.css in
		/// SmallScreenCssFiles.
		/// </summary>
		public static readonly string[] SmallScreenJsFiles =
		{
			"~/Content/Scripts/SmallScreen/SmallRightPanelView.js"
		};

		#endregion

		#region Messages related to WML/JS translations

		#region Login

		/// <summary>
		/// Maps script-side names for the login screens to WML message keys, and GenerateWmlObject
		/// replaces each value with its text. String keys use the default ordinal, case-sensitive
		/// comparer, so a name must match its script-side spelling exactly. The billing-code block
		/// repeats the one in the job tables with two differences. Here selectBillingCode points at
		/// billingcodes/selectCode rather than billingcodes/selectBillingCode, and there is no
		/// noLastCode entry. Editing a shared name in one table leaves the other tables unchanged.
		/// </summary>
		public static readonly Dictionary<string, string> LoginWmlMessages = new Dictionary<string, string>
		{
			// common
			{ "actionLogin", "common/login" },
			{ "actionCancel", "common/cancel" },
			{ "actionRetry", "common/retry" },
			{ "actionClose", "common/close" },
			{ "actionBack", "common/back" },
			{ "actionReload", "common/reload" },
			{ "actionAdminLogin", "common/adminlogin" },
			{ "anonymousLogin", "common/anonymous" },
			{ "loginPwd", "common/loginpwd" },
			{ "puk", "common/puk" },
			{ "pin", "common/pin" },
			{ "loginPin", "common/loginpin" },
			// home
			{ "landingCard", "login/landing/withcard/message" },
			{ "landingNoCard", "login/landing/nocard/message" },
			{ "landingCardOnly", "login/landing/cardonly/message" },
			{ "chooseLang", "login/landing/chooselang" },
			// login
			{ "pukMessage", "login/puk/message" },
			{ "loginPinMessage", "login/loginpin/message" },
			{ "loginPwdMessage", "login/loginpwd/message" },
			// placeholders
			{ "pukPlaceHolder", "common/puk/placeholder" },
			{ "loginPlaceHolder", "common/login/placeholder" },
			{ "pinPlaceHolder", "common/pin/placeholder" },
			{ "pwdPlaceHolder", "common/pass/placeholder" },
			// selfreg
			{ "selfRegTitle", "selfreg/landing/title" },
			{ "selfRegMessage", "selfreg/landing/message" },
			{ "selfRegNoReturnMessage", "selfreg/landing/noreturn/message" },
			{ "selfregLoginPinMessage", "selfreg/loginpin/message" },
			{ "selfregPukMessage", "selfreg/puk/message" },
			{ "selfregLoginPwdMessage", "selfreg/loginpwd/message" },
			// errors
			{ "noauthConfiguredTitle", "login/error/noauth/title"},
			{ "noauthConfiguredMsg", "login/error/noauth/message"},
			{ "noSelfregMessage", "selfreg/disabled/message" },
			{ "loginPendingMsg", "login/waitingmessage" },
			{ "invalidInputTitle", "login/invalidinput/title" },
			{ "noPukMsg", "login/invalidinput/nopuk" },
			{ "noLoginMsg", "login/invalidinput/nologin" },
			{ "noPinMsg", "login/invalidinput/nopin" },
			{ "noPwdMsg", "login/invalidinput/nopwd" },
			{ "invalidCredsTitle", "login/error/invalidcredentials/title" },
			{ "invalidCredsMessage", "login/error/invalidcredentials/message" },
			{ "accessDeniedTitle", "login/error/accessdenied/title" },
			{ "accessDeniedMessage", "login/error/accessdenied/message" },
			{ "accountDisabledTitle", "login/error/accountdisabled/title" },
			{ "accountDisabledMessage", "login/error/accountdisabled/message"},
			{ "accountExpiredTitle", "login/error/accountexpired/title"},
			{ "accountExpiredMessage", "login/error/accountexpired/message"},
			{ "unknownErrorTitle", "login/error/unknown/title" },
			{ "unknownErrorMessage", "login/error/unknown/message" },
			{ "specialActionsTitle", "login/specialactions/title" },
			{ "specialActionsMessage", "login/specialactions/message" },
			//pageLogin form
			{ "adminloginLoginPwdMessage", "login/loginpwd/admin/message" },
			{ "adminloginPwdMessage", "login/login/admin/message" },
			{ "adminloginLoginPlaceholder", "login/admin/login/placeholder" },
			{ "adminloginPwdPlaceholder", "login/admin/pwd/placeholder" },
			{ "secondAuthLbl", "secondauth/label" },
			{ "printerErrorTitle", "login/error/printererror/title" },
			{ "printerErrorMessage", "login/error/printererror/message" },
			//billing codes
			{"selectBillingCode","billingcodes/selectCode"},
			{"lastCodes","billingcodes/lastCodes"},
			{"findCode","billingcodes/findCode"},
			{"typeLabelOrCodeToSearch","billingcodes/typeLabelOrCodeToSearch"},
			{"typeCodeNameToSearch","billingcodes/typeLabelToSearch"},
			{"typeCodeToSearch","billingcodes/typeCodeToSearch"},
			{"pleaseWaitInitInProgress","billingcodes/initInProgress"},
			{"loadingPleaseWait","billingcodes/loadingPleaseWait"},
			{"loading","billingcodes/loading"},
			{"searching","billingcodes/searching"},
			{"search","billingcodes/search"},
			{"back","billingcodes/back"},
			{"error","billingcodes/error"},
			{"noCodeFound","billingcodes/noresult"},
			{"selectBillingCodeToCompleteAuth","billingcodes/selectBillingCodeToCompleteAuth"},
			{"codeRemovalImpossible","billingcodes/codeRemovalImpossible"},
			{"codeSelectionImpossible","billingcodes/codeSelectionImpossible"},
			{"codeCannotBeSelected","billingcodes/codeCannotBeSelected"},
			{"currentBillingCode","billingcodes/currentBillingCode"},
			{"noCode","billingcodes/noCode"},
			{"emptyBillingList","billingcodes/emptyList"}
		};

		#endregion

		#region Jobs

		/// <summary>
		/// Message table for the jobs list. It is the only job table with page, printAll,
		/// deleteAll, selectAll, unselectAll and the plural deletion messages. Its policy entries
		/// point at jobs/policy/multiple paths, while the browsing and cutting tables use
		/// jobs/policy/single paths. Its loadingTitle and loadingMessage use jobs/loading, while
		/// the detail tables use jobdetail/loading. The same name can therefore resolve to
		/// different text depending on which table is passed.
		/// </summary>
		public static readonly Dictionary<string, string> JobsWmlMessages = new Dictionary<string, string>()
		{
			{ "page", "common/page" },
			{ "pages", "jobs/pages" },
			{ "sheets", "jobs/sheets" },
			{ "cost", "jobs/cost" },
			{ "price", "jobs/price" },
			{ "environment", "jobs/environment" },
			{ "water", "jobs/water" },
			{ "waterUnit", "jobs/water/unit" },
			{ "co2", "jobs/co2" },
			{ "co2Unit", "jobs/co2/unit" },
			{ "energy", "jobs/energy" },
			{ "energyUnit", "jobs/energy/unit" },
			{ "delay", "jobs/delay" },
			{ "quota", "job/credit" },

			{ "select", "common/select" },
			{ "change", "common/change" },
			{ "print", "common/print" },
			{ "printAll", "common/printall"},
			{ "delete", "common/delete" },
			{ "deleteAll", "common/deleteall"},
			{ "unselectAll", "common/unselectall" },
			{ "selectAll", "common/selectall" },
			{ "apply", "common/apply" },
			{ "cancel", "common/cancel" },
			{ "remove", "common/remove" },
			{ "confirm", "common/confirm" },
			{ "yes", "common/yes" },
			{ "no", "common/no" },
			{ "noChange", "jobs/nochange/message" },
			{ "pleaseWait", "common/pleasewait" },
			{ "printing", "common/printing" },
			
			{ "loadingTitle", "jobs/loading/title" },
			{ "loadingMessage", "jobs/loading/message" },
			{ "jobsError", "jobs/loading/error" },
			{ "noDocsTitle", "jobs/nojobs/title" },
			{ "noDocsMessage", "jobs/nojobs/message" },
			{ "helpText", "jobs/misc/help" },
			{ "accountText", "jobs/misc/account" },
			{ "unregisterMsg", "jobs/misc/unregister/message" },
			{ "unregisterConfirmLogout", "jobs/misc/unregister/confirm_logout" },
			{ "unregisterConfirm", "jobs/misc/unregister/confirm" },
			{ "unregisterSuccess", "jobs/misc/unregister/success" },
			{ "unregisterSuccessNeedsLogout", "jobs/misc/unregister/success_needs_logout" },
			{ "unregisterFailure", "jobs/misc/unregister/failure" },
			{ "noCredMessage", "quotas/insufficient/message" },
			{ "logoutError", "common/logouterror" },
			{ "willLogout", "common/willlogout" },
			{ "pleaseLogout", "common/pleaselogout" },
			{ "willRecoverSession", "common/willrecover" },
			// Jobs policy
			{ "applySuggestionsFooter", "jobs/policy/footer" },
			{ "applySuggestions", "jobs/policy/multiple/message" },
			{ "applySuggestMono", "jobs/policy/multiple/suggestMono/message" },
			{ "applySuggestDuplex", "jobs/policy/multiple/suggestDuplex/message" },
			{ "applySuggestSimplex", "jobs/policy/multiple/suggestSimplex/message" },
			{ "applySuggestCopies", "jobs/policy/multiple/suggestCopies/message" },
			{ "errorOccured", "common/error/erroroccurs" },
			{ "deletionErrorPlural", "jobs/deletion/error/plural" },
			{ "deletionErrorSingular", "jobs/deletion/error/singular" },
			{ "deletionConfirmationPlural", "jobs/deletion/confirmation/plural" },
			{ "deletionConfirmationSingular", "jobs/deletion/confirmation/singular" },
			{ "ok", "common/ok" },
			{ "continue", "common/continue" },
			{ "abbrSecond", "jobs/misc/abbr/second" },
			{ "abbrMinute", "jobs/misc/abbr/minute" },
			{ "abbrHour", "jobs/misc/abbr/hour" },
			{ "abbrDay", "jobs/misc/abbr/day" },
			{ "colorMode", "edit/colormode" },
			{ "mono", "edit/mono" },
			{ "color", "edit/color" },
			{ "duplexMode", "edit/duplexmode" },
			{ "duplex", "edit/duplex" },
			{ "simplex", "edit/simplex" },
			{ "copies", "edit/copies" },
			
			{ "editForceDuplex", "edit/forceduplex/message" },
			{ "editSuggestDuplex", "edit/suggestduplex/message" },
			{ "editForceSimplex", "edit/forcesimplex/message" },
			{ "editSuggestSimplex", "edit/suggestsimplex/message" },
			{ "editForceMono", "edit/forcemono/message" },
			{ "editSuggestMono", "edit/suggestmono/message" },
			//printing errors
			{ "printerError", "jobs/error/printererror" },
			{ "deviceNotReady", "jobs/error/devicenotready" },
			//billing codes
			{"selectBillingCode","billingcodes/selectBillingCode"},
			{"lastCodes","billingcodes/lastCodes"},
			{"findCode","billingcodes/findCode"},
			{"typeLabelOrCodeToSearch","billingcodes/typeLabelOrCodeToSearch"},
			{"typeCodeNameToSearch","billingcodes/typeLabelToSearch"},
			{"typeCodeToSearch","billingcodes/typeCodeToSearch"},
			{"pleaseWaitInitInProgress","billingcodes/initInProgress"},
			{"loadingPleaseWait","billingcodes/loadingPleaseWait"},
			{"loading","billingcodes/loading"},
			{"searching","billingcodes/searching"},
			{"search","billingcodes/search"},
			{"back","billingcodes/back"},
			{"error","billingcodes/error"},
			{"noCodeFound","billingcodes/noresult"},
			{"selectBillingCodeToCompleteAuth","billingcodes/selectBillingCodeToCompleteAuth"},
			{"codeRemovalImpossible","billingcodes/codeRemovalImpossible"},
			{"codeSelectionImpossible","billingcodes/codeSelectionImpossible"},
			{"codeCannotBeSelected","billingcodes/codeCannotBeSelected"},
			{"currentBillingCode","billingcodes/currentBillingCode"},
			{"noCode","billingcodes/noCode"},
			{"noLastCode","billingcodes/noLastCode"},
			{"emptyBillingList","billingcodes/emptyList"}
		};

		#endregion

		#region Job Browsing

		/// <summary>
		/// Table for the browsing view. Checked entry by entry, it holds the same names as
		/// JobCuttingWmlMessage with the same values except noCredMessage. That one resolves
		/// quotas/cantPrint here but quotas/insufficient/message in the jobs-list and cutting
		/// tables. The entries are ordered differently in the two tables, which has no effect on
		/// lookups.
		/// </summary>
		public static readonly Dictionary<string, string> JobBrowsingWmlMessages = new Dictionary<string, string>()
		{
			{ "pages", "jobs/pages" },
			{ "sheets", "jobs/sheets" },
			{ "cost", "jobs/cost" },
			{ "price", "jobs/price" },
			{ "environment", "jobs/environment" },
			{ "water", "jobs/water" },
			{ "waterUnit", "jobs/water/unit" },
			{ "co2", "jobs/co2" },
			{ "co2Unit", "jobs/co2/unit" },
			{ "energy", "jobs/energy" },
			{ "energyUnit", "jobs/energy/unit" },
			{ "delay", "jobs/delay" },
			{ "change", "common/change" },
			{ "quota", "job/credit" },

			{ "select", "common/select" },
			{ "print", "common/print" },
			{ "delete", "common/delete" },
			{ "apply", "common/apply" },
			{ "cancel", "common/cancel" },
			{ "remove", "common/remove" },
			{ "confirm", "common/confirm" },
			{ "yes", "common/yes" },
			{ "no", "common/no" },
			{ "noChange", "jobs/nochange/message" },

			{ "loadingTitle", "jobdetail/loading/title" },
			{ "loadingMessage", "jobdetail/loading/message" },
			{ "loadingTitleError", "jobdetail/loading/error/title" },
			{ "loadingMessageError", "jobdetail/loading/error/message" },
			{ "job", "jobs/job" },
			{ "pleaseWait", "common/pleasewait" },
			{ "printing", "common/printing" },
			
			{ "errorOccured", "common/error/erroroccurs" },
			{ "deletionErrorSingular", "jobs/deletion/error/singular" },
			{ "deletionConfirmationSingular", "jobs/deletion/confirmation/singular" },
			{ "printErrorSingular", "jobs/print/error/singular" },
			{ "jobPolicyMessageCurrentSingular", "jobs/policy/message/current/singular" },
			{ "noJobError", "jobdetail/nojob/error"},
			{ "ok", "common/ok" },
			{ "continue", "common/continue" },
			{ "abbrSecond", "jobs/misc/abbr/second" },
			{ "abbrMinute", "jobs/misc/abbr/minute" },
			{ "abbrHour", "jobs/misc/abbr/hour" },
			{ "abbrDay", "jobs/misc/abbr/day" },
			{ "helpText", "jobs/misc/help" },
			{ "accountText", "jobs/misc/account" },
			{ "unregisterMsg", "jobs/misc/unregister/message" },
			{ "unregisterConfirmLogout", "jobs/misc/unregister/confirm_logout" },
			{ "unregisterConfirm", "jobs/misc/unregister/confirm" },
			{ "unregisterSuccess", "jobs/misc/unregister/success" },
			{ "unregisterSuccessNeedsLogout", "jobs/misc/unregister/success_needs_logout" },
			{ "unregisterFailure", "jobs/misc/unregister/failure" },
			{ "noCredMessage", "quotas/cantPrint" },
			// Jobs policy
			{ "applySuggestionsFooter", "jobs/policy/footer" },
			{ "applySuggestions", "jobs/policy/single/message" },
			{ "applySuggestMono", "jobs/policy/single/suggestMono/message" },
			{ "applySuggestDuplex", "jobs/policy/single/suggestDuplex/message" },
			{ "applySuggestSimplex", "jobs/policy/single/suggestSimplex/message" },
			{ "applySuggestCopies", "jobs/policy/single/suggestCopies/message" },
			{ "logoutError", "common/logouterror" },
			{ "willLogout", "common/willlogout" },
			{ "pleaseLogout", "common/pleaselogout" },
			{ "willRecoverSession", "common/willrecover" },
			{ "colorMode", "edit/colormode" },
			{ "mono", "edit/mono" },
			{ "color", "edit/color" },
			{ "duplexMode", "edit/duplexmode" },
			{ "duplex", "edit/duplex" },
			{ "simplex", "edit/simplex" },
			{ "copies", "edit/copies" },

			{ "editForceDuplex", "edit/forceduplex/message" },
			{ "editSuggestDuplex", "edit/suggestduplex/message" },
			{ "editForceSimplex", "edit/forcesimplex/message" },
			{ "editSuggestSimplex", "edit/suggestsimplex/message" },
			{ "editForceMono", "edit/forcemono/message" },
			{ "editSuggestMono", "edit/suggestmono/message" },
			//printing errors
			{ "printerError", "jobs/error/printererror" },
			{ "deviceNotReady", "jobs/error/devicenotready" },
			//billing codes
			{"selectBillingCode","billingcodes/selectBillingCode"},
			{"lastCodes","billingcodes/lastCodes"},
			{"findCode","billingcodes/findCode"},
			{"typeLabelOrCodeToSearch","billingcodes/typeLabelOrCodeToSearch"},
			{"typeCodeNameToSearch","billingcodes/typeLabelToSearch"},
			{"typeCodeToSearch","billingcodes/typeCodeToSearch"},
			{"pleaseWaitInitInProgress","billingcodes/initInProgress"},
			{"loadingPleaseWait","billingcodes/loadingPleaseWait"},
			{"loading","billingcodes/loading"},
			{"searching","billingcodes/searching"},
			{"search","billingcodes/search"},
			{"back","billingcodes/back"},
			{"error","billingcodes/error"},
			{"noCodeFound","billingcodes/noresult"},
			{"selectBillingCodeToCompleteAuth","billingcodes/selectBillingCodeToCompleteAuth"},
			{"codeRemovalImpossible","billingcodes/codeRemovalImpossible"},
			{"codeSelectionImpossible","billingcodes/codeSelectionImpossible"},
			{"codeCannotBeSelected","billingcodes/codeCannotBeSelected"},
			{"currentBillingCode","billingcodes/currentBillingCode"},
			{"noCode","billingcodes/noCode"},
			{"noLastCode","billingcodes/noLastCode"},
			{"emptyBillingList","billingcodes/emptyList"}
		};

		#endregion

		#region Job Cutting

		/// <summary>
		/// Table for the cutting view. Nothing here derives it from JobBrowsingWmlMessages, so
		/// keeping the two in step means editing both. The field name ends in Message, not
		/// Messages, and callers must use it as spelled.
		/// </summary>
		public static readonly Dictionary<string, string> JobCuttingWmlMessage = new Dictionary<string, string>()
		{
			{ "pages", "jobs/pages" },
			{ "sheets", "jobs/sheets" },
			{ "cost", "jobs/cost" },
			{ "price", "jobs/price" },
			{ "environment", "jobs/environment" },
			{ "water", "jobs/water" },
			{ "waterUnit", "jobs/water/unit" },
			{ "co2", "jobs/co2" },
			{ "co2Unit", "jobs/co2/unit" },
			{ "energy", "jobs/energy" },
			{ "energyUnit", "jobs/energy/unit" },
			{ "delay", "jobs/delay" },
			{ "change", "common/change" },
			{ "quota", "job/credit" },

			{ "select", "common/select" },
			{ "print", "common/print" },
			{ "delete", "common/delete" },
			{ "apply", "common/apply" },
			{ "cancel", "common/cancel" },
			{ "remove", "common/remove" },
			{ "confirm", "common/confirm" },
			{ "yes", "common/yes" },
			{ "no", "common/no" },
			{ "noChange", "jobs/nochange/message" },

			{ "loadingTitle", "jobdetail/loading/title" },
			{ "loadingMessage", "jobdetail/loading/message" },
			{ "loadingTitleError", "jobdetail/loading/error/title" },
			{ "loadingMessageError", "jobdetail/loading/error/message" },
			{ "job", "jobs/job" },
			{ "pleaseWait", "common/pleasewait" },
			{ "printing", "common/printing" },

			{ "errorOccured", "common/error/erroroccurs" },
			{ "deletionErrorSingular", "jobs/deletion/error/singular" },
			{ "deletionConfirmationSingular", "jobs/deletion/confirmation/singular" },
			{ "printErrorSingular", "jobs/print/error/singular" },
			{ "jobPolicyMessageCurrentSingular", "jobs/policy/message/current/singular" },
			{ "noJobError", "jobdetail/nojob/error"},
			{ "ok", "common/ok" },
			{ "continue", "common/continue" },
			{ "abbrSecond", "jobs/misc/abbr/second" },
			{ "abbrMinute", "jobs/misc/abbr/minute" },
			{ "abbrHour", "jobs/misc/abbr/hour" },
			{ "abbrDay", "jobs/misc/abbr/day" },
			{ "helpText", "jobs/misc/help" },
			{ "accountText", "jobs/misc/account" },
			{ "unregisterMsg", "jobs/misc/unregister/message" },
			{ "unregisterConfirmLogout", "jobs/misc/unregister/confirm_logout" },
			{ "unregisterConfirm", "jobs/misc/unregister/confirm" },
			{ "unregisterSuccess", "jobs/misc/unregister/success" },
			{ "unregisterSuccessNeedsLogout", "jobs/misc/unregister/success_needs_logout" },
			{ "unregisterFailure", "jobs/misc/unregister/failure" },
			{ "noCredMessage", "quotas/insufficient/message" },
			// Jobs policy
			{ "applySuggestionsFooter", "jobs/policy/footer" },
			{ "applySuggestions", "jobs/policy/single/message" },
			{ "applySuggestMono", "jobs/policy/single/suggestMono/message" },
			{ "applySuggestDuplex", "jobs/policy/single/suggestDuplex/message" },
			{ "applySuggestSimplex", "jobs/policy/single/suggestSimplex/message" },
			{ "applySuggestCopies", "jobs/policy/single/suggestCopies/message" },
			
			{ "colorMode", "edit/colormode" },
			{ "mono", "edit/mono" },
			{ "color", "edit/color" },
			{ "duplexMode", "edit/duplexmode" },
			{ "duplex", "edit/duplex" },
			{ "simplex", "edit/simplex" },
			{ "copies", "edit/copies" },

			{ "editForceDuplex", "edit/forceduplex/message" },
			{ "editSuggestDuplex", "edit/suggestduplex/message" },
			{ "editForceSimplex", "edit/forcesimplex/message" },
			{ "editSuggestSimplex", "edit/suggestsimplex/message" },
			{ "editForceMono", "edit/forcemono/message" },
			{ "editSuggestMono", "edit/suggestmono/message" },

			{ "logoutError", "common/logouterror" },
			{ "willLogout", "common/willlogout" },
			{ "pleaseLogout", "common/pleaselogout" },
			{ "willRecoverSession", "common/willrecover" },
			//printing errors
			{ "printerError", "jobs/error/printererror" },
			{ "deviceNotReady", "jobs/error/devicenotready" },
			//billing codes
			{"selectBillingCode","billingcodes/selectBillingCode"},
			{"lastCodes","billingcodes/lastCodes"},
			{"findCode","billingcodes/findCode"},
			{"typeLabelOrCodeToSearch","billingcodes/typeLabelOrCodeToSearch"},
			{"typeCodeNameToSearch","billingcodes/typeLabelToSearch"},
			{"typeCodeToSearch","billingcodes/typeCodeToSearch"},
			{"pleaseWaitInitInProgress","billingcodes/initInProgress"},
			{"loadingPleaseWait","billingcodes/loadingPleaseWait"},
			{"loading","billingcodes/loading"},
			{"searching","billingcodes/searching"},
			{"search","billingcodes/search"},
			{"back","billingcodes/back"},
			{"error","billingcodes/error"},
			{"noCodeFound","billingcodes/noresult"},
			{"selectBillingCodeToCompleteAuth","billingcodes/selectBillingCodeToCompleteAuth"},
			{"codeRemovalImpossible","billingcodes/codeRemovalImpossible"},
			{"codeSelectionImpossible","billingcodes/codeSelectionImpossible"},
			{"codeCannotBeSelected","billingcodes/codeCannotBeSelected"},
			{"currentBillingCode","billingcodes/currentBillingCode"},
			{"noCode","billingcodes/noCode"},
			{"noLastCode","billingcodes/noLastCode"},
			{"emptyBillingList","billingcodes/emptyList"}
		};

		#endregion

		/// <summary>
		/// Resolves a message table into display text. Each value is looked up with
		/// wml.GetMessageRaw and its key is kept, so the returned JSON object has exactly the
		/// table's names as properties. For example, the entry ok → common/ok becomes a property ok
		/// holding whatever text the store returns for common/ok. The input dictionary itself is
		/// not modified.
		/// </summary>
		public static JsonObject GenerateWmlObject(Dictionary<string, string> messages, WmlHelper wml)
		{
			// transform dictionary so that each Value does not represent the wml key, but the wml text
			Contract.NotNull(messages, nameof(messages));
			Contract.NotNull(wml, nameof(wml));

			// Select is lazy, so the lookups run only when ToDictionary enumerates it, once per
			// entry. The C# literal "\\n" is a backslash followed by n, not a newline. Stored text
			// "Paper jam\nOpen tray", containing those two literal characters, becomes "Paper
			// jam<br/>Open tray", while real newline characters pass through unchanged. Apart from
			// this replacement, the text goes out exactly as GetMessageRaw returns it.
			return JsonObject.FromObject(
				 messages.Select(kvp => KeyValuePair.Create(kvp.Key, wml.GetMessageRaw(kvp.Value).Replace("\\n","<br/>"))).ToDictionary()
			);
		}

		#endregion

		#region Gallery

		/// <summary>
		/// Table for the gallery screens, using its own naming scheme. Names are lowercase, with a
		/// double underscore between groups that roughly follows the slash segments of the WML
		/// path. Two pairs of names share one WML key each: the two search input placeholders and
		/// the two input-empty alerts, so each pair resolves to the same text. The result-count
		/// messages are separate zero, one and other entries, and nothing here chooses among them.
		/// The table has the same dictionary type as the others, so it can be passed to
		/// GenerateWmlObject. The trailing comma after the last entry adds nothing.
		/// </summary>
		public static readonly Dictionary<string, string> GalleryWmlMessages = new Dictionary<string, string>()
		{
			{ "login_common__more_information", "login/common/moreinformation"},
			{ "login_common__cancel", "login/common/cancel"},
			{ "login_common__retry", "login/common/retry"},
			{ "login_common__search", "login/common/search"},
			{ "login_help_heading_message__user_gallery_auth_mode_message ", "login/help/headingmessage/usergallery/authmode/message" },
			{ "login_loading__loading_in_progress", "login/loading/loadinginprogress"},
			{ "login_loading__authentication_in_progress", "login/loading/authenticationinprogress"},
			{ "login_loading__register_in_progress", "login/loading/registerinprogress"},
			{ "login_loading__search_in_progress", "login/loading/searchinprogress"},
			{ "login_user_gallery__first_use__title", "login/usergallery/firstuse/title"},
			{ "login_user_gallery__first_use__subtitle", "login/usergallery/firstuse/subtitle"},
			{ "login_user_gallery__first_use__howto_step1", "login/usergallery/firstuse/howtostep1"},
			{ "login_user_gallery__first_use__howto_step2", "login/usergallery/firstuse/howtostep2"},
			{ "login_user_gallery__first_use__howto_step3", "login/usergallery/firstuse/howtostep3"},
			{ "login_user_gallery_authentication_form__numeric_code_label_pin", "login/usergallery/authenticationform/numericcode/labelpin"},
			{ "login_user_gallery_authentication_form__numeric_code_error", "login/usergallery/authenticationform/numericcode/error"},
			{ "login_user_gallery_authentication_form__numeric_code_label_print_code", "login/usergallery/authenticationform/numericcode/labelprintcode"},
			{ "login_user_gallery_authentication_form__numeric_code_label_puk", "login/usergallery/authenticationform/numericcode/labelpuk"},
			{ "login_user_gallery_authentication_form__no_print_code__additionalMessage", "login/usergallery/authenticationform/noprintcode/additionalMessage"},
			{ "login_user_gallery_authentication_form__no_print_code__message", "login/usergallery/authenticationform/noprintcode/message" },
			{ "login_user_gallery_authentication_form__no_print_code__title", "login/usergallery/authenticationform/noprintcode/title" },
			{ "login_search_engine__search_screen_label", "login/searchengine/searchscreen/label"},
			{ "login_search_engine__search_input_view_label", "login/searchengine/search/inputviewlabel"},
			{ "login_search_engine__search_screen_input_placeholder", "login/searchengine/searchscreen/inputplaceholder"},
			{ "login_search_engine__search_input_placeholder", "login/searchengine/searchscreen/inputplaceholder"},
			{ "login_search_engine__search_input_placeholder_email", "login/searchengine/searchscreen/inputplaceholderemail"},
			{ "login_search_engine__search_input_placeholder_fullname", "login/searchengine/searchscreen/inputplaceholderfullname"},
			{ "login_search_engine__search_input_placeholder_login", "login/searchengine/searchscreen/inputplaceholderlogin"},
			{ "login_search_engine__search_input_screen_input_empty_alert", "login/searchengine/searchscreen/inputemptyalert"},
			{ "login_search_engine__search_screen_input_empty_alert", "login/searchengine/searchscreen/inputemptyalert"},
			{ "login_search_engine__search_screen_input_min_value_alert", "login/searchengine/searchscreen/inputminvaluealert"},
			{ "login_search_engine__search_screen_no_result", "login/searchengine/searchscreen/noresult"},
			{ "login_search_engine__search_screen_nb_results_zero", "login/searchengine/searchscreen/nbresultszero"},
			{ "login_search_engine__search_screen_nb_results_one", "login/searchengine/searchscreen/nbresultsone"},
			{ "login_search_engine__search_screen_nb_results_other", "login/searchengine/searchscreen/nbresultsother"},
			{ "login_search_engine__search_screen_separator_placeholder", "login/searchengine/searchscreen/separatorplaceholder"},
			{ "login_admin_form__login_password", "login/adminform/authenticationform/loginpassword"},
			{ "login_admin_form__button_submit", "login/adminform/authenticationform/buttonsubmit"},
			{ "login_admin_form__placeholder_input_login", "login/adminform/authenticationform/placeholderinputlogin"},
			{ "login_admin_form__placeholder_input_password", "login/adminform/authenticationform/placeholderinputpassword"},
			{ "login_errors__invalid_user_credentials__title", "login/errors/invalidusercredentials/title"},
			{ "login_errors__invalid_user_credentials__message", "login/errors/invalidusercredentials/message"},
			{ "login_errors__admin__loginpassword", "login/errors/admin/loginpassword"},
			{ "login_errors__unknown_error__title", "login/errors/unknownerror/title"},
			{ "login_errors__unknown_error__message", "login/errors/unknownerror/message"},
			{ "login_errors__authentication_mode_disabled__title", "login/errors/authenticationmode/disabledtitle"},
			{ "login_errors__already_connected__title", "login/errors/alreadyconnected/title"},
			{ "login_errors__already_connected__message", "login/errors/alreadyconnected/message"},
			{ "login_errors__session_expired__title", "login/errors/sessionexpired/title"},
			{ "login_errors__session_expired__message", "login/errors/sessionexpired/message"},
			{ "login_errors__protocol_version__title", "login/errors/protocolversion/title"},
			{ "login_errors__protocol_version__message", "login/errors/protocolversion/message"},
			{ "login_errors__config__title", "login/errors/config/title"},
			{ "login_errors__config__message", "login/errors/config/message"},
			{ "login_errors__invalid_request__title", "login/errors/invalidrequest/title"},
			{ "login_errors__invalid_request__message", "login/errors/invalidrequest/message"},
			{ "more_settings__label", "moresettings/label"},
			{ "more_settings__help_button", "moresettings/helpbutton"},
			{ "more_settings__admin__login_button", "moresettings/admin/login_button"},
			{ "more_settings__admin__restart_login_application", "moresettings/admin/restartloginapplication"},
			{ "language__label", "language/label"},
			{ "language__label__french", "language/label/french"},
			{ "language__label__english_us", "language/label/englishus"},
		};

		#endregion
	}
}
