namespace Renvolia.Payment.Pmv
{
	using System;

	/// <summary>
	/// Id and PmvId are int here, while IPmvPlugin takes them as strings.
	/// </summary>
	public interface IPmvPreAuthorization
	{
		/// <summary>ID de la précommande</summary>
		int Id { get; }
		/// <summary>Clé d'abandon de la précommande</summary>
		string Key { get; }
		/// <summary>Date de la précommande</summary>
		DateTime Date { get; }
		/// <summary>Utilisateur ayant demandé la pré-autorisation</summary>
		string User { get; }
		/// <summary>ID de l'account sur lequel porte la pré-autorisation</summary>
		int PmvId { get; }
		/// <summary>Montant de la pré-autorisation demandée</summary>
		double Amount { get; }
	}
}
