using System;

namespace Renvolia.Payment.Pmv
{
	/// <summary>Marks a setting that only tests and debugging turn on or off</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class TestFlagAttribute : Attribute
	{
	}
}
