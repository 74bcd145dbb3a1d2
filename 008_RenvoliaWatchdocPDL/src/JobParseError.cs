/*
 * Collects parse messages in arrival order and exposes the newest one through scalar properties
 * such as IsFatal, Code and Position. AddMessage appends each message, makes it the last one, and
 * logs fatal ones as a single line. FriendlyReason renders every message, newest first, using
 * localized code names when an application language pack is available.
 */
using System;
using System.Collections.Generic;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;

namespace Renvolia.Watchdoc.PDL
{
	public sealed class JobParseError
	{
		private static readonly SiouxSink Sioux = new SiouxSink(nameof(PDL), nameof(JobParseError));

		private readonly List<JobParseErrorMessage> m_messages = new List<JobParseErrorMessage>(capacity: 1);
		/// <summary>
		/// Starts as Empty, so before any message is added, IsFatal is false, Position is -1 and
		/// Path reads "-".
		/// </summary>
		private JobParseErrorMessage m_last = JobParseErrorMessage.Empty;


		public void AddMessage(bool fatal, JobParseErrorCode code, string message, string path, long position, string parser)
		{
			var info = new JobParseErrorMessage(fatal, code, message, path, position, parser);

			this.m_last = info;
			this.m_messages.Add(info);

			if (info.IsFatal && Sioux.IsError)
			{
				// Newlines are replaced so each fatal message becomes one log line.
				Sioux.Error(info.ToString().Replace(Environment.NewLine, " "));
			}
		}

		public bool IsFatal => this.m_last.IsFatal;

		public JobParseErrorCode Code => this.m_last.Code;

		public string Reason => this.m_last.Message;

		public long Position => this.m_last.Position;

		/// <summary>Name of the parser that generated this error</summary>
		public string Parser => this.m_last.Parser;

		public string Path => this.m_last.Path ?? "-";

		public long Count => this.m_messages.Count;

		public IList<JobParseErrorMessage> Messages => this.m_messages;

		public JobParseErrorMessage LastMessage => this.m_last;

		public string FriendlyReason
		{
			get
			{
				if (this.m_messages.Count == 0) return string.Empty;
				var lines = new string[this.m_messages.Count];
				// Filling the array from the end puts the newest message first: with three
				// messages, the first one added lands at index 2.
				int p = this.m_messages.Count - 1;
				foreach (var error in this.m_messages)
				{
					var key = WmlMessages.CurrentApplication == null ? error.Code.ToString() : WmlMessages.CurrentApplication.GetLanguagePack(null, false).GetMessage("parse/code/" + error.Code);
					// The position is shown in hex only when it is not negative; for example, 255
					// becomes " at 0xFF".
					lines[p] = "[" + error.Parser + "] " + key + ": " + error.Message + (error.Position >= 0 ? (" at 0x" + error.Position.ToString("X")) : string.Empty) + (error.Path != null ? " in " + error.Path : string.Empty);
					--p;
				}
				return string.Join(Environment.NewLine, lines);
			}
		}

		public override string ToString()
		{
			return this.FriendlyReason;
		}

	}
}
