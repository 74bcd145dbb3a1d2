using System;

namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>Marks a DSP action with the kind of web endpoint it is</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class DSPWebAttribute : Attribute
	{
		public DSPWebAttribute(DSPWebMode mode)
		{
			this.Mode = mode;
		}

		public DSPWebMode Mode { get; }
	}
}
