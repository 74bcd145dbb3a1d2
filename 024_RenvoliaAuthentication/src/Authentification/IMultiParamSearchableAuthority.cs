using System.Collections.Generic;
using Renvolia.Authentication;

namespace Renvolia.Authentification
{
	/// <summary>Authority that searches users by login, full name and e-mail at once</summary>
	public interface IMultiParamSearchableAuthority
	{
		List<UserInfo> SearchUser(UserDirectory directory, string value, SearchAttributes searchAttributes);
	}
}
