/*
 * Checks that a Print-Job request built with the spool side's IppMessage is read back correctly by
 * the server-side frame reader and message parser, and that IppMessage.ValidateMessage rejects
 * incomplete requests. PrintJob builds the message. Each test turns it into bytes through
 * IppStream.FromIppMessage and hands them to IppFrameReader.ParseFrame, which fills an
 * IppRequestFrame and returns the trailing document bytes. IppMessageParser.TryParseRequest then
 * maps that frame to a typed request. The second test also requires the stream to give the same
 * bytes when copied one byte at a time and again after a rewind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Renvolia.Memory.Text;
using Renvolia.Printing.Ipp;
using Renvolia.Spooling.IPP;
using Renvolia.Spooling.IPP.Models;
using Renvolia.Spooling.IPP.Serialisation;
using Xunit;
using OperationAttributes = Renvolia.Spooling.IPP.OperationAttributes;

namespace Renvolia.Tests.Spooling
{
	/// <summary>The Print-Job request of the IPP spool sender, as the IPP server of the program reads it</summary>
	public class IppMessageTests
	{
		/// <summary>The message that IppSender.SendSpool builds, with the printer-uri that IppClient.SendIppMessage adds</summary>
		private static Renvolia.Spooling.IPP.Serialisation.IppMessage PrintJob(string user, string title)
		{
			// A request keeps its operation id in StatusOrOperationId, cast from the enum to
			// ushort. Constraints supplies the rules that ValidateMessage checks in the third
			// test. The attribute dictionary compares its keys ordinally.
			var message = new Renvolia.Spooling.IPP.Serialisation.IppMessage(IppMessageType.Request)
			{
				VersionNumber = IPPConsts.IPP11,
				RequestId = 42,
				StatusOrOperationId = (ushort) Renvolia.Spooling.IPP.IppOperationId.PrintJob,
				Charset = "utf-8",
				LangCode = "en-us",
				Constraints = Renvolia.Spooling.IPP.IppMessages.PrintJobRequestConstraints.Instance,
				OperationAttributes = new Dictionary<AsciiString, IIppValue>(AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.RequestingUserName), Renvolia.Spooling.IPP.Serialisation.IppValue.FromValue(user, IppValueTags.NameWithoutLang) },
					{ IppKeywords.AsAsciiString(OperationAttributes.JobName), Renvolia.Spooling.IPP.Serialisation.IppValue.FromValue(title, IppValueTags.NameWithoutLang) },
				}
			};
			// printer-uri is set with the indexer after construction, so it replaces any existing
			// entry instead of throwing on a duplicate key as the initializer's Add would.
			message.OperationAttributes[IppKeywords.AsAsciiString(OperationAttributes.PrinterUri)] = Renvolia.Spooling.IPP.Serialisation.IppValue.FromValue("ipp://127.0.0.1:631/ipp/printers/lab1", IppValueTags.Uri);
			return message;
		}

		[Fact]
		public void Print_Job_Of_The_Spool_Sender_Reaches_The_Ipp_Server_With_Its_Attributes_And_Document()
		{
			// The IPP layer treats these bytes as opaque; the test only checks that they come back
			// unchanged after the attribute groups.
			var document = Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\nshowpage\n");
			var message = PrintJob("bob", "invoice.ps");
			// SpoolData supplies the document that follows the attribute groups in the encoded
			// body.
			message.SpoolData = new MemoryStream(document);

			var body = new MemoryStream();
			using (var stream = IppStream.FromIppMessage(message))
			{
				stream.CopyTo(body);
			}

			var frame = new IppRequestFrame();
			// ParseFrame fills frame with the header and attribute groups and returns whatever
			// follows them; the next assertion checks that this is exactly the document.
			var data = IppFrameReader.ParseFrame(body.ToArray().AsSlice(), frame, CancellationToken.None);
			Assert.Equal(document, data.GetBytesOrEmpty());
			// The version and request id are checked on the raw frame before typed parsing, so a
			// failure here points at the header and not at the parser.
			Assert.Equal(IppVersion.Ipp11, frame.Version);
			Assert.Equal(42u, frame.RequestId);
			Assert.True(IppMessageParser.TryParseRequest(frame, out var request));
			// TryParseRequest picks the typed request from the operation id; IsType then requires
			// it to be a Print-Job request.
			var job = Assert.IsType<IppPrintJobRequest>(request);
			Assert.Equal("bob", job.RequestingUserName);
			Assert.Equal("invoice.ps", job.JobName);
			Assert.Equal(new Uri("ipp://127.0.0.1:631/ipp/printers/lab1"), job.PrinterUri);
		}

		[Fact]
		public void Print_Job_Read_In_Small_Pieces_Or_Again_After_A_Rewind_Keeps_Its_Attributes_And_Document()
		{
			var document = Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\nshowpage\n");
			var message = PrintJob("bob", "invoice.ps");
			message.SpoolData = new MemoryStream(document);

			using (var stream = IppStream.FromIppMessage(message))
			{
				var first = new MemoryStream();
				// A buffer size of 1 makes every read return at most one byte, so the boundaries
				// between header, attributes and document are crossed one byte at a time.
				stream.CopyTo(first, 1);
				// After seeking to 0 the stream must start over, document included, because the
				// second copy has to equal the first.
				stream.Seek(0, SeekOrigin.Begin);
				var again = new MemoryStream();
				stream.CopyTo(again);
				Assert.Equal(first.ToArray(), again.ToArray());

				var frame = new IppRequestFrame();
				// The byte-by-byte copy is parsed as well, to show it is a complete frame and not
				// just equal to the other copy.
				var data = IppFrameReader.ParseFrame(first.ToArray().AsSlice(), frame, CancellationToken.None);
				Assert.Equal(document, data.GetBytesOrEmpty());
				Assert.True(IppMessageParser.TryParseRequest(frame, out var request));
				Assert.Equal("bob", Assert.IsType<IppPrintJobRequest>(request).RequestingUserName);
			}
		}

		[Fact]
		public void A_Message_Without_Charset_Or_Breaking_A_Constraint_Is_Not_Valid()
		{
			// A job template group holding copies = 2; with it the Print-Job constraints accept
			// the message, and without it they do not, as the last check shows.
			var copies = new Dictionary<AsciiString, IIppValue> { { IppKeywords.AsAsciiString(JobTemplatesAttributes.Copies), Renvolia.Spooling.IPP.Serialisation.IppValue.FromValue(2, IppValueTags.Integer) } };
			var message = PrintJob("bob", "invoice.ps");
			message.JobAttributes = new List<Dictionary<AsciiString, IIppValue>> { copies };
			// error is passed as the assertion message, so a failing validation shows its reason.
			Assert.True(message.ValidateMessage(out var error), error);

			// Only the charset changes from the accepted message, so the exact error text must
			// name it.
			message.Charset = null;
			Assert.False(message.ValidateMessage(out error));
			Assert.Equal("IppRequest requires charset", error);

			// requesting-user-name is at most 255 characters
			message = PrintJob(new string('x', 256), "invoice.ps");
			message.JobAttributes = new List<Dictionary<AsciiString, IIppValue>> { copies };
			// A 256-character name is one past the limit; the check only requires that the error
			// names the attribute.
			Assert.False(message.ValidateMessage(out error));
			Assert.Contains("requesting-user-name", error);

			// the job template group is required
			message = PrintJob("bob", "invoice.ps");
			// Apart from the missing JobAttributes this is the message accepted first, so that
			// absence alone causes the failure.
			Assert.False(message.ValidateMessage(out error));
			Assert.Equal("JobAttributes is required", error);
		}
	}
}
