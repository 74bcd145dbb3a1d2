namespace Renvolia.WES.KonicaMinolta
{
	using System.Text;
	using System.Xml;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.WES.KonicaMinolta.OpenAPI;

	/// <summary>Application registered on a KM OpenAPI device (ApplicationRegistration element)</summary>
	public sealed class KmApplicationInfo
	{
		/// <summary>Name of the application</summary>
		public string Name { get; set; }

		/// <summary>Number given to the application by the device</summary>
		public int AppNum { get; set; }

		/// <summary>ID of the application</summary>
		public string AppId { get; set; }

		/// <summary>Node of the application</summary>
		public string Node { get; set; }

		/// <summary>Function version of the application</summary>
		public KmFunctionVersion Version { get; set; }

		public KmApplicationInfo()
		{ }

		public KmApplicationInfo(string name, int appNum, KmFunctionVersion version)
		{
			this.Name = name;
			this.AppNum = appNum;
			this.Version = version;
		}

		/// <summary>Reads the application from an ApplicationRegistration element</summary>
		public void LoadFromXml(XmlNode node)
		{
			this.Name = KTL.GetTag(node, "Name", null);
			this.AppNum = KTL.GetTagInt(node, "No", 0);
			this.AppId = KTL.GetTag(node, "ID", null);
			this.Node = KTL.GetTag(node, "Node", null);
			this.Version = new KmFunctionVersion(KTL.SelectSingleNode(node, "FunctionVersion"));
		}

		/// <summary>Writes the application as an ApplicationRegistration element</summary>
		public void SerializeToXml(StringBuilder sb)
		{
			sb.Append("<ApplicationRegistration>");
			sb.Append("<No>").Append(this.AppNum).Append("</No>");
			sb.Append("<Name>").AppendXmlEncoded(this.Name).Append("</Name>");
			sb.Append("<ID>").AppendXmlEncoded(this.AppId).Append("</ID>");
			sb.Append("<Node>").AppendXmlEncoded(this.Node).Append("</Node>");
			this.Version.SerializeToXml(sb);
			sb.Append("</ApplicationRegistration>");
		}
	}
}
