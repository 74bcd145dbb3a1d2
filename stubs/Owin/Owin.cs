// Stand-in for the OWIN interfaces (Owin, Owin.Builder and Owin.Types), which no package serves for this
// target: only the members that DspOwinApplication calls. The builder chains the middleware types that
// are registered with Use, each one constructed with the next one and its own arguments.
using System;
using System.Collections.Generic;

namespace Owin
{
	public interface IAppBuilder
	{
		/// <summary>Registers a middleware type, constructed as (next, args...)</summary>
		IAppBuilder Use(object middleware, params object[] args);

		/// <summary>Builds the pipeline, and returns its entry point as <paramref name="returnType"/></summary>
		object Build(Type returnType);
	}
}

namespace Owin.Builder
{
	public class AppBuilder : IAppBuilder
	{
		private readonly List<(Type Type, object[] Args)> m_middlewares = new List<(Type, object[])>();

		public IAppBuilder Use(object middleware, params object[] args)
		{
			var type = middleware as Type ?? throw new NotSupportedException("Only middleware types are supported");
			m_middlewares.Add((type, args ?? Array.Empty<object>()));
			return this;
		}

		public object Build(Type returnType)
		{
			object next = null;
			for (int i = m_middlewares.Count - 1; i >= 0; i--)
			{
				var (type, args) = m_middlewares[i];
				var ctorArgs = new object[args.Length + 1];
				ctorArgs[0] = next;
				Array.Copy(args, 0, ctorArgs, 1, args.Length);
				next = Activator.CreateInstance(type, ctorArgs);
			}
			if (next != null && !returnType.IsInstanceOfType(next)) throw new InvalidCastException("The pipeline does not start with a " + returnType.Name);
			return next;
		}
	}
}

namespace Owin.Types
{
	/// <summary>Request keys of an OWIN environment</summary>
	public struct OwinRequest
	{
		public OwinRequest(IDictionary<string, object> environment)
		{
			this.Environment = environment;
		}

		public IDictionary<string, object> Environment { get; }
	}

	/// <summary>Response keys of an OWIN environment</summary>
	public struct OwinResponse
	{
		public OwinResponse(IDictionary<string, object> environment)
		{
			this.Environment = environment;
		}

		public IDictionary<string, object> Environment { get; }
	}
}
