/*
 * Delivers a scanned document, held as bytes plus a file name, by mail, to a folder, or both. The
 * three public entry points all lead to _sendDocumentAsync, where a null token means no mail and a
 * null folder means no file. The mail goes out first through SendScanEngine with the document
 * attached. The bytes are then written to a path that GetPathInFolder keeps inside the target
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.SpoolMonitor.Reports;

namespace Renvolia.Watchdoc.SpoolMonitor.Scan
{
	public class DocumentHandler
	{
		private WatchdocContext Context { get; }
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "DocumentHandler");
		public DocumentHandler(WatchdocContext context)
		{
			this.Context = context;
		}
		public Task SendDocumentByMail((byte[] bytes, string filename) document, Token userToken, string message, CancellationToken ct)
		{
			return this._sendDocumentAsync(document, userToken, null, message, ct);
		}

		public Task SendDocumentToFolder((byte[] bytes, string filename) document, string folderPathRecipient, CancellationToken ct)
		{
			return this._sendDocumentAsync(document, null, folderPathRecipient, null, ct);
		}
		public Task SendDocumentByMailAndToFolder((byte[] bytes, string filename) document, Token userToken, string folderPathRecipient, string message, CancellationToken ct)
		{
			return this._sendDocumentAsync(document, userToken, folderPathRecipient, message, ct);
		}
		private async Task _sendDocumentAsync((byte[] bytes, string filename) document, Token userToken, string folderPathRecipient, string message, CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info($"Received document[{document.filename}]");
			// Mail is handled before the folder write, so a mail failure or cancellation leaves
			// the file unwritten.
			if (userToken != null)
			{
				if (Sioux.IsInfo) Sioux.Info($"Sending document[{document.filename}] by mail to user[Domain[{userToken.Domain}] Account[{userToken.Account}] Mail[{userToken.EMail}]]");
				// The attachment reads straight from the document bytes, and the callback passed
				// to the engine ignores the send result.
				var attachments = new List<Attachment>(1) { new Attachment(new MemoryStream(document.bytes), document.filename) };
				using (SendScanEngine engineSendScan = new SendScanEngine(this.Context))
				{
					await engineSendScan.SendScanNotification(userToken, message, attachments, (mail, error, state) => { }, null, ct);
				}
			}
			if (folderPathRecipient != null)
			{
				if (Sioux.IsInfo) Sioux.Info($"Writting document[{document.filename}] to folder[{folderPathRecipient}]");
				File.WriteAllBytes(GetPathInFolder(folderPathRecipient, document.filename), document.bytes);
			}
		}
		/// <summary>
		/// Resolves the combined path and requires it to lie strictly inside the folder, compared
		/// case-insensitively; an empty folder means the current directory. Example: folder
		/// C:\scans with "..\x.pdf" resolves to C:\x.pdf, which lacks the C:\scans\ prefix and
		/// throws. A name that resolves to the folder itself is also rejected.
		/// </summary>
		private static string GetPathInFolder(string folder, string filename)
		{
			string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			string target = Path.GetFullPath(Path.Combine(baseFull, filename));
			string prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) || baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString())
				? baseFull
				: baseFull + Path.DirectorySeparatorChar;
			if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || target.Length == prefix.Length)
			{
				throw new ArgumentException("The document name '" + filename + "' does not designate a file inside folder '" + folder + "'", nameof(filename));
			}
			return target;
		}
		/// <summary>
		/// Returns the file's bytes with only its name, in the tuple shape the send methods take.
		/// </summary>
		public (byte[] bytes, string filename) GetDocument(string path)
		{
			return (File.ReadAllBytes(path), Path.GetFileName(path));
		}
	}
}
