/*
 * Plain telemetry models that describe a server: its master/slave links, its domain membership,
 * its status and errors, and its host identity. Each class has an empty constructor and a copy
 * constructor that assigns values from a source. Only MasterSlaveModel copies nested objects; the
 * others share reference-typed values such as lists and arrays with the source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Renvolia.Collections.Caching;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Telemetry.Models
{
	/// <summary>
	/// Recursive node: each slave is itself a MasterSlaveModel with its own optional Slaves list.
	/// </summary>
	public sealed class MasterSlaveModel
	{
		public MasterSlaveModel()
		{ }

		/// <summary>
		/// Copies the tree recursively: every slave becomes a new MasterSlaveModel, so changing the
		/// copy's list or its children leaves the source unchanged. A null Slaves list stays null.
		/// </summary>
		public MasterSlaveModel(MasterSlaveModel source)
		{
			this.Id = source.Id;
			this.Name = source.Name;
			this.Uri = source.Uri;
			this.LastAddress = source.LastAddress;
			if (source.Slaves != null)
			{
				this.Slaves = source.Slaves.Select(x => new MasterSlaveModel(x)).ToList();
			}
		}

		public string Id { get; set; }
		public string Name { get; set; }
		public string Uri { get; set; }
		public string LastAddress { get; set; }
		public List<MasterSlaveModel> Slaves { get; set; }
	}

	public sealed class DomainMembershipModel
	{

		public DomainMembershipModel()
		{ }

		/// <summary>
		/// Copies only State, LastSeen, PublicAddress, LastConfigUpdate and LastConfigSync.
		/// CertificateSerial, LastAttempt, the error fields and the domain-map and queue sync
		/// fields stay at their defaults in the copy.
		/// </summary>
		public DomainMembershipModel(DomainMembershipModel source)
		{
			this.State = source.State;
			this.LastSeen = source.LastSeen;
			this.PublicAddress = source.PublicAddress;
			this.LastConfigUpdate = source.LastConfigUpdate;
			this.LastConfigSync = source.LastConfigSync;
		}

		public string State { get; set; }
		
		public string PublicAddress { get; set; }

		public string CertificateSerial { get; set; }

		public DateTime? LastAttempt { get; set; }

		public DateTime? LastSeen { get; set; }

		public DateTime? LastError { get; set; }

		public string LastErrorMessage { get; set; }

		public DateTime? LastConfigSync { get; set; }

		public DateTime? LastConfigUpdate { get; set; }

		public DateTime? LastDomainMapSync { get; set; }

		public string LastDomainMapEtag { get; set; }
		
		public DateTime? LastQueuesSync { get; set; }
	}

	public sealed class WatchdocStatusModel
	{

		public WatchdocStatusModel()
		{
		}

		public WatchdocStatusModel(WatchdocStatusModel source)
		{
			this.Description = source.Description;
			this.PID = source.PID;
			this.AdminName = source.AdminName;
			this.AdminMail = source.AdminMail;
			this.AdminPhone = source.AdminPhone;
			this.JobsPending = source.JobsPending;
			// Assigns the same list instance, so adding or removing errors through the copy also
			// changes the source.
			this.Errors = source.Errors;
			this.ServerType = source.ServerType;
		}

		public string Description { get; set; }

		public int PID { get; set; }

		public string AdminName { get; set; }

		public string AdminMail { get; set; }

		public string AdminPhone { get; set; }

		public long JobsPending { get; set; }

		public IList<ErrorModel> Errors { get; set; }
		
		public HAL.WatchdocServerType ServerType { get; set; }
	}

	public sealed class WatchdocHardwareModel
	{

		public WatchdocHardwareModel()
		{
		}

		public WatchdocHardwareModel(WatchdocHardwareModel source)
		{
			this.Id = source.Id;
			this.Name = source.Name;
			this.WebId = source.WebId;
			this.Dns = source.Dns;
			this.AliasDns = source.AliasDns;
			// The Tags array is shared with the source rather than cloned, so writes to its
			// elements show in both objects.
			this.Tags = source.Tags;
			this.Version = source.Version;
			this.Location = source.Location;
			this.GeoSite = source.GeoSite;
			this.WebAdminURL = source.WebAdminURL;
			this.RestApiURL = source.RestApiURL;
			this.RestServerApiUrl = source.RestServerApiUrl;
			this.UrlWebServerId = source.UrlWebServerId;
			this.WebDns = source.WebDns;
		}

		public string Id { get; set; }

		public string Name { get; set; }

		public string WebId { get; set; }

		public string Dns { get; set; }

		public string AliasDns { get; set; }

		public string[] Tags { get; set; }

		public Version Version { get; set; }

		public string Location { get; set; }

		public string GeoSite { get; set; }

		public string WebAdminURL { get; set; }

		public string RestApiURL { get; set; }

		public string RestServerApiUrl { get; set; }
		
		public string UrlWebServerId { get; set; }
		
		public string WebDns { get; set; }
	}

	public sealed class ErrorModel
	{

		public ErrorModel()
		{
		}

		/// <summary>
		/// Copies all five properties.
		/// </summary>
		public ErrorModel(ErrorModel source)
		{
			this.Id = source.Id;
			this.Date = source.Date;
			this.Type = source.Type;
			this.Message = source.Message;
			this.ErrorSeverity = source.ErrorSeverity;
		}

		public string Id { get; set; }

		public DateTime Date { get; set; }

		public string Type { get; set; }

		public string Message { get; set; }

		public ErrorSeverity ErrorSeverity { get; set; }

		/// <summary>
		/// Names used as values of the Type property. They are static readonly rather than const,
		/// so they cannot serve as switch case labels or attribute arguments.
		/// </summary>
		public static class ErrorTypes
		{
			public static readonly string Directory = "Directory";
			public static readonly string SQL = "SQL";
			public static readonly string NetPOD = "NetPOD";
			public static readonly string OldVersion = "OldVersion";
			public static readonly string License = "License";
			public static readonly string JSONDb = "JSONDb";
			public static readonly string Config = "Config";
		}
	}

}
