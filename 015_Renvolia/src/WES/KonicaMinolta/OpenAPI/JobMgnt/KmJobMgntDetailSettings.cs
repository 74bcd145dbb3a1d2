using System;
using System.Text;

using Renvolia.Diagnostics.Contracts;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.JobMgnt
{
	/// <summary>Définit les paramètres de configuration de l'application de gestion de jobs KM OpenAPI</summary>
	public class KmJobMgntDetailSettings : IKmDetailSettings
	{
		/// <summary>Version de la fonction de Job Management utilisée par la device</summary>
		protected KmFunctionVersion m_jobMgntVersion;

		/// <summary>Définit le serveur principal utilisé par l'application</summary>
		public KmServerSetting PrimaryServer;

		/// <summary>Définit le serveur secondaire utilisé par l'application (peux être <see cref="KmServerSetting.IsEmpty"/> si non défini)</summary>
		public KmServerSetting SecondaryServer;

		/// <summary>Crée une instance de la classe</summary>
		/// <param name="version">Version de l'application de gestion de jobs installée sur la machine</param>
		public KmJobMgntDetailSettings(KmFunctionVersion version)
		{
			// Only the job-management version type is accepted; any other type throws.
			if (version.Type != KmApplicationType.JobManagement)
				throw new ArgumentException("Invalid function version type", "version");

			m_jobMgntVersion = version;
		}

		#region IKmDetailSettings Members ...

		/// <summary>Retourne <see cref="KmApplicationType.JobManagement"/> pour indiquer de quelle type d'applicaiton il s'agit</summary>
		public KmApplicationType Type { get { return KmApplicationType.JobManagement; } }

		#endregion

		/// <summary>Sérialise la configuration dans un document XML</summary>
		/// <param name="sb">Buffer de sortie pour le XML généré</param>
		public void SerializeToXml(StringBuilder sb)
		{
			if (sb == null) throw new ArgumentNullException("sb");
			if (this.PrimaryServer.IsEmpty) throw new InvalidOperationException("PrimaryServer property was not specified");

			sb.Append("<JobLog>");

			// Protocol OpenAPI servers
			sb.Append("<OpenAPIProtocolSetting>");
			PrimaryServer.SerializeTo(sb, "PrimarySetting");
			// An empty secondary server is simply left out; there is no forced empty element here.
			if (!SecondaryServer.IsEmpty)
				SecondaryServer.SerializeTo(sb, "SecondarySetting");
			sb.Append("</OpenAPIProtocolSetting>");

			// Functionnalités
			sb.Append("<NearFullSetting>");
			// Enable is sent with the value 2.
			KmOpenApiHelper.AppendField(sb, "Enable", 2);
			sb.Append("</NearFullSetting>");

			sb.Append("</JobLog>");
		}
	}
}
