namespace Renvolia.Injection
{

	/// <summary>Creates the scopes of the scoped services</summary>
	public interface IServiceScopeFactory
	{
		IServiceScope CreateScope();
	}

}
