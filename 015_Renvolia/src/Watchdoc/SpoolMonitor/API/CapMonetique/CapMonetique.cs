namespace Renvolia.Watchdoc.SpoolMonitor.API.CapMonetique
{
	using System;

	/// <summary>Paramètres de l'appel à la méthode GetSupport.</summary>
	public class SupportReq
	{
		/// <summary>Identifiant fourni par le système central</summary>
		public string identifiantClient { get; set; }
		/// <summary>Signature fournie par le système central</summary>
		public string signature { get; set; }
		/// <summary>
		/// Codes 5 and 6 are returned when this issuer number disagrees with the other issuer
		/// values that the service compares it with.
		/// </summary>
		public int iNumeroEmetteur { get; set; }
		/// <summary>
		/// Codes 7 and 8 are returned when the device number is unknown or is not linked to the
		/// issuer.
		/// </summary>
		public int iNumeroPeriph { get; set; }
		/// <summary>
		/// Codes 11, 12 and 22 cover a support number that is inconsistent, not yet activated, or
		/// not found.
		/// </summary>
		public int iSupport { get; set; }
		/// <summary>
		/// The error list in SupportRes rejects with code 13 unless this is 7 bytes written in hex,
		/// so it should hold 14 hex digits.
		/// </summary>
		public string sNumeroSamDemandeur { get; set; }
		/// <summary>
		/// Code 64 is returned when the service does not recognise this number.
		/// </summary>
		public int iNumeroCrous { get; set; }
	}

	/// <summary>Résultats de l'appel à la méthode GetSupport.</summary>
	public class SupportRes
	{
		/// <summary>Solde actuel du support.</summary>
		public int iSolde { get; set; }
		/// <summary>Nom sur le support.</summary>
		public string sNom { get; set; }
		/// <summary>Date de fin de validité du compte.</summary>
		public string sDateFinValidite { get; set; }
		/// <summary>Date d'opposition du compte.</summary>
		public string sDateOpposition { get; set; }
		public int iCodeSociete { get; set; }
		/// <summary>
		/// Codes 9 and 10 concern the tariff, which must be set and valid for the issuer.
		/// </summary>
		public int iNumTarif { get; set; }
		/// <summary>Statut du compte.</summary>
		public int statutCompte { get; set; }
		/// <summary>Statut du blocage du support.</summary>
		public int statutBlocage { get; set; }
		/// <summary>Numéro d'erreur:
		/// 0 - retour OK;
		/// 
		/// 1 - identifiant client : numéro d'identifiant client non reconnu dans la base;
		/// 2 - identifiant client : identifiant client bloqué;
		/// 
		/// 3 - signature : MD5 du mot de passe du client + champs de la requête non concordant avec le paramètre signature de la requête;
		/// 4 - signature : identifiant synchro émetteur (x2) + numéro de demande ou numéro de l&apos;opération + champs de la requête non concordant avec le paramètre signature de la requête;
		/// 
		/// 5 - numéro Emetteur : Parmi les 6 paramètres 'Numéro d'Emetteur', 'Numéro de demande : Czlv0' et 'iNumeroEmetteur', un ou plusieurs prennent une valeur incohérente;
		/// 6 - numéro Emetteur : Paramètres 'Numéro Emetteur' et 'iNumeroEmetteur' pas égaux;
		/// 
		/// 7 - numéro périphérique : Numéro périphérique non reconnu dans la base;
		/// 8 - numéro périphérique : Lien périphérique-Emetteur non cohérent;
		/// 8 - numéro périphérique : Lien périphérique–LuloSystem (prestataire du module de crédit ) non cohérent;
		/// 
		/// 9 - numéro Tarif : Numéro tarif pas renseigné pour le site et le prestataire de crédit (pour un crédit : le compte tarif doit être valide pour cet émetteur);
		/// 10 - numéro Tarif : Compte Tarif non valide (pour un crédit : le compte tarif doit être valide pour cet émetteur);
		/// 
		/// 11 - identifiant Support : Numéro de support non cohérent;
		/// 12 - identifiant Support : Support non actif (en attente d&apos;activation)
		/// 
		/// 13 - SAM demandeur :  sNumeroSamDemandeur est pas égal à 7 octets convertit en hexa ou Sam non connu;
		/// 
		/// 14 - Type d&apos;ajustement différent de 2 ou 3;
		/// 
		/// 15 - Montant à créditer ou Montant à débiter non cohérent (&lt;0);
		/// 16 - Montant à débiter &lt;0;
		/// 17 - Montant à débiter pas égal au champs iMontantToCrediter lors de la première demande;
		/// 
		/// 18 - FIRST_REQ et la date de dernière transaction Synchro Emetteur connue antérieure est non conforme par rapport à dateheure du dernier débit planifié ou envoyé(prend en compte le décalage de dateheure entre la date système Luhn et la date système Emetteur);
		/// 
		/// 19 - date de creation du support non renseignée;
		/// 20 - dateheure : format non cohérent ( format : jj/mm/aaaa hh:mm:ss);
		/// 21 - Numéro de ticket caisse non cohérent (sNumerTicketCaisse=''0'' or null or blank);
		/// 22 - Support non trouvé en base Luhhn( problème de conversion du numéro de support suspecté);
		/// 
		/// 23 - Support debitable uniquement par Portefeuille versé;
		/// 
		/// 24 - Le numéro de l&apos;opération ou le numéro de support sont incohérent
		/// 
		/// 64 - Non existence du Numero CROUS : Le numéro CROUS sur la borne n&apos;est pas reconnu.
		/// </summary>
		public int iNumeroErreur { get; set; }
		/// <summary>Message d'erreur.</summary>
		public string sLibelleErreur { get; set; }
	}

	/// <summary>Paramètres de l'appel à la méthode PutDebit.</summary>
	public class PutDebitReq
	{
		/// <summary>Identifiant fourni par le système central</summary>
		public string identifiantClient { get; set; }
		/// <summary>Signature fournie par le système central</summary>
		public string signature { get; set; }
		/// <summary>
		/// Codes 7 and 8 apply to this device number as they do for GetSupport.
		/// </summary>
		public int iNumeroPeriph { get; set; }
		/// <summary>
		/// Besides codes 11, 12 and 22, a debit on this support is refused with code 26 when it is
		/// blocked and 27 when it is in opposition.
		/// </summary>
		public int iSupport { get; set; }
		/// <summary>
		/// PutDebitRes code 13 applies the same rule as in SupportReq, so 7 bytes in hex gives 14
		/// hex digits.
		/// </summary>
		public string sNumeroSamDemandeur { get; set; }
		public int iLigneNumeroPeriph { get; set; }
		/// <summary>
		/// Codes 15 and 16 reject a negative amount, and code 28 is returned when the balance
		/// cannot cover it.
		/// </summary>
		public int iMontantADebiter { get; set; }
		/// <summary>
		/// Code 20 rejects any layout other than dd/mm/yyyy hh:mm:ss, which is 19 characters with
		/// one space between the date and the time.
		/// </summary>
		public string sDateDebit { get; set; }
		/// <summary>
		/// Code 21 rejects an inconsistent ticket number, and the SupportRes list names '0' among
		/// such values. Zero is the default for this int, so it must be set before sending.
		/// </summary>
		public int iNumeroTicketCaisse { get; set; }
		/// <summary>
		/// Code 64 is returned when the service does not recognise this number.
		/// </summary>
		public int iNumeroCrous { get; set; }
	}

	/// <summary>Résultats de l'appel à la méthode PutDebit.</summary>
	public class PutDebitRes
	{
		/// <summary>Solde du compte.</summary>
		public int iSoldeApresDebit { get; set; }
		/// <summary>
		///  Numéro d'erreur:
		/// 0 - retour OK;
		/// 
		/// 1 - identifiant client : numéro d&apos;identifiant client non reconnu dans la base;
		/// 2 - identifiant client : identifiant client bloqué;
		/// 
		/// 3 - signature : MD5 du mot de passe du client + champs de la requête non concordant avec le paramètre signature de la requête;
		/// 4 - signature : identifiant synchro émetteur ( x2) + numéro de demande ou numéro de l&apos;opération + champs de la requête non concordant avec le paramètre signature de la requête;
		/// 
		/// 5 - numéro Emetteur : Parmi les 6 paramètres 'Numéro d'Emetteur', 'Numéro de demande : Czlv0' et 'iNumeroEmetteur', un ou plusieurs prennent une valeur incohérente;
		/// 6 - numéro Emetteur : Paramètres 'Numéro Emetteur' et 'iNumeroEmetteur' pas égaux;
		/// 
		/// 7 - numéro périphérique : Numéro périphérique non reconnu dans la base;
		/// 8 - numéro périphérique : Lien périphérique-Emetteur non cohérent;
		/// 8 - numéro périphérique : Lien périphérique–LuloSystem (prestataire du module de crédit ) non cohérent;
		/// 
		/// 9 - numéro Tarif : Numéro tarif pas renseigné pour le site et le prestataire de crédit (pour un crédit : le compte tarif doit être valide pour cet émetteur);
		/// 10 - numéro Tarif : Compte Tarif non valide (pour un crédit : le compte tarif doit être valide pour cet émetteur);
		/// 
		/// 11 - identifiant Support : Numéro de support non cohérent;
		/// 12 - identifiant Support : Support non actif (en attente d'activation)
		/// 
		/// 13 - SAM demandeur : sNumeroSamDemandeur est pas égal à 7 octets convertit en hexa ou Sam non connu;
		/// 
		/// 14 - Type d&apos;ajustement différent de 2 ou 3;
		/// 
		/// 15 - Montant à créditer ou Montant à débiter non cohérent (&lt;0);
		/// 16 - Montant à débiter &lt;0;
		/// 17 - Montant à débiter pas égal au champs iMontantToCrediter lors de la première demande;
		/// 
		/// 18 - FIRST_REQ et date de dernière transaction Synchro Emetteur connue antérieure est non conforme par rapport à dateheure du dernier débit planifié ou envoyé(prend en compte le décalage de date heure entre la date système Luhn et la date système Emetteur);
		/// 
		/// 19 - date de creation du support non renseignée;
		/// 20 - dateheure : format non cohérent (format : jj/mm/aaaa hh:mm:ss);
		/// 21 - Numéro de ticket caisse non cohérent;
		/// 
		/// 22 - Support non trouvé en base Luhhn( problème de conversion du numéro de support suspecté);
		/// 24 - Autre incohérence à faire remonter au service production (divers cas);
		/// 
		/// 26 - Support bloqué;
		/// 27 - Support en opposition;
		/// 
		/// 28 - Solde du comte insuffisant : Support débitable uniquement par Portefeuille versé;
		/// 
		/// 41 - Le Web Service à rencontré un problème lors de l`appel à LuhnWS. Reçu de LuhnWS la déclaration d'exception : {message d`exception};
		/// 
		/// 64 - Non existence du Numero CROUS : Le numéro CROUS sur la borne n&apos;est pas reconnu.
		/// </summary>
		public int iNumeroErreur { get; set; }
		/// <summary>Message d'erreur.</summary>
		public string sLibelleErreur { get; set; }
	}

	/// <summary>Détails d'une transaction sur iZly</summary>
	public class IzlyTransaction
	{
		/// <summary>ID global de la transaction</summary>
		public Guid TransactionId { get; set; }

		/// <summary>Numéro de la facture</summary>
		public int InvoiceNumber { get; set; }

		/// <summary>Montant débité en centimes</summary>
		public int AmountDebited { get; set; }

		/// <summary>Réponse du serveur</summary>
		public PutDebitRes Result { get; set; }

	}

	/// <summary>Détails d'un quota synchronisé avec iZly</summary>
	public class IzlyQuotaRebalanceResult
	{

		/// <summary>ID du quota</summary>
		public string? QuotaId { get; set; }

		/// <summary>Montant actuel utilisé sur iZly en centimes</summary>
		public int IzlyAmountUsed { get; set; }

	}

}
