using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvolia.Authentication;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>Liste des paramètres globaux de l'annuaire utilisateur</summary>
	public class DirectoriesBuilder : CollectionBuilderBase<DirectoryBuilder>
	{

		public const string TypeName = "directories";

		protected override string GetItemKey(DirectoryBuilder item) => item.Id;

		public string DefaultDirectory { get; set; }

		#region IConfigurationBuilder...

		public override string GetTypeName() => TypeName;

		#endregion

		/// <summary>
		/// default-directory is written before the directories, even when unset.
		/// </summary>
		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("User Directories");
			builder.BeginElement(TypeName);
			builder.WriteField("default-directory", this.DefaultDirectory);
			// Directories are written in the order of Items.Values.
			foreach (var dir in this.Items.Values)
			{
				dir.AppendXml(builder);
			}
			builder.EndElement(TypeName);
		}

		protected override void Serialize(JsonObject obj)
		{
			// The property name is the JSON key, so renaming DefaultDirectory changes the stored
			// key.
			obj[nameof(DefaultDirectory)] = JsonValue.FromValue(this.DefaultDirectory);
		}

		protected override void Deserialize(JsonObject obj)
		{
			this.DefaultDirectory = obj.Get<string>(nameof(DefaultDirectory), true);
		}

	}

	/// <summary>Définit un annuaire d'utilisateurs</summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Authority={" + nameof(Authority) + "}, Version={" + nameof(ItemVersion) + "}")]
	public abstract class DirectoryBuilder : IReplicableConfigurationBuilder
	{
		/// <summary>
		/// This base class holds the common replication fields, the validation and the directory
		/// element. Subclasses add their own fields through AppendXmlCore.
		/// </summary>
		public const string TypeName = "directory";

		#region Properties...

		/// <summary>Type d'authentification utiliée par cet annunaire</summary>
		public abstract string Authority { get; }

		public string Id { get; set; }

		public string ItemGuid { get; set; }

		public bool ItemGlobal { get; set; }

		public long ItemVersion { get; set; } = 1L;

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string ItemEtag { get; set; }

		public string ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		/// <summary>Description de cet annuaire</summary>
		public string Description { get; set; }

		/// <summary>Enregistrement DNS (URL) optionnel associé à cet annuaire</summary>
		public string DnsAlias { get; set; }

		/// <summary>Utiliste autre annuaire pour les "cartes"</summary>
		/// <remarks>Séparation des Cartes et des identités. Le mode d'authentification par PIN ne sera pas disponible sur les annuaires concernés</remarks>
		public string LinkedCardDirectory { get; set; }

		/// <summary>Utiliste autre annuaire pour les codes PUK</summary>
		/// <remarks>Séparation des codes PIN et PUK</remarks>
		public string LinkedPukDirectory { get; set; }

		/// <summary>Méthode de résolution de l'adresse email des utilisateurs pour les notifications</summary>
		public string EmailMethod { get; set; } = "PROPERTY";

		/// <summary>Activation des codes PIN comme code secret alternatif pour l'authentification des utilisateurs</summary>
		public PinCodeMode PinCodes { get; set; }

		/// <summary>Si non <c>null</c>, utilisé un identifiant spécifique pour accèder à la source d'utilisateurs.</summary>
		/// <remarks>Uniquement pour certains types d'annuaires, comme <see cref="ActiveDirectoryDirectoryBuilder"/>.</remarks>
		public string BindingLogin { get; set; }

		/// <summary>Si non <c>null</c>, utilisé un mot de passe spécifique pour accèder à la source d'utilisateurs.</summary>
		/// <remarks>Uniquement pour certains types d'annuaires, comme <see cref="ActiveDirectoryDirectoryBuilder"/>.</remarks>
		public string BindingPassword { get; set; }

		#endregion

		#region Validation...

		/// <summary>Vérifie que cette instance est valide, et renvoie les erreurs de validation.</summary>
		/// <returns>Sequence vide si la validation a fonctionné, ou contenant au moins un message d'erreur si la validation a échoué</returns>
		public virtual IEnumerable<string> Validate()
		{
			if (String.IsNullOrEmpty(this.Id)) yield return "Id:missing";
			if (this.ItemGlobal && String.IsNullOrEmpty(this.ItemGuid)) yield return "ItemGuid:missing";
			if (this.ItemVersion < 0) yield return "ItemVersion:negative";
			// This rejects any PinCodeMode value that is not a declared member, such as one cast
			// from an arbitrary integer.
			if (!Enum.IsDefined(typeof(PinCodeMode), this.PinCodes)) yield return "PinCodes:invalid";
		}

		/// <summary>Vérifie que cette instance est valide, sinon renvoie les messages d'erreur</summary>
		/// <param name="error">Contient les erreurs de validation, ou une chaîne vide</param>
		/// <returns>true si la validation a échoué et <paramref name="error"/> est renseigné.</returns>
		public bool TryValidate(out string error)
		{
			error = String.Join(";", this.Validate());
			return !String.IsNullOrEmpty(error);
		}

		#endregion

		#region IConfigurationBuilder...

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return this.Id;
		}

		#endregion

		#region Logging, Debugging...

		public override string ToString()
		{
			return "Directory<" + this.Authority + ">(Id=" + this.Id + ")";
		}

		#endregion

		#region XML Export...

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// TryValidate returns true when there are errors, so any error throws here.
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException("The configuration template for " + this.GetType().Name + " '" + this.Id + "' is not valid: " + error);
			}

			builder.OpenElement(TypeName);
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("authority", this.Authority);
			builder.WriteField("description", this.Description);
			builder.WriteField("dns-alias", this.DnsAlias);
			// is-global is written only when true, never as false.
			if (this.ItemGlobal)
			{
				builder.WriteField("is-global", true);
			}

			// Subtype fields go between is-global and the linked directory fields.
			this.AppendXmlCore(builder);

			builder.WriteField("linked-card-directory", this.LinkedCardDirectory);
			builder.WriteField("linked-puk-directory", this.LinkedPukDirectory);
			builder.WriteField("email-method", this.EmailMethod);
			// The PIN mode is written as its enum name in upper case. For example, a member named
			// Abc becomes "ABC".
			builder.WriteField("pin-codes", this.PinCodes.ToString().ToUpperInvariant());
			// The binding element is always written. It is enabled whenever BindingLogin is not
			// null, even if empty, and the password is written only when non-empty.
			builder.BeginElementWithAttribute("binding", "enabled", this.BindingLogin != null);
			builder.WriteFieldMaybe("login", this.BindingLogin);
			if (!String.IsNullOrEmpty(this.BindingPassword))
			{
				builder.WriteFieldWithAttribute("password", "type", "password", this.BindingPassword);
			}
			builder.EndElement("binding");

			builder.EndElement(TypeName);
		}

		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);

		#endregion

	}


	/// <summary>Définit un annuaire d'utilisateurs</summary>
	public abstract class DirectoryBuilder<TBuilder> : DirectoryBuilder
		where TBuilder : DirectoryBuilder<TBuilder>
	{

		#region Fluent API...

		public TBuilder WithDescription(string desc)
		{
			this.Description = desc;
			return (TBuilder) this;
		}

		public TBuilder WithDnsAlias(string alias)
		{
			this.DnsAlias = alias;
			return (TBuilder) this;
		}

		/// <summary>
		/// Omitting the password clears any one set before.
		/// </summary>
		public TBuilder WithBinding(string login, string password = null)
		{
			this.BindingLogin = login;
			this.BindingPassword = password;
			return (TBuilder) this;
		}

		public TBuilder WithEmail(string method)
		{
			// The method must not be null, since it is upper-cased before storing.
			this.EmailMethod = method.ToUpperInvariant();
			return (TBuilder) this;
		}

		public TBuilder WithLinkedCardDirectory(string id)
		{
			this.LinkedCardDirectory = id;
			return (TBuilder) this;
		}

		public TBuilder WithLinkedPukDirectory(string id)
		{
			this.LinkedPukDirectory = id;
			return (TBuilder) this;
		}

		public TBuilder WithPinCodes(PinCodeMode mode)
		{
			this.PinCodes = mode;
			return (TBuilder) this;
		}

		#endregion

	}
}
