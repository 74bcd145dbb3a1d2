namespace Renvolia.Data
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia;
	using System;
	using System.Diagnostics;
	using System.Text;

	/// <summary>Represente une query SQL représenté sous forme de string</summary>
	[DebuggerDisplay("{Type}[{QueryType}]: {Text}")]
	public sealed class SqlRawQuery : ISqlQuery
	{

		public SqlServerType Type { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		public QueryType QueryType { [DebuggerStepThrough] get; [DebuggerStepThrough] private set; }

		/// <summary>
		/// Always stored trimmed, and ending with ';' for dialects that require terminators.
		/// </summary>
		private string Text { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		public SqlProxy Proxy { [DebuggerStepThrough] get; [DebuggerStepThrough] set; }

		/// <summary>Construit une commande SQL de type inconnue</summary>
		public SqlRawQuery()
			: this(SqlServerType.MSSQL, (string) null, null)
		{
		}

		/// <summary>Construit une commande SQL de type inconnue</summary>
		/// <param name="text">Query SQL à utiliser.</param>
		/// <param name="type">Type de query.</param>
		public SqlRawQuery(SqlServerType type, string text)
			: this(type, text, null)
		{
		}

		/// <summary>Construit une commande SQL de type inconnue</summary>
		/// <param name="type">Type de query.</param>
		/// <param name="text">Query SQL à utiliser.</param>
		/// <param name="proxy">Encodeur.</param>
		public SqlRawQuery(SqlServerType type, string text, SqlProxy proxy)
		{
			this.Proxy = proxy;
			this.Type = type;
			this.Text = text;
			// Process runs after Type is assigned because the semicolon rule depends on the
			// dialect.
			Process();
		}

		/// <summary>Construit une commande SQL de type inconnue</summary>
		/// <param name="type">Type de query.</param>
		/// <param name="text">Query SQL à utiliser.</param>
		/// <param name="proxy">Encodeur.</param>
		public SqlRawQuery(SqlServerType type, StringBuilder text, SqlProxy proxy)
		{
			Contract.NotNull(text, "text");

			this.Proxy = proxy;
			this.Type = type;
			// Takes a snapshot. Later changes to the builder are not seen.
			this.Text = text.ToString();
			Process();
		}

		/// <summary>Query SQL à exécuter</summary>
		public string RawSql
		{
			[DebuggerStepThrough]
			get { return this.Text; }
			[DebuggerStepThrough]
			set
			{
				this.Text = value;
				// Setting re-normalizes and reclassifies, so reading RawSql back can differ from
				// what was set, for example by an added ';'.
				Process();
			}
		}

		/// <summary>Vide la query SQL</summary>
		public void Clear()
		{
			// QueryType is not reset and keeps the last classification.
			this.Text = null;
		}

		/// <summary>
		/// Permet de connaître le type de la query en fonction de la query actuel.
		/// </summary>
		private void Process()
		{
			// Null, empty or whitespace-only text stays Other.
			this.QueryType = QueryType.Other;
			this.Text = this.Text?.Trim();
			if (String.IsNullOrEmpty(this.Text))
				return;

			// The ';' is added before classification. Only prefixes are tested below, so this does
			// not affect the result.
			if (Type.EndsWithSemicolon)
			{ // Ajout du point virgule à la fin de la query si il ne s'y trouve pas déjà
				if (!this.Text.EndsWith(";", StringComparison.Ordinal))
					this.Text += ";";
			}

			string t = this.Text;
			// The first match wins, and each prefix needs its trailing space, so "SELECT\n..."
			// stays Other. For WITH and BEGIN TRANSACTION the text is searched with case-sensitive
			// Contains, UPDATE first, so lowercase keywords fall through to Exec.
			if (t.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase))
			{ // SELECT
				this.QueryType = QueryType.Select;
			}
			else if (t.StartsWith("INSERT ", StringComparison.OrdinalIgnoreCase))
			{ // INSERT
				this.QueryType = QueryType.Insert;
			}
			else if (t.StartsWith("UPDATE ", StringComparison.OrdinalIgnoreCase))
			{ // UPDATE
				this.QueryType = QueryType.Update;
			}
			else if (t.StartsWith("DELETE ", StringComparison.OrdinalIgnoreCase))
			{ // DELETE
				this.QueryType = QueryType.Delete;
			}
			else if (t.StartsWith("DROP ", StringComparison.OrdinalIgnoreCase))
			{ // DROP
				this.QueryType = QueryType.Drop;
			}
			else if (t.StartsWith("CREATE ", StringComparison.OrdinalIgnoreCase))
			{ // CREATE
				this.QueryType = QueryType.Create;
			}
			else if (t.StartsWith("EXEC ", StringComparison.OrdinalIgnoreCase))
			{ // EXEC
				this.QueryType = QueryType.Exec;
			}
			else if (t.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase) || t.StartsWith("BEGIN TRANSACTION", StringComparison.OrdinalIgnoreCase))
			{ // WITH
				// On utilise la méthode contient pour savoir quel query nous arrive dans la mesure où elles sont mélangées avec le "WITH".
				if (t.Contains("UPDATE"))
					this.QueryType = QueryType.Update; // UPDATE
				else if (t.Contains("DELETE "))
					this.QueryType = QueryType.Delete; // DELETE
				else if (t.Contains("DROP"))
					this.QueryType = QueryType.Drop; // DROP
				else if (t.Contains("CREATE"))
					this.QueryType = QueryType.Create; // CREATE
				else if (t.Contains("INSERT") && t.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase))
					this.QueryType = QueryType.Insert; // INSERT
				else if (t.Contains("SELECT") && t.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase))
					this.QueryType = QueryType.Select; // SELECT
				else
					this.QueryType = QueryType.Exec; // EXEC par défaut
			}
			else if (t.StartsWith("PRAGMA ", StringComparison.OrdinalIgnoreCase))
			{ // PRAGMA
				this.QueryType = QueryType.Exec;
			}
		}

		/// <summary>Retourne la query SQL du l'object actuel</summary>
		/// <returns>Query SQL.</returns>
		public override string ToString()
		{
			// Returns null after Clear or when built without text.
			return this.Text;
		}
	}  


}
