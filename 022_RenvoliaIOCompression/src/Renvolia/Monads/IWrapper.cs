namespace Renvolia.Monads
{

	/// <summary>Wraps an inner value (a stream, a file) into an outer one that reads or writes through it, as the stream filters do</summary>
	/// <typeparam name="TInner">Type of the wrapped value</typeparam>
	/// <typeparam name="TOuter">Type of the value handed back</typeparam>
	public interface IWrapper<in TInner, out TOuter>
	{
		/// <summary>Wraps <paramref name="inner"/>; disposing the result disposes the inner value, unless the wrapper says otherwise</summary>
		TOuter Use(TInner inner);
	}

}
