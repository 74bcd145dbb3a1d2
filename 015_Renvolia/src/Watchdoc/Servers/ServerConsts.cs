namespace Renvolia.Watchdoc.Servers
{
	/// <summary>Constantes pour les noms des sections de configuration utilisées par le serveur Watchdoc</summary>
	internal static class ServerConsts
	{

		/// <summary>Nom de la section xml des serveurs slaves</summary>
		public const string ConfigTypeServer = "server";

		/// <summary>Nom de la section xml des filtres</summary>
		public const string ConfigSectionFilters = "filters";

		/// <summary>Nom de section xml d'un filtre</summary>
		public const string ConfigTypeFilter = "filter";

		/// <summary>Nom de la section xml des tarifs</summary>
		public const string ConfigSectionPricings = "pricings";

		/// <summary>Nom de section xml d'un tarif</summary>
		public const string ConfigTypePricing = "pricing";

		/// <summary>Nom de la section xml des codes PMV</summary>
		public const string ConfigSectionPmvCodes = "pmv-codes";

		/// <summary>Nom de section xml d'un code PMV</summary>
		public const string ConfigTypePmvCode = "pmv-code";

		/// <summary>Nom de la section xml des règles PMV</summary>
		public const string ConfigSectionPmvRules = "pmv-rules";

		/// <summary>Nom de section xml d'une règle PMV</summary>
		public const string ConfigTypePmvRule = "pmv-rule";

		/// <summary>Nom de la section xml des queues</summary>
		public const string ConfigSectionQueues = "queues";

		/// <summary>Nom de section xml d'une queue</summary>
		public const string ConfigTypeQueue = "queue";

		/// <summary>Nom de la section xml des groupes de queues</summary>
		public const string ConfigSectionQueueGroups = "queue-groups";

		/// <summary>Nom de section xml d'un groupe de queue</summary>
		public const string ConfigTypeQueueGroup = "group";

		/// <summary>Nom de la section xml des job-pools</summary>
		public const string ConfigSectionJobPools = "job-pools";

		/// <summary>Nom de section xml d'un job-pool</summary>
		public const string ConfigTypeJobPool = "job-pool";

		/// <summary>Nom de la section xml des queues universelles</summary>
		public const string ConfigSectionUniversalQueues = "universal-queues";

		/// <summary>Nom de section xml d'une queue universelle</summary>
		public const string ConfigTypeUniversalQueue = "universal-queue";

		/// <summary>Nom de la section xml des annuaires</summary>
		public const string ConfigSectionDirectories = "directories";

		/// <summary>Nom de section xml d'un annuaire</summary>
		public const string ConfigTypeDirectory = "directory";

		/// <summary>Nom de section xml des données d'un annuaire</summary>
		public const string ConfigTypeDirectoryData = "directory-data";

		/// <summary>Nom de la section xml de la section source de données</summary>
		public const string ConfigSectionDataSources = "datasources";

		/// <summary>Nom de section xml d'une source de données</summary>
		public const string ConfigTypeDataSource = "datasource";

		/// <summary>Nom de la section xml des évènements</summary>
		public const string ConfigSectionEvents = "events";

		/// <summary>Nom de section xml d'un évènement</summary>
		public const string ConfigTypeEvent = "event";

		/// <summary>Nom de la section xml des profils</summary>
		public const string ConfigSectionProfiles = "profiles";

		/// <summary>Nom de section xml d'un profil</summary>
		public const string ConfigTypeProfile = "profile";

		/// <summary>Nom de section xml d'un template de profile</summary>
		public const string ConfigTypeProfileTemplate = "profile-template";

		/// <summary>Nom de la section xml des instances</summary>
		public const string ConfigSectionInstances = "instances";

		/// <summary>Nom de section xml d'une instance</summary>
		public const string ConfigTypeInstance = "instance";

		/// <summary>Nom de la section xml des destinations de scan</summary>
		public const string ConfigSectionDestinations = "scan-destinations";

		/// <summary>Nom de section xml d'une destinations de scan</summary>
		public const string ConfigTypeDestination = "scan-destination";

		/// <summary>Nom de la section xml des post-traitement de scan</summary>
		public const string ConfigSectionScanPostProcessors = "scan-post-processors";

		/// <summary>Nom de section xml d'un post-traitement de scan</summary>
		public const string ConfigTypeScanPostProcessors = "scanPostProcessor";

		/// <summary>Nom de la section xml des sites touristiques</summary>
		public const string ConfigSectionGeoSites = "geosites";

		/// <summary>Nom de section xml d'un site touristique</summary>
		public const string ConfigTypeGeoSite = "geosite";

		/// <summary>Nom de la section xml des métadata associées à un grouppe de domaine</summary>
		public const string ConfigSectionDomainMetadata = "domain-metadata";

		/// <summary>Nom de section xml d'un groupe de domaine</summary>
		public const string ConfigTypeDomainMetadata = "domain-metadata";

		/// <summary>Nom de la section xml des paramètres de configuration des clients</summary>
		public const string ConfigSectionClientsConfiguration = "clients-configuration";

		/// <summary>Nom de section xml des paramètres du client WAC</summary>
		public const string ConfigTypeWindowsClientConfiguration = "windows-client";

		/// <summary>Nom de la section xml de télémétrie</summary>
		public const string ConfigSectionTelemetry = "telemetry";

		/// <summary>Nom de section xml de la télémétrie</summary>
		public const string ConfigTypeTelemetry = "telemetry";

		/// <summary>Nom de la section xml lié à la gestion et au changement de devise</summary>
		public const string ConfigSectionCurrency = "currency";
		/// <summary>
		/// The section and its entry type share the name "currency". The same is true of
		/// domain-metadata, telemetry, izly, cluster and aes, so a name alone does not tell a
		/// section from an entry type.
		/// </summary>
		public const string ConfigTypeCurrency = "currency";
		/// <summary>
		/// A section takes part in AllConfigSections only when it is added to that list by hand.
		/// Notification is listed there, while the queues and events sections are not.
		/// </summary>
		public const string ConfigSectionNotification = "notification";
		/// <summary>
		/// The entry type for the notification section has the same name as the section itself.
		/// </summary>
		public const string ConfigTypeNotification = "notification";

		/// <summary>Nom de la section xml des paramètres de Cashless Izly</summary>
		public const string ConfigSectionIzly = "izly";

		/// <summary>Nom de la section xml des paramètres de Cashless Izly</summary>
		public const string ConfigTypeIzly = "izly";

		/// <summary>Nom de la section xml du stockage en cluster</summary>
		public const string ConfigSectionCluster = "cluster";

		/// <summary>Nom de la section xml du stockage en cluster</summary>
		public const string ConfigTypeCluster = "cluster";

		/// <summary>Nom de la section xml du stockage d'informations sensibles</summary>
		public const string ConfigSectionAes = "aes";

		/// <summary>Nom de la section xml du stockage d'informations sensibles</summary>
		public const string ConfigTypeAes = "aes";

		/// <summary>Nom du format xml</summary>
		public const string FormatXml = "xml";

		/// <summary>Nom du format base64</summary>
		public const string FormatBase64 = "base64";

		/// <summary>Liste des noms des sections de configuration</summary>
		public static readonly string[] AllConfigSections = new[]
		{
			ConfigSectionDirectories,
			ConfigSectionDataSources,
			ConfigSectionFilters,
			ConfigSectionPricings,
			ConfigSectionPmvCodes,
			ConfigSectionPmvRules,
			ConfigSectionInstances,
			ConfigSectionProfiles,
			ConfigSectionJobPools,
			ConfigSectionDestinations,
			ConfigSectionGeoSites,
			ConfigSectionQueueGroups,
			ConfigSectionUniversalQueues,
			ConfigSectionDomainMetadata,
			ConfigSectionScanPostProcessors,
			ConfigSectionClientsConfiguration,
			ConfigSectionTelemetry,
			ConfigSectionIzly,
			ConfigSectionCurrency,
			ConfigSectionNotification,
			ConfigSectionCluster,
			ConfigSectionAes
		};
	}
}
