/*
 * Builds Konica Minolta OpenAPI request messages, one static factory method per operation, each
 * returning a new KmOpenApiRequest for the caller to send. Each method creates the request with an
 * operation name and a function version, adds the operator auth key when the operation needs one,
 * then appends XML fragments to req.Body in sequence, so the element order in the output is
 * exactly the order of the append calls. The registration methods (ExtSetApplication,
 * ExtSetApplicationDetails, ExtSetIcon) first pass the application's function version through
 * GetCorrespondingSetupVersion and tag the request with the resulting setup version; the other
 * methods use the version they are given. The class keeps no state, so calls are independent of
 * each other.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta
{
	using Renvolia.Authentication;
	using Renvolia.Serialization.Xml;
	using Renvolia.WES.KonicaMinolta;
	using Renvolia.WES.KonicaMinolta.OpenAPI;
	using Renvolia.WES.KonicaMinolta.OpenAPI.Authentication;
	using Renvolia.WES.KonicaMinolta.Scan.Models;
	using System;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// Holds no fields; every method works only from its arguments, and the returned request is the
	/// only thing it produces.
	/// </summary>
	public static class OpenApiMessages
	{
		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtCloseApplication.html
		public static KmOpenApiRequest ExtCloseApplication(int sessionId, string appId, int appNo)
		{
			// The version is the fixed OpenApiConsts.WebPullPrintVersion rather than a caller
			// argument, so this request carries that version whatever application it closes.
			var req = new KmOpenApiRequest("AppReqExtCloseApplication", OpenApiConsts.WebPullPrintVersion);
			// sessionId is an int and is appended as decimal text; for example, 17 gives
			// <Session><ID>17</ID></Session>.
			req.Body.Append("<Session><ID>").Append(sessionId).Append("</ID></Session>"); // required non-empty
			// The ApplicationRegistration element opened here is closed only at the end of the
			// next line, so these two appends must stay together and in this order.
			req.Body.Append("<ApplicationRegistration><ID>").Append(appId).Append("</ID>");
			req.Body.Append("<No>").Append(appNo).Append("</No></ApplicationRegistration>");
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/DevReqExtConnect.html
		public static KmOpenApiRequest ExtConnect(KmFunctionVersion setupApiVersion, KmApplicationInfo applicationInfos)
		{
			// The body consists only of what KmApplicationInfo.SerializeToXml writes into it; this
			// method appends nothing of its own.
			var req = new KmOpenApiRequest("DevReqExtConnect", setupApiVersion);
			applicationInfos.SerializeToXml(req.Body);
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtLogin.html
		public static KmOpenApiRequest ExtLogin(KmFunctionVersion setupApiVersion, bool lockDevice, KmFunctionVersion version, string login, string password)
		{
			// The request is tagged with setupApiVersion; the separate version argument is only
			// written into the body.
			var req = new KmOpenApiRequest("AppReqExtLogin", setupApiVersion);
			// Comparing against KmFunctionVersion.Empty lets a caller omit the version element
			// completely by passing Empty; no empty element is written in that case.
			if (version != KmFunctionVersion.Empty) // optionnal
			{
				version.SerializeToXml(req.Body);
			}
			// The login and password text go through AppendXmlEncoded, unlike the integer fields
			// elsewhere, which are appended directly as numbers.
			req.Body.Append("<OperatorInfo><UserName>").AppendXmlEncoded(login).Append("</UserName>"); // required non-empty
			req.Body.Append("<UserPassword>").AppendXmlEncoded(password).Append("</UserPassword></OperatorInfo>"); // optional

			// The lock flag is written as 1 or 2, not 0 or 1: true gives
			// <DeviceLock>1</DeviceLock>, and false gives <DeviceLock>2</DeviceLock>.
			req.Body.Append("<DeviceLock>").Append(lockDevice ? 1 : 2).Append("</DeviceLock>");
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtLogout.html
		public static KmOpenApiRequest ExtLogout(KmFunctionVersion version, KmFunctionVersion setupApiVersion, string authKey)
		{
			// Follows the same pattern as ExtLogin. The optional version is serialized into the
			// body before AddOperatorAuthKey is called, and the auth key takes the place of the
			// credentials.
			var req = new KmOpenApiRequest("AppReqExtLogout", setupApiVersion);
			if (version != KmFunctionVersion.Empty) // optionnal
			{
				version.SerializeToXml(req.Body);
			}
			req.AddOperatorAuthKey(authKey);
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtConfirm.html
		public static KmOpenApiRequest ExtConfirm(KmFunctionVersion version, int item)
		{
			// ExtConfirm tags the request with the given version and writes item as a plain
			// integer inside a single Item element.
			var req = new KmOpenApiRequest("AppReqExtConfirm", version);
			req.Body.Append("<Item>").Append(item).Append("</Item>");
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtGetApplicationDetails.html
		public static KmOpenApiRequest ExtGetApplicationDetails(KmFunctionVersion setupApiVersion, string appId, int appNo)
		{
			var req = new KmOpenApiRequest("AppReqExtGetApplicationDetails", setupApiVersion);
			// The whole registration block is a single chain: appId goes through AppendXmlEncoded,
			// appNo is written as a number, and ID comes before No.
			req.Body.Append("<ApplicationRegistration><ID>").AppendXmlEncoded(appId).Append("</ID>").Append("<No>").Append(appNo).Append("</No></ApplicationRegistration>");
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtDeleteApplication.html
		public static KmOpenApiRequest ExtDeleteApplication(KmFunctionVersion setupApiVersion, string authKey, int appNo) // SetupVersion 1.3
		{
			// The application is identified here by its number alone; unlike
			// ExtGetApplicationDetails, no ID element is sent.
			var req = new KmOpenApiRequest("AppReqExtDeleteApplication", setupApiVersion);
			req.AddOperatorAuthKey(authKey);
			req.Body.Append("<ApplicationRegistration><No>").Append(appNo).Append("</No></ApplicationRegistration>");
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtSetApplication.html
		public static KmOpenApiRequest ExtSetApplication(KmFunctionVersion version, Version interfaceVersion, string authKey, string appName, string appId, string node)
		{
			// The request is tagged with the setup version mapped from the application's function
			// version, not with version itself. An unmapped version makes
			// GetCorrespondingSetupVersion throw ArgumentException, so no request is built.
			var ver = GetCorrespondingSetupVersion(version, interfaceVersion);

			var req = new KmOpenApiRequest("AppReqExtSetApplication", ver);
			req.AddOperatorAuthKey(authKey);

			// The registration type is the fixed KmSetupApiRegistrationType.Application, cast to
			// its integer value.
			req.Body.Append("<RegistrationType><Type>").Append((int) KmSetupApiRegistrationType.Application).Append("</Type></RegistrationType>");
			req.Body.Append("<ApplicationRegistration>");
			req.Body.Append("<Name>").AppendXmlEncoded(appName).Append("</Name>"); // required non-empty
			req.Body.Append("<ID>").AppendXmlEncoded(appId).Append("</ID>"); // required non-empty
			req.Body.Append("<Node>").AppendXmlEncoded(node).Append("</Node>"); // required non-empty
			// The function version is serialized inside ApplicationRegistration, after Node and
			// before the closing tag appended below, so it becomes part of the registration block.
			version.SerializeToXml(req.Body);
			// PrivilegeList and AvailabilityList: ignored

			req.Body.Append("</ApplicationRegistration>");

			// since OpenAPI 3.7 the SolutionKey is not checked anymore, but still needed as a parameter... we can pass an empty string

			if (ver.SlkNeeded)
			{ // Solution Lisence Key for Konica-Minolta needed...
				// This element is written only when the mapped setup version reports SlkNeeded. It
				// follows the closed ApplicationRegistration block and holds a fixed string. When
				// SlkNeeded is false, the element is left out entirely.
				req.Body.Append("<SolutionKey>").Append("SOLUTION_LICENSE_KEY_PLACEHOLDER").Append("</SolutionKey>"); // required non-empty
			}

			// The request returned has the mapped setup version, the auth key, the registration
			// block, and possibly the SolutionKey element.
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtSetApplicationDetails.html
		public static KmOpenApiRequest ExtSetApplicationDetails(KmFunctionVersion version, Version interfaceVersion, string authKey, int appNumber, KmAuthenticationDevice authDevice, IKmDetailSettings detailSetting)
		{
			// Set device proper type if necessary (since AuthDevice.None is no longer a valid option)
			if (version.Type == KmApplicationType.Authentication)
			{
				// The as-cast yields null for any other settings type, and such settings are
				// serialized unchanged.
				var auth = detailSetting as KmAuthenticationDetailSettings;
				if (auth != null)
				{
					// The caller's settings object is changed in place, and the new AuthDevice
					// stays on it after the call. The change is made before serialization below,
					// so the device passed in is the one written to the body.
					auth.AuthDevice = authDevice;
				}
			}

			// The mapping uses only version and interfaceVersion, so the AuthDevice change above
			// has no effect on which setup version is chosen.
			var ver = GetCorrespondingSetupVersion(version, interfaceVersion);
			var req = new KmOpenApiRequest("AppReqExtSetApplicationDetails", ver);
			req.AddOperatorAuthKey(authKey);

			// The application is identified by number only. The settings are then wrapped in a
			// DetailSetting element whose content is whatever detailSetting.SerializeToXml writes.
			req.Body.Append("<ApplicationRegistration><No>").Append(appNumber).Append("</No></ApplicationRegistration>");
			req.Body.Append("<DetailSetting>");
			detailSetting.SerializeToXml(req.Body);
			req.Body.Append("</DetailSetting>");
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtSetIcon.html
		public static KmOpenApiRequest ExtSetIcon(KmFunctionVersion version, Version interfaceVersion, string authKey, int appNumber, string appId, KmIcon icon, KmIconType iconType, string iconName, int iconNumber)
		{
			// Only ApplicationLogo and CommonIcon are accepted. Any other type throws before the
			// version mapping or any request construction takes place.
			if ((iconType != KmIconType.ApplicationLogo) && (iconType != KmIconType.CommonIcon))
			{
				throw new ArgumentException("Invalid icon type", "iconType");
			}

			var ver = GetCorrespondingSetupVersion(version, interfaceVersion);

			var req = new KmOpenApiRequest("AppReqExtSetIcon", ver);
			// A null iconName produces a name from the number; for example, iconNumber 3 gives
			// "icon3.icn". Otherwise ".icn" is added to the given name, so "logo" gives
			// "logo.icn".
			var fileName = iconName == null ? "icon" + iconNumber + ".icn" : iconName + ".icn";
			// The icon bytes are attached under fileName. The content id returned here is written
			// later into theSignedForm, which is how the body refers to this attachment.
			var contentId = req.AddAttachment(fileName, "application/octet-stream", icon.Data);
			req.AddOperatorAuthKey(authKey);

			var body = req.Body;
			body.Append("<ApplicationRegistration><No>").Append(appNumber)
				.Append("</No><ID>").AppendXmlEncoded(appId).Append("</ID></ApplicationRegistration>");
			body.Append("<IconType>").Append((int) iconType).Append("</IconType>");
			// The wrapper element is named CommonIcon or ApplicationLogoIcon according to the icon
			// type, and the same variable closes it further down, so the open and close tags
			// always match.
			var node = iconType == KmIconType.CommonIcon ? "CommonIcon" : "ApplicationLogoIcon";
			body.Append("<" + node + ">"); // Seen erros 201: "There are some invalid values in the "x" node"
			if (iconType == KmIconType.CommonIcon)
			{
				// Only common icons get a RegistrationType; an application logo goes straight to
				// the Icon element.
				body.Append("<RegistrationType><Type>").Append((int) KmSetupApiRegistrationType.CommonIcon).Append("</Type></RegistrationType>");
			}
			body.Append("<Icon>");
			if (iconType == KmIconType.CommonIcon)
			{
				// For a common icon with iconNumber 3, Icon starts with <No>3</No> and then Width,
				// Height, ColorTone and PaletteNo. A logo has no No element.
				body.AppendField("No", iconNumber);
			}
			body.AppendField("Width", icon.Width);
			body.AppendField("Height", icon.Height);
			body.AppendField("ColorTone", icon.ColorTone);
			body.AppendField("PaletteNo", icon.PaletteNo); // Important: must be inside <Icon> in OpenAPI 1.2...
			body.Append("</Icon>");
			body.Append("</" + node + ">");
			// The FileName element repeats the name given to the attachment above, so the two
			// always agree.
			body.Append("<FileName>").AppendXmlEncoded(fileName).Append("</FileName>");
			body.Append("<theSignedForm>").AppendXmlEncoded(contentId).Append("</theSignedForm>");

			return req;
		}

		/// <summary>
		/// Maps an application function version to a Setup API version. It first branches on
		/// version.Type and then tests for equality against each known version of that type,
		/// returning on the first match. Only PullPrint 1.1 and 2.0 look at interfaceVersion. Any
		/// type outside the seven handled here, or any version not listed for its type, falls
		/// through to the ArgumentException at the end.
		/// </summary>
		private static KmFunctionVersion GetCorrespondingSetupVersion(KmFunctionVersion version, Version interfaceVersion)
		{
			if (version.Type == KmApplicationType.Authentication)
			{
				//Note: PullPrint is compatible with	OpenAPI Setup SD-1 version 1..3 and 3.5 (but not with 3.4) and since OpenAPI 3.7 within SD-2
				// and Authentication is compatible with OpenAPI Setup SD-1 version 2.0 to 5.0)

				if (version == KmFunctionVersion.Authentication_2_5)
				{
					// The mappings are not always one-to-one by number. Authentication 2.5 keeps
					// 2.5, but the 1.x and 3.6 or later entries below move to a different setup
					// number.
					return KmFunctionVersion.Setup_2_5;
				}
				if (version == KmFunctionVersion.Authentication_2_0)
				{
					return KmFunctionVersion.Setup_2_0;
				}
				if (version == KmFunctionVersion.Authentication_1_1)
				{
					return KmFunctionVersion.Setup_1_2;
				}
				if (version == KmFunctionVersion.Authentication_2_1)
				{
					return KmFunctionVersion.Setup_2_0; // ??? unsure...
				}
				if (version == KmFunctionVersion.Authentication_3_5)
				{
					return KmFunctionVersion.Setup_3_5;
				}
				if (version == KmFunctionVersion.Authentication_3_6)
				{
					// Across the Authentication, PullPrint, JobManagement and browser types, every
					// 3.6 entry maps to Setup_3_7.
					return KmFunctionVersion.Setup_3_7;
				}

				if (version == KmFunctionVersion.Authentication_3_7)
				{
					// Authentication is the only type with a 3.7 entry, and it maps to Setup_3_8.
					return KmFunctionVersion.Setup_3_8;
				}
				if (version == KmFunctionVersion.Authentication_4_0)
				{
					return KmFunctionVersion.Setup_4_0;
				}
				if (version == KmFunctionVersion.Authentication_4_1)
				{
					// The 4.1 and 4.2 entries exist only for Authentication. The same version
					// numbers under any other type reach the exception.
					return KmFunctionVersion.Setup_4_1;
				}
				if (version == KmFunctionVersion.Authentication_4_2)
				{
					return KmFunctionVersion.Setup_4_2;
				}
				if (version == KmFunctionVersion.Authentication_4_5)
				{
					return KmFunctionVersion.Setup_4_5;
				}
				if (version == KmFunctionVersion.Authentication_4_6)
				{
					return KmFunctionVersion.Setup_4_6;
				}
				if (version == KmFunctionVersion.Authentication_4_7)
				{
					return KmFunctionVersion.Setup_4_7;
				}
				if (version == KmFunctionVersion.Authentication_4_8)
				{
					return KmFunctionVersion.Setup_4_8;
				}
				if (version == KmFunctionVersion.Authentication_4_9)
				{
					return KmFunctionVersion.Setup_4_9;
				}
				if (version == KmFunctionVersion.Authentication_4_10)
				{
					return KmFunctionVersion.Setup_4_10;
				}
				if (version == KmFunctionVersion.Authentication_5_0)
				{
					return KmFunctionVersion.Setup_5_0;
				}
				if (version == KmFunctionVersion.Authentication_5_1)
				{
					return KmFunctionVersion.Setup_5_1;
				}
				if (version == KmFunctionVersion.Authentication_1_0)
				{
					// Authentication 1.0 maps to Setup_1_1 and 1.1 maps to Setup_1_2, so each is
					// one minor step above its own number.
					return KmFunctionVersion.Setup_1_1;
				}
			}
			else if (version.Type == KmApplicationType.PullPrint)
			{
				if (version == KmFunctionVersion.PullPrint_1_1)
				{
					// PullPrint 1.1 is compatible with Setup 2.0 (if the device is itself compatible with OpenAPI 3.0), but only with 1.1
					return interfaceVersion >= KmFunctionVersion.OpenAPI_3_0 ? KmFunctionVersion.Setup_2_0 : KmFunctionVersion.Setup_1_1;
				}
				if (version == KmFunctionVersion.PullPrint_1_0)
				{
					// PullPrint 1.0 always maps to Setup_1_0, whatever interfaceVersion is.
					return KmFunctionVersion.Setup_1_0;
				}
				if (version == KmFunctionVersion.PullPrint_2_0)
				{
					// PullPrint 2.0 is compatible with Setup 2.0 (if the device is itself compatible with OpenAPI 3.0), but only with 1.3
					return interfaceVersion >= KmFunctionVersion.OpenAPI_3_0 ? KmFunctionVersion.Setup_2_0 : KmFunctionVersion.Setup_1_3;
				}
				if (version == KmFunctionVersion.PullPrint_2_5)
				{
					return KmFunctionVersion.Setup_2_5;
				}
				if (version == KmFunctionVersion.PullPrint_3_5)
				{
					return KmFunctionVersion.Setup_3_5;
				}
				if (version == KmFunctionVersion.PullPrint_3_6)
				{
					return KmFunctionVersion.Setup_3_7;
				}
				if (version == KmFunctionVersion.PullPrint_4_0)
				{
					return KmFunctionVersion.Setup_4_0;
				}
				if (version == KmFunctionVersion.PullPrint_4_5)
				{
					return KmFunctionVersion.Setup_4_5;
				}
				if (version == KmFunctionVersion.PullPrint_4_6)
				{
					return KmFunctionVersion.Setup_4_6;
				}
				if (version == KmFunctionVersion.PullPrint_4_7)
				{
					return KmFunctionVersion.Setup_4_7;
				}
				if (version == KmFunctionVersion.PullPrint_4_8)
				{
					return KmFunctionVersion.Setup_4_8;
				}
				if (version == KmFunctionVersion.PullPrint_4_9)
				{
					return KmFunctionVersion.Setup_4_9;
				}
				if (version == KmFunctionVersion.PullPrint_4_10)
				{
					return KmFunctionVersion.Setup_4_10;
				}
				if (version == KmFunctionVersion.PullPrint_5_0)
				{
					return KmFunctionVersion.Setup_5_0;
				}
				if (version == KmFunctionVersion.PullPrint_5_1)
				{
					return KmFunctionVersion.Setup_5_1;
				}
			}
			else if (version.Type == KmApplicationType.OtherA)
			{
				// OtherA has only three mapped versions: 1.0 goes to Setup_1_2, while 3.5 and 4.0
				// keep their own numbers.
				if (version == KmFunctionVersion.OtherA_1_0)
				{
					return KmFunctionVersion.Setup_1_2;
				}
				if (version == KmFunctionVersion.OtherA_3_5)
				{
					return KmFunctionVersion.Setup_3_5;
				}
				if (version == KmFunctionVersion.OtherA_4_0)
				{
					return KmFunctionVersion.Setup_4_0;
				}
			}
			else if (version.Type == KmApplicationType.JobManagement)
			{
				if (version == KmFunctionVersion.JobManagement_3_5)
				{
					return KmFunctionVersion.Setup_3_5;
				}
				if (version == KmFunctionVersion.JobManagement_3_6)
				{
					return KmFunctionVersion.Setup_3_7;
				}
				if (version == KmFunctionVersion.JobManagement_1_0)
				{
					// JobManagement 1.0 maps to Setup_2_5, well above its own number.
					return KmFunctionVersion.Setup_2_5;
				}
				if (version == KmFunctionVersion.JobManagement_4_0)
				{
					return KmFunctionVersion.Setup_4_0;
				}
			}
			else if (version.Type == KmApplicationType.BrowserPullPrint)
			{
				// BrowserPullPrint uses the PullPrintWeb_ values, which begin at 1.0 mapped to
				// Setup_2_0 and 1.5 mapped to Setup_2_5. This type has no 4.6 or 4.7 entries.
				if (version == KmFunctionVersion.PullPrintWeb_1_0)
				{
					return KmFunctionVersion.Setup_2_0;
				}
				if (version == KmFunctionVersion.PullPrintWeb_1_5)
				{
					return KmFunctionVersion.Setup_2_5;
				}
				if (version == KmFunctionVersion.PullPrintWeb_3_5)
				{
					return KmFunctionVersion.Setup_3_5;
				}
				if (version == KmFunctionVersion.PullPrintWeb_3_6)
				{
					return KmFunctionVersion.Setup_3_7;
				}
				if (version == KmFunctionVersion.PullPrintWeb_4_0)
				{
					return KmFunctionVersion.Setup_4_0;
				}
				if (version == KmFunctionVersion.PullPrintWeb_4_5)
				{
					return KmFunctionVersion.Setup_4_5;
				}
				if (version == KmFunctionVersion.PullPrintWeb_4_8)
				{
					return KmFunctionVersion.Setup_4_8;
				}
				if (version == KmFunctionVersion.PullPrintWeb_4_9)
				{
					return KmFunctionVersion.Setup_4_9;
				}
				if (version == KmFunctionVersion.PullPrintWeb_4_10)
				{
					return KmFunctionVersion.Setup_4_10;
				}
				if (version == KmFunctionVersion.PullPrintWeb_5_0)
				{
					return KmFunctionVersion.Setup_5_0;
				}
				if (version == KmFunctionVersion.PullPrintWeb_5_1)
				{
					return KmFunctionVersion.Setup_5_1;
				}
			}
			else if (version.Type == KmApplicationType.BrowserAuthentication)
			{
				// BrowserAuthentication has no 1.5 entry. Its 1.0 version maps to Setup_2_0, and
				// the rest follow the same 3.5 to 5.1 pattern as the other browser types.
				if (version == KmFunctionVersion.AuthenticationWeb_1_0)
				{
					return KmFunctionVersion.Setup_2_0;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_3_5)
				{
					return KmFunctionVersion.Setup_3_5;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_3_6)
				{
					return KmFunctionVersion.Setup_3_7;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_4_0)
				{
					return KmFunctionVersion.Setup_4_0;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_4_5)
				{
					return KmFunctionVersion.Setup_4_5;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_4_8)
				{
					return KmFunctionVersion.Setup_4_8;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_4_9)
				{
					return KmFunctionVersion.Setup_4_9;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_4_10)
				{
					return KmFunctionVersion.Setup_4_10;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_5_0)
				{
					return KmFunctionVersion.Setup_5_0;
				}
				if (version == KmFunctionVersion.AuthenticationWeb_5_1)
				{
					return KmFunctionVersion.Setup_5_1;
				}
			}
			else if (version.Type == KmApplicationType.BrowserScan)
			{
				// BrowserScan mirrors the BrowserPullPrint table entry for entry, from ScanWeb 1.0
				// (Setup_2_0) to 5.1 (Setup_5_1).
				if (version == KmFunctionVersion.ScanWeb_1_0)
				{
					return KmFunctionVersion.Setup_2_0;
				}
				if (version == KmFunctionVersion.ScanWeb_1_5)
				{
					return KmFunctionVersion.Setup_2_5;
				}
				if (version == KmFunctionVersion.ScanWeb_3_5)
				{
					return KmFunctionVersion.Setup_3_5;
				}
				if (version == KmFunctionVersion.ScanWeb_3_6)
				{
					return KmFunctionVersion.Setup_3_7;
				}
				if (version == KmFunctionVersion.ScanWeb_4_0)
				{
					return KmFunctionVersion.Setup_4_0;
				}
				if (version == KmFunctionVersion.ScanWeb_4_5)
				{
					return KmFunctionVersion.Setup_4_5;
				}
				if (version == KmFunctionVersion.ScanWeb_4_8)
				{
					return KmFunctionVersion.Setup_4_8;
				}
				if (version == KmFunctionVersion.ScanWeb_4_9)
				{
					return KmFunctionVersion.Setup_4_9;
				}
				if (version == KmFunctionVersion.ScanWeb_4_10)
				{
					return KmFunctionVersion.Setup_4_10;
				}
				if (version == KmFunctionVersion.ScanWeb_5_0)
				{
					return KmFunctionVersion.Setup_5_0;
				}
				if (version == KmFunctionVersion.ScanWeb_5_1)
				{
					return KmFunctionVersion.Setup_5_1;
				}
			}

			// This is reached for an unhandled type as well as for an unlisted version of a
			// handled type, and the message embeds the version's text.
			throw new ArgumentException(string.Format("Unsupported FunctionVersion {0} !", version), "version");
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtChangeAuthenticationSetting.html
		public static KmOpenApiRequest ExtChangeAuthenticationSetting(KmFunctionVersion version, string authKey, KmAuthenticationMode authSetting, KmPublicPermission publicSetting, KmBoxAdminPermission boxAdmin)
		{
			// The version is used directly with no setup mapping, and the three settings are
			// written as their enum integer values.
			var req = new KmOpenApiRequest("AppReqExtChangeAuthenticationSetting", version);
			req.AddOperatorAuthKey(authKey);

			req.Body.Append("<AuthenticationInformation>");
			req.Body.Append("<AuthSetting>").Append((int) authSetting).Append("</AuthSetting>"); // required non-empty
			req.Body.Append("<PublicSetting>").Append((int) publicSetting).Append("</PublicSetting>");
			req.Body.Append("<BoxAdmin>").Append((int) boxAdmin).Append("</BoxAdmin>");
			req.Body.Append("</AuthenticationInformation>");
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtNotifyAuthenticate.html
		public static KmOpenApiRequest ExtNotifyAuthenticate(KmFunctionVersion version, int appNumber, string appId, string sessionId, Token userToken)
		{
			// No operator auth key is added. The session id string is appended without
			// AppendXmlEncoded, while the user name goes through it.
			var req = new KmOpenApiRequest("AppReqExtNotifyAuthenticate", version);
			var body = req.Body;

			body.Append("<ApplicationRegistration><ID>").AppendXmlEncoded(appId).Append("</ID><No>").Append(appNumber).Append("</No></ApplicationRegistration>");
			// ConfirmConnectType, State and LoginType are always 1; none of them can be changed
			// through a parameter.
			body.Append("<ConfirmConnectType>1</ConfirmConnectType>"); // optional, since Auth 3.5 (default on UI is "Confirm"={1})
			body.Append("<AuthenticationState><State>1</State>"); // required non-empty
			body.Append("<TouchAndPrint><LoginType>1</LoginType></TouchAndPrint></AuthenticationState>"); // ??? required non-empty
			body.Append("<User>");
			// The same sessionId and user name are written twice, once here under User and again
			// under Track below.
			body.Append("<ID>").Append(sessionId).Append("</ID><Name>").AppendXmlEncoded(userToken.Name).Append("</Name>"); // required non-empty
			body.Append("<AuthenticationServerType>1</AuthenticationServerType>"); // required non-empty
			body.Append("</User>");
			body.Append("<Track><ID>").Append(sessionId).Append("</ID><Name>").AppendXmlEncoded(userToken.Name).Append("</Name></Track>"); // required non-empty

			// The message text is fixed and does not change with the user or token.
			body.Append("<Message>Hello there!</Message>"); // optional text message that can be displayed on UI of multi-function device (since 3.5)

			// The e-mail block is written only when EMail is neither null nor empty; for example,
			// an empty string leaves out UserInformation completely.
			if (!String.IsNullOrEmpty(userToken.EMail))
			{
				body.Append("<UserInformation><Email><Address>").AppendXmlEncoded(userToken.EMail).Append("</Address></Email></UserInformation>"); // required in some cases??
			}

			// A fixed one-entry parameter list, whose ArraySize of 1 matches the single
			// AuthParameter element.
			body.Append("<AuthParameterList><ArraySize>1</ArraySize><AuthParameter>42</AuthParameter></AuthParameterList>"); // added since ???

			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtUserLogout.html
		public static KmOpenApiRequest ExtUserLogout(KmFunctionVersion version, int appNumber, string appId)
		{
			// Any version whose Type is not Authentication throws here, before a request is
			// created.
			if (version.Type != KmApplicationType.Authentication)
			{
				throw new ArgumentException("Version must be of type Authentication", "version");
			}
			var req = new KmOpenApiRequest("AppReqExtUserLogout", version);
			var body = req.Body;

			body.Append("<ApplicationRegistration><ID>").AppendXmlEncoded(appId).Append("</ID><No>").Append(appNumber).Append("</No></ApplicationRegistration>");

			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtReboot.html
		public static KmOpenApiRequest ExtReboot(KmFunctionVersion version, string authKey, int appNumber, string appId)
		{
			// ExtReboot follows the registration pattern (auth key, then ID and No) and uses the
			// version passed in without any mapping.
			var req = new KmOpenApiRequest("AppReqExtReboot", version);
			req.AddOperatorAuthKey(authKey);

			var body = req.Body;
			body.Append("<ApplicationRegistration><ID>").AppendXmlEncoded(appId).Append("</ID><No>").Append(appNumber).Append("</No></ApplicationRegistration>");

			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtSetAccountMapConfiguration.html
		public static KmOpenApiRequest ExtSetAccountMapConfiguration(KmFunctionVersion setupApiVersion, string authKey, int appNumber, string appId, string currency, int digits)
		{
			// The request is tagged with setupApiVersion. The currency goes into CurrencyUnit,
			// while UnitSize and all the entries below are fixed values.
			var req = new KmOpenApiRequest("AppReqExtSetAccountMapConfiguration", setupApiVersion);
			req.AddOperatorAuthKey(authKey);

			var body = req.Body;
			body.Append("<ApplicationRegistration><ID>").AppendXmlEncoded(appId).Append("</ID><No>").Append(appNumber).Append("</No></ApplicationRegistration>");
			body.AppendField("CurrencyUnit", currency); // required non-empty
			body.AppendField("UnitSize", "2");

			body.Append("<DocumentSizeList>");
			// ArraySize must equal the number of DocumentSize elements that follow; three are
			// written, so a size added or removed needs this count changed too.
			body.AppendField("ArraySize", "3");
			body.Append("<DocumentSize>");
			body.AppendField("Size", "210");
			body.Append("</DocumentSize>");
			body.Append("<DocumentSize>");
			body.AppendField("Size", "297");
			body.Append("</DocumentSize>");
			body.Append("<DocumentSize>");
			body.AppendField("Size", "420");
			body.Append("</DocumentSize>");
			body.Append("</DocumentSizeList>");
			// ScanAccountForm is always written as 1.
			body.AppendField("ScanAccountForm", "1");

			// Both special address lists are sent empty, which is expressed as ArraySize 0 with no
			// entries.
			body.Append("<Configuration><PrintConfiguration><SpecialAddressList><ArraySize>0</ArraySize></SpecialAddressList></PrintConfiguration><ScanConfiguration><SpecialAddressList><ArraySize>0</ArraySize></SpecialAddressList></ScanConfiguration></Configuration>");

			return req;
		}

		public static KmOpenApiRequest ExtStartJobRequest(string authKey, StartJobRequest settings)
		{
			// The body is built entirely by StartJobRequest.Serialize; this method only passes the
			// auth key through to it.
			return settings.Serialize(authKey);
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtSetAccountMap.html
		public static KmOpenApiRequest ExtSetAccountMap(string authKey, int appNumber, string appId, int specialUserType)
		{
			// The request is always tagged with the fixed Setup_2_0, since there is no version
			// parameter.
			var req = new KmOpenApiRequest("AppReqExtSetAccountMap", KmFunctionVersion.Setup_2_0);
			req.AddOperatorAuthKey(authKey);

			var body = req.Body;
			body.Append("<ApplicationRegistration><ID>").AppendXmlEncoded(appId).Append("</ID><No>").Append(appNumber).Append("</No></ApplicationRegistration>");
			// specialUserType is written as a plain integer.
			body.AppendField("SpecialUserType", specialUserType); // Specify “0” if security is valid on the device

			//Account Map. Required element.
			body.Append("<AccountMap>");
			//CopyMap. Required element.
			{
				// ArraySize 4 must match the four DocumentAccount entries below, which have IDs 0
				// to 3. The rates rise with the ID; for example, FullColor Simplex is 0.03, 0.06,
				// 0.12 and 0.15.
				body.Append("<CopyMap><DocumentAccountList><ArraySize>4</ArraySize>");

				body.Append("<DocumentAccount><ID>0</ID>");
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>0.030000</Simplex><Duplex>0.05000</Duplex></FullColor>");
				body.Append("<Black><Simplex>0.015000</Simplex><Duplex>0.025000</Duplex></Black>");
				body.Append("<MonoColor><Simplex>0.025000</Simplex><Duplex>0.045000</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>0.010000</Simplex><Duplex>0.015000</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");

				body.Append("<DocumentAccount><ID>1</ID>");
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>0.060000</Simplex><Duplex>0.10000</Duplex></FullColor>");
				body.Append("<Black><Simplex>0.030000</Simplex><Duplex>0.050000</Duplex></Black>");
				body.Append("<MonoColor><Simplex>0.050000</Simplex><Duplex>0.090000</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>0.020000</Simplex><Duplex>0.030000</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");

				body.Append("<DocumentAccount><ID>2</ID>");
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>0.120000</Simplex><Duplex>0.20000</Duplex></FullColor>");
				body.Append("<Black><Simplex>0.060000</Simplex><Duplex>0.100000</Duplex></Black>");
				body.Append("<MonoColor><Simplex>0.100000</Simplex><Duplex>0.180000</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>0.040000</Simplex><Duplex>0.060000</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");

				body.Append("<DocumentAccount><ID>3</ID>");
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>0.150000</Simplex><Duplex>0.25000</Duplex></FullColor>");
				body.Append("<Black><Simplex>0.075000</Simplex><Duplex>0.125000</Duplex></Black>");
				body.Append("<MonoColor><Simplex>0.125000</Simplex><Duplex>0.225000</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>0.050000</Simplex><Duplex>0.075000</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");

				body.Append("</DocumentAccountList>");
				// Finishing charges are fixed values for staple, punch and fold, written after the
				// document list closes.
				body.Append("<FinishUpAccount><Staple><OnePoint>0.06</OnePoint><MultiPoint>0.08</MultiPoint></Staple><Punch>0.02</Punch><Fold><Booklet>0.15</Booklet><Other>0.1</Other></Fold></FinishUpAccount>");
				body.Append("</CopyMap>");
			}
			{ // PrintMap
				// PrintMap repeats the CopyMap content exactly, entry for entry. Because the two
				// are written separately, changing one leaves the other unchanged.
				body.Append("<PrintMap><DocumentAccountList><ArraySize>4</ArraySize>");

				body.Append("<DocumentAccount><ID>0</ID>");
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>0.030000</Simplex><Duplex>0.05000</Duplex></FullColor>");
				body.Append("<Black><Simplex>0.015000</Simplex><Duplex>0.025000</Duplex></Black>");
				body.Append("<MonoColor><Simplex>0.025000</Simplex><Duplex>0.045000</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>0.010000</Simplex><Duplex>0.015000</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");

				body.Append("<DocumentAccount><ID>1</ID>");
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>0.060000</Simplex><Duplex>0.10000</Duplex></FullColor>");
				body.Append("<Black><Simplex>0.030000</Simplex><Duplex>0.050000</Duplex></Black>");
				body.Append("<MonoColor><Simplex>0.050000</Simplex><Duplex>0.090000</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>0.020000</Simplex><Duplex>0.030000</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");

				body.Append("<DocumentAccount><ID>2</ID>");
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>0.120000</Simplex><Duplex>0.20000</Duplex></FullColor>");
				body.Append("<Black><Simplex>0.060000</Simplex><Duplex>0.100000</Duplex></Black>");
				body.Append("<MonoColor><Simplex>0.100000</Simplex><Duplex>0.180000</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>0.040000</Simplex><Duplex>0.060000</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");

				body.Append("<DocumentAccount><ID>3</ID>");
				body.Append("<MediaInfoList><ArraySize>1</ArraySize><MediaInfo><Type>1</Type><Weight>0</Weight><Index>0</Index><Color>0</Color><Other>0</Other></MediaInfo></MediaInfoList>");
				body.Append("<ColorTypeAccount>");
				body.Append("<FullColor><Simplex>0.150000</Simplex><Duplex>0.25000</Duplex></FullColor>");
				body.Append("<Black><Simplex>0.075000</Simplex><Duplex>0.125000</Duplex></Black>");
				body.Append("<MonoColor><Simplex>0.125000</Simplex><Duplex>0.225000</Duplex></MonoColor>");
				body.Append("<NoImage><Simplex>0.050000</Simplex><Duplex>0.075000</Duplex></NoImage>");
				body.Append("</ColorTypeAccount>");
				body.Append("</DocumentAccount>");

				body.Append("</DocumentAccountList>");
				body.Append("<FinishUpAccount><Staple><OnePoint>0.06</OnePoint><MultiPoint>0.08</MultiPoint></Staple><Punch>0.02</Punch><Fold><Booklet>0.15</Booklet><Other>0.1</Other></Fold></FinishUpAccount>");
				body.Append("</PrintMap>");
			}

			{ // ScanMap
				// The scan map has four accounts, IDs 0 to 3. Each of them has 0.02 for every
				// colour type and every scan mode.
				body.Append("<ScanMap><ScanDocumentAccountList><ArraySize>4</ArraySize>");

				body.Append("<ScanDocumentAccount><ID>0</ID>");
				body.Append("<ScanColorTypeAccount>");
				body.Append("<FullColor><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></FullColor>");
				body.Append("<Black><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></Black>");
				body.Append("<GrayScale><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></GrayScale>");
				body.Append("</ScanColorTypeAccount>");
				body.Append("</ScanDocumentAccount>");

				body.Append("<ScanDocumentAccount><ID>1</ID>");
				body.Append("<ScanColorTypeAccount>");
				body.Append("<FullColor><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></FullColor>");
				body.Append("<Black><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></Black>");
				body.Append("<GrayScale><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></GrayScale>");
				body.Append("</ScanColorTypeAccount>");
				body.Append("</ScanDocumentAccount>");

				body.Append("<ScanDocumentAccount><ID>2</ID>");
				body.Append("<ScanColorTypeAccount>");
				body.Append("<FullColor><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></FullColor>");
				body.Append("<Black><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></Black>");
				body.Append("<GrayScale><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></GrayScale>");
				body.Append("</ScanColorTypeAccount>");
				body.Append("</ScanDocumentAccount>");

				body.Append("<ScanDocumentAccount><ID>3</ID>");
				body.Append("<ScanColorTypeAccount>");
				body.Append("<FullColor><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></FullColor>");
				body.Append("<Black><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></Black>");
				body.Append("<GrayScale><PushScan>0.02</PushScan><PullScan>0.02</PullScan><NetWorkFax>0.02</NetWorkFax></GrayScale>");
				body.Append("</ScanColorTypeAccount>");
				body.Append("</ScanDocumentAccount>");

				body.Append("</ScanDocumentAccountList></ScanMap>");
			}
			{ // FaxMap
				// ArraySize 2 matches the two FaxMap elements that follow. Each of those has a
				// four-entry FaxDocumentAccountList with identical rates.
				body.Append("<FaxMapList><ArraySize>2</ArraySize>");

				body.Append("<FaxMap><FaxDocumentAccountList><ArraySize>4</ArraySize>");
				body.Append("<FaxDocumentAccount><ID>0</ID><Standard>0.1</Standard><Fine>0.15</Fine><SuperFine>0.2</SuperFine><UltraFine>0.25</UltraFine></FaxDocumentAccount>");
				body.Append("<FaxDocumentAccount><ID>0</ID><Standard>0.1</Standard><Fine>0.15</Fine><SuperFine>0.2</SuperFine><UltraFine>0.25</UltraFine></FaxDocumentAccount>");
				body.Append("<FaxDocumentAccount><ID>0</ID><Standard>0.1</Standard><Fine>0.15</Fine><SuperFine>0.2</SuperFine><UltraFine>0.25</UltraFine></FaxDocumentAccount>");
				body.Append("<FaxDocumentAccount><ID>0</ID><Standard>0.1</Standard><Fine>0.15</Fine><SuperFine>0.2</SuperFine><UltraFine>0.25</UltraFine></FaxDocumentAccount>");
				body.Append("</FaxDocumentAccountList><ConnectAccount>0</ConnectAccount><CommunicationAccount>0</CommunicationAccount></FaxMap>");

				body.Append("<FaxMap><FaxDocumentAccountList><ArraySize>4</ArraySize>");
				body.Append("<FaxDocumentAccount><ID>0</ID><Standard>0.1</Standard><Fine>0.15</Fine><SuperFine>0.2</SuperFine><UltraFine>0.25</UltraFine></FaxDocumentAccount>");
				body.Append("<FaxDocumentAccount><ID>0</ID><Standard>0.1</Standard><Fine>0.15</Fine><SuperFine>0.2</SuperFine><UltraFine>0.25</UltraFine></FaxDocumentAccount>");
				body.Append("<FaxDocumentAccount><ID>0</ID><Standard>0.1</Standard><Fine>0.15</Fine><SuperFine>0.2</SuperFine><UltraFine>0.25</UltraFine></FaxDocumentAccount>");
				body.Append("<FaxDocumentAccount><ID>0</ID><Standard>0.1</Standard><Fine>0.15</Fine><SuperFine>0.2</SuperFine><UltraFine>0.25</UltraFine></FaxDocumentAccount>");
				body.Append("</FaxDocumentAccountList><ConnectAccount>0</ConnectAccount><CommunicationAccount>0</CommunicationAccount></FaxMap>");

				body.Append("</FaxMapList>");
			}
			// The braced blocks above only add scope for readability. The output is one continuous
			// XML run, and this tag closes the AccountMap opened before the CopyMap.
			body.Append("</AccountMap>");
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtSetDeviceSetting.html
		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtGetDeviceSetting.html
		public static KmOpenApiRequest ExtSetDeviceSetting(KmFunctionVersion version, string authKey, KmSettingType type, StringBuilder settings)
		{
			// The caller's StringBuilder is appended exactly as given after SettingType, with no
			// encoding or checking, so it must already hold the XML fragment that the setting type
			// expects.
			var req = new KmOpenApiRequest("AppReqExtSetDeviceSetting", version);
			req.AddOperatorAuthKey(authKey);
			req.Body.AppendField("SettingType", (int) type);
			req.Body.Append(settings);
			return req;
		}

		/// <summary>
		/// Identical to ExtSetDeviceSetting except that the body stops after SettingType and
		/// carries no settings content.
		/// </summary>
		public static KmOpenApiRequest ExtGetDeviceSetting(KmFunctionVersion version, string authKey, KmSettingType type)
		{
			var req = new KmOpenApiRequest("AppReqExtGetDeviceSetting", version);
			req.AddOperatorAuthKey(authKey);
			req.Body.AppendField("SettingType", (int) type);
			return req;
		}

		// see http://dki.konicaminolta.com/OpenAPI/product/specdoc/AppReqExtChangeScreen.html
		public static KmOpenApiRequest ExtChangeScreen(KmFunctionVersion version, string appId, int appNumber, string url)
		{
			// No auth key is added. The Screen ID and Type are fixed numbers, and only the URL,
			// which goes through AppendXmlEncoded, comes from the caller.
			var req = new KmOpenApiRequest("AppReqExtChangeScreen", version);
			var body = req.Body;
			body.Append("<ApplicationRegistration><ID>").AppendXmlEncoded(appId).Append("</ID><No>").Append(appNumber).Append("</No></ApplicationRegistration>");
			//Specify Home screen on Data Management Utility of Downloadable Applications
			body.Append("<Screen>");
			body.Append("<ID>").Append(3).Append("</ID>");
			body.Append("<Type>").Append(101).Append("</Type>");
			body.Append("</Screen>");
			body.Append("<URL>").AppendXmlEncoded(url).Append("</URL>");
			return req;
		}
	}
}
