namespace Renvolia.FinishingEdition
{
	/// <summary>
	/// Every member is nullable, so each setting can be left unset, and a new instance has all of
	/// them null. Mono and PlexingMode therefore have three states: true, false or unset. A null
	/// Margins differs from a Margins object whose sides are all null.
	/// </summary>
	public sealed class DesiredJobConfiguration
	{
		/// <summary>
		/// Dois-t-on activer le mode monochrome ?
		/// </summary>
		public bool? Mono { get; set; }

		/// <summary>
		/// Combien de copies veut-on ?
		/// </summary>
		public int? NbCopies { get; set; }

		/// <summary>
		/// Dans quel bac doit être mis le papier ?
		/// </summary>
		public string Tray { get; set; }

		/// <summary>
		/// Veut-on activer le mode recto-verso ?
		/// </summary>
		public PlexingMode ? PlexingMode { get; set; }

		/// <summary>
		/// Quelles sont les marges souhaitées ?
		/// </summary>
		public Margins Margins { get; set; }

		/// <summary>
		/// Quelle est la taille de papier ? Equivalent : demande de chargement magasin !
		/// </summary>
		public string MediaSize { get; set; }

		/// <summary>
		/// Quelle est équipement d'où le job est originaire ?
		/// </summary>
		public string Origin { get; set; }

		/// <summary>
		/// Quelle est le FQDN source du job ?
		/// </summary>
		public string OriginFqdn { get; set; }

		/// <summary>
		/// Adresse IP origine
		/// </summary>
		public string OriginAddress { get; set; }

		/// <summary>
		/// Adresse IP cliente en destination (impression finale)
		/// </summary>
		public string ClientAddress { get; set; }

		/// <summary>
		/// Quel est le nom du logiciel cliente ?
		/// </summary>
		public string Application { get; set; }

		/// <summary>
		/// Quelle est le numéro de version du fichier logiciel concerné ?
		/// </summary>
		public string ApplicationVersion { get; set; }

		/// <summary>
		/// Quel est le nom de l'utilisateur du logiciel client ?
		/// </summary>
		public string ApplicationUser { get; set; }

		/// <summary>
		/// Quel est l'utilisateur à qui l'on donnera le droit de finir la demande d'impression ?
		/// </summary>
		public string Owner { get; set; }
	}
}
