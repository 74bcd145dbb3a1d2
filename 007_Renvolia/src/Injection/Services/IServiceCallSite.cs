using System;
using System.Linq.Expressions;

namespace Renvolia.Injection.Services
{

	/// <summary>Produces the instance of a service, either by its handler or by the expression that the provider compiles</summary>
	internal interface IServiceCallSite
	{
		Func<ServiceProvider, object?> Handler { get; }

		/// <summary>Replaces the handler by a faster one, once the service is used often enough</summary>
		void Optimize();

		/// <summary>Expression that produces the instance, given the expression of the provider</summary>
		Expression ToExpression(Expression builder);
	}

}
