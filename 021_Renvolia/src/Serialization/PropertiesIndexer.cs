/*
 * Turns an object into a sequence of name/value pairs, either from the entries of a string-keyed
 * dictionary or from the public properties of its type, read through getters compiled once per
 * type. PropertiesIndexer<T> picks one of these two strategies for T in a static singleton. The
 * non-generic static PropertiesIndexer class reaches that singleton for a runtime type by
 * reflection and keeps it in a per-type cache. On top of this, callers can enumerate the pairs,
 * visit them with a callback, copy them into a Dictionary, or merge them into an existing
 * dictionary. A null instance produces no pairs in every entry point.
 */
namespace Renvolia.Serialization
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;

	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Runtime;

	/// <summary>
	/// Base of the two strategies; the single instance for each closed T is created by the static
	/// field initializer and shared by every caller using that T.
	/// </summary>
	public abstract class PropertiesIndexer<T> : IPropertiesIndexer<T>, IPropertiesIndexer
	{
		/// <summary>
		/// Built when the type is initialized; if CreateSingleton throws (T is string), the type
		/// cannot be initialized and every access to Instance fails.
		/// </summary>
		public static readonly PropertiesIndexer<T> Instance = CreateSingleton();

		/// <summary>
		/// Found by name and invoked through reflection in PropertiesIndexer.CreateIndexer, so
		/// renaming it or making it non-public or non-static breaks that lookup.
		/// </summary>
		public static IPropertiesIndexer Create()
		{ // used by Reflection to recreate the singleton.
			return Instance;
		}

		/// <summary>
		/// The checks run in order: string is rejected first, then any T assignable to
		/// IDictionary&lt;string, object&gt; or IDictionary&lt;string, string&gt; reads dictionary
		/// entries, and every other T falls back to public properties; for example
		/// Dictionary&lt;string, int&gt; matches neither dictionary check and is indexed by its own
		/// properties.
		/// </summary>
		private static PropertiesIndexer<T> CreateSingleton()
		{
			if (typeof(T) == typeof(string))
			{ // a string cannot be indexed !
				throw new InvalidOperationException("Values of type " + typeof(T).Name + " cannot be indexed");
			}
			if (typeof(IDictionary<string, object>).IsAssignableFrom(typeof(T)))
			{ // we can cast to that directly
				return new DictionaryIndexer<T>();
			}
			if (typeof(IDictionary<string, string>).IsAssignableFrom(typeof(T)))
			{ // <string, string> dictionary
				return new DictionaryIndexer<T>();
			}
			return new ReflectionPropertiesIndexer<T>();
		}

		/// <summary>
		/// Entry point for the non-generic helpers, which call it with the indexer of the value's
		/// runtime type, so the cast below matches there.
		/// </summary>
		IEnumerable<KeyValuePair<string, object>> IPropertiesIndexer.GetValues(object value)
		{
			if (value == null) return Enumerable.Empty<KeyValuePair<string, object>>();
			// Throws InvalidCastException when value is not a T.
			var x = (T)value;
			return GetValues(x);
		}

		public abstract IEnumerable<KeyValuePair<string, object>> GetValues(T instance);

		public abstract void Each(T instance, Action<string, object> action);

		public abstract void Each<TState>(T instance, TState state, Action<TState, string, object> action);
	}

	/// <summary>
	/// Reads the public properties of T; getters are compiled once in the constructor and reused
	/// for every instance.
	/// </summary>
	internal sealed class ReflectionPropertiesIndexer<T> : PropertiesIndexer<T>
	{
		private readonly PropertyInfo[] m_properties;
		/// <summary>
		/// Parallel to m_properties: entry i holds the name of property i and its compiled getter.
		/// </summary>
		private readonly KeyValuePair<string, Func<T, object>>[] m_getters;

		internal ReflectionPropertiesIndexer()
		{
			// GetProperties() with no arguments returns public instance and static properties,
			// inherited ones included.
			m_properties = typeof(T).GetProperties();
			m_getters = m_properties.Select(prop => new KeyValuePair<string, Func<T, object>>(prop.Name, TypeHelper.CompileGetter<T>(prop))).ToArray();
		}

		/// <summary>
		/// Lazy iterator: each getter runs only when its pair is reached, so values reflect the
		/// instance at that moment and a throwing getter throws during enumeration.
		/// </summary>
		public override IEnumerable<KeyValuePair<string, object>> GetValues(T instance)
		{
			if (instance != null)
			{
				foreach (var getter in m_getters)
				{
					yield return new KeyValuePair<string, object>(getter.Key, getter.Value(instance));
				}
			}
		}

		public override void Each(T instance, Action<string, object> action)
		{
			Contract.NotNull(action, nameof(action));
			if (instance != null)
			{
				foreach (var getter in m_getters)
				{
					action(getter.Key, getter.Value(instance));
				}
			}
		}

		public override void Each<TState>(T instance, TState state, Action<TState, string, object> action)
		{
			Contract.NotNull(action, nameof(action));
			if (instance != null)
			{
				foreach (var getter in m_getters)
				{
					action(state, getter.Key, getter.Value(instance));
				}
			}
		}

		/// <summary>
		/// Builds and compiles a delegate that, for one instance, calls action once per property in
		/// m_properties order, passing the property name as a constant and the value read through
		/// the property's get method and passed through BoxToObject; the callback is fixed at
		/// compile time, so the returned delegate can be reused for many instances.
		/// </summary>
		public Action<T> CompileMapper(Expression<Action<string, object>> action)
		{
			Contract.NotNull(action, nameof(action));

			var prmInstance = Expression.Parameter(typeof(T), "instance");
			var lambdas = Expression.Block(
				m_properties.Select(property =>
					Expression.Invoke(action, Expression.Constant(property.Name), Expression.Call(prmInstance, property.GetGetMethod()).BoxToObject())
				)
			);

			return Expression.Lambda<Action<T>>(lambdas, prmInstance).Compile();
		}

	}

	/// <summary>
	/// Handles a T implementing IDictionary&lt;string, object&gt; or IDictionary&lt;string,
	/// string&gt;; pairs come in whatever order that dictionary enumerates.
	/// </summary>
	internal sealed class DictionaryIndexer<T> : PropertiesIndexer<T>
	{

		public override IEnumerable<KeyValuePair<string, object>> GetValues(T value)
		{
			if (value == null) return Enumerable.Empty<KeyValuePair<string, object>>();
			// Returns the dictionary itself, not a copy, so callers see later changes to it.
			if (value is IDictionary<string, object> os) return os;
			// String values are wrapped as object one by one while enumeration proceeds.
			if (value is IDictionary<string, string> ss) return Enumerate(ss);

			throw new NotSupportedException("Cannot enumerate this type of dictionarires");
		}

		private static IEnumerable<KeyValuePair<string, object>> Enumerate(IDictionary<string, string> values)
		{ // not very efficient...
			foreach (var kv in values)
			{
				yield return new KeyValuePair<string, object>(kv.Key, kv.Value);
			}
		}

		/// <summary>
		/// Concrete Dictionary types are tested first so foreach binds to their own enumerators;
		/// the final cast holds for every T chosen by CreateSingleton, since IDictionary&lt;string,
		/// object&gt; extends ICollection&lt;KeyValuePair&lt;string, object&gt;&gt;.
		/// </summary>
		public override void Each(T instance, Action<string, object> action)
		{
			if (instance != null)
			{
				if (instance is Dictionary<string, object> dicoStringObj)
				{ // fast path!
					foreach (var kv in dicoStringObj)
					{
						action(kv.Key, kv.Value);
					}
				}
				else if (instance is Dictionary<string, string> dicoStringStr)
				{ // fast path!
					foreach (var kv in dicoStringStr)
					{
						action(kv.Key, kv.Value);
					}
				}
				else if (instance is ICollection<KeyValuePair<string, string>> collStringStr)
				{
					foreach (var kv in collStringStr)
					{
						action(kv.Key, kv.Value);
					}
				}
				else
				{ // generic fallback
					foreach (var kv in (ICollection<KeyValuePair<string, object>>) instance)
					{
						action(kv.Key, kv.Value);
					}
				}
			}
		}

		/// <summary>
		/// Same dispatch as Each, with state passed to every call so the callback need not capture
		/// it.
		/// </summary>
		public override void Each<TState>(T instance, TState state, Action<TState, string, object> action)
		{
			if (instance != null)
			{
				if (instance is Dictionary<string, object> dicoStringObj)
				{ // fast path!
					foreach (var kv in dicoStringObj)
					{
						action(state, kv.Key, kv.Value);
					}
				}
				else if (instance is Dictionary<string, string> dicoStringStr)
				{ // fast path!
					foreach (var kv in dicoStringStr)
					{
						action(state, kv.Key, kv.Value);
					}
				}
				else if (instance is ICollection<KeyValuePair<string, string>> collStringStr)
				{
					foreach (var kv in collStringStr)
					{
						action(state, kv.Key, kv.Value);
					}
				}
				else
				{ // generic fallback
					foreach (var kv in (ICollection<KeyValuePair<string, object>>) instance)
					{
						action(state, kv.Key, kv.Value);
					}
				}
			}
		}

	}

	/// <summary>
	/// Non-generic front door: resolves the indexer from the instance's runtime type, whereas the
	/// generic overloads further down use the compile-time T.
	/// </summary>
	public static class PropertiesIndexer
	{

		/// <summary>
		/// One indexer per Type, built on first request by CreateIndexer and reused afterwards.
		/// </summary>
		private static readonly QuasiImmutableCache<Type, IPropertiesIndexer> s_indexer = new QuasiImmutableCache<Type, IPropertiesIndexer>(CreateIndexer, TypeEqualityComparer.Default);

		private static IPropertiesIndexer GetIndexer(Type type)
		{
			Contract.Debug.Requires(type != null);
			return s_indexer.GetOrAdd(type);
		}

		/// <summary>
		/// Closes PropertiesIndexer&lt;&gt; over the given type and calls its static Create through
		/// reflection, which runs that type's singleton initialization; DummySettingsType serves
		/// only to name Create with nameof.
		/// </summary>
		private static IPropertiesIndexer CreateIndexer(Type type)
		{
			// resoudre le serializer par reflection
			var tNS = typeof(PropertiesIndexer<>).MakeGenericType(type);

			var method = tNS.GetMethod(nameof(PropertiesIndexer<DummySettingsType>.Create), BindingFlags.Public | BindingFlags.Static);
			if (method == null) throw ThrowHelper.InvalidOperationException("Failed to get a valid handle to PropertyIndexer<{0}>.Create()", TypeHelper.GetFriendlyName(type));

			var instance = (IPropertiesIndexer)method.Invoke(null, null);
			if (instance == null) throw ThrowHelper.InvalidOperationException("Failed to get a valid PropertyIndexer for type '{0}'", TypeHelper.GetFriendlyName(type));
			return instance;
		}

		private static Dictionary<string, object> ToDictionary(IEnumerable<KeyValuePair<string, object>> values, IEqualityComparer<string> comparer)
		{
			// Keys default to ordinal, case-sensitive comparison; with a comparer such as
			// StringComparer.OrdinalIgnoreCase, names "Id" and "ID" collapse into one entry.
			var d = new Dictionary<string, object>(comparer ?? StringComparer.Ordinal);
			if (values != null)
			{
				foreach (var kv in values)
				{
					// Indexer assignment rather than Add, so a repeated key keeps its last value
					// instead of throwing.
					d[kv.Key] = kv.Value;
				}
			}
			return d;
		}

		#region Non-Generic Values...

		/// <summary>
		/// Uses the runtime type: an object of a derived class passed as a base reference yields
		/// the derived class's properties, unlike GetValues&lt;T&gt;.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, object>> GetValues(object instance)
		{
			return instance == null ? Enumerable.Empty<KeyValuePair<string, object>>() : GetIndexer(instance.GetType()).GetValues(instance);
		}

		public static Dictionary<string, object> ToDictionary(object instance, IEqualityComparer<string> comparer = null)
		{
			return ToDictionary(instance == null ? null : GetIndexer(instance.GetType()).GetValues(instance), comparer);
		}

		/// <summary>
		/// Walks GetValues of the runtime type's indexer rather than calling the indexer's Each
		/// overloads.
		/// </summary>
		public static void Each(object instance, Action<string, object> action)
		{
			Contract.NotNull(action, nameof(action));
			if (instance != null)
			{
				var indexer = GetIndexer(instance.GetType());
				foreach (var kv in indexer.GetValues(instance))
				{
					action(kv.Key, kv.Value);
				}
			}
		}

		public static void Each<TState>(object instance, TState state, Action<TState, string, object> action)
		{
			Contract.NotNull(action, nameof(action));
			if (instance != null)
			{
				var indexer = GetIndexer(instance.GetType());
				foreach (var kv in indexer.GetValues(instance))
				{
					action(state, kv.Key, kv.Value);
				}
			}
		}

		//note: it is a bit strange to have "dictionary.Merge(key=>value)", but there is no better name than "Collect()" wich does not work for that...
		public static void Merge(IDictionary<string, object> source, object instance)
		{
			if (source == null) throw ThrowHelper.ArgumentNullException(nameof(source));
			if (instance != null)
			{
				// Existing keys are overwritten: source {a:1} with an instance having a=2 and b=3
				// ends as {a:2, b:3}; the dictionary travels as state, so the lambda captures
				// nothing.
				Each(instance, source, (s, key, value) => { s[key] = value; });
			}
		}

		public static void FillMissing(IDictionary<string, object> source, object instance)
		{
			if (source == null) throw ThrowHelper.ArgumentNullException(nameof(source));
			if (instance != null)
			{
				// Only absent keys are added: with the same inputs as Merge, source ends as {a:1,
				// b:3}.
				Each(instance, source, (s, key, value) => { if (!s.ContainsKey(key)) s[key] = value; });
			}
		}

		#endregion

		#region Generic Methods...

		/// <summary>
		/// Uses PropertiesIndexer&lt;T&gt;.Instance directly, with no cache lookup; with T = Base
		/// and an object of a class derived from Base, the reflection strategy reads only Base's
		/// public properties.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, object>> GetValues<T>(T instance)
			where T : class
		{
			return instance == null ? Enumerable.Empty<KeyValuePair<string, object>>() : PropertiesIndexer<T>.Instance.GetValues(instance);
		}

		public static Dictionary<string, object> ToDictionary<T>(T instance, IEqualityComparer<string> comparer = null)
			where T : class
		{
			return ToDictionary(instance == null ? null : PropertiesIndexer<T>.Instance.GetValues(instance), comparer);
		}

		public static void Each<T>(T instance, Action<string, object> action)
			where T : class
		{
			Contract.NotNull(action, nameof(action));
			if (instance != null)
			{
				PropertiesIndexer<T>.Instance.Each(instance, action);
			}
		}

		public static void Each<T, TState>(T instance, TState state, Action<TState, string, object> action)
			where T : class
		{
			Contract.NotNull(action, nameof(action));
			if (instance != null)
			{
				PropertiesIndexer<T>.Instance.Each(instance, state, action);
			}
		}
		#endregion

	}

}
