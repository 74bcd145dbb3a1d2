using System;
using System.Collections.Generic;

namespace Renvolia.Runtime
{
	/// <summary>Finds the types that derive from, or implement, <typeparamref name="T"/></summary>
	public interface ITypeFinder<T>
	{
		IEnumerable<Type> GetDerivedTypes();
	}

}
