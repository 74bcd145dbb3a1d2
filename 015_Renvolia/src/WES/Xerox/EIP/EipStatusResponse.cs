/*
 * Result of a device status check: the CAS flag, the auth server config and the pull-print app,
 * each lookup with its own Exception slot.
 */
namespace Renvolia.WES.Xerox.EIP
{
	using System;
	using System.CodeDom.Compiler;
	using System.Xml.Serialization;


	public class EipStatusResponse
	{

		public bool CasEnabled { get; set; }

		public EipServerConfig AuthServerConfig { get; set; }

		public Exception AuthError { get; set; }

		public XeroxEIPDevice.CustomServiceInfo PullPrintApp { get; set; }

		public Exception PullPrintError { get; set; }
	}
}
