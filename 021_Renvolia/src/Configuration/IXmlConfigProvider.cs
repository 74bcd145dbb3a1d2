namespace Renvolia.Configuration
{

	/// <summary>Gives access to a part of the XML configuration, located by an XPath</summary>
	public interface IXmlConfigProvider
	{
		/// <summary>Returns the path of subPath, relative to the root of the configuration</summary>
		string CombinePath(string subPath);
	}

}
