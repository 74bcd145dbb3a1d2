using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Peut décrire une base de données pour tester les filtres SQL</summary>
	public sealed class TestDatabaseConnectionSectionBuilder : DatabaseConnectionSectionBuilder
	{

		/// <summary>Script SQL pour générer le schéma de base de données</summary>
		public string InstallationScript { get; set; }

		/// <summary>Ensemble de scripts SQL additionels à joueur après la génération du schéma</summary>
		public List<string> Scripts { get; set; }

		/// <summary>Ensemble de records à insérer dans les tables</summary>
		public Dictionary<string, (bool FirstIsSeed, List<object[]> Records)> Data { get; set; }

		#region Fluent API...

		public TestDatabaseConnectionSectionBuilder WithInstallationScript(string script)
		{
			Contract.NotNullOrEmpty(script);
			this.InstallationScript = script;
			return this;
		}

		/// <summary>
		/// Scripts are kept in call order. The list is created on first use.
		/// </summary>
		public TestDatabaseConnectionSectionBuilder AddScript(string script)
		{
			Contract.NotNullOrEmpty(script);
			if (this.Scripts == null) this.Scripts = new List<string>();
			this.Scripts.Add(script);
			return this;
		}

		/// <summary>
		/// Dictionary.Add throws if the same table is registered twice. The seed flag is stored
		/// alongside the table's record list.
		/// </summary>
		public TestDatabaseConnectionSectionBuilder AddTable(string table, bool firstIsSeed)
		{
			Contract.NotNullOrEmpty(table);
			this.Data ??= new Dictionary<string, (bool, List<object[]>)>();
			this.Data.Add(table, (firstIsSeed, new List<object[]>()));
			return this;
		}

		/// <summary>
		/// The table must be registered with AddTable first. Data must exist, and the indexer
		/// throws KeyNotFoundException for an unknown table. Records keep their insertion order.
		/// </summary>
		public TestDatabaseConnectionSectionBuilder AddRecord(string table, object[] record)
		{
			Contract.NotNullOrEmpty(table);
			Contract.NotNullOrEmpty(record);
			Contract.NotNull(this.Data);

			this.Data[table].Records.Add(record);
			return this;
		}

		#endregion

	}
}
