/*
 * Installs, activates and uninstalls a Java application on a Kyocera device by sending IPP
 * requests over HTTPS to the device's port 443, and records each step's outcome in the queue
 * configuration. The install path runs in order: read the device serial number over SNMP, pick the
 * application file, push its bytes after an IPP header, then send an activation request that
 * carries the serial number and application id. Each request body starts with an IPP 1.0 header
 * built by MakeIpp10Header, which also appends the device command text chosen by the operation.
 * The serial number and AppId are kept on the instance because the activation and uninstall
 * commands embed them. AppFileInfo derives the application id from the file name and reads the
 * file's bytes.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Networking.Snmp;
using Renvolia.WES.Java;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web;
using Renvolia.Web.Client;

namespace Renvolia.WES.Kyocera.HyPAS
{

	/// <summary>
	/// Device bound either to a print queue, with status written to its config node, or to a bare
	/// IP, where every queue-status hook returns without writing.
	/// </summary>
	public class KyoceraDevice : WesJavaDevice
	{
		/// <summary>Port IPPS (Internet Printing Protocol Secured) by default</summary>
		public const int DEFAULT_IPPS_PORT = 443;

		/// <summary>
		/// Resource path on the device that receives every install, activation and uninstall
		/// request; it is also joined to the device IP to form the IPP printer-uri attribute.
		/// </summary>
		public const string DEFAULT_APP_INSTALL_URL = "/printers/lp1";

		/// <summary>Fichier d'installation de l'application WES</summary>
		public AppFileInfo AppFileInfoStruct;

		/// <summary>
		/// Either given to the IP-based constructor or filled by RetrieveDeviceSerialNumber;
		/// activation needs it.
		/// </summary>
		public string SerialNumber { get; private set; }

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "KyoceraDevice");

		/// <summary>
		/// When null, the "web/redist" setting (default "./redist/") is searched for the
		/// application file instead.
		/// </summary>
		public string PathAppFile { get; }

		/// <summary>
		/// Copied from the selected file name before pushing or removing the application; the
		/// activation and uninstall commands embed it.
		/// </summary>
		public string AppId { get; private set; }

		/// <summary>
		/// Install, activation and uninstall all post with secure set to true on this port.
		/// </summary>
		public int IPPSPort { get; } = DEFAULT_IPPS_PORT;
		public string AppInstallUrl { get; } = DEFAULT_APP_INSTALL_URL;

		public KyoceraDevice(PrinterQueue queue, WesInstance instance) : base(queue, instance)
		{
			this.PathAppFile = null;
			// Turns HTTPS off only for the queue-based device; the posts in this class still pass
			// secure: true on their own.
			this.UseHttps = false; // HTTPS doesn't work to send printjob
		}

		/// <summary>
		/// Used without a queue: the serial number can be preset and the application file or folder
		/// given directly.
		/// </summary>
		public KyoceraDevice(WatchdocContext context, string ip, string serialNumber, string path = null) : base(context, ip)
		{
			this.SerialNumber = serialNumber;
			this.PathAppFile = path;
		}

		protected override ValueTask<string> GetEntryPointUrl(CancellationToken ct) => new("/WesKyocera/EntryPoint");

		/// <summary>
		/// The servlet port shared with the controller that handles the device's calls back to the
		/// server.
		/// </summary>
		protected override int GetEntryPointPort()
		{
			return HyPASRpcPrintController.KyoceraServletPort;
		}


		/// <summary>
		/// Keeps only the success flag of the detailed install report.
		/// </summary>
		public override async Task<bool> InstallApplicationAsync(CancellationToken ct)
		{
			return (await this.InstallApplicationWithReportAsync(ct)).IsSuccess;
		}

		/// <summary>
		/// Runs the steps in order and stops at the first failure, each time writing the reason to
		/// the queue status and the report. The serial number must be known before activation, and
		/// the application id before any request is built.
		/// </summary>
		public async Task<WesActionReport> InstallApplicationWithReportAsync(CancellationToken ct)
		{
			this.OnBeforeInstallApp();

			// The report starts as successful, and each failing step turns it to failure. QueueId
			// falls back to the device IP when there is no queue.
			var report = new WesActionReport()
			{
				Action = WesActionType.Install,
				QueueId = this.Queue?.Id ?? this.DeviceIp,
				IsSuccess = true,
				Reports = new()
			};

			// on s'assure que l'on connait bien la serial number du device ...
			report = await RetrieveDeviceSerialNumber(ct, report);
			// The serial-number step reuses and updates this same report object, so its task entry
			// stays in the result.
			if (!report.IsSuccess) // si on ne connait la serial number on arrête
			{
				this.OnInstallAppEnd("SerialNumberMissing");
				return report;
			}

			// c'est l'appli wrenvolia qui est pushée
			var path = this.PathAppFile ?? this.Context.ConfigDsp.GetString("web/redist", "./redist/");

			//we retrieve file info
			if (!this.GetAppFileInfo(path))
			{
				this.OnInstallAppEnd("FileNotFound");
				report.IsSuccess = false;
				report.Error = "FileNotFound";
				return report;
			}

			// Taken from the third underscore-separated part of the file name, so a file without
			// such a part gives no id or throws.
			this.AppId = this.AppFileInfoStruct.IdApp;

			if (string.IsNullOrEmpty(this.AppId))
			{
				this.OnInstallAppEnd("IdNotFoundD");
				report.IsSuccess = false;
				report.Error = "IdNotFoundD";
				return report;
			}

			// An empty file gives a zero-length array and ends the install with "ErrorReadFile"
			// before anything is sent.
			var bytes = await this.AppFileInfoStruct.GetBytes(ct);
			if (bytes.Length == 0)
			{ //no content
				this.OnInstallAppEnd("ErrorReadFile");
				report.IsSuccess = false;
				report.Error = "ErrorReadFile";
				return report;
			}

			// The header already ends with the install command, so the application bytes go right
			// after it as the request's document data.
			var header = MakeIpp10Header(this.AppInstallUrl, Operation.Install);

			// Example: a 200-byte header and a 50,000-byte file give one 50,200-byte body, with
			// the file starting at offset 200.
			var buffer = new byte[header.Count + bytes.Length];

			Array.Copy(header.Array, header.Offset, buffer, 0, header.Count);
			bytes.CopyTo(buffer, header.Count);

			// The callbacks run while this await is pending and set the shared report, which the
			// checks below read afterwards.
			var q = await this.PostAsync(this.AppInstallUrl, buffer, ct, signRequest: false, keepAlive: false, secure: true, IPPSPort, new DspSettings.Post { ContentType = "application/ipp" }, q =>
			{
				if (Sioux.IsInfo) Sioux.Info("WES Kyocera application successfully installed on " + this.DeviceIp);

				report.Reports.Add(new WesTaskReport()
				{
					TaskName = "PushApp",
					IsSuccess = true
				});
			}, (q, error, _) =>
			{
				// Writes the exception to the queue status; the report also keeps the exception
				// type name as Error and its message as ErrorMessage.
				this.OnInstallAppEnd(error);
				report.IsSuccess = false;
				report.Error = error?.GetType().Name;
				report.ErrorMessage = error?.Message;

				report.Reports.Add(new WesTaskReport()
				{
					TaskName = "PushApp",
					IsSuccess = false,
					Error = report.Error,
					Message = report.ErrorMessage
				});

				return null;
			});

			// Activation runs only if the push succeeded, and it adds its task entry to the same
			// report.
			if (report.IsSuccess)
			{
				await ActivateApplicationAsync(ct, report);
			}

			if (report.IsSuccess)
			{
				// The cast picks the string overload; a null value there means success, so the
				// queue is marked pushed with no error.
				this.OnInstallAppEnd((string)null);
			}

			return report;
		}

		/// <summary>
		/// Asks the device for its serial number over SNMP, trying one OID and then a second if the
		/// first gives nothing usable.
		/// </summary>
		private async Task<WesActionReport> RetrieveDeviceSerialNumber(CancellationToken ct, WesActionReport? report = null)
		{
			// A report created here starts as failed and becomes successful only when a serial
			// number is read.
			report ??= new WesActionReport()
			{
				Action = WesActionType.Install,
				QueueId = this.Queue?.Id ?? this.DeviceIp,
				IsSuccess = false,
				Reports = new()
			};

			// The connection is disposed when the method returns, after both queries if the
			// fallback is used.
			using var cnx = SnmpConnection.Create(this.DeviceIp);
			var oid = Oid.FromOid("1.3.6.1.4.1.1347.43.5.1.1.28.1");
			var response = await cnx.GetAsync(oid, ct: ct);

			//if universal does not work ?
			if (!response.IsValid || response.IsEmpty || string.IsNullOrEmpty(response[0].StringData))
			{
				// Used when the first reply is invalid, empty or holds an empty string.
				oid = Oid.FromOid("1.3.6.1.2.1.43.5.1.1.17.1");
				response = await cnx.GetAsync(oid, ct: ct);

				if (!response.IsValid || response.IsEmpty || string.IsNullOrEmpty(response[0].StringData))
				{
					report.Reports.Add(new WesTaskReport()
					{
						Error = "NoDeviceId",
						Message = "Cound not retrieve device serial number",
						IsSuccess = false,
						TaskName = "RetreiveDeviceSerial"
					});

					report.IsSuccess = false;
					return report;
				}
			}

			// On a queue, the serial number is also stored as the queue's NetPodBoxId.
			this.SerialNumber = response[0].StringData;
			if (this.Queue != null)
			{
				this.Queue.NetPodBoxId = this.SerialNumber;
			}

			var success = !string.IsNullOrEmpty(this.SerialNumber);
			report.IsSuccess = success;

			report.Reports.Add(new WesTaskReport()
			{
				IsSuccess = success,
				TaskName = "RetreiveSerialNumber"
			});

			return report;
		}

		/// <summary>
		/// Sends an activation request made of the IPP header alone, since the activation command
		/// text with serial number and AppId is already appended to it.
		/// </summary>
		protected async Task<WesActionReport?> ActivateApplicationAsync(CancellationToken ct, WesActionReport? report = null)
		{
			// Built before the report so that SerialNumber and AppId are read at this point; both
			// must be set first.
			var header = MakeIpp10Header(this.AppInstallUrl, Operation.Activation);

			report ??= new WesActionReport()
			{
				Action = WesActionType.Install,
				QueueId = this.Queue?.Id ?? this.DeviceIp,
				IsSuccess = true,
				Reports = new()
			};

			var q = await this.PostAsync(this.AppInstallUrl, header, ct, signRequest: false, keepAlive: false, secure: true, IPPSPort, new DspSettings.Post { ContentType = "application/ipp" }, q =>
			{
				if (Sioux.IsInfo) Sioux.Info("WES Kyocera activate successfully installed on " + this.DeviceIp);

				report.Reports.Add(new WesTaskReport()
				{
					TaskName = "ActivateApp",
					IsSuccess = true
				});
			}, (q, error, _) =>
			{
				// A failed activation marks the queue as not pushed, even though the file push
				// before it succeeded.
				this.OnInstallAppEnd(error);

				report.IsSuccess = false;
				report.Error = error?.GetType().Name;
				report.ErrorMessage = error?.Message;

				report.Reports.Add(new WesTaskReport()
				{
					TaskName = "ActivateApp",
					Error = report.Error,
					Message = report.ErrorMessage,
					IsSuccess = false,

				});

				return null;
			});

			// Returns the report that was passed in, or a new one when called alone.
			return report;
		}


		/// <summary>
		/// Finds the application file the same way as install, only to learn the AppId to remove;
		/// no file content is sent.
		/// </summary>
		public override async Task<bool> UninstallApplicationAsync(CancellationToken ct)
		{
			this.OnBeforeUninstallApp();

			// c'est l'appli wrenvolia qui est pushée
			var path = this.PathAppFile ?? this.Context.ConfigDsp.GetString("web/redist", "./redist/");

			//we retrieve file info
			if (!this.GetAppFileInfo(path))
			{
				// Any failure to locate the file ends the uninstall before a request is made.
				this.OnUninstallAppEnd("IdNotFound");
				return false;
			}

			this.AppId = this.AppFileInfoStruct.IdApp;

			// The uninstall command text, carrying the AppId, follows the header directly.
			var header = MakeIpp10Header(this.AppInstallUrl, Operation.Uninstall);

			// Sends an Expect header whose value is the name of the Continue status code.
			var headers = new HttpHeaderCollection()
			{
				{ "Expect", HttpStatusCode.Continue.ToString() }
			};

			// Set by the error callback, so the result reflects the outcome of the post.
			bool failed = false;

			var q = await this.PostAsync(this.AppInstallUrl, header, ct, signRequest: false, keepAlive: false, secure: true, IPPSPort, new DspSettings.Post { Headers = headers, ContentType = "application/ipp" }, q =>
			{
				if (Sioux.IsInfo) Sioux.Info("Wes App successfully uninstalled on " + this.DeviceIp);

				this.OnUninstallAppEnd((string)null);
			}, (q, error, _) =>
			{
				this.OnUninstallAppEnd(error);
				failed = true;
				return null;
			});

			// True when the error callback did not run during the post.
			return !failed;
		}

		/// <summary>
		/// Marks the queue as being in an install with the current time and clears the init-error
		/// flag, before any step can fail.
		/// </summary>
		protected void OnBeforeInstallApp()
		{
			if (this.Queue == null)
			{
				return;
			}

			ConfigNode settings = this.Queue.ConfigNode;
			settings.SetString("netpod/wes/app-action-type", "install");
			settings.SetDate("netpod/wes/app-date", DateTime.Now);
			settings.SetBoolean("netpod/wes/init-error", value: false);
			Config.SaveLater();
		}

		/// <summary>
		/// Appelé à la put d'un processus d'installation (s'il a réussi ou pas)
		/// </summary>
		/// <param name="error"></param>
		protected void OnInstallAppEnd(Exception? error)
		{
			// Sets app-installed to false on both paths; success only sets app-pushed and clears
			// the error and report.
			if (this.Queue == null)
			{
				return;
			}

			ConfigNode settings = this.Queue.ConfigNode;

			if (error != null)
			{
				settings.SetBoolean("netpod/wes/app-error", value: true);
				settings.SetString("netpod/wes/app-report", error.Message);
				settings.SetBoolean("netpod/wes/app-pushed", value: false);
				settings.SetBoolean("netpod/wes/app-installed", value: false);
			}
			else
			{
				settings.SetBoolean("netpod/wes/app-error", value: false);
				settings.SetBoolean("netpod/wes/app-pushed", value: true);
				settings.SetBoolean("netpod/wes/app-installed", value: false);
				settings.SetString("netpod/wes/app-report", null);
			}

			Config.SaveLater();
		}

		/// <summary>
		/// Same status updates as the exception overload; a null or empty string counts as success,
		/// any other string becomes the stored report text.
		/// </summary>
		protected void OnInstallAppEnd(string error)
		{
			if (this.Queue == null)
			{
				return;
			}

			ConfigNode settings = this.Queue.ConfigNode;

			if (!string.IsNullOrEmpty(error))
			{
				settings.SetBoolean("netpod/wes/app-error", value: true);
				settings.SetString("netpod/wes/app-report", error);
				settings.SetBoolean("netpod/wes/app-pushed", value: false);
				settings.SetBoolean("netpod/wes/app-installed", value: false);
			}
			else
			{
				settings.SetBoolean("netpod/wes/app-error", value: false);
				settings.SetBoolean("netpod/wes/app-pushed", value: true);
				settings.SetBoolean("netpod/wes/app-installed", value: false);
				settings.SetString("netpod/wes/app-report", null);
			}

			Config.SaveLater();
		}

		/// <summary>
		/// Marks the queue as being in an uninstall with the current time; unlike install, it does
		/// not touch init-error.
		/// </summary>
		protected void OnBeforeUninstallApp()
		{
			if (this.Queue == null)
			{
				return;
			}

			ConfigNode settings = this.Queue.ConfigNode;
			settings.SetString("netpod/wes/app-action-type", "uninstall");
			settings.SetDate("netpod/wes/app-date", DateTime.Now);
			Config.SaveLater();
		}

		/// <summary>
		/// Appelé à la fin d'un processus de désinstallation d'un device (s'il a réussi ou pas)
		/// </summary>
		/// <param name="error"></param>
		protected void OnUninstallAppEnd(Exception? error)
		{
			if (this.Queue == null)
			{
				return;
			}

			// Success clears the installed, pushed and error flags along with the report text.
			if (error == null)
			{
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-installed", value: false);
				this.Queue.ConfigNode.SetString("netpod/wes/app-report", null);
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-error", value: false);
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-pushed", value: false);
			}
			else
			{
				// Only an error whose message equals the NotFound status name also sets
				// app-installed to false; other errors leave it as it was.
				if (error.Message == HttpStatusCode.NotFound.ToString())
				{
					this.Queue.ConfigNode.SetBoolean("netpod/wes/app-installed", value: false);
				}

				this.Queue.ConfigNode.SetString("netpod/wes/app-report", error.Message);
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-error", value: true);
			}

			Config.SaveLater();
		}

		/// <summary>
		/// Only null counts as success here; an empty string takes the error branch and is stored
		/// as the report.
		/// </summary>
		protected void OnUninstallAppEnd(string error)
		{
			if (this.Queue == null)
			{
				return;
			}

			if (error == null)
			{
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-installed", value: false);
				this.Queue.ConfigNode.SetString("netpod/wes/app-report", null);
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-error", value: false);
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-pushed", value: false);
			}
			else
			{
				this.Queue.ConfigNode.SetString("netpod/wes/app-report", error);
				this.Queue.ConfigNode.SetBoolean("netpod/wes/app-error", value: true);
			}

			Config.SaveLater();
		}



		/// <summary>
		/// Builds the file search pattern from the UI version and OEM code. Example: UI v3 without
		/// OEM gives "WesKyoceraV3_std_*". The path argument does not affect the result.
		/// </summary>
		protected string GetBeginPathFile(string path)
		{
			string str = this.Instance.IsUiV3 ? "WesKyoceraV3" : "WesKyocera";
			string oemCode = Oem.IsOem ? Oem.Code : "std";

			return $"{str}_{oemCode}_*";
		}

		/// <summary>
		/// Accepts a folder, where the first file matching the pattern is used, or a direct file
		/// path. Returns false when neither exists or the folder has no match, and throws on a null
		/// or empty path.
		/// </summary>
		protected bool GetAppFileInfo(string path)
		{
			if (string.IsNullOrEmpty(path))
				ThrowHelper.ThrowArgumentNullException(nameof(path));

			if (Directory.Exists(path))
			{
				//we retrieve the app first
				string beginFile = GetBeginPathFile(path);

				// Trailing separators are removed before searching, so "./redist/" and "./redist"
				// search the same folder.
				string[] files = Directory.GetFiles(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), beginFile);

				// The loop returns on its first pass, so only the first file returned by the
				// search is used.
				for (int i = 0; i < files.Length; i++)
				{
					string file = files[i];
					this.AppFileInfoStruct = new AppFileInfo(file);

					return true;
				}
			}
			else if (File.Exists(path))
			{
				this.AppFileInfoStruct = new AppFileInfo(path);

				return true;
			}

			return false;
		}


		/// <summary>
		/// Selects which device command MakeIpp10Header appends; Invalid and any other value make
		/// it throw.
		/// </summary>
		private enum Operation
		{
			Invalid = 0,
			Install = 1,
			Activation = 2,
			Uninstall = 3
		}

		/// <summary>
		/// Writes one IPP attribute: the tag byte, then the name and the value, each as a 16-bit
		/// big-endian byte count followed by its bytes. Example: "printer-uri" is 11 UTF-8 bytes,
		/// so 0x000B comes before it. The checked cast throws OverflowException above 32,767 bytes.
		/// </summary>
		private static void WriteAttribute(BinaryWriteBuffer buffer, byte tag, string name, string value, Encoding? encoding = null)
		{
			buffer.WriteByte(tag);

			encoding ??= Encoding.UTF8;

			// name
			var count = encoding.GetByteCount(name);
			buffer.WriteInt16BE(checked((short)count));
			buffer.WriteStringUnsafe(name, count, encoding);

			// value
			count = encoding.GetByteCount(value);
			buffer.WriteInt16BE(checked((short)count));
			buffer.WriteStringUnsafe(value, count, encoding);
		}

		/// <summary>
		/// These overloads write command text in UTF-8 with no length prefix. The argument versions
		/// fill {0} and {1} placeholders with string.Format.
		/// </summary>
		private static void WriteCommand(BinaryWriteBuffer buffer, string command)
		{
			buffer.WriteString(command, Encoding.UTF8);
		}

		private static void WriteCommand(BinaryWriteBuffer buffer, string command, string arg0)
		{
			buffer.WriteString(string.Format(command, arg0), Encoding.UTF8);
		}

		private static void WriteCommand(BinaryWriteBuffer buffer, string command, string arg0, string arg1)
		{
			buffer.WriteString(string.Format(command, arg0, arg1), Encoding.UTF8);
		}

		/// <summary>
		/// Builds the IPP request: version 1.0, the operation code 2 that IPP defines as Print-Job,
		/// request id 1, an operation-attributes group, an empty job-attributes group and the end
		/// tag. After that come the device command bytes for the chosen operation.
		/// </summary>
		private Slice MakeIpp10Header(string url, Operation operation)
		{
			// construit un header HTTP+IPP

			const short VERSION = 0x2;
			const int REQUEST_ID = 0x01;

			// 256 is only the starting capacity of the buffer.
			var buffer = new BinaryWriteBuffer(256);

			// IPP

			//  packet version = 1.0
			buffer.WriteByte(0x1);
			buffer.WriteByte(0x0);
			//  send operationID="printer job"
			buffer.WriteInt16BE(VERSION);
			//  request ID
			buffer.WriteInt32BE(REQUEST_ID);

			//attributes

			//1st group
			buffer.WriteByte(0x01);
			//charset : UTF-8
			WriteAttribute(buffer, 0x47, "attributes-charset", "utf-8");
			//language: "en-US"
			WriteAttribute(buffer, 0x48, "attributes-natural-language", "en-us"); //'en-us' 
			//printer ur adresse ip
			WriteAttribute(buffer, 0x45, "printer-uri", UrlUtility.Combine("ipp://", this.DeviceIp, url));
			//job-nam
			WriteAttribute(buffer, 0x42, "job-name", "IPP Send Data");

			//nom du document
			WriteAttribute(buffer, 0x42, "document-name", "Send Data");

			//2nd group
			buffer.WriteByte(0x02);

			//end_tag
			buffer.WriteByte(0x03);

			// Whatever follows the end tag is read as document data, so the device receives these
			// command lines as the printed content.
			switch (operation)
			{
				// Only the command prefix is written here; the installer adds the application
				// bytes after it.
				case Operation.Install:
					{
						//install
						WriteCommand(buffer, "!R! KSUS \"JVAP\",1,1;");
						break;
					}
				case Operation.Activation:
					{
						//activate
						WriteCommand(buffer, "!R! KSUS \"ACAC\",1,1;");
						// Puts the serial number and the application id on their own
						// CRLF-separated line, so both must be set before activation.
						WriteCommand(buffer, ",,,\r\n{0},{1}\r\n,,WRED;", this.SerialNumber, this.AppId);
						//EXIT
						WriteCommand(buffer, "EXIT;");

						break;
					}
				// Names the application to remove by its AppId.
				case Operation.Uninstall:
					{
						//uninstall
						WriteCommand(buffer, "!R! KSUS \"JVAP\",1,2,\"{0}\";", this.AppId);
						//EXIT
						WriteCommand(buffer, "EXIT;");
						break;
					}
				default:
					throw new ArgumentException("Unsupported operation", nameof(operation));
			}

			return buffer.ToSlice();
		}

	}

	/// <summary>
	/// Location of the application file and the id taken from its name.
	/// </summary>
	public struct AppFileInfo
	{
		public string PathFile;

		public string IdApp;

		/// <summary>
		/// Example: "WesKyocera_std_ABC_1.2.jar" gives the name "WesKyocera_std_ABC_1.2", which
		/// splits into "WesKyocera", "std", "ABC", "1.2", so IdApp is "ABC".
		/// </summary>
		public AppFileInfo(string path)
		{
			this.PathFile = path;
			this.IdApp = null;
			var fileName = Path.GetFileNameWithoutExtension(path);

			if (fileName != null) this.IdApp = fileName.Split('_')[2];
		}

		/// <summary>
		/// Checks for cancellation once, then reads the whole file into an array sized to its
		/// length. An empty file gives an empty array.
		/// </summary>
		public async Task<byte[]> GetBytes(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			byte[] appBytes;
			using (var file = File.OpenRead(this.PathFile))
			{
				appBytes = new byte[file.Length];
				await file.ReadAsync(appBytes, 0, (int)file.Length, ct);
			}

			return appBytes;
		}
	}
}
