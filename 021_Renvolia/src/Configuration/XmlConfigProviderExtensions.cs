/*
 * Resolves a path through the provider, then fetches the node from the global Config store,
 * creating it when asked; only Config.Provider itself is accepted.
 */
namespace Renvolia.Configuration
{
	using System;

	public static class XmlConfigProviderExtensions
	{

		public static ConfigNode GetConfigNode(this IXmlConfigProvider provider, string path, bool createIfMissing = false)
		{
			if (!ReferenceEquals(provider, Config.Provider)) throw new NotSupportedException("TODO: GetConfigNode with custom IXmlConfigProvider");

			path = provider.CombinePath(path);
			return createIfMissing ? Config.GetOrCreateConfigNode(path) : Config.GetConfigNode(path);
		}
	}


}
