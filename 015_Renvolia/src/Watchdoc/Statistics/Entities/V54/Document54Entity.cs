using System;
using System.Collections.Generic;
using System.Globalization;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using System.Xml.Serialization;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	#region Entity Type

	/// <summary>Specialisation of <see cref="IdentityBasedEntityInfo" /> for entity of type 'Document'</summary>
	[Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Document54Entity : IdentityBasedEntityInfo, IEquatable<Document54Entity>, IBinarySerializable
	{

		#region Fields...

		public string Queue;
		public int JobId;
		public string JobKey;
		public string Title;
		public string Domain;
		public string User;
		public string StationId;
		public string IpAddress;
		public string Code;
		public DateTime DateSpooled;
		public int Sheets;
		public int? Density;
		public int? Saturation;
		public string Media;
		public long Surface;
		public long? Size;
		public DateTime DateOperation;
		public string Printer;
		public string Status;
		public bool IsPrinted;
		public long? TransactionId;
		public bool IsColor;
		public string Type;
		public int CacheYear;
		public int CacheMonth;
		public int CacheDay;
		public int CacheHour;
		public double? Price;
		public string FullName;
		public string GroupId;
		public string ServerId;
		public string OperatingSystem;
		public string JobUid;
		public string Destination;
		public int ColorPages;
		public int LogicalPages;
		public double? VirtualCost;
		public bool IsDuplex;
		public bool IsStapled;
		public bool IsFolded;
		public string PaperType;
		public string InputTray;
		public string Features;
		public string RedirectedFrom;
		public DateTime? DateUnblocked;
		public double? RealCost;
		public string Filter;
		public bool IsEconomode;
		public int? MovedFlag;
		public int PrintedPages;
		public string QueueStatus;
		public int? QueueLoad;
		public long? SourceId;
		public int NumCopies;
		public string SpoolFormat;
		public int? SpoolerPages;
		public int? SpoolerCopies;
		public int? SpoolerNup;
		public bool? InIsColor;
		public int? InSheets;
		public int? InLogicalPages;
		public int? InColorPages;
		public bool? InIsDuplex;
		public int? InNumCopies;
		public int? CutPagesColorCount;
		public float? TimeSpooling;
		public float? TimeWaitParsing;
		public float? TimeParsing;
		public float? TimeAuthUser;
		public float? TimeWaitUser;
		public float? TimeWaitQueue;
		public float? TimePrinting;
		public bool? Completed;
		public int? Modified;
		public bool? PhysicalInput;
		public bool? PhysicalOutput;
		public bool? Saving;
		public string TransfoProfile;
		public string SpoolerJobId;
		public string SpoolerUserId;
		public string SpoolerServerId;
		public string SpoolerServerType;
		public string SpoolerServerVersion;
		public DateTime? SpoolerDate;
		public int? SpoolerRetries;
		public string ActorType;
		public string ActorVer;
		public string ActorOrigin;
		public string ActorUserId;
		public string ActorTargetType;
		public string ActorTargetInfo;

		#endregion

		#region Constructors...

		public Document54Entity()
		{ }

		/// <summary>Copy constructor</summary>
		public Document54Entity(Document54Entity source)
		{
			Contract.NotNull(source, nameof(source));

			this.Id = source.Id;
			this.Queue = source.Queue;
			this.JobId = source.JobId;
			this.JobKey = source.JobKey;
			this.Title = source.Title;
			this.Domain = source.Domain;
			this.User = source.User;
			this.StationId = source.StationId;
			this.IpAddress = source.IpAddress;
			this.Code = source.Code;
			this.DateSpooled = source.DateSpooled;
			this.Sheets = source.Sheets;
			this.Density = source.Density;
			this.Saturation = source.Saturation;
			this.Media = source.Media;
			this.Surface = source.Surface;
			this.Size = source.Size;
			this.DateOperation = source.DateOperation;
			this.Printer = source.Printer;
			this.Status = source.Status;
			this.IsPrinted = source.IsPrinted;
			this.TransactionId = source.TransactionId;
			this.IsColor = source.IsColor;
			this.Type = source.Type;
			this.CacheYear = source.CacheYear;
			this.CacheMonth = source.CacheMonth;
			this.CacheDay = source.CacheDay;
			this.CacheHour = source.CacheHour;
			this.Price = source.Price;
			this.FullName = source.FullName;
			this.GroupId = source.GroupId;
			this.ServerId = source.ServerId;
			this.OperatingSystem = source.OperatingSystem;
			this.JobUid = source.JobUid;
			this.Destination = source.Destination;
			this.ColorPages = source.ColorPages;
			this.LogicalPages = source.LogicalPages;
			this.VirtualCost = source.VirtualCost;
			this.IsDuplex = source.IsDuplex;
			this.IsStapled = source.IsStapled;
			this.IsFolded = source.IsFolded;
			this.PaperType = source.PaperType;
			this.InputTray = source.InputTray;
			this.Features = source.Features;
			this.RedirectedFrom = source.RedirectedFrom;
			this.DateUnblocked = source.DateUnblocked;
			this.RealCost = source.RealCost;
			this.Filter = source.Filter;
			this.IsEconomode = source.IsEconomode;
			this.MovedFlag = source.MovedFlag;
			this.PrintedPages = source.PrintedPages;
			this.QueueStatus = source.QueueStatus;
			this.QueueLoad = source.QueueLoad;
			this.SourceId = source.SourceId;
			this.NumCopies = source.NumCopies;
			this.SpoolFormat = source.SpoolFormat;
			this.SpoolerPages = source.SpoolerPages;
			this.SpoolerCopies = source.SpoolerCopies;
			this.SpoolerNup = source.SpoolerNup;
			this.InIsColor = source.InIsColor;
			this.InSheets = source.InSheets;
			this.InLogicalPages = source.InLogicalPages;
			this.InColorPages = source.InColorPages;
			this.InIsDuplex = source.InIsDuplex;
			this.InNumCopies = source.InNumCopies;
			this.CutPagesColorCount = source.CutPagesColorCount;
			this.TimeSpooling = source.TimeSpooling;
			this.TimeWaitParsing = source.TimeWaitParsing;
			this.TimeParsing = source.TimeParsing;
			this.TimeAuthUser = source.TimeAuthUser;
			this.TimeWaitUser = source.TimeWaitUser;
			this.TimeWaitQueue = source.TimeWaitQueue;
			this.TimePrinting = source.TimePrinting;
			this.Completed = source.Completed;
			this.Modified = source.Modified;
			this.PhysicalInput = source.PhysicalInput;
			this.PhysicalOutput = source.PhysicalOutput;
			this.Saving = source.Saving;
			this.TransfoProfile = source.TransfoProfile;
			this.SpoolerJobId = source.SpoolerJobId;
			this.SpoolerUserId = source.SpoolerUserId;
			this.SpoolerServerId = source.SpoolerServerId;
			this.SpoolerServerType = source.SpoolerServerType;
			this.SpoolerServerVersion = source.SpoolerServerVersion;
			this.SpoolerDate = source.SpoolerDate;
			this.SpoolerRetries = source.SpoolerRetries;
			this.ActorType = source.ActorType;
			this.ActorVer = source.ActorVer;
			this.ActorOrigin = source.ActorOrigin;
			this.ActorUserId = source.ActorUserId;
			this.ActorTargetType = source.ActorTargetType;
			this.ActorTargetInfo = source.ActorTargetInfo;
		}

		#endregion

		public override IEntityType GetEntityType()
		{
			return Documents54Type.Instance;
		}

		[XmlIgnore]
		public Documents54Type EntityType
		{
			get { return Documents54Type.Instance; }
		}

		/// <summary>Return the Original Name of this entity</summary>
		public override string GetEntityName()
		{
			return "Document";
		}

		/// <summary>Return the number of fields in this entity</summary>
		public override int GetFieldsCount()
		{
			return 92;
		}

		/// <summary>Return the name of a field of this entity, based on its position</summary>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 92) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 92 fields in entity Document");
			return Documents54Type.AttributesDefinition[index].Name;
		}

		/// <summary>Return the type of a field of this entity, based on its position</summary>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 92) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 92 fields in entity Document");
			return Documents54Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return base.GetField(Documents54Type.Instance.GetAttributeIndex(@field));
		}

		/// <summary>Gets a field of this entity, based on its position</summary>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 92) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 92 fields in entity Document");
			switch (index)
			{
				case 0:
					return this.Id;
				case 1:
					return this.Queue;
				case 2:
					return this.JobId;
				case 3:
					return this.JobKey;
				case 4:
					return this.Title;
				case 5:
					return this.Domain;
				case 6:
					return this.User;
				case 7:
					return this.StationId;
				case 8:
					return this.IpAddress;
				case 9:
					return this.Code;
				case 10:
					return this.DateSpooled;
				case 11:
					return this.Sheets;
				case 12:
					return this.Density;
				case 13:
					return this.Saturation;
				case 14:
					return this.Media;
				case 15:
					return this.Surface;
				case 16:
					return this.Size;
				case 17:
					return this.DateOperation;
				case 18:
					return this.Printer;
				case 19:
					return this.Status;
				case 20:
					return this.IsPrinted;
				case 21:
					return this.TransactionId;
				case 22:
					return this.IsColor;
				case 23:
					return this.Type;
				case 24:
					return this.CacheYear;
				case 25:
					return this.CacheMonth;
				case 26:
					return this.CacheDay;
				case 27:
					return this.CacheHour;
				case 28:
					return this.Price;
				case 29:
					return this.FullName;
				case 30:
					return this.GroupId;
				case 31:
					return this.ServerId;
				case 32:
					return this.OperatingSystem;
				case 33:
					return this.JobUid;
				case 34:
					return this.Destination;
				case 35:
					return this.ColorPages;
				case 36:
					return this.LogicalPages;
				case 37:
					return this.VirtualCost;
				case 38:
					return this.IsDuplex;
				case 39:
					return this.IsStapled;
				case 40:
					return this.IsFolded;
				case 41:
					return this.PaperType;
				case 42:
					return this.InputTray;
				case 43:
					return this.Features;
				case 44:
					return this.RedirectedFrom;
				case 45:
					return this.DateUnblocked;
				case 46:
					return this.RealCost;
				case 47:
					return this.Filter;
				case 48:
					return this.IsEconomode;
				case 49:
					return this.MovedFlag;
				case 50:
					return this.PrintedPages;
				case 51:
					return this.QueueStatus;
				case 52:
					return this.QueueLoad;
				case 53:
					return this.SourceId;
				case 54:
					return this.NumCopies;
				case 55:
					return this.SpoolFormat;
				case 56:
					return this.SpoolerPages;
				case 57:
					return this.SpoolerCopies;
				case 58:
					return this.SpoolerNup;
				case 59:
					return this.InIsColor;
				case 60:
					return this.InSheets;
				case 61:
					return this.InLogicalPages;
				case 62:
					return this.InColorPages;
				case 63:
					return this.InIsDuplex;
				case 64:
					return this.InNumCopies;
				case 65:
					return this.CutPagesColorCount;
				case 66:
					return this.TimeSpooling;
				case 67:
					return this.TimeWaitParsing;
				case 68:
					return this.TimeParsing;
				case 69:
					return this.TimeAuthUser;
				case 70:
					return this.TimeWaitUser;
				case 71:
					return this.TimeWaitQueue;
				case 72:
					return this.TimePrinting;
				case 73:
					return this.Completed;
				case 74:
					return this.Modified;
				case 75:
					return this.PhysicalInput;
				case 76:
					return this.PhysicalOutput;
				case 77:
					return this.Saving;
				case 78:
					return this.TransfoProfile;
				case 79:
					return this.SpoolerJobId;
				case 80:
					return this.SpoolerUserId;
				case 81:
					return this.SpoolerServerId;
				case 82:
					return this.SpoolerServerType;
				case 83:
					return this.SpoolerServerVersion;
				case 84:
					return this.SpoolerDate;
				case 85:
					return this.SpoolerRetries;
				case 86:
					return this.ActorType;
				case 87:
					return this.ActorVer;
				case 88:
					return this.ActorOrigin;
				case 89:
					return this.ActorUserId;
				case 90:
					return this.ActorTargetType;
				case 91:
					return this.ActorTargetInfo;
				default:
					throw new InvalidOperationException("Internal error for Document54Entity.GetField("+index+")");
			}
		}

		/// <summary>Converts a field of this entity, based on its position, as a string.</summary>
		/// <returns>Returns null if the value is null or empty</returns>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 92) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 92 fields in entity Document");
			switch (index)
			{
				case 0:
					return this.Id != -1 ? this.Id.ToString(CultureInfo.InvariantCulture) : null;
				case 1:
					return this.Queue;
				case 2:
					return XmlEntitySerializer.ToString(this.JobId);
				case 3:
					return this.JobKey;
				case 4:
					return this.Title;
				case 5:
					return this.Domain;
				case 6:
					return this.User;
				case 7:
					return this.StationId;
				case 8:
					return this.IpAddress;
				case 9:
					return this.Code;
				case 10:
					return XmlEntitySerializer.ToString(this.DateSpooled);
				case 11:
					return XmlEntitySerializer.ToString(this.Sheets);
				case 12:
					return XmlEntitySerializer.ToString(this.Density);
				case 13:
					return XmlEntitySerializer.ToString(this.Saturation);
				case 14:
					return this.Media;
				case 15:
					return XmlEntitySerializer.ToString(this.Surface);
				case 16:
					return XmlEntitySerializer.ToString(this.Size);
				case 17:
					return XmlEntitySerializer.ToString(this.DateOperation);
				case 18:
					return this.Printer;
				case 19:
					return this.Status;
				case 20:
					return XmlEntitySerializer.ToString(this.IsPrinted);
				case 21:
					return this.TransactionId.HasValue && this.TransactionId.Value != -1 ? this.TransactionId.Value.ToString(CultureInfo.InvariantCulture) : null;
				case 22:
					return XmlEntitySerializer.ToString(this.IsColor);
				case 23:
					return this.Type;
				case 24:
					return XmlEntitySerializer.ToString(this.CacheYear);
				case 25:
					return XmlEntitySerializer.ToString(this.CacheMonth);
				case 26:
					return XmlEntitySerializer.ToString(this.CacheDay);
				case 27:
					return XmlEntitySerializer.ToString(this.CacheHour);
				case 28:
					return XmlEntitySerializer.ToString(this.Price);
				case 29:
					return this.FullName;
				case 30:
					return this.GroupId;
				case 31:
					return this.ServerId;
				case 32:
					return this.OperatingSystem;
				case 33:
					return this.JobUid;
				case 34:
					return this.Destination;
				case 35:
					return XmlEntitySerializer.ToString(this.ColorPages);
				case 36:
					return XmlEntitySerializer.ToString(this.LogicalPages);
				case 37:
					return XmlEntitySerializer.ToString(this.VirtualCost);
				case 38:
					return XmlEntitySerializer.ToString(this.IsDuplex);
				case 39:
					return XmlEntitySerializer.ToString(this.IsStapled);
				case 40:
					return XmlEntitySerializer.ToString(this.IsFolded);
				case 41:
					return this.PaperType;
				case 42:
					return this.InputTray;
				case 43:
					return this.Features;
				case 44:
					return this.RedirectedFrom;
				case 45:
					return XmlEntitySerializer.ToString(this.DateUnblocked);
				case 46:
					return XmlEntitySerializer.ToString(this.RealCost);
				case 47:
					return this.Filter;
				case 48:
					return XmlEntitySerializer.ToString(this.IsEconomode);
				case 49:
					return XmlEntitySerializer.ToString(this.MovedFlag);
				case 50:
					return XmlEntitySerializer.ToString(this.PrintedPages);
				case 51:
					return this.QueueStatus;
				case 52:
					return XmlEntitySerializer.ToString(this.QueueLoad);
				case 53:
					return this.SourceId.HasValue && this.SourceId.Value != -1 ? this.SourceId.Value.ToString(CultureInfo.InvariantCulture) : null;
				case 54:
					return XmlEntitySerializer.ToString(this.NumCopies);
				case 55:
					return this.SpoolFormat;
				case 56:
					return XmlEntitySerializer.ToString(this.SpoolerPages);
				case 57:
					return XmlEntitySerializer.ToString(this.SpoolerCopies);
				case 58:
					return XmlEntitySerializer.ToString(this.SpoolerNup);
				case 59:
					return XmlEntitySerializer.ToString(this.InIsColor);
				case 60:
					return XmlEntitySerializer.ToString(this.InSheets);
				case 61:
					return XmlEntitySerializer.ToString(this.InLogicalPages);
				case 62:
					return XmlEntitySerializer.ToString(this.InColorPages);
				case 63:
					return XmlEntitySerializer.ToString(this.InIsDuplex);
				case 64:
					return XmlEntitySerializer.ToString(this.InNumCopies);
				case 65:
					return XmlEntitySerializer.ToString(this.CutPagesColorCount);
				case 66:
					return XmlEntitySerializer.ToString(this.TimeSpooling);
				case 67:
					return XmlEntitySerializer.ToString(this.TimeWaitParsing);
				case 68:
					return XmlEntitySerializer.ToString(this.TimeParsing);
				case 69:
					return XmlEntitySerializer.ToString(this.TimeAuthUser);
				case 70:
					return XmlEntitySerializer.ToString(this.TimeWaitUser);
				case 71:
					return XmlEntitySerializer.ToString(this.TimeWaitQueue);
				case 72:
					return XmlEntitySerializer.ToString(this.TimePrinting);
				case 73:
					return XmlEntitySerializer.ToString(this.Completed);
				case 74:
					return XmlEntitySerializer.ToString(this.Modified);
				case 75:
					return XmlEntitySerializer.ToString(this.PhysicalInput);
				case 76:
					return XmlEntitySerializer.ToString(this.PhysicalOutput);
				case 77:
					return XmlEntitySerializer.ToString(this.Saving);
				case 78:
					return this.TransfoProfile;
				case 79:
					return this.SpoolerJobId;
				case 80:
					return this.SpoolerUserId;
				case 81:
					return this.SpoolerServerId;
				case 82:
					return this.SpoolerServerType;
				case 83:
					return this.SpoolerServerVersion;
				case 84:
					return XmlEntitySerializer.ToString(this.SpoolerDate);
				case 85:
					return XmlEntitySerializer.ToString(this.SpoolerRetries);
				case 86:
					return this.ActorType;
				case 87:
					return this.ActorVer;
				case 88:
					return this.ActorOrigin;
				case 89:
					return this.ActorUserId;
				case 90:
					return this.ActorTargetType;
				case 91:
					return this.ActorTargetInfo;
				default:
					throw new InvalidOperationException("Internal error for Document54Entity.GetField("+index+")");
			}
		}

		/// <summary>Updates a field of this entity, based on its name</summary>
		/// <param name="field">Original Name of the entity</param>
		/// <param name="value">New value of the field</param>
		public override void SetField(string field, object value)
		{
			base.SetField(Documents54Type.Instance.GetAttributeIndex(@field), value);
		}

		/// <summary>Updates a field of this entity, based on its position</summary>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 92) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 92 fields in entity Document");
			switch (index)
			{
				case 0:
					this.Id = value != null ? (long)value : 0;
					return;
				case 1:
					this.Queue = (string)value;
					return;
				case 2:
					this.JobId = value != null ? (int)value : 0;
					return;
				case 3:
					this.JobKey = (string)value;
					return;
				case 4:
					this.Title = (string)value;
					return;
				case 5:
					this.Domain = (string)value;
					return;
				case 6:
					this.User = (string)value;
					return;
				case 7:
					this.StationId = (string)value;
					return;
				case 8:
					this.IpAddress = (string)value;
					return;
				case 9:
					this.Code = (string)value;
					return;
				case 10:
					this.DateSpooled = value != null ? (DateTime)value : DateTime.MinValue;
					return;
				case 11:
					this.Sheets = value != null ? (int)value : 0;
					return;
				case 12:
					this.Density = (int?)value;
					return;
				case 13:
					this.Saturation = (int?)value;
					return;
				case 14:
					this.Media = (string)value;
					return;
				case 15:
					this.Surface = value != null ? (long)value : 0;
					return;
				case 16:
					this.Size = (long?)value;
					return;
				case 17:
					this.DateOperation = value != null ? (DateTime)value : DateTime.MinValue;
					return;
				case 18:
					this.Printer = (string)value;
					return;
				case 19:
					this.Status = (string)value;
					return;
				case 20:
					this.IsPrinted = value != null && (bool)value;
					return;
				case 21:
					this.TransactionId = (long?)value;
					return;
				case 22:
					this.IsColor = value != null && (bool)value;
					return;
				case 23:
					this.Type = (string)value;
					return;
				case 24:
					this.CacheYear = value != null ? (int)value : 0;
					return;
				case 25:
					this.CacheMonth = value != null ? (int)value : 0;
					return;
				case 26:
					this.CacheDay = value != null ? (int)value : 0;
					return;
				case 27:
					this.CacheHour = value != null ? (int)value : 0;
					return;
				case 28:
					this.Price = (double?)value;
					return;
				case 29:
					this.FullName = (string)value;
					return;
				case 30:
					this.GroupId = (string)value;
					return;
				case 31:
					this.ServerId = (string)value;
					return;
				case 32:
					this.OperatingSystem = (string)value;
					return;
				case 33:
					this.JobUid = (string)value;
					return;
				case 34:
					this.Destination = (string)value;
					return;
				case 35:
					this.ColorPages = value != null ? (int)value : 0;
					return;
				case 36:
					this.LogicalPages = value != null ? (int)value : 0;
					return;
				case 37:
					this.VirtualCost = (double?)value;
					return;
				case 38:
					this.IsDuplex = value != null && (bool)value;
					return;
				case 39:
					this.IsStapled = value != null && (bool)value;
					return;
				case 40:
					this.IsFolded = value != null && (bool)value;
					return;
				case 41:
					this.PaperType = (string)value;
					return;
				case 42:
					this.InputTray = (string)value;
					return;
				case 43:
					this.Features = (string)value;
					return;
				case 44:
					this.RedirectedFrom = (string)value;
					return;
				case 45:
					this.DateUnblocked = (DateTime?)value;
					return;
				case 46:
					this.RealCost = (double?)value;
					return;
				case 47:
					this.Filter = (string)value;
					return;
				case 48:
					this.IsEconomode = value != null && (bool)value;
					return;
				case 49:
					this.MovedFlag = (int?)value;
					return;
				case 50:
					this.PrintedPages = value != null ? (int)value : 0;
					return;
				case 51:
					this.QueueStatus = (string)value;
					return;
				case 52:
					this.QueueLoad = (int?)value;
					return;
				case 53:
					this.SourceId = (long?)value;
					return;
				case 54:
					this.NumCopies = value != null ? (int)value : 0;
					return;
				case 55:
					this.SpoolFormat = (string)value;
					return;
				case 56:
					this.SpoolerPages = (int?)value;
					return;
				case 57:
					this.SpoolerCopies = (int?)value;
					return;
				case 58:
					this.SpoolerNup = (int?)value;
					return;
				case 59:
					this.InIsColor = (bool?)value;
					return;
				case 60:
					this.InSheets = (int?)value;
					return;
				case 61:
					this.InLogicalPages = (int?)value;
					return;
				case 62:
					this.InColorPages = (int?)value;
					return;
				case 63:
					this.InIsDuplex = (bool?)value;
					return;
				case 64:
					this.InNumCopies = (int?)value;
					return;
				case 65:
					this.CutPagesColorCount = (int?)value;
					return;
				case 66:
					this.TimeSpooling = (float?)value;
					return;
				case 67:
					this.TimeWaitParsing = (float?)value;
					return;
				case 68:
					this.TimeParsing = (float?)value;
					return;
				case 69:
					this.TimeAuthUser = (float?)value;
					return;
				case 70:
					this.TimeWaitUser = (float?)value;
					return;
				case 71:
					this.TimeWaitQueue = (float?)value;
					return;
				case 72:
					this.TimePrinting = (float?)value;
					return;
				case 73:
					this.Completed = (bool?)value;
					return;
				case 74:
					this.Modified = (int?)value;
					return;
				case 75:
					this.PhysicalInput = (bool?)value;
					return;
				case 76:
					this.PhysicalOutput = (bool?)value;
					return;
				case 77:
					this.Saving = (bool?)value;
					return;
				case 78:
					this.TransfoProfile = (string)value;
					return;
				case 79:
					this.SpoolerJobId = (string)value;
					return;
				case 80:
					this.SpoolerUserId = (string)value;
					return;
				case 81:
					this.SpoolerServerId = (string)value;
					return;
				case 82:
					this.SpoolerServerType = (string)value;
					return;
				case 83:
					this.SpoolerServerVersion = (string)value;
					return;
				case 84:
					this.SpoolerDate = (DateTime?)value;
					return;
				case 85:
					this.SpoolerRetries = (int?)value;
					return;
				case 86:
					this.ActorType = (string)value;
					return;
				case 87:
					this.ActorVer = (string)value;
					return;
				case 88:
					this.ActorOrigin = (string)value;
					return;
				case 89:
					this.ActorUserId = (string)value;
					return;
				case 90:
					this.ActorTargetType = (string)value;
					return;
				case 91:
					this.ActorTargetInfo = (string)value;
					return;
				default:
					throw new InvalidOperationException("Internal error for Document54Entity.GetField("+index+")");
			}
		}

		/// <summary>Updates a field of this entity, based on its position, assuming that the value is encoded as a string.</summary>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 92) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 92 fields in entity Document");
			if (value == null)
			{
				this.SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0:
					this.Id = XmlEntitySerializer.ToLong(value);
					return;
				case 1:
					this.Queue = value;
					return;
				case 2:
					this.JobId = XmlEntitySerializer.ToInt(value);
					return;
				case 3:
					this.JobKey = value;
					return;
				case 4:
					this.Title = value;
					return;
				case 5:
					this.Domain = value;
					return;
				case 6:
					this.User = value;
					return;
				case 7:
					this.StationId = value;
					return;
				case 8:
					this.IpAddress = value;
					return;
				case 9:
					this.Code = value;
					return;
				case 10:
					this.DateSpooled = XmlEntitySerializer.ToDateTime(value);
					return;
				case 11:
					this.Sheets = XmlEntitySerializer.ToInt(value);
					return;
				case 12:
					this.Density = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 13:
					this.Saturation = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 14:
					this.Media = value;
					return;
				case 15:
					this.Surface = XmlEntitySerializer.ToLong(value);
					return;
				case 16:
					this.Size = XmlEntitySerializer.ToLongNullable(value);
					return;
				case 17:
					this.DateOperation = XmlEntitySerializer.ToDateTime(value);
					return;
				case 18:
					this.Printer = value;
					return;
				case 19:
					this.Status = value;
					return;
				case 20:
					this.IsPrinted = XmlEntitySerializer.ToBool(value);
					return;
				case 21:
					this.TransactionId = XmlEntitySerializer.ToLongNullable(value);
					return;
				case 22:
					this.IsColor = XmlEntitySerializer.ToBool(value);
					return;
				case 23:
					this.Type = value;
					return;
				case 24:
					this.CacheYear = XmlEntitySerializer.ToInt(value);
					return;
				case 25:
					this.CacheMonth = XmlEntitySerializer.ToInt(value);
					return;
				case 26:
					this.CacheDay = XmlEntitySerializer.ToInt(value);
					return;
				case 27:
					this.CacheHour = XmlEntitySerializer.ToInt(value);
					return;
				case 28:
					this.Price = XmlEntitySerializer.ToDoubleNullable(value);
					return;
				case 29:
					this.FullName = value;
					return;
				case 30:
					this.GroupId = value;
					return;
				case 31:
					this.ServerId = value;
					return;
				case 32:
					this.OperatingSystem = value;
					return;
				case 33:
					this.JobUid = value;
					return;
				case 34:
					this.Destination = value;
					return;
				case 35:
					this.ColorPages = XmlEntitySerializer.ToInt(value);
					return;
				case 36:
					this.LogicalPages = XmlEntitySerializer.ToInt(value);
					return;
				case 37:
					this.VirtualCost = XmlEntitySerializer.ToDoubleNullable(value);
					return;
				case 38:
					this.IsDuplex = XmlEntitySerializer.ToBool(value);
					return;
				case 39:
					this.IsStapled = XmlEntitySerializer.ToBool(value);
					return;
				case 40:
					this.IsFolded = XmlEntitySerializer.ToBool(value);
					return;
				case 41:
					this.PaperType = value;
					return;
				case 42:
					this.InputTray = value;
					return;
				case 43:
					this.Features = value;
					return;
				case 44:
					this.RedirectedFrom = value;
					return;
				case 45:
					this.DateUnblocked = XmlEntitySerializer.ToDateTimeNullable(value);
					return;
				case 46:
					this.RealCost = XmlEntitySerializer.ToDoubleNullable(value);
					return;
				case 47:
					this.Filter = value;
					return;
				case 48:
					this.IsEconomode = XmlEntitySerializer.ToBool(value);
					return;
				case 49:
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 50:
					this.PrintedPages = XmlEntitySerializer.ToInt(value);
					return;
				case 51:
					this.QueueStatus = value;
					return;
				case 52:
					this.QueueLoad = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 53:
					this.SourceId = XmlEntitySerializer.ToLongNullable(value);
					return;
				case 54:
					this.NumCopies = XmlEntitySerializer.ToInt(value);
					return;
				case 55:
					this.SpoolFormat = value;
					return;
				case 56:
					this.SpoolerPages = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 57:
					this.SpoolerCopies = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 58:
					this.SpoolerNup = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 59:
					this.InIsColor = XmlEntitySerializer.ToBoolNullable(value);
					return;
				case 60:
					this.InSheets = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 61:
					this.InLogicalPages = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 62:
					this.InColorPages = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 63:
					this.InIsDuplex = XmlEntitySerializer.ToBoolNullable(value);
					return;
				case 64:
					this.InNumCopies = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 65:
					this.CutPagesColorCount = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 66:
					this.TimeSpooling = XmlEntitySerializer.ToFloatNullable(value);
					return;
				case 67:
					this.TimeWaitParsing = XmlEntitySerializer.ToFloatNullable(value);
					return;
				case 68:
					this.TimeParsing = XmlEntitySerializer.ToFloatNullable(value);
					return;
				case 69:
					this.TimeAuthUser = XmlEntitySerializer.ToFloatNullable(value);
					return;
				case 70:
					this.TimeWaitUser = XmlEntitySerializer.ToFloatNullable(value);
					return;
				case 71:
					this.TimeWaitQueue = XmlEntitySerializer.ToFloatNullable(value);
					return;
				case 72:
					this.TimePrinting = XmlEntitySerializer.ToFloatNullable(value);
					return;
				case 73:
					this.Completed = XmlEntitySerializer.ToBoolNullable(value);
					return;
				case 74:
					this.Modified = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 75:
					this.PhysicalInput = XmlEntitySerializer.ToBoolNullable(value);
					return;
				case 76:
					this.PhysicalOutput = XmlEntitySerializer.ToBoolNullable(value);
					return;
				case 77:
					this.Saving = XmlEntitySerializer.ToBoolNullable(value);
					return;
				case 78:
					this.TransfoProfile = value;
					return;
				case 79:
					this.SpoolerJobId = value;
					return;
				case 80:
					this.SpoolerUserId = value;
					return;
				case 81:
					this.SpoolerServerId = value;
					return;
				case 82:
					this.SpoolerServerType = value;
					return;
				case 83:
					this.SpoolerServerVersion = value;
					return;
				case 84:
					this.SpoolerDate = XmlEntitySerializer.ToDateTimeNullable(value);
					return;
				case 85:
					this.SpoolerRetries = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 86:
					this.ActorType = value;
					return;
				case 87:
					this.ActorVer = value;
					return;
				case 88:
					this.ActorOrigin = value;
					return;
				case 89:
					this.ActorUserId = value;
					return;
				case 90:
					this.ActorTargetType = value;
					return;
				case 91:
					this.ActorTargetInfo = value;
					return;
				default:
					throw new InvalidOperationException("Internal error for Document54Entity.SetFieldFromString("+index+")");
			}
		}

		/// <summary>Create a (shallow) copy of this entity</summary>
		public override IEntityInfo Copy()
		{
			return new Document54Entity(this);
		}

		/// <summary>Create a (shallow) copy of this entity</summary>
		public Document54Entity Duplicate()
		{
			return new Document54Entity(this);
		}

		/// <summary>Check if all mandatory fields have been set, ond returns the index of the bad fields</summary>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0)
			{
				fieldIndex = 0;
				return false;
			}
			if (this.Queue == null)
			{
				fieldIndex = 1;
				return false;
			}
			if (this.JobKey == null)
			{
				fieldIndex = 3;
				return false;
			}
			if (this.Domain == null)
			{
				fieldIndex = 5;
				return false;
			}
			if (this.User == null)
			{
				fieldIndex = 6;
				return false;
			}
			if (this.DateSpooled == DateTime.MinValue)
			{
				fieldIndex = 10;
				return false;
			}
			if (this.Media == null)
			{
				fieldIndex = 14;
				return false;
			}
			if (this.DateOperation == DateTime.MinValue)
			{
				fieldIndex = 17;
				return false;
			}
			if (this.Printer == null)
			{
				fieldIndex = 18;
				return false;
			}
			if (this.Status == null)
			{
				fieldIndex = 19;
				return false;
			}
			if (this.Type == null)
			{
				fieldIndex = 23;
				return false;
			}
			if (this.GroupId == null)
			{
				fieldIndex = 30;
				return false;
			}
			if (this.ServerId == null)
			{
				fieldIndex = 31;
				return false;
			}
			if (this.PaperType == null)
			{
				fieldIndex = 41;
				return false;
			}

			fieldIndex = -1;
			return true;
		}

		#region I<EntityName>EntityInfo implementation...

		#region IEquatable<Document54Entity> Members...

		/// <summary>Check if two instances of this entity are equal (same values)</summary>
		public bool Equals(Document54Entity other)
		{
			if ((object)other == (object)this) return true;
			if ((object)other == null) return false;

			return this.Id == other.Id
				&& this.Queue == other.Queue
				&& this.JobId == other.JobId
				&& this.JobKey == other.JobKey
				&& this.Title == other.Title
				&& this.Domain == other.Domain
				&& this.User == other.User
				&& this.StationId == other.StationId
				&& this.IpAddress == other.IpAddress
				&& this.Code == other.Code
				&& this.DateSpooled == other.DateSpooled
				&& this.Sheets == other.Sheets
				&& this.Density == other.Density
				&& this.Saturation == other.Saturation
				&& this.Media == other.Media
				&& this.Surface == other.Surface
				&& this.Size == other.Size
				&& this.DateOperation == other.DateOperation
				&& this.Printer == other.Printer
				&& this.Status == other.Status
				&& this.IsPrinted == other.IsPrinted
				&& this.TransactionId == other.TransactionId
				&& this.IsColor == other.IsColor
				&& this.Type == other.Type
				&& this.CacheYear == other.CacheYear
				&& this.CacheMonth == other.CacheMonth
				&& this.CacheDay == other.CacheDay
				&& this.CacheHour == other.CacheHour
				&& this.Price == other.Price
				&& this.FullName == other.FullName
				&& this.GroupId == other.GroupId
				&& this.ServerId == other.ServerId
				&& this.OperatingSystem == other.OperatingSystem
				&& this.JobUid == other.JobUid
				&& this.Destination == other.Destination
				&& this.ColorPages == other.ColorPages
				&& this.LogicalPages == other.LogicalPages
				&& this.VirtualCost == other.VirtualCost
				&& this.IsDuplex == other.IsDuplex
				&& this.IsStapled == other.IsStapled
				&& this.IsFolded == other.IsFolded
				&& this.PaperType == other.PaperType
				&& this.InputTray == other.InputTray
				&& this.Features == other.Features
				&& this.RedirectedFrom == other.RedirectedFrom
				&& this.DateUnblocked == other.DateUnblocked
				&& this.RealCost == other.RealCost
				&& this.Filter == other.Filter
				&& this.IsEconomode == other.IsEconomode
				&& this.MovedFlag == other.MovedFlag
				&& this.PrintedPages == other.PrintedPages
				&& this.QueueStatus == other.QueueStatus
				&& this.QueueLoad == other.QueueLoad
				&& this.SourceId == other.SourceId
				&& this.NumCopies == other.NumCopies
				&& this.SpoolFormat == other.SpoolFormat
				&& this.SpoolerPages == other.SpoolerPages
				&& this.SpoolerCopies == other.SpoolerCopies
				&& this.SpoolerNup == other.SpoolerNup
				&& this.InIsColor == other.InIsColor
				&& this.InSheets == other.InSheets
				&& this.InLogicalPages == other.InLogicalPages
				&& this.InColorPages == other.InColorPages
				&& this.InIsDuplex == other.InIsDuplex
				&& this.InNumCopies == other.InNumCopies
				&& this.CutPagesColorCount == other.CutPagesColorCount
				&& this.TimeSpooling == other.TimeSpooling
				&& this.TimeWaitParsing == other.TimeWaitParsing
				&& this.TimeParsing == other.TimeParsing
				&& this.TimeAuthUser == other.TimeAuthUser
				&& this.TimeWaitUser == other.TimeWaitUser
				&& this.TimeWaitQueue == other.TimeWaitQueue
				&& this.TimePrinting == other.TimePrinting
				&& this.Completed == other.Completed
				&& this.Modified == other.Modified
				&& this.PhysicalInput == other.PhysicalInput
				&& this.PhysicalOutput == other.PhysicalOutput
				&& this.Saving == other.Saving
				&& this.TransfoProfile == other.TransfoProfile
				&& this.SpoolerJobId == other.SpoolerJobId
				&& this.SpoolerUserId == other.SpoolerUserId
				&& this.SpoolerServerId == other.SpoolerServerId
				&& this.SpoolerServerType == other.SpoolerServerType
				&& this.SpoolerServerVersion == other.SpoolerServerVersion
				&& this.SpoolerDate == other.SpoolerDate
				&& this.SpoolerRetries == other.SpoolerRetries
				&& this.ActorType == other.ActorType
				&& this.ActorVer == other.ActorVer
				&& this.ActorOrigin == other.ActorOrigin
				&& this.ActorUserId == other.ActorUserId
				&& this.ActorTargetType == other.ActorTargetType
				&& this.ActorTargetInfo == other.ActorTargetInfo;
		}

		/// <summary>Check if another entity info instance is equal to this one</summary>
		public override bool Equals(IEntityInfo info)
		{
			if ((object)info == (object)this) return true;

			var obj = info as Document54Entity;
			return (object)obj != null && Equals(obj);
		}

		public override bool Equals(object obj)
		{
			if (obj == (object)this) return true;

			var info = obj as Document54Entity;
			return (object)info != null && Equals(info);
		}

		public static bool operator ==(Document54Entity a, Document54Entity b)
		{
			return (object)a == null ? (object)b == null : a.Equals(b);
		}

		public static bool operator !=(Document54Entity a, Document54Entity b)
		{
			return (object)a == null ? (object)b != null : !a.Equals(b);
		}

		#endregion

		#region IBinarySerializable Members...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));
			if (mode == BinarySerializationMode.Compact)
			{
				this.SerializeToCompactBinary(writer);
			}
			else
			{
				this.SerializeToFullBinary(writer);
			}
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			BinarySerializationMode mode = reader.OpenEntity("Document", 92);
			if (mode == BinarySerializationMode.Compact)
			{
				this.DeserializeFromCompactBinary(reader);
			}
			else
			{
				this.DeserializeFromFullBinary(reader);
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(92);
			writer.Write((long) this.Id);
			writer.Write(this.Queue);
			writer.Write((int) this.JobId);
			writer.Write(this.JobKey);
			writer.Write(this.Title);
			writer.Write(this.Domain);
			writer.Write(this.User);
			writer.Write(this.StationId);
			writer.Write(this.IpAddress);
			writer.Write(this.Code);
			writer.Write((DateTime) this.DateSpooled);
			writer.Write((int) this.Sheets);
			writer.Write((int?) this.Density);
			writer.Write((int?) this.Saturation);
			writer.Write(this.Media);
			writer.Write((long) this.Surface);
			writer.Write((long?) this.Size);
			writer.Write((DateTime) this.DateOperation);
			writer.Write(this.Printer);
			writer.Write(this.Status);
			writer.Write((bool) this.IsPrinted);
			writer.Write((long?) this.TransactionId);
			writer.Write((bool) this.IsColor);
			writer.Write(this.Type);
			writer.Write((int) this.CacheYear);
			writer.Write((int) this.CacheMonth);
			writer.Write((int) this.CacheDay);
			writer.Write((int) this.CacheHour);
			writer.Write((double?) this.Price);
			writer.Write(this.FullName);
			writer.Write(this.GroupId);
			writer.Write(this.ServerId);
			writer.Write(this.OperatingSystem);
			writer.Write(this.JobUid);
			writer.Write(this.Destination);
			writer.Write((int) this.ColorPages);
			writer.Write((int) this.LogicalPages);
			writer.Write((double?) this.VirtualCost);
			writer.Write((bool) this.IsDuplex);
			writer.Write((bool) this.IsStapled);
			writer.Write((bool) this.IsFolded);
			writer.Write(this.PaperType);
			writer.Write(this.InputTray);
			writer.Write(this.Features);
			writer.Write(this.RedirectedFrom);
			writer.Write((DateTime?) this.DateUnblocked);
			writer.Write((double?) this.RealCost);
			writer.Write(this.Filter);
			writer.Write((bool) this.IsEconomode);
			writer.Write((int?) this.MovedFlag);
			writer.Write((int) this.PrintedPages);
			writer.Write(this.QueueStatus);
			writer.Write((int?) this.QueueLoad);
			writer.Write((long?) this.SourceId);
			writer.Write((int) this.NumCopies);
			writer.Write(this.SpoolFormat);
			writer.Write((int?) this.SpoolerPages);
			writer.Write((int?) this.SpoolerCopies);
			writer.Write((int?) this.SpoolerNup);
			writer.Write((bool?) this.InIsColor);
			writer.Write((int?) this.InSheets);
			writer.Write((int?) this.InLogicalPages);
			writer.Write((int?) this.InColorPages);
			writer.Write((bool?) this.InIsDuplex);
			writer.Write((int?) this.InNumCopies);
			writer.Write((int?) this.CutPagesColorCount);
			writer.Write((float?) this.TimeSpooling);
			writer.Write((float?) this.TimeWaitParsing);
			writer.Write((float?) this.TimeParsing);
			writer.Write((float?) this.TimeAuthUser);
			writer.Write((float?) this.TimeWaitUser);
			writer.Write((float?) this.TimeWaitQueue);
			writer.Write((float?) this.TimePrinting);
			writer.Write((bool?) this.Completed);
			writer.Write((int?) this.Modified);
			writer.Write((bool?) this.PhysicalInput);
			writer.Write((bool?) this.PhysicalOutput);
			writer.Write((bool?) this.Saving);
			writer.Write(this.TransfoProfile);
			writer.Write(this.SpoolerJobId);
			writer.Write(this.SpoolerUserId);
			writer.Write(this.SpoolerServerId);
			writer.Write(this.SpoolerServerType);
			writer.Write(this.SpoolerServerVersion);
			writer.Write((DateTime?) this.SpoolerDate);
			writer.Write((int?) this.SpoolerRetries);
			writer.Write(this.ActorType);
			writer.Write(this.ActorVer);
			writer.Write(this.ActorOrigin);
			writer.Write(this.ActorUserId);
			writer.Write(this.ActorTargetType);
			writer.Write(this.ActorTargetInfo);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldLong();
			this.Queue = reader.ReadFieldString();
			this.JobId = reader.ReadFieldInt();
			this.JobKey = reader.ReadFieldString();
			this.Title = reader.ReadFieldString();
			this.Domain = reader.ReadFieldString();
			this.User = reader.ReadFieldString();
			this.StationId = reader.ReadFieldString();
			this.IpAddress = reader.ReadFieldString();
			this.Code = reader.ReadFieldString();
			this.DateSpooled = reader.ReadFieldDateTime();
			this.Sheets = reader.ReadFieldInt();
			this.Density = reader.ReadFieldIntNullable();
			this.Saturation = reader.ReadFieldIntNullable();
			this.Media = reader.ReadFieldString();
			this.Surface = reader.ReadFieldLong();
			this.Size = reader.ReadFieldLongNullable();
			this.DateOperation = reader.ReadFieldDateTime();
			this.Printer = reader.ReadFieldString();
			this.Status = reader.ReadFieldString();
			this.IsPrinted = reader.ReadFieldBoolean();
			this.TransactionId = reader.ReadFieldLongNullable();
			this.IsColor = reader.ReadFieldBoolean();
			this.Type = reader.ReadFieldString();
			this.CacheYear = reader.ReadFieldInt();
			this.CacheMonth = reader.ReadFieldInt();
			this.CacheDay = reader.ReadFieldInt();
			this.CacheHour = reader.ReadFieldInt();
			this.Price = reader.ReadFieldDoubleNullable();
			this.FullName = reader.ReadFieldString();
			this.GroupId = reader.ReadFieldString();
			this.ServerId = reader.ReadFieldString();
			this.OperatingSystem = reader.ReadFieldString();
			this.JobUid = reader.ReadFieldString();
			this.Destination = reader.ReadFieldString();
			this.ColorPages = reader.ReadFieldInt();
			this.LogicalPages = reader.ReadFieldInt();
			this.VirtualCost = reader.ReadFieldDoubleNullable();
			this.IsDuplex = reader.ReadFieldBoolean();
			this.IsStapled = reader.ReadFieldBoolean();
			this.IsFolded = reader.ReadFieldBoolean();
			this.PaperType = reader.ReadFieldString();
			this.InputTray = reader.ReadFieldString();
			this.Features = reader.ReadFieldString();
			this.RedirectedFrom = reader.ReadFieldString();
			this.DateUnblocked = reader.ReadFieldDateTimeNullable();
			this.RealCost = reader.ReadFieldDoubleNullable();
			this.Filter = reader.ReadFieldString();
			this.IsEconomode = reader.ReadFieldBoolean();
			this.MovedFlag = reader.ReadFieldIntNullable();
			this.PrintedPages = reader.ReadFieldInt();
			this.QueueStatus = reader.ReadFieldString();
			this.QueueLoad = reader.ReadFieldIntNullable();
			this.SourceId = reader.ReadFieldLongNullable();
			this.NumCopies = reader.ReadFieldInt();
			this.SpoolFormat = reader.ReadFieldString();
			this.SpoolerPages = reader.ReadFieldIntNullable();
			this.SpoolerCopies = reader.ReadFieldIntNullable();
			this.SpoolerNup = reader.ReadFieldIntNullable();
			this.InIsColor = reader.ReadFieldBooleanNullable();
			this.InSheets = reader.ReadFieldIntNullable();
			this.InLogicalPages = reader.ReadFieldIntNullable();
			this.InColorPages = reader.ReadFieldIntNullable();
			this.InIsDuplex = reader.ReadFieldBooleanNullable();
			this.InNumCopies = reader.ReadFieldIntNullable();
			this.CutPagesColorCount = reader.ReadFieldIntNullable();
			this.TimeSpooling = reader.ReadFieldFloatNullable();
			this.TimeWaitParsing = reader.ReadFieldFloatNullable();
			this.TimeParsing = reader.ReadFieldFloatNullable();
			this.TimeAuthUser = reader.ReadFieldFloatNullable();
			this.TimeWaitUser = reader.ReadFieldFloatNullable();
			this.TimeWaitQueue = reader.ReadFieldFloatNullable();
			this.TimePrinting = reader.ReadFieldFloatNullable();
			this.Completed = reader.ReadFieldBooleanNullable();
			this.Modified = reader.ReadFieldIntNullable();
			this.PhysicalInput = reader.ReadFieldBooleanNullable();
			this.PhysicalOutput = reader.ReadFieldBooleanNullable();
			this.Saving = reader.ReadFieldBooleanNullable();
			this.TransfoProfile = reader.ReadFieldString();
			this.SpoolerJobId = reader.ReadFieldString();
			this.SpoolerUserId = reader.ReadFieldString();
			this.SpoolerServerId = reader.ReadFieldString();
			this.SpoolerServerType = reader.ReadFieldString();
			this.SpoolerServerVersion = reader.ReadFieldString();
			this.SpoolerDate = reader.ReadFieldDateTimeNullable();
			this.SpoolerRetries = reader.ReadFieldIntNullable();
			this.ActorType = reader.ReadFieldString();
			this.ActorVer = reader.ReadFieldString();
			this.ActorOrigin = reader.ReadFieldString();
			this.ActorUserId = reader.ReadFieldString();
			this.ActorTargetType = reader.ReadFieldString();
			this.ActorTargetInfo = reader.ReadFieldString();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Document", 92);
			writer.WriteField(Documents54Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Documents54Type.AttributesDefinition[1].Name, this.Queue);
			writer.WriteField(Documents54Type.AttributesDefinition[2].Name, this.JobId);
			writer.WriteField(Documents54Type.AttributesDefinition[3].Name, this.JobKey);
			writer.WriteField(Documents54Type.AttributesDefinition[4].Name, this.Title);
			writer.WriteField(Documents54Type.AttributesDefinition[5].Name, this.Domain);
			writer.WriteField(Documents54Type.AttributesDefinition[6].Name, this.User);
			writer.WriteField(Documents54Type.AttributesDefinition[7].Name, this.StationId);
			writer.WriteField(Documents54Type.AttributesDefinition[8].Name, this.IpAddress);
			writer.WriteField(Documents54Type.AttributesDefinition[9].Name, this.Code);
			writer.WriteField(Documents54Type.AttributesDefinition[10].Name, this.DateSpooled);
			writer.WriteField(Documents54Type.AttributesDefinition[11].Name, this.Sheets);
			writer.WriteField(Documents54Type.AttributesDefinition[12].Name, this.Density);
			writer.WriteField(Documents54Type.AttributesDefinition[13].Name, this.Saturation);
			writer.WriteField(Documents54Type.AttributesDefinition[14].Name, this.Media);
			writer.WriteField(Documents54Type.AttributesDefinition[15].Name, this.Surface);
			writer.WriteField(Documents54Type.AttributesDefinition[16].Name, this.Size);
			writer.WriteField(Documents54Type.AttributesDefinition[17].Name, this.DateOperation);
			writer.WriteField(Documents54Type.AttributesDefinition[18].Name, this.Printer);
			writer.WriteField(Documents54Type.AttributesDefinition[19].Name, this.Status);
			writer.WriteField(Documents54Type.AttributesDefinition[20].Name, this.IsPrinted);
			writer.WriteField(Documents54Type.AttributesDefinition[21].Name, this.TransactionId);
			writer.WriteField(Documents54Type.AttributesDefinition[22].Name, this.IsColor);
			writer.WriteField(Documents54Type.AttributesDefinition[23].Name, this.Type);
			writer.WriteField(Documents54Type.AttributesDefinition[24].Name, this.CacheYear);
			writer.WriteField(Documents54Type.AttributesDefinition[25].Name, this.CacheMonth);
			writer.WriteField(Documents54Type.AttributesDefinition[26].Name, this.CacheDay);
			writer.WriteField(Documents54Type.AttributesDefinition[27].Name, this.CacheHour);
			writer.WriteField(Documents54Type.AttributesDefinition[28].Name, this.Price);
			writer.WriteField(Documents54Type.AttributesDefinition[29].Name, this.FullName);
			writer.WriteField(Documents54Type.AttributesDefinition[30].Name, this.GroupId);
			writer.WriteField(Documents54Type.AttributesDefinition[31].Name, this.ServerId);
			writer.WriteField(Documents54Type.AttributesDefinition[32].Name, this.OperatingSystem);
			writer.WriteField(Documents54Type.AttributesDefinition[33].Name, this.JobUid);
			writer.WriteField(Documents54Type.AttributesDefinition[34].Name, this.Destination);
			writer.WriteField(Documents54Type.AttributesDefinition[35].Name, this.ColorPages);
			writer.WriteField(Documents54Type.AttributesDefinition[36].Name, this.LogicalPages);
			writer.WriteField(Documents54Type.AttributesDefinition[37].Name, this.VirtualCost);
			writer.WriteField(Documents54Type.AttributesDefinition[38].Name, this.IsDuplex);
			writer.WriteField(Documents54Type.AttributesDefinition[39].Name, this.IsStapled);
			writer.WriteField(Documents54Type.AttributesDefinition[40].Name, this.IsFolded);
			writer.WriteField(Documents54Type.AttributesDefinition[41].Name, this.PaperType);
			writer.WriteField(Documents54Type.AttributesDefinition[42].Name, this.InputTray);
			writer.WriteField(Documents54Type.AttributesDefinition[43].Name, this.Features);
			writer.WriteField(Documents54Type.AttributesDefinition[44].Name, this.RedirectedFrom);
			writer.WriteField(Documents54Type.AttributesDefinition[45].Name, this.DateUnblocked);
			writer.WriteField(Documents54Type.AttributesDefinition[46].Name, this.RealCost);
			writer.WriteField(Documents54Type.AttributesDefinition[47].Name, this.Filter);
			writer.WriteField(Documents54Type.AttributesDefinition[48].Name, this.IsEconomode);
			writer.WriteField(Documents54Type.AttributesDefinition[49].Name, this.MovedFlag);
			writer.WriteField(Documents54Type.AttributesDefinition[50].Name, this.PrintedPages);
			writer.WriteField(Documents54Type.AttributesDefinition[51].Name, this.QueueStatus);
			writer.WriteField(Documents54Type.AttributesDefinition[52].Name, this.QueueLoad);
			writer.WriteField(Documents54Type.AttributesDefinition[53].Name, this.SourceId);
			writer.WriteField(Documents54Type.AttributesDefinition[54].Name, this.NumCopies);
			writer.WriteField(Documents54Type.AttributesDefinition[55].Name, this.SpoolFormat);
			writer.WriteField(Documents54Type.AttributesDefinition[56].Name, this.SpoolerPages);
			writer.WriteField(Documents54Type.AttributesDefinition[57].Name, this.SpoolerCopies);
			writer.WriteField(Documents54Type.AttributesDefinition[58].Name, this.SpoolerNup);
			writer.WriteField(Documents54Type.AttributesDefinition[59].Name, this.InIsColor);
			writer.WriteField(Documents54Type.AttributesDefinition[60].Name, this.InSheets);
			writer.WriteField(Documents54Type.AttributesDefinition[61].Name, this.InLogicalPages);
			writer.WriteField(Documents54Type.AttributesDefinition[62].Name, this.InColorPages);
			writer.WriteField(Documents54Type.AttributesDefinition[63].Name, this.InIsDuplex);
			writer.WriteField(Documents54Type.AttributesDefinition[64].Name, this.InNumCopies);
			writer.WriteField(Documents54Type.AttributesDefinition[65].Name, this.CutPagesColorCount);
			writer.WriteField(Documents54Type.AttributesDefinition[66].Name, this.TimeSpooling);
			writer.WriteField(Documents54Type.AttributesDefinition[67].Name, this.TimeWaitParsing);
			writer.WriteField(Documents54Type.AttributesDefinition[68].Name, this.TimeParsing);
			writer.WriteField(Documents54Type.AttributesDefinition[69].Name, this.TimeAuthUser);
			writer.WriteField(Documents54Type.AttributesDefinition[70].Name, this.TimeWaitUser);
			writer.WriteField(Documents54Type.AttributesDefinition[71].Name, this.TimeWaitQueue);
			writer.WriteField(Documents54Type.AttributesDefinition[72].Name, this.TimePrinting);
			writer.WriteField(Documents54Type.AttributesDefinition[73].Name, this.Completed);
			writer.WriteField(Documents54Type.AttributesDefinition[74].Name, this.Modified);
			writer.WriteField(Documents54Type.AttributesDefinition[75].Name, this.PhysicalInput);
			writer.WriteField(Documents54Type.AttributesDefinition[76].Name, this.PhysicalOutput);
			writer.WriteField(Documents54Type.AttributesDefinition[77].Name, this.Saving);
			writer.WriteField(Documents54Type.AttributesDefinition[78].Name, this.TransfoProfile);
			writer.WriteField(Documents54Type.AttributesDefinition[79].Name, this.SpoolerJobId);
			writer.WriteField(Documents54Type.AttributesDefinition[80].Name, this.SpoolerUserId);
			writer.WriteField(Documents54Type.AttributesDefinition[81].Name, this.SpoolerServerId);
			writer.WriteField(Documents54Type.AttributesDefinition[82].Name, this.SpoolerServerType);
			writer.WriteField(Documents54Type.AttributesDefinition[83].Name, this.SpoolerServerVersion);
			writer.WriteField(Documents54Type.AttributesDefinition[84].Name, this.SpoolerDate);
			writer.WriteField(Documents54Type.AttributesDefinition[85].Name, this.SpoolerRetries);
			writer.WriteField(Documents54Type.AttributesDefinition[86].Name, this.ActorType);
			writer.WriteField(Documents54Type.AttributesDefinition[87].Name, this.ActorVer);
			writer.WriteField(Documents54Type.AttributesDefinition[88].Name, this.ActorOrigin);
			writer.WriteField(Documents54Type.AttributesDefinition[89].Name, this.ActorUserId);
			writer.WriteField(Documents54Type.AttributesDefinition[90].Name, this.ActorTargetType);
			writer.WriteField(Documents54Type.AttributesDefinition[91].Name, this.ActorTargetInfo);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 92; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				IEntityAttributeDefinition field = Documents54Type.Instance[fieldName];
				if (field == null) throw new InvalidOperationException($"Unknown field '{fieldName}'");
				switch (field.Index)
				{
					case 0:
						this.Id = reader.ReadFieldLong();
						break;
					case 1:
						this.Queue = reader.ReadFieldString();
						break;
					case 2:
						this.JobId = reader.ReadFieldInt();
						break;
					case 3:
						this.JobKey = reader.ReadFieldString();
						break;
					case 4:
						this.Title = reader.ReadFieldString();
						break;
					case 5:
						this.Domain = reader.ReadFieldString();
						break;
					case 6:
						this.User = reader.ReadFieldString();
						break;
					case 7:
						this.StationId = reader.ReadFieldString();
						break;
					case 8:
						this.IpAddress = reader.ReadFieldString();
						break;
					case 9:
						this.Code = reader.ReadFieldString();
						break;
					case 10:
						this.DateSpooled = reader.ReadFieldDateTime();
						break;
					case 11:
						this.Sheets = reader.ReadFieldInt();
						break;
					case 12:
						this.Density = reader.ReadFieldIntNullable();
						break;
					case 13:
						this.Saturation = reader.ReadFieldIntNullable();
						break;
					case 14:
						this.Media = reader.ReadFieldString();
						break;
					case 15:
						this.Surface = reader.ReadFieldLong();
						break;
					case 16:
						this.Size = reader.ReadFieldLongNullable();
						break;
					case 17:
						this.DateOperation = reader.ReadFieldDateTime();
						break;
					case 18:
						this.Printer = reader.ReadFieldString();
						break;
					case 19:
						this.Status = reader.ReadFieldString();
						break;
					case 20:
						this.IsPrinted = reader.ReadFieldBoolean();
						break;
					case 21:
						this.TransactionId = reader.ReadFieldLongNullable();
						break;
					case 22:
						this.IsColor = reader.ReadFieldBoolean();
						break;
					case 23:
						this.Type = reader.ReadFieldString();
						break;
					case 24:
						this.CacheYear = reader.ReadFieldInt();
						break;
					case 25:
						this.CacheMonth = reader.ReadFieldInt();
						break;
					case 26:
						this.CacheDay = reader.ReadFieldInt();
						break;
					case 27:
						this.CacheHour = reader.ReadFieldInt();
						break;
					case 28:
						this.Price = reader.ReadFieldDoubleNullable();
						break;
					case 29:
						this.FullName = reader.ReadFieldString();
						break;
					case 30:
						this.GroupId = reader.ReadFieldString();
						break;
					case 31:
						this.ServerId = reader.ReadFieldString();
						break;
					case 32:
						this.OperatingSystem = reader.ReadFieldString();
						break;
					case 33:
						this.JobUid = reader.ReadFieldString();
						break;
					case 34:
						this.Destination = reader.ReadFieldString();
						break;
					case 35:
						this.ColorPages = reader.ReadFieldInt();
						break;
					case 36:
						this.LogicalPages = reader.ReadFieldInt();
						break;
					case 37:
						this.VirtualCost = reader.ReadFieldDoubleNullable();
						break;
					case 38:
						this.IsDuplex = reader.ReadFieldBoolean();
						break;
					case 39:
						this.IsStapled = reader.ReadFieldBoolean();
						break;
					case 40:
						this.IsFolded = reader.ReadFieldBoolean();
						break;
					case 41:
						this.PaperType = reader.ReadFieldString();
						break;
					case 42:
						this.InputTray = reader.ReadFieldString();
						break;
					case 43:
						this.Features = reader.ReadFieldString();
						break;
					case 44:
						this.RedirectedFrom = reader.ReadFieldString();
						break;
					case 45:
						this.DateUnblocked = reader.ReadFieldDateTimeNullable();
						break;
					case 46:
						this.RealCost = reader.ReadFieldDoubleNullable();
						break;
					case 47:
						this.Filter = reader.ReadFieldString();
						break;
					case 48:
						this.IsEconomode = reader.ReadFieldBoolean();
						break;
					case 49:
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;
					case 50:
						this.PrintedPages = reader.ReadFieldInt();
						break;
					case 51:
						this.QueueStatus = reader.ReadFieldString();
						break;
					case 52:
						this.QueueLoad = reader.ReadFieldIntNullable();
						break;
					case 53:
						this.SourceId = reader.ReadFieldLongNullable();
						break;
					case 54:
						this.NumCopies = reader.ReadFieldInt();
						break;
					case 55:
						this.SpoolFormat = reader.ReadFieldString();
						break;
					case 56:
						this.SpoolerPages = reader.ReadFieldIntNullable();
						break;
					case 57:
						this.SpoolerCopies = reader.ReadFieldIntNullable();
						break;
					case 58:
						this.SpoolerNup = reader.ReadFieldIntNullable();
						break;
					case 59:
						this.InIsColor = reader.ReadFieldBooleanNullable();
						break;
					case 60:
						this.InSheets = reader.ReadFieldIntNullable();
						break;
					case 61:
						this.InLogicalPages = reader.ReadFieldIntNullable();
						break;
					case 62:
						this.InColorPages = reader.ReadFieldIntNullable();
						break;
					case 63:
						this.InIsDuplex = reader.ReadFieldBooleanNullable();
						break;
					case 64:
						this.InNumCopies = reader.ReadFieldIntNullable();
						break;
					case 65:
						this.CutPagesColorCount = reader.ReadFieldIntNullable();
						break;
					case 66:
						this.TimeSpooling = reader.ReadFieldFloatNullable();
						break;
					case 67:
						this.TimeWaitParsing = reader.ReadFieldFloatNullable();
						break;
					case 68:
						this.TimeParsing = reader.ReadFieldFloatNullable();
						break;
					case 69:
						this.TimeAuthUser = reader.ReadFieldFloatNullable();
						break;
					case 70:
						this.TimeWaitUser = reader.ReadFieldFloatNullable();
						break;
					case 71:
						this.TimeWaitQueue = reader.ReadFieldFloatNullable();
						break;
					case 72:
						this.TimePrinting = reader.ReadFieldFloatNullable();
						break;
					case 73:
						this.Completed = reader.ReadFieldBooleanNullable();
						break;
					case 74:
						this.Modified = reader.ReadFieldIntNullable();
						break;
					case 75:
						this.PhysicalInput = reader.ReadFieldBooleanNullable();
						break;
					case 76:
						this.PhysicalOutput = reader.ReadFieldBooleanNullable();
						break;
					case 77:
						this.Saving = reader.ReadFieldBooleanNullable();
						break;
					case 78:
						this.TransfoProfile = reader.ReadFieldString();
						break;
					case 79:
						this.SpoolerJobId = reader.ReadFieldString();
						break;
					case 80:
						this.SpoolerUserId = reader.ReadFieldString();
						break;
					case 81:
						this.SpoolerServerId = reader.ReadFieldString();
						break;
					case 82:
						this.SpoolerServerType = reader.ReadFieldString();
						break;
					case 83:
						this.SpoolerServerVersion = reader.ReadFieldString();
						break;
					case 84:
						this.SpoolerDate = reader.ReadFieldDateTimeNullable();
						break;
					case 85:
						this.SpoolerRetries = reader.ReadFieldIntNullable();
						break;
					case 86:
						this.ActorType = reader.ReadFieldString();
						break;
					case 87:
						this.ActorVer = reader.ReadFieldString();
						break;
					case 88:
						this.ActorOrigin = reader.ReadFieldString();
						break;
					case 89:
						this.ActorUserId = reader.ReadFieldString();
						break;
					case 90:
						this.ActorTargetType = reader.ReadFieldString();
						break;
					case 91:
						this.ActorTargetInfo = reader.ReadFieldString();
						break;
					default:
						throw new InvalidOperationException($"Unknown field '{field.Name}'");
				}
			}
			reader.CloseEntity();
		}
		#endregion
		#endregion


        public Transaction54Entity GetTransaction(EntityRepository repository)
        {
            if (!TransactionId.HasValue) return null;
            var store = repository.GetStore("Transactions") as Transactions54Table;
            if (store == null) throw new InvalidOperationException("Could not find corresponding EntityTable for 'Transactions54Table'");
            return store.Select(TransactionId.Value);
        }

        public override string ToString()
        {
            return "Document:" + this.Id.ToString(CultureInfo.InvariantCulture);
        }

	}

	#endregion

}
