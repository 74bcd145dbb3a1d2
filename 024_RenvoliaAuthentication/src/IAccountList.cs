using System.Collections.Generic;

namespace Renvolia.Authentication
{
	/// <summary>List of account names that is also its own enumerator</summary>
	public interface IAccountList : IList<string>, IEnumerator<string>
	{
	}
}
