/*
 * Holds the description of an authentication device on a Konica Minolta device and writes it back
 * as an XML fragment. The values are either passed in directly or read from the first
 * AuthenticationDevice entry of an XML result. A value whose Product is null or empty counts as
 * empty.
 */
namespace Renvolia.WES.KonicaMinolta
{
	using System;
	using System.Text;
	using System.Xml;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;

	public readonly struct KmAuthenticationDevice
	{
		public readonly bool Installed;
		public readonly string Product;
		public readonly string Manufacturer;
		public readonly string SerialNum;
		public readonly string FwVersion;

		public KmAuthenticationDevice(bool installed, string product, string manufacturer, string serialNum, string fwVersion)
		{
			this.Installed = installed;
			this.Product = product;
			this.Manufacturer = manufacturer;
			this.SerialNum = serialNum;
			this.FwVersion = fwVersion;
		}

		public KmAuthenticationDevice(XmlNode result)
		{
			var nodes = result.SelectNodes("AuthenticationDeviceList/AuthenticationDevice");
			if (nodes == null)
			{
				this.Installed = false;
				this.Product = string.Empty;
				this.Manufacturer = string.Empty;
				this.SerialNum = string.Empty;
				this.FwVersion = string.Empty;
				return;
			}

			// XmlNodeList's indexer returns null instead of throwing when the list is empty, so a
			// result with no device entry ends here.
			var node = nodes[0];
			if (node == null)
			{
				this.Installed = false;
				this.Product = string.Empty;
				this.Manufacturer = string.Empty;
				this.SerialNum = string.Empty;
				this.FwVersion = string.Empty;
				return;
			}

			// Installed is true only when the tag reads 2. A missing tag defaults to 1, which
			// gives false.
			int installed = KTL.GetTagInt(node, "Installed", 1);

			this.Installed = installed == 2;
			this.Product = KTL.GetTag(node, "Product", string.Empty);
			this.Manufacturer = KTL.GetTag(node, "Manufacturer", string.Empty);
			this.SerialNum = KTL.GetTag(node, "SerialNum", string.Empty);
			this.FwVersion = KTL.GetTag(node, "FwVersion", string.Empty);
		}

		/// <summary>
		/// The default struct leaves Product null, so Empty.IsEmpty is true.
		/// </summary>
		public static readonly KmAuthenticationDevice Empty = new KmAuthenticationDevice();

		public bool IsEmpty
		{
			get
			{
				return String.IsNullOrEmpty(this.Product);
			}
		}

		internal void SerializeTo(StringBuilder sb)
		{
			// Installed is never written, and an empty value still produces the element, with no
			// children.
			if (this.IsEmpty)
			{
				sb.Append("<AuthenticationDevice></AuthenticationDevice>");
			}
			else
			{
				sb.Append("<AuthenticationDevice><Product>").AppendXmlEncoded(this.Product)
					.Append("</Product><Manufacturer>").Append(this.Manufacturer)
					.Append("</Manufacturer><SerialNum>").Append(this.SerialNum)
					.Append("</SerialNum><FwVersion>").Append(this.FwVersion)
					.Append("</FwVersion></AuthenticationDevice>");
			}
		}

	}

}
