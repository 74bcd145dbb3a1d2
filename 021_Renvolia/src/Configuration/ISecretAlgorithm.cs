namespace Renvolia.Configuration
{

	/// <summary>Algorithm that encrypts the secrets stored in the XML configuration</summary>
	public interface ISecretAlgorithm
	{
		/// <summary>Gets if the algorithm needs a key</summary>
		bool IsKeyBased { get; }

		/// <summary>Gets the name of the algorithm as it should appear in the configuration file</summary>
		string Type { get; }

		string Decrypt(string value);

		string Encrypt(string value);
	}

}
