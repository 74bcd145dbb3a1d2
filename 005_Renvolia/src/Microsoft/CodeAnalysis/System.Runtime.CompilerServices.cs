#pragma warning disable CS1591
#pragma warning disable CS0169
#pragma warning disable CS0414

namespace Microsoft.CodeAnalysis
{
	using System;

	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Struct, Inherited = false)]
	internal sealed class EmbeddedAttribute : Attribute
	{ }

}

namespace System.Runtime.CompilerServices
{

	using System;

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
	internal sealed partial class NullableAttribute : Attribute
	{
		/// <summary>
		/// Wraps the single flag in a one-element array, so both constructors leave NullableFlags
		/// in the same array shape.
		/// </summary>
		public NullableAttribute(byte Flag) { this.NullableFlags = new byte[] { Flag }; }
		/// <summary>
		/// Keeps the caller's array reference as given.
		/// </summary>
		public NullableAttribute(byte[] Flags) { this.NullableFlags = Flags; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
	internal sealed partial class NullableContextAttribute : Attribute
	{
		public NullableContextAttribute(byte Flag) { this.Flag = Flag; }
	}

}
#pragma warning restore CS0169
#pragma warning restore CS0414
#pragma warning restore CS1591
