namespace Renvolia.Serialization
{
	using System;
	using System.Collections.Generic;

	/// <summary>Lists the properties of an instance as (name, value) pairs, for a type known at run time</summary>
	public interface IPropertiesIndexer
	{
		IEnumerable<KeyValuePair<string, object>> GetValues(object value);
	}

	/// <summary>Lists the properties of an instance of <typeparamref name="T"/> as (name, value) pairs</summary>
	public interface IPropertiesIndexer<in T>
	{
		IEnumerable<KeyValuePair<string, object>> GetValues(T instance);

		void Each(T instance, Action<string, object> action);

		void Each<TState>(T instance, TState state, Action<TState, string, object> action);
	}
}
