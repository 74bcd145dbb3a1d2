// Stand-in for the reporting server's ReportService2005 and ReportExecution2005 SOAP endpoints (a
// host this machine lacks). It answers, on loopback, the calls that wrsTools makes (ListChildren,
// CreateFolder, CreateDataSource, CreateReport, CreateSubscription) and keeps the catalog as a
// folder tree: a folder per catalog folder, a report as NAME.rdl, a data source as NAME.rds, a
// subscription as an .xml file. The extraction's calls (LoadReport, SetExecutionParameters,
// ResetExecution, Render, GetExecutionInfo) work on executions kept in memory, named by the
// ExecutionHeader; it renders no report: Render gives the report's stored definition, as MHTML or
// PDF asks. Usage: ReportServer PORT ROOT_FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ReportServer
{
	public static class Program
	{
		static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		static readonly XNamespace Rs = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";
		/// <summary>The report file (.rdl) that each execution that LoadReport opened works on, by its id</summary>
		static readonly Dictionary<string, string> Executions = new Dictionary<string, string>();

		public static void Main(string[] args)
		{
			string root = Path.GetFullPath(args[1]);
			Directory.CreateDirectory(root);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("Report server stand-in on port " + args[0] + ", catalog in " + root);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				if (context.Request.HttpMethod != "POST")
				{
					// A browser's or a probe's GET finds the endpoint, as the service's own page does.
					context.Response.StatusCode = 200;
					context.Response.Close(Encoding.UTF8.GetBytes("ReportService2005"), false);
					continue;
				}
				XElement reply;
				int status = 200;
				string execution = null;
				try
				{
					XElement request = XDocument.Load(context.Request.InputStream).Root;
					execution = (string)request.Element(Soap + "Header")?.Element(Rs + "ExecutionHeader")?.Element(Rs + "ExecutionID");
					reply = Answer(root, request.Element(Soap + "Body").Elements().First(), ref execution);
				}
				catch (Exception e) when (!(e is ReportServerException))
				{
					status = 500;
					reply = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message));
				}
				catch (ReportServerException x)
				{
					status = 500;
					reply = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", x.Message),
						new XElement("detail", new XElement(Rs + "ErrorCode", x.Code), new XElement(Rs + "Message", x.Message)));
				}
				XDocument envelope = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
					new XElement(Soap + "Header", new XElement(Rs + "ServerInfoHeader",
						new XElement(Rs + "ReportServerVersionNumber", "9.00.0000.00"), new XElement(Rs + "ReportServerEdition", "Stand-in"), new XElement(Rs + "ReportServerVersion", "ReportServer stand-in")),
						execution == null ? null : new XElement(Rs + "ExecutionHeader", new XElement(Rs + "ExecutionID", execution))),
					new XElement(Soap + "Body", reply)));
				byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
				context.Response.StatusCode = status;
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		/// <summary>Runs one call on the catalog kept under root and builds its response element; execution is
		/// the id that the call's ExecutionHeader names, and that of the execution LoadReport opens.</summary>
		static XElement Answer(string root, XElement call, ref string execution)
		{
			Func<string, string> arg = name => (string)call.Element(Rs + name);
			string name = call.Name.LocalName;
			switch (name)
			{
				case "ListChildren":
					string folder = ItemPath(root, arg("Item"), null);
					if (!Directory.Exists(folder)) throw new ReportServerException("rsItemNotFound", "The item '" + arg("Item") + "' cannot be found.");
					return new XElement(Rs + "ListChildrenResponse", new XElement(Rs + "CatalogItems",
						Directory.EnumerateFileSystemEntries(folder).Select(entry => new XElement(Rs + "CatalogItem",
							new XElement(Rs + "Name", Path.GetFileNameWithoutExtension(entry)),
							new XElement(Rs + "Path", arg("Item").TrimEnd('/') + "/" + Path.GetFileNameWithoutExtension(entry))))));
				case "CreateFolder":
					string path = ItemPath(root, arg("Parent"), arg("Folder"));
					if (Directory.Exists(path)) throw new ReportServerException("rsItemAlreadyExists", "The item '" + arg("Folder") + "' already exists.");
					Directory.CreateDirectory(path);
					break;
				case "CreateDataSource":
					Store(ItemPath(root, arg("Parent"), arg("DataSource")) + ".rds", (bool)call.Element(Rs + "Overwrite"), Encoding.UTF8.GetBytes(call.Element(Rs + "Definition").ToString()));
					break;
				case "CreateReport":
					Store(ItemPath(root, arg("Parent"), arg("Report")) + ".rdl", (bool)call.Element(Rs + "Overwrite"), Convert.FromBase64String(arg("Definition")));
					break;
				case "CreateSubscription":
					string id = Guid.NewGuid().ToString();
					string report = ItemPath(root, arg("Report"), null);
					if (!File.Exists(report + ".rdl")) throw new ReportServerException("rsItemNotFound", "The item '" + arg("Report") + "' cannot be found.");
					File.WriteAllText(report + "." + id + ".xml", call.ToString());
					return new XElement(Rs + "CreateSubscriptionResponse", new XElement(Rs + "SubscriptionID", id));
				case "LoadReport":
					string loaded = ItemPath(root, arg("Report"), null) + ".rdl";
					if (!File.Exists(loaded)) throw new ReportServerException("rsItemNotFound", "The item '" + arg("Report") + "' cannot be found.");
					execution = Guid.NewGuid().ToString("N");
					Executions[execution] = loaded;
					return new XElement(Rs + "LoadReportResponse", ExecutionInfo(loaded));
				case "SetExecutionParameters":
				case "ResetExecution":
				case "GetExecutionInfo":
				case "Render":
					if (execution == null || !Executions.TryGetValue(execution, out string executed)) throw new ReportServerException("rsExecutionNotFound", "The report execution '" + execution + "' cannot be found.");
					XElement info = ExecutionInfo(executed);
					if (name == "SetExecutionParameters")
						foreach (string parameter in call.Descendants(Rs + "ParameterValue").Select(value => (string)value.Element(Rs + "Name")))
							if (!info.Descendants(Rs + "Name").Any(declared => declared.Value == parameter)) throw new ReportServerException("rsUnknownReportParameter", "The report parameter '" + parameter + "' is not defined for this report.");
					if (name != "Render") return new XElement(Rs + name + "Response", info);
					// the stored definition stands for the rendered report, in the format asked for
					byte[] definition = File.ReadAllBytes(executed);
					switch (arg("Format").ToUpperInvariant())
					{
						case "PDF":
							return new XElement(Rs + "RenderResponse", new XElement(Rs + "Result", Convert.ToBase64String(definition)),
								new XElement(Rs + "Extension", "pdf"), new XElement(Rs + "MimeType", "application/pdf"));
						case "MHTML":
							byte[] mhtml = Encoding.UTF8.GetBytes("MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=" + execution + "; type=\"text/xml\"\r\n\r\n--" + execution + "\r\nContent-Type: text/xml\r\n\r\n")
								.Concat(definition).Concat(Encoding.UTF8.GetBytes("\r\n--" + execution + "--\r\n")).ToArray();
							return new XElement(Rs + "RenderResponse", new XElement(Rs + "Result", Convert.ToBase64String(mhtml)),
								new XElement(Rs + "Extension", "mhtml"), new XElement(Rs + "MimeType", "multipart/related"));
						default:
							throw new ReportServerException("rsRenderingExtensionNotFound", "The rendering extension " + arg("Format") + " is not supported.");
					}
				default:
					throw new ReportServerException("rsOperationNotSupported", "The operation " + name + " is not supported.");
			}
			return new XElement(Rs + name + "Response");
		}

		/// <summary>The executionInfo of a report: the time of the answer and the parameters that its definition declares</summary>
		static XElement ExecutionInfo(string report)
		{
			return new XElement(Rs + "executionInfo", new XElement(Rs + "ExecutionDateTime", DateTime.Now), new XElement(Rs + "Parameters",
				XDocument.Load(report).Descendants().Where(element => element.Name.LocalName == "ReportParameter").Select(parameter => new XElement(Rs + "ReportParameter",
					new XElement(Rs + "Name", (string)parameter.Attribute("Name")),
					new XElement(Rs + "Type", (string)parameter.Elements().FirstOrDefault(element => element.Name.LocalName == "DataType"))))));
		}

		/// <summary>The file or folder that holds the catalog item NAME in the folder PARENT.</summary>
		static string ItemPath(string root, string parent, string name)
		{
			string path = Path.GetFullPath(Path.Combine(root, (parent + "/" + name).Trim('/')));
			if (!path.StartsWith(root)) throw new ReportServerException("rsInvalidItemPath", "The path of the item '" + parent + "' is not valid.");
			if (name != null && !Directory.Exists(Path.GetDirectoryName(path))) throw new ReportServerException("rsItemNotFound", "The item '" + parent + "' cannot be found.");
			return path;
		}

		static void Store(string file, bool overwrite, byte[] content)
		{
			if (File.Exists(file) && !overwrite) throw new ReportServerException("rsItemAlreadyExists", "The item '" + Path.GetFileNameWithoutExtension(file) + "' already exists.");
			File.WriteAllBytes(file, content);
		}
	}

	public class ReportServerException : Exception
	{
		public readonly string Code;

		public ReportServerException(string code, string message) : base(message) { Code = code; }
	}
}
