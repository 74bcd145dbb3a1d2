using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Renvolia.Serialization
{
	/// <summary>Reflection helpers of the serializers: type names, default values and compiled accessors</summary>
	public static class TypeHelper
	{

		/// <summary>Name of a type as written in C#, e.g. "Dictionary&lt;String, List&lt;Int32&gt;&gt;" or "Byte[]"</summary>
		public static string GetFriendlyName(this Type type)
		{
			if (type == null) return "<null>";
			if (type.IsArray) return GetFriendlyName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
			var nullable = Nullable.GetUnderlyingType(type);
			if (nullable != null) return GetFriendlyName(nullable) + "?";
			if (!type.IsGenericType) return type.Name;
			var name = type.Name;
			int p = name.IndexOf('`');
			if (p > 0) name = name.Substring(0, p);
			return name + "<" + string.Join(", ", type.GetGenericArguments().Select(t => t.IsGenericParameter ? t.Name : GetFriendlyName(t))) + ">";
		}

		/// <summary>Value of a variable of this type that was never set: null, or zero for a value type</summary>
		public static object GetDefaultValue(Type type)
		{
			return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
		}

		/// <summary>Value that the caller gets when it leaves out the argument of the parameter</summary>
		public static object GetDefaultValue(ParameterInfo parameter)
		{
			return parameter.HasDefaultValue ? parameter.DefaultValue : GetDefaultValue(parameter.ParameterType);
		}

		public static bool CanAssignNull(Type type)
		{
			return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
		}

		/// <summary>Returns true if type is a closed form of the generic definition, e.g. List&lt;int&gt; of List&lt;&gt;</summary>
		public static bool IsGenericInstanceOf(Type type, Type genericDefinition)
		{
			return type.IsGenericType && type.GetGenericTypeDefinition() == genericDefinition;
		}

		/// <summary>Returns true if type can be instantiated and implements the interface</summary>
		public static bool IsConcreteImplementationOfInterface(Type type, Type interfaceType)
		{
			return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && interfaceType.IsAssignableFrom(type);
		}

		/// <summary>Text of a dictionary key: invariant culture for numbers and dates</summary>
		public static string ConvertKeyToString(object key)
		{
			switch (key)
			{
				case null: return null;
				case string s: return s;
				case bool b: return b ? "true" : "false";
				case DateTime d: return d.ToString("o", CultureInfo.InvariantCulture);
				case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
				default: return key.ToString();
			}
		}

		/// <summary>Compiles a call to the parameterless constructor of the type</summary>
		public static Func<object> CompileGenerator(Type type)
		{
			var body = type.IsValueType ? (Expression) Expression.New(type) : Expression.New(type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) ?? throw new InvalidOperationException($"Type {GetFriendlyName(type)} has no parameterless constructor"));
			return Expression.Lambda<Func<object>>(Expression.Convert(body, typeof(object))).Compile();
		}

		public static Func<object, object> CompileGetter(FieldInfo field)
		{
			var instance = Expression.Parameter(typeof(object), "instance");
			var body = Expression.Field(Expression.Convert(instance, field.DeclaringType), field);
			return Expression.Lambda<Func<object, object>>(Expression.Convert(body, typeof(object)), instance).Compile();
		}

		public static Action<object, object> CompileSetter(FieldInfo field)
		{
			var instance = Expression.Parameter(typeof(object), "instance");
			var value = Expression.Parameter(typeof(object), "value");
			var body = Expression.Assign(Expression.Field(Expression.Convert(instance, field.DeclaringType), field), Expression.Convert(value, field.FieldType));
			return Expression.Lambda<Action<object, object>>(body, instance, value).Compile();
		}

		public static Func<T, object> CompileGetter<T>(PropertyInfo property)
		{
			var instance = Expression.Parameter(typeof(T), "instance");
			var target = property.DeclaringType == typeof(T) ? (Expression) instance : Expression.Convert(instance, property.DeclaringType);
			return Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(target, property), typeof(object)), instance).Compile();
		}

	}
}
