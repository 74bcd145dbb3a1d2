/*
 * Base class for sessions with Java-based devices. The first read of JavaDevice lazily creates one
 * device object per handler through the subclass's CreateJavaDevice. CurrentSessionId is set when
 * a session begins and cleared when it ends. SetDebugLogs writes the queue override keys that the
 * config controllers read, then asks the device to refresh. GetLogs zips server-side files
 * together with the device's own trace archive.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Linq;
using Renvolia.Authentication;
using Renvolia.Data.Entities;
using Renvolia.IO;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor;	// AWDSpoolMonitor
using Renvolia;
using System.Collections.Generic;
using Renvolia.Diagnostics;
using Renvolia.Web;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Printing;
using Renvolia.Web.Hosting;
using Renvolia.Collections.Caching;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.WES.Java
{
	public abstract class WesJavaSessionHandler : WesDeviceSessionHandler
	{

		public abstract override InstanceType Type { get; }

		#region Accounting Log

		/// <summary>Process the account log of a completed job</summary>
		/// <param name="jsonJob"></param>
		public virtual Task<IEnumerable<HALLogEntry>> ParseAccountingLog(object jsonJob, CancellationToken ct) => throw new NotSupportedException();

		/// <summary>
		/// Like ParseAccountingLog, this throws NotSupportedException unless a subclass overrides
		/// it.
		/// </summary>
		public virtual Task<IEnumerable<HALLogEntry>> ParseAccountingLogAsJson(JsonValue jsonJob, CancellationToken ct) => throw new NotSupportedException();

		#endregion

		/// <summary>
		/// Called at most once per handler, under m_javaDeviceLock, from the JavaDevice getter.
		/// </summary>
		protected abstract WesJavaDevice CreateJavaDevice();

		/// <summary>Cache of Java Device instances</summary>
		private WesJavaDevice m_javaDevice;
		private readonly object m_javaDeviceLock = new object();

		protected WesJavaSessionHandler(JobQueue queue, string netPodId, WesJavaInstance instance)
			: base(queue, netPodId, instance)
		{ }

		#region Connection State...

		/// <summary>Indique si cet instance personalise peut prendre des action physique sur la borne associée (scan, fax, code pin, relevés des radios, ...)</summary>
		public override bool CanInitiateLogin { get { return false; } }

		/// <summary>Indique si cette instance peut limiter les fonctionnalités de la borne associée</summary>
		public override bool CanLimitFeatures { get { return true; } }

		#endregion

		#region Device Session...

		public override Task BeginNewSessionAsync(string userId, Token userToken, Persona userRights, bool? hasJobs, CancellationToken ct)
		{
			// A fresh id is assigned before the base session starts, so it is already set for
			// anything base logic triggers.
			this.CurrentSessionId = Guid.NewGuid();

			return base.BeginNewSessionAsync(userId, userToken, userRights, hasJobs, ct);
		}

		public override Task EndCurrentSessionAsync(CancellationToken ct)
		{
			// Guid.Empty marks that no session is active.
			this.CurrentSessionId = Guid.Empty;

			return base.EndCurrentSessionAsync(ct);
		}

		#endregion

		#region Device Actions...

		/// <summary>Indique si la borne est connectée</summary>
		public override bool IsDeviceConnected
		{
			get
			{
				// MinValue means no action has ever been recorded, so the device counts as
				// disconnected.
				if (this.LastAction == DateTime.MinValue) return false;
				// Connected means the last action was less than one hour ago, measured against
				// DateTime.Now. For example, 59 minutes gives true and 61 minutes gives false.
				return DateTime.Now.Subtract(this.LastAction).TotalHours < 1;
			}
		}

		//Juste pour MGR...

		/// <summary>Switch the device to it's TraceParam state</summary>
		public override async Task SetDebugLogs(bool enabled, CancellationToken ct)
		{
			await base.SetDebugLogs(enabled, ct);
			// Disabling clears the override, so the config controllers fall back to the instance's
			// misc trace settings.
			this.Queue.ConfigNode.SetBoolean("netpod/wes/java-traces/override", enabled);
			this.Queue.ConfigNode.SetString("netpod/wes/java-traces/tracemode", "ALL");
			this.Queue.ConfigNode.SetInt("netpod/wes/java-traces/tracelevel", 0);

			// Forces the device to refresh so the new trace settings reach it.
			await this.JavaDevice.ForceRefreshAsync(ct);
		}

		public override async Task<byte[]> GetLogs(string[] files, CancellationToken ct)
		{
			byte[] javaLogs = null;
			try
			{
				// A failed device download is only logged. The archive is still built from the
				// server files.
				javaLogs = await this.JavaDevice.DownloadLogsAsync(ct);
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Error downloading Java logs", e);
			}

			using (var ms = new MemoryStream())
			{
				// leaveOpen keeps the memory stream usable after the archive is disposed. Disposal
				// must come before ToArray so the zip is fully written.
				using (var ziparchive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
				{
					foreach (string filePath in files)
					{
						var fileInfo = new FileInfo(filePath);
						// Entries are named by file name only, so two paths ending in the same
						// name produce two entries with that name.
						var entry = ziparchive.CreateEntry(fileInfo.Name);
						using (var stream = entry.Open())
						{
							using (var fileStream = fileInfo.OpenRead())
							{
								await fileStream.CopyToAsync(stream);
							}
						}
					}

					// Java Logs
					if (javaLogs != null)
					{
						// The device logs are stored as a nested zip inside the outer archive.
						var entry = ziparchive.CreateEntry("trace_java.zip");
						using (var stream = entry.Open())
						{
							await stream.WriteAsync(javaLogs, 0, javaLogs.Length, ct);
						}
					}
				}

				return ms.ToArray();
			}
		}

		#endregion

		#region Status...

		public Guid CurrentSessionId { get; set; }

		public string CurrentNonce { get; set; }


		public WesJavaDevice JavaDevice
		{
			get
			{
				// The lock makes concurrent first reads create only one device. Later reads return
				// the cached instance.
				lock (m_javaDeviceLock)
				{
					if (m_javaDevice == null)
					{
						m_javaDevice = CreateJavaDevice();
					}
				}

				return m_javaDevice;
			}
		}

		public virtual string LangPackVersion
		{
			get => null;
		}

		public virtual ICollection<string> LangPackFilters
		{
			// LangPacks joins these with "+", so this default produces the filter "common".
			get => new[] { "common" };
		}

		#endregion

		#region Diagnostic...

		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(WesJavaSessionHandler));

		#endregion
	}
}
