/*
 * Represents one archived print job on disk as a metadata file at the path plus Context.ExtMetas,
 * and a spool file at the path plus ".spl", or ".spl.gz" when the metas say it is zipped. One
 * constructor loads existing metadata through LoadMetas; the other builds fresh metas from a job
 * and starts valid and dirty. Property setters edit m_metas and mark the archive dirty, and Update
 * or SaveMetas then rewrite the metadata file as an ArchiveDescriptor. Getters fall back to fixed
 * defaults when no metas are loaded.
 */
using System;
using System.IO;
using Renvolia.Diagnostics;
using Renvolia.IO.Compression;
using static Renvolia.Oem;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Archiving.Local
{

	[System.Diagnostics.DebuggerDisplay("Id={Id}, Owner={Owner}, Title={Title}")]
	public sealed class Archive : IHALArchive
	{

		internal LocalArchiveAgent Context{ get; }

		public Archive(LocalArchiveAgent context, string id, string path)
		{
			this.Context = context;
			this.m_id = id;
			this.m_path = path;
			// Starts dirty and invalid, so if LoadMetas fails the archive stays marked as needing
			// a write and is not reported as valid.
			this.m_dirty = true;
			this.m_valid = false;
			this.LoadMetas();
		}

		public Archive(LocalArchiveAgent context, Renvolia.Watchdoc.HAL.IJob document, string id, string path)
		{
			this.Context = context;
			this.m_id = id;
			this.m_path = path;
			// m_job stays null here, so Update has no job XML to parse until SaveMetas has run
			// with a descriptor.
			this.m_metas = new ArchiveMetas(document);
			this.m_job = null;
			this.m_valid = true;
			this.m_dirty = true;
		}

		internal bool CheckIfExists()
		{
			// Only the metadata file is checked, not the spool file, and the result also
			// overwrites m_valid.
			return (this.m_valid = System.IO.File.Exists(this.m_path + Context.ExtMetas));
		}

		internal void LoadMetas()
		{
			// Cleared first so that every early exit or exception leaves the archive invalid.
			this.m_valid = false;
			var path = this.m_path + Context.ExtMetas;
			try
			{
				using (var sc = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
				{
					ArchiveDescriptor arc = ArchiveSerializer.Deserialize(sc);
					sc.Close();
					this.m_metas = arc.Metas;
					if (this.m_metas == null)
					{
						Sioux.Warning("Archive xml metas not found for archive #" + this.m_id);
						this.m_error = "Archive xml metas not fonud!";
						// Returning inside the using block skips the success steps below, so
						// m_valid stays false and m_dirty keeps its previous value.
						return;
					}
					if (arc.Job != null)
					{
						this.m_job = arc.Job.OuterXml;
					}
					else
					{
						this.m_error = "Job xml metas not found!";
						// A missing job element is only logged, because the lines after the block
						// then clear m_error and mark the archive valid and clean.
						Sioux.Warning("Job xml metas not found for archive #" + this.m_id + "");
					}
				}
				this.m_error = null;
				this.m_valid = true;
				this.m_dirty = false;
			}
			catch (System.Exception ex) when(!ex.IsFatalError())
			{
				this.m_error = ex.Message;
				Sioux.Warning("Failed to read archive #" + this.m_id + " from " + path + " : " + ex.Message);
				this.m_valid = false;
				// Non-fatal failures such as a missing file or bad XML are logged and swallowed,
				// and the message is kept in m_error.
				this.m_dirty = true;
			}
		}

		internal void SaveMetas(ArchiveDescriptor descriptor)
		{
			// Writes nothing unless the archive is valid and has unsaved changes.
			if (!this.m_valid) return;
			if (this.m_dirty)
			{
				// FileMode.Create truncates any existing metadata file before the descriptor is
				// written.
				using (var sc = System.IO.File.Open(this.m_path + Context.ExtMetas, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
				{
					ArchiveSerializer.Serialize(descriptor, sc);
				}
				// Keeps the in-memory job XML in step with what was just written, so a later
				// Update serializes the same job.
				this.m_job = descriptor.Job.OuterXml;
				this.m_dirty = false;
				this.m_error = null;
			}
		}

		public void Update()
		{
			// Update rebuilds the descriptor from m_metas and the stored job string, so it relies
			// on m_job holding XML that LoadXml can parse.
			if (!this.m_dirty) return;
			var job = new System.Xml.XmlDocument();
			job.LoadXml(this.m_job);
			var descriptor = new ArchiveDescriptor(this.m_metas, job);
			using (var sc = System.IO.File.Open(this.m_path + Context.ExtMetas, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
			{
				ArchiveSerializer.Serialize(descriptor, sc);
			}
			this.m_dirty = false;
			this.m_error = null;
		}

		// HAL Compliance

		public string Id
		{
			get{ return this.m_id; }
		}

		public string Path
		{
			get{ return this.m_path; }
			set{ this.m_path = value; this.m_dirty = true; }
		}

		public bool IsValid
		{
			get{ return this.m_valid; }
		}

		public bool IsDirty
		{
			get{ return this.m_dirty; }
		}

		public string QueueId
		{
			get{ return this.m_metas?.QueueId; }
		}

		public string QueueName
		{
			get{ return this.m_metas?.QueueName; }
		}

		public string QueueDriver
		{
			get{ return this.m_metas?.QueueDriver; }
		}

		public string Title
		{
			get{ return this.m_metas?.Title; }
			// Setters dereference m_metas directly, so they need metadata to be loaded or created
			// first.
			set{ this.m_metas.Title = value; this.m_dirty = true; }
		}

		public string Type
		{
			get{ return this.m_metas?.Type; }
			set{ this.m_metas.Type = value; this.m_dirty = true; }
		}

		public System.DateTime Created
		{
			// With no metas, Created falls back to the earliest date and Expires to the latest.
			get{ return this.m_metas?.Created ?? System.DateTime.MinValue; }
			set{ this.m_metas.Created = value; this.m_dirty = true; }
		}

		public System.DateTime Expires
		{
			get{ return this.m_metas?.Expires ?? System.DateTime.MaxValue; }
			set{ this.m_metas.Expires = value; this.m_dirty = true; }
		}

		public string Station
		{
			get{ return this.m_metas?.Station; }
			set{ this.m_metas.Station = value; this.m_dirty = true; }
		}

		public string StationIP
		{
			get{ return this.m_metas?.StationIP; }
			set{ this.m_metas.StationIP = value; this.m_dirty = true; }
		}

		public long Pages
		{
			get{ return this.m_metas?.Pages ?? 1; }
		}

		public long LogicalPages
		{
			// Reads the same Pages value as the Pages property, with the same default of 1.
			get{ return this.m_metas?.Pages ?? 1; }
		}

		public bool Color
		{
			get{ return this.m_metas?.Color ?? false; }
		}

		public string Media
		{
			get{ return this.m_metas?.Media; }
		}

		public long Copies
		{
			get{ return this.m_metas?.Copies ?? 1; }
		}

		public long Size
		{
			get{ return this.m_metas?.Size ?? 0; }
		}

		public bool IsDuplex
		{
			get{ return false; }
		}

		public string Owner
		{
			get{ return this.m_metas?.Owner; }
			set{ this.m_metas.Owner = value; this.m_dirty = true; }
		}
		
		public string OwnerFullName
		{
			get{ return this.m_metas?.OwnerFullName; }
			set{ this.m_metas.OwnerFullName = value; this.m_dirty = true; }
		}

		public string Manager
		{
			get{ return this.m_metas?.Manager; }
			set{ this.m_metas.Manager = value; this.m_dirty = true; }
		}

		public string ManagerFullName
		{
			get{ return this.m_metas?.ManagerFullName; }
			set{ this.m_metas.ManagerFullName = value; this.m_dirty = true; }
		}

		public string Code
		{
			get{ return this.m_metas?.Code; }
			set{ this.m_metas.Code = value; this.m_dirty = true; }
		}

		public bool IsSticky
		{
			get{ return this.m_metas?.IsSticky ?? false; }
			set{ this.m_metas.IsSticky = value; this.m_dirty = true; }
		}

		public bool IsLocked
		{
			get{ return this.m_metas?.IsLocked ?? false; }
			set{ this.m_metas.IsLocked = value; this.m_dirty = true; }
		}

		// Archive Service Compliance

		public bool IsZipped
		{
			get{ return this.m_metas?.IsZipped ?? false; }
		}

		public bool IsCrypted
		{
			get{ return this.m_metas?.IsCrypted ?? false; }
		}

		public ArchiveMetas SerializeMetas()
		{
			return this.m_metas;
		}

		public ArchiveMetas Metas
		{
			get{ return this.m_metas;}
		}

		public string MetasXML
		{
			get
			{
				// Passed by ref, so the serializer may replace m_metas while producing the XML.
				return ArchiveSerializer.Serialize(ref this.m_metas);
			}
			set
			{
				this.m_metas = ArchiveSerializer.Deserialize(value);
				// Replacing the metas marks the archive dirty, so the next Update writes them to
				// disk.
				m_dirty = true;
			}
		}

		public string JobMetas
		{
			get
			{
				return this.m_job;
			}
		}

		public System.IO.Stream GetInputStream()
		{
			System.IO.Stream stream = null;
			try
			{
				// The extension follows IsZipped, so changing the metas changes which spool file
				// is opened.
				stream = System.IO.File.Open(this.m_path + (this.IsZipped ? ".spl.gz" : ".spl"), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
				if (this.IsZipped)
				{
					stream = GZipHelper.WrapInputStream(stream, true);
				}
				return stream;
			}
			catch (System.Exception)
			{
				// If opening or wrapping fails, the file opened so far is released before
				// rethrowing; only a returned stream belongs to the caller.
				stream?.Dispose();
				throw;
			}
		}

		public System.IO.Stream GetOutputStream()
		{
			System.IO.Stream stream = null;
			try
			{
				// FileMode.Create truncates an existing spool file of the same name.
				stream = System.IO.File.Open(this.m_path + (this.IsZipped ? ".spl.gz" : ".spl"), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
				if (this.IsZipped)
				{
					stream = GZipHelper.WrapOutputStream(stream, true);
				}
				return stream;
			}
			catch (System.Exception)
			{
				stream?.Dispose();
				throw;
			}
		}

		public override string ToString()
		{
			// For example, id 42 with 3 pages gives "Archive[#42,3p,...]"; when no metas are
			// loaded the page, owner and date fields print empty.
			return string.Format("Archive[#{0},{1}p,{2},{3},{4}]", this.m_id, this.m_metas?.Pages, this.m_metas?.Owner, this.m_metas?.Created, this.m_path);
		}

		// Fields
		private static readonly SiouxSink Sioux = new SiouxSink("ARC", "Archive");
		private readonly string m_id;
		private string m_path;
		/// <summary>
		/// True when the metas in memory differ from the metadata file, or when loading failed.
		/// </summary>
		private bool m_dirty;
		private bool m_valid;
		private ArchiveMetas m_metas;
		/// <summary>
		/// Outer XML of the job document, read from or written to the metadata file.
		/// </summary>
		private string m_job;
		/// <summary>
		/// Message from the last load failure; cleared after a successful load, save or update.
		/// </summary>
		private string m_error;

	}

	/// <summary>
	/// XML root of the metadata file, which bundles the archive metas and the job document with
	/// stamps for agent, server and version.
	/// </summary>
	[System.Xml.Serialization.XmlRoot(ElementName = "Archive")]
	public struct ArchiveDescriptor
	{
		public string Agent;

		public string Version;

		public string Server;

		public System.DateTime Created;

		public ArchiveMetas Metas;

		public System.Xml.XmlDocument Job;

		public ArchiveDescriptor(ArchiveMetas arc, System.Xml.XmlDocument job)
		{
			this.Agent = Misc.UserAgent;
			this.Server = Renvolia.Diagnostics.HardwareInfo.MachineName;
			this.Version = AWDSpoolMonitor.ServerVersion;
			// Stamped with local time at construction, so each Update or SaveMetas call records
			// when the descriptor was built.
			this.Created = System.DateTime.Now;
			this.Metas = arc;
			this.Job = job;
		}
	}

}
