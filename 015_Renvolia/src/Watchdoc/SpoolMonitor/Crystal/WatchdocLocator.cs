/*
 * Exposes this server's identity and connection endpoint through IWatchdocLocator. Most values are
 * forwarded live from the WatchdocContext; the port, object name and both requirement flags are
 * constants. As a MarshalByRefObject it can be used by reference across application domain or
 * remoting boundaries.
 */
using Renvolia.Serialization.Json;
using Renvolia.Security;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Crystal;
using Renvolia.Watchdoc.SpoolMonitor.Reports;
using Renvolia.Watchdoc.SpoolMonitor.Reports.Models;
using PdfSharp.Pdf.IO;
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using NodaTime;
using System.Xml.XPath;
using Renvolia.Authentication;
using Renvolia.Logging;
using Renvolia.Data;
using static Renvolia.Tools.KTL;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using Renvolia.Watchdoc.HAL;

	/// <summary>CrystalLocator V_3 :</summary>
	[DebuggerDisplay("Id={ServerId}, Dns={ServerDns}")]
	public sealed class WatchdocLocator : MarshalByRefObject, IWatchdocLocator
	{
		public WatchdocContext Context { get; }

		public WatchdocLocator(WatchdocContext context)
		{
			this.Context = context;
		}

		public string ServerId => this.Context.ServerId;

		public string ServerName => this.Context.ServerName;

		public string ServerDns => this.Context.ServerDns;

		/// <summary>
		/// Constant; it does not come from the context.
		/// </summary>
		public int ServerPort => 5744;

		public string ServerAliasDns => this.Context.ServerAliasDns;

		/// <summary>
		/// ToArray gives each caller a new array, so callers cannot change the context's tags
		/// through it.
		/// </summary>
		public string[] ServerTags => this.Context.ServerTags.ToArray();

		public string ServerVersion => this.Context.ServerVersion;

		public bool IsPasswordRequired => false;

		public bool IsSslRequired => false;

		public string CrystalObjectName => "Watchdoc";

		public Uri CrystalUri => new Uri("tcp://" + this.ServerDns + ":" + this.ServerPort + "/" + this.CrystalObjectName);
	}
}
