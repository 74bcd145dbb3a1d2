namespace Renvolia.Watchdoc.Configuration
{
	using System;

	/// <summary>Placeholder (such as ":Login:") under which the value of this setting is indexed in a configuration template</summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class ConfigurationIndexerAttribute : Attribute
	{
		public ConfigurationIndexerAttribute(string key)
		{
			this.Key = key;
		}

		public string Key { get; }
	}
}
