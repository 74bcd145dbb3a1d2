using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Renvolia.Web.Mvc;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Web.Hosting;
using Renvolia.Web;
using Renvolia.Web.Soap;
using Renvolia.Web.Templating.Henri;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformSoapManagerController : MvcController
	{
		#region User Action methods...

		#region Add below your Actions...

		/// <summary>
		/// Every action below follows the same pattern. The timestamp is taken before the command
		/// is sent, the command runs through the session's device with the request cancellation
		/// token, and the outcome is rendered either as a small HTML page or as raw XML.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> GetUserList()
		{
			//****************************************************************************************************
			//  This is a Sample for GetUserList command.
			//****************************************************************************************************
			//  This command is used to retrieve the list of user on WES database.
			//  Copy and adapt source code from GetUserList or GetGroupUserList commands in order to list all users contained on a device.
			//  You should consider the size of the list : if it is big you will need multiple send/receive to retrieve all users.
			//  It is also important to notes that this requests actuall returns only the first 5000 users on the device.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			// The template holds three placeholders, and each one must match a property name in
			// the model built below.
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// The lambda receives a value t from SendSoapCommand and passes it as the first
			// argument of every device command in this file.
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetUserList(t), this.Cancellation);
			// Both checks are required: a result that has not failed but carries no answer is
			// still shown as Failed.
			if (result.HasResult && !result.HasFailed)
			{
				// The success and failure models differ only in StatusResult; both must keep the
				// same property names for the template to fill.
				model = new
				{
					CommandName = "GetUserList",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetUserList",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			// The model is an anonymous object, so the template placeholders are matched against
			// property names; renaming a property leaves its placeholder without a value.
			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> GetUserInfo()
		{
			//****************************************************************************************************
			//  This is a Sample for GetUserInfo command.
			//****************************************************************************************************
			//  This command returns settings of logged user.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetUserInfo(t), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "GetUserInfo",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetUserInfo",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> GetGroupList()
		{
			//****************************************************************************************************
			//  This is a Sample for GetGroupList command.
			//****************************************************************************************************
			//  This command is used to retrieve the list of group on WES database.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetGroupList(t), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "GetGroupList",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetGroupList",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> GetGroup()
		{
			//****************************************************************************************************
			//  This is a Sample for GetGroup command.
			//****************************************************************************************************
			//  This command is used to retrieve informations for one group on WES database.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// When GroupName is absent, "Administrator" is used, so the page reports a result even
			// without a query string.
			string groupName = Request.Params.AsString("GroupName", "Administrator");
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetGroup(t, groupName), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "GetGroup",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetGroup",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> GetGroupUserList()
		{
			//****************************************************************************************************
			//  This is a Sample for GetGroupUserList command.
			//****************************************************************************************************
			//  This command is used to retrieve the list of user belonging to one or more group(s) on WES database.
			//  Use the GetGroupList command to obtain existing group list.
			//  You have to specify at least on group as an argument.
			//  If several groups are provided (with; separator) the response will include merged list of all users assigned to one of the group.
			//  This command does not support full list response (equivalent to GetUserList with an empty user list).
			//  This command is limited to the first 5000 users assigned to the group list.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// Several groups can be given in one GroupName value separated by ';'. When the
			// parameter is absent, only "Administrator" is queried.
			string groupName = Request.Params.AsString("GroupName", "Administrator");
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetGroupUserList(t, groupName), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "GetGroupUserList",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetGroupUserList",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> GetAllQuota()
		{
			//****************************************************************************************************
			//  This is a Sample for GetAllQuota command.
			//****************************************************************************************************
			//  This command returns the list of quota settings for all user or for one specific user.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			string userId = Request.Params["userId"];
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetAllQuota(t), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "GetAllQuota",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetAllQuota",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> SetAllQuota()
		{
			//****************************************************************************************************
			//  This is a Sample for SetAllQuota command.
			//****************************************************************************************************
			//  This command sets the quota settings for a specific user.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// The user name is taken from the request unchanged.
			string userName = Request.Params["userName"];
			// The second argument is sent as null.
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SetAllQuota(t, userName, null), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "SetAllQuota",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "SetAllQuota",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> GetQuotaManagementSetting()
		{
			//****************************************************************************************************
			//  This is a Sample for GetQuotaManagementSetting command.
			//****************************************************************************************************
			//  This command returns the general settings of the quota management feature.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetQuotaManagementSetting(t), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "GetQuotaManagementSetting",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetQuotaManagementSetting",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> GetRole()
		{
			//****************************************************************************************************
			//  This is a Sample for GetRole command.
			//****************************************************************************************************
			//  This command returns the current caller's roles assigned (Caller by default) .
			//  This command returns the privilege settings of a specific role, or the user's current role.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// When RoleName is absent, "Administrator" is queried instead.
			string roleName = Request.Params.AsString("RoleName", "Administrator");
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetRole(t, roleName), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "GetRole",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetRole",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> SetRole()
		{
			//****************************************************************************************************
			//  This is a Sample for SetRole command.
			//****************************************************************************************************
			//  This command is used to set a new privilege list to the specified existing role.
			//  On OpenPlatform v2.0, the caller has to be assigned with Administrator role.
			//  System role cannot be modified nor deleted.
			//  The response returns an error if the specified role do not exists.
			//  Different roles cannot share the same role name.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// Id 2 and the name "SampleRole" are fixed. The existing comment says the call fails
			// when no role with that identity exists, so CreateRole has to succeed first.
			var roleSetting = new RoleSetting()
			{
				Id = 2,
				Name = "SampleRole",
				Privileges = new System.Collections.Generic.List<Tuple<RolePermissionNames, bool>>
				{
					Tuple.Create(RolePermissionNames.CopyJob, false),
					Tuple.Create(RolePermissionNames.PrintJob, true),
					Tuple.Create(RolePermissionNames.SendEmail, true)
				}
			};

			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SetRole(t, roleSetting), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "SetRole",
					CommandDate = commandDate,
					StatusResult = "Succeed"
				};
			}
			else
			{
				model = new
				{
					CommandName = "SetRole",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> CreateRole()
		{
			//****************************************************************************************************
			//  This is a Sample for CreateRole command.
			//****************************************************************************************************
			//  This command is used to create a new role.
			//  On OpenPlatform v2.0, the caller needs to be assigned the Administrator role to run this command.
			//  This method returns new created role data, including new created role ID when succeeded.
			//  If you attempt to create a new role with a name that is already used by existing existing roles, the response throws an error.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// Id is left unset because the device assigns the identifier of the new role. A second
			// call fails while "SampleRole" already exists on the device.
			var roleSetting = new RoleSetting()
			{
				Name = "SampleRole",
				Privileges = new List<Tuple<RolePermissionNames, bool>>
				{
					Tuple.Create(RolePermissionNames.CopyJob, false),
					Tuple.Create(RolePermissionNames.PrintJob, true),
					Tuple.Create(RolePermissionNames.SendEmail, true)
				}
			};

			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.CreateRole(t, roleSetting), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "CreateRole",
					CommandDate = commandDate,
					StatusResult = "Succeed"
				};
			}
			else
			{
				model = new
				{
					CommandName = "CreateRole",
					CommandDate = commandDate,
					StatusResult = "Failed"
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> DeleteRole()
		{
			//****************************************************************************************************
			//  This is a Sample for DeleteRole command.
			//****************************************************************************************************
			//  This command is used to delete an existing role.
			//  On OpenPlatform v2.0, the caller has to be assigned with Administrator role.
			//  This command won't remove role that contains one or more members assigned.
			//  System role cannot be deleted.
			//  The response return an error if the specified role name do not exists.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// Unlike GetRole, no fallback name is given here, so the role to delete must come from
			// the request.
			string roleName = Request.Params.AsString("RoleName");
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.DeleteRole(t, roleName), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "DeleteRole",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "DeleteRole",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> GetRoleNames()
		{
			//****************************************************************************************************
			//  This is a Sample for GetRoleNames command.
			//****************************************************************************************************
			//  This command is used to retrieve the list of role names on the device.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetRoleNames(t), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "GetRoleNames",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "GetRoleNames",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> ExportRoleInfoFile()
		{
			//****************************************************************************************************
			//  This is a Sample for ExportRoleInfoFile command.
			//****************************************************************************************************
			//  This command is used to export role information from the device.
			//  On OpenPlatform v2.0, the caller has to be assigned with Administrator role on the device to run this command.
			//When succeeded, this method returns XML file content as string.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.ExportRoleInfoFile(t), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				// The textarea placeholder is appended only on success, because only the success
				// model carries RoleFileContent; adding it in the failure branch would leave a
				// placeholder with no value in the model.
				henriFormat += "<textarea>{{=RoleFileContent}}</textarea>";
				// The role file is read from section 1 of the multipart answer. A non-multipart
				// answer still counts as success here, but the page then shows "<unknown>" instead
				// of file content.
				string content = result.IsMultipartMessage ? result.MultipartMessage.GetSectionText(result.MultipartMessage.GetSectionContentId(1)) : "<unknown>";
				model = new
				{
					CommandName = "ExportRoleInfoFile",
					CommandDate = commandDate,
					StatusResult = "Succeed",
					RoleFileContent = content,
				};
			}
			else
			{
				model = new
				{
					CommandName = "ExportRoleInfoFile",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}

		[HttpGet]
		public async Task<DspResult> ImportRoleInfoFile()
		{
			//****************************************************************************************************
			//  This is a Sample for ImportRoleInfoFile command.
			//****************************************************************************************************
			//  This command is used to import role information to the device.
			//  On OpenPlatform v2.0, the caller has to be assigned with Administrator role on the device to run this command.
			string commandDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
			string henriFormat = "<h1>Result for {{=CommandName}} Request ({{=CommandDate}})</h1>" +
								"<h2>{{=StatusResult}}</h2>";
			object model = null;
			// The upload name is the uppercased product name followed by "-Roles.xml", so the same
			// product name always yields the same file name.
			string fileName = Renvolia.Oem.Watchdoc.Name.ToUpperInvariant() + "-Roles.xml";
			// The assembly is found through OpenPlatformDevice, so moving the resource to another
			// assembly breaks this lookup.
			var executingAssembly = typeof(OpenPlatformDevice).Assembly;
			string fileContentAsString = null;
			// The resource is read from the assembly that defines OpenPlatformDevice, not from
			// this controller's assembly, so the name must match the embedded resource in that
			// assembly exactly, namespace prefix included.
			using (Stream stream = executingAssembly.GetManifestResourceStream(OpenPlatformConstantes.RoleInfoFileResourceName))
			using (StreamReader reader = new StreamReader(stream, true))
			{
				fileContentAsString = await reader.ReadToEndAsync();
			}
			// Encoding.UTF8.GetBytes writes no byte order mark, so the device receives only the
			// encoded characters. An empty resource gives a zero-length array rather than null.
			byte[] fileContentAsByteArray = !string.IsNullOrEmpty(fileContentAsString) ? System.Text.Encoding.UTF8.GetBytes(fileContentAsString) : new byte[0];

			// The import is sent in Overwrite mode with the fixed bundled file, so each call sends
			// the same role data again.
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.ImportRoleInfoFile(t, fileName, fileContentAsByteArray, ImportMethodNameTypes.Overwrite), this.Cancellation);
			if (result.HasResult && !result.HasFailed)
			{
				model = new
				{
					CommandName = "ImportRoleInfoFile",
					CommandDate = commandDate,
					StatusResult = "Succeed",
				};
			}
			else
			{
				model = new
				{
					CommandName = "ImportRoleInfoFile",
					CommandDate = commandDate,
					StatusResult = "Failed",
				};
			}

			return Content(HenriFormatter.Format(henriFormat, model), "text/html");
		}
		[HttpGet]
		public async Task<DspResult> ChangeBrowserUrl()
		{
			//****************************************************************************************************
			//  This is a Sample for ChangeBrowserUrl command.
			//****************************************************************************************************
			//  When a user scans a barcode with a scanner(USB barcode scanner, an External Reader, or USB Keyboard),
			//  the device sends a UI request with the URL specified in a Toolbar menu.
			//  This method returns the specified URL to the TopMenuController in the device.
			//  Therefore, you cannot use the eSF application (JavaScript) when you use this function.
			string addition = Request.Params["url"];
			// An empty value is rejected as well as a missing one, and the exception is thrown
			// before anything is sent to the device.
			if (string.IsNullOrEmpty(addition))
				throw new ArgumentNullException("url");
			string browserUrl = addition;

			var result = await WesSession.OpenPlatformDevice.ChangeBrowserUrl(browserUrl, WesSession.Logger, this.Cancellation);
			// The device's SOAP body is returned as raw XML, with no success page. When no result
			// message came back, the content is null.
			return Content(result.ResultMessage?.BodyNode.OuterXml);
		}

		[HttpGet]
		public async Task<DspResult> GetAllWorkflows()
		{
			//****************************************************************************************************
			//  This is a Sample for GetAllWorkflows command.
			//****************************************************************************************************
			//  This command is used to retrieve the entire list of in-progress workflows running on the device.
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetAllWorkflow(t), this.Cancellation);
			// The raw SOAP body is returned, so the caller sees the device's own status and
			// workflow list. When no result message came back, the content is null.
			return Content(result.ResultMessage?.BodyNode.OuterXml);
		}

		[HttpGet]
		public async Task<DspResult> GetWorkflow()
		{
			//****************************************************************************************************
			//  This is a Sample for GetWorkflow command.
			//****************************************************************************************************
			//  This command is used to retrieve the detail of a single workflow process.
			//  This command returns detailed information if the specified workflow is running on the device.
			//  You can filter workflows by Id or by Job type.
			int? argId;
			string addition = Request.Params["id"];
			argId = null;
			int intId;
			// A missing or non-numeric id is sent as null rather than rejected, so the request is
			// filtered by jobType alone. For example, "12" becomes 12, while "abc" or "" becomes
			// null.
			if (int.TryParse(addition, out intId))
			{
				argId = intId;
			}
			// jobType is passed through as read; when the parameter is absent it is null.
			addition = Request.Params["jobType"];
			string argJobType = addition;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.GetWorkflow(t, argId, argJobType), this.Cancellation);
			// When no result message came back, the content is null.
			return Content(result.ResultMessage?.BodyNode.OuterXml);
		}

		[HttpGet]
		public async Task<DspResult> EndWorkflow()
		{
			//****************************************************************************************************
			//  This is a Sample for EndWorkflow command.
			//****************************************************************************************************
			//  This command is used to end the workflow.
			//  This features is used when an application requests to end the Print job waiting screen.
			//  When this command succeeded, the accounting application can handle the workflow related process with the device.
			//  This topic describes the following two cases to use the EndWorkflow method.
			//  * When the user locks the device (applications are executed or an external parameter is set to keep the user logged in),
			//    and the user wants to print the jobs in the queue.To use the GetAllWorkflow method and the GetWorkflow method,
			//    you can get the status of the spool process.When a user operates the device during the spool process,
			//    you can check the workflow of the Print process.In this case, you can end the workflow using the id of the workflow.
			//  * When an accounting application is executed on the device but the LDAP settings are not properly done,
			//    you can end the spool process using this request XML.
			//  To get the userId to be used by this method, use the GetAllWorkflow or the GetWorkflow method.
			//  To get the value of id, use the GetAllWorkflow or the GetWorkflow method.
			string addition = Request.Params["id"];
			// Unlike GetWorkflow, the id is sent here as an unparsed string, so any text reaches
			// the device unchanged.
			string argId = addition;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.EndWorkflow(t, argId, null), this.Cancellation);
			return Content(result.ResultMessage?.BodyNode.OuterXml);
		}

		[HttpGet]
		public async Task<DspResult> ResumeWorkflow()
		{
			//****************************************************************************************************
			//  This is a Sample for ResumeWorkflow command.
			//****************************************************************************************************
			//  This command is used to resume a suspended workflow process.
			//  To use this method, Workflow needs to be suspended.
			//  To get the value of id, use the GetAllWorkflow or the GetWorkflow method.
			string addition = Request.Params["id"];
			// The id is sent as an unparsed string, as in EndWorkflow.
			string argId = addition;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.ResumeWorkflow(t, argId, null), this.Cancellation);
			return Content(result.ResultMessage?.BodyNode.OuterXml);
		}

		[HttpGet]
		public async Task<DspResult> SuspendWorkflow()
		{
			//****************************************************************************************************
			//  This is a Sample for SuspendWorkflow command.
			//****************************************************************************************************
			//  This command is used to suspend a running workflow.
			//  To get the value of id, use the GetAllWorkflow or the GetWorkflow method.
			string addition = Request.Params["id"];
			// The id is sent as an unparsed string, as in EndWorkflow.
			string argId = addition;
			var result = await WesSession.OpenPlatformDevice.SendSoapCommand(WesSession.Logger, (osmb, t) => osmb.SuspendWorkflow(t, argId, null), this.Cancellation);
			return Content(result.ResultMessage?.BodyNode.OuterXml);
		}

		#endregion

		#endregion
	}
}
