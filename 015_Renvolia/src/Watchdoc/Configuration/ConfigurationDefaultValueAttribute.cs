namespace Renvolia.Watchdoc.Configuration
{
	using System;

	/// <summary>Value that the configuration holds for this setting when the file leaves it out</summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class ConfigurationDefaultValueAttribute : Attribute
	{
		public ConfigurationDefaultValueAttribute(string value)
		{
			this.Value = value;
		}

		public string Value { get; }
	}
}
