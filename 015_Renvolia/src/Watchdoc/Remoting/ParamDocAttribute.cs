namespace Renvolia.Watchdoc.Remoting
{
	using System;

	/// <summary>Documents a parameter of a remoted method</summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class ParamDocAttribute : Attribute
	{

		public ParamDocAttribute(string description, string defaultValue)
		{
			this.Description = description;
			this.DefaultValue = defaultValue;
		}

		public string Description { get; }

		/// <summary>Value used when the parameter is omitted, or null if it is required</summary>
		public string DefaultValue { get; }

	}

}
