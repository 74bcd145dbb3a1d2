/*
 * ArchiveMetas holds the metadata of one archived print job, copied from an IJob when it is
 * archived. It can be turned into a SQLite insert or update statement for the archives table, or
 * into XML through ArchiveSerializer. ArchiveSerializer builds its two XmlSerializer instances
 * once, in its static constructor, and every serialize and deserialize call reuses them.
 */
namespace Renvolia.Watchdoc.Archiving.Local
{
	#region Using Directives

	using System;
	using System.IO;
	using System.IO.Compression;
	using System.Security.Cryptography;
	using System.Text;
	using System.Xml.Serialization;
	using Renvolia.Diagnostics;
	using Renvolia.Serialization;
	using Renvolia.Data;
	using Renvolia.Spooling;
	using Renvolia.Watchdoc.HAL;

	#endregion

	#region Metas

	/// <summary>
	/// The XmlType attribute gives this type the name Metas in the XML that ArchiveSerializer reads
	/// and writes.
	/// </summary>
	[XmlType(TypeName = "Metas")]
	public sealed class ArchiveMetas
	{

		public string QueueId;
		public string QueueName;
		public string QueueDriver;

		public string Title;
		public string OriginalTitle;
		public string Type;
		public string Code;
		public string Station;
		public string StationIP;
		public string Owner;
		public string OwnerFullName;
		public string Manager;
		public string ManagerFullName;
		public long Pages;
		public long Copies;
		public long Size;
		public bool Color;
		public string Media;
		public DateTime Created;
		public DateTime Expires;
		public bool IsSticky;
		public bool IsLocked;
		public bool IsZipped;
		public string ZipMethod;
		public bool IsCrypted;
		public string CryptMethod;

		/// <summary>
		/// A parameterless constructor is required by XmlSerializer to rebuild an instance during
		/// deserialization.
		/// </summary>
		public ArchiveMetas() { }

		public ArchiveMetas(IJob job)
		{
			this.QueueId = job.QueueId;
			this.QueueName = job.QueueName;
			this.QueueDriver = job.QueueDriver;

			// Title and OriginalTitle both start as the job title, so they match until Title is
			// changed.
			this.Title = this.OriginalTitle = job.Title;
			this.Type = job.Type;
			this.Code = job.Code;
			this.Station = job.StationDNS;
			this.StationIP = job.StationIP;
			this.Owner = job.Domain + @"\" + job.User;
			this.OwnerFullName = job.FullName;
			this.Manager = null;
			this.ManagerFullName = null;
			// Pages takes the job's sheet count, not a page count.
			this.Pages = job.Sheets;
			this.Copies = job.Copies;
			this.Size = job.Size;
			this.Color = job.IsColor;
			this.Media = job.MediaName;
			// Created uses local time, and Expires is set to DateTime.MaxValue.
			this.Created = DateTime.Now;
			this.Expires = DateTime.MaxValue;
			this.IsSticky = false;
			this.IsLocked = false;
			this.IsZipped = false;
			this.IsCrypted = false;
			this.ZipMethod = null;
			this.CryptMethod = null;
		}

		#region String Generation

		/// <summary>
		/// Values are added by position with no column names, so their order must match the column
		/// order of the archives table. A new row gets serial 1, and both the fourth value and
		/// Created are set to the current time.
		/// </summary>
		internal string GetInsertString(string id, string path)
		{
			var query = new SqlInsertQuery(SqlServerType.SQLite, "archives");

			query.AddValue(id);
			query.AddValue(path);
			query.AddValue(1);
			query.AddValue(DateTime.Now);
			query.AddValue(this.Title);
			query.AddValue(this.OriginalTitle);
			query.AddValue(this.Type);
			query.AddValue(this.Code);
			query.AddValue(this.Station);
			query.AddValue(this.StationIP);
			query.AddValue(this.Owner);
			query.AddValue(this.OwnerFullName);
			query.AddValue(this.Manager);
			query.AddValue(this.ManagerFullName);
			query.AddValue(this.Pages);
			query.AddValue(this.Copies);
			query.AddValue(this.Size);
			query.AddValue(this.Color);
			query.AddValue(this.Media);
			query.AddValue(this.Created);
			query.AddValue(this.Expires);
			query.AddValue(this.IsSticky);
			query.AddValue(this.IsLocked);
			query.AddValue(this.IsZipped);
			query.AddValue(this.IsCrypted);
			query.AddValue(this.QueueId);
			query.AddValue(this.QueueName);
			query.AddValue(this.QueueDriver);

			return query.ToString();
		}

		/// <summary>
		/// Finds the row whose arID equals id and rewrites every column, setting the serial to 2
		/// and arLASTSCAN to now. ZipMethod and CryptMethod appear only in the XML form: neither
		/// this statement nor the insert writes them.
		/// </summary>
		internal string GetUpdateString(string id, string path)
		{
			var query = new SqlUpdateQuery(SqlServerType.SQLite, "archives");

			query.AddWhereEQ("arID", id);

			query.AddSetValue("arPATH", path);
			query.AddSetValue("arSERIAL", 2);
			query.AddSetValue("arLASTSCAN", DateTime.Now);
			query.AddSetValue("arTITLE", this.Title);
			query.AddSetValue("arORIGTITLE", this.OriginalTitle);
			query.AddSetValue("arTYPE", this.Type);
			query.AddSetValue("arCODE", this.Code);
			query.AddSetValue("arSTATION", this.Station);
			query.AddSetValue("arSTATIONIP", this.StationIP);
			query.AddSetValue("arOWNER", this.Owner);
			query.AddSetValue("arOWNERFULLNAME", this.OwnerFullName);
			query.AddSetValue("arMANAGER", this.Manager);
			query.AddSetValue("arMANAGERFULLNAME", this.ManagerFullName);
			query.AddSetValue("arPAGES", this.Pages);
			query.AddSetValue("arCOPIES", this.Copies);
			query.AddSetValue("arSIZE", this.Size);
			query.AddSetValue("arCOLOR", this.Color);
			query.AddSetValue("arMEDIA", this.Media);
			query.AddSetValue("arCREATED", this.Created);
			query.AddSetValue("arEXPIRES", this.Expires);
			query.AddSetValue("arSTICKY", this.IsSticky);
			query.AddSetValue("arLOCKED", this.IsLocked);
			query.AddSetValue("arZIPPED", this.IsZipped);
			query.AddSetValue("arCRYPTED", this.IsCrypted);

			query.AddSetValue("arQUEUE", this.QueueId);
			query.AddSetValue("arQUEUENAME", this.QueueName);
			query.AddSetValue("arQUEUEDRIVER", this.QueueDriver);

			return query.ToString();
		}

		#endregion
	}

	#endregion

	#region Serializer

	public static class ArchiveSerializer
	{
		public static readonly string NameSpace = "http://www.archive-ns.example/TR/Watchdoc/Archive/1.0";
		/// <summary>
		/// All log messages from this class are sent to this sink.
		/// </summary>
		static readonly SiouxSink Sioux = new SiouxSink("ARC", "ArchiveSerializer");

		static readonly XmlSerializer s_xml;
		static readonly XmlSerializer s_descriptor;

		/// <summary>
		/// If building either serializer throws, the error is logged as fatal and both fields stay
		/// null. Each later call then fails: Serialize and Deserialize on strings wrap the error in
		/// an Exception, while the Stream overloads pass it on unchanged.
		/// </summary>
		static ArchiveSerializer()
		{
			try
			{
				s_xml = new XmlSerializer(typeof(ArchiveMetas));
				s_descriptor = new XmlSerializer(typeof(ArchiveDescriptor), NameSpace);
			}
			catch (Exception xa)
			{
				Sioux.Fatal("@@@ Internal serializer failure! @ " + (xa.InnerException ?? xa).Message + " @@@", xa);
				return;
			}
		}
		/// <summary>
		/// The XML is written into a StringBuilder and returned as a string. ThreadAbortException
		/// is rethrown as it is, and any other error is wrapped with the message of its inner
		/// exception, if there is one.
		/// </summary>
		public static string Serialize(ref ArchiveMetas metas)
		{
			StringWriter xmlWriter = null;
			try
			{
				StringBuilder buf = new StringBuilder();
				xmlWriter = new StringWriter(buf);
				s_xml.Serialize(xmlWriter, metas);
				return buf.ToString();
			}
			catch (System.Threading.ThreadAbortException) { throw; }
			catch (Exception e)
			{
				throw new Exception("Internal serialization failed : " + (e.InnerException ?? e).Message, e);
			}
		}
		public static ArchiveMetas Deserialize(string xml)
		{
			try { return (ArchiveMetas)s_xml.Deserialize(new StringReader(xml)); }
			catch (System.Threading.ThreadAbortException) { throw; }
			catch (Exception e)
			{
				throw new Exception("Internal deserialization failed : " + (e.InnerException ?? e).Message, e);
			}
		}

		/// <summary>
		/// Unlike the string overloads, these two methods use the NameSpace XML namespace and do
		/// not wrap errors.
		/// </summary>
		public static void Serialize(ArchiveDescriptor descriptor, Stream output)
		{
			s_descriptor.Serialize(output, descriptor);
		}
		public static ArchiveDescriptor Deserialize(Stream input)
		{
			return (ArchiveDescriptor)s_descriptor.Deserialize(input);
		}
	}

	#endregion


}
