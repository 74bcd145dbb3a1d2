using System;
using System.Data.Common;

namespace Renvolia.Payment.Pmv.Sql
{
	/// <summary>
	/// Built either empty or from one reader row; every property is get-only, so values never
	/// change after construction.
	/// </summary>
	public sealed class SqlPmvPreAuthorization : IPmvPreAuthorization
	{

		/// <summary>Crée un object temporaire SqlPmvPreAuthorization (sans refresh / métadata)</summary>
		public SqlPmvPreAuthorization() {}

		/// <summary>Initialise une SqlPmvPreAuthorization en en fonction du résultat d'un DataReader</summary>
		/// <param name="rdr">DataReader utilisé</param>
		public SqlPmvPreAuthorization(DbDataReader rdr)
		{
			// Columns are read by position, so the query must return them in
			// SqlPreAuthorizationsFieldIndex order. Each cast throws InvalidCastException on
			// DBNull or on another CLR type, such as a decimal read into Amount.
			this.Id = (int) rdr[SqlPreAuthorizationsFieldIndex.preauthID];
			this.Key = (string) rdr[SqlPreAuthorizationsFieldIndex.preauthKEY];
			this.Date = (DateTime) rdr[SqlPreAuthorizationsFieldIndex.preauthDATE];
			this.User = (string) rdr[SqlPreAuthorizationsFieldIndex.preauthUSER];
			this.PmvId = (int) rdr[SqlPreAuthorizationsFieldIndex.preauthPMVID];
			this.Amount = (double) rdr[SqlPreAuthorizationsFieldIndex.preauthAMOUNT];
		}

		/// <summary>ID de la précommande</summary>
		public int			Id				{ get; }
		/// <summary>Clé d'abandon de la précommande</summary>
		public string		Key				{ get; }
		/// <summary>Date de pré-autorisation</summary>
		public DateTime		Date			{ get; }
		/// <summary>Utilisateur ayant demandé la pré-autorisation</summary>
		public string		User			{ get; }
		/// <summary>ID de l'account sur lequel porte la pré-autorisation</summary>
		public int			PmvId			{ get; }
		/// <summary>Montant de la pré-autorisation demandée</summary>
		public double		Amount			{ get; }
	}
}
