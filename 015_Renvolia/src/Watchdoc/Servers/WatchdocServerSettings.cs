namespace Renvolia.Watchdoc.Servers
{
	using Renvolia.Configuration;
	using Renvolia.Watchdoc.HAL;

	/// <summary>Cached version of the server configuration, to speed up queue processing and avoid excessive querying of the settings API</summary>
	public sealed class WatchdocServerSettings
	{

		/// <summary>
		/// All three nodes are read again on each property access. This class stores node
		/// references, not setting values.
		/// </summary>
		private ConfigNode m_config;
		private ConfigNode m_configQueue;
		private ConfigNode m_configQueueAnalysis;

		public WatchdocServerSettings(ConfigNode configNode)
		{
			m_config = configNode;
			// The "queue" and "queue/analysis" nodes are fetched or created once here. Every
			// property below then reads from these fixed nodes.
			m_configQueue = configNode.GetOrCreateConfigNode("queue");
			m_configQueueAnalysis = m_configQueue.GetOrCreateConfigNode("analysis");
		}

		public ConfigNode ConfigNode
		{
			get { return m_config; }
		}

		public QueueType QueueType
		{
			get
			{
				// When "type" is absent, Invalid is returned.
				return m_configQueue.GetEnum("type", QueueType.Invalid);
			}
		}

		public bool IsIgnoreSpoolTitle
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("ignore-spool-title", false);
			}
		}

		/// <summary>Indique si le titre doit est remplacé par un nom aléatoire (à des fins de tests/anonymisation)</summary>

		public bool IsObfuscateTitle
		{
			get { return m_configQueueAnalysis.GetBoolean("obfuscate-title", false); }
		}

		/// <summary>Indique si le titre doit être chiffré dans le spool (à des fins de confidentialité)</summary>

		public bool IsEncryptSpoolTitle
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("encrypt-spool-title", false);
			}
		}

		 /// <summary>Indique si le numéro sur la carte est utilisé pour authentifier l'utilisateur</summary>

		public bool IsSsoAccountMappingEnabled
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("sso-account-mapping", false);
			}
		}

		 /// <summary>Indique si le nom envoyé dans le spool doit être ignoré.</summary>
		/// <remarks>
		/// Si true, le nom de l'utilisateur est envoyé par le driver WD
		/// Si false, le nom de la station ou du processeur
		/// </remarks>

		public bool IsIgnoreSpoolIdentity
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("ignore-spool-identity", false);
			}
		}

		 /// <summary>Indique si la station doit être ignoré</summary>

		public bool IsIgnoreSpoolStation
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("ignore-spool-station", false);
			}
		}

		 /// <summary>Indique si le domaine doit être ignoré</summary>
		/// <remarks>
		/// ";domain-name;ignore" ou ";domain-name;username;ignore"
		/// ";domain-name;user-name" ou ";domain-name;user-name;username"
		/// ";domain-name;default"
		/// </remarks>

		public string UseSpoolDomain
		{
			get
			{
				// This reads through a path from the queue node rather than from
				// m_configQueueAnalysis, and it resolves to the same "analysis" key. When the key
				// is absent, the default is "IGNORE".
				return m_configQueue.GetString("analysis/use-spool-domain", "IGNORE");
			}
		}

		/// <summary>Indique si l'identification doit être considéré comme valide</summary>

		public string ForceSpoolDomain
		{
			get
			{
				// When the key is absent this is null, and callers must handle that.
				return m_configQueue.GetString("analysis/force-spool-domain", null);
			}
		}

		 /// <summary>Indique si le code ou le coût sont valides dans le spool</summary>

		public bool IsIgnoreSpoolCode
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("ignore-spool-code", false);
			}
		}

		/// <summary>Indique si le format de papier du spool doit être ignoré</summary>

		public bool IsIgnoreSpoolMedia
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("ignore-spool-media", false);
			}
		}

		/// <summary>Indique si le nombre de copies doit être ignoré</summary>

		public bool IsIgnoreSpoolCopies
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("ignore-spool-numcopies", false);
			}
		}

		/// <summary>Ses spool avec des nombres de copies carrès parfaits seront auto-corrigés (multiple de 3^2 ou 4^2)</summary>

		public bool IsAutoFixSquaredCopies
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("autofix-squared-numcopies", false);
			}
		}

		/// <summary>Indique si la duplexité doit être ignoré</summary>

		public bool IsIgnoreSpoolDuplex
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("ignore-spool-duplex", false);
			}
		}

		/// <summary>Indique si la valeur n-up  doit être ignoré</summary>

		public bool IsIgnoreSpoolNup
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("ignore-spool-nup", false);
			}
		}

		/// <summary>Indique si la dernière page d'un spool doit être supprimée si elle est vide</summary>

		public bool IsAutoDeleteLastEmptyPage
		{
			get
			{
				return m_configQueueAnalysis.GetBoolean("auto-delete-last-empty", false);
			}
		}

		public void ResetInternalCache()
		{
			// The lock only serialises concurrent resets. The getters do not take it.
			lock (this)
			{
				// The nodes are updated from the root down to the analysis node.
				m_config.Update();
				m_configQueue.Update();
				m_configQueueAnalysis.Update();
			}
		}
	}
}
