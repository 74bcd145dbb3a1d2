namespace Renvolia.Web.Templating.Razor
{
	using System;
	using System.Dynamic;
	using System.Reflection;
	using System.Runtime.CompilerServices;

	/// <summary>Wraps the instances of anonymous types (internal to the assembly that created them) so that the compiled templates can read their properties through "dynamic"</summary>
	public static class AnonymousTypeDynamicHelper
	{
		/// <summary>Returns a dynamic wrapper for an instance of an anonymous type, or the object itself</summary>
		public static object WrapObject(object value)
		{
			if (value == null || !IsAnonymousType(value.GetType())) return value;
			return new AnonymousObject(value);
		}

		private static bool IsAnonymousType(Type type)
		{
			return type.IsGenericType
				&& type.Name.Contains("AnonymousType")
				&& type.IsDefined(typeof(CompilerGeneratedAttribute), false);
		}

		private sealed class AnonymousObject : DynamicObject
		{
			private readonly object m_value;

			public AnonymousObject(object value)
			{
				m_value = value;
			}

			public override bool TryGetMember(GetMemberBinder binder, out object result)
			{
				var property = m_value.GetType().GetProperty(binder.Name, BindingFlags.Public | BindingFlags.Instance | (binder.IgnoreCase ? BindingFlags.IgnoreCase : 0));
				if (property == null)
				{
					result = null;
					return false;
				}
				// nested anonymous objects are wrapped too
				result = WrapObject(property.GetValue(m_value));
				return true;
			}

			public override string ToString() => m_value.ToString();
		}
	}

}
