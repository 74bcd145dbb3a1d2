namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System;
	using System.Xml.Serialization;
	using System.Diagnostics.CodeAnalysis;
	using System.CodeDom.Compiler;
	using System.Globalization;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data.Entities;
	
	#pragma warning disable 1591
	
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Document51Entity : IdentityBasedEntityInfo, IEquatable<Document51Entity>, IBinarySerializable
	{
	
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
		
		public Document51Entity()
		{
		}
		
		public Document51Entity(Document51Entity source)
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
		}
		
		public override IEntityType GetEntityType()
		{
			return Documents51Type.Instance;
		}
		/// <summary>Returns the EntityType instance of this entity</summary>
		[XmlIgnore]
		public Documents51Type EntityType
		{
			get { return Documents51Type.Instance; }
		}
		
		public override string GetEntityName()
		{
			return "Document";
		}
		
		/// <summary>Returns the number of fields in this entity</summary>
		/// <returns>Returns 73</returns>
		public override int GetFieldsCount()
		{
			return 73;
		}
		
		/// <summary>Returns the name of a field, by its index</summary>
		/// <param name="index" default="null">Index of the field in this entity (between 0 and 72)</param>
		/// <returns>Name of the field (ex: "Id")</returns>
		/// <remarks>An ArgumentOutOfRangeException will be thrown if <paramref name="index"/> is not between 0 and 72</remarks>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity Document");
			return Documents51Type.AttributesDefinition[index].Name;
		}
		
		/// <summary>Returns the type of a field, by its index</summary>
		/// <param name="index" default="null">Index of the field in this entity (between 0 and 72)</param>
		/// <returns>System type of the field (ex: typeof(System.Int32))</returns>
		/// <remarks>An ArgumentOutOfRangeException will be thrown if <paramref name="index"/> is not between 0 and 72</remarks>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity Document");
			return Documents51Type.AttributesDefinition[index].Type;
		}
		
		/// <summary>Retrieves the value of a field, by its name</summary>
		/// <param name="field" default="null">Name of the field to get</param>
		/// <returns>Current value of the field (ex: 3)</returns>
		public override object GetField(string field)
		{
			return this.GetField(Documents51Type.Instance.GetAttributeIndex(field));
		}
		
		/// <summary>Retrieves the value of a field, by its index</summary>
		/// <param name="index" default="null">Index of the field to get</param>
		/// <returns>Current value of the field. If this field is a value type, it will be wrapped inside in object.</returns>
		/// <remarks>An ArgumentOutOfRangeException will be thrown if <paramref name="index"/> is out of bounds.</remarks>
		public override object GetField(int index)
		{
			// check bounds
			if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity Document");
			
			switch (index)
			{
				/* Id */
				case 0: return this.Id;
				/* Queue */
				case 1: return this.Queue;
				/* JobId */
				case 2: return this.JobId;
				/* JobKey */
				case 3: return this.JobKey;
				/* Title */
				case 4: return this.Title;
				/* Domain */
				case 5: return this.Domain;
				/* User */
				case 6: return this.User;
				/* StationId */
				case 7: return this.StationId;
				/* IpAddress */
				case 8: return this.IpAddress;
				/* Code */
				case 9: return this.Code;
				/* DateSpooled */
				case 10: return this.DateSpooled;
				/* Sheets */
				case 11: return this.Sheets;
				/* Density */
				case 12: return this.Density;
				/* Saturation */
				case 13: return this.Saturation;
				/* Media */
				case 14: return this.Media;
				/* Surface */
				case 15: return this.Surface;
				/* Size */
				case 16: return this.Size;
				/* DateOperation */
				case 17: return this.DateOperation;
				/* Printer */
				case 18: return this.Printer;
				/* Status */
				case 19: return this.Status;
				/* IsPrinted */
				case 20: return this.IsPrinted;
				/* TransactionId */
				case 21: return this.TransactionId;
				/* IsColor */
				case 22: return this.IsColor;
				/* Type */
				case 23: return this.Type;
				/* CacheYear */
				case 24: return this.CacheYear;
				/* CacheMonth */
				case 25: return this.CacheMonth;
				/* CacheDay */
				case 26: return this.CacheDay;
				/* CacheHour */
				case 27: return this.CacheHour;
				/* Price */
				case 28: return this.Price;
				/* FullName */
				case 29: return this.FullName;
				/* GroupId */
				case 30: return this.GroupId;
				/* ServerId */
				case 31: return this.ServerId;
				/* OperatingSystem */
				case 32: return this.OperatingSystem;
				/* JobUid */
				case 33: return this.JobUid;
				/* Destination */
				case 34: return this.Destination;
				/* ColorPages */
				case 35: return this.ColorPages;
				/* LogicalPages */
				case 36: return this.LogicalPages;
				/* VirtualCost */
				case 37: return this.VirtualCost;
				/* IsDuplex */
				case 38: return this.IsDuplex;
				/* IsStapled */
				case 39: return this.IsStapled;
				/* IsFolded */
				case 40: return this.IsFolded;
				/* PaperType */
				case 41: return this.PaperType;
				/* InputTray */
				case 42: return this.InputTray;
				/* Features */
				case 43: return this.Features;
				/* RedirectedFrom */
				case 44: return this.RedirectedFrom;
				/* DateUnblocked */
				case 45: return this.DateUnblocked;
				/* RealCost */
				case 46: return this.RealCost;
				/* Filter */
				case 47: return this.Filter;
				/* IsEconomode */
				case 48: return this.IsEconomode;
				/* MovedFlag */
				case 49: return this.MovedFlag;
				/* PrintedPages */
				case 50: return this.PrintedPages;
				/* QueueStatus */
				case 51: return this.QueueStatus;
				/* QueueLoad */
				case 52: return this.QueueLoad;
				/* SourceId */
				case 53: return this.SourceId;
				/* NumCopies */
				case 54: return this.NumCopies;
				/* SpoolFormat */
				case 55: return this.SpoolFormat;
				/* SpoolerPages */
				case 56: return this.SpoolerPages;
				/* SpoolerCopies */
				case 57: return this.SpoolerCopies;
				/* SpoolerNup */
				case 58: return this.SpoolerNup;
				/* InIsColor */
				case 59: return this.InIsColor;
				/* InSheets */
				case 60: return this.InSheets;
				/* InLogicalPages */
				case 61: return this.InLogicalPages;
				/* InColorPages */
				case 62: return this.InColorPages;
				/* InIsDuplex */
				case 63: return this.InIsDuplex;
				/* InNumCopies */
				case 64: return this.InNumCopies;
				/* CutPagesColorCount */
				case 65: return this.CutPagesColorCount;
				/* TimeSpooling */
				case 66: return this.TimeSpooling;
				/* TimeWaitParsing */
				case 67: return this.TimeWaitParsing;
				/* TimeParsing */
				case 68: return this.TimeParsing;
				/* TimeAuthUser */
				case 69: return this.TimeAuthUser;
				/* TimeWaitUser */
				case 70: return this.TimeWaitUser;
				/* TimeWaitQueue */
				case 71: return this.TimeWaitQueue;
				/* TimePrinting */
				case 72: return this.TimePrinting;
				default: throw new InvalidOperationException(@"Internal error for Document51Entity.GetField(" + index + @")");
			}
		}
		
		public override string GetFieldAsString(int index)
		{
			// check bounds
			if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity Document");
			
			switch (index)
			{
				 /* Id */
				case 0: return (this.Id == -1) ? null : this.Id.ToString(CultureInfo.InvariantCulture);
				/* Queue */
				case 1: return this.Queue;
				/* JobId */
				case 2: return XmlEntitySerializer.ToString(this.JobId);
				/* JobKey */
				case 3: return this.JobKey;
				/* Title */
				case 4: return this.Title;
				/* Domain */
				case 5: return this.Domain;
				/* User */
				case 6: return this.User;
				/* StationId */
				case 7: return this.StationId;
				/* IpAddress */
				case 8: return this.IpAddress;
				/* Code */
				case 9: return this.Code;
				/* DateSpooled */
				case 10: return XmlEntitySerializer.ToString(this.DateSpooled);
				/* Sheets */
				case 11: return XmlEntitySerializer.ToString(this.Sheets);
				/* Density */
				case 12: return XmlEntitySerializer.ToString(this.Density);
				/* Saturation */
				case 13: return XmlEntitySerializer.ToString(this.Saturation);
				/* Media */
				case 14: return this.Media;
				/* Surface */
				case 15: return XmlEntitySerializer.ToString(this.Surface);
				/* Size */
				case 16: return XmlEntitySerializer.ToString(this.Size);
				/* DateOperation */
				case 17: return XmlEntitySerializer.ToString(this.DateOperation);
				/* Printer */
				case 18: return this.Printer;
				/* Status */
				case 19: return this.Status;
				/* IsPrinted */
				case 20: return XmlEntitySerializer.ToString(this.IsPrinted);
				/* TransactionId */
				case 21: return (this.TransactionId == null || this.TransactionId == -1) ? null : this.TransactionId.Value.ToString(CultureInfo.InvariantCulture);
				/* IsColor */
				case 22: return XmlEntitySerializer.ToString(this.IsColor);
				/* Type */
				case 23: return this.Type;
				/* CacheYear */
				case 24: return XmlEntitySerializer.ToString(this.CacheYear);
				/* CacheMonth */
				case 25: return XmlEntitySerializer.ToString(this.CacheMonth);
				/* CacheDay */
				case 26: return XmlEntitySerializer.ToString(this.CacheDay);
				/* CacheHour */
				case 27: return XmlEntitySerializer.ToString(this.CacheHour);
				/* Price */
				case 28: return XmlEntitySerializer.ToString(this.Price);
				/* FullName */
				case 29: return this.FullName;
				/* GroupId */
				case 30: return this.GroupId;
				/* ServerId */
				case 31: return this.ServerId;
				/* OperatingSystem */
				case 32: return this.OperatingSystem;
				/* JobUid */
				case 33: return this.JobUid;
				/* Destination */
				case 34: return this.Destination;
				/* ColorPages */
				case 35: return XmlEntitySerializer.ToString(this.ColorPages);
				/* LogicalPages */
				case 36: return XmlEntitySerializer.ToString(this.LogicalPages);
				/* VirtualCost */
				case 37: return XmlEntitySerializer.ToString(this.VirtualCost);
				/* IsDuplex */
				case 38: return XmlEntitySerializer.ToString(this.IsDuplex);
				/* IsStapled */
				case 39: return XmlEntitySerializer.ToString(this.IsStapled);
				/* IsFolded */
				case 40: return XmlEntitySerializer.ToString(this.IsFolded);
				/* PaperType */
				case 41: return this.PaperType;
				/* InputTray */
				case 42: return this.InputTray;
				/* Features */
				case 43: return this.Features;
				/* RedirectedFrom */
				case 44: return this.RedirectedFrom;
				/* DateUnblocked */
				case 45: return XmlEntitySerializer.ToString(this.DateUnblocked);
				/* RealCost */
				case 46: return XmlEntitySerializer.ToString(this.RealCost);
				/* Filter */
				case 47: return this.Filter;
				/* IsEconomode */
				case 48: return XmlEntitySerializer.ToString(this.IsEconomode);
				/* MovedFlag */
				case 49: return XmlEntitySerializer.ToString(this.MovedFlag);
				/* PrintedPages */
				case 50: return XmlEntitySerializer.ToString(this.PrintedPages);
				/* QueueStatus */
				case 51: return this.QueueStatus;
				/* QueueLoad */
				case 52: return XmlEntitySerializer.ToString(this.QueueLoad);
				/* SourceId */
				case 53: return (this.SourceId == null || this.SourceId == -1) ? null : this.SourceId.Value.ToString(CultureInfo.InvariantCulture);
				/* NumCopies */
				case 54: return XmlEntitySerializer.ToString(this.NumCopies);
				/* SpoolFormat */
				case 55: return this.SpoolFormat;
				/* SpoolerPages */
				case 56: return XmlEntitySerializer.ToString(this.SpoolerPages);
				/* SpoolerCopies */
				case 57: return XmlEntitySerializer.ToString(this.SpoolerCopies);
				/* SpoolerNup */
				case 58: return XmlEntitySerializer.ToString(this.SpoolerNup);
				/* InIsColor */
				case 59: return XmlEntitySerializer.ToString(this.InIsColor);
				/* InSheets */
				case 60: return XmlEntitySerializer.ToString(this.InSheets);
				/* InLogicalPages */
				case 61: return XmlEntitySerializer.ToString(this.InLogicalPages);
				/* InColorPages */
				case 62: return XmlEntitySerializer.ToString(this.InColorPages);
				/* InIsDuplex */
				case 63: return XmlEntitySerializer.ToString(this.InIsDuplex);
				/* InNumCopies */
				case 64: return XmlEntitySerializer.ToString(this.InNumCopies);
				/* CutPagesColorCount */
				case 65: return XmlEntitySerializer.ToString(this.CutPagesColorCount);
				/* TimeSpooling */
				case 66: return XmlEntitySerializer.ToString(this.TimeSpooling);
				/* TimeWaitParsing */
				case 67: return XmlEntitySerializer.ToString(this.TimeWaitParsing);
				/* TimeParsing */
				case 68: return XmlEntitySerializer.ToString(this.TimeParsing);
				/* TimeAuthUser */
				case 69: return XmlEntitySerializer.ToString(this.TimeAuthUser);
				/* TimeWaitUser */
				case 70: return XmlEntitySerializer.ToString(this.TimeWaitUser);
				/* TimeWaitQueue */
				case 71: return XmlEntitySerializer.ToString(this.TimeWaitQueue);
				/* TimePrinting */
				case 72: return XmlEntitySerializer.ToString(this.TimePrinting);
				default: throw new InvalidOperationException(@"Internal error for Document51Entity.GetField(" + index + @")");
			}
		}
		
		public override void SetField(string field, object value)
		{
			this.SetField(Documents51Type.Instance.GetAttributeIndex(field), value);
		}
		
		public override void SetField(int index, object value)
		{
			// check bounds
			if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity Document");
			
			switch (index)
			{
				/* Id */
				case 0: this.Id = value == null ? default(System.Int64) : (System.Int64)value; break;
				/* Queue */
				case 1: this.Queue = (System.String)value; break;
				/* JobId */
				case 2: this.JobId = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* JobKey */
				case 3: this.JobKey = (System.String)value; break;
				/* Title */
				case 4: this.Title = (System.String)value; break;
				/* Domain */
				case 5: this.Domain = (System.String)value; break;
				/* User */
				case 6: this.User = (System.String)value; break;
				/* StationId */
				case 7: this.StationId = (System.String)value; break;
				/* IpAddress */
				case 8: this.IpAddress = (System.String)value; break;
				/* Code */
				case 9: this.Code = (System.String)value; break;
				/* DateSpooled */
				case 10: this.DateSpooled = value == null ? default(System.DateTime) : (System.DateTime)value; break;
				/* Sheets */
				case 11: this.Sheets = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* Density */
				case 12: this.Density = (System.Nullable<System.Int32>)value; break;
				/* Saturation */
				case 13: this.Saturation = (System.Nullable<System.Int32>)value; break;
				/* Media */
				case 14: this.Media = (System.String)value; break;
				/* Surface */
				case 15: this.Surface = value == null ? default(System.Int64) : (System.Int64)value; break;
				/* Size */
				case 16: this.Size = (System.Nullable<System.Int64>)value; break;
				/* DateOperation */
				case 17: this.DateOperation = value == null ? default(System.DateTime) : (System.DateTime)value; break;
				/* Printer */
				case 18: this.Printer = (System.String)value; break;
				/* Status */
				case 19: this.Status = (System.String)value; break;
				/* IsPrinted */
				case 20: this.IsPrinted = (bool)(value != null && (bool)value); break;
				/* TransactionId */
				case 21: this.TransactionId = (System.Nullable<System.Int64>)value; break;
				/* IsColor */
				case 22: this.IsColor = (bool)(value != null && (bool)value); break;
				/* Type */
				case 23: this.Type = (System.String)value; break;
				/* CacheYear */
				case 24: this.CacheYear = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* CacheMonth */
				case 25: this.CacheMonth = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* CacheDay */
				case 26: this.CacheDay = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* CacheHour */
				case 27: this.CacheHour = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* Price */
				case 28: this.Price = (System.Nullable<System.Double>)value; break;
				/* FullName */
				case 29: this.FullName = (System.String)value; break;
				/* GroupId */
				case 30: this.GroupId = (System.String)value; break;
				/* ServerId */
				case 31: this.ServerId = (System.String)value; break;
				/* OperatingSystem */
				case 32: this.OperatingSystem = (System.String)value; break;
				/* JobUid */
				case 33: this.JobUid = (System.String)value; break;
				/* Destination */
				case 34: this.Destination = (System.String)value; break;
				/* ColorPages */
				case 35: this.ColorPages = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* LogicalPages */
				case 36: this.LogicalPages = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* VirtualCost */
				case 37: this.VirtualCost = (System.Nullable<System.Double>)value; break;
				/* IsDuplex */
				case 38: this.IsDuplex = (bool)(value != null && (bool)value); break;
				/* IsStapled */
				case 39: this.IsStapled = (bool)(value != null && (bool)value); break;
				/* IsFolded */
				case 40: this.IsFolded = (bool)(value != null && (bool)value); break;
				/* PaperType */
				case 41: this.PaperType = (System.String)value; break;
				/* InputTray */
				case 42: this.InputTray = (System.String)value; break;
				/* Features */
				case 43: this.Features = (System.String)value; break;
				/* RedirectedFrom */
				case 44: this.RedirectedFrom = (System.String)value; break;
				/* DateUnblocked */
				case 45: this.DateUnblocked = (System.Nullable<System.DateTime>)value; break;
				/* RealCost */
				case 46: this.RealCost = (System.Nullable<System.Double>)value; break;
				/* Filter */
				case 47: this.Filter = (System.String)value; break;
				/* IsEconomode */
				case 48: this.IsEconomode = (bool)(value != null && (bool)value); break;
				/* MovedFlag */
				case 49: this.MovedFlag = (System.Nullable<System.Int32>)value; break;
				/* PrintedPages */
				case 50: this.PrintedPages = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* QueueStatus */
				case 51: this.QueueStatus = (System.String)value; break;
				/* QueueLoad */
				case 52: this.QueueLoad = (System.Nullable<System.Int32>)value; break;
				/* SourceId */
				case 53: this.SourceId = (System.Nullable<System.Int64>)value; break;
				/* NumCopies */
				case 54: this.NumCopies = value == null ? default(System.Int32) : (System.Int32)value; break;
				/* SpoolFormat */
				case 55: this.SpoolFormat = (System.String)value; break;
				/* SpoolerPages */
				case 56: this.SpoolerPages = (System.Nullable<System.Int32>)value; break;
				/* SpoolerCopies */
				case 57: this.SpoolerCopies = (System.Nullable<System.Int32>)value; break;
				/* SpoolerNup */
				case 58: this.SpoolerNup = (System.Nullable<System.Int32>)value; break;
				/* InIsColor */
				case 59: this.InIsColor = (System.Nullable<System.Boolean>)value; break;
				/* InSheets */
				case 60: this.InSheets = (System.Nullable<System.Int32>)value; break;
				/* InLogicalPages */
				case 61: this.InLogicalPages = (System.Nullable<System.Int32>)value; break;
				/* InColorPages */
				case 62: this.InColorPages = (System.Nullable<System.Int32>)value; break;
				/* InIsDuplex */
				case 63: this.InIsDuplex = (System.Nullable<System.Boolean>)value; break;
				/* InNumCopies */
				case 64: this.InNumCopies = (System.Nullable<System.Int32>)value; break;
				/* CutPagesColorCount */
				case 65: this.CutPagesColorCount = (System.Nullable<System.Int32>)value; break;
				/* TimeSpooling */
				case 66: this.TimeSpooling = (System.Nullable<System.Single>)value; break;
				/* TimeWaitParsing */
				case 67: this.TimeWaitParsing = (System.Nullable<System.Single>)value; break;
				/* TimeParsing */
				case 68: this.TimeParsing = (System.Nullable<System.Single>)value; break;
				/* TimeAuthUser */
				case 69: this.TimeAuthUser = (System.Nullable<System.Single>)value; break;
				/* TimeWaitUser */
				case 70: this.TimeWaitUser = (System.Nullable<System.Single>)value; break;
				/* TimeWaitQueue */
				case 71: this.TimeWaitQueue = (System.Nullable<System.Single>)value; break;
				/* TimePrinting */
				case 72: this.TimePrinting = (System.Nullable<System.Single>)value; break;
				default: throw new InvalidOperationException(@"Internal error for Document51Entity.GetField(" + index + @")");
			}
		}
		
		public override void SetFieldFromString(int index, string value)
		{
			// check bounds
			if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity Document");
			
			if (value == null)
			{
				this.SetField(index, null);
				return;
			}
			
			switch (index)
			{
				/* Id */
				case 0: this.Id = XmlEntitySerializer.ToLong(value); break;
				/* Queue */
				case 1: this.Queue = value; break;
				/* JobId */
				case 2: this.JobId = XmlEntitySerializer.ToInt(value); break;
				/* JobKey */
				case 3: this.JobKey = value; break;
				/* Title */
				case 4: this.Title = value; break;
				/* Domain */
				case 5: this.Domain = value; break;
				/* User */
				case 6: this.User = value; break;
				/* StationId */
				case 7: this.StationId = value; break;
				/* IpAddress */
				case 8: this.IpAddress = value; break;
				/* Code */
				case 9: this.Code = value; break;
				/* DateSpooled */
				case 10: this.DateSpooled = XmlEntitySerializer.ToDateTime(value); break;
				/* Sheets */
				case 11: this.Sheets = XmlEntitySerializer.ToInt(value); break;
				/* Density */
				case 12: this.Density = XmlEntitySerializer.ToIntNullable(value); break;
				/* Saturation */
				case 13: this.Saturation = XmlEntitySerializer.ToIntNullable(value); break;
				/* Media */
				case 14: this.Media = value; break;
				/* Surface */
				case 15: this.Surface = XmlEntitySerializer.ToLong(value); break;
				/* Size */
				case 16: this.Size = XmlEntitySerializer.ToLongNullable(value); break;
				/* DateOperation */
				case 17: this.DateOperation = XmlEntitySerializer.ToDateTime(value); break;
				/* Printer */
				case 18: this.Printer = value; break;
				/* Status */
				case 19: this.Status = value; break;
				/* IsPrinted */
				case 20: this.IsPrinted = XmlEntitySerializer.ToBool(value); break;
				/* TransactionId */
				case 21: this.TransactionId = XmlEntitySerializer.ToLongNullable(value); break;
				/* IsColor */
				case 22: this.IsColor = XmlEntitySerializer.ToBool(value); break;
				/* Type */
				case 23: this.Type = value; break;
				/* CacheYear */
				case 24: this.CacheYear = XmlEntitySerializer.ToInt(value); break;
				/* CacheMonth */
				case 25: this.CacheMonth = XmlEntitySerializer.ToInt(value); break;
				/* CacheDay */
				case 26: this.CacheDay = XmlEntitySerializer.ToInt(value); break;
				/* CacheHour */
				case 27: this.CacheHour = XmlEntitySerializer.ToInt(value); break;
				/* Price */
				case 28: this.Price = XmlEntitySerializer.ToDoubleNullable(value); break;
				/* FullName */
				case 29: this.FullName = value; break;
				/* GroupId */
				case 30: this.GroupId = value; break;
				/* ServerId */
				case 31: this.ServerId = value; break;
				/* OperatingSystem */
				case 32: this.OperatingSystem = value; break;
				/* JobUid */
				case 33: this.JobUid = value; break;
				/* Destination */
				case 34: this.Destination = value; break;
				/* ColorPages */
				case 35: this.ColorPages = XmlEntitySerializer.ToInt(value); break;
				/* LogicalPages */
				case 36: this.LogicalPages = XmlEntitySerializer.ToInt(value); break;
				/* VirtualCost */
				case 37: this.VirtualCost = XmlEntitySerializer.ToDoubleNullable(value); break;
				/* IsDuplex */
				case 38: this.IsDuplex = XmlEntitySerializer.ToBool(value); break;
				/* IsStapled */
				case 39: this.IsStapled = XmlEntitySerializer.ToBool(value); break;
				/* IsFolded */
				case 40: this.IsFolded = XmlEntitySerializer.ToBool(value); break;
				/* PaperType */
				case 41: this.PaperType = value; break;
				/* InputTray */
				case 42: this.InputTray = value; break;
				/* Features */
				case 43: this.Features = value; break;
				/* RedirectedFrom */
				case 44: this.RedirectedFrom = value; break;
				/* DateUnblocked */
				case 45: this.DateUnblocked = XmlEntitySerializer.ToDateTimeNullable(value); break;
				/* RealCost */
				case 46: this.RealCost = XmlEntitySerializer.ToDoubleNullable(value); break;
				/* Filter */
				case 47: this.Filter = value; break;
				/* IsEconomode */
				case 48: this.IsEconomode = XmlEntitySerializer.ToBool(value); break;
				/* MovedFlag */
				case 49: this.MovedFlag = XmlEntitySerializer.ToIntNullable(value); break;
				/* PrintedPages */
				case 50: this.PrintedPages = XmlEntitySerializer.ToInt(value); break;
				/* QueueStatus */
				case 51: this.QueueStatus = value; break;
				/* QueueLoad */
				case 52: this.QueueLoad = XmlEntitySerializer.ToIntNullable(value); break;
				/* SourceId */
				case 53: this.SourceId = XmlEntitySerializer.ToLongNullable(value); break;
				/* NumCopies */
				case 54: this.NumCopies = XmlEntitySerializer.ToInt(value); break;
				/* SpoolFormat */
				case 55: this.SpoolFormat = value; break;
				/* SpoolerPages */
				case 56: this.SpoolerPages = XmlEntitySerializer.ToIntNullable(value); break;
				/* SpoolerCopies */
				case 57: this.SpoolerCopies = XmlEntitySerializer.ToIntNullable(value); break;
				/* SpoolerNup */
				case 58: this.SpoolerNup = XmlEntitySerializer.ToIntNullable(value); break;
				/* InIsColor */
				case 59: this.InIsColor = XmlEntitySerializer.ToBoolNullable(value); break;
				/* InSheets */
				case 60: this.InSheets = XmlEntitySerializer.ToIntNullable(value); break;
				/* InLogicalPages */
				case 61: this.InLogicalPages = XmlEntitySerializer.ToIntNullable(value); break;
				/* InColorPages */
				case 62: this.InColorPages = XmlEntitySerializer.ToIntNullable(value); break;
				/* InIsDuplex */
				case 63: this.InIsDuplex = XmlEntitySerializer.ToBoolNullable(value); break;
				/* InNumCopies */
				case 64: this.InNumCopies = XmlEntitySerializer.ToIntNullable(value); break;
				/* CutPagesColorCount */
				case 65: this.CutPagesColorCount = XmlEntitySerializer.ToIntNullable(value); break;
				/* TimeSpooling */
				case 66: this.TimeSpooling = XmlEntitySerializer.ToFloatNullable(value); break;
				/* TimeWaitParsing */
				case 67: this.TimeWaitParsing = XmlEntitySerializer.ToFloatNullable(value); break;
				/* TimeParsing */
				case 68: this.TimeParsing = XmlEntitySerializer.ToFloatNullable(value); break;
				/* TimeAuthUser */
				case 69: this.TimeAuthUser = XmlEntitySerializer.ToFloatNullable(value); break;
				/* TimeWaitUser */
				case 70: this.TimeWaitUser = XmlEntitySerializer.ToFloatNullable(value); break;
				/* TimeWaitQueue */
				case 71: this.TimeWaitQueue = XmlEntitySerializer.ToFloatNullable(value); break;
				/* TimePrinting */
				case 72: this.TimePrinting = XmlEntitySerializer.ToFloatNullable(value); break;
				default: throw new InvalidOperationException(@"Internal error for Document51Entity.SetFieldFromString(" + index + @")");
			}
		}
		
		public override IEntityInfo Copy()
		{
			return new Document51Entity(this);
		}
		
		public Document51Entity Duplicate()
		{
			return new Document51Entity(this);
		}
		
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
		
		#region Equals() implementation
		
		/// <summary>Compares two Document51 entities for equality</summary>
		public bool Equals(Document51Entity other)
		{
			if (ReferenceEquals(other, this))
				return true;
			
			return (object)other != null
				&& this.Id == other.Id
				&& string.Equals(this.Queue, other.Queue)
				&& this.JobId == other.JobId
				&& string.Equals(this.JobKey, other.JobKey)
				&& string.Equals(this.Title, other.Title)
				&& string.Equals(this.Domain, other.Domain)
				&& string.Equals(this.User, other.User)
				&& string.Equals(this.StationId, other.StationId)
				&& string.Equals(this.IpAddress, other.IpAddress)
				&& string.Equals(this.Code, other.Code)
				&& this.DateSpooled == other.DateSpooled
				&& this.Sheets == other.Sheets
				&& this.Density == other.Density
				&& this.Saturation == other.Saturation
				&& string.Equals(this.Media, other.Media)
				&& this.Surface == other.Surface
				&& this.Size == other.Size
				&& this.DateOperation == other.DateOperation
				&& string.Equals(this.Printer, other.Printer)
				&& string.Equals(this.Status, other.Status)
				&& this.IsPrinted == other.IsPrinted
				&& this.TransactionId == other.TransactionId
				&& this.IsColor == other.IsColor
				&& string.Equals(this.Type, other.Type)
				&& this.CacheYear == other.CacheYear
				&& this.CacheMonth == other.CacheMonth
				&& this.CacheDay == other.CacheDay
				&& this.CacheHour == other.CacheHour
				&& this.Price == other.Price
				&& string.Equals(this.FullName, other.FullName)
				&& string.Equals(this.GroupId, other.GroupId)
				&& string.Equals(this.ServerId, other.ServerId)
				&& string.Equals(this.OperatingSystem, other.OperatingSystem)
				&& string.Equals(this.JobUid, other.JobUid)
				&& string.Equals(this.Destination, other.Destination)
				&& this.ColorPages == other.ColorPages
				&& this.LogicalPages == other.LogicalPages
				&& this.VirtualCost == other.VirtualCost
				&& this.IsDuplex == other.IsDuplex
				&& this.IsStapled == other.IsStapled
				&& this.IsFolded == other.IsFolded
				&& string.Equals(this.PaperType, other.PaperType)
				&& string.Equals(this.InputTray, other.InputTray)
				&& string.Equals(this.Features, other.Features)
				&& string.Equals(this.RedirectedFrom, other.RedirectedFrom)
				&& this.DateUnblocked == other.DateUnblocked
				&& this.RealCost == other.RealCost
				&& string.Equals(this.Filter, other.Filter)
				&& this.IsEconomode == other.IsEconomode
				&& this.MovedFlag == other.MovedFlag
				&& this.PrintedPages == other.PrintedPages
				&& string.Equals(this.QueueStatus, other.QueueStatus)
				&& this.QueueLoad == other.QueueLoad
				&& this.SourceId == other.SourceId
				&& this.NumCopies == other.NumCopies
				&& string.Equals(this.SpoolFormat, other.SpoolFormat)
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
				&& this.TimePrinting == other.TimePrinting;
		}
		
		/// <summary>Compares one Document51 entity with a generic entity, for equality</summary>
		public override bool Equals(IEntityInfo info)
		{
			if (ReferenceEquals(info, this))
				return true;
			
			var other = info as Document51Entity;
			return (object)other != null && Equals(other);
		}
		
		/// <summary>Compares one Document51 entity with an object, for equality</summary>
		[SuppressMessage("Microsoft.Usage", "CA2231:OverloadOperatorEqualsOnOverridingValueTypeEquals")]
		public override bool Equals(object obj)
		{
			if (obj == this)
				return true;
			
			var other = obj as Document51Entity;
			return ((object)other != null && Equals(other));
		}
		
		public static bool operator ==(Document51Entity a, Document51Entity b)
		{
			return (object)a == null ? (object)b == null : a.Equals(b);
		}
		
		public static bool operator !=(Document51Entity a, Document51Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}
		#endregion

		#region IBinarySerializable implementation

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode )
		{
			Contract.NotNull(writer, nameof(writer));
			if (mode == BinarySerializationMode.Compact)
				this.SerializeToCompactBinary(writer);
			else
				this.SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity("Document", 73);
			if (mode == BinarySerializationMode.Compact)
				this.DeserializeFromCompactBinary(reader);
			else
				this.DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(73);
			writer.Write(this.Id);
			writer.Write(this.Queue);
			writer.Write(this.JobId);
			writer.Write(this.JobKey);
			writer.Write(this.Title);
			writer.Write(this.Domain);
			writer.Write(this.User);
			writer.Write(this.StationId);
			writer.Write(this.IpAddress);
			writer.Write(this.Code);
			writer.Write(this.DateSpooled);
			writer.Write(this.Sheets);
			writer.Write(this.Density);
			writer.Write(this.Saturation);
			writer.Write(this.Media);
			writer.Write(this.Surface);
			writer.Write(this.Size);
			writer.Write(this.DateOperation);
			writer.Write(this.Printer);
			writer.Write(this.Status);
			writer.Write(this.IsPrinted);
			writer.Write(this.TransactionId);
			writer.Write(this.IsColor);
			writer.Write(this.Type);
			writer.Write(this.CacheYear);
			writer.Write(this.CacheMonth);
			writer.Write(this.CacheDay);
			writer.Write(this.CacheHour);
			writer.Write(this.Price);
			writer.Write(this.FullName);
			writer.Write(this.GroupId);
			writer.Write(this.ServerId);
			writer.Write(this.OperatingSystem);
			writer.Write(this.JobUid);
			writer.Write(this.Destination);
			writer.Write(this.ColorPages);
			writer.Write(this.LogicalPages);
			writer.Write(this.VirtualCost);
			writer.Write(this.IsDuplex);
			writer.Write(this.IsStapled);
			writer.Write(this.IsFolded);
			writer.Write(this.PaperType);
			writer.Write(this.InputTray);
			writer.Write(this.Features);
			writer.Write(this.RedirectedFrom);
			writer.Write(this.DateUnblocked);
			writer.Write(this.RealCost);
			writer.Write(this.Filter);
			writer.Write(this.IsEconomode);
			writer.Write(this.MovedFlag);
			writer.Write(this.PrintedPages);
			writer.Write(this.QueueStatus);
			writer.Write(this.QueueLoad);
			writer.Write(this.SourceId);
			writer.Write(this.NumCopies);
			writer.Write(this.SpoolFormat);
			writer.Write(this.SpoolerPages);
			writer.Write(this.SpoolerCopies);
			writer.Write(this.SpoolerNup);
			writer.Write(this.InIsColor);
			writer.Write(this.InSheets);
			writer.Write(this.InLogicalPages);
			writer.Write(this.InColorPages);
			writer.Write(this.InIsDuplex);
			writer.Write(this.InNumCopies);
			writer.Write(this.CutPagesColorCount);
			writer.Write(this.TimeSpooling);
			writer.Write(this.TimeWaitParsing);
			writer.Write(this.TimeParsing);
			writer.Write(this.TimeAuthUser);
			writer.Write(this.TimeWaitUser);
			writer.Write(this.TimeWaitQueue);
			writer.Write(this.TimePrinting);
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
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Document", 73);
			writer.WriteField(Documents51Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Documents51Type.AttributesDefinition[1].Name, this.Queue);
			writer.WriteField(Documents51Type.AttributesDefinition[2].Name, this.JobId);
			writer.WriteField(Documents51Type.AttributesDefinition[3].Name, this.JobKey);
			writer.WriteField(Documents51Type.AttributesDefinition[4].Name, this.Title);
			writer.WriteField(Documents51Type.AttributesDefinition[5].Name, this.Domain);
			writer.WriteField(Documents51Type.AttributesDefinition[6].Name, this.User);
			writer.WriteField(Documents51Type.AttributesDefinition[7].Name, this.StationId);
			writer.WriteField(Documents51Type.AttributesDefinition[8].Name, this.IpAddress);
			writer.WriteField(Documents51Type.AttributesDefinition[9].Name, this.Code);
			writer.WriteField(Documents51Type.AttributesDefinition[10].Name, this.DateSpooled);
			writer.WriteField(Documents51Type.AttributesDefinition[11].Name, this.Sheets);
			writer.WriteField(Documents51Type.AttributesDefinition[12].Name, this.Density);
			writer.WriteField(Documents51Type.AttributesDefinition[13].Name, this.Saturation);
			writer.WriteField(Documents51Type.AttributesDefinition[14].Name, this.Media);
			writer.WriteField(Documents51Type.AttributesDefinition[15].Name, this.Surface);
			writer.WriteField(Documents51Type.AttributesDefinition[16].Name, this.Size);
			writer.WriteField(Documents51Type.AttributesDefinition[17].Name, this.DateOperation);
			writer.WriteField(Documents51Type.AttributesDefinition[18].Name, this.Printer);
			writer.WriteField(Documents51Type.AttributesDefinition[19].Name, this.Status);
			writer.WriteField(Documents51Type.AttributesDefinition[20].Name, this.IsPrinted);
			writer.WriteField(Documents51Type.AttributesDefinition[21].Name, this.TransactionId);
			writer.WriteField(Documents51Type.AttributesDefinition[22].Name, this.IsColor);
			writer.WriteField(Documents51Type.AttributesDefinition[23].Name, this.Type);
			writer.WriteField(Documents51Type.AttributesDefinition[24].Name, this.CacheYear);
			writer.WriteField(Documents51Type.AttributesDefinition[25].Name, this.CacheMonth);
			writer.WriteField(Documents51Type.AttributesDefinition[26].Name, this.CacheDay);
			writer.WriteField(Documents51Type.AttributesDefinition[27].Name, this.CacheHour);
			writer.WriteField(Documents51Type.AttributesDefinition[28].Name, this.Price);
			writer.WriteField(Documents51Type.AttributesDefinition[29].Name, this.FullName);
			writer.WriteField(Documents51Type.AttributesDefinition[30].Name, this.GroupId);
			writer.WriteField(Documents51Type.AttributesDefinition[31].Name, this.ServerId);
			writer.WriteField(Documents51Type.AttributesDefinition[32].Name, this.OperatingSystem);
			writer.WriteField(Documents51Type.AttributesDefinition[33].Name, this.JobUid);
			writer.WriteField(Documents51Type.AttributesDefinition[34].Name, this.Destination);
			writer.WriteField(Documents51Type.AttributesDefinition[35].Name, this.ColorPages);
			writer.WriteField(Documents51Type.AttributesDefinition[36].Name, this.LogicalPages);
			writer.WriteField(Documents51Type.AttributesDefinition[37].Name, this.VirtualCost);
			writer.WriteField(Documents51Type.AttributesDefinition[38].Name, this.IsDuplex);
			writer.WriteField(Documents51Type.AttributesDefinition[39].Name, this.IsStapled);
			writer.WriteField(Documents51Type.AttributesDefinition[40].Name, this.IsFolded);
			writer.WriteField(Documents51Type.AttributesDefinition[41].Name, this.PaperType);
			writer.WriteField(Documents51Type.AttributesDefinition[42].Name, this.InputTray);
			writer.WriteField(Documents51Type.AttributesDefinition[43].Name, this.Features);
			writer.WriteField(Documents51Type.AttributesDefinition[44].Name, this.RedirectedFrom);
			writer.WriteField(Documents51Type.AttributesDefinition[45].Name, this.DateUnblocked);
			writer.WriteField(Documents51Type.AttributesDefinition[46].Name, this.RealCost);
			writer.WriteField(Documents51Type.AttributesDefinition[47].Name, this.Filter);
			writer.WriteField(Documents51Type.AttributesDefinition[48].Name, this.IsEconomode);
			writer.WriteField(Documents51Type.AttributesDefinition[49].Name, this.MovedFlag);
			writer.WriteField(Documents51Type.AttributesDefinition[50].Name, this.PrintedPages);
			writer.WriteField(Documents51Type.AttributesDefinition[51].Name, this.QueueStatus);
			writer.WriteField(Documents51Type.AttributesDefinition[52].Name, this.QueueLoad);
			writer.WriteField(Documents51Type.AttributesDefinition[53].Name, this.SourceId);
			writer.WriteField(Documents51Type.AttributesDefinition[54].Name, this.NumCopies);
			writer.WriteField(Documents51Type.AttributesDefinition[55].Name, this.SpoolFormat);
			writer.WriteField(Documents51Type.AttributesDefinition[56].Name, this.SpoolerPages);
			writer.WriteField(Documents51Type.AttributesDefinition[57].Name, this.SpoolerCopies);
			writer.WriteField(Documents51Type.AttributesDefinition[58].Name, this.SpoolerNup);
			writer.WriteField(Documents51Type.AttributesDefinition[59].Name, this.InIsColor);
			writer.WriteField(Documents51Type.AttributesDefinition[60].Name, this.InSheets);
			writer.WriteField(Documents51Type.AttributesDefinition[61].Name, this.InLogicalPages);
			writer.WriteField(Documents51Type.AttributesDefinition[62].Name, this.InColorPages);
			writer.WriteField(Documents51Type.AttributesDefinition[63].Name, this.InIsDuplex);
			writer.WriteField(Documents51Type.AttributesDefinition[64].Name, this.InNumCopies);
			writer.WriteField(Documents51Type.AttributesDefinition[65].Name, this.CutPagesColorCount);
			writer.WriteField(Documents51Type.AttributesDefinition[66].Name, this.TimeSpooling);
			writer.WriteField(Documents51Type.AttributesDefinition[67].Name, this.TimeWaitParsing);
			writer.WriteField(Documents51Type.AttributesDefinition[68].Name, this.TimeParsing);
			writer.WriteField(Documents51Type.AttributesDefinition[69].Name, this.TimeAuthUser);
			writer.WriteField(Documents51Type.AttributesDefinition[70].Name, this.TimeWaitUser);
			writer.WriteField(Documents51Type.AttributesDefinition[71].Name, this.TimeWaitQueue);
			writer.WriteField(Documents51Type.AttributesDefinition[72].Name, this.TimePrinting);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
		
			for (int index = 0; index < 73; index++)
			{
				var fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				
				var attr = Documents51Type.Instance[fieldName];
				if (attr == null) throw new InvalidOperationException($"Unknown field '{fieldName}'");

				switch (attr.Index)
				{
					case 0: this.Id = reader.ReadFieldLong(); break;
					case 1: this.Queue = reader.ReadFieldString(); break;
					case 2: this.JobId = reader.ReadFieldInt(); break;
					case 3: this.JobKey = reader.ReadFieldString(); break;
					case 4: this.Title = reader.ReadFieldString(); break;
					case 5: this.Domain = reader.ReadFieldString(); break;
					case 6: this.User = reader.ReadFieldString(); break;
					case 7: this.StationId = reader.ReadFieldString(); break;
					case 8: this.IpAddress = reader.ReadFieldString(); break;
					case 9: this.Code = reader.ReadFieldString(); break;
					case 10: this.DateSpooled = reader.ReadFieldDateTime(); break;
					case 11: this.Sheets = reader.ReadFieldInt(); break;
					case 12: this.Density = reader.ReadFieldIntNullable(); break;
					case 13: this.Saturation = reader.ReadFieldIntNullable(); break;
					case 14: this.Media = reader.ReadFieldString(); break;
					case 15: this.Surface = reader.ReadFieldLong(); break;
					case 16: this.Size = reader.ReadFieldLongNullable(); break;
					case 17: this.DateOperation = reader.ReadFieldDateTime(); break;
					case 18: this.Printer = reader.ReadFieldString(); break;
					case 19: this.Status = reader.ReadFieldString(); break;
					case 20: this.IsPrinted = reader.ReadFieldBoolean(); break;
					case 21: this.TransactionId = reader.ReadFieldLongNullable(); break;
					case 22: this.IsColor = reader.ReadFieldBoolean(); break;
					case 23: this.Type = reader.ReadFieldString(); break;
					case 24: this.CacheYear = reader.ReadFieldInt(); break;
					case 25: this.CacheMonth = reader.ReadFieldInt(); break;
					case 26: this.CacheDay = reader.ReadFieldInt(); break;
					case 27: this.CacheHour = reader.ReadFieldInt(); break;
					case 28: this.Price = reader.ReadFieldDoubleNullable(); break;
					case 29: this.FullName = reader.ReadFieldString(); break;
					case 30: this.GroupId = reader.ReadFieldString(); break;
					case 31: this.ServerId = reader.ReadFieldString(); break;
					case 32: this.OperatingSystem = reader.ReadFieldString(); break;
					case 33: this.JobUid = reader.ReadFieldString(); break;
					case 34: this.Destination = reader.ReadFieldString(); break;
					case 35: this.ColorPages = reader.ReadFieldInt(); break;
					case 36: this.LogicalPages = reader.ReadFieldInt(); break;
					case 37: this.VirtualCost = reader.ReadFieldDoubleNullable(); break;
					case 38: this.IsDuplex = reader.ReadFieldBoolean(); break;
					case 39: this.IsStapled = reader.ReadFieldBoolean(); break;
					case 40: this.IsFolded = reader.ReadFieldBoolean(); break;
					case 41: this.PaperType = reader.ReadFieldString(); break;
					case 42: this.InputTray = reader.ReadFieldString(); break;
					case 43: this.Features = reader.ReadFieldString(); break;
					case 44: this.RedirectedFrom = reader.ReadFieldString(); break;
					case 45: this.DateUnblocked = reader.ReadFieldDateTimeNullable(); break;
					case 46: this.RealCost = reader.ReadFieldDoubleNullable(); break;
					case 47: this.Filter = reader.ReadFieldString(); break;
					case 48: this.IsEconomode = reader.ReadFieldBoolean(); break;
					case 49: this.MovedFlag = reader.ReadFieldIntNullable(); break;
					case 50: this.PrintedPages = reader.ReadFieldInt(); break;
					case 51: this.QueueStatus = reader.ReadFieldString(); break;
					case 52: this.QueueLoad = reader.ReadFieldIntNullable(); break;
					case 53: this.SourceId = reader.ReadFieldLongNullable(); break;
					case 54: this.NumCopies = reader.ReadFieldInt(); break;
					case 55: this.SpoolFormat = reader.ReadFieldString(); break;
					case 56: this.SpoolerPages = reader.ReadFieldIntNullable(); break;
					case 57: this.SpoolerCopies = reader.ReadFieldIntNullable(); break;
					case 58: this.SpoolerNup = reader.ReadFieldIntNullable(); break;
					case 59: this.InIsColor = reader.ReadFieldBooleanNullable(); break;
					case 60: this.InSheets = reader.ReadFieldIntNullable(); break;
					case 61: this.InLogicalPages = reader.ReadFieldIntNullable(); break;
					case 62: this.InColorPages = reader.ReadFieldIntNullable(); break;
					case 63: this.InIsDuplex = reader.ReadFieldBooleanNullable(); break;
					case 64: this.InNumCopies = reader.ReadFieldIntNullable(); break;
					case 65: this.CutPagesColorCount = reader.ReadFieldIntNullable(); break;
					case 66: this.TimeSpooling = reader.ReadFieldFloatNullable(); break;
					case 67: this.TimeWaitParsing = reader.ReadFieldFloatNullable(); break;
					case 68: this.TimeParsing = reader.ReadFieldFloatNullable(); break;
					case 69: this.TimeAuthUser = reader.ReadFieldFloatNullable(); break;
					case 70: this.TimeWaitUser = reader.ReadFieldFloatNullable(); break;
					case 71: this.TimeWaitQueue = reader.ReadFieldFloatNullable(); break;
					case 72: this.TimePrinting = reader.ReadFieldFloatNullable(); break;
					default: throw new InvalidOperationException($"Unknown field '{attr.Name}'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		/// <summary>Get the Transaction referenced by this Document</summary>
		public Transaction51Entity GetTransaction(EntityRepository repository)
		{
			if (!this.TransactionId.HasValue)
				return null;
			
			var store = repository.GetStore("Transactions") as Transactions51Table;
			if (store == null)
				throw new InvalidOperationException("Could not find corresponding EntityTable for 'Transactions51Table'");
			
			return store.Select(this.TransactionId.Value);
		}
		
		public override string ToString()
		{
			return @"Document:" + this.Id.ToString(CultureInfo.InvariantCulture);
		}
	}
	
	#pragma warning restore 1591
}
