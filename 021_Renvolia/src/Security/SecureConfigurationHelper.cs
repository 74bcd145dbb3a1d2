using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Security
{
	/// <summary>Centralizes the knowledge of how to decrypt the content of the configuration file.</summary>
	public class SecureConfigurationHelper : IXmlSecureConfigReader
	{
		#region Constants...

		// Dictionary of hard-codedt xpath expresssions
		public static class XPaths
		{
			/// <summary>
			/// UpgradeConfiguration joins these into one union, so each entry must be a node-set
			/// expression. An entry starting with "/" is resolved from the document root, not from
			/// Root.
			/// </summary>
			public static List<string> WATCHDOC = new List<string>
			{
				// General
				"general/maintenance-password[not(@type=\"password\")]",																	//v1 Maintenance
				".//*/password[not(*)][not(@type=\"password\")]",																			//v2 All passwords
				"directories/directory/crypto/key-password[not(@type=\"password\")]",														//v3 Directories
				"directories/directory/crypto/key-salt[not(@type=\"password\")]",															//v4
				"directories/directory/crypto/data-salt[not(@type=\"password\")]",															//v5
				"notifications/config/smtp-password[not(@type=\"password\")]",																//v6
				// QUEUE Conversational
				"/queues/queue/netpod/km/openapi/admin-key[not(@type=\"password\")]",														//v7
				"/queues/queue/netpod/km/openapi/openapi-pwd[not(@type=\"password\")]",														//v8
				"/queues/queue/netpod/wes/device-password[not(@type=\"password\")]",														//v9
				"/queues/queue/xerox/eip/device-password[not(@type=\"password\")]",															//v10
				"/queues/queue/wes/device-password[not(@type=\"password\")]",																//v11
				// INSTANCE
				"/instances/instance/device/password[not(@type=\"password\")]",																//v12
				"/instances/instance/device/soap/password[not(@type=\"password\")]",														//v13
				"/instances/instance/device/ldap/bindpassword[not(@type=\"password\")]",													//v14
				"/instances/instance/device/admin-key[not(@type=\"password\")]",															//v15
				"/instances/instance/device/openapi-pwd[not(@type=\"password\")]",															//v16
				"/groups/group/snmp-config/snmpv3/auth-passphrase[not(@type=\"password\")]",												//v17
				"/groups/group/snmp-config/snmpv3/privacy-passphrase[not(@type=\"password\")]",												//v18
				// PAYBOX
				"/paybox/pbx_secretkey[not(@type=\"password\")]",																			//v19
				//dsp
				"dsp/web/ssl-p12-password[not(@type=\"password\")]",
			};

			public static List<string> TELEMETRY = new List<string>
			{
				// General
				"general/maintenance-password[not(@type=\"password\")]",																	//v1 Maintenance
				".//*/password[not(*)][not(@type=\"password\")]",																			//v2 All passwords
				"directories/directory/crypto/key-password[not(@type=\"password\")]",														//v3 Directories
				"directories/directory/crypto/key-salt[not(@type=\"password\")]",															//v4
				"directories/directory/crypto/data-salt[not(@type=\"password\")]",															//v5
				"notifications/config/smtp-password[not(@type=\"password\")]",																//v6
				"mail/pwd[not(@type=\"password\")]",																						//v7
				// BDD
				"cards/database/crypto/key-password[not(@type=\"password\")]",																//v9
				"cards/database/crypto/key-salt[not(@type=\"password\")]",																	//v10
				"cards/database/crypto/data-salt[not(@type=\"password\")]",																	//v11
				"dsp/web/ssl-p12-password[not(@type=\"password\")]"																			//v12
			};

			public static List<string> NOTIFICATIONSERVER = new List<string>
			{
				// General
				"dsp/web/ssl-p12-password[not(@type=\"password\")]"																			//v1 dsp
			};
		}

		public static class Algorithms
		{
			/// <summary>
			/// Empty means the node carried no algo. Decrypt returns such values untouched.
			/// </summary>
			public const string None = "";
			public const string PlainText = "plain";
			public const string ROT13 = "rot13";
			public const string Base64 = "base64";
			public const string Baka = "baka";
			public const string ObsoleteBaka = "obsoletebaka";
			public const string AES = "aes";

			public static bool IsValid(string algorithm)
			{
				// None and ObsoleteBaka are not valid choices: they can be read but never selected
				// for writing.
				return algorithm == PlainText
				       || algorithm == ROT13
				       || algorithm == Base64
				       || algorithm == Baka
				       || algorithm == AES;
			}

			public static List<string> GetUsefullList()
			{
				return new List<string>
				{
					ROT13,
					Base64,
					Baka,
					AES
				};
			}
		}

		/// <summary>Suffixe XPath pour les nodes qui ne sont pas encore marqués comme mot de passe.</summary>
		private const string NOT_A_PASSWORD_SUFFIX = "[not(@type=\"password\")]";

		/// <summary>Xpath qui permet de sélectionner tous les nodes qui stockent des mots de passe.</summary>
		public const string ALL_TYPE_PASSWORD_XPATH = ".//*[@type=\"password\"]";///!!!Attention pour utiliser les sélecteurs en c# il faut mettre le . avant le //

		/// <summary>Valeur utilisée par le WCLI à la place du mot de passe</summary>
		public const string PASSWORD_REPLACEMENT_TOKEN = "********";
		#endregion

		/// <summary>
		/// Le node root de l'instance. C'est dans cet instance du Node que l'on devrait trouver la racine de fichier de configuration.
		/// En fait le root de l'instance n'est pas la racine du document, car la plupart des classes qui utilise la config cible un
		/// node parent et vont chercher ensuite les sources en descendant.
		/// </summary>
		ConfigNode Root;

		/// <summary>
		/// Initialise une nouvelle instance de la classe SecureConfigurationHelper.
		/// </summary>
		/// <param name="root">Instance du nouveau pointant vers le sources pour laquelle on va gérer l'encryption des mots de passe.</param>
		public SecureConfigurationHelper(ConfigNode root)
		{
			this.Root = root;
		}

		/// <summary>Détermine si le chiffrement des mots de passe est activé.</summary>
		public bool IsEnabled { get; set; }

		/// <summary>Gets the current algorithm used by the configuration file to get secure-type content.</summary>
		/// <remarks>
		/// If content is encoded using an algorigthm X and this property returns another algorithm, the content will *still* be able to be decoded,
		/// as long as the algorithm X is suppored by this class.
		/// </remarks>
		public ISecretAlgorithm Algorithm
		{
			get
			{
				// While disabled this always yields plain text, whatever SetAlgorithm stored. The
				// stored algorithm is kept for when encryption is turned back on.
				if (!this.IsEnabled)
				{//l'encrption est désactivée tout les mot de passe doivent être en claire.
					return PlainTextCryptor.Instance;
				}
				return s_algorithm;//sinon on retourne l'algorithme utilisé pour décypher 
			}
		}

		/// <summary>Change the current algorithm.</summary>
		/// <param name="algo">Name of the new algorithm to use.</param>
		/// <param name="basekey">Base key to use (salt). Ignored by some algorithm.</param>
		/// <exception cref="ArgumentNullException">Either <paramref name="algo"/> or <paramref name="basekey"/> are null.</exception>
		public void SetAlgorithm(string algo, string basekey)
		{
			Contract.NotNull(algo, nameof(algo));
			Contract.NotNull(basekey, nameof(basekey));

			this.SetAlgorithm(CreateAlgorithm(algo, basekey));
		}

		/// <summary>Change the current algorithm.</summary>
		/// <param name="alg">Instance or the new algorithm to use.</param>
		/// <exception cref="ArgumentNullException"><paramref name="alg"/> is null.</exception>
		public void SetAlgorithm(ISecretAlgorithm alg)
		{
			Contract.NotNull(alg, nameof(alg));

			// This only replaces the algorithm and leaves stored values as they are.
			// ChangeAlgorithm is the one that re-encodes them.
			s_algorithm = alg;
		}

		/// <summary>Initialisation d'une nouvelle instance de la classe SecureConfigurationHelper </summary>
		/// <param name="baseKey">
		/// Balise pour le traitement de l'encryption.
		/// Dans le cas où cette balise est vide le serveur vas chercher la valeur directement dans le fichier de config.
		/// </param>
		public bool Init(string baseKey = null)
		{
			// L'encryption est-elle validé ?
			this.IsEnabled = Root.GetBoolean("general/password-encryption/enabled", false);
			// Quel est l'algorithme à utiliser ?
			var algo = Root.GetString("general/password-encryption/algorithm", "plain");

			// An empty argument falls back to the key derived from the configuration. Only aes
			// makes use of it.
			if (string.IsNullOrEmpty(baseKey))
			{
				baseKey = GetPasswordEncryptionBaseKey();
			}

			// IsEnabled was read above. From here on, Algorithm returns plain text when encryption
			// is off, and every marked node is converted to plain.
			this.SetAlgorithm(CreateAlgorithm(algo, baseKey));

			// On va rechercher tous les noeuds qui contiennent des informations cryptées
			var xmlNodes = Root.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
			bool modified = false;
			foreach (XmlElement node in xmlNodes)
			{
				// Si l'algo utilisé dans le node est le même que celui dans la conf alors Skip
				if (node.GetAttribute("algo") == this.Algorithm.Type)
				{
					// A node already in the current algorithm is left untouched, so its etag stays
					// valid.
					continue;
				}

				try
				{
					// The node is read with its own algo and written with the current one, which
					// also gives it a new etag. An aes node read while another algorithm is
					// current, or while encryption is off, fails here and stays as it was.
					SetEncryptedString(node, GetEncryptedString(node, null), null);

					//Important, indique que le fichier a été changé
					modified = true;
				}
				catch (Exception ex)
				{
					if (ex.IsLikelyBug())
					{
						Sioux.Error("Unable to encrypt the node <" + node.Name + "> from '" + (node.HasAttribute("algo") ? node.GetAttribute("algo") : "") + "' to '" + this.Algorithm.Type + "'", ex);
					}
					else
					{
						Sioux.Error($"Unable to encrypt the node <{node.Name}> from '{(node.HasAttribute("algo") ? node.GetAttribute("algo") : "")}' to '{this.Algorithm.Type}': [{ex.GetType()}] {ex.Message}");
					}
				}
			}
			// True means the document changed and the caller has to save it.
			return modified;
		}

		/// <summary>Adds all the default encryption items to the configuration</summary>
		/// <param name="xPathsList">We don't give this list to the tool to know which node are password</param>
		public void UpgradeConfiguration(List<string> xPathsList)
		{
			if (Sioux.IsProfile)
			{
				Sioux.Profile("Upgrading configuration to add everything the crypto needs");
			}

			// Defaults are added only when missing, so existing settings survive repeated
			// upgrades.
			if (Root.SelectSingleNode("general/password-encryption/enabled") == null)
			{
				Root.SetBoolean("general/password-encryption/enabled", false);
			}

			if (Root.SelectSingleNode("general/password-encryption/algorithm") == null)
			{
				Root.SetString("general/password-encryption/algorithm", Algorithms.AES);
			}

			//On ajoute l'attribut password à tous les nodes déclarés
			var result = Root.SelectNodes(string.Join(" | ", xPathsList));
			foreach (XmlNode passNode in result)
			{
				((XmlElement)passNode).SetAttribute("type", "password");
			}

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"There were {result.Count} nodes identified as password");
			}
		}

		/// <summary>Obtains the content of the node as it should be read by Watchdoc.</summary>
		/// <param name="node">Node to read.</param>
		/// <param name="defaultValue">Value returned if the node does not exist or is empty.</param>
		/// <param name="algorithm">Algorithm used to decode the content if needed. If null, the content will not be decoded.</param>
		/// <returns>The context of the node if it exists, or <paramref name="defaultValue"/> if the node does not exist.</returns>
		public string GetEncryptedString(XmlNode node, string defaultValue, ISecretAlgorithm algorithm = null)
		{
			if (node == null)
			{
				return defaultValue;
			}

			// Pas un mot de passe ?
			if ("password" != KTL.GetAttribute(node, "type", String.Empty))
			{
				// GetStringCore fonctionne avec un object de type XmlNode, GetString fonctionne avec le père du node
				return Config.GetStringCore(node, defaultValue);
			}

			// An explicit algorithm wins. Otherwise the current one is used only while encryption
			// is enabled. With null, decoding goes by the node's own algo attribute, so values
			// that need no key stay readable while encryption is off.
			algorithm = algorithm ?? (IsEnabled ? this.Algorithm : null);

			string tmpValue;

			try
			{
				// An empty stored value comes back as empty, not as defaultValue. defaultValue
				// only replaces an empty decoded result.
				var password = node.InnerText;

				//If the password is empty (non set), no decryption is necessary
				if (string.IsNullOrEmpty(password)) return password;

				//Besoin de connaître l'algorithme dans le node pour le décodage ?
				string algo = node.Attributes?["algo"]?.Value;
				// The given instance is used only when the node's algo matches it. This is the
				// only way an aes value gets decoded, because Decrypt refuses aes by name.
				if (!string.IsNullOrEmpty(algo)
				    && algorithm != null
				    && algo == algorithm.Type)
				{ //Mot de passe crypté avec l'algorithme attendu, pas besoin de faire la conversion
					return algorithm.Decrypt(password);
				}

				//Le mot de passe est encodé avec un algorithme quelconque, on tente de le décoder avant de retourner le résultat
				tmpValue = Decrypt(password, algo);
			}
			catch (Exception ex)
			{
				// Failures are logged with the node's algo and etag, then rethrown, so each caller
				// decides whether to skip the node or stop.
				if (ex.IsFatalError()) throw;

				if (Sioux.IsError) Sioux.Error("Unable to decrypt the '" + node.Name + "' node with '" + node.Attributes?["algo"]?.Value + "' algorithm and '" + node.Attributes?["etag"]?.Value + "' etag");

				throw;
			}

			if (string.IsNullOrEmpty(tmpValue))
			{
				return defaultValue;
			}
			return tmpValue;
		}

		/// <summary>Updates the specified node by setting its content.</summary>
		/// <param name="node">Node to update.</param>
		/// <param name="value">Content of the node, before being encoded using <paramref name="cryptor"/>.</param>
		/// <param name="cryptor">Algorithm to use to encode the content of the node. If null, the value of the <see cref="Algorithm"/> property is used.</param>
		public void SetEncryptedString(XmlNode node, string value, ISecretAlgorithm cryptor = null)
		{
			if (!(node is XmlElement element))
				throw new NotSupportedException("Can encrypt of the content of an XML attribute in the configuration");

			cryptor = cryptor ?? this.Algorithm;
			try
			{
				var tmpToSave = cryptor.Encrypt(value);
				if (tmpToSave == null)
				{
					// A null encoding clears the element entirely, including any child nodes.
					element.InnerXml = string.Empty;
				}
				else
				{
					element.InnerText = tmpToSave;
				}

				element.SetAttribute("type", "password");
				element.SetAttribute("algo", cryptor.Type);
				// Every write issues a new etag. A fragment handed out earlier with the old etag
				// then no longer matches, and UpdateXmlNodeWithPasswordEncryptedValue refuses it.
				element.SetAttribute("etag", Guid.NewGuid().ToString());
			}
			catch (Exception ex)
			{
				if (ex.IsFatalError()) throw;

				if (Sioux.IsError) Sioux.Error(string.Format("Failed to encrypt something using the '{0}' cryptor", cryptor), ex);

				// On failure the element gets the unencoded value back with no algo or etag.
				// Decrypt treats a missing algo as plain text, so readers take the value as is.
				element.InnerText = value;
				element.RemoveAttribute("algo");
				element.RemoveAttribute("etag");

				throw;
			}
		}

		/// <summary>Décrypte un mot de passe à partir de son algo</summary>
		/// <param name="value">String du mot de passe dans la conf.</param>
		/// <param name="algo">Algo du mot de passe.</param>
		/// <returns>Retourne la valeur du mot de passe clair</returns>
		public string Decrypt(string value, string algo)
		{
			// A missing algo attribute means plain text, and an empty one returns the value
			// untouched. ObsoleteBaka can be read here although CreateAlgorithm cannot build it.
			var algorithm = algo ?? Algorithms.PlainText;
			switch (algorithm)
			{
				case Algorithms.None: //None means unspecified
					return value;
				case Algorithms.PlainText:
					{
						return PlainTextCryptor.Instance.Decrypt(value);
					}
				case Algorithms.Baka:
					{
						return BakaCryptor.Instance.Decrypt(value);
					}
				case Algorithms.ObsoleteBaka:
					{
						return BakaCryptor.Instance.ObsoleteDecrypt(value);
					}
				case Algorithms.Base64:
					{
						return Base64Cryptor.Instance.Decrypt(value);
					}
				case Algorithms.ROT13:
					{
						return Rot13Cryptor.Instance.Decrypt(value);
					}
				case Algorithms.AES:
					{ //Can't decrypt anymore
						// No key is at hand on this path, so aes values are only readable through
						// GetEncryptedString, when the node's algo matches the algorithm it uses.
						throw new NotSupportedException("Cannot decrypt value that uses a custom AES policy because we don't know the decryption key!");
					}
				default:
					throw new System.Security.SecurityException("Cannot decrypt value because it is specifying an unknown or unsuported algorithm");
			}
		}

		/// <summary>
		/// Returns the base XPath for XML nodes that are encrypted using an algorithm based on a key.
		/// </summary>
		public string GetKeyBasedAlgorithmXPath()
		{
			// This is only a predicate to append to an element selector. ALL_TYPE_PASSWORD_XPATH
			// followed by it selects the aes nodes.
			return $"[@algo=\"{Algorithms.AES}\"]";
		}

		/// <summary>Change the current content encoding.</summary>
		/// <param name="cryptor">New algorithm to use.</param>
		public void ChangeAlgorithm(ISecretAlgorithm cryptor)
		{
			cryptor = cryptor ?? PlainTextCryptor.Instance;

			if (Sioux.IsDebug) Sioux.Debug("Re-encrypt all the password encryption using the '" + cryptor.Type + "' cryptor");

			// XPaths for nodes that hold a password
			var result = Root.SelectNodes(SecureConfigurationHelper.ALL_TYPE_PASSWORD_XPATH);
			if (result != null && result.Count > 0)
			{
				lock (result)
				{
					foreach (XmlNode password in result)
					{
						// A node that fails keeps its previous text and algo attribute, and the
						// remaining nodes are still converted.
						try
						{
							// Change the encryption algorithm
							this.SetEncryptedString(password, this.GetEncryptedString(password, null, this.Algorithm), cryptor);
						}
						catch (Exception ex)
						{
							if (Sioux.IsError) Sioux.Error("Impossible to decrypt / encrypt the node. Skipping it... [" + ex.GetType().Name + "] " + ex.Message);
						}
					}
				}
			}

			// This is set after the loop so nodes are read with the old Algorithm and written with
			// the new cryptor.
			this.SetAlgorithm(cryptor);

			if (Sioux.IsDebug) Sioux.Debug($"There were {result.Count} affected by the cryptor change");
		}

		/// <summary>
		/// Pour être utilisé sur la copie de sauvegarde.
		/// Remplace les innerText des node qui ont un attribut type cyrpto par un nom de technique de cryptage / Décryptage (Caractère de remplaceùent)
		/// pour la synchronisation avec le webClient.
		/// </summary>
		/// <param name="node">Is the node to verify.</param>
		/// <returns>Returns the descendant node with its replaced content.</returns>
		public XmlNode GetDescendantsPasswordCensoredNode(XmlNode node)
		{
			if (node == null)
				return null;

			var setPasswordToReplaced = node.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
			if (setPasswordToReplaced == null || setPasswordToReplaced.Count == 0)
			{//no node affected, no action to do.
				// With no password nodes, the original node is returned rather than a copy.
				return node;
			}

			//make sure every node as an etag so a CLI can update the status quo (and add the real password)
			foreach (XmlNode td in setPasswordToReplaced)
			{
				if (td.Attributes?["etag"] == null) //no etag
				{
					// The etag is added to the live node before cloning. The censored copy and the
					// configuration then share it, so the client's reply can be matched back.
					KTL.SetAttribute(td, "etag", Guid.NewGuid());
				}
			}

			//clone the node so the original won't be changed
			XmlNode clone = node.CloneNode(true);

			var clonedPasswordNodes = clone.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
			// Replace content of password fileds with the obsfucation characters
			foreach (XmlNode td in clonedPasswordNodes)
			{
				// UpdateXmlNodeWithPasswordEncryptedValue compares against this exact token to
				// recognise an unchanged password.
				td.InnerText = PASSWORD_REPLACEMENT_TOKEN;
			}
			if (Sioux.IsDebug) Sioux.Debug($"{setPasswordToReplaced.Count} nodes affected by the replacement of the innerText by {PASSWORD_REPLACEMENT_TOKEN}");

			//return the result;
			return clone;
		}

		/// <summary>
		/// A utilsier pour partager les passwords avec un autre système qui n'a pas la clef de déchiffrement.
		/// Nous devons enlever les etag en fin de node pour ne pas avoir de faux position comme quoi les node on changé.
		/// </summary> 
		/// <param name="parentNode">Node à traiter</param>
		/// <param name="stripAlgo">Retire aussi l'algo</param>
		/// <returns>Retourne un node parent traité</returns>
		public XmlNode GetDescendantsPasswordDecipheredNode(XmlNode parentNode, bool stripAlgo = false)
		{
			if (Sioux.IsDebug) Sioux.Debug("Deciphering a node for share with another system");

			if (parentNode == null) return null;

			// Cloner le node afin de ne pas modifier les données en place
			XmlNode clone = parentNode.CloneNode(true);

			//On récupère tout les nodes qui on un password dans l'objet cloné.
			var setPasswords = clone.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
			if (setPasswords == null || setPasswords.Count == 0)
			{ // On a rien à faire il n'y a pas de node qui a été modifié
				return clone;
			}

			foreach (XmlNode node in setPasswords)
			{
				// A node that cannot be decoded throws and aborts the whole copy. The live
				// configuration is untouched because only the clone is written.
				node.InnerText = GetEncryptedString(node, null);

				if (node.Attributes?["etag"] != null)
				{
					node.Attributes.RemoveNamedItem("etag");
				}

				if (stripAlgo)
				{
					if (node.Attributes?["algo"] != null)
					{
						node.Attributes.RemoveNamedItem("algo");
					}
				}
			}

			if (Sioux.IsDebug) Sioux.Debug($"{setPasswords.Count} nodes were successfully deciphered");
			return clone;
		}

		/// <summary>Mets à jour le node passez en paramètre mais pas sur le disque en chiffrant les informations modifiées.</summary>
		/// <param name="parentNode">Node qui posséde les information à traiter.</param>
		public void UpdateXmlNodeWithPasswordEncryptedValue(XmlNode parentNode)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Updating XML node '{parentNode.Name}'");

			// Ne pas passer par parent.OwnerDocument.SelectNodes. Si nous devons travailler sur un fragment qui n'a pas été lu
			// directement depuis le disque, l'objet Document contenu dans l'objet va se retrouver incohérent.

			//On récupère tout les nodes qui on un password dans l'objet qui nous est passé en paramètre (qui est donc cloné).
			var setPasswords = parentNode.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
			if (setPasswords == null || setPasswords.Count == 0)
			{ // On a rien à faire il n'y a pas de node qui a été modifié
				return;
			}

			// On va rechercher tous les node qui ont un etag
			var setEtags = parentNode.SelectNodes(".//*[@etag]");
			bool found;
			if (setEtags != null && setEtags.Count > 0)
			{
				// On va rechercher un password par etag pour vérifier que pendant l'exécution aucune autre écriture dans le fichier de configuration ne sois survenu.
				foreach (XmlNode node in setEtags)
				{
					if (!string.IsNullOrEmpty(node.Attributes?["etag"]?.Value))
					{
						// Each non-empty etag in the fragment must still exist in the live
						// configuration. Every re-encoding issues a new etag, so a missing one
						// means the file was rewritten after the fragment was handed out. The
						// throw happens before any node in the fragment is changed.
						found = Config.SelectSingleNode(".//*[@etag=\"" + node.Attributes?["etag"]?.Value + "\"]") != null;

						if (!found)
						{
							throw new System.InvalidOperationException("Impossible to save the configuration because someone, somewhere have already modified it");
						}
					}
				}
			}

			// On va mettre à jours tout les password
			int nbSkip = 0;

			foreach (XmlNode passwordNode in setPasswords)
			{
				// L'utilisateur n'a pas changé le mot de passe donc on le replace
				if (passwordNode.InnerText == PASSWORD_REPLACEMENT_TOKEN)
				{
					// A node still holding the replacement token was not edited by the client. Its
					// stored encoded text and algo are copied back from the live node instead of
					// encoding the token itself.
					if (passwordNode.Attributes?["etag"]?.Value != null)
					{
						//WCLI a signalé que le password était manquant, ce devrait plus être le cas.
						if (passwordNode.Attributes?["etag"]?.Value == string.Empty)
						{
							//--------------------------------------------------------------------------
							// Cas d'un WCLI qui aurait envoyé les informations sans etag (ce cas est censé ne plus se produire)
							//--------------------------------------------------------------------------
							string prefix = "." + (parentNode.Name == Root.Node.Name ? "" : "//" + parentNode.Name);

							// On itère en remontée afin de constituer le chemin qui vas permettre de retrouver le node d'origine
							// Si le node possède un attribut id, alors l'icrémentation des index est annulée.
							XmlNode crtNode = passwordNode;
							// An empty etag is what RemoveEtagsBecauseImWCLI leaves behind, so the
							// live node is found by rebuilding its path from element names and id
							// attributes. Each ancestor up to the topmost adds one segment. For
							// example, <instance id="7"><device><password> gives
							// /instance[@id="7"]/device/password.
							string xpath = string.Empty;
							while (crtNode.ParentNode != null)
							{
								string nodeNameWithPossibleIdAttribute = crtNode.Name;
								// Prise en compte de la spécificité des nodes avec un attribut id !
								if (crtNode.Attributes?["id"]?.Value != null)
								{
									nodeNameWithPossibleIdAttribute += "[@id=\"" + crtNode.Attributes["id"].Value + "\"]";
								}
								xpath = $"/{nodeNameWithPossibleIdAttribute}{xpath}";
								crtNode = crtNode.ParentNode;
							}

							var looseNode = Root.SelectNodes($"{prefix}/{xpath}[@etag]");
							// Only a unique match is used as the source, so the text is never
							// copied from one of several candidates.
							if (looseNode.Count == 1)
							{ // C'est le seul de tous les candidats dans l'entiereté de la conf
								//On met à jour la valeur à partir du node d'origine
								passwordNode.InnerText = looseNode[0].InnerText;
								KTL.SetAttribute(passwordNode, "etag", looseNode[0].Attributes["etag"]?.Value);
								KTL.SetAttribute(passwordNode, "algo", looseNode[0].Attributes["algo"]?.Value);

							}
							else
							{ // Ce cas ne devrait plus se produire grace à la vérification des password en debur de code.

								// C'est plusieurs fois le même node dedans on change rien dans la conf mais je remet un etag comme cela si un wcli
								//est concerné il pourra recevoir le nouveau mot de passe pour faire l'action qui va bien.
								KTL.SetAttribute(passwordNode, "etag",
												 Guid.NewGuid());

								// The first path matched several nodes. This second path pins each
								// level by its position among same-named siblings and stops at the
								// first ancestor that has an id.
								if (looseNode.Count != 0)
								{
									//Deuxieme essais si on avait pas d'attribut id sur le node parent
									//version qui sélectionne le Xpath avec les index dans les node pour identifier des candidats.
									crtNode = passwordNode;
									xpath = string.Empty;
									while (crtNode.ParentNode != null)
									{
										string nodeNameWithPossibleIdAttribute = crtNode.Name;
										// Prise en compte de la spécificité des nodes avec un attribut id !
										if (crtNode.Attributes?["id"]?.Value != null)
										{
											nodeNameWithPossibleIdAttribute += "[@id=\"" + crtNode.Attributes["id"].Value + "\"]";
											//Sortie de boucle while
											xpath = $"/{nodeNameWithPossibleIdAttribute}{xpath}";
											break;
										}
										// XPath positions start at 1, hence the preceding-sibling
										// count plus one. The third <instance> without an id
										// becomes instance[3].
										nodeNameWithPossibleIdAttribute += $"[{crtNode.SelectNodes("preceding-sibling::" + crtNode.Name).Count + 1}]";
										xpath = $"/{nodeNameWithPossibleIdAttribute}{xpath}";
										crtNode = crtNode.ParentNode;
									}

									looseNode = Root.SelectNodes($"{prefix}/{xpath}[@etag]");
									if (looseNode.Count == 1)
									{// C'est le seul de tous les candidats dans l'entiereté de la conf
										//On met à jour la valeur à partir du node d'origine
										passwordNode.InnerText = looseNode[0].InnerText;
										KTL.SetAttribute(passwordNode, "etag", looseNode[0].Attributes["etag"]?.Value);
										KTL.SetAttribute(passwordNode, "algo", looseNode[0].Attributes["algo"]?.Value);
									}
								}
							}
						}
						else
						{
							// on va rechercher un node avec un etag identique en s'assurant qu'il est unique dans le fichier.
							XmlNode tmpNode = Root.SelectSingleNode(".//*[@etag=\"" + passwordNode.Attributes["etag"].Value + "\"]");
							// Mettre à jour le cryptage
							passwordNode.InnerText = tmpNode.InnerText;
							if (tmpNode.Attributes?["algo"]?.Value != null)
							{
								KTL.SetAttribute(passwordNode, "algo", tmpNode.Attributes["algo"].Value);
							}
						}

						// Every token node counts as unchanged here, whichever branch ran.
						nbSkip++;

						// Rien d'autre à faire
						continue;
					}
				}
				//mettre à jour le cryptage si nécessaire
				this.SetEncryptedString(passwordNode, passwordNode.InnerText);
			}

			if (Sioux.IsDebug) Sioux.Debug($"{setPasswords.Count} nodes were updated which {nbSkip} remained unchanged");
		}

		/// <summary>(deprecated) Utilisé par le code pour défaire les informations utile pour le déchiffrement des informations.</summary>
		/// <remarks>
		/// Ne pas utiliser l'attribut password pour retrouver les node qui ont des mots de passe !<br/>
		/// Note: RemoveEtags est la manière officiel de résoudre le problème.
		/// </remarks>
		/// <param name="node">Node à Modifier</param>
		[Obsolete("Please use the certificates from now on...")]
		public static void RemoveEtagsBecauseImWCLI(XmlNode node)
		{
			if (Sioux.IsDebug) Sioux.Debug("Updating XML node for WCLI '" + node.Name + "'");

			var nodePasswords = node.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
			if (nodePasswords == null || nodePasswords.Count == 0)
			{
				return;
			}

			// L'etag n'est utile pour le traitement d'arrière plan
			foreach (XmlNode nodePassword in nodePasswords)
			{
				// The etag is set to an empty string rather than removed.
				// UpdateXmlNodeWithPasswordEncryptedValue treats an empty etag as the signal to
				// locate the node by its path.
				KTL.SetAttribute(nodePassword, "etag", string.Empty);
			}

			if (Sioux.IsWarning) Sioux.Warning($"There is a total of {nodePasswords.Count} nodes that may have a wrong password because we cannot transfer password using WCLI");
		}

		/// <summary>Clears the current password cryptor policy and reverts all passwords to plain text.</summary>
		/// <returns>False if something went wrong, otherwise true.</returns>
		/// <remarks>In the near future we should not allow plaintext passwords in the configuration file.</remarks>
		public bool DisableEncryption()
		{
			if (Sioux.IsDebug) Sioux.Debug("Disabling password encryption in config file");

			// XPaths for nodes that hold a password
			var setOfPasswordNodes = Config.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
			// This returns false only when the selection gives null. Per-node failures never make
			// it return false.
			if (setOfPasswordNodes == null) return false;

			// Change the encryption algorithm
			foreach (XmlNode password in setOfPasswordNodes)
			{
				try
				{
					// The stored algorithm is passed explicitly because
					// ChangePasswordEncryptionStatus clears IsEnabled first. After that, the
					// Algorithm property reports plain text.
					SetEncryptedString(password, GetEncryptedString(password, null, s_algorithm), PlainTextCryptor.Instance);
				}
				catch (Exception)
				{ //Can't decrypt, so set to empty
					// A value that cannot be decoded is replaced by an empty one, so that password
					// must be entered again.
					SetEncryptedString(password, string.Empty, PlainTextCryptor.Instance);
				}
			}

			if (Sioux.IsDebug) Sioux.Debug($"{setOfPasswordNodes.Count} nodes affected by the deactivation of password encryption");

			return true;
		}

		/// <summary>Removes all password encryption from a configuration file.</summary>
		/// <returns>False if something went wrong, otherwise true.</returns>
		/// <remarks>This method does not changes the current algorithm or the IsEnabled property.</remarks>
		public bool RemoveEncryption()
		{
			if (Sioux.IsDebug) Sioux.Debug("Deleting password encryption in config file");

			// XPaths for nodes that hold a password
			var setOfPasswordNodes = Config.SelectNodes(ALL_TYPE_PASSWORD_XPATH);
			if (setOfPasswordNodes == null) return false;

			// Change the encryption algorithm
			foreach (XmlNode password in setOfPasswordNodes)
			{
				// A decoding failure propagates and leaves the earlier nodes already decoded. The
				// type attribute stays, so these nodes are still selected as password nodes.
				password.InnerText = GetEncryptedString(password, null);
				if (password is XmlElement element)
				{
					element.RemoveAttribute("etag");
					element.RemoveAttribute("algo");
				}
			}

			if (Sioux.IsDebug) Sioux.Debug($"{setOfPasswordNodes.Count} nodes affected by the deletion of password encryption");

			return true;
		}

		/// <summary>Enable or disable password encryption following the information in the configuration file.</summary>
		/// <param name="isEnabled">If true, enable password encryption, otherwise disable password encryption</param>
		/// <param name="type">Algorithm used to encode passwords in the configuration file.</param>
		/// <param name="baseKey">If <paramref name="type"/> is a public-key based algorithm (AES), a base public key used to encode our password. Otherwise, should be set to <c>null</c>.</param>
		/// <exception cref="SecurityException">The specified <paramref name="type"/> is not supported.</exception>
		/// <remarks>
		/// This changes the IsEnabled and the current algorithms.
		/// </remarks>
		public void ChangePasswordEncryptionStatus(bool isEnabled, string type, string baseKey = null)
		{
			// The cryptor is built first, so an unknown type throws SecurityException before
			// IsEnabled or any node changes.
			var cryptor = this.CreateAlgorithm(type, baseKey);
			if (this.IsEnabled != isEnabled)
			{
				// IsEnabled is updated before re-encoding. When enabling, ChangeAlgorithm reads
				// the nodes with the previously remembered algorithm, because Algorithm now
				// returns s_algorithm.
				this.IsEnabled = isEnabled;

				// Changed the encryption status
				if (!isEnabled)
				{ // On décrypte tout
					this.DisableEncryption();
				}
				else
				{ // Encryption is used, so change the password encoding to the specified algorithm
					ChangeAlgorithm(cryptor);
					return;
				}
			}

			// While disabled, the new algorithm is only remembered. The Algorithm property keeps
			// returning plain text until encryption is enabled again.
			if (!this.IsEnabled)
			{//do not change the encryption method of the passwords when encryption got disabled, only remember the algorithm
				this.SetAlgorithm(cryptor);
				return;
			}
			if (type != this.Algorithm.Type)
			{//if we switch to another encryption method, passwords must be re-crypted
				ChangeAlgorithm(cryptor);
			}
			else if (this.Algorithm.IsKeyBased && !string.IsNullOrEmpty(baseKey))
			{ //The current algorithm is key-based and we've been given a new one, change it
				// Same key-based type with a new key: the derived key changes, so every value must
				// be re-encoded.
				ChangeAlgorithm(cryptor);
			}
		}

		/// <summary>Create a new encryption algorithm instance.</summary>
		/// <param name="name">Name of the algorithm to create</param>
		/// <param name="baseKey">Salt key used by algorithm that require it.</param>
		/// <returns>An new instance of the encryption algorithm.</returns>
		/// <exception cref="SecurityException">The specified algorithm name is unknown or cannot be created.</exception>
		public ISecretAlgorithm CreateAlgorithm(string name, string baseKey)
		{
			var algorithm = name ?? Algorithms.PlainText;
			switch (algorithm)
			{
				case Algorithms.PlainText:
					return PlainTextCryptor.Instance;
				case Algorithms.AES:
					// An empty key is replaced by the configuration's base key, so values written
					// here match those written through Init.
					if (string.IsNullOrEmpty(baseKey))
					{// Quoi que tu dise AES a besoin d'une clef potable...
						baseKey = GetPasswordEncryptionBaseKey();
					}
					return new AesCryptor(baseKey);
				case Algorithms.Baka:
					return BakaCryptor.Instance;
				case Algorithms.Base64:
					return Base64Cryptor.Instance;
				case Algorithms.ROT13:
					// This returns a new instance rather than the shared one. The class holds no
					// state, so both behave the same.
					return new Rot13Cryptor();
				default:
					// None and ObsoleteBaka end up here: Decrypt can read them, but they cannot be
					// created.
					throw new SecurityException("Unknown or unsupported algorithm name '" + name + "'");
			}
		}

		/// <summary>
		/// Retourne la valeur qui sert de clé de base pour l'encrptyion des mots de passe.
		/// </summary>
		/// <returns>La clé de base.</returns>
		public string GetPasswordEncryptionBaseKey()
		{
			// Avant le release de la version4.005 notre clé de base est l'item-guid du server SINGLE.
			// Avec le multidomain il se peut que personne ne soit du mode SINGLE.
			// Dans ces conditions il faut prendre comme clé de base l'item-guid du domaine primaire.

			string passwordEncryptionBaseKey;

			// This value seeds the AES key. Changing the site mode, the item-guid or server-dns
			// makes existing aes values unreadable.
			var singleServerMode = this.Root.SelectSingleNode("server/local/site-mode");

			if (singleServerMode != null)
			{ //Site mode attribute present, domain is supported

				// The comparison is in invariant lower case, so SINGLE and Single also match.
				if (singleServerMode.InnerText.ToLower(CultureInfo.InvariantCulture) == "single")
				{ // C'est bien un server SINGLE

					// Cet attribute devrait être identique pour l'item-guid du domaine single et watchdoc est install.
					// Retourne string.Empty si rien n'est trouvé.
					passwordEncryptionBaseKey = this.Root.SelectSingleNode("server/local")?.Attributes?["item-guid"]?.Value ?? string.Empty;
				}
				else
				{ // C'est encore compliqué en mode multidomain donc on le prend ce domaine comme clef de base
					// This takes the first domain-info in document order.
					passwordEncryptionBaseKey = this.Root.SelectSingleNode("domains/domain/domain-info")?.Attributes?["item-guid"]?.Value ?? string.Empty;
				}
			}
			else
			{ // l'attribut mode n'existe pas il s'agit d'une version très ancienne (donc le server dns a été saisie à la main si le cas est vérifié)
				passwordEncryptionBaseKey = this.Root.GetString("general/server-dns", "REPLACE_WITH_DEFAULT_BASE_KEY");
			}
			return passwordEncryptionBaseKey;
		}



		/// <summary>Does nothing.</summary>
		/// <param name="xml">Is the node of the doc to check</param>
		public static void EnsureNoPasswordsAreSent(string xml)
		{

		}

		/// <summary>
		/// Crypte un string avec AES
		/// </summary>
		/// <param name="plain">Texte en clair</param>
		/// <returns>Texte chiffré</returns>
		public string AESEncrypt(string plain)
		{
			// The key is derived from the configuration on every call, regardless of the current
			// Algorithm or IsEnabled.
			var cryptor = new AesCryptor(this.GetPasswordEncryptionBaseKey());
			return cryptor.Encrypt(plain);
		}

		/// <summary>
		/// Decrypte un string en AES
		/// </summary>
		/// <param name="cipher">Texte chiffré</param>
		/// <returns>Texte en clair</returns>
		public string AESDecrypt(string cipher)
		{
			var cryptor = new AesCryptor(this.GetPasswordEncryptionBaseKey());
			return cryptor.Decrypt(cipher);
		}

		/// <summary>Current algorithm used to encode passwords in the configuration file.</summary>
		private ISecretAlgorithm s_algorithm = PlainTextCryptor.Instance;

		/// <summary>SiouxSink pour les message de debug sur le fonctionnement de cette classe</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("CFG", "SecureConfigurationHelper");
	}

#pragma warning disable 1591

	/// <summary>Algorithm that does not encode or decode anything.</summary>
	/// <remarks>Kept for compatibility reasons.</remarks>
	class PlainTextCryptor : ISecretAlgorithm
	{
		/// <summary>Gets a shared instance of this cryptor.</summary>
		public static readonly PlainTextCryptor Instance = new PlainTextCryptor();

		/// <summary>Gets if the algorithm is key-based.</summary>
		/// <returns>Always false.</returns>
		public bool IsKeyBased
		{
			get { return false; }
		}

		/// <summary>Gets the name of the algorithm as it should appear in the configuration file.</summary>
		public string Type
		{
			get { return "plain"; }
		}

		/// <summary>Does nothing.</summary>
		/// <param name="value">Content of a node.</param>
		/// <returns>The value of <paramref name="value"/>.</returns>
		public string Decrypt(string value)
		{
			return value;
		}

		/// <summary>Does nothing.</summary>
		/// <param name="value">Content of a node.</param>
		/// <returns>The value of <paramref name="value"/>.</returns>
		public string Encrypt(string value)
		{
			return value;
		}
	}


	/// <summary>Base64 encryption.</summary>
	/// <remarks>This cryptor if NOT SECURE and should be used only if you are encrypting file that are never accessible through the web.</remarks>
	sealed class Base64Cryptor : ISecretAlgorithm
	{
		/// <summary>Share Instance of the class </summary>
		public static readonly Base64Cryptor Instance = new Base64Cryptor();

		#region ISecretAlgorithm Members

		/// <summary>Indicate if the current Algo is Key based, in this config no</summary>
		public bool IsKeyBased
		{
			get { return false; }
		}

		/// <summary>Implements the interface ISecretAlgorithm</summary>
		public string Type
		{
			get { return "base64"; }
		}

		/// <summary>Decrypt value using Base64 Algo</summary>
		/// <param name="value">Encrypted string</param>
		/// <returns>Equal value in string</returns>
		public string Decrypt(string value)
		{
			// The bytes are read as UTF-8 to mirror Encrypt, and invalid Base64 throws
			// FormatException. For example, "abc" is stored as "YWJj".
			return string.IsNullOrEmpty(value) ? value : Encoding.UTF8.GetString(Convert.FromBase64String(value));
		}

		/// <summary>Encrypt value using Base64 Algo</summary>
		/// <param name="value">string to encrypt</param>
		/// <returns>Equal value in Base64 encoded</returns>
		public string Encrypt(string value)
		{
			return string.IsNullOrEmpty(value) ? value : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
		}

		#endregion
	}

	#region "Rot13 Algo SECURITY THROUGH OBSCURITY"

	/// <summary>Rot13 "encryption".</summary>
	/// <remarks>
	/// This is not encryption nor encoding.<br/>
	/// You should NEVER use this cryptor. For backwards compatibility only.
	/// </remarks>
	[Obsolete("This algorithm is insecure")]
	sealed class Rot13Cryptor : ISecretAlgorithm
	{
		/// Instance statique du crypteur de la conf
		public static readonly Rot13Cryptor Instance = new Rot13Cryptor();

		public bool IsKeyBased
		{
			get { return false; }
		}

		/// <summary>Nome de l'algorithme</summary>
		public string Type
		{
			get { return "rot13"; }
		}

		/// <summary>Decodage / Encodage en Rot13</summary>
		/// <param name="value">
		/// Value encoded in rot13
		/// </param>
		/// <returns>
		/// returns the value decoded in rot13
		/// </returns>
		public string Decrypt(string value)
		{
			return Transform(value);
		}

		/// <summary>Encodage en Rot13</summary>
		/// <param name="value">
		/// Encodage en ROt13
		/// </param>
		/// <returns>
		/// returns the encoded string in ROt13
		/// </returns>
		public string Encrypt(string value)
		{
			return Transform(value);
		}

		/// <summary>fonction privé qui fait une transform rot13</summary>
		/// <param name="value">
		/// string to process
		/// </param>
		/// <returns>
		/// returns the processed string
		/// </returns>
		private static string Transform(string value)
		{
			// Null and empty both give null, unlike Base64Cryptor, which returns empty as empty.
			if (string.IsNullOrEmpty(value)) return null;
			char[] amsg = new char[value.Length];
			for (int i = 0; i < value.Length; i++)
			{
				char msg = value[i];
				if (msg >= 'A' && msg <= 'Z')
				{
					// Shifting by 13 in a 26-letter alphabet is its own inverse, so Encrypt and
					// Decrypt share this transform. For example, 'A' (65) becomes 'N' (78), and
					// 'N', being past 'M', goes back to 'A'. Only ASCII letters move.
					amsg[i] = (char)(msg > 'M' ? msg - 13 : msg + 13);
				}
				else if (msg >= 'a' && msg <= 'z')
				{
					amsg[i] = (char)(msg > 'm' ? msg - 13 : msg + 13);
				}
				else
				{
					amsg[i] = msg;
				}
			}
			return new string(amsg);
		}
	}
	#endregion

	#region "Baka Algo SECURITY THROUGH OBSCURITY"

	/// <summary>Baka "encryption".</summary>
	/// <remarks>
	/// This is not encryption nor encoding.<br/>
	/// You should NEVER use this cryptor. For backwards compatibility only.
	/// </remarks>
	[Obsolete("This algorithm is insecure")]
	sealed class BakaCryptor : ISecretAlgorithm
	{
		/// <summary>Shared instance of this cryptor.</summary>
		public static readonly BakaCryptor Instance = new BakaCryptor();

		#region ISecretAlgorithm Members
		/// <summary>Always false.</summary>
		public bool IsKeyBased
		{
			get { return false; }
		}

		/// <summary>Name of the Algorithm</summary>
		public string Type
		{
			get { return "baka"; }
		}
		/// <summary>Methode implémentée de l'interface ISecretAlgorithm</summary>
		public string Decrypt(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;
			// A leading '$' marks an encoded value. Anything else is returned as stored, so
			// unprefixed text passes through.
			return value[0] != '$' ? value : KTL.BakaDecrypt(Base64Cryptor.Instance.Decrypt(value.Substring(1)));
		}

		/// <summary>Methode implemententée</summary>
		public string Encrypt(string value)
		{
			// The layout is '$' followed by the Base64 of the KTL.BakaEncrypt output. Decrypt
			// strips both layers in reverse order.
			return string.IsNullOrEmpty(value) ? value : "$" + Base64Cryptor.Instance.Encrypt(KTL.BakaEncrypt(value));
		}

		/// <summary>Obsolète</summary>
		public string ObsoleteDecrypt(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;
			// Same '$' marker, but without the Base64 layer.
			return value[0] != '$' ? value : KTL.BakaDecrypt(value.Substring(1));
		}
		#endregion
	}
	#endregion

	/// <summary>AES encrpytion of passwords.</summary>
	/// <remarks>
	/// This was broken from the start of this (most useful) class...<br/>
	/// Just have a look at <see cref="AesCryptor.GetPasswordBasedDerivedKey()"/>.
	/// </remarks>
	sealed class AesCryptor : ISecretAlgorithm
	{
		/// <summary>Initializes a new instance of this algorithm.</summary>
		/// <param name="baseKey">KEy (salt) used by this algorithm instance to low-lewel encrypt text.</param>
		/// <remarks>This class keeps the key so password can be decrypted.</remarks>
		public AesCryptor(string baseKey)
		{
			this.BaseKey = baseKey;
			// The derivation reads BaseKey, so BaseKey must be assigned first.
			this.Key = this.GetPasswordBasedDerivedKey();
		}

		/// <summary>Name of the algorithm, if used in the config file.</summary>
		public string Type
		{
			get { return "aes"; }
		}

		/// <summary>Always true.</summary>
		public bool IsKeyBased
		{
			get { return true; }
		}

		#region ISecretAlgorithm Members

		/// <summary>Encrypt a string.</summary>
		/// <param name="value">String to be encrypted</param>
		/// <returns>String encrypted in base 64.</returns>
		public string Encrypt(string value)
		{
			if (value == null)
			{
				return null;
			}

			var provider = new AesCryptoServiceProvider();
			provider.Mode = CipherMode.CBC; // Pas besoin d'authentification pour la conf.
			// A fresh IV on every call means the same password encoded twice gives different text.
			// Comparing stored values therefore never shows whether a password changed.
			provider.GenerateIV();
			provider.Key = this.Key;
			provider.Padding = PaddingMode.PKCS7;

			//Encryption des données
			byte[] resultEncrypt;
			byte[] inputData = Encoding.UTF8.GetBytes(value);
			using (var encryptor = provider.CreateEncryptor())
			{
				resultEncrypt = encryptor.TransformFinalBlock(inputData, 0, inputData.Length);
			}

			//Fusion des données
			byte[] final = new byte[16 + resultEncrypt.Length];
			provider.IV.CopyTo(final, 0);
			resultEncrypt.CopyTo(final, 16);

			return Convert.ToBase64String(final);
		}

		/// <summary>Decrypt a string.</summary>
		/// <param name="value">to be decrypted</param>
		/// <returns>String decrypted.</returns>
		public string Decrypt(string value)
		{
			// Empty input gives null rather than an empty string.
			if (string.IsNullOrEmpty(value))
			{// On a qu'à renvoyer null si c'est vide pour pas planter avec le crypto des fois que l'on veuille juste effacer un mot de passe
				return null;
			}

			AesCryptoServiceProvider provider = new AesCryptoServiceProvider();
			provider.Mode = CipherMode.CBC;

			//Recupération des données.
			byte[] baseInput = Convert.FromBase64String(value);
			// The first 16 bytes are the IV written by Encrypt, and the remaining length minus 16
			// is the ciphertext. Ciphertext made under another key usually fails the PKCS7 padding
			// check and throws.
			provider.IV = baseInput.Take(16).ToArray();
			provider.Key = this.Key;
			provider.Padding = PaddingMode.PKCS7;

			//Décryption
			byte[] resultDecryption;
			using (var decryptor = provider.CreateDecryptor())
			{
				resultDecryption = decryptor.TransformFinalBlock(baseInput, 16, baseInput.Length - 16);
			}

			return Encoding.UTF8.GetString(resultDecryption);
		}

		#endregion

		/// <summary>Base key (salt) used by this instance to encrypt passwords</summary>
		public string BaseKey { get; }

		/// <summary>Full key to be used.</summary>
		public byte[] Key { get; }

		/// <summary>Salt value for the Rfc2898DeriveBytes key deriving process.</summary>
		/// <remarks>
		/// Very bad practice, hardcoded salt
		/// </remarks>
		private byte[] Salt { get { return Encoding.ASCII.GetBytes("REPLACE_WITH_SALT"); } }

		/// <summary>Length of the salted key in bytes.</summary>
		private int Length { get { return 32; } }

		/// <summary>Number of itteration to perform to create the salted key.</summary>
		private int Iterations { get { return 1000; } }

		/// <summary>Creates a secure key from a public key (salt) so it can be used to encrypt passwords ... in the configuration file.</summary>
		/// <returns>A secure key based on the current salt.</returns>
		private byte[] GetPasswordBasedDerivedKey()
		{
			// This is PBKDF2 over BaseKey with the fixed salt and 1000 iterations, taking 32
			// bytes, so the AES key is 256 bits. The result depends only on BaseKey. Any change to
			// BaseKey, Salt, Length or Iterations makes every stored aes value unreadable.
			using (var derivedBytes = new Rfc2898DeriveBytes(this.BaseKey, this.Salt) { IterationCount = this.Iterations })
			{
				return derivedBytes.GetBytes(this.Length);
			}
		}
	}

#pragma warning restore 1591
}
