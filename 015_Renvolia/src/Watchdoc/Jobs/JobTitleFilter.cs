/*
 * Derives a display title and a JobType for a print job from the raw title sent by the printer
 * driver and from the name of the spooling application, and converts between JobType and short
 * keyword strings. Filter(Job) wraps the string overload, which runs a fixed cascade. First it
 * masks control characters. It then consults three lists fetched from ListManager (custom titles,
 * applications, titles) in that order, and finally tries hard-coded application and title
 * patterns. The first match returns both the reworked title and the type, and Filter(Job) stores
 * that type on the job as a keyword that JobTypeFromKeyword maps back. A separate group of methods
 * hides a transformed title inside an ordinary-looking title, and later extracts it and checks it
 * against an FNV-1 hash.
 */
using System;
using System.Text.RegularExpressions;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Text;
using Renvolia.Web;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Jobs
{

	/// <summary>Tente de "deviner" le nom du document, et du type en fonction du nom du programme spoleur, et du titre brut du document </summary>
	public static class JobTitleFilter
	{
		#region Lists ...

		/// <summary>Expression régulière des titres spécifiques définis par l'utilisateur</summary>
		internal const string CustomRxId = "jobtype-custom";
		/// <summary>Expression régulière des applications qui déclenchent ce type de job</summary>
		internal const string ApplicationRxId = "jobtype-application";
		/// <summary>Expression régulière des titres qui déclenchent ce type de job</summary>
		internal const string TitleRxId = "jobtype-title";

		#endregion

		/// <summary>
		/// Maps each JobType to the short keyword stored on Job.Type. The keyword is not always the
		/// member name: Documentation becomes "pdf" and Spreadsheet becomes "excel". Every keyword
		/// returned here is accepted by JobTypeFromKeyword and maps back to the same member, so the
		/// pair round-trips. A value outside the listed members falls to "unknown".
		/// </summary>
		public static string JobTypeToKeyword(JobType type)
		{
			switch(type)
			{
				case JobType.Unknown : return "unknown";
				case JobType.Custom  : return "custom";
				case JobType.Special : return "special";
				case JobType.UserDefined1: return "userdef1";
				case JobType.UserDefined2: return "userdef2";
				case JobType.UserDefined3: return "userdef3";
				case JobType.UserDefined4: return "userdef4";
				case JobType.UserDefined5: return "userdef5";
				case JobType.Email   : return "email";
				case JobType.Web     : return "web";
				case JobType.Text     : return "txt";
				case JobType.Documentation     : return "pdf";
				case JobType.WordProcessor    : return "word";
				case JobType.Presentation     : return "ppt";
				case JobType.Reporting  : return "report";
				case JobType.Spreadsheet   : return "excel";
				case JobType.Image   : return "image";
				case JobType.Fax     : return "fax";
				case JobType.Copy    : return "copy";
				case JobType.Scan    : return "scan";
				case JobType.SeparationPage     : return "sep";
				default                     : return "unknown";
			}
		}

		/// <summary>
		/// Inverse of JobTypeToKeyword. Matching is exact and case-sensitive, so "PDF" or " pdf"
		/// reach the default branch and give Unknown. A null string does the same, because a C#
		/// switch on string sends null to default.
		/// </summary>
		public static JobType JobTypeFromKeyword(string type)
		{
			switch(type)
			{
				case "unknown"  : return JobType.Unknown;
				case "custom"   : return JobType.Custom;
				case "special"  : return JobType.Special;
				case "userdef1" : return JobType.UserDefined1;
				case "userdef2" : return JobType.UserDefined2;
				case "userdef3" : return JobType.UserDefined3;
				case "userdef4" : return JobType.UserDefined4;
				case "userdef5" : return JobType.UserDefined5;
				case "email"    : return JobType.Email;
				case "web"      : return JobType.Web;
				case "txt"      : return JobType.Text;
				case "pdf"      : return JobType.Documentation;
				case "word"     : return JobType.WordProcessor;
				case "ppt"      : return JobType.Presentation;
				case "report"   : return JobType.Reporting;
				case "excel"    : return JobType.Spreadsheet;
				case "image"    : return JobType.Image;
				case "fax"      : return JobType.Fax;
				case "copy"     : return JobType.Copy;
				case "scan"     : return JobType.Scan;
				case "sep"      : return JobType.SeparationPage;
				default         : return JobType.Unknown;
			}
		}

		/// <summary>Vérifie si le titre est un titre innatendu (blabla)</summary>
		/// <param name="title">Titre du document</param>
		public static bool IsLegitTitle(string title)
		{
			// Null, empty and whitespace-only titles are rejected before trimming, so the Trim
			// below never sees null.
			if (String.IsNullOrWhiteSpace(title)) return false;

			// Trimming and lower-casing first lets the placeholder tests ignore case and
			// surrounding spaces: " Unknown " and "UNKNOWN" both return false, and so does " ? ".
			title = title.Trim().ToLowerInvariant();
			if (title == "?") return false;
			if (title == "-") return false;

			if (title == "unknown") return false;

			return true;
		}

		/// <summary>Essayes de "deviner" le titre "propre" du document, à partir du titre envoyé par le pilote d'imprimante</summary>
		public static string Filter(Job job)
		{
			// job must not be null, but its Document may be; the application is then passed as
			// null and the string overload skips every application test.
			Contract.NotNull(job, nameof(job));
			JobType type;
			var result = Filter(job.Title, job.Document?.Application, out type);
			// Job.Type receives the keyword string rather than the enum, so code reading it back
			// must go through JobTypeFromKeyword.
			job.Type = JobTypeToKeyword(type);
			return result;
		}

		/// <summary>Essayes de "deviner" le titre "propre" du document, à partir du titre envoyé par le pilote d'imprimante</summary>
		public static string Filter(string title, string application, out JobType type)
		{
			// A null or empty title returns early with Unknown, and the application name stands in
			// for the title, or "No name" when that is empty as well. A whitespace-only title is
			// not empty and goes through the whole cascade.
			if (String.IsNullOrEmpty(title))
			{ // Timeout, ou pas de titre
				type = JobType.Unknown;
				return String.IsNullOrEmpty(application) ? "No name" : application;
			}

			// 1) on commence par faire un nettoyage des caractères dégueux (non-imprimables, et autres)

			int len = title.Length;
			// Every character below 32 (the C0 control range, tab and newline included) becomes
			// '?', so neither the pattern tests nor the returned title carry control characters. A
			// new string is built only when at least one replacement happened.
			var chars = title.ToCharArray();
			bool modified = false;
			for(int i = 0; i < len; i++)
			{
				if (chars[i] < 32)
				{
					chars[i] = '?';
					modified = true;
				}
			}
			if (modified) title = new string(chars);

			// 2) on regarde si le titre est dans la liste des titres custom
			var rx = ListManager.Get(CustomRxId);
			// A match in the custom-title list overrides every later rule: the title is returned
			// unchanged as Custom. When ListManager.Get returns null, the step is skipped.
			if (rx != null && rx.IsMatch(title))
			{ // titre custom
				type = JobType.Custom;
				return title;
			}

			// 3) on regarde si l'application est dans la liste des applications
			if (!String.IsNullOrEmpty(application))
			{
				// Step 3 runs only with a non-empty application name. The match value from the
				// application list goes through Enum.TryParse, which accepts JobType member names
				// or numbers, ignoring case. A list entry must therefore produce names such as
				// "Spreadsheet", not keywords such as "excel". If parsing fails, control falls
				// through to the built-in application tests.
				rx = ListManager.Get(ApplicationRxId);
				if (rx != null)
				{
					var m = rx.Find(application);
					if (m.IsMatch && m.Value != null && Enum.TryParse<JobType>(m.Value, ignoreCase: true, out type))
					{
						return title;
					}
				}

				// deviner d'après quelques noms d'applis connus
				if (String.Equals(application, "firefox.exe", StringComparison.OrdinalIgnoreCase) || application.IndexOf("firefox", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // Firefox
					// These application tests mostly use case-insensitive substring search, so a
					// full path or a name with extra text still matches. The first test that
					// matches decides the result. Some branches prefix the title with an
					// application label; others return it unchanged.
					type = JobType.Web;
					return title;
				}
				if (application.IndexOf("openoffice.org", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // OpenOffice.Org
					type = JobType.WordProcessor;
					return "OOo - " + title;
				}
				if (application.IndexOf("thunderbird", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // Mozilla Thunderbird
					type = JobType.Email;
					return "Thunderbird - " + title;
				}
				if (String.Equals(application, "safari.exe", StringComparison.OrdinalIgnoreCase) || application.IndexOf("safari", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // Safari
					type = JobType.Web;
					return "Safari - " + title;
				}
				if (String.Equals(application, "chrome.exe", StringComparison.OrdinalIgnoreCase) || application.IndexOf("chrome", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // Google Chrome
					type = JobType.Web;
					return "Chrome - " + title;
				}
				if (application.IndexOf("photoshop", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // Adobe Photoshop
					type = JobType.Image;
					return "Photoshop - " + title;
				}
				// Two exact executable names are compared whole here, while the third test looks
				// for a folder fragment written with an escaped backslash, so it matches
				// installation paths.
				if (String.Equals(application, "acrord32.exe", StringComparison.OrdinalIgnoreCase) || String.Equals(application, "acrord64.exe", StringComparison.OrdinalIgnoreCase) || application.IndexOf("Adobe\\Reader", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					type = JobType.Documentation;
					return title;
				}
				if (String.Equals(application, "outlook.exe", StringComparison.OrdinalIgnoreCase) || String.Equals(application, "msimn.exe", StringComparison.OrdinalIgnoreCase) || application.IndexOf("outlook", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // Outlook
					type = JobType.Email;
					return "Outlook - " + title;
				}
				if (String.Equals(application, "notes.exe", StringComparison.OrdinalIgnoreCase) || String.Equals(application, "nlnotes.exe", StringComparison.OrdinalIgnoreCase) || application.IndexOf("lotus\\notes", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // Lotus Notes
					type = JobType.Email;
					return "Lotus Notes - " + title;
				}
				if (application.IndexOf("sap r/3", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // SAP R/3
					type = JobType.Custom;
					return "SAP R/3 - " + title;
				}
				if (application.IndexOf("foxitreader", StringComparison.OrdinalIgnoreCase) >= 0 || application.IndexOf("cutepdf", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // PDF's?
					type = JobType.Documentation;
					return title;
				}

				// type personnalisé
				if (application.StartsWith("mail: ", StringComparison.Ordinal))
				{
					// The "mail: " test is ordinal and case-sensitive, unlike the substring tests
					// around it, so an application named "Mail: x" does not match.
					type = JobType.Email;
					return "Mail - " + title;
				}

				if (application.IndexOf("photowiz", StringComparison.OrdinalIgnoreCase) >= 0 || application.IndexOf("paintdotnet", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				if (application.IndexOf("notepad", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					type = JobType.Text;
					return title;
				}
				if (application.IndexOf("wordpad", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					type = JobType.WordProcessor;
					return title;
				}
			}

			// 4) on regarde si le titre est dans la liste de mots-clés identifiés par l'imprimeur
			rx = ListManager.Get(TitleRxId);
			// Step 4 runs for every title not yet classified, with or without an application. A
			// non-empty match value is parsed as in step 3, but the title is returned even when
			// parsing fails; TryParse then leaves type at the zero value of JobType.
			if (rx != null)
			{
				var m = rx.Find(title);
				if (m.IsMatch && !String.IsNullOrEmpty(m.Value))
				{
					Enum.TryParse(m.Value, true, out type);
					return title;
				}
			}

			// From here type starts as Unknown, so a title that reaches the final fall-through
			// reports Unknown. An exception caught below keeps whatever type was assigned before
			// it was thrown.
			type = JobType.Unknown;

			// 5) on essaye de deviner le type
			try
			{ // peut échouer si les index utilisés buggent...

				// Every pattern test runs on the lower-cased copy, while the returned pieces are
				// cut from title so they keep their original casing. Both strings must be changed
				// together, or indexes found in low would no longer line up with title.
				string low = title.ToLowerInvariant();

				// "mhtml:" is six characters, so both strings drop their first six. A title
				// "mhtml:report.htm" continues as "report.htm" and is later typed Web by the .htm
				// test.
				if (low.StartsWith("mhtml:", StringComparison.Ordinal))
				{ // enlever le "mhtml:"
					title = title.Substring(6);
					low = low.Substring(6);
				}
				if (low.StartsWith("file://", StringComparison.Ordinal))
				{ // jobs IE "file://\\serveur\...", ou "file://d:\..."
					title = UrlEncoding.Decode(title.Substring(7));
					low = title.ToLowerInvariant();
				}

				#region Fax titles ...

				// "fax " is four characters, so "Fax Paris" becomes "Fax - Paris". Only the prefix
				// is replaced; the destination text is kept.
				if (low.StartsWith("fax ", StringComparison.Ordinal))
				{ // MFC_FaxDriver: "Fax - Destination"
					type = JobType.Fax;
					return "Fax - " + title.Substring(4);
				}

				#endregion

				#region Bureautique ...

				// "microsoft word - " and its underscore variant are 17 characters long, so
				// Substring(17) keeps only the document name: "Microsoft Word - Budget.docx"
				// becomes "Budget.docx". From here the tests form one long else-if chain, and its
				// order decides which pattern wins.
				if (low.StartsWith("microsoft word - ", StringComparison.Ordinal))
				{ // documents office classiques
					type = JobType.WordProcessor;
					return title.Substring(17);
				}
				else if (low.StartsWith("microsoft word _ ", StringComparison.Ordinal))
				{ // idem
					type = JobType.WordProcessor;
					return title.Substring(17);
				}
				else if (low.EndsWith(".doc", StringComparison.Ordinal))
				{ // idem (enregistré par Acrobat Writer)
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.EndsWith(".docx", StringComparison.Ordinal))
				{ // fichier word 2007+
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.EndsWith(".rtf", StringComparison.Ordinal))
				{ // rtf
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.EndsWith(".mpp", StringComparison.Ordinal))
				{ // MS Project
					type = JobType.Custom;
					return title;
				}
				else if (low.StartsWith("microsoft office project - ", StringComparison.Ordinal))
				{ // MS Project Office
					type = JobType.Custom;
					return title;
				}
				else if (low.StartsWith("microsoft project - ", StringComparison.Ordinal))
				{ // MS Project Word
					type = JobType.Custom;
					return title;
				}
				else if (low.StartsWith("microsoft project _ ", StringComparison.Ordinal))
				{ // MS Project Word
					type = JobType.Custom;
					return title;
				}
				else if (low.EndsWith(".imr", StringComparison.Ordinal))
				{ // RedReport
					// Report extensions get a "Report - " prefix, while the file name itself is
					// kept whole.
					type = JobType.Reporting;
					return "Report - " + title;
				}
				else if (low.EndsWith(".rpt", StringComparison.Ordinal))
				{ // Business Objects ? (XP mais Vista?)
					type = JobType.Reporting;
					return "Report - " + title;
				}
				else if (low.EndsWith(".rep", StringComparison.Ordinal))
				{ // Magnitude?
					type = JobType.Reporting;
					return "Report - " + title;
				}
				else if (low.IndexOf("crystal reports ", StringComparison.Ordinal) >= 0)
				{ // Crystal Report (XP)
					type = JobType.Reporting;
					return "Report - " + title;
				}
				else if (low.EndsWith(".qxd", StringComparison.Ordinal))
				{ // enregistré depuis QuarkXpress?
					type = JobType.WordProcessor;
					return "Quark XPress - " + title;
				}
				else if (low.EndsWith(".qxp", StringComparison.Ordinal))
				{ // idem
					type = JobType.WordProcessor;
					return "Quark XPress - " + title;
				}
				else if (low.StartsWith("evolan report ", StringComparison.Ordinal))
				{ // cash-flow?
					type = JobType.Reporting;
					return title;
				}
				else if (low.EndsWith(".qrp", StringComparison.Ordinal))
				{ // Qlik View .qlb/.qlikview ?
					type = JobType.Reporting;
					return "Report - " + title;
				}
				else if (low.StartsWith("business objects ", StringComparison.Ordinal))
				{ // Business Objects XI ?
					type = JobType.Reporting;
					return title;
				}
				else if (low.EndsWith(".pub", StringComparison.Ordinal))
				{ // Microsoft Publisher
					type = JobType.WordProcessor;
					return "Publisher - " + title;
				}
				else if (low.StartsWith("microsoft powerpoint - ", StringComparison.Ordinal))
				{ // presentations
					// 23 is the length of "microsoft powerpoint - " and of the underscore form, so
					// only the file name remains.
					type = JobType.Presentation;
					return title.Substring(23);
				}
				else if (low.StartsWith("microsoft powerpoint _ ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Presentation;
					return title.Substring(23);
				}
				else if (low.EndsWith(".ppt", StringComparison.Ordinal))
				{ // idem (enregistré par Acrobat Writer)
					type = JobType.Presentation;
					return title;
				}
				else if (low.EndsWith(".pps", StringComparison.Ordinal))
				{ // diaporamas
					type = JobType.Presentation;
					return title;
				}
				else if (low.EndsWith(".pptx", StringComparison.Ordinal))
				{ // fichier PowerPoint 2007+
					type = JobType.Presentation;
					return title;
				}
				else if (low.EndsWith(".pptm", StringComparison.Ordinal))
				{ // présentation Power Point 2007+
					type = JobType.Presentation;
					return title;
				}
				else if (low.StartsWith("microsoft outlook - ", StringComparison.Ordinal))
				{ // e-mails
					// 20 is the length of "microsoft outlook - ", so the subject after it is kept
					// and labelled "E-Mail - ".
					type = JobType.Email;
					return "E-Mail - " + title.Substring(20);
				}
				else if (low.StartsWith("microsoft outlook _ ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Email;
					return "E-Mail - " + title.Substring(20);
				}
				else if (low.StartsWith("microsoft office outlook - ", StringComparison.Ordinal))
				{ // e-mails
					type = JobType.Email;
					// 27 is the length of "microsoft office outlook - ".
					return "E-Mail - " + title.Substring(27);
				}
				else if (low.StartsWith("outbind://", StringComparison.Ordinal))
				{ // MSFax_UA
					type = JobType.Email;
					return "E-Mail - " + title.Substring(10);
				}
				else if (low.StartsWith("outbind:~~", StringComparison.Ordinal))
				{ // MSFax_UA
					type = JobType.Email;
					return "E-Mail - " + title.Substring(10);
				}
				else if (low.StartsWith("outlook://", StringComparison.Ordinal))
				{
					type = JobType.Email;
					return "E-Mail - " + UrlEncoding.Decode(title.Substring(10));
				}
				else if (low.StartsWith("mid://", StringComparison.Ordinal))
				{
					type = JobType.Email;
					return "E-Mail - Outlook Express - " + UrlEncoding.Decode(title.Substring(6));
				}
				else if (low.StartsWith("mid:~~", StringComparison.Ordinal))
				{ // "mid:~~64abu2~~36esee433olijlit5k5slbo5d64r34t~~2$222~~_27__27_Re:_long.eml.htm"
					type = JobType.Email;
					return "E-Mail - Outlook Express - " + UrlEncoding.Decode(title.Substring(6));
				}
				else if (low.EndsWith(".xls", StringComparison.Ordinal))
				{ // feuilles de calculs
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".xl", StringComparison.Ordinal))
				{ // id (?)
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".xlsx", StringComparison.Ordinal))
				{ // classeur Excel 2007+
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".xlsb", StringComparison.Ordinal))
				{ // classeur Excel 2007+ binaire
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".xlt", StringComparison.Ordinal))
				{ // Modèle Excel 2007
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".xltx", StringComparison.Ordinal))
				{ // Modèle Excel 2007
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".csv", StringComparison.Ordinal))
				{ // fichiers séparés par virgule (ouvert par Excel?)
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".wk4", StringComparison.Ordinal))
				{ // fichiers Works/Lotus 1-2-3 ?
					type = JobType.Spreadsheet;
					return "Lotus 1-2-3 - " + title;
				}
				else if (low.EndsWith(".xlsm", StringComparison.Ordinal))
				{ // classeur excel 2007+ avec macros
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".slk", StringComparison.Ordinal))
				{ // enregistré par Excel ?
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".vsd", StringComparison.Ordinal))
				{ // dessin MS Visio
					type = JobType.Image;
					return title;
				}
				else if (low.StartsWith("visio ", StringComparison.Ordinal))
				{ // Visio en preview
					type = JobType.Image;
					return title;
				}
				else if (low.IndexOf(".doc [", StringComparison.Ordinal) >= 0)
				{ // Found in "fileprnt"
					// Titles holding an extension followed by " [" are matched anywhere in the
					// string, not only at its end.
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.IndexOf(".xls [", StringComparison.Ordinal) >= 0)
				{ // "
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.IndexOf(".ppt [", StringComparison.Ordinal) >= 0)
				{ // "
					type = JobType.Presentation;
					return title;
				}
				// titres tronqués? les caractères '?' et '*' sont issus d'une troncature par l'imprimante à cause de caractères accentués!
				else if (low.IndexOf(".xls?", StringComparison.Ordinal) >= 0)
				{ // titres tronqués ?
					// These look for an extension followed directly by '?'. That also catches
					// titles whose control characters were turned into '?' in step 1, such as a
					// name ending ".xls" and a newline.
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.IndexOf(".doc?", StringComparison.Ordinal) >= 0)
				{ // titres tronqués ?
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.IndexOf(".ppd?", StringComparison.Ordinal) >= 0)
				{ // titres tronqués ?
					type = JobType.Presentation;
					return title;
				}

				#endregion

				#region OpenOffice ...

				else if (low.EndsWith(".sxw", StringComparison.Ordinal))
				{ // OpenOffice Writer (OOo 1.0-3.0)
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.EndsWith(".odt", StringComparison.Ordinal))
				{ // OpenOffice Writer (OOo 3.1)
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.EndsWith(".sxd", StringComparison.Ordinal))
				{ // OpenOffice Draw (OOo 1.0-3.0)
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".odg", StringComparison.Ordinal))
				{ // OpenOffice Draw (OOo 3.1)
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".sxc", StringComparison.Ordinal))
				{ // OpenOffice Calc (OOo 1.0-3.0)
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".ods", StringComparison.Ordinal))
				{ // OpenOffice Calc (OOo 3.1)
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".ots", StringComparison.Ordinal))
				{ // OpenOffice Calc Template (OOo 3.1)
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.EndsWith(".sxi", StringComparison.Ordinal))
				{ // OpenOffice Impress (OOo 1.0-3.0)
					type = JobType.Presentation;
					return title;
				}
				else if (low.EndsWith(".odp", StringComparison.Ordinal))
				{ // OpenOffice Impress (OOo 3.1)
					type = JobType.Presentation;
					return title;
				}
				else if (low.EndsWith(".otp", StringComparison.Ordinal))
				{ // OpenOffice Impress Template (OOo 3.1)
					type = JobType.Presentation;
					return title;
				}
				else if (low.EndsWith(".odb", StringComparison.Ordinal))
				{ // OpenOffice Base (OOo 3.1)
					type = JobType.Reporting;
					return title;
				}

				#endregion

				#region Executable de Suite Bureautique

				// A new if chain starts here, comparing the application name as a whole. It
				// matches a bare executable name but not a path. Because static String.Equals is
				// used, a null application just fails every test. It is only reached after every
				// title test above has failed.
				if (String.Equals(application, "winword.exe", StringComparison.OrdinalIgnoreCase))
				{ // Microsoft Word (Office 2003+)
					type = JobType.WordProcessor;
					return title;
				}
				else if (String.Equals(application, "excel.exe", StringComparison.OrdinalIgnoreCase))
				{ // Microsoft Excel (Office 2003+)
					type = JobType.Spreadsheet;
					return title;
				}
				else if (String.Equals(application, "powerpnt.exe", StringComparison.OrdinalIgnoreCase))
				{ // Microsoft PowerPoint (Office 2003+)
					type = JobType.Presentation;
					return title;
				}
				else if (String.Equals(application, "visio.exe", StringComparison.OrdinalIgnoreCase))
				{ // Microsoft Visio (Office 2003+)
					type = JobType.Image;
					return title;
				}
				else if (String.Equals(application, "winproj.exe", StringComparison.OrdinalIgnoreCase))
				{ // Microsoft Project (Office 2003+)
					type = JobType.Custom;
					return title;
				}

				#endregion

				#region PDF ...

				else if (low.EndsWith(".pdf", StringComparison.Ordinal))
				{ // champs vide, ou undefined: impression PDF Acrobat Writer?

					// fichier télé-déclaration ELISE?
					if (low.IndexOf("\\appdata\\", StringComparison.Ordinal) > 0 && (low.IndexOf("\\users\\", StringComparison.Ordinal) > 0 || low.IndexOf("documents and settings", StringComparison.Ordinal) > 0))
					{
						// A .pdf title under a per-user application-data folder that also contains
						// "\elise" is classed as Email. Only the file name after the last
						// backslash is kept, so a path ending "\elise\lettre.pdf" gives "ELISE -
						// Courrier - lettre.pdf".
						if (low.IndexOf("\\elise", StringComparison.Ordinal) > 0)
						{
							type = JobType.Email;
							return "ELISE - Courrier - " + title.Substring(title.LastIndexOf('\\') + 1);
						}
					}
					// For the URL form, the file name after the last '/' is kept.
					if (low.IndexOf("://elise/", StringComparison.Ordinal) > 0)
					{
						type = JobType.Email;
						return "ELISE - Courrier - " + title.Substring(title.LastIndexOf('/') + 1);
					}
					else if (title.Length >= 11
						&& title.StartsWith("ELISE", StringComparison.Ordinal)
						&& char.IsDigit(title[5]) && char.IsDigit(title[6])
						&& (title[7] == '[' || title[7] == '.')
						&& title.EndsWith(".PDF", StringComparison.Ordinal))
					{ // fichiers d'export en masse ELISE
						// The bulk-export form must be at least 11 characters long, start with
						// "ELISE", then two digits, then '[' or '.', and end with ".PDF" in upper
						// case. "ELISE12.PDF" is the shortest title that passes. These tests use
						// title rather than low, so case matters.
						type = JobType.Email;
						return "ELISE - Courrier - " + title;
					}
				}
				
				// This chain is separate from the one above. A .pdf title that failed the mail
				// tests, which do not always return, still lands here as Documentation.
				if (low.EndsWith(".pdf", StringComparison.Ordinal))
				{ // fichier PDF
					type = JobType.Documentation;
					return title;
				}
				else if (low.IndexOf(".pdf ", StringComparison.Ordinal) > 0)
				{ // télé-services (*.pdf/0000003,21,1)?
					// IndexOf must be greater than 0, so ".pdf " followed by more text counts only
					// when something precedes the extension.
					type = JobType.Documentation;
					return title;
				}
				else if (low == "pdf creator" || low == "pdf file")
				{
					type = JobType.Documentation;
					return title;
				}

				#endregion

				#region Raster Images ...

				// A new chain for image titles. Besides extensions, it recognises fixed captions
				// by prefix or suffix, and several branches prefix the title with a category
				// label.
				if (low.EndsWith(".jpg", StringComparison.Ordinal))
				{ // images
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".jpeg", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".jp", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".png", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".gif", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".psd", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Photoshop - " + title;
				}
				else if (low.EndsWith(".tif", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".indd", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Adobe InDesign - " + title;
				}
				else if (low.EndsWith(".ai", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Adobe Illustrator - " + title;
				}
				else if (low.EndsWith(".eps", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".svg", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.IndexOf(".bmp", StringComparison.Ordinal) > 0)
				{ // fichiers bmp ?
					// ".bmp" is searched anywhere after position 0, so text after the extension
					// does not prevent a match.
					type = JobType.Image;
					return title;
				}
				else if (low.StartsWith("acdsee", StringComparison.Ordinal))
				{
					type = JobType.Image;
					// Only a fixed label is returned here; the rest of the title is dropped.
					return "Image - ACDSee";
				}
				else if (low.StartsWith("image détourée ", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("photo pleine page", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("télécopie pleine page", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if(low.StartsWith("t-l-copie pleine page", StringComparison.Ordinal))
                {
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("tÃ©lÃ©copie pleine page", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("feuille contact", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("photos pour portefeuille", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("full page fax print", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("full page photo print", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.EndsWith(" cutout prints", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("contact sheet", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("irfanview", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Image - " + title;
				}
				else if (low.StartsWith("microsoft photo editor - ", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.StartsWith("printkey ", StringComparison.Ordinal))
				{ // mac
					type = JobType.Image;
					return "Screenshot - " + title;
				}
				else if (low.StartsWith("impr ecran", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Screenshot - " + title;
				}
				else if (low.EndsWith(" printscreen", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return "Screenshot - " + title;
				}
				else if (low.StartsWith("fax ", StringComparison.Ordinal))
				{ // supprimer le titre du fax
					type = JobType.Fax;
					return "Fax - " + title;
				}
				else if (low.StartsWith("fax.", StringComparison.Ordinal))
				{ // idem: "fax.00003.PNG"
					type = JobType.Fax;
					return "Fax - " + title;
				}
				else if (low.StartsWith("rightfax ", StringComparison.Ordinal))
				{ // idem: "Rightfax 379654328.tif"
					type = JobType.Fax;
					return "Fax - " + title;
				}
				else if (low == "picasa")
				{
					type = JobType.Image;
					return "Photo - " + title;
				}
				else if (low.StartsWith("adobe photoshop album ", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}

				#endregion

				#region E-Mail ...

				else if (low.IndexOf("omnipage pro", StringComparison.Ordinal) >= 0)
				{ // Scanner avec OCR
					type = JobType.Email;
					// The whole title is replaced by a fixed label, and the type chosen is Email.
					return "Omnipage Pro - OCR";
				}
				else if (low.EndsWith(".mdi", StringComparison.Ordinal))
				{ // e-mail MS ?
					type = JobType.Email;
					return "Courrier - " + title;
				}
				else if (low.StartsWith("memo : ", StringComparison.Ordinal))
				{ // mémos Lotus Notes  /  IBM Lotus iNotes?
					type = JobType.Email;
					return "Lotus Notes - " + title;
				}
				else if (low == "new memo")
				{ // nouveaux mémos Lotus Notes
					type = JobType.Email;
					return "Lotus Notes - " + title;
				}
				else if (low.EndsWith(" - inbox", StringComparison.Ordinal))
				{ // emails Lotus Notes
					type = JobType.Email;
					return "Lotus Notes - " + title;
				}
				else if (low.EndsWith(" - sent", StringComparison.Ordinal))
				{ // emails Lotus Notes
					type = JobType.Email;
					return "Lotus Notes - " + title;
				}
				else if (low.EndsWith(" - envoyés", StringComparison.Ordinal))
				{ // transferts Lotus Notes
					type = JobType.Email;
					return "Lotus Notes - " + title;
				}
				else if (low.StartsWith("re: ", StringComparison.Ordinal))
				{ // réponses e-mail
					type = JobType.Email;
					// The reply and forward prefixes are tested both with and without a space
					// before the colon, and with the localized forms. Each match gets the "EMail -
					// " label.
					return "EMail - " + title;
				}
				else if (low.StartsWith("re : ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.StartsWith("tr: ", StringComparison.Ordinal))
				{ //idem
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.StartsWith("tr : ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.StartsWith("réf. : ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.StartsWith("réf.: ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.StartsWith("fwd: ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.StartsWith("[fwd: ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.StartsWith("fw: ", StringComparison.Ordinal))
				{ // idem
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.StartsWith("nouveau mémo", StringComparison.Ordinal))
				{ // e-mail français?
					type = JobType.Email;
					return "EMail - " + title;
				}
				else if (low.IndexOf(".mail.caramail.lycos.", StringComparison.Ordinal) >= 0)
				{ // Lycos Mail
					type = JobType.Email;
					// The webmail hosts are found as substrings of URL titles. They sit in this
					// chain before the generic http branch below, so these URLs are typed Email
					// rather than Web.
					return "WebMail - " + title;
				}
				else if (low.IndexOf("gmail.google.com/gmail", StringComparison.Ordinal) >= 0)
				{ // Gmail
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.IndexOf("mail.google.com/mail", StringComparison.Ordinal) >= 0)
				{ // Gmail (2012)
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.StartsWith("gmail - ", StringComparison.Ordinal))
				{ // impression d'un message
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low == "flashmail")
				{ // Wanadoo ?
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.StartsWith("msn hotmail ", StringComparison.Ordinal))
				{ // Hotmail ?
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low == "impression d'un message")
				{ // Hotmail ?
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.IndexOf(".hotmail.msn.com/", StringComparison.Ordinal) >= 0)
				{ // Prgm qui écrit dans l'URL ? 
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.IndexOf(".voila.fr/webmail/", StringComparison.Ordinal) >= 0)
				{ // Voila!
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.IndexOf(".laposte.net/cgi-bin/webmail", StringComparison.Ordinal) >= 0)
				{ // La Poste!
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.IndexOf(".ovh.net/squirrelmail/", StringComparison.Ordinal) >= 0)
				{ // OVH SquirrelMail
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.IndexOf(".ovh.net/horde/", StringComparison.Ordinal) >= 0)
				{ // OVH Horde (puis Roundcube en Sept 2013)
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.IndexOf("webmail.tiscali.fr/cgi-bin/webmail", StringComparison.Ordinal) >= 0)
				{ // Tiscali!
					type = JobType.Email;
					return "WebMail - " + title;
				}
				else if (low.StartsWith("mailbox:/", StringComparison.Ordinal))
				{ // omg WTF!
					type = JobType.Email;
					return title;
				}
				else if (low == "mémo")
				{ // mémo outlook?!
					type = JobType.Email;
					return "Outlook - " + title;
				}

				#endregion

				#region HTTP + FTP (navigateurs)

				else if (low.EndsWith(".htm", StringComparison.Ordinal) || low.EndsWith(".html", StringComparison.Ordinal))
				{ // "blah.php - mozilla" ? ou "http://..."
					// This suffix test comes before the generic http branch, so a URL ending in
					// .html returns the whole title, scheme included.
					type = JobType.Web;
					return title;
				}
				else if (low.EndsWith(".xml", StringComparison.Ordinal) || low.EndsWith(".xsl", StringComparison.Ordinal) || low.EndsWith(".xslt", StringComparison.Ordinal))
				{ // impression d'un document XML/XSL en mode texte brut
					type = JobType.Web;
					return "XML - " + title;
				}
				else if (low.StartsWith("mappy - ", StringComparison.Ordinal))
				{ // Mappy
					type = JobType.Web;
					return title;
				}
				else if (low.IndexOf("\\local settings\\tempo", StringComparison.Ordinal) > 0)
				{ // temp folder IE
					type = JobType.Web;
					return title;
				}
				else if (low == "flash")
				{
					type = JobType.Web;
					return title;
				}
				else if ((low.StartsWith("http", StringComparison.Ordinal) || low.StartsWith("ftp://", StringComparison.Ordinal)) || low.IndexOf("temporary internet file", StringComparison.Ordinal) > 0)
				{ // URL IE  /  URL Chrome
					// Titles can arrive with ':' and '/' replaced by '~'. The scheme is rebuilt in
					// both low and title so that the index-based cuts below and the scheme
					// stripping at the end of this branch line up.
					if (low.StartsWith("http:~~", StringComparison.Ordinal))
					{ // fix for C360 titles like "http:~~stackoverflow.com~questions~953449~parsing-javascript-date-data-with-javascript~..."
						low = "http://" + low.Substring(7);
						title = "http://" + title.Substring(7);
					}
					else if (low.StartsWith("https:~~", StringComparison.Ordinal))
					{ // fix for C360 titles like "http:~~stackoverflow.com~questions~953449~parsing-javascript-date-data-with-javascript~..."
						low = "https://" + low.Substring(8);
						title = "https://" + title.Substring(8);
					}
					// Web is set before the sub-cases; the map, mail and webmail sub-cases
					// override it.
					type = JobType.Web;
					if (low.StartsWith("http://www.google.", StringComparison.Ordinal)
						|| low.StartsWith("http://images.google.", StringComparison.Ordinal)) 
					{ // "http://www.google.be/search?as_q=&num=20&hl=fr&btnG=Recherche+Google&as_epq=&as_oq="
						// The first "q=" in the URL starts the query text. For a query part
						// "q=chat+noir&hl=fr", the text between "q=" and the next '&' is
						// "chat+noir". Pluses become spaces, it is URL-decoded, and the result is:
						// Search Google: "chat noir".
						int p = low.IndexOf("q=", StringComparison.Ordinal);
						if (p > 0)
						{
							int e = low.IndexOf('&', p + 1);
							if (e > p) return "Search " + (low[7] == 'i' ? "Images " : "") + "Google: \"" + UrlEncoding.Decode(title.Substring(p + 2, e - p - 2).Replace("+", " ")) + "\"";
							return "Recherche " + (low[7] == 'i' ? "Images " : "") + "Google";
						}
					}
					if (low.IndexOf(".mappy.com/", StringComparison.Ordinal) > 0)
					{
						type = JobType.Image;
						return "Mappy - " + title;
					}
					if (low.IndexOf(".wikipedia.org/wiki/", StringComparison.Ordinal) > 0)
					{ // Wikipedia "fr.wikipedia.org/wiki/Slamance"
						int p = low.IndexOf('.');
						string lang = low.Substring(7, p - 7);
						string art = UrlEncoding.Decode(title.Substring(title.LastIndexOf('/') + 1).Replace("_", " "));
						return "Wikipedia (" + lang.ToUpper() + ") - " + art;
					}
					if (low.IndexOf("/maps.google.com/maps?", StringComparison.Ordinal) > 0)
					{ // GoogleMaps "http://maps.google.fr/maps?f=q&source=s_q&hl=fr&geocode=&q=W6+6PX" (préfix/basepath variable ("/maps.google.", "/maps.google.", "/maps.google.fr/maps", "/maps.google.co.uk/maps")
						// préfix peut aussi être www, news, images
						int p = low.IndexOf("&q=", StringComparison.Ordinal);
						// The query is taken from after "&q=" to the end of the title, so any
						// later parameters are included. "..." is appended when no '&' appears
						// after p.
						string q = UrlEncoding.Decode(title.Substring(p + 3));
						if (low.LastIndexOf('&') <= p) q = q + "...";
						type = JobType.Image;
						return "Google Maps - " + q;
					}
					// A title containing the admin path built from Oem.Watchdoc.Name keeps the
					// whole title, prefixed with that name.
					if (low.IndexOf("/" + Oem.Watchdoc.Name + "/admin/", StringComparison.Ordinal) > 0)
					{ // Watchdoc Admin URL "http://localhost:8080/*******/admin/index.php?menu=86&id=12908"
						return Oem.Watchdoc.Name + " - " + title;
					}
					if (low.IndexOf("/simclient/", StringComparison.Ordinal) > 0)
					{ // SIMClient
						// Two path fragments mark mail pages and return a fixed label. Any other
						// page is named after its .asp file.
						if (low.IndexOf("/simclient/elise/", StringComparison.Ordinal) > 0)
						{
							type = JobType.Email;
							return "ELISE - Courrier";
						}
						if (low.IndexOf("/simclient/integration/eli", StringComparison.Ordinal) > 0)
						{
							type = JobType.Email;
							return "ELISE - Courrier";
						}
						int p = low.IndexOf(".asp", StringComparison.Ordinal);
						if (p > 0)
						{
							// The page name lies between the last '/' before ".asp" and ".asp"
							// itself: a path ".../simclient/page.asp?x" gives "SIMClient - page".
							int q = low.LastIndexOf("/", p, StringComparison.Ordinal);
							if (q > 0)
							{
								return "SIMClient - " + title.Substring(q + 1, p - q - 1);
							}
						}
					}
					if (low.IndexOf("/exchange/", StringComparison.Ordinal) > 0 && low.IndexOf('/', 10) == low.IndexOf("/exchange/", StringComparison.Ordinal))
					{ // Exchange
						type = JobType.Email;
						return "WebMail - " + title;
					}

					return title.Substring(low.IndexOf("//", StringComparison.Ordinal) + 2);
				}

				else if (low.StartsWith("imprimer – ", StringComparison.Ordinal) || low.StartsWith("imprimer \u0096 ", StringComparison.Ordinal))
				{ // Chrome
					type = JobType.Web;
					return "Chrome - " + title.Substring(11);
				}
				else if (low.StartsWith("print - ", StringComparison.Ordinal))
				{ // "Print - Google Search.htm"
					type = JobType.Web;
					return title;
				}

				#endregion

				#region Tripatouillages

				// text editors
				else if (low.EndsWith("- bloc-notes", StringComparison.Ordinal))
				{ // Notepad FR: remove the " - Notepad" extension
					type = JobType.Text;
					// 13 removes " - Bloc-notes" including the space before the dash: "memo.txt -
					// Bloc-notes" (21 characters) becomes "memo.txt".
					return title.Substring(0, title.Length - 13);
				}
				else if (low.EndsWith("- notepad", StringComparison.Ordinal))
				{ // Notepad EN: remove the " - Notepad" extension
					type = JobType.Text;
					// 10 is the length of " - Notepad", so "readme - Notepad" becomes "readme".
					return title.Substring(0, title.Length - 10);
				}
				else if (low.EndsWith(".txt", StringComparison.Ordinal))
				{
					type = JobType.Text;
					return title;
				}
				else if (low == "document")
				{ // document texte brut inconnu
					// Only the exact word "document" lands here as Text. "Document1" is handled
					// further down as WordProcessor.
					type = JobType.Text;
					return title;
				}
				else if (low.StartsWith("mk:@msitstore:", StringComparison.Ordinal))
				{ // CHM extraits dans %APP%/Microsoft/HTML Help/...  
					type = JobType.Text;
					// "mk:@msitstore:" is 14 characters, so the remainder after the scheme is
					// labelled as documentation.
					return "Documentation - " + title.Substring(14);
				}
				else if (low.StartsWith("page de test", StringComparison.Ordinal))
				{ // test pages
					type = JobType.Text;
					return title;
				}
				else if (low.StartsWith("test page", StringComparison.Ordinal))
				{
					type = JobType.Text;
					return title;
				}
				else if (low.StartsWith("sans titre", StringComparison.Ordinal))
				{
					type = JobType.Text;
					return title;
				}

				// code
				else if (low.StartsWith("microsoft visual basic", StringComparison.Ordinal))
				{
					type = JobType.Custom;
					return "Code - Visual Basic";
				}
				else if (low.EndsWith(".cs", StringComparison.Ordinal))
				{ // source C#
					// The source-code branches test suffixes only. ".c" does not catch ".c++"
					// because the last characters differ.
					type = JobType.Custom;
					return "C# Source - " + title;
				}
				else if (low.EndsWith(".cpp", StringComparison.Ordinal))
				{ // source C/C++
					type = JobType.Custom;
					return "C/C++ Source - " + title;
				}
				else if (low.EndsWith(".c", StringComparison.Ordinal))
				{ // source C (?)
					type = JobType.Custom;
					return "C/C++ Source - " + title;
				}
				else if (low.EndsWith(".h", StringComparison.Ordinal))
				{ // header C++
					type = JobType.Custom;
					return "C/C++ Source - " + title;
				}
				else if (low.EndsWith(".c++", StringComparison.Ordinal))
				{ // modèle rand
					type = JobType.Custom;
					return "C/C++ Source - " + title;
				}
				else if (low.EndsWith(".java", StringComparison.Ordinal))
				{ // ?
					type = JobType.Custom;
					return "Java Source - " + title;
				}
				else if (low.StartsWith("classdiagram", StringComparison.Ordinal)
					&& low.EndsWith(".cd", StringComparison.Ordinal))
				{ // diagramme de classe (?)
					type = JobType.Custom;
					return title;
				}
				else if (low.EndsWith(" - scite", StringComparison.Ordinal))
				{ // code XML/HTML
					type = JobType.Custom;
					return "Code - " + title;
				}

				// conception
				else if (low.EndsWith(".fp3", StringComparison.Ordinal))
				{ // FrontPage
					type = JobType.Custom;
					return title;
				}
				else if (low.EndsWith(".dwg", StringComparison.Ordinal))
				{ // AutoCad (Excel) ?
					type = JobType.Custom;
					return "AutoCAD - " + title;
				}
				else if (low.EndsWith(".dgn", StringComparison.Ordinal))
				{ // MicroStation (Excel)
					type = JobType.Custom;
					return "MicroStation Design - " + title;
				}
				else if (low.EndsWith(".sap", StringComparison.Ordinal))
				{ // SAP VISTA
					type = JobType.Custom;
					return title;
				}
				else if (low.EndsWith(".dxp", StringComparison.Ordinal))
				{ // SAP BODS/XCelsius ?
					type = JobType.Custom;
					return "SAP R/3 - " + title;
				}
				else if (low.EndsWith(".top", StringComparison.Ordinal))
				{ // ?
					type = JobType.Custom;
					return title;
				}
				else if (low.EndsWith(".res", StringComparison.Ordinal))
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.StartsWith("argus cold ", StringComparison.Ordinal))
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.Contains("\\telbac\\"))
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.StartsWith("media-manager ", StringComparison.Ordinal))
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.EndsWith("- [24 x 80]", StringComparison.Ordinal))
				{ // ViewDirect Remote Desktop for Java  /  AttachMate Reflection for IBM 3270  
					type = JobType.Custom;
					return title;
				}
				else if (low == "copie de la fenêtre courante")
				{ // Capture écran XP
					type = JobType.Custom;
					return title;
				}
				else if (low == "tâche distante citrix ica")
				{
					type = JobType.Custom;
					return title;
				}

				#endregion

				#region Copies

				// copies (ECOSYS M5520DN)
				else if (low.StartsWith("photocopie #", StringComparison.Ordinal))
				{
					type = JobType.Copy;
					return title;
				}
				else if (low.StartsWith("copy #", StringComparison.Ordinal))
				{
					type = JobType.Copy;
					return title;
				}

				#endregion

				#region Screen captures

				else if (low.EndsWith(" - " + Oem.Watchdoc.Name.ToLowerInvariant() + " 4.1", StringComparison.Ordinal))
				{ // capture d'écran Watchdoc ?
					// These compare against Oem.Watchdoc.Name lower-cased, followed by a version
					// suffix. The last test, with no suffix, catches any other title that ends
					// with " - " and the name.
					type = JobType.Web;
					return title;
				}
				else if (low.EndsWith(" - " + Oem.Watchdoc.Name.ToLowerInvariant() + " 4.2", StringComparison.Ordinal))
				{ // capture d'écran Watchdoc ?
					type = JobType.Web;
					return title;
				}
				else if (low.EndsWith(" - " + Oem.Watchdoc.Name.ToLowerInvariant() + " 4.5", StringComparison.Ordinal))
				{ // L'interface Watchdoc ELISE peod le suffixe 'Gestion des href...' qui casse le match avec cette textbox XD
					type = JobType.Web;
					return title;
				}
				else if (low.EndsWith(" - " + Oem.Watchdoc.Name.ToLowerInvariant() + " 4.6", StringComparison.Ordinal))
				{ // idem ELISE
					type = JobType.Web;
					return title;
				}
				else if (low.EndsWith(" - " + Oem.Watchdoc.Name.ToLowerInvariant() + " 5.0", StringComparison.Ordinal))
				{ // idem ELISE
					type = JobType.Web;
					return title;
				}
				else if (low.EndsWith(" - " + Oem.Watchdoc.Name.ToLowerInvariant() + " 5.1", StringComparison.Ordinal))
				{ // idem ELISE
					type = JobType.Web;
					return title;
				}
				else if (low.EndsWith(" - " + Oem.Watchdoc.Name.ToLowerInvariant(), StringComparison.Ordinal))
				{
					type = JobType.Web;
					return title;
				}
				else if (low.EndsWith(" - wikipédia", StringComparison.Ordinal))
				{ // Wikipédia (FR)
					type = JobType.Web;
					// " - wikipédia" is 12 characters, so the page name before it is kept under a
					// language label.
					return "Wikipédia (FR) - " + title.Substring(0, title.Length - 12);
				}
				else if (low.EndsWith(" - wikipedia, the free encyclopedia", StringComparison.Ordinal))
				{ // idem
					type = JobType.Web;
					// " - wikipedia, the free encyclopedia" is 35 characters long.
					return "Wikipedia (EN) - " + title.Substring(0, title.Length - 35);
				}
				else if (low.EndsWith(" - wikipedia", StringComparison.Ordinal))
				{ // idem
					type = JobType.Web;
					return "Wikipedia - " + title.Substring(0, title.Length - 12);
				}

				#endregion

				#region Copies d'écran de production

				else if (low.StartsWith("classeur", StringComparison.Ordinal))
				{
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.StartsWith("feuille de calcul ", StringComparison.Ordinal))
				{
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.StartsWith("mise en page - ", StringComparison.Ordinal))
				{
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.Length == 5 && low.StartsWith("book", StringComparison.Ordinal) && char.IsNumber(low[4]))
				{
					type = JobType.Spreadsheet;
					return title;
				}
				else if (low.Length == 9 && low.StartsWith("document", StringComparison.Ordinal) && char.IsNumber(low[8]))
				{
					// Exactly nine characters, "document" plus one digit, as in "Document1".
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.StartsWith("c:\\program files\\cartesis\\", StringComparison.Ordinal))
				{
					type = JobType.Reporting;
					return title;
				}
				else if (low.StartsWith("sas:", StringComparison.Ordinal))
				{
					type = JobType.Reporting;
					return title;
				}
				else if (low.StartsWith("> ", StringComparison.Ordinal))
				{
					type = JobType.Email;
					// The quoting marker "> " is two characters, so "> hello" returns "hello".
					return title.Substring(2);
				}
				else if (low.StartsWith("agds printer default", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.StartsWith("c:\\program files\\adobe\\", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.IndexOf("temporary internet files", StringComparison.Ordinal) > 0)
				{
					type = JobType.Web;
					return title;
				}
				else if (low.StartsWith("omnis ", StringComparison.Ordinal))
				{
					type = JobType.Reporting;
					return title;
				}
				else if (low.StartsWith("magnitude print job", StringComparison.Ordinal))
				{
					type = JobType.Reporting;
					return title;
				}
				else if (low.EndsWith(" sage sybel", StringComparison.Ordinal))
				{
					type = JobType.Reporting;
					return title;
				}
				else if (low.StartsWith("sas:", StringComparison.Ordinal))
				{
					type = JobType.Reporting;
					return title;
				}
				else if (low.StartsWith("keyview", StringComparison.Ordinal))
				{
					type = JobType.Web;
					return title;
				}
				else if (low.StartsWith("sap ", StringComparison.Ordinal))
				{ // SAP VISTA
					type = JobType.Custom;
					return title;
				}
				else if (low.Length >= 5 && low.StartsWith("gaia", StringComparison.Ordinal) && char.IsNumber(low[4]))
				{ // screen capture of dynamsoft?
					// At least five characters, with a digit right after "gaia", as in "Gaia3
					// capture".
					type = JobType.Image;
					return title;
				}
				else if (low == "reportbuilder.asp")
				{ // ?
					type = JobType.Reporting;
					return title;
				}
				else if (low == "grandlivre")
				{ // grand livre ? :(
					type = JobType.Reporting;
					return title;
				}
				else if (low.StartsWith("4d write-", StringComparison.Ordinal))
				{ // 4D on Terminal Server?
					type = JobType.WordProcessor;
					return title;
				}
				else if (low.StartsWith("images d'album ", StringComparison.Ordinal))
				{
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".xlr", StringComparison.Ordinal))
				{ // Works?
					type = JobType.Spreadsheet;
					return "Works - " + title;
				}
				else if (low.EndsWith(".ldp", StringComparison.Ordinal))
				{ // AutoCad?
					type = JobType.Image;
					return title;
				}
				else if (low.EndsWith(".drp", StringComparison.Ordinal))
				{ // DReports
					type = JobType.Reporting;
					return "DReport - " + title;
				}
				else if (low.IndexOf(" paie", StringComparison.Ordinal) >= 0)
				{
					// These keyword tests match anywhere in the title and are very broad. Sitting
					// at the end of the chain, they only classify titles that no specific rule
					// claimed.
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf(" salaire", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf(" frais", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf("bon de ", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf("commande", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf("agenda", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf("subvention", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf("fournitures", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf("suivi", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}
				else if (low.IndexOf("budget", StringComparison.Ordinal) >= 0)
				{
					type = JobType.Custom;
					return title;
				}


				#endregion

				// nope: on renvoit le titre d'origine, mais débarassé des parasites
				return title;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Exceptions from the index-based cuts are absorbed, except those IsFatalError
				// flags. The title returned is the one as reworked so far, possibly already
				// stripped of "mhtml:" or URL-decoded.
				return title;
			}
		}

		public static string FilterScanTarget(string target, out JobType type)
		{
			// Scan is the default type. target must not be null, since it is lower-cased at once,
			// and every result except "USB" is returned lower-cased.
			type = JobType.Scan;
			target = target.ToLowerInvariant();
			if (target.StartsWith("usb", StringComparison.Ordinal))
			{
				type = JobType.Scan;
				return "USB";
			}
			if (target.EndsWith("@mrs", StringComparison.Ordinal))
			{
				// A target ending with "@mrs" is reported as Fax, and the lower-cased target is
				// returned as the title.
				type = JobType.Fax;
				return target;
			}
			return target;
		}

		#region Encrypted titles...

		/// <summary>Encrypts a title, and generates a valid encrypted title that looks innocent</summary>
		public static string EncryptTitle(string title, string jobId)
		{
			// Only jobId is checked. The title goes through KTL.BakaEncrypt, the result is encoded
			// as UTF-8, and the FNV-1 32-bit hash is taken over those bytes. The output has the
			// shape "Print Job {jobId} [HIDDEN$$payload$$hash$$END]". The payload is Base64, whose
			// alphabet has no '$', so the "$$" separators cannot occur inside it. X08 pads the
			// hash to exactly eight hex digits, which SplitEncryptedTitle requires.
			Contract.NotNull(jobId, nameof(jobId));

			// 1) encodage en utf-8
			var bytes = System.Text.Encoding.UTF8.GetBytes(KTL.BakaEncrypt(title));
			// 2) calcul du hash
			var hash = IO.Hashing.Fnv1Hash32.FromBytes(bytes);

			// 3) on créé un titre valide qui a l'air innocent, mais contient magiquement un titre crypté en viron ^^
			//note: ce titre est volontairement parsable par un JobTitleFilter.Filter(...) normal
			return $"Print Job {jobId} [HIDDEN$${Convert.ToBase64String(bytes)}$${hash:X08}$$END]";
        }

		private static bool SplitEncryptedTitle(string encryptedTitle, out string payload, out string hash)
        {
			// Both outputs are null unless the layout checks pass. Titles under 12 characters are
			// rejected at once.
			payload = hash = null;

			//note: this cannot be an encrypted title if it's size is lower than N characters
			if (encryptedTitle == null || encryptedTitle.Length < 12) return false;

			// "[HIDDEN$$" is nine characters, so the payload begins at p + 9. The end marker is
			// searched only from p on, so a "$$END]" earlier in the title is ignored.
			var p = encryptedTitle.IndexOf("[HIDDEN$$", StringComparison.Ordinal);
			if (p < 0) return false;

			var p2 = encryptedTitle.IndexOf("$$END]", p, StringComparison.Ordinal);
			if (p2 < 0) return false;

			// The first "$$" after the payload start ends the payload, and it must come before the
			// end marker. An empty payload puts p3 at p2 and fails here.
			var p3 = encryptedTitle.IndexOf("$$", p + 9, StringComparison.Ordinal);
			if (p3 < 0 || p3 >= p2) return false;

			// For "[HIDDEN$$AAAA$$0A1B2C3D$$END]" the payload is "AAAA" and the hash is
			// "0A1B2C3D". Success also requires an eight-character hash and a non-empty payload.
			payload = encryptedTitle.Substring(p + 9, p3 - p - 9);
			hash = encryptedTitle.Substring(p3 + 2, p2 - p3 - 2);
			return hash.Length == 8 && payload.Length > 0;
        }

		/// <summary>Validate if a title is possibly an encrypted title</summary>
		public static bool CouldBeEncryptedTitle(string title)
        {
			// A quicker and looser test than SplitEncryptedTitle. It only checks the length and
			// that both markers are present, not their order or the hash length, so true here does
			// not guarantee that decryption succeeds.
			return title != null && title.Length >= 12 && title.IndexOf("[HIDDEN$$", StringComparison.Ordinal) >= 0 && title.IndexOf("$$END]", StringComparison.Ordinal) >0;
        }

		/// <summary>Attempts to decrypt a title, and returns the original title if successful</summary>
		public static bool TryDecryptTitle(string encryptedTitle, out string title)
		{
			// title starts as the input, so when the layout check fails the caller gets the title
			// back unchanged.
			title = encryptedTitle;
			if (!SplitEncryptedTitle(encryptedTitle, out var payload, out var checksum))
            {
				return false;
            }

			// The payload is Base64-decoded without a guard, so a payload that is not valid Base64
			// makes Convert.FromBase64String throw a FormatException out of this method.
			var bytes = Convert.FromBase64String(payload);
			long hash = IO.Hashing.Fnv1Hash32.FromBytes(bytes);
			// The hash is recomputed over the decoded bytes, the same bytes EncryptTitle hashed.
			// title is replaced with the result of KTL.BakaDecrypt before the checksum is
			// compared. So when the method returns false because the hashes differ, title already
			// holds that result, not the input.
			title = KTL.BakaDecrypt(System.Text.Encoding.UTF8.GetString(bytes));

			long expectedHash = KTL.HexDecode(checksum);
			// The recomputed hash is compared with the value KTL.HexDecode reads from the eight
			// hex digits. A match is the only case that returns true.
			return hash == expectedHash;
		}

		#endregion

	}

}
