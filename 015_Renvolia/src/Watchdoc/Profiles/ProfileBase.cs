namespace Renvolia.Watchdoc.Profiles
{
	using System;
	using System.Diagnostics;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;

	/// <summary>
	/// Profil de droits d'accès (avec rappel du template de profile)
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(m_id) + "}, Template={" + nameof(m_templateId) + "}, XPath={" + nameof(m_config) + ".XPath}")]
	public abstract class ProfileBase
	{
		protected string m_id;
		protected string m_guid;
		protected string m_templateId;
		protected ConfigNode m_config;

		protected ProfileManager Manager { get; }

		/// <summary>
		/// Only the id and manager are set here. m_config and m_templateId must be filled by
		/// derived code before Name, TemplateId or Refresh are used.
		/// </summary>
		protected ProfileBase(ProfileManager manager, string id)
		{
			Contract.NotNull(manager);
			Contract.NotNullOrEmpty(id);
			KTL.CheckIsValidXmlId(id);

			this.m_id = id;
			this.Manager = manager;
		}

		/// <summary>
		/// Charger les informations de config spécifiques à ce profile
		/// </summary>
		protected virtual void LoadInfos()
		{
			this.Refresh();
		}

		/// <summary>
		/// (Re)Charge les valeurs par défaut dans les paramètres de ce profil (après changement dans le ConfigProfiles)
		/// </summary>
		protected virtual void Refresh()
		{
			// The template id is read only the first time. A later Refresh keeps it even if
			// template-id changed in the config, while the GUID is reread every time.
			if (m_templateId == null) m_templateId = m_config.GetString("template-id", null);
			m_guid = m_config.GetString("@item-guid", null);
		}

		/// <summary>Access the ID of this profile</summary>
		public string Id => m_id;

		/// <summary>
		/// Falls back to the id when profile-name is absent.
		/// </summary>
		public virtual string Name => m_config.GetString("profile-name", m_id);

		public virtual string Description => m_config.GetString("profile-desc", string.Empty);

		/// <summary>
		/// Accès à l'ID du profile modèle utilisé
		/// </summary>
		public string TemplateId => m_templateId;

		/// <summary>Access the configuration values of this profile</summary>
		public ConfigNode ConfigNode => m_config;

		[Obsolete("REFACTOR ME!")]
		public string XPath => m_config.XPath;

		#region Format...

		public override string ToString()
		{
			return "Profile[" + m_id + "]:" + Name;
		}

		#endregion
	}
}
