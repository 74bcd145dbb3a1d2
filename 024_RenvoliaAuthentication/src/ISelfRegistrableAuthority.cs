using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Authentication
{
	/// <summary>Authority where users register their own cards</summary>
	public interface ISelfRegistrableAuthority
	{
		/// <summary>Links a card to a user; an expiration left to its default never expires</summary>
		void AddSelfRegistrationEntry(UserDirectory directory, string cardId, string aliasUser, string aliasPassword = null, string aliasCode = null, string queueId = null, DateTime expiration = default, bool renewDate = false, bool checkRequested = false);

		bool RemoveSelfRegistrationEntry(UserDirectory directory, string cardId);

		void UpdateSelfRegistrationEntryLostFlag(UserDirectory directory, string cardId, bool lost);

		void UpdateSelfRegistrationEntryLockedFlag(UserDirectory directory, string cardId, bool locked);

		/// <summary>Cards registered by a user</summary>
		List<JsonObject> ListSelfRegistrationEntries(UserDirectory directory, string user, string domain = null);

		bool HasSelfRegistrationEntry(UserDirectory directory, string user, string domain);
	}
}
