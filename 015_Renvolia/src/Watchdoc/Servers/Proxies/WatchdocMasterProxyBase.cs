using System;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.HAL;
using Renvolia.Security;
using Renvolia.Serialization;
using Renvolia.Security.Cryptography;
using Renvolia.Watchdoc.HAL;
using JetBrains.Annotations;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Servers.Proxies
{
	/// <summary>Classe de base pour tous les proxies vers un Master</summary>
	public abstract class WatchdocMasterProxyBase : IDomainMasterProxy
	{
		#region Private Members...

		/// <summary>
		/// Copied from the view at construction, so Id keeps answering after Dispose has cleared
		/// m_view.
		/// </summary>
		private readonly string m_id;
		private IDomainMasterView m_view;
		/// <summary>
		/// Local-time stamps written only by Execute. They stay null until the first call with the
		/// matching outcome.
		/// </summary>
		private DateTime? m_lastSeen;
		private DateTime? m_lastAttempt;
		private DateTime? m_lastError;
		private string m_lastErrorMessage;

		#endregion

		#region Abstract Members...

		/// <summary>Adresse internet du serveur</summary>
		public abstract Uri Uri { get; set; }

		/// <summary>Indique si le serveur est actuellement disponible</summary>
		public abstract bool IsAvailable { get; }

		/// <summary>Indique si la connexion avec le serveur sera chiffrée</summary>
		public abstract bool IsSecure { get; }

		/// <summary>Ferme la connexion avec le serveur</summary>
		protected abstract void InternalDisconnect();

		/// <summary>Inscrit cet esclave auprès du domaine/deuxième master</summary>
		[NotNull]
		[Pure]
		protected abstract SlaveHelloResponse InternalSlaveHello([NotNull] SlaveHelloRequest hello);

		/// <summary>Envoie un ping au serveur, pour construire un tamponnage de la latence, et vérifier la disponibilité du serveur</summary>
		/// <param name="id">Identifiant de cet esclave</param>
		/// <param name="time">Date actuelle sur cet esclave</param>
		/// <param name="version">Version de cet esclave</param>
		/// <param name="uptime">Uptime de cet esclave</param>
		[Pure]
		protected abstract (string Id, string Version, string Guid, DateTimeOffset Time) InternalPing(string id, DateTimeOffset time, string? version, TimeSpan? uptime);

		/// <summary>Récupère le contenu de la section 'Infos' du server</summary>
		protected abstract ServerDescriptor InternalGetServerDescriptor();

		/// <summary>Renvoie la description du domaine, tel que définie par le serveur Master (liste des Masters, liste des esclaves, etc...)</summary>
		protected abstract DomainGroupMetadata InternalGetDomainMetadata();

		/// <summary>Downloads the public keys of the certificates for this master server instance</summary>
		/// <returns>Tuple containing the two base-64 encoded Public Key (first) and Root Public Key (second) of the master certificates</returns>
		protected abstract (string Salt, string Certificate) InternalGetPublicCerts();

		/// <summary>Envoie des nouvelles configurations à la machine distante, et récupère les changements de sa part, depuis le dernier timestamp</summary>
		/// <param name="section">Liste de nom des sections à synchroniser</param>
		/// <param name="list">Liste des configurations modifiées</param>
		/// <returns>Liste des configurations modifiées sur le serveur distant depuis sa dernière synchro, AVANT l'application de op (ou null si aucun changement)</returns>
		protected abstract SyncOperationList InternalConfigSyncRequest(string? section, SyncOperationList list);

		/// <summary>Vérifie que les changements de configuration de l'esclave identifié sont toujours récents</summary>
		/// <param name="slaveId">Nom/GID du serveur esclave</param>
		/// <param name="serial">Numéro de séquence attendu</param>
		/// <returns>True si le serveur a bien le numéro indiqué, false s'il est en retard et doit rapatrier les nouvelles configurations</returns>
		protected abstract bool InternalConfigSyncCheck(string slaveId, string? serial);

		/// <summary>Envoie des nouvelles configurations à la machine distante, et récupère les changements de sa part, depuis le dernier timestamp</summary>
		/// <param name="slaveId">Identifiant de l'esclave</param>
		protected abstract void InternalDriverStoreSyncRequest(string slaveId);

		/// <summary>Envoie des nouvelles configurations à la machine distante, et récupère les changements de sa part, depuis le dernier timestamp</summary>
		/// <param name="slaveId">Identifiant de l'esclave</param>
		/// <returns>Liste des queues modifiées sur le serveur distant depuis sa dernière synchro, AVANT l'application de op (ou null si aucun changement)</returns>
		protected abstract SyncOperationList InternalQueuesSyncExternal(string slaveId);

		/// <summary>Envoie une liste d'opérations portant sur les Queues à appliquer sur le serveur distant</summary>
		/// <param name="list">Liste des Queues modifiées</param>
		protected abstract void InternalQueuesUpdateExternal(SyncOperationList list);

		/// <summary>Synchronises la carte du groupe avec le serveur</summary>
		/// <param name="slaveId">Identifiant de l'esclave</param>
		/// <param name="etag">E-Tag de l'esclave</param>
		/// <param name="format">Format de sortie</param>
		/// <returns>Résultat de l'opération (not neccessairement la carte, peut aussi être la demande de rejoindre le groupe)</returns>
		protected abstract string InternalSyncDomainMap(string slaveId, string? etag, string format);

		/// <summary>Demande à rejoindre un groupe de domaine, en tant que nouvel esclave</summary>
		/// <param name="id">ID du serveur esclave qui demande à rejoindre le groupe</param>
		/// <param name="guid">GUID du serveur esclave qui demande à rejoindre le groupe</param>
		/// <param name="uri">Uri du serveur esclave</param>
		/// <param name="mode">Mode de synchronisation voulu par l'esclave</param>
		/// <param name="force">Force la demande d'ajout, même si l'esclave est déjà en attente de validation. <paramref name="id"/> peut maintenant contenir un Alias Name (ex: Nom), ou le GUID</param>
		protected abstract void InternalRequestJoinDomainAsSlave([NotNull] string id, [NotNull] string guid, [NotNull] Uri uri, ServerSynchMode mode, bool force);

		/// <summary>Télécharge l'identité/credentials d'un nouvel esclave à installer</summary>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		/// <param name="challenge"></param>
		/// <param name="algorithm"></param>
		protected abstract byte[]? InternalDownloadNewSlaveCredentials([NotNull] string id, [NotNull] string guid, [NotNull] byte[] challenge, [NotNull] string algorithm);

		/// <summary>Download the keys required to print to the cloud domain on behalf of this node</summary>
		/// <param name="id">ID of the node for which to download the keys (if not specified, get the keys for the local node on the target domain]</param>
		/// <param name="guid">GID of the node for which to download the keys (if not specified, get the keys for the local node on the target domain]</param>
		/// <param name="messageSigner">Message to be signed by the originator node (if not specified, or missing credentials, will be "none")</param>
		protected abstract (string Salt, string Secret) InternalRequestPrintApiKey(string? id, string? guid, MessageSigner? messageSigner);

		/// <summary>Demande de finir l'attachement au domaine en tant qu'esclave</summary>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		/// <param name="proof"></param>
		protected abstract void InternalCompleteAddingSlaveToDomain([NotNull] string id, [NotNull] string guid, [NotNull] byte[] proof);

		/// <summary>Demande au Master de partir du groupe</summary>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		/// <param name="proof"></param>
		protected abstract void InternalLeaveDomainAsSlave([NotNull] string id, [NotNull] string guid, [NotNull] byte[] proof);

		/// <summary>Demande au Master de désinstaller le service et de se terminer</summary>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		protected abstract ServerDescriptor InternalDeleteDomain([NotNull] string id, [NotNull] string guid);

		/// <summary>Demande au Master de créer un certificat pour un Slave</summary>
		/// <param name="name">Nom du noeud pour lequel le master doit créer le certificat</param>
		/// <param name="key">Clé public du noeud.</param>
		/// <param name="attributes">JSON contenant les valeurs des attributes qui seront initialisés dans le certificat.</param>
		/// <param name="expiration">TimeSpan contenant la durée de validité du certificat</param>
		/// <param name="p12Password">Mot de passe demandé par windows (PKCS#12) pour l'import des certificats.</param>
		protected abstract (byte[] P12, string Password) InternalCreateSlaveCertificate([NotNull] string name, [NotNull] System.Security.Cryptography.AsymmetricAlgorithm key, [NotNull] JsonObject attributes, TimeSpan expiration, string? p12Password = null);

		/// <summary>Demande au master de nous envoyer le répertoire racine par défaut pour ce programme</summary>
		/// <returns>Chemin d'accès complet au répertoire racine</returns>
		protected abstract string InternalGetDefaultDirectoryRequest();

		#endregion

		#region Constructor / Destructor...

		/// <summary>
		/// The view must be non-null. Its Id is read once here and never refreshed.
		/// </summary>
		protected WatchdocMasterProxyBase([NotNull] IDomainMasterView view)
		{
			Contract.NotNull(view, nameof(view));
			this.m_view = view;
			this.m_id = view.Id;
		}

		#endregion

		#region Public Properties...

		public string Id => m_id;

		/// <summary>
		/// The explicit interface members expose the same view object under the narrower interface
		/// types.
		/// </summary>
		IServerView IServerProxy.ServerView => m_view;

		IDomainMemberView IDomainMemberProxy.MemberView => m_view;

		public IDomainMasterView View => m_view;

		/// <summary>
		/// A proxy always stands for a remote node, never the local one.
		/// </summary>
		public bool IsLocal => false;

		public DateTime? LastSeen => m_lastSeen;

		public DateTime? LastAttempt => m_lastAttempt;

		public DateTime? LastError => m_lastError;

		public string? LastErrorMessage => m_lastErrorMessage;

		#endregion

		#region Protected Members...

		/// <summary>
		/// Every tracked remote call goes through here. LastAttempt is stamped before the call.
		/// Success stamps LastSeen and clears the error pair. Failure stamps LastError and leaves
		/// LastSeen at its previous value. The exception is rethrown with its original stack.
		/// </summary>
		private void Execute(string action, Action handler)
		{
			// Set even when the handler throws. A LastAttempt later than LastSeen therefore means
			// the latest call failed.
			m_lastAttempt = DateTime.Now;

			try
			{
				handler();
				// Stamped only after the handler returns, so LastSeen never reflects a call that
				// threw.
				m_lastSeen = DateTime.Now;
				// Cleared together, so LastError and LastErrorMessage are always either both set
				// or both null.
				m_lastError = null;
				m_lastErrorMessage = null;
			}
			catch (Exception e)
			{
				m_lastError = DateTime.Now;
				// Prefixed with the action name. For example, a timeout in Ping gives "[Ping] "
				// followed by the exception message.
				m_lastErrorMessage = "[" + action + "] " + e.Message;
				throw;
			}
		}

		/// <summary>
		/// Same bookkeeping as the void overload. The result is returned only after the timestamps
		/// are updated.
		/// </summary>
		private T Execute<T>(string action, Func<T> handler)
		{
			m_lastAttempt = DateTime.Now;

			try
			{
				T res= handler();
				m_lastSeen = DateTime.Now;
				m_lastError = null;
				m_lastErrorMessage = null;
				return res;
			}
			catch (Exception e)
			{
				m_lastError = DateTime.Now;
				m_lastErrorMessage = "[" + action + "] " + e.Message;
				throw;
			}
		}
		#endregion

		#region Public Methods...

		/// <summary>Try to register this slave with the domain</summary>
		/// <param name="hello">Parameters of this slave (Id, GID, Version, NodeState, ...)</param>
		/// <returns>Check result</returns>
		[NotNull]
		[Pure]
		public SlaveHelloResponse SlaveHello([NotNull] SlaveHelloRequest hello)
		{
			// Action names passed to Execute end up in LastErrorMessage. nameof keeps them in step
			// with method renames.
			return Execute(nameof(SlaveHello), () => InternalSlaveHello(hello));
		}

		/// <summary>Envoie un ping au serveur, pour construire un tamponnage de la latence, et vérifier la disponibilité du serveur</summary>
		/// <param name="id">Identifiant de cet esclave</param>
		/// <param name="time">Date actuelle sur cet esclave</param>
		/// <param name="version">Version de cet esclave</param>
		/// <param name="uptime">Uptime de cet esclave</param>
		public (string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
		{
			return Execute("Ping", () => InternalPing(id, time, version, uptime));
		}

		/// <summary>Récupère le contenu de la section 'Infos' du server</summary>
		public ServerDescriptor GetServerDescriptor()
		{
			return Execute("GetServerDescriptor", InternalGetServerDescriptor);
		}

		/// <summary>Renvoie la description du domaine, tel que définie par le serveur Master (liste des Masters, liste des esclaves, etc...)</summary>
		public DomainGroupMetadata GetDomainMetadata()
		{
			return Execute("GetDomainMetadata", InternalGetDomainMetadata);
		}

		/// <summary>Downloads the public keys of the certificates for this master server instance</summary>
		/// <returns>Tuple containing the two base-64 encoded Public Key (first) and Root Public Key (second) of the master certificates</returns>
		public (string Salt, string Certificate) GetPublicCerts()
		{
			return Execute(nameof(GetPublicCerts), InternalGetPublicCerts);
		}

		/// <summary>Envoie des nouvelles configurations à la machine distante, et récupère les changements de sa part, depuis le dernier timestamp</summary>
		/// <param name="sections">Liste de nom des sections à synchroniser</param>
		/// <param name="list">Liste des configurations modifiées</param>
		/// <returns>Liste des configurations modifiées sur le serveur distant depuis sa dernière synchro, AVANT l'application de op (ou null si aucun changement)</returns>
		public SyncOperationList? ConfigSyncRequest(string? sections, SyncOperationList list)
		{
			// Arguments are checked before Execute, so a null list throws without touching
			// LastAttempt or the error state.
			Contract.NotNull(list, nameof(list));
			return Execute(nameof(ConfigSyncRequest), () => InternalConfigSyncRequest(sections, list));
		}

		/// <summary>Envoie des nouvelles configurations à la machine distante, et récupère les changements de sa part, depuis le dernier timestamp</summary>
		/// <param name="slaveId">Identifiant du receveur.</param>
		public void DriverStoreSyncRequest(string slaveId)
		{
			Execute("DriverStoreSyncRequest", () => InternalDriverStoreSyncRequest(slaveId));
		}

		/// <summary>Vérifie que les changements de configuration de l'esclave identifié sont toujours récents</summary>
		/// <param name="slaveId">Nom/GID du serveur esclave</param>
		/// <param name="serial">Numéro de séquence attendu</param>
		/// <returns>True si le serveur a bien le numéro indiqué, false s'il est en retard et doit rapatrier les nouvelles configurations</returns>
		public bool ConfigSyncCheck([NotNull] string slaveId, string? serial)
		{
			Contract.NotNull(slaveId, nameof(slaveId));
			// serial may be null and is passed through; only slaveId is required.
			return Execute(nameof(ConfigSyncCheck), () => InternalConfigSyncCheck(slaveId, serial));
		}

		/// <summary>Envoie des nouvelles configurations à la machine distante, et récupère les changements de sa part, depuis le dernier timestamp</summary>
		/// <param name="slaveId">Identifiant du receveur.</param>
		/// <returns>Liste des queues modifiées sur le serveur distant depuis sa dernière synchro, AVANT l'application de op (ou null si aucun changement)</returns>
		public SyncOperationList? QueuesSyncExternal([NotNull] string slaveId)
		{
			Contract.NotNull(slaveId, nameof(slaveId));
			// A null result from the implementation is passed through as is.
			return Execute(nameof(QueuesSyncExternal), () => InternalQueuesSyncExternal(slaveId));
		}

		/// <summary>Envoie une liste d'opérations portant sur les Queues à appliquer sur le serveur distant</summary>
		/// <param name="list">Liste des Queues modifiées</param>
		public void QueuesUpdateExternal(SyncOperationList list)
		{
			Contract.NotNull(list, nameof(list));
			// Nothing is returned. Success is only visible through LastSeen and the absence of an
			// exception.
			Execute(nameof(QueuesUpdateExternal), () => InternalQueuesUpdateExternal(list));
		}

		/// <summary>Synchronises la carte du groupe avec le serveur</summary>
		/// <param name="slaveId">Identifiant de l'esclave</param>
		/// <param name="etag">E-Tag de l'esclave</param>
		/// <param name="format">Format de sortie</param>
		/// <returns>Résultat de l'opération (not neccessairement la carte, peut aussi être la demande de rejoindre le groupe)</returns>
		public string SyncDomainMap(string slaveId, string? etag, string format)
		{
			Contract.NotNull(slaveId, nameof(slaveId));
			Contract.NotNull(format, nameof(format));
			// etag may be null; slaveId and format may not.
			return Execute(nameof(SyncDomainMap), () => InternalSyncDomainMap(slaveId, etag, format));
		}

		/// <summary>Demande à rejoindre un groupe de domaine, en tant que nouvel esclave</summary>
		/// <param name="id">ID du serveur esclave qui demande à rejoindre le groupe</param>
		/// <param name="guid">GUID du serveur esclave qui demande à rejoindre le groupe</param>
		/// <param name="uri">Uri du serveur esclave</param>
		/// <param name="mode">Mode de synchronisation voulu par l'esclave</param>
		/// <param name="force">Force la demande d'ajout, même si l'esclave est déjà en attente de validation. <paramref name="id"/> peut maintenant contenir un Alias Name (ex: Nom), ou le GUID</param>
		public void RequestJoinDomainAsSlave(string id, string guid, Uri uri, ServerSynchMode mode, bool force)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(uri, nameof(uri));
			// mode and force are passed through unchecked. Only id, guid and uri are required.
			Execute(nameof(RequestJoinDomainAsSlave), () => InternalRequestJoinDomainAsSlave(id, guid, uri, mode, force));
		}

		/// <summary>Télécharge l'identité/credentials d'un nouvel esclave à installer</summary>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		/// <param name="challenge"></param>
		/// <param name="algorithm"></param>
		public byte[] DownloadNewSlaveCredentials(string id, string guid, byte[] challenge, string algorithm)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(challenge, nameof(challenge));
			Contract.NotNull(algorithm, nameof(algorithm));
			// All four arguments are required, and the implementation's result is returned as is.
			return Execute(nameof(DownloadNewSlaveCredentials), () => InternalDownloadNewSlaveCredentials(id, guid, challenge, algorithm));
		}

		/// <summary>Download the keys required to print to the cloud domain on behalf of this node</summary>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		/// <param name="messageSigner"></param>
		public (string Salt, string Secret) RequestPrintApiKey(string? id, string? guid, MessageSigner? messageSigner)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			// Both ids are required here, even though the parameter types allow null.
			// messageSigner alone may be null.
			return Execute(nameof(RequestPrintApiKey), () => InternalRequestPrintApiKey(id, guid, messageSigner));
		}

		/// <summary>Demande de finir l'attachement au domaine en tant qu'esclave</summary>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		/// <param name="proof"></param>
		public void CompleteAddingSlaveToDomain(string id, string guid, byte[] proof)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(proof, nameof(proof));
			Execute(nameof(CompleteAddingSlaveToDomain), () => InternalCompleteAddingSlaveToDomain(id, guid, proof));
		}

		/// <summary>Ordonne à un membre du groupe de partir du groupe</summary>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		/// <param name="proof"></param>
		public void LeaveDomainAsSlave(string? id, string? guid, byte[] proof)
		{
			Contract.NotNull(id, nameof(id));
			// Only id and proof are checked; guid is passed through even when null.
			Contract.NotNull(proof, nameof(proof));
			Execute(nameof(LeaveDomainAsSlave), () => InternalLeaveDomainAsSlave(id, guid, proof));
		}

		/// <summary>Demande au Master de désinstaller le service et de se terminer</summary>
		public ServerDescriptor DeleteDomain(string id, string guid)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			// Both id and guid are required before the request is sent.
			return Execute(nameof(DeleteDomain), () => InternalDeleteDomain(id, guid));
		}

		/// <summary>Demande au master de créer un certificat pour un Slave</summary>
		/// <param name="name">Nom du noeud pour lequel le master doit créer le certificat</param>
		/// <param name="key">Clé public du noeud.</param>
		/// <param name="attributes">JSON contenant les valeurs des attributes qui seront initialisés dans le certificat.</param>
		/// <param name="expiration">TimeSpan contenant la durée de validité du certificat</param>
		/// <param name="p12Password">Mot de passe demandé par windows (PKCS#12) pour l'import des certificats.</param>
		public (byte[] P12, string Password) CreateSlaveCertificate([NotNull] string name, [NotNull] System.Security.Cryptography.AsymmetricAlgorithm key, [NotNull] JsonObject attributes, TimeSpan expiration, string? p12Password = null)
		{
			// Called directly, not through Execute. LastAttempt, LastSeen and the error fields are
			// not touched by this call, and no argument is checked here.
			return InternalCreateSlaveCertificate(name, key, attributes, expiration, p12Password);
		}

		/// <summary>Demande au master de nous envoyer le répertoire racine par défaut pour ce programme</summary>
		/// <returns>Chemin d'accès complet au répertoire racine</returns>
		public string GetDefaultDirectory()
		{
			// Like CreateSlaveCertificate, this bypasses Execute and leaves the tracking fields
			// unchanged.
			return InternalGetDefaultDirectoryRequest();
		}

		/// <summary>Initializes the master proxy</summary>
		public void Start()
		{
			// does nothing
		}

		/// <summary>Stops the master proxy</summary>
		public void Stop()
		{
			// Closes the connection only. Unlike Dispose, the view is kept.
			InternalDisconnect();
		}

		/// <summary>Libère les ressources utilisées par le proxy</summary>
		public void Dispose()
		{
			Dispose(true);
			// Standard dispose pattern. This class declares no finalizer, and suppressing it
			// covers derived classes that add one.
			GC.SuppressFinalize(this);
		}

		/// <summary>Libère les ressources utilisées par le proxy</summary>
		/// <param name="disposing">True pour libérer toutes les ressources, False si le finalizer est appellé</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The connection is closed only on explicit disposal. A finalizer run must not
				// call into other managed objects.
				InternalDisconnect();
			}
			// After this, View and both interface views return null, while Id still works.
			m_view = null;
		}
		#endregion
	}

}
