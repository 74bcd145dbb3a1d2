#pragma warning disable CS1591

namespace System.Runtime.CompilerServices
{

	using System;

	internal sealed partial class NullableAttribute
	{
		/// <summary>Nullability of each position of the annotated type.</summary>
		public readonly byte[] NullableFlags;
	}

	internal sealed partial class NullableContextAttribute
	{
		/// <summary>Default nullability of the annotated scope.</summary>
		public readonly byte Flag;
	}

	/// <summary>
	/// Reserved for init-only setters and records. .NET Framework 4.8 does not provide it.
	/// </summary>
	internal static class IsExternalInit
	{ }

	/// <summary>
	/// Marks a type that has required members. .NET Framework 4.8 does not provide it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
	internal sealed class RequiredMemberAttribute : Attribute
	{ }

	/// <summary>
	/// Gives a parameter the source text of another argument of the same call. .NET Framework 4.8 does not provide it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
	internal sealed class CallerArgumentExpressionAttribute : Attribute
	{
		public CallerArgumentExpressionAttribute(string parameterName) { this.ParameterName = parameterName; }

		public string ParameterName { get; }
	}

	/// <summary>
	/// Names a compiler feature that a consumer must understand. .NET Framework 4.8 does not provide it.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
	internal sealed class CompilerFeatureRequiredAttribute : Attribute
	{
		public CompilerFeatureRequiredAttribute(string featureName) { this.FeatureName = featureName; }

		public string FeatureName { get; }

		public bool IsOptional { get; init; }
	}

}

namespace System.Diagnostics.CodeAnalysis
{

	using System;

	/// <summary>
	/// Nullable analysis attributes that .NET Framework 4.8 does not provide, declared internally.
	/// </summary>
	[AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
	internal sealed class SetsRequiredMembersAttribute : Attribute
	{ }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property, Inherited = false)]
	internal sealed class AllowNullAttribute : Attribute
	{ }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property, Inherited = false)]
	internal sealed class DisallowNullAttribute : Attribute
	{ }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, Inherited = false)]
	internal sealed class MaybeNullAttribute : Attribute
	{ }

	/// <summary>Also valid on methods, since the files that import this namespace put [NotNull] on methods for their return value.</summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue | AttributeTargets.Method, Inherited = false)]
	internal sealed class NotNullAttribute : Attribute
	{ }

	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	internal sealed class MaybeNullWhenAttribute : Attribute
	{
		public MaybeNullWhenAttribute(bool returnValue) { this.ReturnValue = returnValue; }

		public bool ReturnValue { get; }
	}

	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	internal sealed class NotNullWhenAttribute : Attribute
	{
		public NotNullWhenAttribute(bool returnValue) { this.ReturnValue = returnValue; }

		public bool ReturnValue { get; }
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
	internal sealed class NotNullIfNotNullAttribute : Attribute
	{
		public NotNullIfNotNullAttribute(string parameterName) { this.ParameterName = parameterName; }

		public string ParameterName { get; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
	internal sealed class MemberNotNullAttribute : Attribute
	{
		public MemberNotNullAttribute(string member) { this.Members = new[] { member }; }
		public MemberNotNullAttribute(params string[] members) { this.Members = members; }

		public string[] Members { get; }
	}

	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class DoesNotReturnAttribute : Attribute
	{ }

}
#pragma warning restore CS1591
