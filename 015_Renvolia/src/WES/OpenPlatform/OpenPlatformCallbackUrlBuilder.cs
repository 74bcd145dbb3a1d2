/*
 * Builds absolute callback URIs that let a device reach this server. Landing and login pages are
 * resolved through the registered MVC application, and event notifications go through a fixed
 * notification path. The constructor reads the brand, API version, host name, endpoint ports and
 * SSL setting once, from the session and the message builder. Every public builder then passes its
 * path to BuildCallbackUrlFor, which picks the secure or unsecure port according to UseSsl and
 * formats the full URL.
 */
using System;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.OpenPlatform.SoapManagement;
using System.Linq;

namespace Renvolia.WES.OpenPlatform
{
	public class OpenPlatformCallbackUrlBuilder
	{
		private readonly string Brand;

		private readonly int OpenPlatformSoapAPIVersion;

		public readonly string WDHostName;

		public readonly int WDSecurePort;

		public readonly int WDUnsecurePort;

		public readonly bool UseSsl;

		private readonly string NotificationSubPathBase;

		private static readonly SiouxSink Sioux = new SiouxSink("OpenPlatform", "UriBuilder");

		public OpenPlatformCallbackUrlBuilder(OpenPlatformSessionHandler session, OpenPlatformSoapMessageBuilder openSoapMessageBuilder)
		{
			WatchdocContext context = session.Context;
			this.Brand = openSoapMessageBuilder.Brand;
			this.OpenPlatformSoapAPIVersion = openSoapMessageBuilder.OpenPlatformSoapAPIVersion;
			this.WDHostName = session.WesInstance.ServerAddress;
			// Takes the public port of the first secure HTTP endpoint, or 0 when the server has no
			// secure endpoint; the unsecure port below follows the same rule.
			this.WDSecurePort = context.HttpServer.EndPoints.FirstOrDefault((ep) => ep.Secure)?.PublicPort ?? 0;
			this.WDUnsecurePort = context.HttpServer.EndPoints.FirstOrDefault((ep) => !ep.Secure)?.PublicPort ?? 0;
			// Read from the device configuration and false when the key is absent; it decides both
			// the URL scheme and which of the two ports is used.
			this.UseSsl = session.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", defaultValue: false);
			this.NotificationSubPathBase = OpenPlatformHelper.DefaultApplicationPath + "/2.1/EventNotification";
		}

		public Uri BuildCallbackUrlForLandingPage(string queueId)
		{
			MvcApplication mvcApp = OpenPlatformHelper.MvcApp;
			// Without a registered MVC application no action URL can be generated, so this logs
			// when error logging is enabled and throws InvalidOperationException.
			if (mvcApp == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("trying to build URI for open platform application while it is not registered!");
				}
				ThrowHelper.ThrowInvalidOperationException("trying to build URI for open platform application while it is not registered!");
			}
			// The queue id travels as the route value q of the Choice action on OpenPlatformWeb20.
			string url = mvcApp.GenerateActionUrl("Choice", "OpenPlatformWeb20", new
			{
				q = queueId
			});
			return this.BuildCallbackUrlFor(url);
		}

		public Uri BuildCallbackUrlForLoginPage(string queueId)
		{
			MvcApplication mvcApp = OpenPlatformHelper.MvcApp;
			if (mvcApp == null)
			{
				if (Sioux.IsError)
				{
					Sioux.Error("trying to build URI for open platform application while it is not registered!");
				}
				ThrowHelper.ThrowInvalidOperationException("trying to build URI for open platform application while it is not registered!");
			}
			string url = mvcApp.GenerateActionUrl("Login", "OpenPlatformWeb20", new
			{
				q = queueId
			});
			return this.BuildCallbackUrlFor(url);
		}

		/// <summary>
		/// Log-in, log-out, authentication-error and card-reading notifications all map to the same
		/// UserEventDispatch endpoint and differ only by queue id.
		/// </summary>
		public Uri BuildCallbackUrlForUserEventLogInNotification(string queueId)
		{
			return this.BuildCallbackUrlForNotification("UserEventDispatch", queueId);
		}

		public Uri BuildCallbackUrlForUserEventLogOutNotification(string queueId)
		{
			return this.BuildCallbackUrlForNotification("UserEventDispatch", queueId);
		}

		public Uri BuildCallbackUrlForUserEventAuthenticationErrorNotification(string queueId)
		{
			return this.BuildCallbackUrlForNotification("UserEventDispatch", queueId);
		}

		public Uri BuildCallbackUrlForUserEventCardReadingNotification(string queueId)
		{
			return this.BuildCallbackUrlForNotification("UserEventDispatch", queueId);
		}

		public Uri BuildCallbackUrlForDeviceEventPowerStatusNotification(string queueId)
		{
			return this.BuildCallbackUrlForNotification("DeviceEventDispatch", queueId);
		}

		public Uri BuildCallbackUrlForWorkflowEventReadyNotification(string queueId)
		{
			return this.BuildCallbackUrlForNotification("WorkflowEventDispatch", queueId);
		}

		public Uri BuildCallbackUrlForWorkflowEventCompleteNotification(string queueId)
		{
			return this.BuildCallbackUrlForNotification("WorkflowEventDispatch", queueId);
		}

		/// <summary>
		/// Uses the same host and port choice as the callbacks but passes no path.
		/// </summary>
		public Uri BuildRootUrl()
		{
			int port = (this.UseSsl ? this.WDSecurePort : this.WDUnsecurePort);
			string url = KTL.FormatHttpUrl(this.WDHostName, this.UseSsl, port, null);
			return new Uri(url);
		}

		private Uri BuildCallbackUrlForNotification(string method, string queueId)
		{
			// Example: brand "X", version 3, method "DeviceEventDispatch" and queue "q1" give
			// NotificationSubPathBase followed by "/XV3DeviceEventDispatch/q1".
			string url = $"{this.NotificationSubPathBase}/{this.Brand}V{this.OpenPlatformSoapAPIVersion}{method}/{queueId}";
			return this.BuildCallbackUrlFor(url);
		}

		private Uri BuildCallbackUrlFor(string path)
		{
			// When UseSsl is true but no secure endpoint was found, the port passed here is 0.
			int port = (this.UseSsl ? this.WDSecurePort : this.WDUnsecurePort);
			string url = KTL.FormatHttpUrl(this.WDHostName, this.UseSsl, port, path);
			// The Uri constructor throws UriFormatException if the formatted string is not a valid
			// absolute URI.
			Uri result = new Uri(url);
			return result;
		}
	}
}
