namespace Renvolia.Watchdoc.Archiving
{
	using System;
	using System.IO;

	/// <summary>Interface d'une archive liée à un document</summary>
	public interface IHALArchive
	{
		/// <summary>Indentifiant de l'archive</summary>
		string Id { get; }
		/// <summary>
		/// Path, title, owner, station, code, dates and flags are settable. The job ticket values
		/// from Pages to IsDuplex have no setter here, so they cannot be changed through this
		/// interface.
		/// </summary>
		string Path { get; set; }

		bool IsDirty { get; }
		bool IsValid { get; }

		string QueueId { get; }
		string QueueName { get; }
		string QueueDriver { get; }

		string Title { get; set; }
		string Type { get; set; }

		string Owner { get; set; }
		string OwnerFullName { get; set; }
		string Manager { get; set; }  // (UtilisateurImprimantes.Utilisateur)

		// Metadata from the job ticket
		long Pages { get; }
		long LogicalPages { get;  }
		long Copies { get; }
		bool Color { get; }         //  (false = B&W, true=Color)
		string Media { get ; }
		long Size { get; }
		bool IsDuplex { get; }

		// Info station source
		string Station { get; set; }
		string StationIP { get; set; }

        /// <summary>Code utilisateur utilisé pour l'impression de ce document</summary>
        /// <remarks>Généralement le mot de passe utilisateur</remarks>
		string Code { get; set; }

		// Dates liées
		DateTime Created { get; set; }
		DateTime Expires { get; set; }

		/// <summary>Indique si ce document est marqué Persistant</summary>
		bool IsSticky { get; set; }

		/// <summary>Indique si ce document est bloqué</summary>
		bool IsLocked { get; set; }

		/// <summary>Indique si le document est compressé sur le disque</summary>
		bool IsZipped { get; }

		/// <summary>Indique si le document est cryte sur le disque</summary>
		bool IsCrypted { get; }

        /// <summary>
        /// MetasXML can be replaced, while JobMetas is read-only through this interface.
        /// </summary>
        string MetasXML {get; set;}

        string JobMetas {get;}

		/// <summary>Retourne un stream en lecture seule pour lire le contenu du document</summary>
		/// <remarks>Le stream retourné n'est accessible qu'en lecture seule, et ne garanti pas la compression ou l'encryption des données</remarks>
		Stream GetInputStream();

		/// <summary>Retourne un stream en écriture seule permettant de créer de nouvelles données pour le document</summary>
		/// <returns>Attention : A appeler de manière prioritaire, et a utiliser de manière dédié. Tout sera écrit dans le nouvelle archive. Une sérialisation peut être impossible</returns>
        Stream GetOutputStream();

		void Update();
	}
}
