using System;
using System.CodeDom.Compiler;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{

	/// <summary>Represents the <c>QueuesCounters</c> entity type</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class QueuesCounters42Type : EntityType<QueueCounter42Entity>
	{

		private QueuesCounters42Type()
			: base("QueueCounters", "QueueCounter", QueuesCounters42Type.AttributesDefinition, QueuesCounters42Type.RelationshipsDefinition)
		{ }

		/// <summary>Represents all the attributes of the [QueuesCounters] entity type</summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>Represents all the relationships of the [QueuesCounters] entity type</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		internal readonly static IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<DateTime>(0, "Date", (EntityAttributeProperties)10, 8),
			new EntityAttribute<int>(1, "Timeslot", (EntityAttributeProperties)10, 4),
			new EntityAttribute<int>(2, "Level", (EntityAttributeProperties)10, 4),
			new EntityAttribute<string>(3, "ServerId", (EntityAttributeProperties)16, 64),
			new EntityAttribute<string>(4, "QueueId", (EntityAttributeProperties)16, 64),
			new EntityAttribute<string>(5, "GroupId", (EntityAttributeProperties)16, 64),
			new EntityAttribute<bool>(6, "HasSnmp", (EntityAttributeProperties)8, 1),
			new EntityAttribute<Nullable<int>>(7, "Uptime", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<long>>(8, "NetworkInbound", (EntityAttributeProperties)9, 8),
			new EntityAttribute<Nullable<long>>(9, "NetworkOutbound", (EntityAttributeProperties)9, 8),
			new EntityAttribute<Nullable<float>>(10, "PingTime", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(11, "PacketLoss", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<long>>(12, "StorageFreeDisk", (EntityAttributeProperties)9, 8),
			new EntityAttribute<Nullable<int>>(13, "JobsQueued", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(14, "PagesQueued", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(15, "SheetsTotal", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(16, "SheetsBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(17, "SheetsColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(18, "SheetsDuplex", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(19, "SheetsA4", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(20, "SheetsA3", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(21, "SheetsPrint", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(22, "SheetsCopy", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(23, "SheetsScan", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(24, "SheetsFax", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(25, "SheetsBlackPrint", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(26, "SheetsColorPrint", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(27, "SheetsBlackCopy", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(28, "SheetsColorCopy", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(29, "SheetsSession", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(30, "StatusUnreachable", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(31, "StatusError", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(32, "StatusOffline", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(33, "StatusPaused", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(34, "StatusPowerSave", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(35, "StatusReady", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(36, "StatusWarmingUp", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(37, "StatusProcessing", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(38, "LevelTonerBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(39, "LevelTonerCyan", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(40, "LevelTonerMagenta", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(41, "LevelTonerYellow", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(42, "LevelDrumBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(43, "LevelDrumCyan", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(44, "LevelDrumMagenta", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(45, "LevelDrumYellow", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(46, "LevelFuser", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(47, "LevelTransfer", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(48, "LevelWaste", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(49, "LevelStaples", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(50, "LevelInputTray1", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(51, "LevelInputTray2", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(52, "LevelInputTray3", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(53, "LevelInputTray4", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(54, "LevelInputManual", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(55, "LevelInputOther", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(56, "LevelOutputBin1", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(57, "LevelOutputBin2", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(58, "LevelOutputOther", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(59, "CoverageAverage", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(60, "CoverageBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(61, "CoverageCyan", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(62, "CoverageMagenta", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(63, "CoverageYellow", (EntityAttributeProperties)9, 4),
			new EntityAttribute<Nullable<int>>(64, "MovedFlag", (EntityAttributeProperties)9, 4)
		};

		internal readonly static IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

		/// <summary>
		/// Represents ALL the attributes available in the [QueuesCounters] entity type
		/// </summary>
		public sealed class AttributeNames
		{
			/// <summary>
			/// [Date] Date de début du créneau pour lequel les statistiques sont disponibles.
			/// </summary>
			public IEntityAttributeDefinition Date { get { return QueuesCounters42Type.AttributesDefinition[0]; } }

			/// <summary>
			/// [Timeslot] Position du créneau pour lequel les statistiques sont disponibles au sein d'une journée. Chaque unité représente 15 minutes, commençant à 00h00.
			/// </summary>
			public IEntityAttributeDefinition Timeslot { get { return QueuesCounters42Type.AttributesDefinition[1]; } }

			/// <summary>
			/// [Level] Type d'agrégation de l'enregistrement. 1: rôle serveur; 2: file, 3: périphérique.
			/// </summary>
			public IEntityAttributeDefinition Level { get { return QueuesCounters42Type.AttributesDefinition[2]; } }

			/// <summary>
			/// [ServerId] Identifiant du serveur Watchdoc pour lequel les statistiques ont été remontées. L’identifiant est généré de manière aléatoire lors de la première installation de Watchdoc. Il permet de distinguer les informations de localisation de périphérique entre plusieurs installations Watchdoc. Il faut impérativement faire correspondre cet identifiant avec les « serveurs » du fichier « servers » de Watchdoc.
			/// </summary>
			public IEntityAttributeDefinition ServerId { get { return QueuesCounters42Type.AttributesDefinition[3]; } }

			/// <summary>
			/// [QueueId] Identifiant de la file Windows pour laquelle les statistiques ont été remontées. Cet identifiant n’est pas le display-name de la file. Ne sont remontées que les statistiques concernant les files pour lesquelles au moins un périphérique est connecté et actif.
			/// </summary>
			public IEntityAttributeDefinition QueueId { get { return QueuesCounters42Type.AttributesDefinition[4]; } }

			/// <summary>
			/// [GroupId] Identifiant du regroupement optionnel de files Windows. Si une file n’appartient pas à un groupe, cette colonne contient la valeur « - ».
			/// </summary>
			public IEntityAttributeDefinition GroupId { get { return QueuesCounters42Type.AttributesDefinition[5]; } }

			/// <summary>
			/// [HasSnmp] Si le périphérique est compatible SNMP et que ce monitoring est activé, alors cette colonne est égale à « 1 ». Il peut y avoir des valeurs nulles dans les colonnes relative à cette familles si le périphérique configuré comme compatible n’a pas été remonté SNMP.
			/// </summary>
			public IEntityAttributeDefinition HasSnmp { get { return QueuesCounters42Type.AttributesDefinition[6]; } }

			/// <summary>
			/// [Uptime] Nombre de minutes pendant lequel le périphérique a été en fonctionnement dans l’intervalle du dernier créneau (15 minutes). Cela prend en compte les déconnexions du périphérique. Si une déconnexion totale de 5 minutes est survenue pendant le créneau, cette colonne contiendra 10 (15-5=10).
			/// </summary>
			public IEntityAttributeDefinition Uptime { get { return QueuesCounters42Type.AttributesDefinition[7]; } }

			/// <summary>
			/// [NetworkInbound] Nombre d’octets reçus depuis que le périphérique a démarré. Watchdoc retire les octets reçus au début de chaque créneau pour pouvoir consolider des statistiques par quart d’heure.
			/// </summary>
			public IEntityAttributeDefinition NetworkInbound { get { return QueuesCounters42Type.AttributesDefinition[8]; } }

			/// <summary>
			/// [NetworkOutbound] Nombre d’octets envoyés depuis que le périphérique a démarré. Watchdoc retire les octets envoyés au début de chaque créneau pour pouvoir consolider des statistiques par quart d’heure.
			/// </summary>
			public IEntityAttributeDefinition NetworkOutbound { get { return QueuesCounters42Type.AttributesDefinition[9]; } }

			/// <summary>
			/// [PingTime] Temps de réponse moyen, en millisecondes, entre trois requêtes « ping ICMP », soit un ping toutes les cinq secondes. En cas de timeout, le temps pris en compte est de 1000ms pour les calculs.
			/// </summary>
			public IEntityAttributeDefinition PingTime { get { return QueuesCounters42Type.AttributesDefinition[10]; } }

			/// <summary>
			/// [PacketLoss] Est un pourcentage de pings sans réponse parmi trois requêtes. Ce chiffre sera null en cas de hors-lignes.
			/// </summary>
			public IEntityAttributeDefinition PacketLoss { get { return QueuesCounters42Type.AttributesDefinition[11]; } }

			/// <summary>
			/// [StorageFreeDisk] Octets disponibles sur le disque de stockage surveillé au dernier quart d’heure écoulé. Ces informations ne seront disponibles que pour les périphériques supportant la métrologie prestockage et SNMP.
			/// </summary>
			public IEntityAttributeDefinition StorageFreeDisk { get { return QueuesCounters42Type.AttributesDefinition[12]; } }

			/// <summary>
			/// [JobsQueued] Nombre de travaux d'impression disponibles dans la file. Ces informations ne seront disponibles que pour les périphériques supportant monitoring SNMP avancé.
			/// </summary>
			public IEntityAttributeDefinition JobsQueued { get { return QueuesCounters42Type.AttributesDefinition[13]; } }

			/// <summary>
			/// [PagesQueued] Nombre de pages d'impression en attente pour l'ensemble des travaux d'impression disponibles. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP Avancé.
			/// </summary>
			public IEntityAttributeDefinition PagesQueued { get { return QueuesCounters42Type.AttributesDefinition[14]; } }

			/// <summary>
			/// [SheetsTotal] Total de papiers (recto-verso comptabilisé deux fois, célibataire une fois) encaissés pendant le créneau écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsTotal { get { return QueuesCounters42Type.AttributesDefinition[15]; } }

			/// <summary>
			/// [SheetsBlack] Total de papiers (recto-verso comptabilisé deux fois, célibataire une fois) encaissés pendant le créneau écoulé en noir et blanc.
			/// </summary>
			public IEntityAttributeDefinition SheetsBlack { get { return QueuesCounters42Type.AttributesDefinition[16]; } }

			/// <summary>
			/// [SheetsColor] Total de papiers (recto-verso comptabilisé deux fois, célibataire une fois) encaissés pendant le créneau écoulé en couleur.
			/// </summary>
			public IEntityAttributeDefinition SheetsColor { get { return QueuesCounters42Type.AttributesDefinition[17]; } }

			/// <summary>
			/// [SheetsDuplex] Total de papiers (comptabilisés uniquement deux fois) encaissés pendant le créneau écoulé (quart d’heure) en recto-verso.
			/// </summary>
			public IEntityAttributeDefinition SheetsDuplex { get { return QueuesCounters42Type.AttributesDefinition[18]; } }

			/// <summary>
			/// [SheetsA4] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées en format A4 pendant le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsA4 { get { return QueuesCounters42Type.AttributesDefinition[19]; } }

			/// <summary>
			/// [SheetsA3] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées en format A3 pendant le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsA3 { get { return QueuesCounters42Type.AttributesDefinition[20]; } }

			/// <summary>
			/// [SheetsPrint] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées via un travail d’impression dans le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsPrint { get { return QueuesCounters42Type.AttributesDefinition[21]; } }

			/// <summary>
			/// [SheetsCopy] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées via un travail de copie dans le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsCopy { get { return QueuesCounters42Type.AttributesDefinition[22]; } }

			/// <summary>
			/// [SheetsScan] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées via un travail de scan dans le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsScan { get { return QueuesCounters42Type.AttributesDefinition[23]; } }

			/// <summary>
			/// [SheetsFax] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées via un travail de fax dans le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsFax { get { return QueuesCounters42Type.AttributesDefinition[24]; } }

			/// <summary>
			/// [SheetsBlackPrint] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées, en noir, via un travail d’impression pendant le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsBlackPrint { get { return QueuesCounters42Type.AttributesDefinition[25]; } }

			/// <summary>
			/// [SheetsColorPrint] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées, en couleur, via un travail d’impression pendant le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsColorPrint { get { return QueuesCounters42Type.AttributesDefinition[26]; } }

			/// <summary>
			/// [SheetsBlackCopy] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées, en noir, via un travail de copie pendant le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsBlackCopy { get { return QueuesCounters42Type.AttributesDefinition[27]; } }

			/// <summary>
			/// [SheetsColorCopy] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées, en couleur, via un travail de copie pendant le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsColorCopy { get { return QueuesCounters42Type.AttributesDefinition[28]; } }

			/// <summary>
			/// [SheetsSession] Total de feuilles (une seule fois quel que soit le nombre de pages) encaissées via des sessions kiosques (reprographe sécurisé) dans le quart d’heure écoulé.
			/// </summary>
			public IEntityAttributeDefinition SheetsSession { get { return QueuesCounters42Type.AttributesDefinition[29]; } }

			/// <summary>
			/// [StatusUnreachable] Compte 1 si le périphérique est injoignable depuis Watchdoc, 0 sinon.
			/// </summary>
			public IEntityAttributeDefinition StatusUnreachable { get { return QueuesCounters42Type.AttributesDefinition[30]; } }

			/// <summary>
			/// [StatusError] Compte 1 si le monitoring remonte un état d’« erreur », 0 sinon.
			/// </summary>
			public IEntityAttributeDefinition StatusError { get { return QueuesCounters42Type.AttributesDefinition[31]; } }

			/// <summary>
			/// [StatusOffline] Compte 1 si le monitoring remonte un état « hors ligne », 0 sinon.
			/// </summary>
			public IEntityAttributeDefinition StatusOffline { get { return QueuesCounters42Type.AttributesDefinition[32]; } }

			/// <summary>
			/// [StatusPaused] Compte 1 si le monitoring remonte un état « en pause », 0 sinon.
			/// </summary>
			public IEntityAttributeDefinition StatusPaused { get { return QueuesCounters42Type.AttributesDefinition[33]; } }

			/// <summary>
			/// [StatusPowerSave] Compte 1 si le monitoring remonte un état « mode basse consommation », 0 sinon.
			/// </summary>
			public IEntityAttributeDefinition StatusPowerSave { get { return QueuesCounters42Type.AttributesDefinition[34]; } }

			/// <summary>
			/// [StatusReady] Compte 1 si le monitoring remonte un état « prêt », 0 sinon.
			/// </summary>
			public IEntityAttributeDefinition StatusReady { get { return QueuesCounters42Type.AttributesDefinition[35]; } }

			/// <summary>
			/// [StatusWarmingUp] Compte 1 si le monitoring remonte un état « en préchauffe », 0 sinon.
			/// </summary>
			public IEntityAttributeDefinition StatusWarmingUp { get { return QueuesCounters42Type.AttributesDefinition[36]; } }

			/// <summary>
			/// [StatusProcessing] Compte 1 si le monitoring remonte un état « traitement d'impression », 0 sinon. Attention, l’état « traitement de travaux d'impression » n’est généralement émis que sous Windows 2008 Server, Windows 7 ou Windows 8.
			/// </summary>
			public IEntityAttributeDefinition StatusProcessing { get { return QueuesCounters42Type.AttributesDefinition[37]; } }

			/// <summary>
			/// [LevelTonerBlack] Pourcentage restant de cartouche de toner noir. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelTonerBlack { get { return QueuesCounters42Type.AttributesDefinition[38]; } }

			/// <summary>
			/// [LevelTonerCyan] Pourcentage restant de cartouche de toner cyan. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelTonerCyan { get { return QueuesCounters42Type.AttributesDefinition[39]; } }

			/// <summary>
			/// [LevelTonerMagenta] Pourcentage restant de cartouche de toner magenta. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelTonerMagenta { get { return QueuesCounters42Type.AttributesDefinition[40]; } }

			/// <summary>
			/// [LevelTonerYellow] Pourcentage restant de cartouche de toner jaune. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelTonerYellow { get { return QueuesCounters42Type.AttributesDefinition[41]; } }

			/// <summary>
			/// [LevelDrumBlack] Pourcentage restant du tambour noir. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelDrumBlack { get { return QueuesCounters42Type.AttributesDefinition[42]; } }

			/// <summary>
			/// [LevelDrumCyan] Pourcentage restant du tambour cyan. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelDrumCyan { get { return QueuesCounters42Type.AttributesDefinition[43]; } }

			/// <summary>
			/// [LevelDrumMagenta] Pourcentage restant du tambour magenta. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelDrumMagenta { get { return QueuesCounters42Type.AttributesDefinition[44]; } }

			/// <summary>
			/// [LevelDrumYellow] Pourcentage restant du tambour jaune. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelDrumYellow { get { return QueuesCounters42Type.AttributesDefinition[45]; } }

			/// <summary>
			/// [LevelFuser] Pourcentage restant de l’unité fusion. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelFuser { get { return QueuesCounters42Type.AttributesDefinition[46]; } }

			/// <summary>
			/// [LevelTransfer] Pourcentage restant de l’unité de transfert. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelTransfer { get { return QueuesCounters42Type.AttributesDefinition[47]; } }

			/// <summary>
			/// [LevelWaste] Niveau des consommables en déchet en pourcentage d’utilisation. 100 présageant d’une bientôt saturation. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelWaste { get { return QueuesCounters42Type.AttributesDefinition[48]; } }

			/// <summary>
			/// [LevelStaples] Pourcentage restant d’agrafes. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelStaples { get { return QueuesCounters42Type.AttributesDefinition[49]; } }

			/// <summary>
			/// [LevelInputTray1] Pourcentage restant du papier dans le bac n°1. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelInputTray1 { get { return QueuesCounters42Type.AttributesDefinition[50]; } }

			/// <summary>
			/// [LevelInputTray2] Pourcentage restant du papier dans le bac n°2. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelInputTray2 { get { return QueuesCounters42Type.AttributesDefinition[51]; } }

			/// <summary>
			/// [LevelInputTray3] Pourcentage restant du papier dans le bac n°3. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelInputTray3 { get { return QueuesCounters42Type.AttributesDefinition[52]; } }

			/// <summary>
			/// [LevelInputTray4] Pourcentage restant du papier dans le bac n°4. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelInputTray4 { get { return QueuesCounters42Type.AttributesDefinition[53]; } }

			/// <summary>
			/// [LevelInputManual] Pourcentage restant du papier dans le bac dit « manuel ». Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelInputManual { get { return QueuesCounters42Type.AttributesDefinition[54]; } }

			/// <summary>
			/// [LevelInputOther] Pourcentage restant du papier dans un bac autre prenant parfois en compte plusieurs tiroirs. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelInputOther { get { return QueuesCounters42Type.AttributesDefinition[55]; } }

			/// <summary>
			/// [LevelOutputBin1] Pourcentage restant d’abscisses dans le bac en sortie n°1. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelOutputBin1 { get { return QueuesCounters42Type.AttributesDefinition[56]; } }

			/// <summary>
			/// [LevelOutputBin2] Pourcentage restant d’abscisses dans le bac en sortie n°2. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelOutputBin2 { get { return QueuesCounters42Type.AttributesDefinition[57]; } }

			/// <summary>
			/// [LevelOutputOther] Pourcentage restant d’abscisses dans un bac de sortie ou autre. Ces informations ne seront disponibles que pour les périphériques supportant le monitoring SNMP.
			/// </summary>
			public IEntityAttributeDefinition LevelOutputOther { get { return QueuesCounters42Type.AttributesDefinition[58]; } }

			/// <summary>
			/// [CoverageAverage] Pourcentage d’utilisation en moyenne par page imprimée tous tambours.
			/// </summary>
			public IEntityAttributeDefinition CoverageAverage { get { return QueuesCounters42Type.AttributesDefinition[59]; } }

			/// <summary>
			/// [CoverageBlack] Pourcentage d’utilisation en moyenne par page imprimée du tambour de toner noir.
			/// </summary>
			public IEntityAttributeDefinition CoverageBlack { get { return QueuesCounters42Type.AttributesDefinition[60]; } }

			/// <summary>
			/// [CoverageCyan] Pourcentage d’utilisation en moyenne par page imprimée du tambour de toner cyan.
			/// </summary>
			public IEntityAttributeDefinition CoverageCyan { get { return QueuesCounters42Type.AttributesDefinition[61]; } }

			/// <summary>
			/// [CoverageMagenta] Pourcentage d’utilisation en moyenne par page imprimée du tambour de toner magenta.
			/// </summary>
			public IEntityAttributeDefinition CoverageMagenta { get { return QueuesCounters42Type.AttributesDefinition[62]; } }

			/// <summary>
			/// [CoverageYellow] Pourcentage d’utilisation en moyenne par page imprimée du tambour de toner jaune.
			/// </summary>
			public IEntityAttributeDefinition CoverageYellow { get { return QueuesCounters42Type.AttributesDefinition[63]; } }

			/// <summary>
			/// [MovedFlag] Indique que cette entité a été déplacée depuis la structure ancienne stats(≤5.1) 0, vers les nouvelles tables obsolètes 4.2.1 (stats4), 4.2.2 (stats402) ou nouvelle structure stats_v6 1.
			/// </summary>
			public IEntityAttributeDefinition MovedFlag { get { return QueuesCounters42Type.AttributesDefinition[64]; } }

			/// <summary>Required for C# Object Initializer syntax</summary>
			public AttributeNames()
			{ }

			/// <summary>Singleton instance of this attribute collection</summary>
			public readonly static QueuesCounters42Type.AttributeNames Instance = new QueuesCounters42Type.AttributeNames();
		}

		/// <summary>
		/// Represents ALL the relationships available in the [QueuesCounters] entity type
		/// </summary>
		public sealed class RelationshipNames
		{

			/// <summary>Required for C# Object Initializer syntax</summary>
			public RelationshipNames()
			{ }

			/// <summary>Singleton instance of this relationship collection</summary>
			public readonly static QueuesCounters42Type.RelationshipNames Instance = new QueuesCounters42Type.RelationshipNames();

		}

		/// <summary>Singleton instance of this <see cref="QueuesCounters42Type"/></summary>
		public readonly static QueuesCounters42Type Instance = new QueuesCounters42Type();

	}
}
