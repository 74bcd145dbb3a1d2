namespace Renvolia.Integration
{
	/// <summary>Handler of the state changes of a <see cref="CircuitBreaker"/></summary>
	public delegate void CircuitBreakerEventHandler(object sender, CircuitBreakerEventArgs e);
}
