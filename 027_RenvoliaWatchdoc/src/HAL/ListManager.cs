using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;

using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Text;

namespace Renvolia.Watchdoc.HAL
{
	/// <summary>
	/// Every classifier below first checks for a loaded list with a fixed lowercase id: "plotter",
	/// "mfp", "laser", "inkjet", "black" or "color". If that list exists it replaces the built-in
	/// brand rules entirely. If it is absent, the built-in rules decide.
	/// </summary>
	public static class ListManager
	{
		#region Private Fields...

		/// <summary>
		/// Only read when Load builds chains. The enum is passed by value, so changing it after
		/// Load leaves already built chains unchanged.
		/// </summary>
		private static RegexOptions s_defaultOptions = RegexOptions.IgnoreCase;
		/// <summary>
		/// The ordinal comparer makes ids case-sensitive, so a list named "Black" is never used by
		/// IsInBlackList.
		/// </summary>
		private static readonly Dictionary<string, RegexChain> s_lists = new Dictionary<string, RegexChain>(StringComparer.Ordinal);
		/// <summary>
		/// This is non-null only after a Load that completes. IsEnabled and GetXml depend on it.
		/// </summary>
		private static XmlDocument s_xml;

		#endregion

		#region Static methods...

		public static void Load(string path)
		{
			// Cleared first, so a Load that throws leaves IsEnabled false. The lists kept from the
			// previous state stay in place until the root check passes.
			s_xml = null;

			var xdoc = new XmlDocument();
			try
			{
				// Only XmlException is wrapped. File access errors from Load propagate unchanged.
				xdoc.Load(path);
			}
			catch (XmlException e)
			{
				throw new SiouxConfigurationException("Invalid or corrupted XML file '" + path + "': " + e.Message, e);
			}

			if (xdoc.DocumentElement == null)
			{
				throw new SiouxConfigurationException("Missing root node for list file '" + path + "'");
			}
			if (xdoc.DocumentElement.Name != "lists")
			{
				throw new SiouxConfigurationException("Expected 'lists' root node, found '" + xdoc.DocumentElement.Name + "' for list file '" + path + "'");
			}

			// This runs only after the root is validated. It also drops chains registered through
			// Add, so those must be added again after every Load.
			s_lists.Clear();

			// Each child element of the root becomes one chain. A later chain with the same Id
			// silently replaces an earlier one, unlike Add.
			foreach (XmlNode list in xdoc.SelectNodes("/lists/*"))
			{
				var chain = new RegexChain(list.Name, list, s_defaultOptions, true);
				s_lists[chain.Id] = chain;
			}

			s_xml = xdoc;
		}

		/// <summary>
		/// Reflects only Load. Lists registered through Add do not make this true.
		/// </summary>
		public static bool IsEnabled { get { return s_xml != null; } }

		public static RegexOptions DefaultOptions
		{
			get { return s_defaultOptions; }
			set { s_defaultOptions = value; }
		}

		/// <summary>
		/// Returns null for an unknown id. A null id is rejected by the dictionary lookup with an
		/// exception.
		/// </summary>
		public static RegexChain Get(string id)
		{
			RegexChain chain;
			return s_lists.TryGetValue(id, out chain) ? chain : null;
		}

		/// <summary>
		/// A duplicate id throws here, whereas Load overwrites.
		/// </summary>
		public static void Add(RegexChain list)
		{
			Contract.NotNull(list, nameof(list));
			if (s_lists.ContainsKey(list.Id))
				throw new InvalidOperationException($"The list '{list.Id}' already exists");
			s_lists[list.Id] = list;
		}

		/// <summary>
		/// Removing an unknown id is a no-op. Removing a classifier id makes that classifier fall
		/// back to its built-in rules.
		/// </summary>
		public static void Remove(string id)
		{
			Contract.NotNull(id, nameof(id));
			s_lists.Remove(id);
		}

		public static bool Contains(string id)
		{
			return s_lists.ContainsKey(id);
		}

		/// <summary>
		/// An unknown id gives false rather than an error.
		/// </summary>
		public static bool IsMatch(string id, string input)
		{
			RegexChain chain;
			return s_lists.TryGetValue(id, out chain) && chain.IsMatch(input);
		}

		/// <summary>
		/// Reads the loaded document, not the chains, so Add and Remove are not reflected. The id
		/// is used as an XPath step. Returns null when nothing is loaded or no such element exists.
		/// </summary>
		public static string GetXml(string id)
		{
			return s_xml?.SelectSingleNode($"/lists/{id}")?.OuterXml;
		}

		/// <summary>
		/// Brand prefixes are matched case-sensitively and include the trailing space. A position 0
		/// match is impossible once the prefix is present, so "&gt; 0" behaves like a contains
		/// test.
		/// </summary>
		private static bool IsInBlackListCore(string driver)
		{
			// remarques: dans les driver Kyocera les claviers sont codés en dur "*KM-*" ou "*FS-*", mais on a aussi des "*KM-C*" ->black

			if (driver.StartsWith("Kyocera ", StringComparison.Ordinal))
			{
				// Colour models are tested before " KM-" and " FS-" because " KM-C" also contains
				// " KM-". For example, "Kyocera KM-C2520" gives false.
				if (driver.IndexOf(" KM-C", StringComparison.Ordinal) > 0) return false;
				if (driver.IndexOf(" KM-", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf(" FS-C", StringComparison.Ordinal) > 0) return false;
				if (driver.IndexOf(" FS-", StringComparison.Ordinal) > 0) return true;
				return false;
			}

			if (driver.StartsWith("HP ", StringComparison.Ordinal))
			{
				// Only this HP model counts as black. Every other HP driver returns false here
				// without reaching later brands.
				if (driver.IndexOf(" 4345 mfp", StringComparison.Ordinal) >= 0) return true;
				// pas besoin d'aller plus loin
				return false;
			}

			if (driver.StartsWith("Canon ", StringComparison.Ordinal))
			{
				// LBP2000 : imprimante
				/// CANON
				/// Ce sont les mêmes caractéristiques pour les lecteurs de cartes que pour les imprimantes.
				/// Liste des imprimantes pouvant être identifiées.
				/// 
				/// CANON
				///		-LBP2000
				///		-LBP1120
				///		-LBP3200
				if (driver.IndexOf("LBP-2000", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("LBP-1120", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("LBP-3200", StringComparison.Ordinal) > 0) return true;
				// sinon pas besoin d'aller plus loin
				return false;
			}

			if (driver.StartsWith("Lexmark ", StringComparison.Ordinal))
			{
				// toutes des imprimantes
				if (driver.IndexOf("Optra E", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("Optra T", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("Optra S", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("Optra W", StringComparison.Ordinal) > 0) return true;
				// This checks the character right after the brand, so "Lexmark T640" matches and
				// "Lexmark Optra T" is caught above.
				if (driver.StartsWith("Lexmark T", StringComparison.Ordinal)) return true;
				return false;
			}

			if (driver.StartsWith("Dell ", StringComparison.Ordinal))
			{
				// imprimante
				if (driver.IndexOf("1700n", StringComparison.Ordinal) > 0) return true;
				return false;
			}

			if (driver.StartsWith("Xerox ", StringComparison.Ordinal))
			{
				// claviers
				if (driver.IndexOf(" 3150 ", StringComparison.Ordinal) > 0) return true;
				return false;
			}

			// The Samsung, Ricoh, Sharp and EPSON blocks do not return when nothing matches. They
			// reach the final false instead.
			if (driver.StartsWith("Samsung ", StringComparison.Ordinal))
			{
				// clavier
				if (driver.IndexOf("ML-", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("SCX-", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("SF-", StringComparison.Ordinal) > 0) return true;
			}

			if (driver.StartsWith("Ricoh ", StringComparison.Ordinal))
			{
				// " SP C" must be tested before " SP ", since colour models also contain " SP ".
				if (driver.IndexOf(" SP C", StringComparison.Ordinal) > 0) return false;
				if (driver.IndexOf(" SP ", StringComparison.Ordinal) > 0) return true;
			}

			if (driver.StartsWith("Sharp ", StringComparison.Ordinal))
			{
				if (driver.IndexOf(" AR-M", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf(" DM-", StringComparison.Ordinal) > 0) return true;
			}

			// Case-sensitive: "Epson " drivers do not enter this block.
			if (driver.StartsWith("EPSON ", StringComparison.Ordinal))
			{
				if (driver.IndexOf(" AL-C", StringComparison.Ordinal) > 0) return false;
				if (driver.IndexOf(" Mono-", StringComparison.Ordinal) > 0) return true;
			}
			return false;
		}

		/// <summary>
		/// Only "Kyocera Mita" is handled here. Other Kyocera drivers fall through to the generic
		/// "color" test at the end.
		/// </summary>
		private static bool IsInColorListCore(string driver)
		{
			// remarques: KM-C je ne suis pas sûr à 100% remplace "Kyocera Mita"
			if (driver.StartsWith("Kyocera Mita", StringComparison.Ordinal))
			{
				//KM-C, FS-C : version couleur
				if (driver.IndexOf(" KM-C", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf(" FS-C", StringComparison.Ordinal) >= 0) return true;
				return false;
			}

			if (driver.StartsWith("Lexmark ", StringComparison.Ordinal))
			{
				if (driver.StartsWith("Lexmark C", StringComparison.Ordinal)) return true;
				return false;
			}

			if (driver.StartsWith("HP ", StringComparison.Ordinal))
			{
				if (driver.IndexOf("Color LaserJet", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("PCL5c", StringComparison.Ordinal) >= 0) return true;
				return false;
			}

			if (driver.StartsWith("Xerox ", StringComparison.Ordinal))
			{
				if (driver.IndexOf("DocuColor", StringComparison.Ordinal) >= 0) return true;
				return false;
			}

			if (driver.StartsWith("Dell ", StringComparison.Ordinal))
			{
				if (driver.IndexOf("3100cn", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("3110cn", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("3115cn", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("3000cn", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("5100cn", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("5110cn", StringComparison.Ordinal) >= 0) return true;
				return false;
			}

			if (driver.StartsWith("Samsung ", StringComparison.Ordinal))
			{
				if (driver.IndexOf("CLP-", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("CLX-", StringComparison.Ordinal) >= 0) return true;
				// sinon on passe aux autres.
			}

			// Both spellings are listed because the comparison is ordinal.
			if (driver.StartsWith("RICOH ", StringComparison.Ordinal) || driver.StartsWith("Ricoh ", StringComparison.Ordinal))
			{
				//RICOH SP C252DN PCL 6
				if (driver.IndexOf(" GX ", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf(" CL ", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf(" SP C", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf(" MP C", StringComparison.Ordinal) >= 0) return true;
				// sinon on passe aux autres.
			}

			if (driver.StartsWith("EPSON ", StringComparison.Ordinal))
			{
				if (driver.IndexOf(" AL-C", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf(" Color-", StringComparison.Ordinal) >= 0) return true;
				// sinon on passe aux autres.
			}

			// The brand prefix is case-sensitive, while the model tests ignore case.
			if (driver.StartsWith("KONICA MINOLTA ", StringComparison.Ordinal))
			{
				if (driver.IndexOf("BIZHUB C", StringComparison.OrdinalIgnoreCase) >= 0) return true;
				if (driver.IndexOf("MINOLTA C", StringComparison.OrdinalIgnoreCase) >= 0) return true;
				// sinon on passe aux autres.
			}

			// si le mot "color" apparaît dans le nom du driver, alors on force la couleur par défaut !
			if (driver.IndexOf("color", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				// Catch-all for brands that did not return earlier. Kyocera Mita, Lexmark, HP,
				// Xerox and Dell never get here, so "HP Color Printer" still gives false.
				return true;
			}

			// on rend le résultat !
			return false;
		}

		/// <summary>
		/// A null or empty driver gives false before any lookup. When a "plotter" list is loaded,
		/// brand is ignored.
		/// </summary>
		public static bool IsPlotterDevice(string brand, string driver)
		{
			// we test only if the driver name is present, otherwise we return false
			if (string.IsNullOrEmpty(driver))
			{
				return false;
			}

			RegexChain chain;
			if (!s_lists.TryGetValue("plotter", out chain))
			{ // fallback to internal logic
				return IsPlotterDeviceCore(brand, driver);
			}

			return chain.IsMatch(driver);
		}

		/// <summary>
		/// Same pattern with the "mfp" list. Brand only matters in the built-in rules.
		/// </summary>
		public static bool IsMfpDevice(string brand, string driver)
		{
			// we test only if the driver name is present, otherwise we return false
			if (string.IsNullOrEmpty(driver))
			{
				return false;
			}

			RegexChain chain;
			if (!s_lists.TryGetValue("mfp", out chain))
			{ // fallback to internal logic
				return IsMfpDeviceCore(brand, driver);
			}

			return chain.IsMatch(driver);
		}

		public static bool IsLaserDevice(string brand, string driver)
		{
			// we test only if the driver name is present, otherwise we return false
			if (string.IsNullOrEmpty(driver))
			{
				return false;
			}

			RegexChain chain;
			if (!s_lists.TryGetValue("laser", out chain))
			{ // fallback to internal logic
				return IsLaserDeviceCore(brand, driver);
			}

			return chain.IsMatch(driver);
		}

		public static bool IsInkjetDevice(string brand, string driver)
		{
			// we test only if the driver name is present, otherwise we return false
			if (string.IsNullOrEmpty(driver))
			{
				return false;
			}

			RegexChain chain;
			if (!s_lists.TryGetValue("inkjet", out chain))
			{ // fallback to internal logic
				return IsInkjetDeviceCore(brand, driver);
			}

			return chain.IsMatch(driver);
		}


		/// <summary>
		/// Same pattern with the "black" list. The built-in rules look at the driver only.
		/// </summary>
		public static bool IsInBlackList(string driver)
		{
			// we test only if the driver name is present, otherwise we return false
			if (string.IsNullOrEmpty(driver))
			{
				return false;
			}

			RegexChain chain;
			if (!s_lists.TryGetValue("black", out chain))
			{ // fallback to internal logic
				return IsInBlackListCore(driver);
			}

			return chain.IsMatch(driver);
		}

		/// <summary>
		/// Same pattern with the "color" list.
		/// </summary>
		public static bool IsInColorList(string driver)
		{
			// we test only if the driver name is present, otherwise we return false
			if (string.IsNullOrEmpty(driver))
			{
				return false;
			}

			RegexChain chain;
			if (!s_lists.TryGetValue("color", out chain))
			{ // fallback to internal logic
				return IsInColorListCore(driver);
			}

			return chain.IsMatch(driver);
		}

		/// <summary>
		/// Détecte si le driver installé en entrée est une imprimante de type plotter.
		/// </summary>
		private static bool IsPlotterDeviceCore(string brand, string driver)
		{
			// convert le nom du driver en minuscule pour ne pas à avoir à ajouter d'insensitivité de la casse à tous les tests
			driver = driver.ToLowerInvariant();

			// plotter ou large format.
			if (driver.IndexOf("plotter", StringComparison.Ordinal) >= 0) return true;

			// The driver is lowercased but brand is not, so brand must already be lowercase, e.g.
			// "hp", to match.
			if (brand == "hp" && driver.IndexOf("designjet", StringComparison.Ordinal) >= 0) return true;

			//Océ déctecte aussi les mots clés "plan" ou "large format", cependant ces mots clés peuvent se trouver dans des imprimantes A4
			//donc on les met pas
			if (brand == "oce")
			{
				// Patterns are lowercase because the driver was lowercased above.
				if (driver.IndexOf("oce cs22", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("oce cs23", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("oce tcs", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("oce tds", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("colorwave", StringComparison.Ordinal) >= 0) return true;
			}

			return false;
		}


		/// <summary>
		///     Détecte si le driver installé en entrée est une imprimante multifonction.
		/// </summary>
		private static bool IsMfpDeviceCore(string brand, string driver)
		{
			// convert le nom du driver en minuscule pour ne pas à avoir à ajouter d'insensitivité de la casse à tous les tests
			driver = driver.ToLowerInvariant();

			// test sur toutes les marques le mot clé généraliste MFP avant d'aller detecter chaque marque et ses spécificités.
			if (driver.IndexOf("mfp", StringComparison.Ordinal) >= 0) return true;

			// Brand keys are lowercase and compared exactly. An unknown brand ends at the final
			// false.
			switch (brand)
			{
			case "xerox":
				if (driver.IndexOf("workcentre", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("documentcentre", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("document centre", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf("xerox wc ", StringComparison.Ordinal) > 0) return true;
				// sinon pas besoin d'aller plus loin
				return false;

			case "lexmark":
				// Matches any word starting with x after the first character. For example,
				// "lexmark x264dn" gives true.
				if (driver.IndexOf(" x", StringComparison.Ordinal) > 0) return true;
				return false;

			// HP drivers containing "mfp" already returned true above. Every other HP driver is
			// not multifunction.
			case "hp":
				return false;

			case "kyocera":
				// remarques: dans les driver Kyocera les claviers sont codés en dur "*KM-*" ou "*FS-*"

				if (driver.IndexOf("km-", StringComparison.Ordinal) > 0) return true;
				return false;

			case "ricoh":
				//  remarques:
				//  model: Aficio et pas Savin ou LanierRICOH
				//  types d'imprimantes : 
				//  * clavier couleurs : Aficio MP c5501 / Aficio Gestetner MP C5501 / Aficio Savin 3545C /
                //                       RICOH Aficio MP C3003 / Aficio Gestetner MP C3003 / Ricoh Aficio MP C3503
                //  * clavier nb : a affimer, sûrement le contraire des couleurs et la récup du GDI
                //  sous réserve mais à priori l'appel du GDI est fait pour gérer les fonctions basiques des clavier dans ce sens là.
				if (driver.IndexOf("aficio mp", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("aficio color", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("aficio 22", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("aficio 32", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("aficio cl7", StringComparison.Ordinal) >= 0) return true;
				if (driver.IndexOf("aficio sp c220", StringComparison.Ordinal) >= 0) return true; // sp c220n
				return false;

			// Every oce driver is multifunction except the exact name "generic / text only".
			case "oce":
				//	remarques:
				//	model = Generic / Text Only
				//	sur mon driver sp C252df, ce sont des imprimantes, pas des clavier
				//	en théorie le is color ne doit pas testif cela exclue les autres.

				if (driver == "generic / text only") return false;

				// tous les oces sont des macions, pas des imprimantes gros format
				return true;

			case "oki":
				//	remarques:
				//	ce sont les drivers des firmwares sur lequels les drivers originaux ont été clonés
				//	et les infos modifiées.
				//	les plus vieux driver sont donc les équivalents virtuels des firmwares
				//	les nouveaux driver doivent être du code natif osf...  oki n'a pas de multifonction couleur en BdD
				//	les imprimantes PRO Base GX9500, MB760 MFP ou autres "microline MX"
				if (driver.IndexOf("mfp", StringComparison.Ordinal) > 0) return true;
				return false;

			case "km":
				// pour le lexique, les bizhub = les km
				if (driver.IndexOf("bizhub", StringComparison.Ordinal) > 0) return true;
				// This is a prefix test on the whole lowercased name, so the brand words must be
				// at the start.
				if (driver.StartsWith("konica minolta 72", StringComparison.Ordinal)) return true;
				return false;

			case "brother":
				//	remarques:
				//	les images sont les memes, il semble que ce nombre restreint les listes :
				//	il faudra gérer les claviers et les imprimantes :
				//	il n'y a pas d'option couleur en base avec ce modèle d'imprimantes.
				if (driver.IndexOf(" dcp-", StringComparison.Ordinal) > 0) return true;
				if (driver.IndexOf(" mfc-", StringComparison.Ordinal) > 0) return true;
				return false;

			case "samsung":
				//	remarques:
				//	les images sont les memes, il semble que ce nombre restreint les listes :
				//	il faudra gérer les claviers et les imprimantes (original: SM-SCX4200 Series)
				if (driver.IndexOf(" scx-", StringComparison.Ordinal) > 0) return true;
				return false;

			case "sharp":
				//	remarques:
				//	les images sont les memes, il semble que ce nombre restreint les listes :
				//	il faudra gérer les claviers et les imprimantes. (original: AL-2030 Series)
				if (driver.IndexOf(" mx-", StringComparison.Ordinal) > 0) return true;
				return false;
			}

			// on rend le résultat
			return false;
		}


		/// <summary>
		///     Detecte si le driver installé en entrée est une imprimante laser.
		/// </summary>
		/// <returns>bool</returns>
		private static bool IsLaserDeviceCore(string brand, string driver)
		{
			// for future usages... I guess...
			if (driver.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0) return true;

			// sinon pas besoin d'aller plus loin
			return false;
		}


		/// <summary>
		///     Detecte si le driver installé en entrée est une imprimante jet d'encre ou à bulles.
		/// </summary>
		/// <returns>bool</returns>
		private static bool IsInkjetDeviceCore(string brand, string driver)
		{
			// for future usages... I guess...
			if (driver.IndexOf("inkjet", StringComparison.OrdinalIgnoreCase) >= 0) return true;
			// Case is ignored, so "Bubble Jet" and "bubble" both match.
			if (driver.IndexOf("bubble", StringComparison.OrdinalIgnoreCase) >= 0) return true;
			if (driver.IndexOf("edgeline", StringComparison.OrdinalIgnoreCase) >= 0) return true;

			// sinon pas besoin d'aller plus loin
			return false;
		}

		#endregion
	}

}
