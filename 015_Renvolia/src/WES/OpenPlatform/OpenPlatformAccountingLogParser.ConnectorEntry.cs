/*
 * Tracks, per job id, whether a job log entry, a mail connector entry and a save-as-file connector
 * entry were found, each as a flag with a dynamically typed value.
 */
using System.Diagnostics;
using Renvolia.Diagnostics;

namespace Renvolia.WES.OpenPlatform
{
	public static partial class OpenPlatformAccountingLogParser
	{
		/// <summary>
		/// One static instance shared by every part of this partial class.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WESOPENPLATORM", "OpenPlatformAccountingLogParser");

		[DebuggerDisplay("JobLogWithConnectorLogEntry[JobId={JobId} / HaveMailConnectorLogEntry={HaveMailConnectorLogEntry} / SaveAsFileConnectorLogEntry={SaveAsFileConnectorLogEntry} ]")]
		private class JobLogWithConnectorLogEntry
		{
			/// <summary>
			/// Starts with both connector flags false and entries null; the job entry keeps its
			/// defaults until set.
			/// </summary>
			public JobLogWithConnectorLogEntry(string jobId)
			{
				this.JobId = jobId;

				this.HaveMailConnectorLogEntry = false;
				this.MailConnectorLogEntry = null;

				this.HaveSaveAsFileConnectorLogEntry = false;
				this.SaveAsFileConnectorLogEntry = null;
			}

			public string JobId { get; private set; }


			public bool HaveJobLogEntry { get; set; }
			public dynamic JobLogEntry { get; set; }



			/// <summary>
			/// Each flag is stored apart from its entry, so both must be assigned to stay
			/// consistent.
			/// </summary>
			public bool HaveMailConnectorLogEntry { get; set; }
			public dynamic MailConnectorLogEntry { get; set; }


			public bool HaveSaveAsFileConnectorLogEntry { get; set; }
			public dynamic SaveAsFileConnectorLogEntry { get; set; }
		}


	}
}
