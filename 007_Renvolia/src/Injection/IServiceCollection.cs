namespace Renvolia.Injection
{
	using System.Collections.Generic;

	/// <summary>List of the services that an application registers before its provider is built (see <see cref="ServiceCollection"/>)</summary>
	public interface IServiceCollection : IList<ServiceDescriptor>
	{
	}

}
