/*
 * Describes whether stored passwords are encrypted and with which algorithm, and writes both as
 * fields of a 'password-encryption' element, the algorithm by its enum name.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public class PasswordEncryptionSectionBuilder : IConfigurationBuilder
	{
		/// <summary>The XML tag that defines the 'Password Encryption' section</summary>
		public const string TypeName = "password-encryption";

		#region IConfigurationBuilder

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		#endregion

		public bool Enabled { get; set; }

		public PasswordEncryptionAlgorithm Algorithm { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("enabled", this.Enabled);
			builder.WriteField("algorithm", this.Algorithm.ToString());
			builder.EndElement(TypeName);
		}

		/// <summary>
		/// Sets both values together; Enable(false) also resets Algorithm to aes unless another
		/// algorithm is passed.
		/// </summary>
		public PasswordEncryptionSectionBuilder Enable(bool enabled = true, PasswordEncryptionAlgorithm algorithm = PasswordEncryptionAlgorithm.aes)
		{
			this.Enabled = enabled;
			this.Algorithm = algorithm;
			return this;
		}

	}
}
