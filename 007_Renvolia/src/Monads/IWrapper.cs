namespace Renvolia.Monads
{

	/// <summary>Wraps an inner object (ex: a stream) inside an outer object that uses it (ex: a compressing stream, a text reader)</summary>
	/// <typeparam name="TInner">Type of the wrapped object</typeparam>
	/// <typeparam name="TOuter">Type of the wrapper</typeparam>
	public interface IWrapper<in TInner, out TOuter>
	{
		/// <summary>Returns a new wrapper around <paramref name="inner"/></summary>
		TOuter Wrap(TInner inner);
	}

}
