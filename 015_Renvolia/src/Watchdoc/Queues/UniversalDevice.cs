/*
 * Virtual HAL device that stands for the universal queue's input side. It answers every status and
 * capability query with fixed values and turns most control calls into no-ops. Its only settable
 * state is its name, its descriptive text, a job counter and its event callbacks. It holds no jobs
 * itself: enumeration returns an empty array and lookups return null, while UniversalPrinter
 * writes its job count into Jobs. Jobs can be cloned from it but never moved to it, so it acts
 * only as a source.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

using Renvolia.Networking.Snmp.Networking.SNMP;

namespace Renvolia.Watchdoc.Queues
{
	[DebuggerDisplay("Id={Id}, Name={Name}")]
	public sealed class UniversalDevice : IHALDevice
	{

		public UniversalDevice(string id, string name)
		{
			this.Id = id;
			this.Name = name;
		}

		public string Id { get; }

		public string PrintingSystem => "UNIVERSAL";

		public bool IsValid => true;

		public string Name { get; set; }
		public string Driver => "Universal";
		public Version DriverVersion => null;
		public DateTime DriverDate => DateTime.MinValue;
		public string DriverOemUrl => default;
		public string PnpHardwareId => default;
		public string DriverMonitor => default;
		public string PrintProcessor => default;
		public string Brand => "virtual";
		public string Port => default;
		public DevicePortType PortType => DevicePortType.VIRTUAL;

		public string Description { get; set; }
		public string Location { get; set; }
		public string ShareName { get; set; }
		public string SharePath { get; set; }
		public long Priority { get; set; }
		/// <summary>
		/// Status is always Ready, and neither ForceStatus nor SyncStatus changes it, so
		/// CurrentStatus reports Ready too.
		/// </summary>
		public HALDeviceStatus Status => HALDeviceStatus.Ready;
		public HALDeviceStatus CurrentStatus => this.Status;

		/// <summary>
		/// Jobs is a counter, not a collection: UniversalPrinter overwrites it under a lock on this
		/// device after each add, removal or purge, and NukeAllJobs resets it to zero.
		/// </summary>
		public int Jobs { get; set; }
		public double AveragePPM { get; set; }

		public string SeparatorFile { get; set; }

		public bool IsShared => true;
		public bool IsRemote => false;
		public bool IsHidden => false;
		public bool IsMissing => false;

		public bool? IsColorCapable => true;
		public bool? IsDuplexCapable => true;
		public bool? IsLargeCapable => true;
		public bool? IsMfp => true;
		public bool? IsPlotter => false;
		public bool CanUpdateDescription => false;
		public string SpoolPath => default;
		public bool IsOpened { get; set; }
		public bool IsPaused { get; set; }
		public bool CanReprint => true;
		public bool? IsEMF => false;
		public bool? IsCSR => true;


		public bool IsPaperLow => false;
		public bool IsPaperOut => false;
		public bool IsPaperJam => false;
		public bool IsTonerLow => false;
		public bool IsTonerOut => false;
		public bool IsDoorOpen => false;
		public bool IsBusy => false;
		public IHALMonitor AuxMonitor => default;

		public bool IsRunning => true;

		/// <summary>
		/// UniversalJob.Delete invokes JobStatusChanged directly, so it must be set before any job
		/// from this device is deleted.
		/// </summary>
		public JobStatusChangedEventHandler JobStatusChanged { get; set; }
		public JobPropertyChangedEventHandler JobPropertyChanged { get; set; }
		public PrinterStatusChangedEventHandler PrinterStatusChanged { get; set; }
		public PrinterConfigurationChangedEventHandler PrinterConfigurationChanged { get; set; }
		public PrinterSuppliesChangedEventHandler PrinterSuppliesChanged { get; set; }
		public SpoolerCrashedEventHandler SpoolerCrashed { get; set; }


		/// <summary>
		/// Builds a second UniversalJob over the same spool callbacks; any other IHALJob type
		/// throws NotImplementedException with the job's id and type in the message.
		/// </summary>
		public IHALJob CloneJob(IHALJob job)
		{
			if (!(job is UniversalJob universalJob))
				throw new NotImplementedException(
					$"Can only clone UniversalJob, original job[{job.Id}] was {job.GetType().Name}");

			// The clone shares the source's callbacks, so both jobs read, edit and delete the same
			// files. Only Title and Status are copied, and the clone never owns the files, so
			// deleting it leaves them to the source.
			return new UniversalJob(job.Id, job.SpoolerSource, job.SpoolerId, job.Printer, universalJob.GetReadStreamFunc, universalJob.GetEditableFileFunc, universalJob.DeleteFilesFunc)
			{
				Title = job.Title,
				Status = job.Status,
				OwnsFiles = false
			};
		}
		public void Close()
		{

		}

		public IHALJob[] EnumJobs() => Array.Empty<IHALJob>();

		/// <summary>
		/// Only resets the counter, since the device keeps no job list of its own.
		/// </summary>
		void IHALDevice.NukeAllJobs()
		{
			Jobs = 0;
		}

		public void FillQueueMetaData(HALQueueMetaData metas)
		{
		}

		public void FillQueuesCounters(HALQueuesCounters counters)
		{
		}

		/// <summary>
		/// Always returns null, and RemoveJob always returns false, which matches the empty
		/// EnumJobs result.
		/// </summary>
		public IHALJob GetJob(string id) => default;

		public bool RemoveJob(string id) => false;

		public PortInfo GetPortInfos() => new PortInfo() { PortType = DevicePortType.VIRTUAL };
		public void ForceStatus(HALDeviceStatus value)
		{
		}

		public string GetStatusMessage(WmlLanguagePack wmlPack) => default;

		public string GetExtendedErrorMessage(WmlLanguagePack wmlPack) => default;

		public void Init(string xpath)
		{
		}

		/// <summary>
		/// Always throws, so callers that move jobs between devices must not target this one.
		/// </summary>
		public IHALJob MoveJob(IHALJob job)
		{
			throw new NotSupportedException($"Cannot move a job to UniversalDevice '{Id}' ! It can only act as an input, not an output.");
		}

		public void ReadConfig()
		{
		}

		public void Open()
		{
		}

		public void Pause()
		{
		}

		public void Resume()
		{
		}

		public void Refresh()
		{
		}

		public void RebootAuxMonitor(bool razConfig, ISnmpConfig config)
		{
		}

		/// <summary>
		/// Restoring a job from an archive is not supported and throws.
		/// </summary>
		public IHALJob RespawnJob(IHALArchive archive, string xml)
		{
			throw new NotImplementedException();
		}

		public void StartMonitor(string xpath, bool shadow, ISnmpConfig config)
		{
		}

		public void StopMonitor(bool wait)
		{
		}

		public void SyncConfig(IHALDevice device)
		{
		}

		public void SyncStatus(IHALDevice device, HALDeviceStatus value)
		{
		}

		public void Update()
		{
		}

		/// <summary>
		/// Stores both values even though CanUpdateDescription reports false, and always returns
		/// true.
		/// </summary>
		public bool UpdateDescription(string newDescription, string newLocation)
		{
			Description = newDescription;
			Location = newLocation;
			return true;
		}


	}
}
