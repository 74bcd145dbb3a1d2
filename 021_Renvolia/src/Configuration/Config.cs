namespace Renvolia.Configuration
{
	using System;
	using System.Configuration;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Security;
	using System.Security.Permissions;
	using System.Xml;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Win32;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using NodaTime;
	using PureAttribute = System.Diagnostics.Contracts.PureAttribute;

	/// <summary>Classe principale de chargement et d'exploration d'un fichier de configuration XML</summary>
	public static class Config
	{
		#region Private Fields...

		// la variable Sioux doit être le premier membre définit au niveau de la classe. En effet, les initialisations
		// de champs des variables statiques mise au début de l'assembly seront exécutées avant toute autre instruction

		/// <summary>Composant utilisé pour logger les messages de cette classe</summary>
		private static readonly SiouxSink Sioux = new("CFG", "Config");

		/// <summary>Url of configuration file used if all (the App.config file missing or missing 'configPath' key)</summary>
		public static string ReferenceConfigPath = "./data/config.xml";

		/// <summary>Provider used to access this config file</summary>
		public static readonly XmlConfigProvider Provider = new XmlConfigProvider(XmlConfigProvider.DefaultXPath);

		/// <summary>Indicate if we are able to intercept changes to the config</summary>
		public static readonly bool CanIntercept = false;

		private static string? s_path;
		private static string? s_backupOnSave;
		private static XmlDocument? s_xmlDoc;
		private static XmlNode? s_xmlConfig;
		private static bool s_doNotSave;
		private static bool s_savePending;
		private static bool s_saveInProgress;
		private static bool s_isValid;
		private static bool s_allowDeferredSave;

		internal const string TrueString = "true";
		internal const string FalseString = "false";

		#endregion

		#region Properties...

		/// <summary>Chemin du fichier de configuration</summary>
		public static string Path
		{
			[Pure]
			get { return s_path; }
			set
			{
				// Null or empty is rejected. Unlike Load, the value is stored without environment
				// expansion.
				Contract.NotNullOrEmpty(value);
				s_path = value;
			}
		}

		/// <summary>Chemin du fichier de configuration par défaut (si valide)</summary>
		public static string DefaultPath
		{
			[Pure]
			get
			{
				var path = ConfigurationManager.AppSettings["configPath"];
				// A missing App.config and an empty or missing key are treated alike. Each read
				// then logs a warning and returns ReferenceConfigPath.
				if (string.IsNullOrEmpty(path))
				{ // config introuvable, on tente le path par défaut
					Sioux.Warning("Either the 'configPath' key is missing, or the App.config file cannot be found!");
					return ReferenceConfigPath;
				}
				return path;
			}
		}

		/// <summary>Chemin de destination du backup du fichier s'il existe</summary>
		public static string BackupPath
		{
			[Pure]
			get { return s_backupOnSave; }
			set { s_backupOnSave = value; }
		}

		/// <summary>Indique si le backup automatique est activé ou non</summary>
		public static bool IsAutoBackupEnabled
		{
			[Pure]
			get { return !string.IsNullOrEmpty(s_backupOnSave); }
		}

		/// <summary>Désactive toute écriture sur le disque</summary>
		public static bool IsSaveDisabled
		{
			[Pure]
			get { return s_doNotSave; }
			set { s_doNotSave = value; }
		}

		/// <summary>Indique s'il y a une sauvegarde de différée en cours</summary>
		public static bool IsSavePending
		{
			[Pure]
			get { return s_savePending; }
		}

		/// <summary>Indique si une sauvegarde est en cours</summary>
		public static bool IsSaveInProgress
		{
			[Pure]
			get { return s_saveInProgress; }
		}

		/// <summary>Indique si les sauvegardes programmées sont activées ou non</summary>
		/// <remarks>Si désactivé, les appels à SaveLater() sont immédiatement convertis en appel Save() synchrone</remarks>
		public static bool IsDeferredSaveAllowed
		{
			[Pure]
			get { return s_allowDeferredSave; }
			set
			{
				// When deferred saves are switched off, a pending change is written first.
				// Afterwards SaveLater saves at once, and nothing else would pick up the old
				// pending flag.
				if (!value && s_allowDeferredSave)
				{
					if (s_savePending)
					{ // on sauvegarde tout de suite !
						InternalSave(s_path);
					}
				}

				s_allowDeferredSave = value;
			}
		}

		/// <summary>Indique si le fichier de configuration a bien été lut et est valide</summary>
		/// <remarks>Cette valeur est setter par <see cref="Config.Load()"/>, <see cref="Config.LoadEmpty"/> et <see cref="Config.Unload"/></remarks>
		public static bool IsValid
		{
			// Both the flag and a document are required. Load, LoadEmpty and Unload keep the two
			// in step.
			[Pure]
			get { return s_isValid && s_xmlDoc != null; }
		}

		#endregion

		#region Loading...

		/// <summary>Charge un fichier XML de configuration</summary>
		/// <exception cref="System.ArgumentException">Si le paramètre est null ou vide</exception>
		/// <exception cref="SiouxConfigurationException">Si le fichier est introuvable, ou ne peut pas être ouvert</exception>
		[Obsolete("Use Config.Load(Config.DefaultPath) instead!")]
		public static void Load()
		{
			// A Path that is already set takes precedence over DefaultPath.
			Load(s_path ?? DefaultPath);
		}

		/// <summary>Charge un fichier XML de configuration</summary>
		/// <param name="path">Chemin d'accès. Ce dernier sera sauvegardé comme chemin par défaut pour des prochains appels à Save()</param>
		/// <exception cref="System.ArgumentException">Si le paramètre est null ou vide</exception>
		/// <exception cref="SiouxConfigurationException">Si le fichier est introuvable, ou ne peut pas être ouvert</exception>
		public static void Load(string path)
		{
			Contract.NotNullOrEmpty(path);

			// nettoyer d'éventuelles ressources précédentes
			s_isValid = false;
			// State is cleared before any check, so a failed load leaves IsValid false and no
			// stale document. s_path already holds the new expanded path even when loading fails,
			// so Reload and Save target it.
			s_savePending = false;
			s_path = PathEnv.ExpandPath(path);
			s_xmlDoc = null;
			s_xmlConfig = null;

			if (Sioux.IsInfo)
				Sioux.Info("Loading configuration file " + s_path);

			try
			{ // assert file can be accessed as configured
				// Both read and write are demanded because Save later rewrites this same path. A
				// refusal is reported as a SiouxConfigurationException.
				var permission = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write, s_path);
				permission.Demand();
			}
			catch (SecurityException e)
			{
				var x = new SiouxConfigurationException("Access denied to the configuration file '" + s_path + "' : " + e.Message, e);
				Sioux.Fatal("SecurityException: " + x.Message, e);
				throw x;
			}

			if (!File.Exists(s_path))
			{ // N'existe pas, ne peut pas être ouvert :(
				var x = new SiouxConfigurationException("The configuration file '" + s_path + "' was not found! Please check the configPath parameter.");
				Sioux.Fatal("FileNotFoundException: " + x.Message);
				throw x;
			}

			// Charger le document XML. Celui-ci peut déjà être verrouillé par un autre process	
			s_xmlDoc = new XmlDocument();
			// Only IOException and XmlException are wrapped here. Any other exception from
			// XmlDocument.Load propagates unchanged, with IsValid still false.
			try
			{
				s_xmlDoc.Load(s_path);
			}
			catch (IOException e)
			{
				var x = new SiouxConfigurationException("Failed to read the configuration file '" + s_path + "' : " + e.Message, e);
				Sioux.Fatal(x.Message + " --> System.IO.IOException: " + e.Message);
				throw x;
			}
			catch (XmlException ex)
			{
				var x = new SiouxConfigurationException("The configuration file '" + s_path + "' is corrupted: " + ex.Message, ex);
				Sioux.Fatal(x.Message + " --> System.Xml.XmlException: " + ex.Message);
				throw x;
			}

			// charger la sous section
			Load(s_xmlDoc);
		}

		/// <summary>Essaye charger un fichier XML de configuration, et s'abstient en cas d'erreur</summary>
		/// <param name="path">Chemin d'accès. Ce dernier sera sauvegardé comme chemin par défaut pour des prochains appels à Save()</param>
		/// <param name="error">Renvoit l'exception levée pour charge le fichier, ou <c>null</c> en cas de succès.</param>
		/// <returns>Retourne <c>true</c> en cas de succès (idem <see cref="Config.IsValid"/>). Retourne <c>false</c> en cas d'echec.</returns>
		/// <exception cref="System.OutOfMemoryException">En cas d'erreur fatale</exception>
		/// <exception cref="System.ExecutionEngineException">Si une exception inconnue est levée par l'OS</exception>
		public static bool TryLoad(string path, out Exception? error)
		{
			error = null;
			try
			{
				Load(path);
				return IsValid;
			}
			catch (Exception x)
			{
				s_isValid = false;
				// Errors that IsFatalError classifies as fatal are rethrown. Every other error is
				// returned through error, with false.
				if (x.IsFatalError()) throw;
				error = x;
				return false;
			}
		}

		/// <summary>Charge une sous section du document de configuration directement depuis une section XML</summary>
		/// <param name="doc">Document XML contenant la configuration</param>
		public static void Load(XmlDocument doc)
		{
			// Path is not changed here, so a document loaded this way is saved to whatever Path
			// was set before. A document with no root gives an ArgumentException, and a root not
			// named exactly "config" gives a SiouxConfigurationException. Both leave IsValid
			// false.
			Contract.NotNull(doc);

			// nettoyer d'éventuelles ressources précédentes
			s_isValid = false;
			s_savePending = false;
			s_xmlDoc = null;
			s_xmlConfig = null;

			// vérifier la validité du fichier
			XmlNode? root = doc.DocumentElement;
			if (root == null)
			{
				throw new ArgumentException("XML document has no root element!", nameof(doc));
			}
			if (root.Name != "config")
			{
				var x = new SiouxConfigurationException("Le fichier de configuration " + s_path + " n'est pas au format attendu (noaud racine 'config' attendu)");
				Sioux.Fatal(x);
				throw x;
			}

			s_xmlDoc = doc;
			s_xmlConfig = root;
			s_isValid = true;
		}

		/// <summary>Recharge le fichier de configuration depuis le path d'origine</summary>
		public static void Reload()
		{
			if (String.IsNullOrEmpty(s_path))
			{
				throw new InvalidOperationException("Cannot reload config because original path is unknown!");
			}
			// Load clears s_savePending, so reloading now would silently discard the unsaved
			// edits.
			if (s_savePending)
			{
				throw new InvalidOperationException("A deferred save was pending! You must call SaveIfPending() before, or CancelPendingSaves() before reloading");
			}

			Load(s_path);
		}

		/// <summary>Charge un fichier XML de configuration vide, sans path</summary>
		public static void LoadEmpty()
		{
			var doc = new XmlDocument();
			// The "<config/>" root satisfies the root-name check in Load(XmlDocument).
			doc.LoadXml("<config/>");

			s_xmlDoc = doc;
			s_xmlConfig = null;
			Load(doc);
		}

		/// <summary>Backup the config file, move or copy its content to a specific path</summary>
		/// <param name="path">Destination path of the backup</param>
		/// <param name="move">If true, the current config file is deleted</param>
		public static void Backup(string path, bool move)
		{
			Contract.NotNullOrEmpty(path);

			// Both paths are compared as full paths, ignoring case, because "Data\Config.xml" and
			// "data/config.xml" can be the same file on Windows.
			if (string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(s_path), StringComparison.OrdinalIgnoreCase))
			{ // c'est pas très malin ;)
				throw new ArgumentException("Cannot backup config file onto itself!", nameof(path));
			}

			if (!File.Exists(s_path))
			{
				throw new FileNotFoundException("Original config file not found", s_path);
			}

			if (move)
			{
				// File.Move throws if the destination exists, so an older backup is deleted first.
				// The copy branch below overwrites instead.
				if (File.Exists(path))
				{
					File.Delete(path);
				}
				File.Move(s_path, path);
			}
			else
			{ // copie
				File.Copy(s_path, path, true);
			}
		}
		#endregion

		#region Saving...

		/// <summary>Sauvegarde le fichier de configuration</summary>
		/// <remarks>Il ne peut pas avoir de sauvegarde de prévue sur ce fichier</remarks>
		public static void Save()
		{
			InternalSave(s_path);
		}

		/// <summary>Sauvegarde le fichier de configuration</summary>
		/// <param name="path">Chemin d'accès</param>
		/// <remarks>Il ne peut pas avoir de sauvegarde de prévue sur ce fichier</remarks>
		public static void Save(string path)
		{
			InternalSave(path);
		}

		/// <summary>Programme une sauvegarde différée du fichier</summary>
		public static void SaveLater()
		{
			// This only sets a flag. The file is written later by SaveIfPending, by Unload, or
			// when deferred saves are turned off.
			if (s_allowDeferredSave)
			{
				lock (s_xmlDoc)
				{
					s_savePending = true;
				}
			}
			else
			{ // on sauvegarde tout de suite
				InternalSave(s_path);
			}
		}

		/// <summary>Sauvegarde le fichier de configuration, s'il y a une sauvegarde en attente</summary>
		public static void SaveIfPending()
		{
			if (s_xmlDoc == null)
			{
				throw new InvalidOperationException("There is no configuration to save");
			}

			lock (s_xmlDoc)
			{ // lock pour éviter que le tag soit modifié entre le test et la remise à false
				// The test and the save happen under one lock, so SaveLater or CancelPendingSaves
				// cannot change the flag in between.
				if (s_savePending)
				{
					Sioux.Info("Saving pending configuration changes...");
					InternalSave(s_path);
				}
			}
		}

		/// <summary>Annule toutes les sauvegardes de prévues sur ce fichier de configuration</summary>
		/// <remarks>Il faut que le fichier de configuration ait été chargé</remarks>
		public static void CancelPendingSaves()
		{
			if (s_xmlDoc == null)
			{
				throw new InvalidOperationException("There is no configuration to save");
			}

			lock (s_xmlDoc)
			{
				if (s_savePending && Sioux.IsInfo)
				{
					Sioux.Info("Cancelled pending configuration saves. All modifications will be lost!");
				}
				s_savePending = false;
			}
		}

		#endregion

		private static void InternalSave(string? path)
		{
			// With saving disabled, the pending flag is dropped and nothing is written.
			// SaveIfPending and Unload then never reach the disk.
			if (s_doNotSave)
			{
				s_savePending = false;
				return;
			}

			if (path == null)
			{
				throw new InvalidOperationException("You must specify a Path before saving the file!");
			}

			// This is the same document lock that SetString, SaveLater, SaveIfPending and
			// CancelPendingSaves take, so SetString edits cannot interleave with the
			// serialization. Monitor locks are reentrant, so SaveIfPending can call this while
			// already holding the lock.
			lock (s_xmlDoc!)
			{
				if (Sioux.IsProfile)
					Sioux.Profile("Config.InternalSave(" + path + ")");

				// si on a un backup de setté en path, il faut l'effectuer avant toute modif du fichier
				if (IsAutoBackupEnabled)
				{
					// With auto backup, the current file is moved to BackupPath. File.Exists(path)
					// below then finds nothing, so no ".previous" copy is made. Backup always acts
					// on s_path, not on the path argument. A failed backup is only logged and the
					// save goes on.
					try
					{
						Backup(s_backupOnSave!, true);
					}
					catch (Exception x)
					{
						Sioux.Warning("Failed to backup previous configuration file", x);
						// on continue frecement...
					}
				}

				// Marked as pending before anything is written. If any step below throws,
				// IsSavePending stays true and a later SaveIfPending retries the save. The flag is
				// cleared only after the file swap has completed.
				s_savePending = true;

				// on enregistre d'abord le fichier séparement
				// s'il y a un problème d'IO ou autre, on ne touchera pas au fichier d'origine
				string pathNew = (path + ".tmp");
				// Save order: write "file.xml.tmp", delete any old "file.xml.previous", rename
				// "file.xml" to ".previous", rename ".tmp" to "file.xml", then delete ".previous".
				// If this stops part way, the original file is either untouched or still present
				// as ".previous" beside the new ".tmp".
				string pathBak = (path + ".previous");
				string? pathActivity = null;

				try
				{
					s_saveInProgress = true;
					// pathActivity always names the file the current step is touching, so a
					// sharing violation can be traced to the process that holds that file.
					pathActivity = pathNew;

					s_xmlDoc.Save(pathNew);

					// si file.xml.previous existe, on le supprime
					if (File.Exists(pathBak))
					{
						pathActivity = pathBak;
						// File.Move throws when the destination already exists. That is why the
						// old ".previous" is deleted and "file.xml" is moved away before ".tmp"
						// takes its name.
						File.Delete(pathBak);
					}

					// si file.xml existe, on le renomme en file.xml.previous
					if (File.Exists(path))
					{
						pathActivity = path;
						File.Move(path, pathBak);
					}

					// on rename le fichier temporaire
					pathActivity = pathNew;
					File.Move(pathNew, path);

					// on vire le backup
					pathActivity = pathBak;
					File.Delete(pathBak);

					s_savePending = false;
				}
				catch (Exception x)
				{
					bool bContinue = false;
					// NullReferenceException and OperationCanceledException skip the crash copy.
					// Every other failure tries to write the whole in-memory document to a
					// timestamped file under %data%, so the unsaved changes survive.
					if (x is not (NullReferenceException or OperationCanceledException))
					{ // Erreur pas très grave (le fichier n'existe pas par exemple), sauvegarder les nouvelles valeurs à l'autre endroit
						string backupPath = PathEnv.MapPath("%data%/config_crash_" + DateTime.Now.ToDateTimeString() + ".xml");
						try
						{
							s_xmlDoc.Save(backupPath);
							bContinue = true;
							Sioux.Info("Current config has been saved to a temporary backup: " + backupPath);
							Sioux.EventLog("A backup of the configuration file has been made in file " + backupPath, EventLogEntryType.Information);
						}
						catch (Exception x1)
						{
							Sioux.Warning("Failed to save backup of config to " + backupPath + ": " + x1.Message);
							try
							{
								// A partial crash copy is removed so that only complete copies are
								// left behind.
								if (File.Exists(backupPath)) File.Delete(backupPath);
							}
							catch
							{
								// nothing to do here...
								// il y a un bug dans File.Delete() qui lance une SecurityException si le fichier a été créé par un autre process 
								// que le process courant!
							}
						}
					}

					// un cas particulier ferai bien de remonter un message plus explicite :
					string? sOptSuffix = null;
					// 0x80070020 is the HRESULT of a Win32 sharing violation. Only in that case is
					// the Restart Manager asked which processes hold pathActivity, and their names
					// and ids are added to the message.
					if (x is IOException ioe && ioe.HResult == unchecked((int) 0x80070020)
					    && pathActivity != null
					    && RestartManager.TryWhoIsLocking(System.IO.Path.GetFullPath(pathActivity), out var processes, out var _)
					    && processes?.Count > 0)
					{ // locked by
						sOptSuffix = " The file is locked by the following process(es): " + string.Join(", ", System.Linq.Enumerable.Select(processes, (p) => $"{p.ProcessName} ({p.Id})"));
					}

					Exception xx;
					// bContinue tells the caller whether a crash copy exists. Either way the
					// failure is logged as fatal and rethrown as a SiouxConfigurationException,
					// with the original exception as inner exception.
					if (bContinue)
					{
						xx = new SiouxConfigurationException("Failed to save config file " + path + " but a backup has been made in the same folder." + sOptSuffix, x);
					}
					else
					{
						xx = new SiouxConfigurationException("Could not save the config file '" + path + "'." + sOptSuffix, x);
					}
					Sioux.Fatal(xx);
					throw xx;
				}
				finally
				{
					// This runs even when the save throws, so IsSaveInProgress does not stay stuck
					// at true.
					s_saveInProgress = false;
				}
			}
		}

		/// <summary>Oublie le fichier de configuration et libère les ressources associées</summary>
		public static void Unload()
		{
			if (s_xmlDoc != null)
			{
				// Pending changes are written before the document is dropped. If that save fails,
				// the exception propagates and the document stays loaded.
				SaveIfPending();
			}
			s_xmlDoc = null;
			s_xmlConfig = null;
			s_isValid = false;
		}

		/// <summary>Concatène deux chemins d'accès dans l'arbre XML (seul le séparateur est vérifié, la validité des chemins n'est pas testée)</summary>
		/// <param name="path">Chemin absolu de la racine</param>
		/// <param name="subPath">Chemin relatif d'un noeud sous la racine</param>
		/// <returns>path "/" subPath (sauf cas particulier comme l'un des chemins vide, ou le chemin relatif qui commencerait par '/'). Le Chemin absolu menant au chemin relatif.</returns>
		/// <example>
		///		<code language="cs">
		///			var path = Config.CombinePath("servers/www", "listen"); // renvoie "servers/www/listen"
		///		</code>
		///	</example>
		/// <exception cref="System.ArgumentException">Si subPath n'est pas vide et commence par '/'</exception>
		[Pure]
		public static string CombinePath(string path, string subPath)
		{
			// Examples: ("servers/www", "listen") gives "servers/www/listen", ("servers/www", "")
			// gives "servers/www", and ("", "listen") gives "listen". When path is empty, subPath
			// is returned before the '/' check runs.
			if (subPath.Length == 0) return path;
			if (path.Length == 0) return subPath;
			if (subPath[0] == '/') throw FailInvalidSubPath(subPath);
			return path + '/' + subPath;
		}

		/// <summary>
		/// Throw helpers build and return the exception out of line so their callers stay small.
		/// The caller itself writes the throw.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailInvalidSubPath(string subPath)
		{
			return new ArgumentException("SubPath \"" + subPath + "\" cannot start with a '/'. It must be either empty, or relative to the root");
		}

		/// <summary>Renvoie le point d'entrée dans la configuration pour un noeud donné</summary>
		/// <param name="xpath">Path complet du noeud (chemin de path sans oubier le dernier tag)</param>
		/// <returns>Un objet sur le noeud</returns>
		public static ConfigNode GetConfigNode(string xpath)
		{
			return new ConfigNode(xpath);
		}

		/// <summary>Renvoie le point d'entrée dans la configuration pour un noeud donné, en le créant au besoin</summary>
		/// <param name="xpath">Path complet du noeud (chemin de path sans oubier le dernier tag)</param>
		/// <returns>Un objet sur le noeud</returns>
		/// <exception cref="InvalidOperationException">Le fichier de configuration n'a pas été chargé</exception>
		public static ConfigNode GetOrCreateConfigNode(string xpath)
		{
			GetOrCreateNode(xpath);
			return new ConfigNode(xpath);
		}

		private static void CheckConfigLoaded()
		{
			if (s_xmlConfig == null) throw FailConfigurationFileNotLoaded();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailConfigurationFileNotLoaded()
		{
			return new InvalidOperationException("Configuration file not loaded!");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailAbsolutePathForbidden()
		{
			return new ArgumentException("Absolute path are forbidden.");
		}

		#region Interception...

		/// <summary>Ajoute un inteceptor d'accès à la configuration</summary>
		/// <param name="callback">Callback qui sera appelée pour chaque accès à la configuration</param>
		/// <exception cref="System.NotSupportedException">Si CanIntercept est false</exception>
		public static void ConfigureInterceptor(Action<string> callback)
		{
			// This always throws, consistent with CanIntercept being false.
			throw new NotSupportedException("Only available when compiled with #if DEBUG_CONFIG!");
		}

		/// <summary>
		/// Calls to this method, including evaluation of their arguments, are removed unless
		/// DEBUG_CONFIG is defined.
		/// </summary>
		[Conditional("DEBUG_CONFIG")]
		private static void NotifyPath(string path)
		{
		}

		#endregion Interception...

		#region Selecting nodes...

		/// <summary>Sélectionne un noeud dans le fichier de configuration</summary>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <returns>Un objet XmlNode représentant le noeud trouvé, ou null si le chemin ne correspond pas</returns>
		/// <exception cref="System.InvalidOperationException">Si aucun fichier de configuration n'as été chargé</exception>
		/// <exception cref="System.ArgumentNullException">Si le path est null</exception>
		/// <exception cref="System.Xml.XPath.XPathException">Si le path n'est pas un XPath valide</exception>
		[Obsolete("Use ConfigNode.SelectSingleNode instead!")]
		public static XmlNode? SelectSingleNode(string path)
		{
			Contract.NotNull(path);
			CheckConfigLoaded();
			return path.Length > 0 ? s_xmlConfig!.SelectSingleNode(path) : s_xmlConfig;
		}

		/// <summary>Sélectionne un noeud dans le fichier de configuration</summary>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="ns">Liste de définition des namespaces externes</param>
		/// <returns>Un objet XmlNode représentant le noeud trouvé, ou null si le chemin ne correspond pas</returns>
		/// <exception cref="System.ArgumentNullException">Si le path est null</exception>
		/// <exception cref="System.InvalidOperationException">Si aucun fichier de configuration n'as été chargé</exception>
		/// <exception cref="System.Xml.XPath.XPathException">Si le path n'est pas un XPath valide</exception>
		[Obsolete("Use ConfigNode.SelectSingleNode instead!")]
		public static XmlNode? SelectSingleNode(string path, XmlNamespaceManager? ns)
		{
			CheckConfigLoaded();
			return s_xmlConfig!.SelectSingleNode(path, ns);
		}

		/// <summary>Sélectionne un ensemble de noeuds dans le fichier de configuration</summary>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <returns>Un objet XmlNodeList encapsulant tout les noeuds correspond au path</returns>
		/// <exception cref="System.ArgumentNullException">Si le path est null</exception>
		/// <exception cref="System.InvalidOperationException">Si aucun fichier de configuration n'as été chargé</exception>
		/// <exception cref="System.Xml.XPath.XPathException">Si le path n'est pas un XPath valide</exception>
		[Obsolete("Use ConfigNode.SelectNodes instead!")]
		public static XmlNodeList SelectNodes(string path)
		{
			CheckConfigLoaded();
			var list = s_xmlConfig!.SelectNodes(path);
			return list!;
		}

		#endregion

		#region Getting values...

		/// <summary>Renvoit le premier noeud non vide d'une liste d'alternative</summary>
		/// <remarks>Utile si on veut chercher une valeur sous plusieurs chemins: GetFirstNotEmpty(path1, path2, path3).InnerText = ...</remarks>
		[Obsolete("Use ConfigNode.GetFirstNotEmpty instead!")]
		private static XmlNode? GetFirstNotEmpty(string path1, string path2)
		{
			// Paths are tried in order. A node that exists but has empty InnerText is skipped just
			// like a missing one.
			var node = SelectSingleNode(path1);
			if (node != null && node.InnerText.Length > 0) return node;
			node = SelectSingleNode(path2);
			if (node != null && node.InnerText.Length > 0) return node;
			return null;
		}

		/// <summary>Renvoit le premier noeud non vide d'une liste d'alternative</summary>
		/// <remarks>Utile si on veut chercher une valeur sous plusieurs chemins: GetFirstNotEmpty(path1, path2, path3).InnerText = ...</remarks>
		[Obsolete("Use ConfigNode.GetFirstNotEmpty instead!")]
		private static XmlNode? GetFirstNotEmpty(string path1, string path2, string path3)
		{
			var node = SelectSingleNode(path1);
			if (node != null && node.InnerText.Length > 0) return node;
			node = SelectSingleNode(path2);
			if (node != null && node.InnerText.Length > 0) return node;
			node = SelectSingleNode(path3);
			if (node != null && node.InnerText.Length > 0) return node;
			return null;
		}

		/// <summary>Renvoit le premier noeud non vide d'une liste d'alternative</summary>
		/// <remarks>Utile si on veut chercher une valeur sous plusieurs chemins: GetFirstNotEmpty(path1, path2, path3).InnerText = ...</remarks>
		private static XmlNode? GetFirstNotEmpty(ConfigNode node1, string path1, ConfigNode node2, string path2, ConfigNode node3, string path3)
		{
			var node = node1.SelectSingleNode(path1);
			if (node != null && node.InnerText.Length > 0) return node;

			node = node2.SelectSingleNode(path2);
			if (node != null && node.InnerText.Length > 0) return node;

			node = node3.SelectSingleNode(path3);
			if (node != null && node.InnerText.Length > 0) return node;

			return null;
		}

		/// <summary>Renvoie la string du noeud se trouvant au path spécifié</summary>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="defaultValue">Valeur par défaut à utiliser si le noeud n'existe pas ou est vide (peut être null)</param>
		[Obsolete("Use ConfigNode.GetString instead!")]
		public static string? GetString(string path, string? defaultValue)
		{
			return GetStringCore(SelectSingleNode(path), defaultValue);
		}

		/// <summary>Renvoie la string du noeud InnerText se trouvant au path spécifié</summary>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <returns>La valeur du noeud, ou null si le noeud n'existe pas</returns>
		[Obsolete("Use ConfigNode.GetString instead!")]
		public static string? GetString(string path)
		{
			return GetStringCore(SelectSingleNode(path), null);
		}

		/// <summary>Renvoie la string du premier noeud non vide parmi deux choix</summary>
		/// <param name="path1">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="path2">Deuxième choix</param>
		/// <param name="defaultValue">Valeur par défaut à utiliser si le noeud n'existe pas ou est vide (peut être null)</param>
		[Obsolete("Use ConfigNode.GetString instead!")]
		public static string? GetString(string path1, string path2, string? defaultValue)
		{
			return GetStringCore(GetFirstNotEmpty(path1, path2), defaultValue);
		}

		/// <summary>Renvoie la string du premier noeud non vide parmi trois choix</summary>
		[Obsolete("Use ConfigNode.GetString instead!")]
		public static string? GetString(string path1, string path2, string path3, string? defaultValue)
		{
			return GetStringCore(GetFirstNotEmpty(path1, path2, path3), defaultValue);
		}

		/// <summary>Renvoie la string du premier noeud non vide parmi trois choix</summary>
		[Obsolete("Use ConfigNode.GetString instead!")]
		public static string? GetString(ConfigNode node1, string path1, ConfigNode node2, string path2, ConfigNode node3, string path3, string? defaultValue)
		{
			return GetStringCore(GetFirstNotEmpty(node1, path1, node2, path2, node3, path3), defaultValue);
		}

		internal static string? GetStringCore(XmlNode? node, string subPath, string? defaultValue)
		{ // version path absolu

			// The null node is checked before subPath is validated, so a missing parent returns
			// defaultValue even for an empty subPath. The int, long, bool and double versions
			// validate subPath first.
			if (node == null)
			{
				return defaultValue;
			}
			Contract.NotNullOrEmpty(subPath);
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();

			// "@name" reads an attribute of node, which must then be an XmlElement or the cast
			// throws. An empty attribute counts as missing.
			if (c == '@') // les attributs sont directement dans le path
			{

				string value = ((XmlElement) node).GetAttribute(subPath.Substring(1));
				return string.IsNullOrEmpty(value) ? defaultValue : value;
			}

			return GetStringCore(KTL.SelectSingleNode(node, subPath), defaultValue);
		}

		internal static string? GetStringCore(XmlNode? node, string? defaultValue)
		{
			if (node == null)
			{
				return defaultValue;
			}

			// Empty InnerText is treated like a missing node and yields defaultValue.
			string value = node.InnerText;
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		/// <summary>Get the decrypted inner text of the designated node</summary>
		/// <param name="security">OBjet capable de décoder les noeuds chiffrés</param>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <returns>Valeur du noeud décodé</returns>
		[Obsolete("Use ConfigNode.GetEncryptedString instead!")]
		public static string? GetEncryptedString(IXmlSecureConfigReader security, string path)
		{
			return security.GetEncryptedString(SelectSingleNode(path), null, null);
		}

		/// <summary>Get the decrypted inner text of the designated node</summary>
		/// <param name="security">Object capable d'encoder ou décoder les noeuds XML chiffrés</param>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="algo">Algorithme à utiliser pour décoder le noeud, ou null pour utiliser l'algo par défaut</param>
		/// <returns>Valeur du noeud décodé</returns>
		[Obsolete("Use ConfigNode.GetEncryptedString instead!")]
		[SuppressMessage("ReSharper", "RedundantOverloadsAttribute")]
		public static string? GetEncryptedString(IXmlSecureConfigReader security, string path, ISecretAlgorithm algo)
		{
			return security.GetEncryptedString(SelectSingleNode(path), null, algo);
		}

		/// <summary>Get the decrypted inner text of the designated node</summary>
		/// <param name="security">Object capable d'encoder ou décoder les noeuds XML chiffrés</param>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="ns">Liste de définition des namespaces externes</param>
		/// <returns>Valeur du noeud décodé</returns>
		[Obsolete("Use ConfigNode.GetEncryptedString instead!")]
		[SuppressMessage("ReSharper", "RedundantOverloadsAttribute")]
		public static string? GetEncryptedString(IXmlSecureConfigReader security, string path, XmlNamespaceManager ns)
		{
			return security.GetEncryptedString(SelectSingleNode(path, ns), null, null);
		}

		/// <summary>Get the decrypted inner text of the designated node</summary>
		/// <param name="security">Object capable d'encoder ou décoder les noeuds XML chiffrés</param>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="defaultValue">Valeur par défaut à utiliser si le noeud n'existe pas ou est vide (peut être null)</param>
		/// <returns>Valeur du noeud décodé</returns>
		[Obsolete("Use ConfigNode.GetEncryptedString instead!")]
		[SuppressMessage("ReSharper", "RedundantOverloadsAttribute")]
		public static string? GetEncryptedString(IXmlSecureConfigReader security, string path, string? defaultValue)
		{
			return security.GetEncryptedString(SelectSingleNode(path), defaultValue, null);
		}

		/// <summary>Get the decrypted inner text of the designated node</summary>
		/// <param name="security">Object capable d'encoder ou décoder les noeuds XML chiffrés</param>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="defaultValue">Valeur par défaut à utiliser si le noeud n'existe pas ou est vide (peut être null)</param>
		/// <param name="algo">Algorithme à utiliser pour décoder le noeud, ou null pour utiliser l'algo par défaut</param>
		/// <returns>Valeur du noeud décodé</returns>
		[Obsolete("Use ConfigNode.GetEncryptedString instead!")]
		public static string? GetEncryptedString(IXmlSecureConfigReader security, string path, string? defaultValue, ISecretAlgorithm? algo)
		{
			return security.GetEncryptedString(SelectSingleNode(path), defaultValue, algo);
		}

		/// <summary>Encrypt a XmlNode's InnerText using the message ID and the known key</summary>
		/// <param name="security">Object capable d'encoder ou décoder les noeuds XML chiffrés</param>
		/// <param name="path">Path of the existing node to encrypt</param>
		/// <param name="value">Clear text value to set</param>
		/// <param name="algo">Algorithme à utiliser pour décoder le noeud, ou null pour utiliser l'algo par défaut</param>
		/// <exception cref="System.NotSupportedException">Si le node est un attribut de config (on peut seulement encrypter le contenu du node)</exception>
		/// <exception cref="System.ArgumentNullException">Si le path est null</exception>
		[Obsolete("Use ConfigNode.SetEncryptedString instead!")]
		public static void SetEncryptedString(IXmlSecureConfigReader security, string path, string value, ISecretAlgorithm algo = null)
		{
			var node = GetOrCreateNode(path);
			// Only an element can hold the encrypted content. Any other node type found at path
			// throws NotSupportedException.
			if (node is XmlElement elem)
			{
				security.SetEncryptedString(elem, value, algo);
			}
			else
			{
				throw new NotSupportedException("Cannot encrypt the content of an XML attribute in the configuration!");
			}
		}

		[Obsolete("Use ConfigNode.GetInt instead!")]
		public static int GetInt(string path, int defaultValue)
		{
			return GetIntCore(SelectSingleNode(path), defaultValue);
		}

		[Obsolete("Use ConfigNode.GetInt instead!")]
		public static int? GetInt(string path)
		{
			return GetIntCore(SelectSingleNode(path));
		}


		[Obsolete("Use ConfigNode.GetInt instead!")]
		public static int GetInt(string path1, string path2, int defaultValue)
		{
			return GetIntCore(GetFirstNotEmpty(path1, path2), defaultValue);
		}

		[Obsolete("Use ConfigNode.GetInt instead!")]
		public static int GetLong(string path1, string path2, string path3, int defaultValue)
		{
			return GetIntCore(GetFirstNotEmpty(path1, path2, path3), defaultValue);
		}

		internal static int GetIntCore(XmlNode? node, string subPath, int defaultValue)
		{ // version path absolu
			Contract.NotNullOrEmpty(subPath);
			if (node == null) return defaultValue;
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToInt32(defaultValue)
				: GetIntCore(KTL.SelectSingleNode(node, subPath), defaultValue);
		}

		internal static int GetIntCore(XmlNode? node, int defaultValue)
		{
			return node == null ? defaultValue : node.InnerText.ToInt32(defaultValue);
		}

		internal static int? GetIntCore(XmlNode? node, string subPath)
		{ // version path absolu
			Contract.NotNullOrEmpty(subPath);
			if (node == null) return null;
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToInt32()
				: GetIntCore(KTL.SelectSingleNode(node, subPath));
		}

		internal static int? GetIntCore(XmlNode? node)
		{
			return node == null ? null : node.InnerText.ToInt32();
		}

		#region GetLong...

		[Obsolete("Use ConfigNode.GetLong instead!")]
		public static long GetLong(string path, long defaultValue)
		{
			return GetLongCore(SelectSingleNode(path), defaultValue);
		}

		[Obsolete("Use ConfigNode.GetLong instead!")]
		public static long? GetLong(string path)
		{
			return GetLongCore(SelectSingleNode(path));
		}

		[Obsolete("Use ConfigNode.GetLong instead!")]
		public static long GetLong(string path1, string path2, long defaultValue)
		{
			return GetLongCore(GetFirstNotEmpty(path1, path2), defaultValue);
		}

		[Obsolete("Use ConfigNode.GetLong instead!")]
		public static long GetLong(string path1, string path2, string path3, long defaultValue)
		{
			return GetLongCore(GetFirstNotEmpty(path1, path2, path3), defaultValue);
		}

		internal static long GetLongCore(XmlNode? node, string subPath, long defaultValue)
		{ // version path absolu
			Contract.NotNullOrEmpty(subPath);
			if (node == null) return defaultValue;
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToInt64(defaultValue)
				: GetLongCore(KTL.SelectSingleNode(node, subPath), defaultValue);
		}

		internal static long? GetLongCore(XmlNode? node, string subPath)
		{ // version path absolu
			Contract.NotNullOrEmpty(subPath);
			if (node == null) return null;
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToInt64()
				: GetLongCore(KTL.SelectSingleNode(node, subPath));
		}

		internal static long GetLongCore(XmlNode? node, long defaultValue)
		{
			return node == null ? defaultValue : node.InnerText.ToInt64(defaultValue);
		}

		internal static long? GetLongCore(XmlNode? node)
		{
			return node == null ? null : node.InnerText.ToInt64();
		}

		#endregion

		#region GetBool...

		[Obsolete("Use ConfigNode.GetBoolean instead!")]
		public static bool GetBoolean(string path, bool defaultValue)
		{
			return GetBooleanCore(SelectSingleNode(path), defaultValue);
		}

		[Obsolete("Use ConfigNode.GetBoolean instead!")]
		public static bool? GetBoolean(string path)
		{
			return GetBooleanCore(SelectSingleNode(path));
		}

		[Obsolete("Use ConfigNode.GetBoolean instead!")]
		public static bool GetBoolean(string path1, string path2, bool defaultValue)
		{
			return GetBooleanCore(GetFirstNotEmpty(path1, path2), defaultValue);
		}

		[Obsolete("Use ConfigNode.GetBoolean instead!")]
		public static bool GetBoolean(string path1, string path2, string path3, bool defaultValue)
		{
			return GetBooleanCore(GetFirstNotEmpty(path1, path2, path3), defaultValue);
		}

		public static bool GetBoolean(ConfigNode node1, string path1, ConfigNode node2, string path2, ConfigNode node3, string path3, bool defaultValue)
		{
			return GetBooleanCore(GetFirstNotEmpty(node1, path1, node2, path2, node3, path3), defaultValue);
		}

		internal static bool GetBooleanCore(XmlNode? node, string subPath, bool defaultValue)
		{ // version path absolu
			Contract.NotNullOrEmpty(subPath);
			if (node == null) return defaultValue;
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToBoolean(defaultValue)
				: GetBooleanCore(KTL.SelectSingleNode(node, subPath), defaultValue);
		}

		internal static bool? GetBooleanCore(XmlNode? node, string subPath)
		{ // version path absolu
			Contract.NotNullOrEmpty(subPath);
			if (node == null) return null;
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToBoolean()
				: GetBooleanCore(KTL.SelectSingleNode(node, subPath));
		}

		internal static bool GetBooleanCore(XmlNode? node, bool defaultValue)
		{
			return node == null ? defaultValue : node.InnerText.ToBoolean(defaultValue);
		}

		internal static bool? GetBooleanCore(XmlNode? node)
		{
			return node == null ? null : node.InnerText.ToBoolean();
		}

		#endregion

		#region GetDouble...

		public static double GetDouble(string path, double defaultValue)
		{
			return GetDoubleCore(SelectSingleNode(path), defaultValue);
		}

		public static double? GetDouble(string path)
		{
			return GetDoubleCore(SelectSingleNode(path));
		}

		internal static double GetDoubleCore(XmlNode? node, string subPath, double defaultValue)
		{ // version path absolu
			Contract.NotNullOrEmpty(subPath);
			if (node == null) return defaultValue;
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToDouble(defaultValue, null)
				: GetDoubleCore(KTL.SelectSingleNode(node, subPath), defaultValue);
		}

		internal static double? GetDoubleCore(XmlNode? node, string subPath)
		{ // version path absolu
			Contract.NotNullOrEmpty(subPath);
			if (node == null) return null;
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToDouble(null)
				: GetDoubleCore(KTL.SelectSingleNode(node, subPath));
		}

		internal static double GetDoubleCore(XmlNode? node, double defaultValue)
		{
			return node == null ? defaultValue : node.InnerText.ToDouble(defaultValue, null);
		}

		internal static double? GetDoubleCore(XmlNode? node)
		{
			return node == null ? null : node.InnerText.ToDouble(null);
		}

		#endregion

		#region GetDecimal

		public static decimal GetDecimal(string path, decimal defaultValue)
		{
			return GetDecimalCore(SelectSingleNode(path), defaultValue);
		}

		internal static decimal GetDecimalCore(XmlNode? node, string subPath, decimal defaultValue)
		{ // version path absolu
			if (node == null) return defaultValue;
			Contract.NotNullOrEmpty(subPath);
			char c = subPath[0];
			if (c == '/') throw FailAbsolutePathForbidden();
			return c == '@'
				? ((XmlElement) node).GetAttribute(subPath.Substring(1)).ToDecimal(defaultValue, null)
				: GetDecimalCore(KTL.SelectSingleNode(node, subPath), defaultValue);
		}

		internal static decimal GetDecimalCore(XmlNode? node, decimal defaultValue)
		{
			return node == null ? defaultValue : node.InnerText.ToDecimal(defaultValue, null);
		}

		#endregion

		/// <summary>Renvoie une couple de valeur sauvegardées avec le format 'X;Y'</summary>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="defaultValue">Valeur par défaut à utiliser si le noeud n'existe pas ou est vide (peut être null)</param>
		/// <returns>Renvoie le couple ainsi décomposé, respectivement en X et Y</returns>
		[Obsolete("Use ConfigNode.GetCouple instead!")]
		public static (long X, long Y) GetCouple(string path, string defaultValue)
		{
			string? value = GetString(path, defaultValue);
			if (value == null) return (0, 0);
			if (value.Length == 0) value = defaultValue;
			if (value.IndexOf(';') < 0)
			{
				value = defaultValue;
			}

			// The text is split at the first ';': "800;600" gives (800, 600). A half that does not
			// parse becomes -1, so "800;x" gives (800, -1). Text without ';' is replaced by
			// defaultValue, which must then contain ';' or an ArgumentException is thrown.
			int r = value.IndexOf(';');
			if (r < 0) throw new ArgumentException("The node at path '" + path + "' is not a valid pair of values! (" + value + ")", nameof(path));
			try
			{
				return (
					value.Substring(0, r).ToInt64(-1),
					value.Substring(r + 1).ToInt64(-1)
				);
			}
			catch (Exception)
			{
				return (0, 0);
			}
		}

		/// <summary>Renvoie la taille de quelque chose en octets</summary>
		/// <param name="path">Chemin d'accès à partir de la racine du fichier</param>
		/// <param name="defaultValue">Valeur par défaut à utiliser si le noeud n'existe pas ou est vide (peut être null)</param>
		/// <returns>Renvoie la taille en octet de la valeur (l'unité est indiquée par l'attribut 'unit' du noeud: k, m ou g)
		/// S'il n'y a pas de noeud, ou qu'il est vide, on renvoie defaultvalue.</returns>
		/// <example>
		///		<code lang="cs">
		///			// &lt;taille unit="k"&gt;XXX&lt;/taille&gt; = XXX ko
		///			// si pas de noeud, renvoie 1 Mo par défaut
		///			long taille = Config.GetSize("path/to/taille", 1024*1024);
		///		</code>
		///	</example>
		[Obsolete("Use ConfigNode.GetSize instead!")]
		public static long GetSize(string path, long defaultValue)
		{
			if (!(SelectSingleNode(path) is XmlElement node)) return defaultValue; // N'existe pas
			// An existing but empty node gives defaultValue, just like a missing node.
			return node.InnerText.Length == 0 ? defaultValue : GetSizeCore(node, defaultValue);
		}

		/// <summary>Renvoie la taille de quelque chose en octets</summary>
		/// <param name="path1">Chemin d'accès préférré dans la racine du fichier</param>
		/// <param name="path2">Chemin d'accès alternatif à partir de la racine du fichier</param>
		/// <param name="defaultValue">Valeur par défaut à utiliser si le noeud n'existe pas ou est vide (peut être null)</param>
		/// <returns>Renvoie la taille en octet de la valeur (l'unité est indiquée par l'attribut 'unit' du noeud: k, m ou g)
		/// S'il n'y a pas de noeud, on renvoie defaultvalue.</returns>
		[Obsolete("Use ConfigNode.GetSize instead!")]
		public static long GetSize(string path1, string path2, long defaultValue)
		{
			// GetFirstNotEmpty already skips empty nodes, so no extra emptiness check is needed
			// here.
			XmlNode? node = GetFirstNotEmpty(path1, path2);
			return GetSizeCore(node, defaultValue);
		}

		// internalisé suite à une faute de nommage
		internal static long GetSizeCore(XmlNode? node, long defaultValue)
		{
			if (node == null)
			{
				return defaultValue; // N'existe pas
			}

			// Example: <taille unit="k">4</taille> gives 4 × 1024 = 4096. With unit="M" it gives 4
			// × 1,048,576 = 4,194,304, and with unit="G" it gives 4 × 1,073,741,824 =
			// 4,294,967,296. Units are powers of 1024 in either case. Any other unit, or none,
			// means bytes.
			long value = node.InnerText.ToInt64(defaultValue);

			var attrib = ((XmlElement) node).GetAttribute("unit");
			switch (attrib)
			{
				case "k":
				case "K":
					return value * 1024L;
				case "m":
				case "M":
					return value * 1024L*1024L;
				case "g":
				case "G":
					return value * 1024L*1024L*1024L;
				default:
					return value;
			}
		}

		/// <summary>Lit un intervalle de temps à partir d'un noeud XML (exprimé en secondes, jours, etc...)</summary>
		/// <param name="path">Xpath du noeud contenant l'intervalle</param>
		/// <param name="defaultValue">TimeSpan à utiliser si noeud introuvable ou invalide</param>
		/// <returns>Intervalle désiré</returns>
		/// <remarks>
		///	Accepte les valeurs suivantes: A|Y|a|y|year (TimeSpan.FromDays(Value*365)), M|mo|month (TimeSpan.FromDays(Value*30)), w|W|week (TimeSpan.FromDays(Value*7)), D|d|J|j|day (TimeSpan.FromDays(Value)), h|hour (TimeSpan.FromHours(Value)), m|mi|min (TimeSpan.FromMinutes(Value)), ms|millis (TimeSpan.FromMilliseconds(Value)), sinon TimeSpan.FromSeconds(Value) par défaut.
		///	Exemple: &lt;timeout unit="h"&gt;2&lt;/timeout&gt; donne un timeout de deux heures</remarks>
		[Obsolete("Use ConfigNode.GetDuration instead!")]
		public static TimeSpan GetDuration(string path, TimeSpan defaultValue)
		{
			if (SelectSingleNode(path) is not XmlElement node) return defaultValue;
			return GetDurationCore(node) ?? defaultValue;
		}

		internal static TimeSpan? GetDurationCore(XmlNode? node)
		{
			if (node == null) return null; // N'existe pas
			var text = node.InnerText;
			// Missing, blank or non-numeric text yields null, and callers then fall back to their
			// own default.
			if (string.IsNullOrWhiteSpace(text)) return null;
			if (node.InnerText.ToDouble(null) is not double value) return null;

			var attrib = node.Attributes!["unit"];
			if (attrib != null)
			{
				// Units are case-sensitive here: "M" is a 30-day month and "m" is a minute. In
				// GetSize, by contrast, both cases of m mean megabytes. Examples: 2 with unit="w"
				// gives 14 days, 1.5 with unit="h" gives 90 minutes, and 1 with unit="y" gives 365
				// days.
				switch (attrib.Value)
				{
					case "A":
					case "Y":
					case "a":
					case "y":
					case "year":
						return TimeSpan.FromDays(value * 365D);
					case "M":
					case "mo":
					case "month":
						return TimeSpan.FromDays(value * 30D);
					case "w":
					case "W":
					case "week":
						return TimeSpan.FromDays(value * 7D);
					case "D":
					case "d":
					case "day":
					case "J":
					case "j":
						return TimeSpan.FromDays(value);
					case "h":
					case "hour":
						return TimeSpan.FromHours(value);
					case "m":
					case "mi":
					case "min":
						return TimeSpan.FromMinutes(value);
					case "ms":
					case "millis":
						return TimeSpan.FromMilliseconds(value);
				}
			}

			// With no unit attribute, or an unknown one, the number is read as seconds. For
			// example, 90 gives 1 minute 30 seconds.
			return TimeSpan.FromSeconds(value);
		}

		/// <summary>Lit une valeur DateTime depuis le fichier de configuration</summary>
		/// <param name="path">Chemin du noeud</param>
		/// <returns>Valeur convertie, ou DateTime.MinValue si le noeud n'existe pas ou n'est pas valide</returns>
		[Obsolete("Use ConfigNode.GetDate instead!")]
		public static DateTime GetDate(string path)
		{
			return GetDate(path, DateTime.MinValue);
		}

		/// <summary>Lit une valeur DateTime depuis le fichier de configuration</summary>
		/// <param name="path">Chemin du noeud</param>
		/// <param name="defaultValue">Valeur à utiliser si le noeud n'existe pas ou n'est pas valide</param>
		/// <returns>Valeur convertie, ou defaultvalue</returns>
		[Obsolete("Use ConfigNode.GetDate instead!")]
		public static DateTime GetDate(string path, DateTime defaultValue)
		{
			return GetString(path, null).ParseDateTime(defaultValue);
		}

		/// <summary>Lit une valeur DateTime depuis le fichier de configuration</summary>
		/// <param name="path">Chemin du noeud</param>
		/// <param name="defaultValue">Valeur à utiliser si le noeud n'existe pas ou n'est pas valide</param>
		/// <returns>Valeur convertie, ou defaultvalue</returns>
		[Obsolete("Use ConfigNode.GetDate instead!")]
		public static Instant GetDate(string path, Instant defaultValue)
		{
			return GetString(path, null).ToInstant(defaultValue, null);
		}

		/// <summary>Lit une valeur Enum depuis le fichier de configuration</summary>
		/// <typeparam name="TEnum">Enum à lire</typeparam>
		/// <param name="path">Chemin du noeud</param>
		/// <param name="defaultValue">Valeur à utiliser si le noeud n'existe pas ou n'est pas valide</param>
		[Obsolete("Use ConfigNode.GetEnum instead!")]
		public static TEnum GetEnum<TEnum>(string path, TEnum defaultValue)
			where TEnum : struct, Enum
		{
			return GetString(path, null).ToEnum(defaultValue);
		}

		/// <summary>Indique si un noeud existe ou non ?</summary>
		/// <param name="path">Chemin du noeud</param>
		/// <returns>Vrai si le noeud existe, faux s'il n'existe pas</returns>
		public static bool NodeExists(string path)
		{
			return SelectSingleNode(path) != null;
		}

		/// <summary>Indique si un noeud existe et n'est pas vide</summary>
		/// <param name="path">Chemin du noeud</param>
		/// <returns>Vrai si le noeud existe et n'est pas vide, faux sinon</returns>
		public static bool IsNotEmpty(string path)
		{
			return !string.IsNullOrEmpty(GetString(path, null));
		}

		/// <summary>Indique si un noeud est vide ou non</summary>
		/// <param name="path">Chemin du noeud</param>
		/// <returns>Vrai si le noeud n'existe pas ou est vide, faux s'il existe et n'est pas vide</returns>
		public static bool IsEmpty(string path)
		{
			return string.IsNullOrEmpty(GetString(path, null));
		}

		#endregion

		#region Manipulating Nodes

		public static XmlNode CreateNode(string path, string name)
		{
			// The parent must already exist; it is not created here.
			var parent = SelectSingleNode(path);
			if (parent == null)
			{
				throw new ArgumentException("Parent '" + path + "' not found!", nameof(path));
			}

			// The element is created by the parent's own document so that AppendChild accepts it.
			var node = parent.OwnerDocument!.CreateElement(name);
			// This lock serializes child changes that these helpers make on the same parent node.
			lock (parent)
			{
				return parent.AppendChild(node);
			}
		}

		public static XmlNode CreateNode(XmlNode parent, string name)
		{
			Contract.NotNull(parent);

			var node = parent.OwnerDocument!.CreateElement(name);
			lock (parent)
			{
				return parent.AppendChild(node);
			}
		}

		/// <summary>Assure qu'un noeud existe, et le cree au besoin</summary>
		/// <param name="path">Chemin complet du noeud à assurer</param>
		public static void EnsureExists(string path)
		{
			_ = KTL.CreateNodeIfMissing(s_xmlConfig, path, null);
		}

		/// <summary>Assure qu'un noeud existe, et le cree au besoin</summary>
		/// <param name="path">Chemin complet du noeud à assurer</param>
		/// <returns>Le noeud trouvé ou crée</returns>
		public static XmlNode GetOrCreateNode(string path)
		{
			return SelectSingleNode(path) ?? KTL.CreateNodeIfMissing(s_xmlConfig, path, null)!;
		}

		public static XmlNode AppendChild(XmlNode parent, XmlNode node)
		{
			Contract.NotNull(parent);
			Contract.NotNull(node);

			// XmlNode.AppendChild rejects a node that belongs to another document, so a foreign
			// node is deep-copied with ImportNode first. The returned node is that copy, and later
			// edits must go through it rather than through the argument.
			if (!ReferenceEquals(node.OwnerDocument, s_xmlDoc))
			{ // cloner le noeud avant de l'ajouter à notre fichier
				node = s_xmlDoc!.ImportNode(node, deep: true);
			}
			lock (parent)
			{
				return parent.AppendChild(node);
			}
		}

		public static XmlNode AppendChild(string path, XmlNode node)
		{
			Contract.NotNull(node);

			// GetOrCreateNode creates any missing part of the parent chain.
			var parent = GetOrCreateNode(path);
			if (parent == null)
			{
				throw new InvalidOperationException($"Cannot insert '{node.Name}' because parent is missing at '{path}'");
			}

			// The inner AppendChild locks the same parent again, which is fine because Monitor
			// locks are reentrant.
			lock (parent)
			{
				return AppendChild(parent, node);
			}
		}

		public static XmlNode PrependChild(XmlNode parent, XmlNode node)
		{
			Contract.NotNull(parent);
			Contract.NotNull(node);

			if (!ReferenceEquals(node.OwnerDocument, s_xmlDoc))
			{ // cloner le noeud avant de l'ajouter à notre fichier
				node = s_xmlDoc!.ImportNode(node, deep: true);
			}
			lock (parent)
			{
				return parent.PrependChild(node);
			}
		}

		public static XmlNode PrependChild(string path, XmlNode node)
		{
			Contract.NotNull(node);

			var parent = GetOrCreateNode(path);
			if (parent == null)
			{
				throw new InvalidOperationException($"Cannot insert '{node.Name}' because parent is missing at '{path}'");
			}

			lock (parent)
			{
				return PrependChild(parent, node);
			}
		}

		/// <summary>Remplace un noeud existant par un autre noeud</summary>
		/// <param name="previous">Noeud existant à remplacer</param>
		/// <param name="node">Nouveau noeud</param>
		/// <returns>Noeud ayant été inséré</returns>
		public static XmlNode ReplaceNode(XmlNode previous, XmlNode node)
		{
			Contract.NotNull(previous);
			Contract.NotNull(node);

			XmlNode newNode = node;
			if (!ReferenceEquals(node.OwnerDocument, s_xmlDoc))
			{ // cloner le noeud avant de l'ajouter à notre fichier
				newNode = s_xmlDoc!.ImportNode(node, true);
			}

			// previous must be attached to a parent. The method returns the inserted node, which
			// is the imported copy when node came from another document.
			var parent = previous.ParentNode!;
			lock (parent)
			{
				parent.ReplaceChild(newNode, previous);
			}
			return newNode;
		}

		/// <summary>Supprime un noeud XML depuis le document de configuration</summary>
		/// <param name="path">XPath du noeud à supprimer</param>
		/// <returns>True si le noeud est trouvé et supprimé, false si le noeud n'existe pas</returns>
		public static bool RemoveNode(string path)
		{
			var node = SelectSingleNode(path);
			if (node == null) return false; // node not found

			// In the .NET DOM an attribute has no ParentNode, so it is removed through its owner
			// element instead.
			if (node.NodeType == XmlNodeType.Attribute)
			{
				((XmlAttribute) node).OwnerElement?.RemoveAttribute(node.Name);
			}
			else
			{
				var parentNode = node.ParentNode;
				if (parentNode != null)
				{
					lock (parentNode)
					{
						parentNode.RemoveChild(node);
					}
				}
			}

			return true;
		}

		/// <summary>Supprime tous les noeuds XML correspondant à un XPath donné</summary>
		/// <param name="path">XPath de base des noeuds à supprimer</param>
		/// <returns>Nombre de noeud supprimés (par exemple: si path="servers/www", et que le document contient 2 noeuds 'www', alors la méthode aura supprimé 2 noeuds</returns>
		public static int RemoveNodes(string path)
		{
			var nodeList = SelectNodes(path);
			foreach (XmlNode node in nodeList)
			{
				if (node.NodeType == XmlNodeType.Attribute)
				{
					((XmlAttribute) node).OwnerElement?.RemoveAttribute(node.Name);
				}
				else
				{
					var parentNode = node.ParentNode;
					if (parentNode != null)
					{
						lock (parentNode)
						{
							parentNode.RemoveChild(node);
						}
					}
				}
			}
			// This is the number of matches. For example, two 'www' nodes under servers give 2.
			return nodeList.Count;
		}

		/// <summary>Renomme (déplace) un noeud XML, si celui-ci existe</summary>
		/// <param name="oldPath">Chemin d'accès actuel du noeud</param>
		/// <param name="newPath">Nouveau chemin d'accès du noeud (le parent doit exister)</param>
		/// <param name="defaultValue">Valeur par défaut à assigner au nouveau noeud, s'il le contenu est initialement vide, ou si le fichier initial n'existe pas</param>
		/// <returns>True si le fichier a pu être renommé, ou false si il n'est pas trouvé</returns>
		public static bool RenameNode(string oldPath, string newPath, string? defaultValue)
		{
			if (NodeExists(oldPath))
			{
				// The value is read before the old node is removed. If the old node is empty,
				// GetString returns null and defaultValue is written when one is given. Otherwise
				// the method returns false, even though the old node has already been removed.
				string? value = GetString(oldPath, null);
				RemoveNode(oldPath);
				if (value != null)
				{
					SetString(newPath, value);
					return true;
				}
				if (defaultValue != null)
				{
					SetString(newPath, defaultValue);
					return true;
				}
				return false;
			}
			else if (defaultValue != null && !NodeExists(newPath))
			{
				SetString(newPath, defaultValue);
				return true;
			}
			return false;
		}
		#endregion

		#region Setting values...

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Exception FailNodeIsMissing(string path)
		{
			return new ArgumentException("Node '" + path + "' does not exist!", nameof(path));
		}

		public static void SetAttribute(string path, string name, string value)
		{
			var node = SelectSingleNode(path) as XmlElement;
			if (node == null)
			{
				throw FailNodeIsMissing(path);
			}
			node.SetAttribute(name, value);
		}

		public static void SetString(string path, string? value)
		{
			// This is the same document lock as InternalSave, so a save never serializes a
			// half-applied change. It only edits memory; nothing reaches disk until Save,
			// SaveLater or SaveIfPending.
			lock (s_xmlDoc!)
			{
				var node = SelectSingleNode(path);
				if (node == null)
				{
					node = KTL.CreateNodeIfMissing(s_xmlConfig, path, value);
				}
				else
				{
					// A null value empties the node's content but keeps the node itself. A missing
					// node is created with the given value.
					if (value == null)
					{
						node.InnerXml = string.Empty;
					}
					else
					{
						node.InnerText = value;
					}
				}
			}
		}

		public static void SetBoolean(string path, bool value)
		{
			SetString(path, value ? TrueString : FalseString);
		}

		public static void SetBoolean(string path, bool? value)
		{
			SetString(path, value.HasValue ? (value.Value ? TrueString : FalseString) : null);
		}

		public static void SetInt(string path, int value)
		{
			// The invariant culture makes the stored text independent of the machine's culture.
			// The double and float setters write 1.5, not "1,5".
			SetString(path, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void SetInt(string path, int? value)
		{
			SetString(path, value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null);
		}

		public static void SetLong(string path, long value)
		{
			SetString(path, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void SetLong(string path, long? value)
		{
			SetString(path, value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null);
		}

		public static void SetDouble(string path, double value)
		{
			SetString(path, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void SetDouble(string path, double? value)
		{
			SetString(path, value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null);
		}

		public static void SetFloat(string path, float value)
		{
			SetString(path, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void SetFloat(string path, float? value)
		{
			SetString(path, value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null);
		}

		public static void SetDecimal(string path, decimal value)
		{
			SetString(path, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void SetDate(string path, DateTime value)
		{
			// DateTime.MinValue is stored as empty content, the same as null, matching the
			// MinValue default of GetDate(path).
			SetString(path, value == DateTime.MinValue ? null : value.ToDateTimeString());
		}

		public static void SetDate(string path, DateTime? value)
		{
			SetString(path, (!value.HasValue) || value.Value == DateTime.MinValue ? null : value.Value.ToDateTimeString());
		}

		public static void SetDate(string path, Instant value)
		{
			// default(Instant) is stored as empty content, the same as null.
			SetString(path, value == default(Instant) ? null : value.ToDateTimeString());
		}

		public static void SetDate(string path, Instant? value)
		{
			SetString(path, value is not { } inst || inst == default(Instant) ? null : inst.ToDateTimeString());
		}

		public static void SetDate(string path, ZonedDateTime value)
		{
			// default(ZonedDateTime) is stored as empty content, the same as null.
			SetString(path, value == default(ZonedDateTime) ? null : value.ToDateTimeString());
		}

		public static void SetDate(string path, ZonedDateTime? value)
		{
			SetString(path, value is not { } zdt || zdt == default(ZonedDateTime) ? null : zdt.ToDateTimeString());
		}

		public static void SetEnum<TEnum>(string path, TEnum value)
			where TEnum : struct, Enum
		{
			// The enum is stored by name. A combination of flags is written as comma-separated
			// names.
			SetString(path, value.ToString());
		}

		public static void SetEnum<TEnum>(string path, TEnum? value)
			where TEnum : struct, Enum
		{
			SetString(path, value.HasValue ? value.Value.ToString() : null);
		}

		#endregion

		public sealed class XmlConfigProvider : IXmlConfigProvider
		{
			public const string DefaultXPath = "";

			internal XmlConfigProvider(string xpath)
			{
				// With DefaultXPath "", CombinePath returns subPath unchanged, so paths given to
				// this provider are relative to the config root.
				this.XPath = xpath ?? DefaultXPath;
			}

			public string XPath { get; }

			public string CombinePath(string subPath)
			{
				Contract.NotNull(subPath);
				return Config.CombinePath(this.XPath, subPath);
			}

			public XmlNode? SelectSingleNode(string subPath)
			{
				return Config.SelectSingleNode(subPath);
			}

			public XmlNodeList SelectNodes(string subPath)
			{
				return Config.SelectNodes(subPath);
			}

			public void Save()
			{
				Config.Save();
			}

			public void SaveLater()
			{
				Config.SaveLater();
			}
		}
	}
}
