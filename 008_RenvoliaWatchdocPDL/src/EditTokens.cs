/*
 * Holds string constants only, in nested static classes grouped by prefix: literal values and PJL
 * line templates, "spoolconvert." conversion keys, "fact." profile keys, "spooledition." parameter
 * keys and one "ignore." rule key. Every member is const, so the C# compiler embeds each value
 * into every assembly that references it. A changed value only reaches those callers once they are
 * rebuilt.
 */
using System;

namespace Renvolia.Watchdoc.PDL
{

	/// <summary>
	/// Static and stateless; all of its members are nested classes.
	/// </summary>
	public static class EditTokens
	{
		/// <summary>
		/// Holds bare values and PJL line templates. In the templates, {0} is a composite-format
		/// placeholder: a format call puts the value between the double quotes of a SET line, or
		/// inside the XML element of an XCPT line. Any literal brace added to a template would have
		/// to be doubled.
		/// </summary>
		public static class ValueTokens
		{
			/// <summary>"ON"</summary>
			public const string On = "ON";

			/// <summary>"OFF"</summary>
			public const string Off = "OFF";

			/// <summary>"0"</summary>
			public const string Zero = "0";

			/// <summary>"1"</summary>
			public const string One = "1";

			/// <summary>"GRAYSCALE"</summary>
			public const string Grayscale = "GRAYSCALE";

			/// <summary>"MONO"</summary>
			public const string Mono = "MONO";

			/// <summary>"BW"</summary>
			public const string Bw = "BW";

			/// <summary>"G4"</summary>
			public const string G4 = "G4";

			/// <summary>"BLACK"</summary>
			public const string Black = "BLACK";

			/// <summary>"BLACKONLY"</summary>
			public const string Blackonly = "BLACKONLY";

			/// <summary>"one-sided"</summary>
			public const string XcptOneSided = "one-sided";

			/// <summary>"two-sided-long-edge"</summary>
			public const string XcptTwoSided = "two-sided-long-edge";

			/// <summary>"monochrome-grayscale"</summary>
			public const string XcptMonoGrayscale = "monochrome-grayscale";

			/// <summary>"@PJL SET ACCOUNTLOGIN=\"{0}\""</summary>
			public const string SetAccountLoginLine = "@PJL SET ACCOUNTLOGIN=\"{0}\"";

			/// <summary>"@PJL SET ACCOUNTLOGINW=\"{0}\""</summary>
			public const string SetAccountLoginWLine = "@PJL SET ACCOUNTLOGINW=\"{0}\"";

			/// <summary>"@PJL SET ACCOUNTPASSWORD=\"{0}\""</summary>
			public const string SetAccountPasswordLine = "@PJL SET ACCOUNTPASSWORD=\"{0}\"";

			/// <summary>"@PJL SET ACCOUNTPASSWORDW=\"{0}\""</summary>
			public const string SetAccountPasswordWLine = "@PJL SET ACCOUNTPASSWORDW=\"{0}\"";

			/// <summary>"@PJL XCPT \t\t<job-accounting-user-id syntax=\"name\" xml:space=\"preserve\">{0}</job-accounting-user-id>"</summary>
			public const string XcptJobAccountingUserIdLine = "@PJL XCPT \t\t<job-accounting-user-id syntax=\"name\" xml:space=\"preserve\">{0}</job-accounting-user-id>";

			public class BillingCodes
			{
				/// <summary>"@PJL XCPT \t\t<job-account-id syntax=\"name\" xml:space=\"preserve\">{0}</job-account-id>"</summary>
				public const string XcptJobAccountIdLine = "@PJL XCPT \t\t<job-account-id syntax=\"name\" xml:space=\"preserve\">{0}</job-account-id>";

				/// <summary>"@PJL XCPT \t\t<job-account-group-id syntax=\"name\" xml:space=\"preserve\">{0}</job-account-group-id>"</summary>
				public const string XcptJobAccountGroupIdLine = "@PJL XCPT \t\t<job-account-group-id syntax=\"name\" xml:space=\"preserve\">{0}</job-account-group-id>";

				/// <summary>"@PJL XCPT \t\t<job-account-general-id syntax=\"name\" xml:space=\"preserve\">{0}</job-account-general-id>"</summary>
				public const string XcptJobAccountGeneralIdLine = "@PJL XCPT \t\t<job-account-general-id syntax=\"name\" xml:space=\"preserve\">{0}</job-account-general-id>";
			}
		}

		/// <summary>
		/// Keys sharing the "spoolconvert." prefix. Each Add key mirrors a Remove key of the same
		/// name, and the two values differ only in "add" versus "remove" after the prefix.
		/// </summary>
		public static class Convert
		{
			// Remove
			//--------
			public const string RemovePLanesInUse = "spoolconvert.removeplanesinuse";
			public const string RemoveGrayscale = "spoolconvert.removegrayscale";
			public const string RemoveDriverColorSelect = "spoolconvert.removedrivercolorselect"; // group: Color
			public const string RemoveMlt2Color = "spoolconvert.removemlt2color"; // group: Color
			public const string RemoveKColorMode = "spoolconvert.removelkcolormode";
			public const string RemoveCommentRendermode = "spoolconvert.removecommentrendermode";
			public const string RemoveSetRendermode = "spoolconvert.removesetrendermode";
			public const string RemoveColormodeBW = "spoolconvert.removecolormodebw";
			public const string RemovePureblack1 = "spoolconvert.removepureblack1";
			public const string RemoveRenderModelG4 = "spoolconvert.removerendermodelg4";
			public const string RemoveSrcColorConvOff = "spoolconvert.removesrccolorconv";
			public const string RemoveXcptColor = "spoolconvert.removexcptcolor";
			public const string RemoveLColorModel = "spoolconvert.removelcolormodel";

			// Add
			//-----
			public const string AddPLanesInUse = "spoolconvert.addplanesinuse";
			/// <summary>
			/// The Add block lists its 13 keys in the same order as the 13 Remove keys above, so
			/// entry N of one block pairs with entry N of the other.
			/// </summary>
			public const string AddGrayscale = "spoolconvert.addgrayscale";
			public const string AddDriverColorSelect = "spoolconvert.adddrivercolorselect"; // group: Color
			public const string AddMlt2Color = "spoolconvert.addmlt2color"; // group: Color
			public const string AddKColorMode = "spoolconvert.addlkcolormode";
			public const string AddCommentRendermode = "spoolconvert.addcommentrendermode";
			public const string AddSetRendermode = "spoolconvert.addsetrendermode";
			public const string AddColormodeBW = "spoolconvert.addcolormodebw";
			public const string AddPureblack1 = "spoolconvert.addpureblack1";
			public const string AddRenderModelG4 = "spoolconvert.addrendermodelg4";
			public const string AddSrcColorConvOff = "spoolconvert.addsrccolorconv";
			public const string AddXcptColor = "spoolconvert.addxcptcolor";
			public const string AddLColorModel = "spoolconvert.addlcolormodel";
		}

		/// <summary>
		/// Four "fact." keys: two about duplex and copies information, and two about page stack
		/// offsets at page begin and page end.
		/// </summary>
		public static class PCLXLProfileTokens
		{
			public const string HasPCLXLDuplexInfo = "fact.HasPCL-XLDuplexInfos";
			public const string HasPCLXLCopiesInfo = "fact.HasPCL-XLCopiesInfos";
			public const string BeginPageStackOffsets = "fact.PCL-XLBeginPageStackOffsets";
			public const string EndPageStackOffsets = "fact.PCL-XLEndPageStackOffsets";
		}

		/// <summary>
		/// "fact." keys for PJL content. After the first few, most values are "fact." followed by
		/// an upper-case command and variable, for example SetDuplex maps to "fact.SETDUPLEX".
		/// </summary>
		public static class PJLProfileTokens
		{
			public const string CanBeEpson = "fact.CanBeEpson";
			public const string CanBeLexmark = "fact.CanBLexmark";
			public const string FromLexmarkDriver = "fact.FromLxDriver";
			public const string CanBeHp = "fact.CanBeHP";
			public const string UniflowDuplexDTMarker = "fact.COMMENTDT";
			public const string UniflowDuplexDNTMarker = "fact.COMMENTDNT";

			public const string PJLHeaderEnd = "fact.PJL_HEADER_END";
			public const string PJLEnterLanguage = "fact.ENTERLANGUAGE";

			public const string SetLColorModel = "fact.SETLCOLORMODEL";
			public const string SetRenderMode = "fact.SETRENDERMODE";
			public const string SetPlanesInuse = "fact.SETPLANESINUSE";
			public const string DminfoAsciihex = "fact.DMINFOASCIIHEX";
			public const string SetGrayscale = "fact.SETGRAYSCALE";
			public const string SetDriverColorSelect = "fact.SETDRIVERCOLORSELECT";
			public const string SetMlt2Color = "fact.SETMLT2COLOR";
			public const string SetDuplex = "fact.SETDUPLEX";
			public const string SetQty = "fact.SETQTY";
			public const string SetKColorMode = "fact.SETKCOLORMODE";
			/// <summary>
			/// The COMMENT keys sit beside the SET keys. CommentCBC, CommentCBM and CommentCBY
			/// differ only in their final letter.
			/// </summary>
			public const string CommentColorMode = "fact.COMMENTCOLORMODE";
			public const string SetBinding = "fact.SETBINDING";
			public const string CommentRenderMode = "fact.COMMENTRENDERMODE";
			public const string CommentCBC = "fact.COMMENTCBC";
			public const string CommentCBM = "fact.COMMENTCBM";
			public const string CommentCBY = "fact.COMMENTCBY";
			public const string CommentDsscDuplex = "fact.COMMENTDSSCDUPLEX";
			public const string SetCopies = "fact.SETCOPIES";
			public const string SetColorMode = "fact.SETCOLORMODE";
			public const string SetPureBlack = "fact.SETPUREBLACK";
			public const string SetRenderModel = "fact.SETRENDERMODEL";
			public const string SetSrcColorConv = "fact.SETSRCCOLORCONV";
			public const string SetSourceProfile = "fact.SETSOURCEPROFILE";
			public const string SetOutputProfile = "fact.SETOUTPUPPROFILE";
			public const string SetColorAdapt = "fact.SETCOLORADAPT";
			public const string XcptColorEffects = "fact.XCPTCOLOR-EFFECTS";
			public const string XcptSides = "fact.XCPTSIDES";
			public const string XcptCopies = "fact.XCPTCOPIES";

			//CopyPrivateProfile()
			public const string SetPcName = "fact.SETPCNAME";
			/// <summary>
			/// Each key ending in W directly follows its counterpart without W, as SETPCNAME and
			/// SETPCNAMEW do. ValueTokens holds line templates for both forms of ACCOUNTLOGIN and
			/// ACCOUNTPASSWORD.
			/// </summary>
			public const string SetPcNameW = "fact.SETPCNAMEW";
			public const string SetJobName = "fact.SETJOBNAME";
			public const string SetJobNameW = "fact.SETJOBNAMEW";
			public const string SetPcLoginId = "fact.SETPCLOGINID";
			public const string SetPcLoginIdW = "fact.SETPCLOGINIDW";
			public const string SetSpoolTime = "fact.SETSPOOLTIME";
			public const string SetAccountLogin = "fact.SETACCOUNTLOGIN";
			public const string SetAccountLoginW = "fact.SETACCOUNTLOGINW";
			public const string SetAccountPassword = "fact.SETACCOUNTPASSWORD";
			public const string SetAccountPasswordW = "fact.SETACCOUNTPASSWORDW";
			public const string SetUserName = "fact.SETUSERNAME";
			public const string SetUserNameW = "fact.SETUSERNAMEW";

			//CopyPrivateFunctionnalityExtensibilityProfile()
			public const string XcptJobAccountingUserId = "fact.XCPTJOB-ACCOUNTING-USER-ID";
			public const string XcptJobSaveDispositionStart = "fact.XCPTJOB-SAVE-DISPOSITIONSTART";
			public const string XcptJobTemplateAttributesEnd = "fact.XCPTJOB-TEMPLATE-ATTRIBUTESEND";
			public const string XcptJobOriginatingUserName = "fact.XCPTJOB-ORIGINATING-USER-NAME";
			public const string XcptRequestingUserName = "fact.XCPTREQUESTING-USER-NAME";
			public const string NeedSharpAccountLogin = "fact.NEEDSHARPACCOUNTLOGIN";
			public const string XcptJobAccountId = "fact.XCPTJOBACCOUNTID";
			public const string XcptJobAccountGroupId = "fact.XCPTJOBACCOUNTGROUPID";
			public const string XcptJobAccountGeneralId = "fact.XCPTJOBACCOUNTGENERALID";
		}

		/// <summary>
		/// Each value is "spooledition." followed by the constant's name in lower case, for example
		/// NbCopies maps to "spooledition.nbcopies".
		/// </summary>
		public static class ParamTokens
		{
			public const string NbCopies = "spooledition.nbcopies";
			public const string LastPageBlank = "spooledition.lastpageblank";
			public const string PagesToDelete = "spooledition.pagestodelete";
			public const string ComputerName = "spooledition.computername";
			public const string JobName = "spooledition.jobname";
			public const string UserName = "spooledition.username";
			public const string Password = "spooledition.password";
			public const string JobToken = "spooledition.jobtoken";
			public const string BillingCode = "spooledition.billingcode";
			public const string OutSpoolFormat = "spooledition.outspoolformat";
			public const string JobIsColor = "spooledition.jobiscolor";
			public const string JobPlexingMode = "spooledition.jobplexingmode";
		}

		/// <summary>
		/// Holds the single "ignore." rule key.
		/// </summary>
		public static class RuleKeys
		{
			// * entier(e)
			// * donnée à l'insert du CMD !S
			public const string DeletedPagesOffsets = "ignore.deletedpagesoffsets";
		}

	}
}
