/*
 * Handles scanning for devices reached through KmOpenApiDevice. It issues random ticket ids and
 * keeps the device's supported scan settings in a per-queue JSON file under
 * %data%\SupportedScanSettings, which SetSupportedValuesCache writes, GetCachedSupportedValues
 * reads and ClearSupporedValuesCache deletes. It also tracks a single start-job request at a time:
 * TriggerScanRequest publishes a pending record and sends the request in the background, and
 * GetStartJobResponse lets a caller poll that record by ticket id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.KonicaMinolta;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.KonicaMinolta.Scan.Models;
using NodaTime;

namespace Renvolia.WES.Scan.KonicaMinolta
{
	public class KmOpenApiScanHandler: WesScanHandler
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCN", nameof(KmOpenApiDevice));

		/// <summary>
		/// Holds only the most recent request; a newer TriggerScanRequest replaces it whatever
		/// ticket it had.
		/// </summary>
		private LastScanReq m_lastStartScanRequest;
		private readonly RandomNumberGenerator m_rng = RandomNumberGenerator.Create();

		public KmOpenApiScanHandler(WatchdocContext ctx, JobQueue queue, WesInstance instance, IClock clock = null) : base(ctx, queue, instance, clock)
		{
		}

		public string GetNewTicketId()
		{
			// 8 bytes give 16 hex characters: BitConverter yields something like "0A-1B-…" of 23
			// characters, and removing the dashes leaves 16 upper-case hex digits.
			var bytes = new byte[8]; //conversion to string later will be twice max-length allowed

			// The shared generator is locked so that concurrent callers serialize their GetBytes
			// calls.
			lock (m_rng)
			{
				m_rng.GetBytes(bytes);
			}

			return BitConverter.ToString(bytes).Replace("-", string.Empty);
		}

		public async Task<bool> FillDeviceSupportedValuesCacheIfNeeded(CancellationToken ct)
		{
			//Check if needed
			var now = Clock.GetCurrentInstant();
			// Returns false without contacting the device while the in-memory cache's instant
			// (Item2) is younger than SUPPORTEDVALS_CACHE_DURATION; true means the device was
			// queried and the values were stored.
			if (m_supportedValuesCache != null && now - m_supportedValuesCache.Value.Item2 < SUPPORTEDVALS_CACHE_DURATION)
			{
				return false;
			}

			//Get version and device info from device
			var device = new KmOpenApiDevice(this.Queue, WesInstance);
			var ver = await device.GetOpenAPIVersionAsync(ct);
			// The device-info call takes the second item of the version result, so the version
			// query must complete first.
			var deviceInfo = await device.GetDeviceInfoAsync(ver.Item2, ct);

			//Parse supported values and save to file
			var values = KmScanSettings.ParseDeviceSupportedValues(deviceInfo);
			SetSupportedValuesCache(values);

			return true;
		}

		public override void ClearSupporedValuesCache()
		{
			string fpath = PathEnv.MapPath("%data%\\SupportedScanSettings\\" + Queue.Id + ".json");
			try
			{
				// Only IOException is caught; other failures, such as access errors, reach the
				// caller.
				File.Delete(fpath);
			}
			catch (IOException ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + Queue.Id + "] could not clear supported scan settings cache, caught " + ex.Message);
			}
		}

		public override void SetSupportedValuesCache(Dictionary<string, ScanSettingValues> values)
		{
			var date = Clock.GetCurrentInstant();

			string data = PathEnv.MapPath("%data%\\SupportedScanSettings");
			if (!Directory.Exists(data))
			{
				Directory.CreateDirectory(data);
			}

			string fPath = Path.Combine(data, Queue.Id + ".json");

			try
			{
				// If the old file cannot be deleted, the method returns before writing, so the
				// previous file stays in place until a later attempt.
				if (File.Exists(fPath))
				{
					File.Delete(fPath);
				}
			}
			catch (System.IO.IOException ex)
			{
				if (Sioux.IsError) Sioux.Error("Queue[" + Queue.Id + "] could not clear previous supported scan settings cache file, will try again next time. " + ex.Message);
				return;
			}

			// Writes a JSON object with a "Date" instant and a "Settings" map; these are the two
			// keys that GetCachedSupportedValues reads back.
			File.WriteAllText(fPath, CrystalJson.Serialize(new { Date = date, Settings = values }));
		}

		public override Dictionary<string, ScanSettingValues> GetCachedSupportedValues(bool ignoreValidity = false)
		{
			string fpath = PathEnv.MapPath("%data%\\SupportedScanSettings\\" + Queue.Id + ".json");

			var now = Clock.GetCurrentInstant();

			if (!File.Exists(fpath))
			{
				return null;
			}

			try
			{
				var arr = CrystalJson.ParseObject(File.ReadAllBytes(fpath));
				// With ignoreValidity the stored settings come back whatever their age. Otherwise
				// an expired file yields null but is kept on disk.
				if (ignoreValidity || (now - arr.Get<Instant>("Date")) < SUPPORTEDVALS_CACHE_DURATION)
				{
					return arr.Get<Dictionary<string, ScanSettingValues>>("Settings");
				}
				else
				{
					return null;
				}
			}
			catch (Exception ex)
			{
				// An unreadable file is deleted so that later reads return null straight away
				// until it is rewritten; a failure to delete is ignored.
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + Queue.Id + "] could not read supported scan values cache, caught " + ex.Message + ", deleting cache");
				try
				{
					File.Delete(fpath);
				}
				catch 
				{
				}
			}

			return null;
		}

		/// <summary>
		/// StartJobRequest actually carries the device's response to the start request, and Pending
		/// is true while that response is still being awaited.
		/// </summary>
		private class LastScanReq
		{
			public string TicketId {
				get; set;
			}
			public KmOpenApiMessage StartJobRequest {
				get; set;
			}
			public bool Pending {
				get; set;
			}
		}

		public void TriggerScanRequest(String ticketId, StartJobRequest startJobRequest)
		{
			//Share
			var pendingReq = new LastScanReq
			{
				TicketId = ticketId,
				StartJobRequest = null,
				Pending = true //Handler is pending, when the handler ends it will write the real start job response
			};
			// Published before the background send begins, so a poll arriving at once sees Pending
			// true for this ticket.
			System.Threading.Interlocked.Exchange(ref m_lastStartScanRequest, pendingReq);

			//Start on background a thread to get response and share it
			TaskHelpers.Observed(System.Threading.Tasks.Task.Run(async () =>
			{
				KmOpenApiMessage startJobResponse = null;
				try
				{
					var device = new KmOpenApiDevice(this.Queue, WesInstance);
					startJobResponse = await device.SendStartJobRequest(startJobRequest, System.Threading.CancellationToken.None);
				}
				finally
				{
					// Runs even when the send throws, clearing Pending with a null response. The
					// swap happens only if pendingReq is still current, so a newer request started
					// meanwhile is not overwritten.
					System.Threading.Interlocked.CompareExchange(ref m_lastStartScanRequest, new LastScanReq
					{
						TicketId = ticketId,
						StartJobRequest = startJobResponse
					}, pendingReq);
				}
            }));
		}

		/// <summary>
		/// Returns (null, true) while pending and (response, false) once finished. It returns
		/// (null, false) when nothing is tracked, when the ticket differs, or when the send failed,
		/// so those three cases cannot be told apart.
		/// </summary>
		public (KmOpenApiMessage response, bool pending) GetStartJobResponse(string ticketId)
		{
			Contract.NotNullOrEmpty(ticketId);
			var last = m_lastStartScanRequest;
			if (last == null)
			{
				return (null, false);
			}

			if (ticketId == last.TicketId)
			{ 
				return (last.StartJobRequest, last.Pending);
			}

			return (null, false);
		}
	}
}
