namespace Renvolia.Runtime
{
	using System;
	using System.Reflection;
	using System.Runtime.CompilerServices;

	/// <summary>Helpers about the runtime that runs the program</summary>
	public static class PlatformHelpers
	{

		/// <summary>Compiles the methods of the types ahead of their first call, so that the first request does not pay for the JIT</summary>
		public static void PreJit(params Type[] types)
		{
			const BindingFlags ALL = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			foreach (var type in types)
			{
				if (type == null || type.ContainsGenericParameters) continue;
				foreach (var method in type.GetMethods(ALL))
				{
					if (method.IsAbstract || method.ContainsGenericParameters) continue;
					try
					{
						RuntimeHelpers.PrepareMethod(method.MethodHandle);
					}
					catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is BadImageFormatException)
					{ // some methods (extern, dynamic) can't be prepared: they will be compiled on first call
					}
				}
			}
		}

	}
}
