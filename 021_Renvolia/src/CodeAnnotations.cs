// Code annotations read by static analysis tools; they change nothing at run time.
// They stand in the global namespace: the files that use them without importing JetBrains.Annotations have no other import in common,
// and a type of the global namespace gives way to a namespace's own usings (which may import JetBrains.Annotations and Renvolia together)
// while it wins over a file's top-level usings, so no file finds two of them.

using System;

/// <summary>The value is never null.</summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
internal sealed class NotNullAttribute : Attribute
{ }

/// <summary>The value may be null.</summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
internal sealed class CanBeNullAttribute : Attribute
{ }

/// <summary>The items of the collection, or the result of the task, are never null.</summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
internal sealed class ItemNotNullAttribute : Attribute
{ }

/// <summary>The items of the collection, or the result of the task, may be null.</summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
internal sealed class ItemCanBeNullAttribute : Attribute
{ }

/// <summary>The method returns null if, and only if, its argument is null.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.ReturnValue, AllowMultiple = false)]
internal sealed class CanBeNullToNullAttribute : Attribute
{ }

/// <summary>The method throws when this argument is null.</summary>
[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
internal sealed class AssertNotNullAttribute : Attribute
{ }

/// <summary>The argument was checked for null by the caller or by the method itself.</summary>
[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
internal sealed class ValidatedNotNullAttribute : Attribute
{ }

/// <summary>The type or member is used outside this code, and is kept even when nothing here uses it.</summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
internal sealed class PublicAPIAttribute : Attribute
{ }

/// <summary>The method changes no visible state.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
internal sealed class PureAttribute : Attribute
{ }

/// <summary>The return value of the method must be used.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false)]
internal sealed class MustUseReturnValueAttribute : Attribute
{ }

/// <summary>The object created or returned must be disposed by the caller.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Parameter, AllowMultiple = false)]
internal sealed class MustDisposeResourceAttribute : Attribute
{ }

/// <summary>How the outputs of the method follow from its inputs, such as "null => null; notnull => notnull" or "value:null => halt".</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = true)]
internal sealed class ContractAnnotationAttribute : Attribute
{

	public ContractAnnotationAttribute(string contract)
	{
		this.Contract = contract;
	}

	public string Contract { get; }

}
