/*
 * Exposes the settings of a device instance, each read on demand from the instance's configuration
 * node with a fixed default. Keyboard and card domains both resolve to the one configured user
 * domain. Some values take both a checkout/ or top-level path and a netpod/ path.
 * ItemGetDependencies collects the referenced user directory and pricing scheme as replicable
 * items. CreateSessionHandler passes a queue, this instance and its DeviceType to
 * PodDeviceSessionHandler to build the WesDeviceSessionHandler.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Tools;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.NetPod;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES;

namespace Renvolia.Watchdoc.Instances
{

	#region NetPodInstance

	public class NetPodInstance : WesInstance
	{
		// This is used when creating the Wes instances
		public NetPodInstance(WatchdocContext context, string id)
			: base(context, id) { }

		#region Xml Configuration

		public string PrinterType
		{
			get { return m_config.GetString("printer-type", "MFP_GENERIC"); }
		}

		public string AuthenticationMode
		{
			get { return m_config.GetString("auth-mode", "KEY"); }
		}

		public string AuthenticationType
		{
			get { return m_config.GetString("auth-type", "LOGIN"); }
		}

		public string UserDomain
		{
			// When neither domain path is set, this falls back to the context's default directory.
			get { return m_config.GetString("domain", "netpod/domain", Context.Directories.DefaultDirectory); }
		}

		public override string KeyboardDomain
		{
			get { return this.UserDomain; }
		}

		public override string CardDomain
		{
			get { return this.UserDomain; }
		}

		public XmlNodeList AuthenticationParams
		{
			get { return m_config.SelectNodes("auth-params/auth-param"); }
		}

		public override string SelfRegMode
		{
			get { return m_config.GetString("auth-self-reg", "NONE"); }
		}

		public override bool QuotaEnabled
		{
			// Quota is on for every instance of this class, whatever the configuration says.
			get { return true; }
		}

		public string GetAuthParam( string name, string defaultValue )
		{
			// The XPath is built from the parameter name: for example, name "pin" gives
			// auth-params/auth-param[@name="pin"]/@value. If no such parameter exists,
			// defaultValue is returned.
			return m_config.GetString("auth-params/auth-param[@name=\"" + name + "\"]/@value", defaultValue);
		}

		public bool IsCardStop
		{
			get { return m_config.GetBoolean("card-stop", true); }
		}

		public string SessionMode
		{
			get { return m_config.GetString("session-mode", "UNBLOCKALL_THEN_COPY"); }
		}

		public string PmvCopy
		{
			get { return m_config.GetString("checkout/pmv-code", "netpod/pmv-code", null); }
		}

		public string PmvPrint
		{
			get { return m_config.GetString("checkout/pmv-print-code", "netpod/pmv-print-code", null); }
		}

		public string PricingCopy
		{
			get { return m_config.GetString("checkout/copy-default-pricing", null); }
		}

		public int TimeoutSession
		{
			get { return m_config.GetInt("timeout/session", 60); }
		}

		public int TimeoutKey
		{
			get { return m_config.GetInt("timeout/key", 30); }
		}

		public int TimeoutPage
		{
			get { return m_config.GetInt("timeout/page", 3); }
		}

		public int TimeoutTransaction
		{
			get { return m_config.GetInt("timeout/transaction", 5); }
		}

		public bool IsBeepGlobal
		{
			get { return m_config.GetBoolean("beep/global", true); }
		}

		public bool IsBeepLogin
		{
			get { return m_config.GetBoolean("beep/login", true); }
		}

		public bool IsBeepSession
		{
			get { return m_config.GetBoolean("beep/session", true); }
		}

		public bool IsBeepPage
		{
			get { return m_config.GetBoolean("beep/page", false); }
		}

		#endregion

		public override List<IReplicableItem> ItemGetDependencies()
		{
			var deps = new List<IReplicableItem>();

			// This is read with a null default, unlike UserDomain, so an unset domain adds no
			// directory dependency instead of pulling in the default directory.
			string domain = m_config.GetString("domain", "netpod/domain", null);
			if (!String.IsNullOrEmpty(domain))
			{
				var dir = Context.Directories[domain];
				// A domain name that resolves to no directory is skipped, and the pricing check
				// below skips an unknown scheme the same way.
				if (dir != null) deps.Add(new ReplicableUserDirectory(dir));
			}

			string pricing = this.PricingCopy;
			if (!String.IsNullOrEmpty(pricing))
			{
				var scheme = this.Context.Pricings[pricing];
				if (scheme != null) deps.Add(scheme);
			}

			// The list may be empty, but unlike InstanceBase's version it is never null.
			return deps;
		}

		public override Renvolia.WES.WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			return PodDeviceSessionHandler.CreateFromQueue(queue, this, this.DeviceType);
		}
	}

	#endregion

}
