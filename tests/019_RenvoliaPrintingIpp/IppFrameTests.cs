/*
 * Round-trips IPP frames through IppFrameWriter.Serialize and the IppFrameReader parse methods,
 * then maps them to typed messages with IppMessageParser. A request is written as header and
 * attribute groups, with the document appended after them; ParseFrame splits the two again.
 * Responses are read from memory, and in one test from a stream that gives one byte per read, to
 * check that nested collections and arrays are rebuilt without duplicates. The last test covers an
 * operation without a typed message, a frame cut short, and a frame with no version.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Printing.Ipp;
using Xunit;

namespace Renvolia.Tests.Printing.Ipp
{
	/// <summary>IPP frames as the client writes them and the server reads them back (RFC 8010 encoding)</summary>
	public class IppFrameTests
	{
		private static byte[] Encode(IppFrame frame, byte[] document)
		{
			// Serialize writes only the header and attribute groups; the document is appended to
			// its bytes.
			var header = IppFrameWriter.Serialize(frame).GetBytesOrEmpty();
			return header.Concat(document).ToArray();
		}

		[Fact]
		public void Print_Job_Arrives_With_Its_Attributes_And_Document()
		{
			var document = Encoding.ASCII.GetBytes("\x1B%-12345X@PJL JOB\r\nHello\f\x1B%-12345X");
			var request = new IppPrintJobRequest
			{
				Version = IppVersion.Ipp11,
				RequestId = 7,
				PrinterUri = new Uri("ipp://127.0.0.1:631/ipp/printers/lab1"),
				RequestingUserName = "alice",
				JobName = "report.pcl",
				DocumentFormat = new[] { IppMimeMediaType.Pcl },
			};

			var frame = new IppRequestFrame();
			// ParseFrame returns the bytes that follow the end-of-attributes tag, which must be
			// exactly the appended document.
			var data = IppFrameReader.ParseFrame(Encode(request.Serialize(), document).AsSlice(), frame, CancellationToken.None);

			Assert.Equal(document, data.GetBytesOrEmpty());
			Assert.Equal(IppOperationId.PrintJob, frame.OperationId);
			Assert.Equal(IppVersion.Ipp11, frame.Version);
			Assert.Equal(7u, frame.RequestId);
			Assert.True(IppMessageParser.TryParseRequest(frame, out var message));
			var job = Assert.IsType<IppPrintJobRequest>(message);
			Assert.Equal("alice", job.RequestingUserName);
			Assert.Equal("report.pcl", job.JobName);
			Assert.Equal(new Uri("ipp://127.0.0.1:631/ipp/printers/lab1"), job.PrinterUri);
			// The Pcl constant is read back as its MIME string; Single also checks that only one
			// format arrived.
			Assert.Equal("application/vnd.hp-PCL", job.DocumentFormat!.Single().Value);
		}

		[Fact]
		public void A_Response_Carries_Its_Status_And_Printer_Group()
		{
			var response = new IppGetPrinterAttributesResponse
			{
				Version = IppVersion.Ipp20,
				RequestId = 3,
				StatusCode = IppStatusCode.SuccessfulOkIgnoredOrSubstitutedAttributes,
				StatusMessage = "successful-ok",
				Printer = new IppPrinterAttributes { PrinterName = "lab1", PrinterState = IppPrinterState.Idle, PrinterType = IppPrinterType.Color | IppPrinterType.Duplex },
			};

			// The synchronous ParseResponse reads from memory; ParseResponse<T> then builds the
			// typed response from the frame.
			var frame = IppFrameReader.ParseResponse(new ReadOnlyMemory<byte>(IppFrameWriter.Serialize(response.Serialize()).GetBytesOrEmpty()));
			var parsed = IppMessageParser.ParseResponse<IppGetPrinterAttributesResponse>(frame);

			Assert.Equal(IppStatusCode.SuccessfulOkIgnoredOrSubstitutedAttributes, parsed.StatusCode);
			Assert.Equal(3u, parsed.RequestId);
			Assert.Equal("successful-ok", parsed.StatusMessage);
			Assert.Equal("lab1", parsed.Printer.PrinterName);
			Assert.Equal(IppPrinterState.Idle, parsed.Printer.PrinterState);
			// Combined flag values must survive the round trip.
			Assert.Equal(IppPrinterType.Color | IppPrinterType.Duplex, parsed.Printer.PrinterType);
		}

		/// <summary>A network stream that hands over one byte a read, as a slow printer answers</summary>
		private sealed class OneByteStream : MemoryStream
		{
			public OneByteStream(byte[] bytes) : base(bytes) { }
			/// <summary>
			/// Each Read is limited to at most one byte, so a reader has to loop and resume in the
			/// middle of any value.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
			/// <summary>
			/// ReadAsync goes through the clamped Read, so asynchronous reads are limited to one
			/// byte too.
			/// </summary>
			public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => Task.FromResult(Read(buffer, offset, count));
		}

		[Fact]
		public async Task A_Response_Read_Piece_By_Piece_Keeps_Each_Value_Of_Its_Collections_Once()
		{
			var response = new IppResponseFrame(IppStatusCode.SuccessfulOk)
			{
				Version = IppVersion.Ipp20,
				RequestId = 9,
				OperationAttributes = new IppCollection { ["attributes-charset"] = IppCharset.Utf8, ["attributes-natural-language"] = IppNaturalLanguage.English },
				PrinterAttributes = new() { new IppCollection { ["media-col-ready"] = new IppCollection { ["media-size-name"] = IppKeyword.Return("iso_a4_210x297mm"), ["media-source"] = IppArray.Return(IppKeyword.Return("tray-1"), IppKeyword.Return("tray-2"), IppKeyword.Return("manual")) } } },
			};

			// The asynchronous ParseResponse must assemble the frame across many one-byte reads.
			var frame = await IppFrameReader.ParseResponse(new OneByteStream(IppFrameWriter.Serialize(response).GetBytesOrEmpty()), CancellationToken.None);

			var media = Assert.IsType<IppCollection>(frame.PrinterAttributes!.Single()["media-col-ready"]);
			Assert.Equal("iso_a4_210x297mm", media.Keyword("media-size-name"));
			// The exact list checks both order and count: a value added again when reading resumes
			// would show up as a fourth entry.
			Assert.Equal(new[] { "tray-1", "tray-2", "manual" }, media.Keywords("media-source"));
		}

		[Fact]
		public void Texts_And_Names_With_A_Language_Are_Read_Back_As_Written()
		{
			var response = new IppResponseFrame(IppStatusCode.SuccessfulOk)
			{
				Version = IppVersion.Ipp11,
				RequestId = 4,
				OperationAttributes = new IppCollection { ["attributes-charset"] = IppCharset.Utf8, ["attributes-natural-language"] = IppNaturalLanguage.French },
				PrinterAttributes = new() { new IppCollection { ["printer-info"] = IppTextWithLanguage.Return("Salle de réunion", IppNaturalLanguage.French), ["printer-name"] = IppNameWithLanguage.Return("lab1", IppNaturalLanguage.English), ["printer-location"] = IppText.Return("1st floor") } },
			};

			// printer-info is text with French, printer-name is a name with English, and
			// printer-location is plain text, so all three text forms are read back.
			var printer = IppFrameReader.ParseResponse(new ReadOnlyMemory<byte>(IppFrameWriter.Serialize(response).GetBytesOrEmpty())).PrinterAttributes!.Single();

			var info = Assert.IsType<IppTextWithLanguage>(printer["printer-info"]);
			Assert.Equal("Salle de réunion", info.Value);
			// The languages come back as lowercase tags: fr-fr for French and en-us for English.
			Assert.Equal("fr-fr", info.Language.Value);
			var name = Assert.IsType<IppNameWithLanguage>(printer["printer-name"]);
			Assert.Equal("lab1", name.Value);
			Assert.Equal("en-us", name.Language.Value);
			Assert.Equal("1st floor", printer.Text("printer-location"));
		}

		[Fact]
		public void Unknown_Operations_Are_Not_Parsed_And_Truncated_Frames_Are_Refused()
		{
			var bytes = IppFrameWriter.Serialize(new IppRequestFrame(IppOperationId.CupsGetPrinters)
			{
				Version = IppVersion.Ipp11,
				RequestId = 1,
				OperationAttributes = new IppCollection { ["attributes-charset"] = IppCharset.Utf8, ["attributes-natural-language"] = IppNaturalLanguage.English },
			}).GetBytesOrEmpty();

			// The reader accepts a frame for any operation id, and GetName gives this one's name.
			var frame = IppFrameReader.ParseRequest(new ReadOnlyMemory<byte>(bytes));
			Assert.Equal("CUPS-Get-Printers", frame.OperationId.GetName());
			// With no typed message for the operation, TryParseRequest returns false and sets
			// message to null.
			Assert.False(IppMessageParser.TryParseRequest(frame, out var message));
			Assert.Null(message);

			// the end-of-attributes tag is missing
			Assert.Throws<FormatException>(() => IppFrameReader.ParseRequest(new ReadOnlyMemory<byte>(bytes, 0, bytes.Length - 1)));
			// a frame without a version cannot be written
			Assert.Throws<ArgumentException>(() => { IppFrameWriter.Serialize(new IppRequestFrame(IppOperationId.GetJobs) { RequestId = 1 }); });
		}
	}
}
