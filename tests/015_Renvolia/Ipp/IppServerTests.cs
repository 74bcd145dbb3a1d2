/*
 * Tests the server's IPP printers end to end: a class fixture starts the real server process once
 * for all tests with IPP on, a two-user XML directory and a universal queue 'lab1', and the tests
 * post binary IPP requests over HTTPS to it and parse the answers. Helpers build Print-Job,
 * per-job and Get-Jobs requests, poll until the queue has analysed a job, and read the job's
 * record and document from the queue's store on disk. As the tests share one server and queue,
 * they cancel or wait out the jobs they create. The restart test runs two servers of its own, one
 * after the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Memory;
using IppFrameReader = Renvolia.Printing.Ipp.IppFrameReader;
using IppResponseFrame = Renvolia.Printing.Ipp.IppResponseFrame;
using PrintingIpp = Renvolia.Printing.Ipp;
using Renvolia.Memory.Text;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.IPP;
using Renvolia.Spooling.IPP.Serialisation;
using Renvolia.Spooling.IPP.Models;
using OperationAttributes = Renvolia.Spooling.IPP.OperationAttributes;
using Renvolia.Tests.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Ipp
{
	/// <summary>The server's IPP printers (IppServerManager), started as the program starts them, asked by the IPP client of the spooler (016)</summary>
	public class IppServerTests : IClassFixture<IppServerTests.Server>
	{

		/// <summary>The server, started by its own program (ServerProcess) from the shipped configuration, with the IPP server on, an XML directory holding 'jdoe' and 'asmith' and a universal queue 'lab1'</summary>
		public sealed class Server : IDisposable
		{
			private readonly ServerProcess m_process;

			/// <summary>
			/// The web server's port, written into the configuration; Send posts IPP requests to
			/// it.
			/// </summary>
			public int Port { get; } = ServerProcess.FreePort();

			public Server()
			{
				string users = Path.Combine(ServerProcess.NewFolder(), "users.xml");
				File.WriteAllText(users, "<directory><users><user id=\"jdoe\"><password>s3cret</password></user><user id=\"asmith\"><password>pa55</password></user></users></directory>");
				// The callback edits the shipped configuration document: web port, IPP on, this
				// machine's DNS name, then extra directories and queues appended under the root.
				m_process = new ServerProcess(config =>
				{
					config.SelectSingleNode("config/dsp/web/server-port").InnerText = this.Port.ToString();
					config.SelectSingleNode("config/dsp/ipp/server-enabled").InnerText = "true";
					// the printer URIs name this machine's loopback
					config.SelectSingleNode("config/general").AppendChild(config.CreateElement("server-dns")).InnerText = "127.0.0.1";
					// A fragment lets both the directories and the queues elements be appended in
					// one step.
					var extra = config.CreateDocumentFragment();
					extra.InnerXml = "<directories><default-directory>corp</default-directory><directory id='corp'><authority>XMLAUTH</authority><repository-path>" + users + "</repository-path></directory></directories>"
						+ "<queues><queue id='lab1'><queue-type>UNIVERSAL</queue-type><queue-name>lab1</queue-name></queue></queues>";
					config.DocumentElement.AppendChild(extra);
				});
			}

			public void Dispose()
			{
				// Stop ends the server process before its resources are released.
				m_process.Stop();
				m_process.Dispose();
			}
		}

		private readonly Server m_server;

		/// <summary>
		/// xUnit passes the one shared Server fixture to every test instance.
		/// </summary>
		public IppServerTests(Server server) => m_server = server;

		/// <summary>
		/// Plain ASCII text, so Stored's File.ReadAllText gives back the same string for
		/// comparison.
		/// </summary>
		private static readonly byte[] Document = Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n/Helvetica findfont 12 scalefont setfont 72 720 moveto (report) show\nshowpage\n");

		/// <summary>Sends a request as the spooler's IPP client encodes it (its operation attributes, job attributes and document), over HTTPS that accepts the server's own self-signed certificate, and reads the answer as the IPP library (019) does</summary>
		private async Task<IppResponseFrame> Send(string printer, ushort version, ushort operation, string user = null, Action<IppMessage> fill = null)
		{
			// The same URI is both the HTTP target and the printer-uri attribute.
			string uri = $"https://127.0.0.1:{m_server.Port}/ipp/printers/{printer}";
			var message = new IppMessage(IppMessageType.Request)
			{
				VersionNumber = version,
				RequestId = 1,
				StatusOrOperationId = operation,
				Charset = "utf-8",
				LangCode = "en-us",
				OperationAttributes = new Dictionary<AsciiString, IIppValue>(AsciiString.Comparer.Ordinal)
				{
					{ IppKeywords.AsAsciiString(OperationAttributes.PrinterUri), IppValue.FromValue(uri, IppValueTags.Uri) },
				},
			};
			// Without a user no requesting-user-name is sent, which is how the tests ask as an
			// anonymous user.
			if (user != null) Add(message, OperationAttributes.RequestingUserName, IppValue.FromValue(user, IppValueTags.NameWithoutLang));
			// The callback adds operation-specific attributes after the required ones.
			fill?.Invoke(message);
			var request = (HttpWebRequest) WebRequest.Create(uri);
			request.Method = "POST";
			request.ContentType = "application/ipp";
			// Accepts every certificate, as the server's own is self-signed.
			request.ServerCertificateValidationCallback = (_, _, _, _) => true;
			// The request body is written and closed before GetResponseAsync, so the whole message
			// is sent first.
			using (var body = await request.GetRequestStreamAsync())
			using (var stream = IppStream.FromIppMessage(message))
			{
				await stream.CopyToAsync(body);
			}
			// The refusal tests depend on IPP errors arriving as status codes inside an HTTP
			// response that this call does not throw on.
			using var response = (HttpWebResponse) await request.GetResponseAsync();
			var bytes = new MemoryStream();
			await response.GetResponseStream().CopyToAsync(bytes);
			return IppFrameReader.ParseResponse(bytes.ToArray().AsMemory());
		}

		/// <summary>
		/// The indexer replaces any attribute already set under that name.
		/// </summary>
		private static void Add(IppMessage message, OperationAttributes name, IppValue value) => message.OperationAttributes[IppKeywords.AsAsciiString(name)] = value;

		/// <summary>Print-Job of <see cref="Document"/> named 'report' in two copies, as IppSender builds it</summary>
		private Task<IppResponseFrame> PrintJob(string user) => Send("lab1", IPPConsts.IPP11, (ushort) IppOperationId.PrintJob, user, message =>
		{
			Add(message, OperationAttributes.JobName, IppValue.FromValue("report", IppValueTags.NameWithoutLang));
			// One job-attribute group holding copies = 2.
			message.JobAttributes = [ new Dictionary<AsciiString, IIppValue> { { IppKeywords.AsAsciiString(JobTemplatesAttributes.Copies), IppValue.FromValue(2, IppValueTags.Integer) } } ];
			// The document goes after the attributes as the spool data.
			message.SpoolData = new MemoryStream(Document);
		});

		private Task<IppResponseFrame> JobOperation(IppOperationId operation, string user, int jobId) => Send("lab1", IPPConsts.IPP11, (ushort) operation, user, message => Add(message, OperationAttributes.JobId, IppValue.FromValue(jobId, IppValueTags.Integer)));

		/// <summary>Asks for the job's attributes as its owner until the queue has analysed it, which gives the job to its owner</summary>
		private async Task<IppResponseFrame> Analysed(int jobId)
		{
			var started = Stopwatch.StartNew();
			IppResponseFrame response;
			while ((response = await JobOperation(IppOperationId.GetJobAttributes, "jdoe", jobId)).StatusCode != PrintingIpp.IppStatusCode.SuccessfulOk && started.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(100);
			return response;
		}

		/// <summary>
		/// No job groups at all, as for an anonymous user, gives an empty array.
		/// </summary>
		private async Task<int[]> ListedJobs(string user) => (await Send("lab1", IPPConsts.IPP11, (ushort) IppOperationId.GetJobs, user)).JobAttributes?.Select(job => job.Integer("job-id").Value).ToArray() ?? [ ];

		/// <summary>The job of the store of the queue (JobStore, under the data folder of Renvolia.exe): its record and its document</summary>
		private static (JsonObject Record, string Document) Stored(string jobId)
		{
			// Records lie as JSON under Jobs/lab1, and documents under Spools/JobStore in a folder
			// named by the id's first two characters, e.g. id "4f1c9a" gives
			// Spools/JobStore/4f/4f1c9a.bin.
			string data = Path.Combine(ServerProcess.AppFolder, "data");
			string record = Path.Combine(data, "JobStore.jsdb", "Jobs", "lab1", jobId + ".json");
			string document = Path.Combine(data, "Spools", "JobStore", jobId.Substring(0, 2), jobId + ".bin");
			// A missing file gives null, which the tests use to see a job deleted.
			return (File.Exists(record) ? CrystalJson.ParseObject(File.ReadAllText(record)) : null, File.Exists(document) ? File.ReadAllText(document) : null);
		}

		[Fact]
		public async Task Get_Printer_Attributes_Answers_With_The_Queue_As_Printer()
		{
			var response = await Send("lab1", IPPConsts.IPP11, (ushort) IppOperationId.GetPrinterAttributes);

			Assert.Equal(PrintingIpp.IppStatusCode.SuccessfulOk, response.StatusCode);
			Assert.Equal(PrintingIpp.IppValues.Name("lab1"), response.PrinterAttributes[0].Get("printer-name"));
			Assert.Equal(PrintingIpp.IppValues.Boolean(true), response.PrinterAttributes[0].Get("printer-is-accepting-jobs"));
		}

		[Fact]
		public async Task An_Unsupported_Version_Operation_Or_Printer_Is_Refused_With_Its_Status()
		{
			// Version 0x0900 stands for IPP 9.0 (major byte 9, minor 0), which the server doesn't
			// support.
			Assert.Equal(PrintingIpp.IppStatusCode.ServerErrorVersionNotSupported, (await Send("lab1", 0x0900, (ushort) IppOperationId.GetPrinterAttributes)).StatusCode);
			Assert.Equal(PrintingIpp.IppStatusCode.ServerErrorOperationNotSupported, (await Send("lab1", IPPConsts.IPP11, 0x3333)).StatusCode);
			// No queue is named 'nowhere'.
			Assert.Equal(PrintingIpp.IppStatusCode.ClientErrorNotFound, (await Send("nowhere", IPPConsts.IPP11, (ushort) IppOperationId.GetPrinterAttributes)).StatusCode);
		}

		[Fact]
		public async Task Print_Job_Arrives_In_The_Queue_With_Its_Attributes_And_Document()
		{
			var response = await PrintJob("jdoe");

			Assert.Equal(PrintingIpp.IppStatusCode.SuccessfulOk, response.StatusCode);
			var job = response.JobAttributes[0];
			Assert.True(job.Integer("job-id") > 0);
			// Right after Print-Job the job is still pending, before the queue analyses it.
			Assert.Equal(PrintingIpp.IppJobState.Pending, job.Enum<PrintingIpp.IppJobState>("job-state"));
			// the job waits in the queue's store to be released, under the id that ends its job-uri
			var (record, document) = Stored(Path.GetFileName(job.Uri("job-uri").AbsolutePath));
			Assert.Equal("report", record.Get<string>("Title"));
			// The user is recorded under the directory id 'corp'.
			Assert.Equal("corp\\jdoe", record.Get<string>("UserId"));
			Assert.Equal("IPP", record.Get<string>("OriginalJobSource"));
			Assert.Equal(job.Integer("job-id").ToString(), record.Get<string>("OriginalJobId"));
			Assert.Equal(Encoding.ASCII.GetString(Document), document);

			// Waiting for analysis first lets the cancel reach the job, so no pending job is left
			// for other tests.
			await Analysed(job.Integer("job-id").Value);
			await JobOperation(IppOperationId.CancelJob, "jdoe", job.Integer("job-id").Value);
		}

		[Fact]
		public async Task The_Owner_Reads_Lists_And_Cancels_His_Job_That_Another_User_Neither_Sees_Nor_Reaches()
		{
			var printed = (await PrintJob("jdoe")).JobAttributes[0];
			int id = printed.Integer("job-id").Value;

			var job = (await Analysed(id)).JobAttributes[0];
			Assert.Equal("report", job.Name("job-name"));
			Assert.Equal("corp\\jdoe", job.Name("job-originating-user-name"));
			// After analysis the job is held in the queue for release.
			Assert.Equal(PrintingIpp.IppJobState.PendingHeld, job.Enum<PrintingIpp.IppJobState>("job-state"));
			Assert.Contains(id, await ListedJobs("jdoe"));

			// another user does not see it nor reach it, an anonymous user sees no job
			Assert.DoesNotContain(id, await ListedJobs("asmith"));
			Assert.Empty(await ListedJobs(null));
			// Another user gets not-authorized rather than not-found, though the job exists.
			Assert.Equal(PrintingIpp.IppStatusCode.ClientErrorNotAuthorized, (await JobOperation(IppOperationId.GetJobAttributes, "asmith", id)).StatusCode);
			Assert.Equal(PrintingIpp.IppStatusCode.ClientErrorNotAuthorized, (await JobOperation(IppOperationId.CancelJob, "asmith", id)).StatusCode);

			Assert.Equal(PrintingIpp.IppStatusCode.SuccessfulOk, (await JobOperation(IppOperationId.CancelJob, "jdoe", id)).StatusCode);
			// Once cancelled, the job is gone both over IPP and from the store.
			Assert.Equal(PrintingIpp.IppStatusCode.ClientErrorNotFound, (await JobOperation(IppOperationId.GetJobAttributes, "jdoe", id)).StatusCode);
			Assert.Null(Stored(Path.GetFileName(printed.Uri("job-uri").AbsolutePath)).Record);
		}

		[Fact]
		public async Task Requests_That_Miss_Their_User_Job_Or_Document_Get_What_The_Code_Gives()
		{
			// 'nobody' is not in the directory, so the job is refused as unauthenticated.
			Assert.Equal(PrintingIpp.IppStatusCode.ClientErrorNotAuthenticated, (await PrintJob("nobody")).StatusCode);
			// Get-Job-Attributes without a job-id is a bad request.
			Assert.Equal(PrintingIpp.IppStatusCode.ClientErrorBadRequest, (await Send("lab1", IPPConsts.IPP11, (ushort) IppOperationId.GetJobAttributes, "jdoe")).StatusCode);
			Assert.Equal(PrintingIpp.IppStatusCode.ClientErrorNotFound, (await JobOperation(IppOperationId.GetJobAttributes, "jdoe", 12345)).StatusCode);

			// a Print-Job without document is taken, then its analysis deletes it as an empty job
			var empty = await Send("lab1", IPPConsts.IPP11, (ushort) IppOperationId.PrintJob, "jdoe");
			Assert.Equal(PrintingIpp.IppStatusCode.SuccessfulOk, empty.StatusCode);
			string id = Path.GetFileName(empty.JobAttributes[0].Uri("job-uri").AbsolutePath);
			var started = Stopwatch.StartNew();
			while (Stored(id).Record != null && started.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(100);
			Assert.Null(Stored(id).Record);
		}

		[Fact]
		public async Task A_Job_Held_In_The_Queue_Is_Found_By_Its_Owner_After_The_Server_Restarts()
		{
			int id;
			// The first server is disposed before the second starts, so the second reads the job
			// the first left in the store under the application's data folder.
			using (var first = new Server())
			{
				// Building IppServerTests on this server reuses the helpers against it.
				id = (await new IppServerTests(first).PrintJob("jdoe")).JobAttributes[0].Integer("job-id").Value;
			}
			using var second = new Server();
			var tests = new IppServerTests(second);

			// The null-conditional turns a response without job groups into a failed comparison
			// rather than an exception.
			Assert.Equal("report", (await tests.Analysed(id)).JobAttributes?[0].Name("job-name"));
			await tests.JobOperation(IppOperationId.CancelJob, "jdoe", id);
		}
	}
}
