/*
 * Describes a user directory that stands in for another directory: it carries a repository path
 * and the id of the target directory. The base DirectoryBuilder.AppendXml writes these two as
 * fields through AppendXmlCore.
 */
using Renvolia.Serialization.Xml;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>Annuaire qui sert d'alias à un autre annuaire</summary>
	public sealed class AliasDirectoryBuilder : DirectoryBuilder<AliasDirectoryBuilder>
	{

		#region Directory...

		/// <inheritdoc />
		public override string Authority => "ALIASAUTH";

		/// <summary>Chemin du dépôt de cet annuaire</summary>
		public string RepositoryPath { get; set; }

		/// <summary>Id de l'annuaire ciblé par l'alias</summary>
		public string AliasedDirectory { get; set; }

		#endregion

		#region XML Export...

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Runs inside the base AppendXml, after the authority, description, dns-alias and
			// is-global fields and before the linked-directory fields.
			builder.WriteField("repository-path", this.RepositoryPath);
			builder.WriteField("aliased-directory", this.AliasedDirectory);
		}

		#endregion

		#region Fluent API...

		public AliasDirectoryBuilder WithAliasDirectory(string aliasDirectory)
		{
			// Only this fluent path checks the value; the base Validate never looks at
			// AliasedDirectory or RepositoryPath.
			Contract.NotNullOrEmpty(aliasDirectory);
			this.AliasedDirectory = aliasDirectory;
			return this;
		}

		public AliasDirectoryBuilder WithPath(string repositoryPath)
		{
			Contract.NotNullOrEmpty(repositoryPath);
			this.RepositoryPath = repositoryPath;
			return this;
		}

		#endregion
	}
}
