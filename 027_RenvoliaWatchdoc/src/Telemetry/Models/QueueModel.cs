/*
 * Describes one print queue for telemetry: identity, device details, location and group, status,
 * supplies and an optional NetPod. IsInError is computed from IsEnabled and Status, except for
 * WMPS queues, where it returns the stored flag instead. ErrorDelay builds on IsInError and the
 * NetPod state to say how long the queue has been failing. The copy constructor assigns values one
 * to one and shares list and NetPod references with its source.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Watchdoc.HAL;

	#region Queue Model.

	public class QueueModel
	{
		/// <summary>
		/// Used for log text; Id q1, Name Hall and WmpsId p7 give: Id Watchdoc: 'q1', Name: 'Hall',
		/// Id Pnp: 'p7'.
		/// </summary>
		public override string ToString() { return "Id Watchdoc: '" + this.Id + "', Name: '" + this.Name + "', Id Pnp: '" + this.WmpsId + "'"; }

		/// <summary>
		/// Read by IsInError only when IsWmps is true; it starts as true, so a WMPS queue counts as
		/// in error until IsInError is set to false.
		/// </summary>
		private bool _IsInError = true;

		public QueueModel() { }

		public QueueModel(QueueModel source)
		{
			this.Id = source.Id;
			this.WmpsId = source.WmpsId;

			this.IsWmps = source.IsWmps;
			// Copies the backing field rather than the IsInError getter, so a non-WMPS source does
			// not push its computed state into the stored WMPS flag.
			this._IsInError = source._IsInError;

			this.Name = source.Name;
			this.Model = source.Model;
			this.IPAddress = source.IPAddress;
			this.IsColor = source.IsColor;
			this.IsDuplex = source.IsDuplex;
			this.IsLarge = source.IsLarge;
			this.Kind = source.Kind;
			this.Serial = source.Serial;
			this.Brand = source.Brand;
			this.Type = source.Type;
			this.Status = source.Status;
			// Tags here and SNMPAlerts, Netpod and Supply below are assigned by reference, so the
			// copy shares those collections and the NetPod object with the source.
			this.Tags = source.Tags;

			this.Identicode = source.Identicode;
			this.Guid = source.Guid;
			this.StatusMsg = source.StatusMsg;
			this.Comment = source.Comment;
			this.Location = source.Location;
			this.Locations = source.Locations;
			this.GeoSite = source.GeoSite;

			this.ErrorDate = source.ErrorDate;
			this.ErrorMsg = source.ErrorMsg;

			this.JobsPending = source.JobsPending;

			this.HasStatus = source.HasStatus;
			this.SNMPAlerts = source.SNMPAlerts;

			this.HasNetPod = source.HasNetPod;
			this.Netpod = source.Netpod;

			this.HasSupplies = source.HasSupplies;
			this.Supply = source.Supply;

			this.IsVirtual = source.IsVirtual;
			this.IsEnabled = source.IsEnabled;
			this.DisableReason = source.DisableReason;

			this.GroupId = source.GroupId;
			this.GroupName = source.GroupName;
			this.GroupDescription = source.GroupDescription;
			this.GroupGeoSite = source.GroupGeoSite;
			this.IsPaused = source.IsPaused;
			this.MACAddress = source.MACAddress;
			this.PrinterName = source.PrinterName;

			this.LastUpdate = source.LastUpdate;
			this.WmpsServerInformation = source.WmpsServerInformation;
		}

		public string Id { get; set; }
		public string WmpsId { get; set; }
		public string Name { get; set; }
		public string Model { get; set; }
		public string IPAddress { get; set; }
		public bool IsColor { get; set; }
		public bool IsDuplex { get; set; }
		public bool IsLarge { get; set; }
		public string Kind { get; set; }
		public string Serial { get; set; }
		public string Brand { get; set; }
		public QueueType Type { get; set; }
		public HALDeviceStatus Status { get; set; }
		public IEnumerable<string> Tags { get; set; }

		public long Identicode { get; set; }
		public string Guid { get; set; }
		public string StatusMsg { get; set; }

		public string Comment { get; set; }
		public string Location { get; set; }
		public string Locations { get; set; }
		public string GeoSite { get; set; }
		public string GroupId { get; set; }
		public string GroupName { get; set; }
		public string GroupDescription { get; set; }
		public string GroupGeoSite { get; set; }

		public bool IsPaused { get; set; }
		public string MACAddress { get; set; }
		public string PrinterName { get; set; }
		public long Generation { get; set; }
		public string Driver { get; set; }
		public string DriverVersion { get; set; }
		public DateTime InstallDate { get; set; }
		public string Port { get; set; }

		public DateTime LastUpdate { get; set; }
		public DateTime? LastUpdateUtc { get; set; }
		public string LastUpdateInDays { get; set; }

		// Status
		public bool HasStatus { get; set; }
		public bool? SnmpEnabled { get; set; }
		public HALDeviceStatus? SnmpStatus { get; set; }
		public IList<SnmpAlertModel> SNMPAlerts { get; set; }

		public bool HasNetPod { get; set; }
		public NetPodModel Netpod { get; set; }

		public bool HasSupplies { get; set; }
		public IList<SupplyModel> Supply { get; set; }

		/// <summary>
		/// For a non-WMPS queue, IsEnabled false gives true whatever Status is; with IsEnabled
		/// true, Status Error or Offline gives true and any other Status gives false.
		/// </summary>
		public bool IsInError
		{
			get
			{
				if (this.IsWmps)
					return this._IsInError;

				// Not enabled is an error
				if (!this.IsEnabled)
					return true;

				// ReSharper disable once SwitchStatementMissingSomeCases
				switch (this.Status)
				{
					case HALDeviceStatus.Error:
					case HALDeviceStatus.Offline:
						return true;
				}

				return false;
			}
			// The setter only changes the stored field, which the getter reads only for WMPS
			// queues, so setting it on a non-WMPS queue has no visible effect until IsWmps becomes
			// true.
			set => this._IsInError = value;
		}

		public DateTime ErrorDate { get; set; }

		/// <summary>
		/// Measured with local DateTime.Now against ErrorDate, so ErrorDate and Netpod.LastSeen
		/// need to be local times for the difference to be right.
		/// </summary>
		public TimeSpan ErrorDelay
		{
			get
			{
				if (this.IsInError)
					return DateTime.Now - this.ErrorDate;
				// When the queue is not in error but its NetPod is, and the NetPod was last seen
				// before ErrorDate, the delay counts from LastSeen: LastSeen 10:00, ErrorDate
				// 10:05 and now 10:30 give 30 minutes. Netpod must be non-null whenever HasNetPod
				// is true, since it is read without a check.
				if (this.HasNetPod && this.Netpod.IsInError && this.Netpod.LastSeen != DateTime.MinValue && this.ErrorDate > this.Netpod.LastSeen)
					return DateTime.Now - this.Netpod.LastSeen;
				return TimeSpan.Zero;
			}
		}

		public string ErrorMsg { get; set; }

		public long JobsPending { get; set; }

		/// <summary>Indique s'il s'agit d'une file d'impression virtuelle. (créée sur demande, ex: PrintSOUL)</summary>
		public bool IsVirtual { get; set; }

		/// <summary>Flag indiquant si la file d'impression physique est activée ou désactivée sur l'équipement.</summary>
		public bool IsEnabled { get; set; }

		public QueueDisabledReason DisableReason { get; set; }

		public string WmpsServerInformation { get; set; }

		public bool IsWmps { get; set; }
	}

	#endregion
}
