namespace Renvolia.Payment.Pmv
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;
	using System.Xml;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO.Hashing;
	using Renvolia.Payment.Pmv.Sql;
	using Renvolia.Text;
	using Renvolia.Tools;

	/// <summary>Gestionnaire d'accès aux points PMV</summary>
	public class Bank
	{
		private static readonly SiouxSink Sioux = new SiouxSink("QUOTA", "Bank");

		private SqlPmvManager s_plugin;
		private bool s_ready;

		internal ConfigNode ConfigPmv;
		internal ConfigNode ConfigCheckout;

		internal IXmlConfigProvider ConfigProvider { get; }

		internal IXmlSecureConfigReader SecureConfig { get; }

		/// <summary>Gestionnaire de PMV</summary>
		/// <param name="configProvider">Objet permettant de créer des nodes de configuration</param>
		/// <param name="secureConfig">Lecture de valeurs depuis la configuration sécurisée</param>
		public Bank(IXmlConfigProvider configProvider, IXmlSecureConfigReader secureConfig)
		{
			this.ConfigProvider = configProvider;
			this.SecureConfig = secureConfig;
			this.s_plugin = new SqlPmvManager(this);
		}

		/// <summary>Démarrage de la banque</summary>
		public void Init()
		{
			// Init does nothing once the manager is ready, so repeated calls do not re-read
			// configuration. Reboot goes through Shutdown first to force a reload.
			if (this.s_ready)
			{
				Sioux.Info("Quota Manager is already started");
				return; //keep going
			}

			// Both config nodes are loaded before the enabled check. IsEnabled, IsDebugPMV and the
			// PMV code and rule accessors read them even when PMV is disabled, and they fail
			// before the first Init.
			this.ConfigPmv = this.ConfigProvider.GetConfigNode("pmv", true);
			this.ConfigCheckout = this.ConfigProvider.GetConfigNode("checkout", true);

			// When disabled, s_ready stays false, so Shutdown is a no-op and a later Init retries.
			if (!this.ConfigPmv.GetBoolean("pmv-enabled", false))
			{
				Sioux.Info("Quota Manager is disabled!");
				return;
			}

			Sioux.Info("Starting Quota Manager...");

			this.s_plugin.Init();

			// Readiness mirrors the plugin. If the plugin did not come up, s_ready stays false and
			// Init can be called again.
			this.s_ready = this.s_plugin.IsReady;

			Sioux.Info("Quota Manager started");
		}

		/// <summary>Arrêt de la banque</summary>
		public void Shutdown()
		{
			// Shutdown only acts after a successful Init. The flag is cleared before the plugin
			// stops.
			if (!this.s_ready) return;

			this.s_ready = false;

			this.s_plugin?.Shutdown();
		}

		public void Check(string dbmType, string server, string path, int port, string database, string login, string password, string options, bool useSspi, int cnxTimeout)
		{
			this.s_plugin.Check(dbmType, server, path, port, database, login, password, options, useSspi, cnxTimeout);
		}

		/// <summary>Redémarre le gestionnaire de quotas</summary>
		public void Reboot()
		{
			this.Shutdown();
			this.Init();
		}

		/// <summary>La gestion des quotas est active</summary>
		public bool IsEnabled => this.ConfigPmv.GetBoolean("pmv-enabled", false);

		/// <summary>Gestionnaire de quotas prêt à l'emploi</summary>
		public bool IsReady => this.s_ready;

		/// <summary>Debug d'une connexion PMV</summary>
		public bool IsDebugPMV => this.ConfigPmv.GetBoolean("pmv-config/pmv-debug-accounting", false);

		/// <summary>Test si l'active la liaison avec le serveur BD PMV</summary>
		/// <returns>vrai si l'accès est disponible</returns>
		public bool Ping()
		{
			try
			{
				return this.s_plugin.Ping();
			}
			catch (Exception e)
			{
				// Only fatal errors propagate. Any other failure is reported as an unreachable
				// server.
				if (e.IsFatalError()) throw;
				return false;
			}
		}

		/// <summary>Retourne le gestionnaire des quotas</summary>
		public IPmvPlugin Manager => this.s_plugin;

		/// <summary>Retourne le code PMV identifié par l'id spécifié</summary>
		/// <param name="id">Id du code PMV</param>
		/// <returns>Une instance du code PMV ou null si le code est inconnu</returns>
		/// <exception cref="ArgumentNullException">Si <paramref name="id"/> est null</exception>
		/// <exception cref="ArgumentException">Si <paramref name="id"/> est invalide</exception>
		public PmvCode GetPmvCode(string id)
		{
			// The id is validated before it is inserted between quotes in the XPath predicate
			// below.
			KTL.CheckIsValidXmlId(id);

			try
			{
				var node = this.ConfigCheckout.GetConfigNode("pmv-codes/pmv-code[@id='" + id + "']");
				if (!node.Exists) return null;
				return new PmvCode(this, id, node);
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				// Non-fatal lookup errors are reported as an unknown code, the same as a missing
				// node.
				return null;
			}
		}

		/// <summary>Retourne la règle PMV identifiée par l'id spécifié</summary>
		/// <param name="id">Id de la règle PMV</param>
		/// <returns>Une instance de la règle PMV ou null si la règle est inconnue</returns>
		/// <exception cref="ArgumentNullException">Si <paramref name="id"/> est null</exception>
		/// <exception cref="ArgumentException">Si <paramref name="id"/> est invalide</exception>
		public PmvRule GetPmvRule(string id)
		{
			KTL.CheckIsValidXmlId(id);

			try
			{
				var node = this.ConfigCheckout.GetConfigNode("pmv-rules/pmv-rule[@id='" + id + "']");
				if (!node.Exists) return null;
				return new PmvRule(this, id, node);
			}
			catch (Exception e)
			{
				if (e.IsFatalError()) throw;
				return null;
			}
		}

		/// <summary>Crée une nouvelle règle PMV à partir d'un fragment XML</summary>
		/// <param name="xml">Document XML qui décrit une règle PMV</param>
		/// <returns>Id du document</returns>
		public string CreatePmvRule(string xml)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// Malformed XML throws here, before the lock is taken and before any config change.
			xmlDoc.LoadXml(xml);

			if (xmlDoc.DocumentElement == null) throw new ArgumentException("The root XML node /pmv-rule is missing", nameof(xml));
			if (xmlDoc.DocumentElement.Name != "pmv-rule") throw new ArgumentException("The root XML node must be /pmv-rule", nameof(xml));

			// Rule and code creation share this lock, so two concurrent calls cannot compute the
			// same next id.
			lock (this.Manager)
			{
				// on recherche le prochain id

				XmlNodeList existingRules = this.ConfigCheckout.SelectNodes("pmv-rules/pmv-rule");
				int maxValue = 0;
				foreach (XmlNode existingRule in existingRules)
				{
					// A missing or non-numeric id counts as 0.
					int ruleId = (int) KTL.GetAttributeLong(existingRule, "id", 0L);
					if (ruleId > maxValue) maxValue = ruleId;
				}
				// The next id is one past the highest existing id, not the counter. For example,
				// ids 1, 4 and 7 give 8, gaps are never reused, and an empty list gives 1.
				int newId = maxValue + 1;

				// On crée le noeud "pmv-rules"
				if (this.ConfigCheckout.SelectSingleNode("pmv-rules") == null)
				{
					// The container is created on the first rule so that the child can be appended
					// under it.
					this.ConfigCheckout.CreateNode("pmv-rules");
				}

				// On crée le noeud "pmv-rule"
				XmlNode nodeRule = this.ConfigCheckout.CreateNode("pmv-rules", "pmv-rule");
				KTL.SetAttribute(nodeRule, "id", newId.ToString(CultureInfo.InvariantCulture));
				KTL.SetAttribute(nodeRule, "item-guid", Guid.NewGuid().ToString());
				KTL.SetAttribute(nodeRule, "item-version", 1);
				KTL.SetAttribute(nodeRule, "item-modified", DateTime.Now);
				KTL.SetAttribute(nodeRule, "item-modified-utc", DateTime.UtcNow);
				KTL.SetAttribute(nodeRule, "item-etag", Guid.NewGuid().ToString());
				// Only the children of the submitted root are copied. Its own attributes are
				// dropped in favour of the id and item-* values set above.
				nodeRule.InnerXml = xmlDoc.DocumentElement.InnerXml;

				// The counter records the last id issued but is not read when choosing the next
				// one.
				this.ConfigCheckout.SetString("pmv-rules/@counter", newId.ToString(CultureInfo.InvariantCulture));

				// Saving inside the lock keeps the id choice and the write to file together.
				Config.Save();

				return newId.ToString(CultureInfo.InvariantCulture);
			}
		}

		/// <summary>Supprimer une règle PMV à partir de son instance</summary>
		/// <param name="rule">Règle PMV</param>
		public void DeletePmvRule(PmvRule rule)
		{
			Contract.NotNull(rule, nameof(rule));
			if (!rule.IsValid) throw new ArgumentException("rule is invalid", nameof(rule));

			var node = rule.GetNode();
			var parent = node?.ParentNode;
			if (parent != null)
			{
				lock (parent)
				{
					parent.RemoveChild(node);
				}
			}

			// The config is saved even when the node was already detached.
			Config.Save();
		}

		/// <summary>Crée un nouveau code PMV à partir d'un fragment XML</summary>
		/// <param name="xml">Document XML qui décrit un code PMV</param>
		/// <returns>Id du document</returns>
		public string CreatePmvCode(string xml)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(xml);

			if (xmlDoc.DocumentElement == null) throw new ArgumentException("Le noeud racine /pmv-code est manquant", nameof(xml));
			if (xmlDoc.DocumentElement.Name != "pmv-code") throw new ArgumentException("Le noeud racine attendu est /pmv-code", nameof(xml));

			lock (this.Manager)
			{
				// on recherche le prochain id

				XmlNodeList existingRules = this.ConfigCheckout.SelectNodes("pmv-codes/pmv-code");
				int maxValue = 0;
				foreach (XmlNode existingRule in existingRules)
				{
					int ruleId = (int) KTL.GetAttributeLong(existingRule, "id", 0L);
					if (ruleId > maxValue) maxValue = ruleId;
				}
				int newId = maxValue + 1;

				// On crée le noeud "pmv-codes"
				if (this.ConfigCheckout.SelectSingleNode("pmv-codes") == null)
				{
					this.ConfigCheckout.CreateNode("pmv-codes");
				}

				// Add to the <pmv-codes> config node
				XmlNode codeNode = this.ConfigCheckout.CreateNode("pmv-codes", "pmv-code");
				((XmlElement) codeNode).SetAttribute("id", newId.ToString(CultureInfo.InvariantCulture));
				codeNode.InnerXml = xmlDoc.DocumentElement.InnerXml;

				// persist to file
				Config.Save();

				return newId.ToString(CultureInfo.InvariantCulture);
			}
		}

		/// <summary>Supprimer un code PMV à partir de son instance</summary>
		/// <param name="code">Code PMV</param>
		public void DeletePmvCode(PmvCode code)
		{
			Contract.NotNull(code, nameof(code));
			if (!code.IsValid) throw new ArgumentException("code is invalide", nameof(code));

			var node = code.GetNode();
			var parent = node?.ParentNode;
			if (parent != null)
			{
				lock (parent)
				{
					parent.RemoveChild(node);
				}
			}

			Config.Save();
		}

		/// <summary>Retourne la liste des codes PMV</summary>
		/// <returns>Liste de chaque code PMV chargé dans le gestionnaire. Si aucune règle est active, la liste est vide</returns>
		public List<PmvCode> GetPmvCodes()
		{
			var nodes = this.ConfigCheckout.SelectNodes("pmv-codes/pmv-code");
			var rules = new List<PmvCode>(nodes.Count);
			foreach (XmlNode node in nodes)
			{
				// Codes without an id are skipped silently.
				string id = KTL.GetAttribute(node, "id", null);
				if (!string.IsNullOrEmpty(id))
				{
					// An invalid id throws and aborts the whole listing rather than skipping that
					// entry.
					KTL.CheckIsValidXmlId(id);
					// The already selected node is wrapped directly, so no second XPath lookup is
					// done per code.
					var cfg = this.ConfigCheckout.WrapConfigNodeUnsafe("pmv-codes/pmv-code[@id='" + id + "']", node);
					rules.Add(new PmvCode(this, id, cfg));
				}
			}
			return rules;
		}

		/// <summary>Retourne la liste des règles PMV</summary>
		/// <returns>Liste de chaque règle PMV chargée dans le gestionnaire. Si aucune règle est active, la liste est vide</returns>
		public List<PmvRule> GetPmvRules()
		{
			var nodes = this.ConfigCheckout.SelectNodes("pmv-rules/pmv-rule");
			var rules = new List<PmvRule>(nodes.Count);
			foreach (XmlNode node in nodes)
			{
				// Rules without an id are skipped silently. An invalid id throws on the next line
				// and aborts the listing.
				string id = KTL.GetAttribute(node, "id", string.Empty);
				if (!string.IsNullOrEmpty(id))
				{
					KTL.CheckIsValidXmlId(id);
					var cfg = this.ConfigCheckout.WrapConfigNodeUnsafe("pmv-rules/pmv-rule[@id='" + id + "']", node);
					rules.Add(new PmvRule(this, id, cfg));
				}
			}
			return rules;
		}

		/// <summary>Formate la clef d'enregistrement d'un porte-document dans PAYDETAIL</summary>
		/// <param name="pmvCode">Code PMV</param>
		/// <param name="cardId">Id du Porte-Document</param>
		/// <param name="value">Nouvelle Valeur du porte-document après débit</param>
		/// <param name="previousValue">Ancienne Valeur du porte-document avant débit</param>
		/// <param name="model">Model associé au débits</param>
		/// <param name="status">Status de la transaction</param>
		/// <returns>Clef représentant les données à enregistrer pour ce porte-document</returns>
		/// <exception cref="System.NullReferenceException">Si <paramref name="status"/> est null</exception>
		public static string BuildPaymentKey(string model, string pmvCode, string cardId, double value, double previousValue, string status)
		{
			// model|pmvCode|cardId|value|previousValue|status|crc

			var sb = new StringBuilder(model)
				.Append('|')
				.Append(pmvCode)
				.Append('|')
				.Append(cardId)
				.Append('|')
				.Append(value.ToString(CultureInfo.InvariantCulture))
				.Append('|')
				.Append(previousValue.ToString(CultureInfo.InvariantCulture))
				.Append('|')
				.Append(status.ToUpper());
			// Status is uppercased before the CRC, so the checksum covers exactly the text that is
			// stored. Fields must not contain '|' or '#', since decoding splits on them.
			long crc = CRC32.FromString(sb.ToString());
			sb.Append('|');
			// Only the low 16 bits are kept, as four hex digits. For example, a CRC of 0x1A2B3C4D
			// is written as 3C4D.
			sb.Append(KTL.Hex(crc & 0xFFFF, 4));
			return sb.ToString();
		}

		/// <summary>Combine plusieurs clefs de paiement en une seule (ex: pour le débit PMV des solutions Web)</summary>
		/// <param name="key">Clé (base64-crc qui représente le paiement de sous-partie</param>
		/// <returns>Base64-CRC qui représente tous les paiements de toutes les sous parties</returns>
		/// <example>
		/// K$1 = AAAAAAA|<br />
		/// K$2 = BBBBBBB|<br />
		/// K$3 = CCCCCCC|<br />
		/// => K$1#K$2#K$3|<br />
		/// </example>
		public static string ShrinkWrapPaymentKey(string key)
		{
			// A single key is still wrapped, so DecodeGlobalKey accepts it like a multi-part key.
			return ShrinkWrapPaymentKey(new[] { key });
		}

		/// <summary>Combine plusieurs clefs de paiement en une seule (ex: pour le débit PMV des solutions Web)</summary>
		/// <param name="keys">Ensemble des clés (base64-crc) qui représentent les paiements de sous-parties</param>
		/// <returns>Base64-CRC qui représente tous les paiements de toutes les sous parties</returns>
		/// <example>
		/// K$1 = AAAAAAA|<br />
		/// K$2 = BBBBBBB|<br />
		/// K$3 = CCCCCCC|<br />
		/// => K$1#K$2#K$3|<br />
		/// </example>
		public static string ShrinkWrapPaymentKey(IList<string> keys)
		{
			//Format: Key $ #crc (4 hexdigit)

			string key = string.Join("#", keys);
			// The same 16-bit CRC scheme covers the whole '#'-joined string and is checked by
			// DecodePaymentKey.
			key += "$" + KTL.Hex(CRC32.FromString(key) & 0xFFFF, 4);
			return key;
		}

		/// <summary>Vérifie le CRC, et extrait les informations de la clef de paiement d'un porte-document</summary>
		/// <param name="key">Clef encodée en base64-crc qui représente les détails d'un paiement</param>
		/// <returns>Clef de paiement sans son CRC</returns>
		public static string DecodePaymentKey(string key)
		{
			Contract.NotNull(key, nameof(key));
			// The last '$' is used because it is the one appended by ShrinkWrapPaymentKey.
			int p = key.LastIndexOf('$');
			if (p < 0) throw new ArgumentException("Malformed payment key! CRC not found.", nameof(key));
			// At most four characters may follow the '$'.
			if (p < key.Length - 5) throw new ArgumentException("Malformed payment key! Malformed CRC.", nameof(key));
			long u = KTL.HexDecode(key.Substring(p + 1));
			key = key.Substring(0, p);
			// The decoded value is compared with the CRC masked to 16 bits, as written by the
			// builders.
			if ((CRC32.FromString(key) & 0xFFFF) != u) throw new ArgumentException("Corrupted payment key! CRC invalid.", nameof(key));
			return key;
		}

		/// <summary>Décode une clef de Paiement global et produit l'ensemble des clef de paiement de chaque sous-compte</summary>
		/// <param name="globalKey">Clef de paiement global</param>
		/// <returns>Liste de clefs de Paiement correspondant à chaque porte-document débité. Chaque clef peut être décodée à l'aide de BuildPaymentKey</returns>
		public static string[] DecodeGlobalKey(string globalKey)
		{
			// Null or empty input returns null, not an empty array.
			if (string.IsNullOrEmpty(globalKey)) return null;
			globalKey = DecodePaymentKey(globalKey);
			string[] keys = globalKey.Split('#');
			for (int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				// A subkey from BuildPaymentKey has seven fields, so exactly six '|'. The last
				// field is its CRC.
				if (key.CountOccurences('|') != 6) throw new ArgumentException("Malformed payment subkey! Invalid number of parts.", nameof(globalKey));
				int p = key.LastIndexOf('|');
				if (p < 0) throw new ArgumentException("Malformed payment subkey! CRC not found.", nameof(globalKey));
				// At most four characters may follow the last '|'.
				if (p < key.Length - 5) throw new ArgumentException("Malformed payment subkey! Malformed CRC.", nameof(globalKey));
				long u = KTL.HexDecode(key.Substring(p + 1));
				key = key.Substring(0, p);
				if ((CRC32.FromString(key) & 0xFFFF) != u) throw new ArgumentException("Corrupted payment subkey! CRC invalid.", nameof(globalKey));
				// Each returned subkey has its CRC removed.
				keys[i] = key;
			}

			return keys;
		}

		/// <summary>Extrait le montant d'un porte-document depuis la clef de paiement, et renverse le sens de l'opération</summary>
		/// <param name="key">Clef de paiement d'un porte-document</param>
		/// <returns>Montant du porte-document si la clef est au format v2.0, sinon null</returns>
		/// <remarks>
		/// Si le débit était de +37 points (ex: 2322 => 2359), la valeur retournée est -37 pour pouvoir créditer le porte-document de la valeur inverse.
		/// </remarks>
		public static double? GetCreditAmountFromKey(string key)
		{
			Contract.NotNull(key, nameof(key));
			var parts = key.Split('|');
			// Exactly seven fields are expected, the layout BuildPaymentKey produces with its CRC
			// still attached.
			if (parts.Length != 7) return null;

			// The fourth field is the value written by BuildPaymentKey with invariant culture. It
			// must be parsed the same way, so "12.5" gives -12.5 on any locale.
			if (double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
			{ // on inverse le montant
				return -v;
			}

			return null;
		}

	}

}
