using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Spooling;
using Renvolia.Text;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Web.Hosting;
using System.Xml;
using Renvolia.WES.Models;
using Renvolia.Logging;
using Renvolia.Serialization.Xml;

using static Renvolia.Oem.Wes;
using Renvolia.WES.KonicaMinolta.OpenAPI.Authentication;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.Authentication
{
	/// <summary>Worker class that handles all authentication requests from KM OpenApi devices.</summary>
	public static class KmOpenApiAuthentication
	{
		private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		private static readonly SiouxSink Sioux = new SiouxSink("WESKM", nameof(KmOpenApiAuthentication));

		/// <summary>List of all supported paper formats, used to generate Account Maps.</summary>
		private static readonly PageFormat[] s_paperFormats =
		{
			PageFormat.A5,
			PageFormat.A4,
			PageFormat.A3,
			PageFormat.A2
		};

		/// <summary>Generate a unique integer for logging user session</summary>
		private static int s_userSessionIdCounter = 0;

		/// <summary>Generate a unique JobId (only if the device does not provide one)</summary>
		private static int s_jobIdCounter = 1;


		#region Entry point

		internal static async Task<DspResult> ProcessOpenApiRequest(KmOpenApiDspHandler handler, IDspWebContext context, KmOpenApiMessage message)
		{
			// debug info
			context.Response.Headers.Add("X-Watchdoc-Module", nameof(KmOpenApiAuthentication));
			context.Response.Label = message.MethodName;

			// get the session handler (this will also extract the device endpoint from the message)
			var deviceEndPoint = message.DeviceNode;
			// Without a device node the queue cannot be found, so the request is rejected by
			// throwing.
			if (string.IsNullOrEmpty(deviceEndPoint))
			{
				if (Sioux.IsWarning) Sioux.Warning("could not parse queueId from incoming message from[" + context.Request.RemoteAddress + "]...");
				throw new InvalidOperationException("no queueId provided...");
			}

			// try attaching the session handler (retain polling enabled for this)
			var ret = await KMHelper.TryGetSessionHandler(handler.Watchdoc, deviceEndPoint, context.Cancellation);
			var sh = ret.Item1;
			var error = ret.Item2;

			var session = (sh as KmOpenApiSessionHandler);

			// A session of another queue type is refused in the same way. The lookup error is kept
			// when there is one; otherwise the message names the actual type.
			if (session == null)
			{
				if (error == null) error = $"could not convert session from {sh?.QueueId} to KM, its type is {sh?.Type}";
				if (Sioux.IsWarning) Sioux.Warning($"Could not retrieve session handler due to {error}");
				throw new InvalidOperationException(error);
			}

			// debug dump if needed
			session.NotifyDeviceActivity(message.MethodName, context.Request.RemoteAddress, message.Version.ToString());
			session.Logger.DumpKmRequest(WesTraceLevel.API, "WDAUTH", session.Queue.IpAddress, context.Request);

			// Only the absence of an exception counts as success for device status. A response
			// carrying a result error still reports success.
			bool failed = false;

			//
			// call the appropriate services method
			//
			KmOpenApiRequest res = null;
			try
			{
				switch (message.MethodName)
				{
					// The device sends this request to the server before supplying an authentication screen or requesting authentication.
					// The device checks this request to determine whether it is supporting the protocol.
					// The device allows the use of the functions provided by this protocol after it receives the response.
					case "m:DevReqExtConfirmConnect":
						{
							res = ExtConfirmConnect(context, message, session);
							break;
						}

					// The device sends this request to the server and requests the screen information to be displayed in the function application.
					// The screen can be switched with the detection screen ID.
					case "m:DevReqExtGetScreen":
						{
							res = await ExtGetScreenAsync(context, message, session);
							break;
						}

					// The device sends this request to the server and requests the data needed to display the screen information to be displayed in the function application.
					// The areas, text and data to display are switched with the screen ID notification.
					case "m:DevReqExtGetData":
						{
							res = ExtGetData(context, message, session);
							break;
						}

					// The device sends this request to the server to request user authentication using function application screen information.
					// The screen information displays user authentication screens with the screen ID notification, and
					// the device displays the areas for user authentication and the text to attach.
					// When the user performs authentication, the device sends the input required for authentication to the server.
					case "m:DevReqExtAuthenticate":
						{
							res = await ExtAuthenticateAsync(context, message, session);
							break;
						}

					// The device sends this request to the server just before the restricted function is executed.
					// The server responds with restriction information for function use.
					// The device immediately runs a function or cancels it according to the restriction information received.
					case "m:DevReqExtGetFunctionLimitation":
						{
							res = await ExtGetFunctionLimitationAsync(context, message, session);
							break;
						}

					// When the device executes a function, it sends this request to the server to get information about the counter aggregation.
					// The device calculates and displays the remaining amount of the account based on the counter aggregate received.
					case "m:DevReqExtNotifyCounter":
						{
							res = await ExtNotifyCounterAsync(context, message, session);
							break;
						}

					// After function use is completed, the device sends this request to the server if the user does not log out.
					// By using this request, the server can notify users of the accumulated if they use an account for accounting.
					case "m:DevReqExtNotifyLogout":
						{
							res = ExtNotifyLogout(context, message, session);
							break;
						}

					//
					// Management of Accounting Functions
					//

					case "m:DevReqExtGetAccountMap":
						{
							res = ExtGetAccountMapAsync(context, message, session);
							break;
						}

					// The device sends this request to the server and requests the account aggregation to use the server for accounting management.
					case "m:DevReqExtGetCounterTicket":
						{
							res = await ExtGetCounterTicketAsync(context, message, session);
							break;
						}

					// Note: according to the TORII doc, this request should be sent by the device on mfp's first screen.
					//       However, we never recieve this type of request
					//// The device sends this request to the server if the menu screen returns and user authentication may not be useful.
					case "m:DevReqExtReturnCounterTicket":
						{
							res = await ExtReturnCounterTicketAsync(context, message, session);
							break;
						}

					// The device sends the request to the server and requests information about the default operation setting.
					// The setting mainly uses network data editing and printing functions. Using OpenAPI functions can change the frame layout to a large display.
					// You can specify which console appears in the center.
					// You specify it with the application registration registered with the server in advance.
					case "m:DevReqExtGetUserConfiguration":
						{
							res = await ExtGetUserConfigurationAsync(context, message, session);
							break;
						}

					// the device sends this request when the user requests billing codes (or possibly user defined data selection)
					case "m:DevReqExtGetControlData":
						{
							res = await ExtGetControlData(context, message, session);
							break;
						}

					// the device changes its default application, e.g. on DevReqExtGetUserConfiguration when it become empty (4.8.4 of the TORII documentation)
					case "m:DevReqExtSetDefaultApplication":
						{
							res = ExtSetDefaultApplication(context, message, session);
							break;
						}

					case "m:DevReqExtSetMyPanelInfo":
						{
							res = ExtSetMyPanelInfo(context, message, session);
							break;
						}

					//
					// Accounting MFP
					//

					// The device sends this request and notifies the ending of use when user authentication is completed and the user function is stopped.
					case "m:DevRptExtLogoutNotification":
						{
							res = await ExtLogoutNotification(context, message, session, context.Cancellation);
							break;
						}

					//
					// Unknown
					//

					default:
						{
							// An unknown method gets a NotImplemented result instead of an
							// exception, so the device still receives a reply.
							res = new KmOpenApiRequest(message.MethodName, message.Version);
							res.AddResultError(ErrorCode.NotImplemented, "Method " + message.MethodName + " is unknown.");
							break;
						}
				}

			}
			catch (Exception ex)
			{
				failed = true;
				session.NotifyDeviceError(ex.Message);
				// The exception is rethrown after being recorded on the device, so no response is
				// built here and the closing dump is skipped.
				throw;
			}
			finally
			{
				if (!failed)
				{
					session.NotifyDeviceSuccess();
				}
			}

			// debug dump if needed
			session.Logger.DumpKmRequest(WesTraceLevel.API, "WDAUTH", session.Queue.IpAddress, res);

			return res.AsResult();
		}

		#endregion

		#region KM Services

		internal static KmOpenApiRequest ExtConfirmConnect(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			session.NotifyDeviceActivity(nameof(ExtConfirmConnect), context.Request.RemoteAddress, context.Request.UserAgent, message.DeviceId, message.Version.MajorMinor);
			var res = new KmOpenApiRequest("DevResExtConfirmConnect", message.Version);

			// Note: license errors should be checked in widgets instead. But for now we avoid refusing to even send the panel...
			if (!session.CheckLicenseValidity())
			{
				res.AddResultError(ErrorCode.NotLicensed, session.WMLMessage("license/noweslicensedesc"));
				return res;
			}

			res.AddResultSuccess();

			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtGetScreenAsync(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			//Sample request

			//<?xml version="1.0" encoding="UTF-8"?>
			//<KMPrint/>
			//            <KMPrint>
			//                <Version>2.0</Version>
			//                <Event>
			//                    <EventInfo>
			//                        <Source>
			//                            <ID />
			//                        </Source>
			//                        <Screen>
			//                            <ID>ScrAuthMain</ID>
			//                        </Screen>
			//                        <Type>0</Type>
			//                    </EventInfo>
			//                </Event>
			//                <DeviceInfo>
			//                    <Type>KMPrintAPI</Type>
			//                    <ServerAddress>192.168.1.38:49176</ServerAddress>
			//                    <FunctionName>KMWeb</FunctionName>
			//                    <FunctionVersion>3.0</FunctionVersion>
			//                    <Category>AuthenticateInfo</Category>
			//                    <Option>
			//                        <IsLimitationUserName>0</IsLimitationUserName>
			//                        <MaxLimitationUserNameLength>8</MaxLimitationUserNameLength>
			//                        <IsLimitationPassword>0</IsLimitationPassword>
			//                        <MaxLimitationPasswordLength>0</MaxLimitationPasswordLength>
			//                        <IsSettableCharacterCode>0</IsSettableCharacterCode>
			//                        <SettableCharacterCode>H0030H0039H0041H005AH0061H007AH-H3FFFH3400HFFF0HFFFE</SettableCharacterCode>
			//                    </Option>
			//                    <DestinationList>
			//                        <DeviceType>Destination</DeviceType>
			//                        <ServerAddress>MFP_KMWeb.PP_Demo2.SYS</ServerAddress>
			//                        <FunctionName>KMWeb</FunctionName>
			//                        <FunctionVersion>3.0</FunctionVersion>
			//                    </DestinationList>
			//                </DeviceInfo>
			//            </KMPrint>

			// Note: version 1 of the OpenAPI had support of other screen types (session on device, link to Irrigate, etc...)
			// Since the minimum version now is 2.0, we should only have 1 form type : ScrAuthMain.
			// The other ones are supported to avoid breaking compatibility with existing devices

			var res = new KmOpenApiRequest("DevResExtGetScreen", message.Version);
			var sb = res.Body;
			var eventInfo = message.Result.SelectSingleNode("EventInfo");
			var sourceId = eventInfo.GetTag("Source/ID", "");
			var screenId = eventInfo.GetTag("Screen/ID", "");
			int eventType = eventInfo.GetTagInt("Type", 0);

			// An unauthenticated event always gets the self-registration screen, whatever screen
			// ID was asked for.
			if (KMEventTypes.KMUnAuthenticatedEvent == eventType)
			{
				//
				// Send a custom authentication screen
				// Type for custom menu. MFP shows a customized menu that designated by local application based on acquired log-in user name (ResultCode:0003)
				// Type for exclusive window. MFP shows an exclusive window that designated by local application (ResultCode:0012)
				//

				res.AddResultSuccess();
				sb.Append("<Screen>");
				KmOpenApiHelper.AppendField(sb, "ID", "ScrSelfReg");
				KmOpenApiHelper.AppendField(sb, "Message", session.WMLMessage("openapi/authentication/selfregscreen/title1") + "\n" + session.WMLMessage("openapi/authentication/selfregscreen/title2"));
				KmOpenApiHelper.AppendField(sb, "Type", KMScreenTypes.KMScreenTypeLocal);
				sb.Append("</Screen>");

				return res;
			}

			if (Sioux.IsDebug) Sioux.Debug("The device asks for the screen " + screenId);

			switch (screenId)
			{
				// this is the standard authentication screen.
				case "ScrAuthMain":
					if (sourceId == "HelpLink")
					{
						//
						// 1. Help Screen
						//

						res.AddResultSuccess();
						sb.Append("<Screen>");
						KmOpenApiHelper.AppendField(sb, "ID", "ScrAuthHelp");
						KmOpenApiHelper.AppendField(sb, "Message", session.WMLMessage("openapi/helpscreen/title"));
						KmOpenApiHelper.AppendField(sb, "Type", KMScreenTypes.KMScreenTypeHelp);
						sb.Append("</Screen>");
					}
					else
					{
						//
						// 2. Custom Authentication Screen
						//

						res.AddResultSuccess();
						AppendCustomSettingScreenInfo(sb);
					}
					break;

				// Analytical codes
				case "ScrSimpleCode":
				case "ScrSearchCodes":
					// CANCEL on a code screen clears the pending user before ending the session,
					// so a later code answer cannot log that user in.
					if (sourceId == "CANCEL")
					{
						//
						// 4. End the current session
						//

						res.AddResultSuccess();
						sb.Append("<Screen>");
						KmOpenApiHelper.AppendField(sb, "ID", "ScrAuthMain");
						sb.Append("<Message/>");
						KmOpenApiHelper.AppendField(sb, "Type", KMScreenTypes.KMScreenTypeMonitorDefault);
						sb.Append("</Screen>");
						session.LastUserId = null;
						await session.EndCurrentSessionAsync(context.Cancellation);
					}
					else
					{
						// Any source other than CANCEL on a code screen is answered with
						// UnknownScreen.
						if (Sioux.IsError) Sioux.Error("SourceID " + sourceId + " is unknown for screen " + screenId + " is unknown");

						res.AddResultError(ErrorCode.UnknownScreen, "Screen unknown");
					}
					break;

				default:
					if (Sioux.IsError) Sioux.Error("Screen " + screenId + " is unknown");

					res.AddResultError(ErrorCode.UnknownScreen, "Screen unknown");
					break;
			}
			return res;
		}

		internal static KmOpenApiRequest ExtGetData(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			//Sample request

			//	<?xml version="1.0" encoding="UTF-8"?>
			//<KMPrint>
			//    <Version>2.0</Version>
			//    <Screen>
			//      <ID>ScrAuthMain</ID>
			//    </Screen>
			//</KMPrint>

			var res = new KmOpenApiRequest("DevResExtGetData", message.Version);
			var sb = res.Body;
			string screenId = message.Result.GetTag("Screen/ID", "");
			if (Sioux.IsDebug) Sioux.Debug("The device '" + session.QueueId + "' is requesting DATA for the screen " + screenId);

			switch (screenId)
			{
				case "ScrSelfReg":
					{
						res.AddResultSuccess();
						KmOpenApiHelper.AppendField(sb, "Type", KMScreenTypes.KMScreenTypeLocal);

						// PUK takes precedence over login+PIN and login+password. ArraySize has to
						// match the number of Control elements written, 1 here and 2 below. With
						// no mode enabled, only Type is sent.
						if (session.WesInstance.SelfRegPUKEnabled)
						{
							sb.Append("<ControlList>");
							KmOpenApiHelper.AppendField(sb, "ArraySize", 1);
							sb.Append("<Control>");
							KmOpenApiHelper.AppendField(sb, "CustomName", session.WMLMessage("openapi/authentication/selfregscreen/labelpuk"));
							KmOpenApiHelper.AppendField(sb, "ID", "SelfRegPUK");
							KmOpenApiHelper.AppendField(sb, "MeaningType", KMCtrlDataPurposeType.KMCtrlDataPurposeTypeLogin);
							KmOpenApiHelper.AppendField(sb, "UsageType", KMCtrlDataType.KMCtrlDataTypeControl);
							KmOpenApiHelper.AppendField(sb, "EditType", KMCtrlEditDataType.KMCtrlEditDataTypeBeforeSending);
							KmOpenApiHelper.AppendField(sb, "Type", KMCtrlType.KMCtrlTypeString);
							sb.Append("<StringControl>");
							sb.Append("<Value />");
							KmOpenApiHelper.AppendField(sb, "DisplayType", KMCharDisplayType.KMCharDisplayTypeNonShowPassword);
							KmOpenApiHelper.AppendField(sb, "KeyBoardType", KMKeyboardType.KMKeyboardTypeEditable);
							KmOpenApiHelper.AppendField(sb, "Min", 4);
							KmOpenApiHelper.AppendField(sb, "Max", 20);
							sb.Append("</StringControl>");
							sb.Append("</Control>");

							sb.Append("</ControlList>");
							sb.Append("<Message>");
							KmOpenApiHelper.AppendField(sb, "Value", session.WMLMessage("openapi/selfregscreen/msg"));
							sb.Append("</Message>");
						}
						else if (session.WesInstance.SelfRegLoginPINEnabled || session.WesInstance.SelfRegLoginPwdEnabled)
						{
							sb.Append("<ControlList>");
							KmOpenApiHelper.AppendField(sb, "ArraySize", 2);
							sb.Append("<Control>");
							KmOpenApiHelper.AppendField(sb, "CustomName", session.WMLMessage("openapi/authentication/selfregscreen/labellogin"));
							KmOpenApiHelper.AppendField(sb, "ID", "SelfRegLOGIN");
							KmOpenApiHelper.AppendField(sb, "MeaningType", KMCtrlDataPurposeType.KMCtrlDataPurposeTypeLogin);
							KmOpenApiHelper.AppendField(sb, "UsageType", KMCtrlDataType.KMCtrlDataTypeControl);
							KmOpenApiHelper.AppendField(sb, "EditType", KMCtrlEditDataType.KMCtrlEditDataTypeBeforeSending);
							KmOpenApiHelper.AppendField(sb, "Type", KMCtrlType.KMCtrlTypeString);
							sb.Append("<StringControl>");
							sb.Append("<Value />");
							KmOpenApiHelper.AppendField(sb, "DisplayType", KMCharDisplayType.KMCharDisplayTypeUserName);
							KmOpenApiHelper.AppendField(sb, "KeyBoardType", KMKeyboardType.KMKeyboardTypeEditable);
							KmOpenApiHelper.AppendField(sb, "Min", 4);
							KmOpenApiHelper.AppendField(sb, "Max", 20);
							sb.Append("</StringControl>");
							sb.Append("</Control>");

							sb.Append("<Control>");
							// The second field is labelled PIN when login+PIN is enabled, and
							// password otherwise.
							KmOpenApiHelper.AppendField(sb, "CustomName", session.WesInstance.SelfRegLoginPINEnabled ? session.WMLMessage("openapi/authentication/selfregscreen/labelpin") : session.WMLMessage("openapi/authentication/selfregscreen/labelpwd"));
							KmOpenApiHelper.AppendField(sb, "ID", "SelfRegPWD");
							KmOpenApiHelper.AppendField(sb, "MeaningType", KMCtrlDataPurposeType.KMCtrlDataPurposeTypeLogin);
							KmOpenApiHelper.AppendField(sb, "UsageType", KMCtrlDataType.KMCtrlDataTypeControl);
							KmOpenApiHelper.AppendField(sb, "EditType", KMCtrlEditDataType.KMCtrlEditDataTypeBeforeSending);
							KmOpenApiHelper.AppendField(sb, "Type", KMCtrlType.KMCtrlTypeString);
							sb.Append("<StringControl>");
							sb.Append("<Value />");
							KmOpenApiHelper.AppendField(sb, "DisplayType", KMCharDisplayType.KMCharDisplayTypeNonShowPassword);
							KmOpenApiHelper.AppendField(sb, "KeyBoardType", KMKeyboardType.KMKeyboardTypeEditable);
							KmOpenApiHelper.AppendField(sb, "Min", 4);
							KmOpenApiHelper.AppendField(sb, "Max", 20);
							sb.Append("</StringControl>");
							sb.Append("</Control>");

							sb.Append("</ControlList>");
							sb.Append("<Message>");
							KmOpenApiHelper.AppendField(sb, "Value", session.WMLMessage("openapi/selfregscreen/msg"));
							sb.Append("</Message>");
						}
					}
					break;

				case "ScrAuthHelp":
					res.AddResultSuccess();
					KmOpenApiHelper.AppendField(sb, "Type", KMScreenTypes.KMScreenTypeHelp);
					sb.Append("<Message>");
					// Without keyboard authentication the help text tells the user to use a card;
					// with it, the text asks for a PIN.
					if (!session.WesInstance.AuthKeybEnabled)
						KmOpenApiHelper.AppendField(sb, "Value", session.WMLMessage("openapi/helpscreen/cardmsg"));
					else
						KmOpenApiHelper.AppendField(sb, "Value", session.WMLMessage("openapi/helpscreen/pinmsg"));
					sb.Append("</Message>");
					break;

				default:
					// Any other screen gets a success with an empty control list rather than an
					// error.
					if (Sioux.IsWarning) Sioux.Warning("No data for screen " + screenId);

					res.AddResultSuccess();
					res.Body.Append("<Type>4</Type>");
					res.Body.Append("<Message/>");
					res.Body.Append("<ControlList>");
					res.Body.Append("<ArraySize>0</ArraySize>");
					res.Body.Append("</ControlList>");
					break;
			}
			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtAuthenticateAsync(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// Sample request

			//<?xml version="1.0" encoding="utf-8"?>
			//<KMPrint>
			//  <Version>3.4ST001</Version>
			//  <theSignedForm>
			//    <TransactionID>
			//      <MediaType>USBKeyboard</MediaType>
			//      <Value>f2cde5cc-127f-4046-aca4-3faakfe5ce3d</Value>
			//    </TransactionID>
			//    <CustomAuthValue>
			//      <ID>ScrAuthMain</ID>
			//      <ControlList>
			//        <ArraySize>2</ArraySize>
			//        <Control>
			//          <ID>CtrlAuthUsbKeboard</ID>
			//          <Type>USBKeyboard</Type>
			//          <CustomName>Card No</CustomName>
			//          <STATE>1</STATE>
			//        </Control>
			//        <Control>
			//          <ID>CtrlAuthPassword</ID>
			//          <Type>PASSWORD</Type>
			//          <CustomName />
			//          <STATE>1</STATE>
			//        </Control>
			//      </ControlList>
			//      <ValueListList>
			//        <ArraySize>1</ArraySize>
			//        <ValueList>
			//          <ID>AuthController1</ID>
			//          <ArraySize>2</ArraySize>
			//          <Value>C2C988C9</Value>
			//          <Value />
			//        </ValueList>
			//      </ValueListList>
			//      <StateList>
			//        <ArraySize>2</ArraySize>
			//        <State>
			//          <ID>CtrlAuthUsbKeboard</ID>
			//          <Result>0</Result>
			//        </State>
			//        <State>
			//          <ID>CtrlAuthPassword</ID>
			//          <Result>0</Result>
			//        </State>
			//      </StateList>
			//      <AuthFieldName xsi:nil="true" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" />
			//      <LogoImage xsi:nil="true" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" />
			//    </CustomAuthValue>
			//    <Header />
			//    <Body>
			//      <CustomAuthValue>
			//        <ID>CtrlAuthUsbKeboard</ID>
			//        <ControlList>
			//          <ArraySize>2</ArraySize>
			//          <Control>
			//            <ID>TextBox_replaceCard</ID>
			//            <Type>Button</Type>
			//            <CustomName xsi:nil="true" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" />
			//            <STATE>1</STATE>
			//          </Control>
			//          <Control>
			//            <ID>CtrlAuthUsbKeboard</ID>
			//            <Type>USBKeyboard</Type>
			//            <CustomName>Card No</CustomName>
			//            <STATE>1</STATE>
			//          </Control>
			//        </ControlList>
			//        <ValueListList>
			//          <ArraySize>1</ArraySize>
			//          <ValueList>
			//            <ID>AuthController1</ID>
			//            <ArraySize>2</ArraySize>
			//            <Value>C2C988C9</Value>
			//            <Value />
			//          </ValueList>
			//        </ValueListList>
			//        <StateList>
			//          <ArraySize>2</ArraySize>
			//          <State>
			//            <ID>TextBox_replaceCard</ID>
			//            <Result>0</Result>
			//          </State>
			//          <State>
			//            <ID>CtrlAuthUsbKeboard</ID>
			//            <Result>3</Result>
			//          </State>
			//        </StateList>
			//      </CustomAuthValue>
			//    </Body>
			//    <Script />
			//    <Pdf xsi:nil="true" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" />
			//    <Request />
			//  </theSignedForm>
			//</KMPrint>

			// read the authentication parameters from the message
			// KMCtrlAuthTypeUsbKeyboard for queues on device Card Reader/Touch&Print ports

			var attachedSectionId = message.Result.GetTag("theSignedForm", null);

			string login = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='User1']/Value", string.Empty);
			string pwd = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='Pwd1']/Value", string.Empty);

			string code = string.Empty;
			if (session.BillingCodesEnabled && session.DataSourceWrapper?.DataSource != null)
			{
				//billing code line can either be a simple code or something like "D223 - description".
				if (session.DataSourceWrapper.DataSource.Kind == DataSourceKind.List)
				{
					code = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='CtrlSearchCode']/Value", string.Empty);
				}
				else
				{
					code = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='CtrlSimpleCode']/Value", string.Empty);
				}

				// remove any description
				if (!string.IsNullOrEmpty(code) && code.IndexOf('-') >= 0)
				{
					// Everything from the first '-' is dropped. For "D223 - description" this
					// leaves "D223 " with the space before the dash still in place.
					code = code.Substring(0, code.IndexOf('-'));
				}
			}

			var controlId = message.Result.GetTag("CustomAuthValue/ID", string.Empty);

			var authSrc = AuthSrc.AuthScreen;
			// An ID not listed here keeps AuthScreen.
			switch (controlId)
			{
				case "ScrAuthMain":
					authSrc = AuthSrc.AuthScreen;
					break;

				case "ScrSelfReg":
					authSrc = AuthSrc.Selfreg;
					break;

				case "ScrSimpleCode":
				case "ScrSearchCodes":
					authSrc = AuthSrc.Code;
					break;
			}

			bool fromCard = false;
			// When the signed form names a multipart section, the card number read from that
			// section replaces any typed login. An absent section yields an empty login, which is
			// then refused as NO_LOGIN.
			if (!string.IsNullOrEmpty(attachedSectionId) && context.Request.IsMultiPart)
			{
				login = GetCardId(context, session, attachedSectionId);
				fromCard = true;
			}

			var loginMode = LoginMode.invalid;

			// we need to restore the last logged user name
			if (authSrc == AuthSrc.Code)
			{
				// A billing-code answer carries no user name. The user is taken from LastUserId,
				// which ProcessBillingCodeAsync set when it issued the code prompt. Any card
				// section in the request is ignored.
				fromCard = false;
				login = session.LastUserId;
				// the pending user is only valid for the code prompt that was issued for it
				session.LastUserId = null;
				loginMode = LoginMode.login;
			}

			if (authSrc == AuthSrc.Selfreg)
			{
				try
				{
					string selfregLogin;

					if (session.WesInstance.SelfRegPUKEnabled)
					{
						selfregLogin = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='SelfRegPUK']/Value", string.Empty);
						// In PUK mode the typed value is a PUK, not a login. The login used
						// afterwards is the one SelfReg hands back.
						if (!session.SelfReg(session.LastCard, selfregLogin, out var checkedLogin, out var _))
						{
							return SendAuthError(session, message.Version, "SELFREG_ERROR");
						}
						login = checkedLogin;
					}
					else if (session.WesInstance.SelfRegLoginPINEnabled)
					{
						selfregLogin = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='SelfRegLOGIN']/Value", string.Empty);
						var selfRegPwd = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='SelfRegPWD']/Value", string.Empty);
						var (success, checkedLogin) = await session.SelfRegLoginPIN(session.LastCard, selfregLogin, selfRegPwd, context.Cancellation).ConfigureAwait(false);
						if (!success)
						{
							return SendAuthError(session, message.Version, "SELFREG_ERROR");
						}
						login = selfregLogin;
					}
					else if (session.WesInstance.SelfRegLoginPwdEnabled)
					{
						selfregLogin = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='SelfRegLOGIN']/Value", string.Empty);
						var selfRegPwd = message.Result.GetTag("CustomAuthValue/ValueListList/ValueList[ID='SelfRegPWD']/Value", string.Empty);
						if (!session.SelfReg(session.LastCard, selfregLogin, selfRegPwd, out var _))
						{
							return SendAuthError(session, message.Version, "SELFREG_ERROR");
						}
						login = selfregLogin;
					}
					else
					{
						// With no self-registration mode enabled, the login read earlier is kept
						// unchanged, so an empty one is refused as NO_LOGIN below.
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + session.QueueId + "] cannot perform selfreg, no selfreg mode is enabled...");
					}
				}
				catch (Exception selfregException) when (!selfregException.IsFatalError())
				{
					return SendAuthError(session, message.Version, "SELFREG_ERROR");
				}

				// using SELFREG screen (note: in the new version OpenAPI v3.0, the device does not specify any susceptible card list)
				loginMode = LoginMode.login;
			}
			else
			{
				Sioux.Info("Received login request for " + login + " from device " + message.DeviceId + " link to queue " + session.QueueId);
			}

			//
			// WES Login
			//

			if (string.IsNullOrEmpty(login))
			{
				return SendAuthError(session, message.Version, "NO_LOGIN");
			}

			// A card login always uses card mode. For the login screen the first enabled mode
			// wins, in the order PUK, login+PIN, login+password. Code and self-registration
			// requests keep the mode set above.
			if (fromCard)
			{
				loginMode = LoginMode.card;
			}
			else if (authSrc == AuthSrc.AuthScreen)
			{
				if (session.WesInstance.AuthPUKEnabled)
				{
					loginMode = LoginMode.puk;
				}
				else if (session.WesInstance.AuthLoginPINEnabled)
				{
					loginMode = LoginMode.loginpin;
				}
				else if (session.WesInstance.AuthLoginPwdEnabled)
				{
					loginMode = LoginMode.loginpwd;
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning("Config Error! no auth mode enabled for queue " + session.QueueId);
					// "BAD_CONFIG" has no case in SendAuthError, so the device shows only the
					// generic failure line and the contact line.
					return SendAuthError(session, message.Version, "BAD_CONFIG");
				}
			}

			// Search for the token
			if (Sioux.IsProfile && context.Request != null)
			{
				Sioux.Profile(string.Format("Before TryLoginUser : mode {0}, login {1}, pwd {2}, address {3}, queue {4}", loginMode, login, (string.IsNullOrEmpty(pwd) ? "" : "***"), context.Request.RemoteAddress, session.QueueId));
			}

			// An empty password is passed as null. The login is not sanitised, and jobs are
			// checked as part of the login.
			var (login_infos, login_error) = await session.Login(
				  loginMode
				, login
				, (string.IsNullOrEmpty(pwd) ? null : pwd)
				, domain: null
				, hostAddress: context.Request.RemoteAddress
				, context.Cancellation
				, needsToCheckJobsPresence: true
				, sanitizeLogin: false
			).ConfigureAwait(false);

			// The token is read from the session after the login call. On failure it may be null
			// and is only used for logging.
			Token token = session.UserToken;
			if (login_infos == null || login_error != null)
			{
				if (login_error?.Code == Models.WesErrorCode.AuthenticationError)
				{
					// An unknown card that must self-register is not an error for the device. The
					// card number is kept in LastCard so the self-registration request can attach
					// it. The error's Param is preferred over the raw login.
					if (login_error?.Reason == "SelfRegistrationRequired")
					{
						session.LastCard = !string.IsNullOrEmpty(login_error.Param) ? login_error.Param : login;

						//ResultCode:SELF_REGISTRATION from authentication -> send self-registration request
						var resSr = new KmOpenApiRequest("DevResExtAuthenticate", message.Version);
						resSr.AddResultSuccess();
						Func<Task> onAfterReturn = null;
						if (message.Version.Type == KmApplicationType.BrowserAuthentication)
						{
							//display URL to self reg screen
							var appId = session.Queue.ConfigNode.GetString("netpod/km/openapi/status-auth/app-id");
							var appNo = session.Queue.ConfigNode.GetInt("netpod/km/openapi/status-auth/app-num", -1);
							var device = new KmOpenApiDevice(session.Queue, session.WesInstance);

							string pathCardId = login;
							if (!string.IsNullOrEmpty(session.WesInstance.CardFormat))
							{
								// The URL carries the card ID in the instance's card format, not
								// the raw card number.
								pathCardId = AuthManager.ConvertCardNumberToCardId(login, session.WesInstance.CardFormat).Item1;
							}
							var path = KMHelper.App.GenerateActionUrl("Selfreg", "KMWeb30", new { cardId = pathCardId, queueId = session.QueueId });

							var serverAddress = session.WesInstance.ServerAddress;
							// A secure endpoint is preferred. If none is secure, First throws when
							// there is no plain endpoint either.
							var endPoint = session.Context.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure) ?? session.Context.HttpServer.EndPoints.First(ep => !ep.Secure);
							onAfterReturn = () => device.ExtChangeScreenAsync(appNo, appId, $"{(endPoint.Secure ? "https" : "http")}://{serverAddress}:{endPoint.PublicPort}{path}", message.Version, context.Cancellation);
							resSr.Body.Append("<AuthenticationState><State>2</State></AuthenticationState>");
						}
						else
						{
							resSr.Body.Append("<AuthenticationState><State>2</State><TouchAndPrint><LoginType>1</LoginType></TouchAndPrint><RegistrationScreen>2</RegistrationScreen></AuthenticationState>");
						}

						if (onAfterReturn != null)
						{
							// The screen change is sent on a separate task after a 50 ms delay, so
							// this response reaches the device first. The request's cancellation
							// token is not passed here, so the change still runs after the request
							// ends.
							_ = Task.Run(async () =>
							{
								await Task.Delay(50).ConfigureAwait(false); //wait a few ms to be sure to return request before
								await onAfterReturn().ConfigureAwait(false);
							});
						}

						return resSr;
					}
				}

				if (Sioux.IsDebug)
				{
					if (token != null)
					{
						Sioux.Error("Authentication failed on queue " + session.QueueId, token.Error);
					}
					else
					{
						Sioux.Error("Authentication failed and token is null");
					}
				}

				return SendAuthError(session, message.Version, "USER_NOT_FOUND");
			}

			//
			// Account Code check and match
			//

			if (session.BillingCodesEnabled)
			{
				if (session.DataSourceWrapper?.DataSource != null)
				{
					var codeSelected = false;

					// Browser authentication picks the code on a web page shown after this
					// response instead of in a device prompt.
					if (message.Version.Type == KmApplicationType.BrowserAuthentication)
					{
						//
						// Special case for ACWguardian, since the user is usually already identified
						//

						var resSr = new KmOpenApiRequest("DevResExtAuthenticate", message.Version);
						resSr.AddResultSuccess();

						//display code selection form
						var appId = session.Queue.ConfigNode.GetString("netpod/km/openapi/status-auth/app-id");
						var appNo = session.Queue.ConfigNode.GetInt("netpod/km/openapi/status-auth/app-num", -1);

						// Only a user limited to a single code, with codes mandatory, can skip the
						// code form in browser authentication.
						var isOnNetworkScenario = (session.DataSourceWrapper?.UserView.CodesCount == 1) && session.CodeMandatory;
						if (isOnNetworkScenario)
						{
							//check if user already has a selected code
							login = session.UserToken?.Code;

							if (string.IsNullOrEmpty(login)) //should have been set by login
							{
								//retrieve only on nc
								var (codesPage, count) = await session.GetUserCodesList(0, 1, context.Cancellation).ConfigureAwait(false);

								//automatically select the only one
								if (count == 1)
								{
									login = codesPage[0].Value;
								}
							}

							if (!string.IsNullOrEmpty(login))
							{
								// The code is remembered for the account and set on the token, so
								// it is not asked for again.
								session.Context.LastSelectedBillingCodes.AddItem(session.UserToken.Account, login);
								session.UserToken.Code = login;
								codeSelected = true;
							}
						}

						if (!codeSelected)
						{
							//check if user can select again

							var device = new KmOpenApiDevice(session.Queue, session.WesInstance);
							var path = KMHelper.App.GenerateActionUrl("BillingCode", "KMWeb30", new { queueId = session.QueueId });

							var serverAddress = session.WesInstance.ServerAddress;
							var endPoint = session.Context.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure) ?? session.Context.HttpServer.EndPoints.First(ep => !ep.Secure);
							Func<Task> onAfterReturn = () => device.ExtChangeScreenAsync(appNo, appId, $"{(endPoint.Secure ? "https" : "http")}://{serverAddress}:{endPoint.PublicPort}{path}", message.Version, context.Cancellation);
							resSr.Body.Append("<AuthenticationState><State>2</State></AuthenticationState>");

							//postpone the call after sending response to the device since it uses the same one
							_ = Task.Run(async () =>
							{
								// If the request is cancelled during the delay, or before the task
								// starts, the screen change is never sent.
								await Task.Delay(50, context.Cancellation); //wait a few ms to be sure to return request sooner
								await onAfterReturn();
							}, context.Cancellation);

							return resSr;
						}
					}

					// Browser authentication only reaches this point with a code already chosen,
					// so the regular billing-code check runs for other application types only.
					if (!codeSelected)
					{
						var kmorError = await ProcessBillingCodeAsync(token, session.UserRights, session, authSrc, message.Version, code, context.Cancellation).ConfigureAwait(false);
						if (kmorError != null) return kmorError;
					}
				}
			}

			//
			// Start a new active session
			//

			if (session.Context.WesActiveSessionManager == null)
				throw new InvalidOperationException("Queue[" + session.QueueId + "] cannot process authentication request, WesActiveSessionManager is null...");
			// The ID of this active session is returned to the device as User/ID. Later requests
			// send it back, and GetActiveSessionAsync looks it up.
			var activeSession = await session.Context.WesActiveSessionManager.AddNewSession(session.QueueId, token, context.Cancellation, true).ConfigureAwait(false);
			int sessionId = activeSession.Id;
			if (Sioux.IsDebug) Sioux.Debug($"New Session{sessionId} for user {token.Name} on queue {session.QueueId}");

			//
			// Send response for a successful login
			//

			var res = new KmOpenApiRequest("DevResExtAuthenticate", message.Version);
			res.AddResultSuccess();
			var sb = res.Body;

			sb.Append("<AuthenticationState>");
			KmOpenApiHelper.AppendField(res.Body, "State", KMAuthenticationStatusType.KMAuthenticationStatusTypeCompleted);
			sb.Append("<Screen/>");
			sb.Append("</AuthenticationState>");

			sb.Append("<User>");
			KmOpenApiHelper.AppendField(sb, "ID", sessionId);
			KmOpenApiHelper.AppendField(sb, "Name", token.Name);
			KmOpenApiHelper.AppendField(sb, "ServerName", token.Domain);
			sb.Append("</User>");
			sb.Append("<Message><Value>Welcome ").AppendXmlEncoded(token.FullName).Append(" !</Value></Message>");
			sb.Append("<Track>");
			KmOpenApiHelper.AppendField(sb, "ID", sessionId);
			KmOpenApiHelper.AppendField(sb, "Name", sessionId.ToString());
			sb.Append("</Track>");

			sb.Append("<UserInformation>");
			sb.Append("<Email><Address>").AppendXmlEncoded(token.EMail).Append("</Address></Email>");
			if (!string.IsNullOrEmpty(token.HomeFolder))
			{
				sb.Append("<HomeDirectories><Scan>").AppendXmlEncoded(token.HomeFolder).Append("</Scan></HomeDirectories>");
			}
			sb.Append("</UserInformation>");

			// All waiting jobs are paid and released as part of login. The result is only logged,
			// so a failure here does not refuse the login.
			if (session.WesInstance.UnblockAllAtLogin)
			{
				var infoJob = session.PayAndUnblockAll(context.Cancellation, false);
				if (Sioux.IsInfo && infoJob != null) Sioux.Info(infoJob.ToString());
			}

			return res;
		}

		/// <summary>
		/// Returns null when a billing code was accepted and set on the token. Otherwise it returns
		/// the response to send instead of completing login, which is either a code prompt or an
		/// error.
		/// </summary>
		private static async Task<KmOpenApiRequest> ProcessBillingCodeAsync(Token token, Persona rights, KmOpenApiSessionHandler session, AuthSrc authSrc, KmFunctionVersion version, string code, CancellationToken ct)
		{
			var isCodeValid = false;

			if (Sioux.IsProfile) Sioux.Profile("Analytical codes are enabled on queue " + session.QueueId);

			var shouldPromptForCode = false;
			// A fresh login from the login screen or self-registration starts out needing a
			// prompt. A code answer starts out needing validation.
			if (authSrc == AuthSrc.AuthScreen || authSrc == AuthSrc.Selfreg)
			{
				shouldPromptForCode = true;

				// Automatic selection needs a list data source that can filter codes per user.
				// Otherwise a login-screen or self-registration request always ends in a prompt.
				if ((session.DataSourceWrapper?.DataSource.Kind == DataSourceKind.List) && session.DataSourceWrapper.DataSource.CanFilterCodesPerUser)
				{
					// The lookup asks for the first 95 codes. The count it returns decides between
					// automatic selection, refusal and prompt.
					var (codes, count) = await session.GetUserCodesList(token, 0, 95, ct);

					//check if there's only 1 selected code, if so, automatically selects it
					if (count == 1)
					{
						var singleCode = codes.FirstOrDefault();
						if (singleCode != null)
						{
							code = singleCode.Value;
							shouldPromptForCode = false;
							isCodeValid = true;
						}
					}
					else if (count == 0)
					{
						//0 Code found for user, denies access if bc-mandatory
						if (session.WesInstance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false))
						{
							if (Sioux.IsWarning) Sioux.Warning("No code found in the data source for " + token.Account);

							// Save authentication failure to statistics
							session.Context.Statistics.FailureSafeAddAuthenticationIssue(session.Queue, FailureCode.SystemError, FailureType.Security, "Access denied", "No code found for " + token.Account + (token.IsAliased ? " (" + token.AliasedDomain + "\\" + token.AliasedAccount + ")" : string.Empty), token.Account);

							return SendAuthError(session, version, "NOCODEFORUSER");
						}
						else
						{
							shouldPromptForCode = false;
							isCodeValid = true;
						}
					}
				}
			}
			else if (authSrc == AuthSrc.Code)
			{
				// A submitted code must pass the data source check. With no data source it counts
				// as invalid, so the user is prompted again.
				isCodeValid = session.DataSourceWrapper?.DataSource.IsValid(code) ?? false;

				if (Sioux.IsDebug) Sioux.Debug("The code '" + code + "' is " + (isCodeValid ? "valid" : "invalid") + " for user " + token.Account);
			}

			// An invalid code leads to the same prompt again rather than an error.
			if (shouldPromptForCode || !isCodeValid)
			{
				//
				// Ask for a billing code
				//

				var res = new KmOpenApiRequest("DevResExtAuthenticate", version);
				res.AddResultSuccess();
				var sb = res.Body;
				sb.Append("<AuthenticationState>");
				// The user name is kept so the next code submission, which carries no login, can
				// be tied back to this user.
				session.LastUserId = token.Name;
				KmOpenApiHelper.AppendField(res.Body, "State", KMAuthenticationStatusType.KMAuthenticationStatusTypeCustomScreen);
				// The screen ID has to match the IDs ExtAuthenticateAsync reads the code from, and
				// the screens ExtGetScreenAsync accepts for CANCEL.
				sb.Append("<Screen><ID>").Append(
					session.DataSourceWrapper?.DataSource.Kind == DataSourceKind.List ?
					"ScrSearchCodes" :
					"ScrSimpleCode"
					).Append("</ID></Screen>");
				sb.Append("</AuthenticationState>");
				return res;
			}

			// The accepted code is remembered per account and put on the token before the session
			// is created.
			session.Context.LastSelectedBillingCodes.AddItem(token.Account, code);
			token.Code = code;

			return null;
		}

		/// <summary>
		/// Builds the device message in three parts: the failure sentence, an optional cause
		/// sentence, and the contact line. Any cause not in the switch, such as "BAD_CONFIG", gets
		/// only the first and last.
		/// </summary>
		internal static KmOpenApiRequest SendAuthError(KmOpenApiSessionHandler session, KmFunctionVersion version, string cause)
		{
			var res = new KmOpenApiRequest("DevResExtAuthenticate", version);

			var sb = new StringBuilder();

			var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(session.Culture, false);

			//
			// Send authentication error
			//

			// The first sentence is defined by the device (TORII Specification - C9060016-en-00 / §4.2.8.5 - Revision 1.0)

			sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/failure") + "\n\n");

			switch (cause)
			{
				case "USER_NOT_FOUND": sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/usernotfound") + "\n\n"); break;
				case "NO_ACCESS": sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/noaccess") + "\n\n"); break;
				case "NO_LOGIN": sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/nologin") + "\n\n"); break;
				case "SELFREG_ERROR": sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/selfregerror") + "\n\n"); break;
				case "QUOTA_PROBLEM": sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/quotaerror") + "\n\n"); break;
				case "USBCODE_PROBLEM": sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/usbcodeerror") + "\n\n"); break;
				case "NOCODEFORUSER": sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/nocodeerror") + "\n\n"); break;
			}

			sb.Append(wmlPack.GetMessage("openapi/authentication/loginerror/contactadmin"));

			res.AddResultError(ErrorCode.AuthorizationFailuer, sb.ToString());

			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtGetFunctionLimitationAsync(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			var res = new KmOpenApiRequest("DevResExtGetFunctionLimitation", message.Version);
			// -1 marks a request without a user ID, which is refused with CannotFindUserID.
			int sessionId = message.Result.GetTagInt("User/ID", -1);
			if (sessionId == -1)
			{
				Sioux.Warning("DevReqExtGetFunctionLimitation was called without ID by " + message.DeviceId + " on " + session.QueueId);
				res.AddResultError(ErrorCode.CannotFindUserID, "No user id specified");
				return res;
			}

			var activeSession = await session.GetActiveSessionAsync(sessionId, context.Cancellation).ConfigureAwait(false);
			if (activeSession == null)
			{
				Sioux.Warning("DevReqExtGetFunctionLimitation was called by " + message.DeviceId + " on " + session.QueueId + " but no user is currented logged in!");
				res.AddResultError(ErrorCode.CannotFindUserID, "No user is currently logged in");
				return res;
			}

			// Save the active session's profile
			var rights = session.UserRights;
			// Every right below is false when the user has no rights object or lacks Access.
			var hasAccess = rights != null && rights.HasRight(Rights.Access);
			var colorCopyAllowed = hasAccess && rights.HasRight(Rights.Color);
			var copyAllowed = hasAccess && rights.HasRight(Rights.Copy);
			var printAllowed = hasAccess && rights.HasRight(Rights.Print);
			var scanAllowed = hasAccess && rights.HasRight(Rights.Scan);
			var faxAllowed = hasAccess && rights.HasRight(Rights.Fax);
			// If the right template has no ScanToUsb right, USB scanning follows the Scan right
			// instead.
			var scanUsbAllowed = hasAccess && (
					rights.Template.HasRight(Rights.ScanToUsb)
					? rights.HasRight(Rights.ScanToUsb)
					: scanAllowed //if ScanToUsb right is not in the right template, defaults to Scan right
				);
			var usbprintAllowed = hasAccess && rights.HasRight(Rights.UsbPrint);
			// Private printing needs only the Access right. ColorSend below therefore depends on
			// Access alone.
			var privatePrintAllowed = hasAccess;

			res.AddResultSuccess();
			var sb = res.Body;
			sb.Append("<User><ID>").Append(sessionId).Append("</ID></User>");
			sb.Append("<FunctionLimitation>");
			KmOpenApiHelper.AppendField(sb, "Print", printAllowed);
			KmOpenApiHelper.AppendField(sb, "PrintSend", printAllowed && privatePrintAllowed);
			KmOpenApiHelper.AppendField(sb, "Scan", scanAllowed);
			KmOpenApiHelper.AppendField(sb, "Copy", copyAllowed);
			KmOpenApiHelper.AppendField(sb, "Fax", faxAllowed);
			// Box use needs both the Print and UsbPrint rights.
			KmOpenApiHelper.AppendField(sb, "Box", printAllowed & usbprintAllowed);
			KmOpenApiHelper.AppendField(sb, "ScanToUsb", scanUsbAllowed);
			KmOpenApiHelper.AppendField(sb, "AddressManualInput", true);
			sb.Append("<OutputLimitation>");
			// Colour output needs the Color right and either the print or the copy right.
			KmOpenApiHelper.AppendField(sb, "ColorPrint", colorCopyAllowed && (printAllowed || copyAllowed));
			KmOpenApiHelper.AppendField(sb, "MonochromePrint", printAllowed || copyAllowed);
			KmOpenApiHelper.AppendField(sb, "ColorSend", privatePrintAllowed);
			sb.Append("</OutputLimitation>");
			sb.Append("<ReferenceLevel><Level>5</Level></ReferenceLevel>");
			sb.Append("</FunctionLimitation>");
			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtNotifyCounterAsync(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// This method is called by the device on 2 different situations:
			// - Each time a job is completed
			// - After a logout

			bool shouldAlsoLogout = false;

			// Search for a session Id
			int sessionId = message.Result.GetTagInt("User/ID", 32001);

			var anonymous = false;

			// If the sessionId is >= 32000, a panel is calling : we don't rely on sessionId, but we take the user name
			if (sessionId >= 32000)
			{
				if (Sioux.IsProfile) Sioux.Profile("Receiving ExtNotifyCounter without user session info : userID=" + sessionId);
				anonymous = true;
			}

			var wes = session.WesInstance as KMWesInstance;
			// When the call is anonymous, or the device's own job log feeds accounting, counters
			// are not turned into log entries here. The device only gets the echo of its ID, so
			// the same jobs are not counted twice.
			if (anonymous || (wes != null && wes.WesAccounting && wes.UseJobLog))
			{
				//
				// The device uses JobLogs for data aggregation - we simply return success and ignore this message
				//

				var success = new KmOpenApiRequest("DevResExtNotifyCounter", message.Version);
				success.AddResultSuccess();
				success.Body.Append("<User><ID>" + sessionId + "</ID></User>");
				return success;
			}

			//
			// WES is handling counter aggregation itself, we will add entries manually below
			//

			// Get the userName in session case.
			string billingcode = null;
			var activeSession = await session.GetActiveSessionAsync(sessionId, context.Cancellation).ConfigureAwait(false);
			// The login of the active session is used first. The message's UserName serves only
			// when no session matches the ID.
			string userName = activeSession?.Login ?? message.Result.GetTag("UserName", string.Empty);

			Token token;
			if (string.IsNullOrEmpty(userName) || sessionId >= 32000)
			{
				// fallback -> create "anonymous" token for this queue.
				// this case can happen if the device was rebooted and is sending the ExtNotifyCounter for a session that is no longer valid.

				token = await session.GetAnonymousTokenForThisQueue(null, context.Cancellation);

				// Use the default name from the anonymous token, if needed
				if (string.IsNullOrEmpty(userName))
				{
					// With no user name at all, entries are logged under the anonymous token's
					// name.
					userName = token.Name;
				}
			}
			else
			{
				// user name was part of the message ?
				if (userName.Contains('*'))
				{
					// This is Konica's weird usage of * in the case of self registration : "121,123,124*"
					// We need to log the actions of this username but we have to continue the self registration after
					userName = userName.Substring(0, userName.IndexOf('*'));
				}

				//check if user is known in WES (we don't care about leaving the session opened or not since there's ExtReturnCounterTicket after this anyway)
				var login_result = await session.TryLoginUser(LoginMode.login, userName, null, activeSession?.Domain ?? session.WesInstance.KeyboardDomain, session.Queue.IpAddress, context.Cancellation);

				if (!login_result.IsSuccess(out token, out var error))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Can't get user information for NotifyCounter message: error = {error}, sessionID = {sessionId}, userName = {userName}");

					// An unknown user does not stop logging: the entries fall back to the queue's
					// anonymous token.
					token = await session.GetAnonymousTokenForThisQueue(null, context.Cancellation);
				}

				// The billing code of the active session wins. The token's code is used only when
				// no active session was found.
				billingcode = activeSession?.BillingCode ?? token.Code;
			}

			// The device must close if the sessionID is small (<32000) : this is the proof that we were logged as a user via dspkconn

			if (sessionId == session.PanelSessionId || (sessionId > 0 && sessionId <= 30000))
			{
				shouldAlsoLogout = true;
			}

			// Dump logs in the JobLog, if needed
			var logs = ExtractLogsFromCounters(message.Result, session);
			// Failures while adding entries are logged and swallowed, so the device still receives
			// its success response.
			if (logs != null && logs.Count > 0)
			{
				try
				{
					//
					// We directly post jobs in the joblog.
					// This could also be a JobJar from which we can poll the job log, and grab those entries accordingly.
					//

					if (Sioux.IsProfile) Sioux.Profile($"Adding {logs.Count} OpenAPI log entrie(s) for queue '{session.QueueId}' by user {token}");

					foreach (var entry in logs)
					{
						entry.Station = session.Queue.Name;
						entry.StationIP = session.Queue.IpAddress;
						entry.Queue = session.QueueId;
						entry.User = token.Name;
						entry.Domain = token.Domain;
						entry.FullName = token.FullName;
						// The session billing code is written only when billing codes are enabled
						// and one was found. Otherwise the entry takes the token's own code, which
						// may be empty.
						entry.Code = session.BillingCodesEnabled && !string.IsNullOrEmpty(billingcode) ? billingcode : token.Code;
						entry.Printer = session.Queue.Name;
						session.Queue.AddExternalLog(entry);
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Error("Failed to add OpenAPI log entries for '" + session.QueueId + "'", ex);
				}
			}

			// Log the user out if needed

			if (shouldAlsoLogout && (session.IsUserConnected && session.LegacyDevice)) // WAIT!!! This is an ugly trick to get the legacy device to behave as it should we simulate a KM OpenAPI ExtReturnCounterTicket event.
			{
				await session.EndCurrentSessionAsync(context.Cancellation);
			}

			// Send response
			var res = new KmOpenApiRequest("DevResExtNotifyCounter", message.Version);
			res.AddResultSuccess();
			res.Body.Append("<User><ID>" + sessionId + "</ID></User>");

			return res;
		}

		internal static KmOpenApiRequest ExtNotifyLogout(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// Send response
			var res = new KmOpenApiRequest("DevResExtNotifyLogout", message.Version);
			res.AddResultSuccess();

			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtLogoutNotification(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session, CancellationToken ct)
		{
			var res = new KmOpenApiRequest(message.MethodName, message.Version);

			// par défaut, on ne sait pas depuis quelle version le logout est envoyé. Néanmoins depuis 4.8.71SP1 c'est possible
			// donc il faut vérifier qu'on a le nom d'utilisateur avant de fermer la session

			var userName = message.Result.GetTag("User/Name", null);
			var userID = message.Result.GetTagInt("User/ID", -1);
			// A missing or negative ID is still acknowledged, so the device does not resend the
			// notification.
			if (userID < 0)
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot remove session, could not retrieve sessionId in message sent by device");
				return res;
			}

			if (Sioux.IsInfo) Sioux.Info($"Queue[{session.QueueId}] received logout notification for session {userID}");
			// WAIT THIS PART IS CRUCIAL!!! Rely solely on the userID...See TORII protocol documentation for more details...

			// Anyway... DevResExtLogoutNotification is deprecated ! We just send an ACK to make sure it won't be sent again
			return res;
		}

		internal static KmOpenApiRequest ExtGetAccountMapAsync(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			var res = new KmOpenApiRequest("DevResExtGetAccountMap", message.Version);

			int sessionId = message.Result.GetTagInt("User/ID", -1);
			if (sessionId == -1)
			{
				Sioux.Warning("DevResExtGetAccountMap was called without ID by " + message.DeviceId + " on " + session.QueueId);
				res.AddResultError(ErrorCode.CannotFindUserID, "No user id specified");
				return res;
			}

			var token = session.UserToken;

			res.AddResultSuccess();
			var sb = res.Body;
			sb.Append("<AccountMapType>");
			KmOpenApiHelper.AppendField(sb, "CopyMapType", "1");
			KmOpenApiHelper.AppendField(sb, "PrintMapType", "1");
			KmOpenApiHelper.AppendField(sb, "ScanMapType", "1");
			KmOpenApiHelper.AppendField(sb, "FaxMapType", "1");
			sb.Append("</AccountMapType>");
			sb.Append("<AccountMap>");
			sb.Append("<CopyMap>");
			AppendDocumentAccountList(token, session, sb, JobType.Copy);
			sb.Append("</CopyMap>");
			sb.Append("<PrintMap>");
			AppendDocumentAccountList(token, session, sb, JobType.Print);
			sb.Append("</PrintMap>");
			sb.Append("<ScanMap>");
			AppendScanDocumentAccountList(token, session, sb);
			sb.Append("</ScanMap>");
			sb.Append("<FaxMapList>");
			// ArraySize 2 matches the two FaxMap elements below, which are built the same way.
			KmOpenApiHelper.AppendField(sb, "ArraySize", "2");
			sb.Append("<FaxMap>");
			FaxDocumentAccountList(token, session, sb);
			sb.Append("</FaxMap>");
			sb.Append("<FaxMap>");
			FaxDocumentAccountList(token, session, sb);
			sb.Append("</FaxMap>");
			sb.Append("</FaxMapList>");
			sb.Append("</AccountMap>");

			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtGetCounterTicketAsync(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// See IMPLEM_DSPK_PRIVPRINT.txt at line 2213

			var res = new KmOpenApiRequest("DevResExtGetCounterTicket", message.Version);
			int sessionId = message.Result.GetTagInt("User/ID", -1);
			if (sessionId == -1)
			{
				Sioux.Warning("DevResExtGetCounterTicket was called without ID by " + message.DeviceId + " on " + session.QueueId);
				res.AddResultError(ErrorCode.CannotFindUserID, "No user id specified");
				return res;
			}

			// An ID that matches no active session is refused, even when quota is disabled.
			var activeSession = await session.GetActiveSessionAsync(sessionId, context.Cancellation).ConfigureAwait(false);
			if (activeSession == null)
			{
				Sioux.Warning("DevResExtGetAccountMap was called by " + message.DeviceId + " on " + session.QueueId + " but no user is currented logged in!");
				res.AddResultError(ErrorCode.CannotFindUserID, "No user is currently logged in");
				return res;
			}

			var sb = res.Body;

			// Quota disabled always sends the fixed unlimited ticket, without looking up any
			// account.
			if (!session.QuotaEnabled)
			{
				// Send response with no limitation

				res.AddResultSuccess();
				sb.Append("<User><ID>" + sessionId + "</ID></User>");
				sb.Append("<CounterTicket>");
				sb.Append("<Remain><AccountLimitation><Entry>1</Entry><AccountLimit>9999999</AccountLimit></AccountLimitation></Remain>");
				sb.Append("<Rental><BoxLimitation><Entry>2</Entry><Limit>0</Limit></BoxLimitation><GroupBoxLimitation><Entry>2</Entry><Limit>0</Limit></GroupBoxLimitation><AccountLimitation><Entry>1</Entry><AccountLimit>9999999</AccountLimit></AccountLimitation></Rental>");
				sb.Append("</CounterTicket>");

				return res;
			}

			var job = new ExternalJob(session.Queue, HALLogEntry.CopyJob(false, false, "A4"), session.UserToken);
			// A one-page A4 mono copy job is built only to select the user's quota account.
			var account = session.GetUserPMV(job, session.UserToken, 0);

			if (account == null)
			{
				if (Sioux.IsDebug) Sioux.Debug("No quota account (null) for " + session.UserToken);

				res.AddResultError(ErrorCode.CannotFindAccountID, "No quota found");

				return res;
			}

			res.AddResultSuccess();

			// A Remaining of double.MaxValue means no limit, so the reply is the same fixed
			// unlimited ticket sent when quota is disabled.
			if (account.Remaining == double.MaxValue)
			{
				res.AddResultSuccess();
				sb.Append("<User><ID>" + sessionId + "</ID></User>");
				sb.Append("<CounterTicket>");
				sb.Append("<Remain><AccountLimitation><Entry>1</Entry><AccountLimit>9999999</AccountLimit></AccountLimitation></Remain>");
				sb.Append("<Rental><BoxLimitation><Entry>2</Entry><Limit>0</Limit></BoxLimitation><GroupBoxLimitation><Entry>2</Entry><Limit>0</Limit></GroupBoxLimitation><AccountLimitation><Entry>1</Entry><AccountLimit>9999999</AccountLimit></AccountLimitation></Rental>");
				sb.Append("</CounterTicket>");
				return res;
			}

			var pricings = session.Context.Pricings;
			// The remaining quota is converted to the device's price unit and never goes below
			// zero. With Remaining 12.345, factor 1 and precision 2 this gives 12.35 (midpoint
			// rounded away from zero); a negative balance gives 0.
			var remaining = Math.Max(Math.Round(account.Remaining * pricings.PriceFactor, pricings.PricePrecision, MidpointRounding.AwayFromZero), 0);
			sb.Append("<User><ID>" + sessionId + "</ID></User>");
			sb.Append("<CounterTicket>");
			sb.Append("<Remain><AccountLimitation><Entry>1</Entry><AccountLimit>" + remaining.ToString(CultureInfo.InvariantCulture) + "</AccountLimit></AccountLimitation></Remain>"); //ContinueFlg disappear, <Rent> change its name

			// Due to the design of the MFP, the first call of DevReqExtGetCounterTicket will be followed by a CounterTicket request
			// in this request we need to send the amount of printed jobs in progress if exist
			// (If we do not do this, TORII system will unallowed print again)
			string rentalValue;
			// Only the first counter-ticket request of an active session carries a rental amount,
			// which is the quota left after jobs already waiting for the user. The flag is cleared
			// below, so every later request sends "0".
			if (activeSession.KmFirstCounterRequest)
			{
				var jobs = await session.GetUserJobs(session.UserToken, session.UserRights, false, context.Cancellation);
				// With WES accounting the waiting jobs are not charged against the rental, so
				// their cost counts as 0.
				var existingJobsCost = session.WesInstance.WesAccounting ? 0 : jobs.Sum(userJob => userJob.Cost(session.UserToken, session.Queue));

				// An exhausted quota, or waiting jobs that cost as much as the balance, both send
				// "0.001" rather than the computed value.
				if (account.Remaining <= 0)
				{
					rentalValue = "0.001";
				}
				else if (existingJobsCost >= account.Remaining)
				{
					rentalValue = "0.001";
				}
				else
				{
					// For example, Remaining 10 and waiting jobs costing 4, with factor 1 and
					// precision 2, send "6".
					rentalValue = Math.Round((account.Remaining - existingJobsCost) * pricings.PriceFactor, pricings.PricePrecision, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
				}

				activeSession.KmFirstCounterRequest = false;
			}
			else
			{
				rentalValue = "0";
			}

			sb.Append("<Rental><BoxLimitation><Entry>2</Entry><Limit>0</Limit></BoxLimitation><GroupBoxLimitation><Entry>2</Entry><Limit>0</Limit></GroupBoxLimitation><AccountLimitation><Entry>1</Entry><AccountLimit>" + rentalValue + "</AccountLimit></AccountLimitation></Rental>"); //<RentalAccountList> with a underscore.
			sb.Append("</CounterTicket>");

			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtReturnCounterTicketAsync(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			//
			// IMPLEM_DSPK_PRIVPRINT.txt, line 2291
			//

			int sessionId = message.Result.GetTagInt("User/ID", -1);
			// A missing ID is logged but the request is still processed, and the reply echoes -1.
			if (sessionId == -1)
			{
				Sioux.Warning("DevResExtReturnCounterTicket was called without ID by " + message.DeviceId + " on " + session.QueueId);
			}

			// The session is ended whenever a user is connected, whatever session ID the device
			// sent.
			if (session.IsUserConnected) // wait ?! this is async... Not necessarily sent after ! Too bad !!! But we have the session ID to rely on so...
			{
				await session.EndCurrentSessionAsync(context.Cancellation);
			}

			// We use this message to generate a joblog file right after
			var wes = session.WesInstance as KMWesInstance;
			if (wes != null && session.WesInstance.WesAccounting && wes.UseJobLog)
			{
				try
				{
					var last = System.DateTime.Now - session.JobLogLastCreation;
					// The same JobLogDelay window applies here. With a delay of 5, a log created 6
					// minutes ago lets a new one be made.
					if (last.TotalMinutes > wes.JobLogDelay)
					{
						// for WesAccounting to work we have to manually create a jobLog based on the logged jobs
						// It will be automatically read from WES and re-posted as a joblog...
						var device = new KmOpenApiDevice(session.Queue, wes);
						await device.ExtCreateLogFile(KmFunctionVersion.Empty, session, context.Cancellation, false);
					}
					else
					{
						if (Sioux.IsDebug) Sioux.Debug($"Skiping JobLog retrieval for queue {session.QueueId}, last time was {last.TotalMinutes} minutes from Now ({wes.JobLogDelay})");
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsError) Sioux.Error("Error while creating JobLog file. Check WES log file for more information.", e);
				}
			}

			var res = new KmOpenApiRequest("DevResExtReturnCounterTicket", message.Version);
			// We have to send back a status response
			res.Body.Append("<User><ID>" + sessionId + "</ID></User>");
			res.AddResultSuccess();
			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtGetUserConfigurationAsync(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			//
			// The device sends a KMAppResExtGetUserConfiguration message 
			// in order to display DefaultApplicationInfo on MFP.

			// See IMPLEM_DSPK_PRIVPRINT.txt at line 2353

			var res = new KmOpenApiRequest("DevResExtGetUserConfiguration", message.Version);

			int sessionId = message.Result.GetTagInt("User/ID", -1);
			if (sessionId == -1)
			{
				Sioux.Warning("DevResExtGetUserConfiguration was called without ID by " + message.DeviceId + " on " + session.QueueId);
				res.AddResultError(ErrorCode.CannotFindUserID, "No user id specified");
				return res;
			}

			var activeSession = await session.GetActiveSessionAsync(sessionId, context.Cancellation).ConfigureAwait(false);
			if (activeSession == null)
			{
				Sioux.Warning("DevResExtGetUserConfiguration was called by " + message.DeviceId + " on " + session.QueueId + " but no user is currented logged in!");
				res.AddResultError(ErrorCode.CannotFindUserID, "No user is currently logged in");
				return res;
			}
			// The job-session flag is reset on every configuration request, before the user is
			// checked.
			activeSession.JobSession = false; // reset job session... We don't know yet...

			// this is the status request which happen ONLY when the user is registered... We're using the same trick as in DoAuthSendLogoff
			if (session.IsUserConnected && (!string.Equals(session.UserToken.Name, activeSession.Login, StringComparison.OrdinalIgnoreCase) || !string.Equals(string.IsNullOrEmpty(session.UserToken.Domain) ? "NULL" : session.UserToken.Domain, activeSession.Domain, StringComparison.OrdinalIgnoreCase)))
			{
				// different user send ending the session
				if (Sioux.IsInfo) Sioux.Info($"Closing session for user {session.UserToken} on queue {session.QueueId}");
				await session.EndCurrentSessionAsync(context.Cancellation);
			}

			if (!session.IsUserConnected)
			{
				//
				// the user is not already logged in. It means that WES has been restarted or kicked the user out since the last DevReqExtGetUserConfiguration.
				// This case is meet only with d-ctrl, but does not seem to happen anymore

				if (Sioux.IsWarning) Sioux.Warning("Queue[" + session.QueueId + "] ExtUserConfiguration called with no user connected... trying to perform login for " + activeSession.Login + "...");

				// try perform login...
				var login = activeSession.Login;
				var domain = activeSession.Domain;
				var (login_infos, login_error) = await session.Login(LoginMode.login, login, null, domain, context.Request.RemoteAddress, context.Cancellation, true, false).ConfigureAwait(false);

				// Failure to log the session's user back in is thrown rather than answered, so the
				// dispatcher reports a device error.
				if (login_error != null || login_infos == null)
					throw new InvalidOperationException("Queue[" + session.QueueId + "] could not login " + activeSession.Login);

				// Start WES session
				await session.BeginNewSessionAsync(sessionId, session.UserToken.Name, session.UserToken, session.UserRights, jobSession: false, hasJobs: false, context.Cancellation);
			}

			// Storing the panel session ID lets ExtNotifyCounterAsync recognise it and end the
			// session after counters arrive.
			session.PanelSessionId = sessionId;

			//
			// In the Joblog scenario, the device does not send any job status
			// So we need to trigger a JobLog creation right at the beginning of the current user session
			// We compare the current time with the last job log creation and re-generate a job log if we're outside of the current logging window
			//

			var wes = session.WesInstance as KMWesInstance;
			// With quota enabled no job log is generated here.
			if (wes != null && session.WesInstance.WesAccounting && wes.UseJobLog && !session.QuotaEnabled)
			{
				try
				{
					var last = DateTime.Now - session.JobLogLastCreation;

					// Job logs are generated at most once per JobLogDelay minutes. With a delay of
					// 5 and the last log 3 minutes ago, this one is skipped.
					if (last.TotalMinutes > wes.JobLogDelay)
					{
						// for WesAccounting to work we have to manually create a jobLog based on the logged jobs
						// It will be automatically read from WES and re-posted as a joblog...
						var device = new KmOpenApiDevice(session.Queue, wes);
						await device.ExtCreateLogFile(KmFunctionVersion.Empty, session, context.Cancellation, false);
					}
					else
					{
						if (Sioux.IsDebug) Sioux.Debug($"Skiping JobLog retrieval for queue {session.QueueId}, last time was {last.TotalMinutes} minutes from Now ({wes.JobLogDelay})");
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsError) Sioux.Error("Error while creating JobLog file. Check WES log file for more information.", e);
				}
			}

			// Determine if there's any job available...
			bool hasJobs = session.HasJobs ?? await session.UserHasJobs(session.UserToken, context.Cancellation, 1, 1);

			// Determine if we shoudl redirect directly to the joblist
			var redirect = (hasJobs && session.WesInstance.RedirectMode == RedirectionMode.AUTOJOBS) || session.WesInstance.RedirectMode == RedirectionMode.ALWAYSJOBS;

			res.AddResultSuccess();
			var sb = res.Body;
			sb.Append("<DefaultApplicationInfo>");
			KmOpenApiHelper.AppendField(sb, "Enable", redirect);
			// The label falls back to the default print application name when pod/shortcut-label
			// is not configured.
			var caption = session.WesInstance.ConfigNode.GetString("pod/shortcut-label", OpenApi.PrintAppName);
			sb.Append("<ApplicationRegistration><Name>").Append(caption).Append("</Name></ApplicationRegistration>");
			sb.Append("</DefaultApplicationInfo>");

			return res;
		}

		internal static async Task<KmOpenApiRequest> ExtGetControlData(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			// The device sends this request to get properties of controls.
			// For objects of List type, we will use this method to send the complete billing code list
			// See IMPLEM_DSPK_PRIVPRINT.txt at line 3910

			var res = new KmOpenApiRequest("DevResExtGetControlData", message.Version);

			// Requests are refused when no user is connected.
			if (session == null || !session.IsUserConnected)
			{
				Sioux.Warning("DevReqExtGetControlData was called by " + message.DeviceId + " on " + session.QueueId + " but no user is currented logged in!");
				res.AddResultError(ErrorCode.CannotFindUserID, "No user is currently logged in");
				return res;
			}

			//
			// return the user-matching billing code list in the form of a List object
			//

			res.AddResultSuccess();
			var sb = res.Body;
			sb.Append("<SelectionData>");
			var (codesPage, count) = await session.GetUserCodesList(0, 95, context.Cancellation).ConfigureAwait(false);
			// EndFlag is always 1, so only the first 95 codes are ever listed. TotalItem still
			// reports the full count.
			KmOpenApiHelper.AppendField(sb, "EndFlag", 1);
			KmOpenApiHelper.AppendField(sb, "TotalItem", count);

			sb.Append("<SelectionList>");
			KmOpenApiHelper.AppendField(sb, "ArraySize", codesPage.Count);
			var id = 1;
			foreach (var billingCode in codesPage)
			{
				sb.Append("<Selection>");
				KmOpenApiHelper.AppendField(sb, "ID", id++);
				var text = billingCode.Value + "-" + billingCode.Label;
				// A name up to 32 characters is sent whole. A longer name is cut to its first 31
				// characters.
				KmOpenApiHelper.AppendField(sb, "Name", text.Length <= 32 ? text : text.Substring(0, 31));
				sb.Append("</Selection>");
			}
			sb.Append("</SelectionList></SelectionData>");
			return res;
		}

		internal static KmOpenApiRequest ExtSetDefaultApplication(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			var res = new KmOpenApiRequest("DevResExtSetDefaultApplication", message.Version);
			// This request is always refused with UpgradeRequired.
			res.AddResultError(ErrorCode.UpgradeRequired, session.WMLMessage("openapi/authentication/notimplemented"));
			return res;
		}

		internal static KmOpenApiRequest ExtSetMyPanelInfo(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session)
		{
			var res = new KmOpenApiRequest("DevResExtSetMyPanelInfo", message.Version);
			// This request is always refused with UpgradeRequired.
			res.AddResultError(ErrorCode.UpgradeRequired, session.WMLMessage("openapi/authentication/notimplemented"));
			return res;
		}

		#endregion

		#region Pricing Reporting

		internal static string FormatPrice(PricingManager pricings, double price)
		{
			// The result is rounded away from zero and formatted with the invariant culture, so
			// the decimal separator is always '.'. A product of 0.125 with precision 2 becomes
			// "0.13".
			return Math.Round(KTL.Multiply(price, pricings.PriceFactor), pricings.PricePrecision, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
		}

		#endregion

		#region XML Generation Helpers

		internal static void AppendCustomSettingScreenInfo(StringBuilder body)
		{
			// The body carries fixed text, so the title shown is the same in every language.
			body.Append("<Screen><ID>ScrCustom</ID><Message>Accès Sécurisé</Message><Type>5</Type></Screen>");
		}

		internal static void AppendErrorScreenInfo(StringBuilder body)
		{
			body.Append("<Screen><ID>ScrMessage</ID><Message>Error Message Screen</Message><Type>9</Type></Screen>");
		}

		internal static void AppendDocumentAccountList(Token token, KmOpenApiSessionHandler session, StringBuilder body, JobType jt)
		{
			//
			// <DocumentAccountList> : Document Accounting Setting of Media Information
			//

			var job = new ExternalJob(session.Queue, HALLogEntry.CopyJob(false, false, "A4"), token);
			var pricings = session.Queue.SelectPricingScheme(token, job);

			body.Append("<DocumentAccountList>");
			KmOpenApiHelper.AppendField(body, "ArraySize", s_paperFormats.Length);
			var sessionPricings = session.Context.Pricings;
			int i = 0;
			foreach (var sz in s_paperFormats)
			{
				string mono_s, mono_d, color_s, color_d;

				// Without quota, or without a scheme, every price is sent as "0".
				if ((pricings != null) && session.QuotaEnabled)
				{
					mono_s = FormatPrice(sessionPricings, pricings.EvaluateOnePage(sz, false, false));
					mono_d = FormatPrice(sessionPricings, pricings.EvaluateOnePage(sz, false, true));
					color_s = FormatPrice(sessionPricings, pricings.EvaluateOnePage(sz, true, false));
					color_d = FormatPrice(sessionPricings, pricings.EvaluateOnePage(sz, true, true));
				}
				else
				{
					mono_s = mono_d = color_s = color_d = "0";
				}

				body.Append("<DocumentAccount>");
				// IDs run 0..3 in the order of s_paperFormats.
				KmOpenApiHelper.AppendField(body, "ID", i);
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>").Append(color_s).Append("</Simplex><Duplex>").Append(color_d).Append("</Duplex></FullColor>");
				body.Append("<Black><Simplex>").Append(mono_s).Append("</Simplex><Duplex>").Append(mono_d).Append("</Duplex></Black>");
				// MonoColor takes the colour prices and NoImage takes the mono prices.
				body.Append("<MonoColor><Simplex>").Append(color_s).Append("</Simplex><Duplex>").Append(color_d).Append("</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>").Append(mono_s).Append("</Simplex><Duplex>").Append(mono_d).Append("</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");
				i++;
			}
			body.Append("</DocumentAccountList>");
			body.Append("<FinishUpAccount><Staple><OnePoint>0.00</OnePoint><MultiPoint>0.00</MultiPoint></Staple><Punch>0.00</Punch><Fold><Booklet>0.00</Booklet><Other>0.0</Other></Fold></FinishUpAccount>");
		}

		internal static void AppendScanDocumentAccountList(Token token, KmOpenApiSessionHandler session, StringBuilder body)
		{
			//
			// <ScanDocumentAccountList> : Scan Accounting Setting of Media Information
			//

			// Compute prices for scan and for fax
			var scanJob = new ExternalJob(session.Queue, HALLogEntry.ScanJob(false, false, "A4"), token);
			var scanPricings = session.Queue.SelectPricingScheme(token, scanJob);
			var faxJob = new ExternalJob(session.Queue, HALLogEntry.FaxJob(false, false, "A4"), token);
			var faxPricings = session.Queue.SelectPricingScheme(token, faxJob);

			body.Append("<ScanDocumentAccountList>");
			KmOpenApiHelper.AppendField(body, "ArraySize", s_paperFormats.Length);
			var sessionPricings = session.Context.Pricings;
			int i = 0;
			foreach (var sz in s_paperFormats)
			{
				string mono_s, color_s;
				if ((scanPricings != null) && session.QuotaEnabled)
				{
					mono_s = FormatPrice(sessionPricings, scanPricings.EvaluateOnePage(sz, false, false));
					color_s = FormatPrice(sessionPricings, scanPricings.EvaluateOnePage(sz, true, false));
				}
				else
				{
					mono_s = color_s = "0";
				}

				string mono_f, color_f;
				if ((faxPricings != null) && session.QuotaEnabled)
				{
					mono_f = FormatPrice(sessionPricings, faxPricings.EvaluateOnePage(sz, false, false));
					color_f = FormatPrice(sessionPricings, faxPricings.EvaluateOnePage(sz, true, false));
				}
				else
				{
					mono_f = color_f = "0";
				}

				body.Append("<ScanDocumentAccount>");
				KmOpenApiHelper.AppendField(body, "ID", i);
				body.Append("<ScanColorTypeAccount>");
				// Push and pull scans are priced the same. The NetWorkFax column comes from the
				// fax scheme.
				body.Append("<FullColor><PushScan>").Append(color_s).Append("</PushScan><PullScan>").Append(color_s).Append("</PullScan><NetWorkFax>").Append(color_f).Append("</NetWorkFax></FullColor>");
				body.Append("<Black><PushScan>").Append(mono_s).Append("</PushScan><PullScan>").Append(mono_s).Append("</PullScan><NetWorkFax>").Append(mono_f).Append("</NetWorkFax></Black>");
				body.Append("<GrayScale><PushScan>").Append(mono_s).Append("</PushScan><PullScan>").Append(mono_s).Append("</PullScan><NetWorkFax>").Append(mono_f).Append("</NetWorkFax></GrayScale>");
				body.Append("</ScanColorTypeAccount>");
				body.Append("</ScanDocumentAccount>");
				i++;
			}
			body.Append("</ScanDocumentAccountList>");
		}

		internal static void FaxDocumentAccountList(Token token, KmOpenApiSessionHandler session, StringBuilder body)
		{
			//
			// <FaxDocumentAccountList> : Fax Accounting Setting of Media Information
			//

			var job = new ExternalJob(session.Queue, HALLogEntry.FaxJob(false, false, "A4"), token);
			var pricings = session.Queue.SelectPricingScheme(token, job);

			body.Append("<FaxDocumentAccountList>");
			KmOpenApiHelper.AppendField(body, "ArraySize", s_paperFormats.Length);
			var sessionPricings = session.Context.Pricings;
			int i = 0;
			foreach (var sz in s_paperFormats)
			{
				string price;

				// Here prices are filled whenever a scheme exists, with or without QuotaEnabled,
				// unlike the copy and scan lists.
				if (pricings != null)
				{
					price = FormatPrice(sessionPricings, pricings.EvaluateOnePage(sz, false, false));
				}
				else
				{
					price = "0";
				}

				body.Append("<FaxDocumentAccount>");
				KmOpenApiHelper.AppendField(body, "ID", i);
				body.Append("<Standard>").Append(price).Append("</Standard>");
				body.Append("<Fine>").Append(price).Append("</Fine>");
				body.Append("<SuperFine>").Append(price).Append("</SuperFine>");
				body.Append("<UltraFine>").Append(price).Append("</UltraFine>");
				body.Append("</FaxDocumentAccount>");
				i++;
			}
			body.Append("</FaxDocumentAccountList>");

			KmOpenApiHelper.AppendField(body, "ConnectAccount", 0);
			KmOpenApiHelper.AppendField(body, "CommunicationAccount", 0);
		}

		//
		// Functions for dealing with Job Logs
		//

		public static List<HALLogEntry> ExtractLogsFromCounters(XmlNode root, KmOpenApiSessionHandler session)
		{
			// Null means nothing to log. This covers no root, no Counter element, zero totals and
			// a repeated notification.
			if (root == null) return null;
			var counter = root["Counter"];
			if (counter == null) return null;

			// make sure we are not receiving the same packets over and over
			// (the way the device sends this info may cause some overlapping notifications)

			var nowTime = DateTime.Now;

			int total = counter.GetTagInt("Total", 0);
			int scans = counter.GetTagInt("ScanFaxScans", 0);
			// Empty notifications return before their key is registered, so they never take a slot
			// in PendingAccountingRequests.
			if (total <= 0 && scans <= 0) return null;

			// The device must generate an event for each "NotifyCounterID", which is equivalent to the concept of "Session". The entire device (printer / MFD) is considered one session, so NotifyCounterID is a unique number that is issued each time the MFD becomes ready after the device ready. This number is not unique across all devices, so you need to store it together with the device's serial number.
			long notifyCounterID = root.GetTagLong("NotifyCounterID", -1);

			// This is a notification that uniquely identifies a job within a device and is generated each time a job is completed.
			// It is not unique across all devices, so you need to store it together with the NotifyCounterID, which is the combination of NotifyCounterID and JobID, unique Is an event ID.
			// The MFD may generate JobID randomly. The ranges of those numbers are unlimited.
			// But, WES has some restrictions to generate real JobID for the device's joblog, 
			// and WES allows only 28bit-ID (< 268435455) and -1 should be generated if it is not valid.
			long jobInfoID = root.GetTagLong("NotifyJobInfo/JobID", -1); // WAIT !!! "WesID" provided by the joblog is NOT UNIQUE !!! when generating a new WesID it should always be > last!
			var uniqueJobId = (jobInfoID != -1); // if we have a unique jobId - we build the jobId from it
			if (uniqueJobId)
			{
				// Keeps the low 28 bits and shifts left by 3, leaving eight consecutive IDs for
				// the entries built from this one notification. There are at most four entries
				// (print, copy, fax, scan), and each takes the next value. For example, JobID
				// 0x10000005 becomes 5, then 40, so the entries get 40, 41, 42 and 43.
				jobInfoID = (jobInfoID & 0x0FFFFFFF) << 3; // keep the lower 28 bits, shifted by 3 to leave room for the entries of this notification
			}

			string userID = root.GetTag("User/ID", "anonymous");

			// This key detects repeated notifications. It combines NotifyCounterID, Total, the
			// shifted job ID and the user ID, for example "12_5_40_3". A missing JobID gives -1
			// and a missing user gives "anonymous", so packets with neither still compare on
			// counter ID and total.
			string IDValue = notifyCounterID + "_" + total + "_" + jobInfoID + "_" + userID;

			// A notification already seen returns null, so the caller adds no log entries. The key
			// is recorded before any entry is built, so a second copy arriving later is dropped as
			// well.
			if (session.PendingAccountingRequests.Get(IDValue))
			{
				if (Sioux.IsWarning) Sioux.Warning("the accounting request " + IDValue + " has already be added");
				return null;
			}
			session.PendingAccountingRequests[IDValue] = true;

			var results = new List<HALLogEntry>();

			int colorTotal = counter.GetTagInt("ColorTotal", 0);
			int monochromeTotal = counter.GetTagInt("MonochromeTotal", 0);

			int numberOfOriginals = counter.GetTagInt("NumberOfOriginals", 0);
			// NumberOfPrints defaults to 1. A notification with two originals and no prints count
			// is therefore taken as duplex.
			int numberOfPrints = counter.GetTagInt("NumberOfPrints", 1);

			int printTotal = counter.GetTagInt("PrintTotal", 0);
			int printBlack = counter.GetTagInt("PrintBlack", 0);
			int printBlackLarge = counter.GetTagInt("PrintBlackLarge", 0);
			// The small-format count is what remains after the large pages. For example, 10 black
			// pages with 4 large gives 6 small.
			int printBlackSmall = printBlack - printBlackLarge;
			int printFullColor = counter.GetTagInt("PrintFullColor", 0);
			int printFullColorLarge = counter.GetTagInt("PrintFullColorLarge", 0);
			int printFullColorSmall = printFullColor - printFullColorLarge;

			int copyTotal = counter.GetTagInt("CopyTotal", 0);
			int copyBlack = counter.GetTagInt("CopyBlack", 0);
			int copyBlackLarge = counter.GetTagInt("CopyBlackLarge", 0);
			int copyBlackSmall = copyBlack - copyBlackLarge;
			int copyFullColor = counter.GetTagInt("CopyFullColor", 0);
			copyFullColor += counter.GetTagInt("CopySingleColor", 0);
			copyFullColor += counter.GetTagInt("Copy2Color", 0);
			int copyFullColorLarge = counter.GetTagInt("CopyFullColorLarge", 0);
			copyFullColorLarge += counter.GetTagInt("CopySingleColorLarge", 0);
			copyFullColorLarge += counter.GetTagInt("Copy2ColorLarge", 0);
			int copyFullColorSmall = copyFullColor - copyFullColorLarge;

			int faxTx = counter.GetTagInt("FaxTx", 0);
			int scanFaxScansLarge = counter.GetTagInt("ScanFaxScansLarge", 0);

			// Each non-zero counter group adds one entry, so a notification can add up to four.
			if (printTotal > 0)
			{
				// A file name from the device becomes the print entry's title; otherwise the
				// default title is kept.
				var fileName = root.GetTag("FileName", "");

				// create a log entry based on doc page info
				var logEntry = new HALLogEntry
				{
					SpoolFormat = "WES/KM_OPENAPI",
					Type = "print",
					Media = "A4",
					IsDuplex = (numberOfPrints < numberOfOriginals),
					Pages = (numberOfPrints < numberOfOriginals ? (printTotal + 1) >> 1 : printTotal),
					LogicalPages = printTotal,
					ColorPages = printFullColor,
					IsColor = (printFullColor > 0),
					Copies = 1,
				};
				if (!string.IsNullOrEmpty(fileName)) logEntry.Title = fileName;

				// Without a device JobID each entry takes the next value of the shared counter, so
				// the first one issued is 2. With a JobID the entries take consecutive values from
				// the shifted base.
				logEntry.JobId = !uniqueJobId ? Interlocked.Increment(ref s_jobIdCounter).ToString() : (jobInfoID++).ToString();

				logEntry.Status = DocumentStatusCode.JOBFINISHED;
				logEntry.IsPrinted = true;
				logEntry.IsCompleted = true;
				logEntry.DateUnblocked = logEntry.Operation = logEntry.Date = nowTime;
				results.Add(logEntry);
			}

			// if there are real copies sent to the copier - process info for copy
			if (copyTotal > 0)
			{
				// process copy
				var logEntry = new HALLogEntry
				{
					SpoolFormat = "WES/KM_OPENAPI",
					Type = "copy",
					Media = "A4",
					IsDuplex = (numberOfPrints < numberOfOriginals),
					Pages = (numberOfPrints < numberOfOriginals ? (copyTotal + 1) >> 1 : copyTotal),
					LogicalPages = copyTotal,
					ColorPages = copyFullColor,
					IsColor = (copyFullColor > 0),
					Copies = 1
				};

				logEntry.JobId = !uniqueJobId ? Interlocked.Increment(ref s_jobIdCounter).ToString() : (jobInfoID++).ToString();

				logEntry.Status = DocumentStatusCode.JOBFINISHED;
				// Copies are logged as printed and finished, with the same timestamp for unblock,
				// operation and date.
				logEntry.IsPrinted = true;
				logEntry.IsCompleted = true;
				logEntry.DateUnblocked = logEntry.Operation = logEntry.Date = nowTime;
				results.Add(logEntry);
			}

			// if we are sending a FAX - process it...

			if (faxTx > 0)
			{
				// process fax into a log (we must be able to separate scan and fax operations)
				var logEntry = new HALLogEntry
				{
					SpoolFormat = "WES/KM_OPENAPI",
					Type = "fax",
					LogicalPages = faxTx,
					Pages = faxTx,
					ColorPages = 0,
					IsColor = false,
					Copies = 1
				};

				logEntry.JobId = !uniqueJobId ? Interlocked.Increment(ref s_jobIdCounter).ToString() : (jobInfoID++).ToString();

				// with FAX - we cannot clearly define status (FAXTX), so we may as well set it to DocumentStatusCode.PRINTINGFILEENDED==JOBFINISHED
				logEntry.Status = DocumentStatusCode.FAXTX;
				// Fax entries are never marked as printed, and they keep the FAXTX status.
				logEntry.IsPrinted = false;
				logEntry.IsCompleted = true;
				logEntry.DateUnblocked = logEntry.Operation = logEntry.Date = nowTime;

				results.Add(logEntry);
			}

			if (scans > 0)
			{
				var logEntry = new HALLogEntry
				{
					SpoolFormat = "WES/KM_OPENAPI",
					Type = "scan",
				};

				// With no large pages the whole scan count is A4. When the large count is exactly
				// half the scans, the job is logged as A3 with the large count as pages, so 6
				// scans with 3 large give 3 A3 pages. Any other mix is also logged as A3 using the
				// large count.
				if (scanFaxScansLarge == 0)
				{
					logEntry.LogicalPages = logEntry.Pages = scans;
				}
				else if (scanFaxScansLarge * 2 == scans) // A3
				{
					logEntry.Media = "A3";
					logEntry.LogicalPages = logEntry.Pages = scanFaxScansLarge;
				}
				else
				{
					// must handle the case where we have some mixture between A4 and A3 + specific color handling
					// for now simply forcing the logs to A3
					logEntry.Media = "A3";
					logEntry.LogicalPages = logEntry.Pages = scanFaxScansLarge;
				}
				logEntry.IsColor = true;
				// IsColor was just set, so scans count all pages as colour unless the USB storage
				// branch below resets them.
				logEntry.ColorPages = logEntry.IsColor ? logEntry.LogicalPages : 0;
				logEntry.Copies = 1;

				logEntry.JobId = !uniqueJobId ? Interlocked.Increment(ref s_jobIdCounter).ToString() : (jobInfoID++).ToString();

				// with FAX - we cannot clearly define status (FAXTX), so we may as well set it to DocumentStatusCode.PRINTINGFILEENDED==JOBFINISHED
				logEntry.Status = DocumentStatusCode.FAXTX;
				logEntry.IsPrinted = false;
				logEntry.IsCompleted = true;
				logEntry.DateUnblocked = logEntry.Operation = logEntry.Date = nowTime;

				// maybe we should give the destinations here
				var account = root["Account"];
				if (account != null)
				{
					// Only the first destination address is used to classify the scan and set its
					// type.
					string destination = account.GetTag("Scan/DestinationList/Destination/Address", "");
					if (!string.IsNullOrEmpty(destination))
					{
						JobType jt;
						logEntry.Destination = JobTitleFilter.FilterScanTarget(destination, out jt);
						logEntry.Type = jt.ToString().ToLowerInvariant();
						// Scans sent to USB storage are always logged as monochrome.
						if (jt == JobType.UsbStorage) // compatibility with usb_export analytic configuration
						{
							logEntry.IsColor = false;
							logEntry.ColorPages = 0;
						}
						// A destination of exactly "USB", in any case, gets the USB import status
						// instead of FAXTX.
						if (string.Equals(logEntry.Destination, "USB", StringComparison.OrdinalIgnoreCase))
						{
							logEntry.Status = DocumentStatusCode.USB_IMPORT_FINISHED;
						}
					}
				}

				results.Add(logEntry);
			}

			// Scraping runs only after a new notification has been recorded, never on the early
			// returns above.
			session.PendingAccountingRequests.Scrape();
			return results;
		}

		internal static int GetNewUserSessionId()
		{
			var sessionId = Interlocked.Increment(ref s_userSessionIdCounter);
			// Maps the running counter into 1..30000. Counter 1 gives 1, 30000 gives 30000, and
			// 30001 wraps back to 1. ExtNotifyCounterAsync treats this same range as a user
			// session that must be logged out.
			return ((sessionId - 1) % 30000) + 1; // range for nonPanel sessions ..00001-30000..
		}

		/// <summary>
		/// This is set from CustomAuthValue/ID. IDs not listed in the switch leave the default
		/// AuthScreen.
		/// </summary>
		private enum AuthSrc
		{
			/// <summary>Login screen</summary>
			AuthScreen,

			/// <summary>Billing code</summary>
			Code,

			/// <summary>Self-registration</summary>
			Selfreg
		}

		#endregion

		#region WES SDK Interface

		internal static string GetCardId(IDspWebContext context, KmOpenApiSessionHandler session, string attachedSectionId)
		{
			// A section that is not found gives an empty string. The caller then refuses the login
			// as NO_LOGIN.
			var buff = context.Request.GetAsMultiPartMessage().GetSectionBody(attachedSectionId);
			if (buff != null)
			{
				return EncodingHelper.RawToString(buff);
			}
			return string.Empty;
		}

		#endregion
	}
}
