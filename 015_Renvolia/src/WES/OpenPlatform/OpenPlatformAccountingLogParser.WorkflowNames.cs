/*
 * Lists the workflow kinds that the accounting log parser tells apart, as a private enum nested in
 * the static partial parser class. Unknown is declared first, so it takes the value zero, which is
 * also the enum's default value.
 */
using Renvolia.Diagnostics;
using Renvolia.WES;
using Renvolia.WES.OpenPlatform;
using Renvolia.WES.OpenPlatform.SoapManagement;
using Renvolia.Watchdoc.SpoolMonitor;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace Renvolia.WES.OpenPlatform
{
	public static partial class OpenPlatformAccountingLogParser
	{
		/// <summary>
		/// Members take consecutive values from zero in declaration order, so inserting or
		/// reordering members changes the numbers of every member after that point.
		/// </summary>
		private enum WorkflowNames
		{
			Unknown,
			Copy,
			InterruptCopy,
			FaxSend,
			IfaxSend,
			PollingReceive,
			FaxForward,
			FaxReceive,
			EmailReceive,
			DirectFaxSend,
			SaveAsFile,
			EmailSend,
			RemoteScan,
			WSScan,
			EmailNotification,
			Print,
			MailBoxPrint,
			EfilingPrint,
			WSPrint,
			PollingReceivePrint,
			PollingSend,
			ListPrint,
			AutoSupplyOrder,
			ReportSend,
			EfilingStore,
			Report
		}
	}
}
