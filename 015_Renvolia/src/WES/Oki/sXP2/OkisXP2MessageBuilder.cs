using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Soap;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.WES.Oki.sXP2
{
	/// <summary>
	/// Each static method returns a new SoapMessageBuilder holding exactly one request, in the same
	/// schema namespace as every other request here. The methods keep no state, so a builder is
	/// never shared between calls. Nothing is sent from this class.
	/// </summary>
	public class OkisXP2MessageBuilder
	{
		#region CONSTANTE
		/// <summary>
		/// CreateLocalUser does not use this value. It has no password parameter, so it gives each
		/// local user it creates a new random password.
		/// </summary>
		public const string DEFAULT_PASSWORD = "defaultPassword";
		#endregion

		#region LoginRequest
		/// <summary>
		/// Send by the client to the server for login
		/// <para>Envelopped in Soap message</para>
		/// </summary>
		/// <param name="login">The login</param>
		/// <param name="password">The password</param>
		/// <returns></returns>
		public static SoapMessageBuilder Login(string login, string password)
		{
			Contract.NotNull(login, "login");
			Contract.NotNull(password, "password");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("loginRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.BeginElement("userId")
						.WriteField("userName", login)
						.WriteField("userType", "Local")
					.EndElement("userId")
					.WriteField("password", password)
				.EndElement("loginRequest");
			return soap;
		}
		#endregion

		#region Lock Configuration
		/// <summary>
		/// Sets a lock settings.
		/// <para>Soap 1.0/1.1/1.2 is available with setLockSettingsRequest.Please refer to the proper WSDLs for details.</para>
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="name"></param>
		/// <param name="url"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		public static SoapMessageBuilder SetScreenLockSettings(string sessionId, string name, string url, int timeout)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(name, "name");
			Contract.NotNull(url, "url");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("setScreenLockSettingsRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("lockScreen", "WebBrowser")
					.BeginElement("webBrowserSettings")
						.WriteField("name", name)
						.WriteField("url", url)
						.WriteField("timeout", timeout)
					.EndElement("webBrowserSettings")
				.EndElement("setScreenLockSettingsRequest");
			return soap;
		}

		/// <summary>
		/// This reuses setScreenLockSettingsRequest with lockScreen set to "LoginScreen" and no
		/// webBrowserSettings block. There is no separate remove request.
		/// </summary>
		public static SoapMessageBuilder RemoveScreenLockSettings(string sessionId)
		{
			Contract.NotNull(sessionId, "sessionId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("setScreenLockSettingsRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("lockScreen", "LoginScreen")
				.EndElement("setScreenLockSettingsRequest");
			return soap;
		}

		public static SoapMessageBuilder GetScreenLockSettings(string sessionId)
		{
			Contract.NotNull(sessionId, "sessionId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("getScreenLockSettingsRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
				.EndElement("getScreenLockSettingsRequest");
			return soap;
		}

		/// <summary>
		/// Builds the request to unlock the panel for the given subject for the given timeout. It
		/// pairs with LockPanelScreen, which takes the same subject.
		/// </summary>
		public static SoapMessageBuilder UnlockPanelScreen(string sessionId, string subjectId, int timeout)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(subjectId, "subjectId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("unlockPanelScreenRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("subjectId", subjectId)
					.WriteField("timeout", timeout)
				.EndElement("unlockPanelScreenRequest");
			return soap;
		}

		public static SoapMessageBuilder LockPanelScreen(string sessionId, string subjectId)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(subjectId, "subjectId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("lockPanelScreenRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("subjectId", subjectId)
				.EndElement("lockPanelScreenRequest");
			return soap;
		}
		#endregion

		#region Distribution Notification
		/// <summary>
		/// Subscribes a notification of distribution service
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="eventName"></param>
		/// <param name="url"></param>
		/// <param name="iso8601Duration"></param>
		/// <returns></returns>
		public static SoapMessageBuilder SubscribeNotification(string sessionId, OkisXP2EventName eventName, string url, string iso8601Duration)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(url, "url");
			Contract.NotNull(iso8601Duration, "iso8601Duration");
			
			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("subscribeNotificationRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("destination", url)
					.WriteField("expires", iso8601Duration)
					.WriteField("eventName", eventName.ToString())
				.EndElement("subscribeNotificationRequest");
			return soap;
		}

		/// <summary>
		/// Renews an existing subscription on the fly
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="subscriptionId"></param>
		/// <param name="iso8601Duration"></param>
		/// <returns></returns>
		public static SoapMessageBuilder RenewSubscription(string sessionId, Guid subscriptionId, string iso8601Duration)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(iso8601Duration, "iso8601Duration");
			
			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("renewSubscriptionRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("subscriptionId", string.Format("urn:uuid:{0}", subscriptionId))
					.WriteField("expires", iso8601Duration)
				.EndElement("renewSubscriptionRequest");
			return soap;
		}

		/// <summary>
		/// Returns the status of subscription 
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="subscriptionId"></param>
		/// <returns></returns>
		public static SoapMessageBuilder GetSubscriptionStatus(string sessionId, Guid subscriptionId)
		{
			Contract.NotNull(sessionId, "sessionId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("getSubscriptionStatusRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("subscriptionId", string.Format("urn:uuid:{0}", subscriptionId))
				.EndElement("getSubscriptionStatusRequest");
			return soap;
		}

		/// <summary>
		/// Unsubscribes an han the notifications explicitly
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="subscriptionId"></param>
		/// <returns></returns>
		public static SoapMessageBuilder UnsubscribeNotification(string sessionId, Guid subscriptionId)
		{
			Contract.NotNull(sessionId, "sessionId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("unsubscribeNotificationRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("subscriptionId", string.Format("urn:uuid:{0}", subscriptionId))
				.EndElement("unsubscribeNotificationRequest");
			return soap;
		}
		#endregion

		#region Role
		/// <summary>
		/// Creates a new role
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="roleName"></param>
		/// <param name="permissionName"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static SoapMessageBuilder CreateRole(string sessionId, string roleName, string permissionName, sXP2PermissionValue value)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(roleName, "roleName");
			Contract.NotNull(permissionName, "permissionName");
			
			// Only one permission can be attached when the role is created. Further permissions go
			// through AddPermission.
			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("createRoleRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("roleName", roleName)
					.BeginElement("permissionList")
						.BeginElement("permissions")
							.WriteField("permissionName", permissionName)
							.WriteField("value", (int) value)
						.EndElement("permissions")
					.EndElement("permissionList")
				.EndElement("createRoleRequest");
			return soap;
		}

		/// <summary>
		/// Returns informations about all roles of the sXP-2 system. This function sends
		/// all roles known to the system. Therefore you can retrieve all roles and access
		/// permissions and compare the result with the own roles to create. Complex application
		/// logic must be done by the client.
		/// <para>With SOAP 1.0/1.1, getRoleInfoListRequest is useful to retrieve all information. 
		/// Please refer to the proper WSDLs for details.</para>
		/// </summary>
		/// <param name="sessionId"></param>
		/// <returns>Returns a list of roles informations</returns>
		public static SoapMessageBuilder GetRoleInfoList(string sessionId)
		{
			Contract.NotNull(sessionId, "sessionId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("getRoleInfoListRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
				.EndElement("getRoleInfoListRequest");
			return soap;
		}

		/// <summary>
		/// Removes a permission from a role. Note: sXP-2 can only remove a permission if the role
		/// has only one permission
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="roleName"></param>
		/// <param name="permissionName"></param>
		/// <returns></returns>
		public static SoapMessageBuilder RemovePermission(string sessionId, string roleName, string permissionName)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(roleName, "roleName");
			Contract.NotNull(permissionName, "permissionName");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("removePermissionRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("roleName", roleName)
					.WriteField("permissionName", permissionName)
				.EndElement("removePermissionRequest");
			return soap;
		}

		/// <summary>
		/// Adds a permission to a role
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="roleName"></param>
		/// <param name="permissionName"></param>
		/// <returns></returns>
		public static SoapMessageBuilder AddPermission(string sessionId, string roleName, string permissionName)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(roleName, "roleName");
			Contract.NotNull(permissionName, "permissionName");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("addPermissionRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("roleName", roleName)
					.WriteField("permissionName", permissionName)
				.EndElement("addPermissionRequest");
			return soap;
		}

		/// <summary>
		/// Deletes a role from database if permitted
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="roleName"></param>
		/// <returns></returns>
		public static SoapMessageBuilder DeleteRole(string sessionId, string roleName)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(roleName, "roleName");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("deleteRoleRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("roleName", roleName)
				.EndElement("deleteRoleRequest");
			return soap;
		}
		#endregion

		#region User
		/// <summary>
		/// Creates a local user
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="userName"></param>
		/// <param name="displayName"></param>
		/// <param name="email"></param>
		/// <param name="language"></param>
		/// <param name="pin"></param>
		/// <param name="cardId"></param>
		/// <param name="roles">Contains the roles to assign to user</param>
		/// <param name="groups">Contains the groups to assign to user</param>
		/// <returns></returns>
		public static SoapMessageBuilder CreateLocalUser(string sessionId, string userName, string displayName, string email, string language, string pin, string cardId, List<string> roles, List<string> groups)
		{
			// Only sessionId and userName are checked here. Every other argument may be null; a
			// null or empty optional value is then left out of the message.
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(userName, "userName");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			// This chain leaves userAttribute and createLocalUserRequest open. The role and group
			// lists below are written inside userAttribute, roles before groups, and both elements
			// are closed at the end. A new early return would leave the body unbalanced.
			soap.Body
				.OpenElement("createLocalUserRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.BeginElement("userAttribute")
						.WriteField("userName", userName)
						.WriteField("password", Guid.NewGuid().ToString("N"))
						.BeginElement("personalInfo")
							.WriteFieldWhen(!string.IsNullOrEmpty(displayName), "displayName", displayName)
							.WriteFieldWhen(!string.IsNullOrEmpty(email), "emailAddress", email)
							.WriteFieldWhen(!string.IsNullOrEmpty(language), "language", language)
							.WriteFieldWhen(!string.IsNullOrEmpty(pin), "pin", pin)
							.WriteFieldWhen(!string.IsNullOrEmpty(cardId), "cardId", cardId)
						.EndElement("personalInfo");
			if (roles != null)
			{
				soap.Body
					.BeginElement("roleNameList");
				//Add Default role & Selected Roles
				soap.Body
					.WriteField("elements", ".DefaultRole");
				foreach (string role in roles)
				{
					soap.Body
						.WriteField("elements", role);
				}
				soap.Body
					.EndElement("roleNameList");
			}
			// A null group list omits groupNameList. An empty list writes an empty groupNameList
			// element.
			if (groups != null)
			{
				soap.Body
					.BeginElement("groupNameList");
				foreach (string group in groups)
				{
					soap.Body
						.WriteField("elements", group);
				}
				soap.Body
					.EndElement("groupNameList");
			}
			soap.Body
					.EndElement("userAttribute")
				.EndElement("createLocalUserRequest");
			return soap;
		}

		/// <summary>
		/// Sets the account information of a user
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="accountName"></param>
		/// <param name="accountType"></param>
		/// <param name="userType"></param>
		/// <param name="quota"></param>
		/// <param name="balance"></param>
		/// <param name="restriction"></param>
		/// <returns></returns>
		public static SoapMessageBuilder SetAccountInfos(string sessionId, string accountName, string accountType
			, string userType = null, string quota = null, string balance = null, string restriction = null)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(accountName, "accountName");
			Contract.NotNull(accountType, "accountType");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			// userType belongs inside accountId, while quota, balance and restriction sit beside
			// it. All are optional strings sent verbatim and are omitted when null or empty.
			soap.Body
				.OpenElement("setAccountInfoRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.BeginElement("accountId")
						.WriteField("accountName", accountName)
						.WriteField("accountType", accountType)
						.WriteFieldWhen(!string.IsNullOrEmpty(userType), "userType", userType)
					.EndElement("accountId")
					.WriteFieldWhen(!string.IsNullOrEmpty(quota), "quota", quota)
					.WriteFieldWhen(!string.IsNullOrEmpty(balance), "balance", balance)
					.WriteFieldWhen(!string.IsNullOrEmpty(restriction), "restriction", restriction)
				.EndElement("setAccountInfoRequest");
			return soap;
		}

		/// <summary>
		/// Assigns a user an do the system for a authorized the userType access path
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="userName"></param>
		/// <returns></returns>
		public static SoapMessageBuilder SetLoggedInUser(string sessionId, string userName)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(userName, "userName");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("setLoggedInUserRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.BeginElement("userId")
						.WriteField("userName", userName)
						.WriteField("userType", "Local")
					.EndElement("userId")
					.WriteField("accessPath", "Panel")
					.WriteField("sessionId", sessionId)
				.EndElement("setLoggedInUserRequest");
			return soap;
		}

		/// <summary>
		/// Performs a logout of the user, which is either a local or LDAP user. Each user can logout
		/// through a dedicated access role. Hence this function is mandatory to have an effect.
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="subjectId"></param>
		/// <returns></returns>
		public static SoapMessageBuilder SetLoggedOutUser(string sessionId, string subjectId)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(subjectId, "subjectId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("setLoggedOutUserRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("subjectId", subjectId)
				.EndElement("setLoggedOutUserRequest");
			return soap;
		}

		/// <summary>
		/// Gets all relevant user informations for a local user stored in the database
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="userName"></param>
		/// <returns></returns>
		public static SoapMessageBuilder GetUserInfo(string sessionId, string userName)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(userName, "userName");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("getUserInfoRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.BeginElement("userId")
						.WriteField("userName", userName)
						.WriteField("userType", "Local")
					.EndElement("userId")
				.EndElement("getUserInfoRequest");
			return soap;
		}

		/// <summary>
		/// Adds a user do one or many roles
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="userName"></param>
		/// <param name="roles"></param>
		/// <returns></returns>
		public static SoapMessageBuilder AddUserToRoles(string sessionId, string userName, List<string> roles)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(userName, "userName");
			Contract.NotNull(roles, "roles");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("addUserToRolesRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.BeginElement("userId")
						.WriteField("userName", userName)
						.WriteField("userType", "Local")
					.EndElement("userId")
					.BeginElement("roleNameList");
			// An empty list still writes an empty roleNameList element. Names are sent in list
			// order, without de-duplication.
			foreach (string role in roles)
			{
				soap.Body
					.WriteField("elements", role);
			}
			soap.Body
					.EndElement("roleNameList")
				.EndElement("addUserToRolesRequest");
			return soap;
		}

		/// <summary>
		/// Removes user from roles. Roles can only be removed, if at least one role will remain assigned to the user after removal
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="userName"></param>
		/// <param name="roles"></param>
		/// <returns></returns>
		public static SoapMessageBuilder RemoveUserFromRoles(string sessionId, string userName, List<string> roles)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(userName, "userName");
			Contract.NotNull(roles, "roles");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("removeUserFromRolesRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.BeginElement("userId")
						.WriteField("userName", userName)
						.WriteField("userType", "Local")
					.EndElement("userId")
					.BeginElement("roleNameList");
			// As in AddUserToRoles, an empty list writes an empty roleNameList element. The
			// remaining-role rule in the summary is left to the device.
			foreach (string role in roles)
			{
				soap.Body
					.WriteField("elements", role);
			}
			soap.Body
					.EndElement("roleNameList")
				.EndElement("removeUserFromRolesRequest");
			return soap;
		}

		/// <summary>
		/// Deletes a user from persistent database
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="userName"></param>
		/// <returns></returns>
		public static SoapMessageBuilder DeleteLocalUser(string sessionId, string userName)
		{
			Contract.NotNull(sessionId, "sessionId");
			Contract.NotNull(userName, "userName");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("deleteLocalUserRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("userName", userName)
				.EndElement("deleteLocalUserRequest");
			return soap;
		}
		#endregion

		#region Log
		/// <summary>
		/// Builds a workflow log query. fromIndex and count are strings sent verbatim, and are left
		/// out when null or empty.
		/// </summary>
		public static SoapMessageBuilder GetWorkflowLog(string sessionId, string fromIndex, string count, Filters filters)
		{
			Contract.NotNull(sessionId, "sessionId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("getWorkflowLogsRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteFieldWhen(!string.IsNullOrEmpty(fromIndex), "fromIndex", fromIndex)
					.WriteFieldWhen(!string.IsNullOrEmpty(count), "count", count);
			// A null filters object omits the filters element. A non-null one with every property
			// empty still writes an empty filters element.
			if (filters != null)
			{
				soap.Body
					.BeginElement("filters")
						.WriteFieldWhen(!string.IsNullOrEmpty(filters.FromDate), "fromDate", filters.FromDate)
						.WriteFieldWhen(!string.IsNullOrEmpty(filters.ToDate), "toDate", filters.ToDate)
						.WriteFieldWhen(!string.IsNullOrEmpty(filters.UserName), "userName", filters.UserName)
						.WriteFieldWhen(!string.IsNullOrEmpty(filters.UserType), "userType", filters.UserType)
						.WriteFieldWhen(!string.IsNullOrEmpty(filters.AccountName), "accountName", filters.AccountName)
						.WriteFieldWhen(!string.IsNullOrEmpty(filters.ScenarioName), "scenarioName", filters.ScenarioName)
						.WriteFieldWhen(!string.IsNullOrEmpty(filters.ProcessName), "processName", filters.ProcessName);
					soap.Body
				.EndElement("filters");
			}
			soap.Body
				.EndElement("getWorkflowLogsRequest");
			return soap;
		}

		/// <summary>
		/// Builds a request for workflow logs positioned relative to one workflow id. The flags and
		/// count are passed through unchanged.
		/// </summary>
		public static SoapMessageBuilder GetWorkflowLogsById(string sessionId, string id, bool include, bool older, int? count)
		{
			Contract.NotNull(sessionId, "sessionId");

			SoapMessageBuilder soap = new SoapMessageBuilder();
			soap.Body
				.OpenElement("getWorkflowLogsByIdRequest").WriteAttribute("xmlns", "http://www.okiprintingsolutions.com/sXP2/schemas/v1/OutputManagement").EndAttributes()
					.WriteField("sessionId", sessionId)
					.WriteField("workflowId", id)
					.WriteFieldWhen(count.HasValue, "count", count.GetValueOrDefault())
					.WriteField("include", include)
					.WriteField("older", older)
				.EndElement("getWorkflowLogsByIdRequest");
			return soap;
		}
		#endregion
	}
}
