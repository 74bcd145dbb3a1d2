namespace Renvolia.Configuration
{
	using System.Xml;

	/// <summary>Reads and writes the encrypted values (passwords, keys) of the XML configuration</summary>
	public interface IXmlSecureConfigReader
	{
		/// <summary>Decrypted text of node, or defaultValue if node is null</summary>
		string GetEncryptedString(XmlNode node, string defaultValue, ISecretAlgorithm algorithm = null);

		/// <summary>Stores value in node, encrypted by cryptor or by the current algorithm</summary>
		void SetEncryptedString(XmlNode node, string value, ISecretAlgorithm cryptor = null);
	}

}
