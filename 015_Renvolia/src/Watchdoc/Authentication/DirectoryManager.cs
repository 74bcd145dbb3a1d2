using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Authentication.SQL;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Watchdoc.Scheduling;
using Task = System.Threading.Tasks.Task;
using Renvolia.Watchdoc.Servers;
using Renvolia.Serialization;
using Renvolia.Crypto;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Authentication
{

	public class DirectoryManager
	{
		public WatchdocContext Context { get; }
		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "DirectoryManager");

		public Dictionary<string, Alarm> PukResetAlarms { get; set; } = new Dictionary<string, Alarm>();

		public DirectoryManager(WatchdocContext context)
		{
			Contract.NotNull(context);
			this.Context = context;
		}

		public void Create(Token token, string id, string xml)
		{
			Context.CheckProductFamily(SpoolMonitor.Crystal.CrystalProducts.All);

			// An id that already exists is rejected before the XML is parsed.
			var dir = Context.Directories[id];
			if (dir != null)
			{
				throw new ArgumentException("User Directory '" + id + "' already exists!", nameof(id));
			}

			// crée à la volée
			var doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException x)
			{
				throw new ArgumentException("Invalid XML syntax: " + x.Message, nameof(xml), x);
			}

			// The root must be "directory" with an id equal to the parameter, so the config key
			// and the element always agree.
			if (doc.DocumentElement == null)
				throw new ArgumentException("root XML node is missing", nameof(xml));
			if (doc.DocumentElement.Name != "directory")
				throw new ArgumentException("root node 'directory' expected", nameof(xml));
			if (doc.DocumentElement.GetAttribute("id") != id)
				throw new ArgumentException("parameter 'id' does not match with xml data", nameof(id));

			//REVIEW: xml manipulation should be in authority manager!

			// Update any secure settings (password, token, ...)
			Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(doc.DocumentElement);

			// for PUK Authority, remove any azure or oidc configuration
			var authName = KTL.GetTag(doc.DocumentElement, "authority");
			// SQLPUKAUTH directories are stored without their azure and oidc child nodes.
			if (authName == "SQLPUKAUTH")
			{
				var tokenNode = KTL.SelectSingleNode(doc.DocumentElement, "azure");
				if (tokenNode != null) doc.DocumentElement.RemoveChild(tokenNode);
				var oidcNode = KTL.SelectSingleNode(doc.DocumentElement, "oidc");
				if (oidcNode != null) doc.DocumentElement.RemoveChild(oidcNode);
			}

			// A new item starts at version 1 with a fresh etag, and both local and UTC
			// modification times are stamped.
			KTL.SetAttribute(doc.DocumentElement, "item-version", 1L);
			KTL.SetAttribute(doc.DocumentElement, "item-modified", DateTime.Now);
			KTL.SetAttribute(doc.DocumentElement, "item-modified-utc", DateTime.UtcNow);
			KTL.SetAttribute(doc.DocumentElement, "item-etag", Guid.NewGuid().ToString());

			// on rajoute le user
			var newInfo = Context.ConfigDirectories.AppendChild(doc.DocumentElement);
			// The count is taken after the append, so 1 means this is the only directory, and it
			// becomes the default.
			if (Context.ConfigDirectories.SelectNodes("directory").Count == 1)
			{ // Premier directory, on le note comme Default
				Context.ConfigDirectories.SetString("default-directory", id);
			}
			// The config is saved before the directory is built. If Init fails, the node remains
			// saved in the config.
			Config.Save();

			// create, initialiser, et ajouter le directory à la liste
			dir = new UserDirectory(Context.Authentication, newInfo);
			dir.Init();
			Context.Authentication.AddDirectory(dir);
			Context.Directories.OnDirectoryCreate(dir);

			// Reconfigure le server pour prendre en compte le user directory
			Context.Directories.NotifyConfigChange();

			Context.AuditConfigChanged("User Directory '" + id + "' (" + dir.AuthorityId + ") created", token);
		}

		public void SetDefaultDirectory(Token token, string directory)
		{
			// check la validité de l'Id
			KTL.CheckIsValidXmlId(directory, null);

			var info = Context.ConfigDirectories.SelectSingleNode("directory[@id='" + directory + "']");
			if (info == null)
			{
				throw new ArgumentException("User Directory '" + directory + "' does not exist.", nameof(directory));
			}

			// Update du Default
			Context.ConfigDirectories.SetString("default-directory", directory);
			Config.Save();

			// Audit
			Context.AuditConfigChanged("Default User Directory changed to '" + directory + "'", token);
		}

		public string DefaultDirectory
		{
			get { return Context.ConfigDirectories.GetString("default-directory", String.Empty); }
		}

		public UserDirectory GetDirectory(string id, bool required = false)
		{
			return Context.Authentication.GetDirectory(id, required);
		}

		public UserDirectory this[string id]
		{
			get { return this.GetDirectory(id); }
		}

		public List<UserDirectory> EnumDirectories()
		{
			return Context.Authentication.EnumDirectories() ?? new List<UserDirectory>();
		}

		public bool HasFailedDirectory()
		{
			var list = EnumDirectories();

			// Check if default directory is okay
			string defaultDir = DefaultDirectory;
			// With no default configured, this always reports failure, even if other directories
			// are healthy.
			if (String.IsNullOrEmpty(defaultDir))
			{ // no default directory ?!?!
				return true;
			}
			var dir = GetDirectory(defaultDir);
			// A default id with no matching directory is a failure only while other directories
			// exist.
			if (dir == null)
			{ // directory does not exist ?
				return list.Count > 0; // not a problem if we have user directories, but otherwise ?!?!
			}

			if (dir.HasBreaker && dir.Breaker.IsFailed)
			{
				return true;
			}
			
			// check for high usage of the directory 
			long request = dir.RequestsCount;
			// Both counters are multiplied in long arithmetic. Two requests with one failure
			// already count as failed (1×2 ≥ 2), but a single request never does.
			if (request > 1 && dir.FailuresCount * 2L >= request)
			{ // more than 50% of failures
				return true;
			}
			// This needs at least ten requests and at least one third of them frozen. For example,
			// 4 freezes out of 10 requests trips it (12 ≥ 10), and 3 out of 10 does not.
			if (request >= 10 && dir.FreezesCount * 3L >= request)
			{ // more than 30% of freezes ?!?
				return true;
			}

			// check if one of the auxilliary directories have failed 
			foreach (var aux in list)
			{
				// The default directory was already checked above, so it is skipped here.
				if (aux != dir && aux.HasBreaker && aux.Breaker.IsFailed)
				{ // les fils ont pas la breaker en général, mais on sait jamais
					return true;
				}
			}

			return false;
		}

		#region Internal Methods...

		/// <summary>Signaler à Watchdoc que sa configuration a changé</summary>
		internal void NotifyConfigChange()
		{
			//NOTE: on est dans son thread, donc on peut signaler tout de suite; pas besoin d'event handler puisqu'il ne peut pas être appelé pendant qu'on MAJ les directories !
			Context.Server.ConfigHasChanged("directories", false);
		}

		#endregion

		#region Replication...

		public IEnumerable<IReplicableItem> ListReplicableItems()
		{
			// Retourne tous les user directory (qui ne sont pas system=true)
			foreach (var item in this.EnumDirectories())
			{
				// System and local-scope directories are never replicated.
				if (item == null || item.IsSystem || item.ItemScopeIsLocal)
				{
					continue; // pas les directories system, ni les directories 'local' (supprimés dans la réponse)
				}

				yield return new ReplicableUserDirectory(item);

				// retourne aussi les repository-file associés
				if (ReplicableRepositoryFile.HasRepositoryFile(item))
				{ 
					var repoFile = new ReplicableRepositoryFile(item);
					// A local repository file is skipped, but its directory has already been
					// yielded.
					if (repoFile.ItemScopeIsLocal) continue; // pas les repository-file 'local' (supprimés dans la réponse)
					yield return repoFile;
				}

			}
		}

		/// <summary>
		/// This only runs on a slave, and never for items whose owner is this server. Creating a
		/// directory uses only the inner XML of the received root. Its id and item-* attributes
		/// come from the parameters, so attributes on the received root are ignored.
		/// </summary>
		internal void InsertOrUpdateReplicableItem(string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);
			Contract.NotNull(xml);

			if (owner == this.Context.Server.Id)
			{
				// ca ne devrait pas arriver (le filtre remote-id=x ne doit pas ressortir dans la liste des filtres!)
				throw new ArgumentException("Cannot synch a filter coming from ourself!", nameof(owner));
			}
			if (!Context.Server.IsMemberOfDomain || Context.Server.IsDomainMaster)
			{
				throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");
			}

			XmlNode node;
			var dir = this.GetDirectory(id);
			if (dir == null)
			{ // ajout
			  // create
			  // parser le xml reçu, on le rajoute dans notre doc
				var data = new XmlDocument();
				data.LoadXml(xml);
				if (data.DocumentElement == null || data.DocumentElement.Name != "directory")
				{
					throw new ArgumentException("Invalid XML root node", nameof(xml));
				}
				node = this.Context.ConfigDirectories.CreateNode("directory");
				node.InnerXml = data.DocumentElement.InnerXml; // on prend le inner xml seulement, parce que on se trimbale notre propre 'directory' element (pour pouvoir l'insérer facilement)
				KTL.SetAttribute(node, "id", id);
				KTL.SetAttribute(node, "item-version", version);
				KTL.SetAttribute(node, "item-owner", owner);
				KTL.SetAttribute(node, "item-modified", modified);
				KTL.SetAttribute(node, "item-modified-utc", modifiedUtc);
				KTL.SetAttribute(node, "item-etag", etag);

				dir = new UserDirectory(this.Context.Authentication, node);
				dir.Init();

				this.Context.Authentication.AddDirectory(dir);
				this.Context.Directories.OnDirectoryCreate(dir);

			}
			else
			{ // update
				// A change of owner is only logged; the incoming config is applied anyway.
				if (dir.ItemOwner != owner)
				{
					if (!String.IsNullOrEmpty(dir.ItemOwner))
					{
						Sioux.Warning(String.Format("The configuration of local Directory '{0}' (version {1}, modified {2:O}) will be overwritten by the config from Laster server '{3}' (version {4}, modified {5:O}, etag {6}) !", id, dir.ItemVersion, dir.ItemLastModified, owner, version, modified, etag));
					}
					else if (dir.ItemVersion != 1 || dir.ItemLastModified != DateTime.MinValue)
					{
						Sioux.Warning(String.Format("The configuration of local Directory '{0}' (version {1}, modified {2:O}) has been taken over by a Directory with same id from Master server '{3}' (version {4}, modified {5:O}, etag {6}) !", id, dir.ItemVersion, dir.ItemLastModified, owner, version, modified, etag));
					}
				}
				dir.SetConfig(xml, version, owner, modified, modifiedUtc, etag);
				node = dir.ConfigNode.Node;
				this.Context.Directories.OnDirectoryUpdate(dir);
			}

			// dans le cas où il y a un repository-file en provenance du Master, on doit changer le path afin de stocker le fichier dans IndependentData/
			if (ReplicableRepositoryFile.HasRepositoryFile(dir) && ReplicableRepositoryFile.IsCopyRepositoryOnSlave(dir))
			{
				// overwrite le path du repository-file
				var path = ReplicableRepositoryFile.ComputeSlaveRepositoryPath(dir.Id, dir.AuthorityId);
				if (Sioux.IsDebug) Sioux.Debug("Remapping slave directory " + id + " repository file to " + path);
				KTL.CreateNodeIfMissing(node, "repository-path", path);

				// forcer le reload du repository-file
				dir.Reset(false);
			}

			// Replication defers the save, while Create, SetDefaultDirectory and
			// RemoveReplicableItem save immediately.
			Config.SaveLater();
		}

		internal void RemoveReplicableItem(string owner, string id, string guid)
		{
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);

			if (owner == this.Context.Server.Id)
			{
				// ca ne devrait pas arriver (le filtre remote-id=x ne doit pas ressortir dans la liste des filtres!)
				throw new ArgumentException("Cannot synch a directory coming from ourself!", nameof(owner));
			}
			if (!Context.Server.IsMemberOfDomain || Context.Server.IsDomainMaster)
			{
				throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");
			}

			var dir = this.GetDirectory(id);
			if (dir == null)
			{ // pas de local copy, mais pas grave..
				return;
			}

			// If the GUIDs differ, the directory has the same id but is not the master's item, so
			// it is kept and the sync fails.
			if (dir.ItemGUID != guid)
			{ // mismatch entre le guid du master et notre guid local
				throw new InvalidOperationException("Cannot delete directory '" + id + "' because its GUID '" + dir.ItemGUID + "' is different than the GUID on the master '" + guid + "'. You will need to update the config manually");
			}

			if (Sioux.IsDebug) Sioux.Debug("Removing local copy of directory '" + id + "' (" + dir.Description + ")");

			this.Context.Authentication.RemoveDirectory(id);
			var node = dir.ConfigNode.Node;
			var parent = node != null ? node.ParentNode : null;
			if (parent != null)
			{
				// Other code that changes this node's children must lock the same parent node.
				lock (parent)
				{
					parent.RemoveChild(node);
				}
				// The config is saved only when the node was still attached to a parent.
				Config.Save();
			}

			if (Sioux.IsInfo) Sioux.Info("Local copy of directory '" + id + "' (" + dir.Description + ") has been removed");
		}


		internal void InsertOrUpdateDirectoryData(string owner, SyncOperationItem item)
		{
			var directoryId = item.Id;
			if (directoryId == null)
			{
				throw new ArgumentException("item.Id cannot be null (" + item.Guid + ")", nameof(item));
			}

			var dir = this.GetDirectory(directoryId);
			// Directory configs are synchronised before data, so the directory must already exist
			// here.
			if (dir == null)
			{ // cela ne devrait normalement pas arriver, car les configs sont synchronisées avant les datas!
				throw new InvalidOperationException("Cannot create local data for inexistant local directory '" + item.Id + "' ! Configuration may be inconsistent");
			}

			var path = PathEnv.ExpandPath(ReplicableRepositoryFile.ComputeSlaveRepositoryPath(dir.Id, dir.AuthorityId));
			// When a file already exists, the new data goes to ".tmp", the old file becomes ".bak"
			// (replacing any earlier backup), and ".tmp" is then renamed into place. The first
			// replication writes the final path directly.
			bool repoIsLoaded = File.Exists(path);

			// copier le nouveau repository
			using (var file = new FileStream(path + (repoIsLoaded ? ".tmp" : string.Empty), FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				var bin = item.GetBinaryData();
				file.Write(bin, 0, bin.Length);
			}

			if (repoIsLoaded)
			{
				// remove any backup of the file
				try
				{
					string backupPath = path + ".bak";
					if (File.Exists(backupPath)) File.Delete(backupPath);
					File.Move(path, backupPath);
				}
				catch (FileNotFoundException)
				{
				}
				catch (IOException)
				{
				}
				// then move the new file to the correct name
				File.Move(path + ".tmp", path);
			}

			// Force le reload du repository-file qui vient d'être répliqué
			dir.Reset(false);

		}

		internal void RemoveDirectoryData(string owner, SyncOperationItem item)
		{
			var directoryId = item.Id;
			if (directoryId == null)
			{
				throw new ArgumentException("item.Id cannot be null (" + item.Guid + ")", nameof(item));
			}

			var dir = this.GetDirectory(directoryId);
			string path;
			// Once the directory is gone its authority is unknown, so the XMLAUTH path is tried
			// first and then the ALIASAUTH path.
			if (dir == null)
			{// cela veut dire que le directory a aussi été supprimé!!
			 // NB: si on a changé l'Id du repository, on n'a plus accès au path du repository-file
				path = PathEnv.ExpandPath(ReplicableRepositoryFile.ComputeSlaveRepositoryPath(item.Id, "XMLAUTH")); // probablement SQLAUTH
				if (!File.Exists(path))
				{
					path = PathEnv.ExpandPath(ReplicableRepositoryFile.ComputeSlaveRepositoryPath(item.Id, "ALIASAUTH")); // idem
				}
			}
			else
			{
				path = PathEnv.ExpandPath(ReplicableRepositoryFile.ComputeSlaveRepositoryPath(dir.Id, dir.AuthorityId));
			}

			// rename en .bak
			if (File.Exists(path))
			{
				string backup = path + ".bak";
				if (File.Exists(backup)) File.Delete(backup);
				File.Move(path, backup);

				// on ne peut pas le supprimer parce qu'il est loadé dans le directory, mais on peut le renommer je suppose ???
			}
		}

		#endregion

		#region PIN / PrintPass ...

		/// <summary>
		/// Both "PBKDF2" and "PBKDF2-128-256" produce the same hash and are reported as
		/// "PBKDF2-128-256", so stored settings always carry the full label. The key is "🔒" +
		/// domain + "|" + user + "|" + code, plus "🔑" + localKey when one is given; for example
		/// "CORP", "bob", "1234" gives "🔒CORP|bob|1234". A null and an empty localKey give the same
		/// key. The security stamp is folded in only for "INSECURE". Any other algorithm name
		/// throws NotSupportedException.
		/// </summary>
		public static (string hash, string algo) ComputeCodeHash(string algorithm, string domain, string user, Guid securityStamp, string code, string? localKey)
		{
			Contract.NotNullOrEmpty(algorithm);
			Contract.NotNull(code);

			string key = string.IsNullOrEmpty(localKey) ? ("🔒" + domain + "|" + user + "|" + code) : ("🔒" + domain + "|" + user + "|" + code + "🔑" + localKey);

			switch (algorithm)
			{
				case "PBKDF2":
				case "PBKDF2-128-256":
				{
					var hash = CryptoHelper.HashPassword(key, 6000, 128, 256, "SHA256");
					return (hash, "PBKDF2-128-256"); // saltsize-hashsize
				}
			
				case "INSECURE":
				{
					// FNV-1a over the stamp plus the key, with caseSensitive false, so codes
					// differing only in letter case hash alike. The 64-bit result is written as 8
					// bytes and Base64Url-encoded.
					var hash = Fnv1aHash64.FromString(securityStamp.ToString() + "|" + key, caseSensitive: false);
					return (Base64Encoding.ToBase64UrlString(Slice.FromFixedU64(hash)), "INSECURE");
				}

				default:
				{
					throw new NotSupportedException($"Code hash algorithm '{algorithm}' is not supported.");
				}
			}
		}

		/// <summary>
		/// The key must be built exactly as in ComputeCodeHash, separators included, or hashes
		/// already stored will never validate again.
		/// </summary>
		public static bool ValidateHash(string algorithm, string expectedHash, string domain, string user, Guid securityStamp, string code, string? localKey)
		{
			Contract.NotNullOrEmpty(algorithm);
			Contract.NotNull(code);

			string key = string.IsNullOrEmpty(localKey) ? ("🔒" + domain + "|" + user + "|" + code) : ("🔒" + domain + "|" + user + "|" + code + "🔑" + localKey);

			switch (algorithm)
			{
				case "PBKDF2":
				case "PBKDF2-128-256":
				{
					var (valid, _) = CryptoHelper.VerifyHashedPassword(expectedHash, key, 128, 256, "SHA256");
					return valid;
				}

				case "INSECURE":
				{
					var hash = Fnv1aHash64.FromString(securityStamp.ToString() + "|" + key, caseSensitive: false);
					var actual = Base64Encoding.ToBase64UrlString(Slice.FromFixedU64(hash));
					// The comparison is constant-time, so the time taken does not depend on how
					// many characters match.
					return CryptoHelper.AreEqualConstantTime(actual, expectedHash);
				}

				default:
				{
					throw new NotSupportedException($"Code hash algorithm '{algorithm}' is not supported.");
				}
			}

		}

		public Task ChangePinCodeAsync(string domain, string user, string pinCode, bool hashOnly, CancellationToken ct)
		{
			return ChangeCodeAsync(domain, user, pinCode, hashOnly, "PinCode", ct);
		}

		public Task ChangePrintPasswordAsync(string domain, string user, string printPassword, bool hashOnly, CancellationToken ct)
		{
			return ChangeCodeAsync(domain, user, printPassword, hashOnly, "PrintPass", ct);
		}


		public void ResetPukCode(Token target)
		{
			string pukDir = null;
			var dir = GetDirectory(target.Domain);
			// If the token's own domain has no linked PUK directory, the aliased domain is tried
			// instead. The cache reset at the end applies to whichever directory supplied the
			// link.
			if(dir == null || string.IsNullOrEmpty(dir?.LinkedPukDirectory))
			{
				// maybe is it alias
				if (string.IsNullOrEmpty(target.AliasedDomain)) throw new InvalidOperationException($"Cannot reset puk for {target}, could not map PUK Directory");
				dir = GetDirectory(target.AliasedDomain);
			}
			pukDir = dir?.LinkedPukDirectory;
			if (string.IsNullOrEmpty(pukDir)) throw new InvalidOperationException($"Cannot reset puk for {target}, could not find a valid PUK Directory");

			var pukDirectory = GetDirectory(pukDir);

			if (pukDirectory == null) throw new InvalidOperationException($"Cannot reset puk for {target}, unable to retrieve PUK Directory");

			// The linked directory must use SqlPukAuthority; any other authority throws.
			if (!(pukDirectory.Authority as SqlPukAuthority is { } pukAuthority)) throw new InvalidOperationException($"Cannot reset puk for {target}, unable to retrieve SQLPUK Directory");

			var newPuk = pukAuthority.RegeneratePukCode(pukDirectory, target.Name, target.Domain);

			target.PukCode = newPuk;

			//should be done in token update
			dir.Authority.ResetUserCache(dir, target.Name);
		}

		public Task ChangeCodeAsync(string domain, string user, string code, bool hashOnly, string codePrefix, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(domain);
			Contract.NotNullOrEmpty(user);
			Contract.NotNullOrEmpty(codePrefix);

			// The settings store supplies the stamp kept under codePrefix + "SecurityStamp", and
			// the hash is computed against that stamp. New codes are always hashed with PBKDF2 and
			// no local key.
			return Context.UserSettings.MutateSecuritySettingsAsync(domain, user, codePrefix + "SecurityStamp", (settings, stamp) =>
			{
				var (hash, algo) = ComputeCodeHash("PBKDF2", domain, user, stamp, code, localKey: null);

				// With hashOnly the cleartext entry is set to JSON null. Validation with "@" then
				// returns MissingCode, and only "#" can still succeed.
				settings[codePrefix] = hashOnly ? JsonNull.Null : JsonString.Return(code);
				settings[codePrefix + "Hash"] = hash;
				settings[codePrefix + "HashAlg"] = algo;
			}, ct);
		}

		public Task RemovePinCodeAsync(string domain, string user, CancellationToken ct)
		{
			return RemoveCodeAsync(domain, user, "PinCode", ct);
		}

		public Task RemovePrintPassAsync(string domain, string user, CancellationToken ct)
		{
			return RemoveCodeAsync(domain, user, "PrintPass", ct);
		}

		public Task RemoveCodeAsync(string domain, string user, string codePrefix, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(domain);
			Contract.NotNullOrEmpty(user);
			Contract.NotNullOrEmpty(codePrefix);

			// Missing is used here, not the Null that hashOnly writes, for all three keys under
			// the prefix.
			return Context.UserSettings.MutateSecuritySettingsAsync(domain, user, codePrefix + "SecurityStamp", (settings, stamp) =>
			{
				settings[codePrefix] = JsonNull.Missing;
				settings[codePrefix + "Hash"] = JsonNull.Missing;
				settings[codePrefix + "HashAlg"] = JsonNull.Missing;
			}, ct);
		}

		public ValueTask<CodeValidationResult> ValidatePinCodeAsync(Token token, string pinCode, bool validateIfEmptyFromCache, CancellationToken ct)
		{
			Contract.NotNull(token);

			ct.ThrowIfCancellationRequested();

			return ValidateCodeAsync(token, token.PinCode, "PinCode", pinCode, validateIfEmptyFromCache, ct);
		}

		public ValueTask<CodeValidationResult> ValidatePrintPassAsync(Token token, string? printPassword, bool validateIfEmptyFromCache, CancellationToken ct)
		{
			Contract.NotNull(token);

			ct.ThrowIfCancellationRequested();

			return ValidateCodeAsync(token, token.PrintPassword, "PrintPass", printPassword, validateIfEmptyFromCache, ct);
		}

		/// <summary>
		/// An expectedPin of "@" means the cleartext code is held in the cached security settings,
		/// and "#" means only its hash is. Any other non-blank value is itself the expected code. A
		/// blank expectedPin gives MissingInput before any lookup is made.
		/// </summary>
		private async ValueTask<CodeValidationResult> ValidateCodeAsync(Token token, string expectedPin, string pinKeyPrefix, string inputPinCode, bool validateIfEmptyFromCache, CancellationToken ct)
		{
			Contract.NotNull(expectedPin);
			Contract.NotNullOrEmpty(pinKeyPrefix);
			Contract.NotNull(token);
			Contract.NotNull(inputPinCode);

			ct.ThrowIfCancellationRequested();

			if (string.IsNullOrWhiteSpace(expectedPin))
			{
				return CodeValidationResult.MissingInput;
			}

			// This stays empty for constant codes, because settings are fetched only for "@" and
			// "#".
			var settings = JsonObject.Empty;

			if (expectedPin == "@" || expectedPin == "#")
			{
				// It is not possible to determine if the code should empty, or require a code...

				// Check the cache
				settings = await (Context.UserSettings?.GetSecuritySettingsAsync(token.Domain, token.Name, ct) ?? Task.FromResult(JsonObject.Empty));

				if (settings.IsNull || settings.Count == 0)
				{
					// The user does not have any settings in our cache

					// This can happen in two cases:
					// - the user really has no code defined, so this will be the same situation as the connection to the spooler DB (it the user does not exist of no code is defined for the user)
					// - the connection to the main database is unavailable

					// Check if the main database is available
					var (err, _) = await (Context.UserSettings?.JsonDb.CheckConnectionAsync(ct) ?? Task.FromResult<(bool Valid, string? Error)>((false, null)));

					// The first tuple element is the Valid flag, so true here means the main
					// database answered.
					if (err)
					{
						// DB is available, and the cache is empty
						return CodeValidationResult.MissingInput;
					}

					// Only when the caller opts in, a reachable cache with no entry for this user
					// counts as a successful login without any code.
					if (validateIfEmptyFromCache)
					{
						// check the main connection is still not unavailable but we still have cached results : force success
						if (Context.UserSettings?.JsonDb.IsCacheAvailable() ?? false)
						{
							if (Sioux.IsInfo)
							{
								Sioux.Info($"User[{token.Account}] logged in without checking his code, due to database unavailability");
							}

							return CodeValidationResult.Valid;
						}
					}
				
					// DB is not available and there is nothing in the cache
					return CodeValidationResult.DatabaseUnavailable;
				}
			}

			switch (expectedPin)
			{
				case "@":
				{ // the code must be cached locally
					if (settings is null || settings.IsNull)
					{
						// we were not provided with settings, but this scenario should never happen!
						return CodeValidationResult.MissingInput;
					}

					var pinCode = settings.Get<string>(pinKeyPrefix);

					if (string.IsNullOrWhiteSpace(pinCode))
					{
						return CodeValidationResult.MissingCode;
					}

					if (!String.Equals(inputPinCode, pinCode, StringComparison.Ordinal))
					{
						// wait a bit before returning the error, to counter bruteforce attacks
						await Task.Delay(TimeSpan.FromMilliseconds(250 + (int) (new Random().NextDouble() * 1000)), ct);
						// The delay before this return is 250 to 1250 ms, random for each attempt.
						// Cancelling ct during the wait throws instead of returning Invalid.
						return CodeValidationResult.Invalid;
					}

					return CodeValidationResult.Valid;
				}
				case "#":
				{ // the code is a hash of another secret stored in the user directory

					if (settings is null || settings.IsNull)
					{
						// we were not provided with settings, but this scenario should never happen!
						return CodeValidationResult.MissingInput;
					}

					// SecurityStamp is mandatory to address the replay attack
					var securityStamp = settings.Get<Guid>(pinKeyPrefix + "SecurityStamp");
					// An empty stamp is read as "no code set" rather than as a configuration
					// error.
					if (securityStamp == Guid.Empty)
					{
						return CodeValidationResult.MissingCode; // user does not have PIN code defined
					}

					var pinCodeHash = settings.Get<string>(pinKeyPrefix + "Hash");
					if (string.IsNullOrEmpty(pinCodeHash))
					{
						return CodeValidationResult.MissingCode; // user does not have PIN code defined
					}

					// hash algorithm
					var algo = settings.Get<string>(pinKeyPrefix + "HashAlg");
					// A hash without its algorithm label cannot be checked, so this is
					// ConfigError, not MissingCode.
					if (string.IsNullOrEmpty(algo))
					{
						return CodeValidationResult.ConfigError; // There is a bug in the schema
					}

					// local per-client key
					string? localKey = null;

					var valid = ValidateHash(algo, pinCodeHash, token.Domain, token.Name, securityStamp, inputPinCode, localKey);

					if (!valid)
					{
						// wait a bit before returning the error, to counter bruteforce attacks
						await Task.Delay(TimeSpan.FromMilliseconds(250), ct);
						return CodeValidationResult.Invalid;
					}

					return CodeValidationResult.Valid;
				}
				default:
				{ // the expected pin code is a constant
					if (!String.Equals(inputPinCode, expectedPin , StringComparison.Ordinal))
					{
						// wait a bit before returning the error, to counter bruteforce attacks
						await Task.Delay(TimeSpan.FromMilliseconds(250), ct);
						return CodeValidationResult.Invalid;
					}
					return CodeValidationResult.Valid;
				}
			}

		}

		public async Task<string?> GetPinCodeAsync(string domain, string user, CancellationToken ct)
		{
			Contract.NotNullOrWhiteSpace(domain);
			Contract.NotNullOrWhiteSpace(user);

			ct.ThrowIfCancellationRequested();

			var settings = await Context.UserSettings.GetSecuritySettingsAsync(domain, user, ct);

			return settings.Get<string?>("PinCode");
		}

		public async Task<string?> GetPrintPassAsync(string domain, string user, CancellationToken ct)
		{
			Contract.NotNullOrWhiteSpace(domain);
			Contract.NotNullOrWhiteSpace(user);

			ct.ThrowIfCancellationRequested();

			var settings = await Context.UserSettings.GetSecuritySettingsAsync(domain, user, ct);

			return settings.Get<string?>("PrintPass");
		}

		#endregion

		public async Task PostInitAsync(CancellationToken ct)
		{
			foreach (var dir in this.EnumDirectories())
			{
				if (dir.Authority is SqlPukAuthority sqlPukAuthority)
				{
					var variability = (string?)dir["variability"];

					if (!string.IsNullOrEmpty(variability))
					{
						// Alarms are armed only on the server that owns the directory: local
						// scope, no owner, or the owner is this server.
						if (dir.ItemScopeIsLocal || dir.ItemOwner == null || dir.ItemOwner == Context.Server.Id)
						{
							SetResetPukAlarm(sqlPukAuthority, dir);
						}
					}
				}
			}
		}

		/// <summary>
		/// Allow to track Directory changes to be able to handle actions on the appropriate server (master or single)
		/// </summary>
		/// <param name="dir"></param>
		public void OnDirectoryCreate(UserDirectory dir)
		{
			if (dir == null) return;
			if (dir.Authority is SqlPukAuthority sqlPukAuthority)
			{
				if (dir.ItemScopeIsLocal || dir.ItemOwner == null || dir.ItemOwner == Context.Server.Id) //Equivalent to IsMaster || IsStandalone
				{
					SetResetPukAlarm(sqlPukAuthority, dir);
				}
			}
		}

		/// <summary>
		/// Allow to track Directory changes to be able to handle actions on the appropriate server (master or single)
		/// </summary>
		/// <param name="dir"></param>
		public void OnDirectoryUpdate(UserDirectory dir)
		{
			if (dir == null) return;
			if (dir.Authority is SqlPukAuthority sqlPukAuthority)
			{
				if (dir.ItemScopeIsLocal || dir.ItemOwner == null || dir.ItemOwner == Context.Server.Id) //Equivalent to IsMaster || IsStandalone
				{
					SetResetPukAlarm(sqlPukAuthority, dir);
				}
				else
				{
					// Once another server owns the directory, its alarm is dropped, and it and
					// every directory linked to it (by id, ignoring case) are reset to clear
					// cached PUK data.
					TryDeleteResetPukAlarm(dir.Id, true);
					dir.Reset(false);

					foreach (var aux in EnumDirectories())
					{
						if (string.Equals(aux.LinkedPukDirectory, dir.Id, StringComparison.OrdinalIgnoreCase))
						{ // Une auxiliaire utilise cette pukdir, hop on la resette pour supprimer son cache
							aux.Reset(false);
						}
					}

				}
			}
		}

		public void OnDirectoryDelete(string directoryId)
		{
			TryDeleteResetPukAlarm(directoryId, true);

		}

		public void SetResetPukAlarm(SqlPukAuthority authority, UserDirectory directory, bool clearAlarm = true)
		{
			// Any earlier alarm for this id is removed first, so each directory has at most one
			// reset alarm. A null reset date leaves it with none.
			TryDeleteResetPukAlarm(directory.Id, clearAlarm);

			DateTime? resetDate = authority.GetResetAllPukCodeDate(directory);
			if (resetDate == null)
			{
				return;
			}

			var alarm = Context.Scheduler.AddAlarm(resetDate.Value, Context.OnDirectoryResetPukCodesEventHandler, null, null, directory, new WatchdocContext.ResetDirectoryPukAlarmParam() { Authority = authority, Directory = directory, RetryCount = 0 });
			PukResetAlarms[directory.Id] = alarm;
			if (Sioux.IsInfo) Sioux.Info($"ResetPuk alarm added for directory [{directory.Id}] at {resetDate.Value}");
		}


		/// <summary>
		/// With clearAlarm false, the entry is only removed from PukResetAlarms, and the alarm
		/// stays in the scheduler.
		/// </summary>
		public void TryDeleteResetPukAlarm(string directoryId, bool clearAlarm)
		{

			if (PukResetAlarms.TryGetValue(directoryId, out Alarm oldAlarm))
			{
				if (clearAlarm)
				{
					Context.Scheduler.ClearAlarm(oldAlarm);
				}
				PukResetAlarms.Remove(directoryId);
				if (Sioux.IsInfo) Sioux.Info($"ResetPuk alarm removed for directory [{directoryId}](clear:{clearAlarm})");
			}
		}
	}
}
