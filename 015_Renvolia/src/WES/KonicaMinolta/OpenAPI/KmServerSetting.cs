using System.Text;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	/// <summary>Serveur OpenAPI (adresse, port, SSL, timeout) que l'application d'une device KM appelle</summary>
	/// <remarks>La valeur par défaut est <see cref="Empty"/></remarks>
	public readonly struct KmServerSetting
	{
		/// <summary>Aucun serveur défini</summary>
		public static readonly KmServerSetting Empty = default;

		public readonly string Address;

		public readonly int Port;

		public readonly bool SslEnabled;

		/// <summary>Timeout en secondes</summary>
		public readonly int Timeout;

		public KmServerSetting(string address, int port, bool sslEnabled, int timeout)
		{
			this.Address = address;
			this.Port = port;
			this.SslEnabled = sslEnabled;
			this.Timeout = timeout;
		}

		/// <summary>Retourne true si aucun serveur n'est défini</summary>
		public bool IsEmpty => string.IsNullOrEmpty(this.Address);

		/// <summary>Ecrit le serveur dans un noeud tagName, sous la forme attendue par OpenAPI</summary>
		public void SerializeTo(StringBuilder sb, string tagName)
		{
			sb.Append('<').Append(tagName).Append('>');
			KmOpenApiHelper.AppendField(sb, "Address", this.Address);
			KmOpenApiHelper.AppendField(sb, "PortNo", this.Port);
			sb.Append("<SslSetting>");
			KmOpenApiHelper.AppendField(sb, "Enable", this.SslEnabled);
			sb.Append("</SslSetting>");
			KmOpenApiHelper.AppendField(sb, "TimeOut", this.Timeout);
			sb.Append("</").Append(tagName).Append('>');
		}

		/// <summary>Ecrit un noeud tagName vide, pour un serveur non défini</summary>
		public static void SerializeEmptyTo(StringBuilder sb, string tagName)
		{
			sb.Append('<').Append(tagName).Append("/>");
		}
	}
}
