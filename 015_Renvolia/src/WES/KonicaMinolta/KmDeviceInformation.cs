namespace Renvolia.WES.KonicaMinolta
{
	using System.Xml;
	using Renvolia.Tools;

	/// <summary>Device information returned by ExtGetDeviceInfo</summary>
	public sealed class KmDeviceInformation
	{
		/// <summary>User authentication mode of the device (4: relay server authentication)</summary>
		public int UserAuthenticationMode { get; }

		public KmDeviceInformation(XmlNode result)
		{
			this.UserAuthenticationMode = KTL.GetTagInt(result, ".//UserAuthenticationMode", 0);
		}
	}
}
