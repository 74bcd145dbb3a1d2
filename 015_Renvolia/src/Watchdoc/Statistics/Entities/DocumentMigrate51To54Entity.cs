#pragma warning disable CS0162

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Renvolia;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Renvolia.ExpertSystem;

namespace Renvolia.Watchdoc.Statistics.Entities
{
	namespace V54
	{

		[Serializable]
		[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
		public sealed class DocumentMigrate51To54Entity : IdentityBasedEntityInfo, IEquatable<DocumentMigrate51To54Entity>, IBinarySerializable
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

			/// <summary>Creates an empty instance of a DocumentMigrate51To54Entity entity with default values</summary>
			public DocumentMigrate51To54Entity()
			{
			}

			/// <summary>Create a copy of a DocumentMigrate51To54Entity entity</summary>
			/// <param name="source">Source item that will be copied</param>
			public DocumentMigrate51To54Entity(DocumentMigrate51To54Entity source)
			{
				Contract.NotNull(source, "source");
				Id = source.Id;
				Queue = source.Queue;
				JobId = source.JobId;
				JobKey = source.JobKey;
				Title = source.Title;
				Domain = source.Domain;
				User = source.User;
				StationId = source.StationId;
				IpAddress = source.IpAddress;
				Code = source.Code;
				DateSpooled = source.DateSpooled;
				Sheets = source.Sheets;
				Density = source.Density;
				Saturation = source.Saturation;
				Media = source.Media;
				Surface = source.Surface;
				Size = source.Size;
				DateOperation = source.DateOperation;
				Printer = source.Printer;
				Status = source.Status;
				IsPrinted = source.IsPrinted;
				TransactionId = source.TransactionId;
				IsColor = source.IsColor;
				Type = source.Type;
				CacheYear = source.CacheYear;
				CacheMonth = source.CacheMonth;
				CacheDay = source.CacheDay;
				CacheHour = source.CacheHour;
				Price = source.Price;
				FullName = source.FullName;
				GroupId = source.GroupId;
				ServerId = source.ServerId;
				OperatingSystem = source.OperatingSystem;
				JobUid = source.JobUid;
				Destination = source.Destination;
				ColorPages = source.ColorPages;
				LogicalPages = source.LogicalPages;
				VirtualCost = source.VirtualCost;
				IsDuplex = source.IsDuplex;
				IsStapled = source.IsStapled;
				IsFolded = source.IsFolded;
				PaperType = source.PaperType;
				InputTray = source.InputTray;
				Features = source.Features;
				RedirectedFrom = source.RedirectedFrom;
				DateUnblocked = source.DateUnblocked;
				RealCost = source.RealCost;
				Filter = source.Filter;
				IsEconomode = source.IsEconomode;
				MovedFlag = source.MovedFlag;
				PrintedPages = source.PrintedPages;
				QueueStatus = source.QueueStatus;
				QueueLoad = source.QueueLoad;
				SourceId = source.SourceId;
				NumCopies = source.NumCopies;
				SpoolFormat = source.SpoolFormat;
				SpoolerPages = source.SpoolerPages;
				SpoolerCopies = source.SpoolerCopies;
				SpoolerNup = source.SpoolerNup;
				InIsColor = source.InIsColor;
				InSheets = source.InSheets;
				InLogicalPages = source.InLogicalPages;
				InColorPages = source.InColorPages;
				InIsDuplex = source.InIsDuplex;
				InNumCopies = source.InNumCopies;
				CutPagesColorCount = source.CutPagesColorCount;
				TimeSpooling = source.TimeSpooling;
				TimeWaitParsing = source.TimeWaitParsing;
				TimeParsing = source.TimeParsing;
				TimeAuthUser = source.TimeAuthUser;
				TimeWaitUser = source.TimeWaitUser;
				TimeWaitQueue = source.TimeWaitQueue;
				TimePrinting = source.TimePrinting;
			}

			public override IEntityType GetEntityType()
			{
				return DocumentMigrate51To54Type.Instance;
			}

			[XmlIgnore]
			public DocumentMigrate51To54Type EntityType
			{
				get { return DocumentMigrate51To54Type.Instance; }
			}

			public override string GetEntityName()
			{
				return "DocumentMigrate51";
			}

			public override int GetFieldsCount()
			{
				return 73;
			}

			public override string GetFieldName(int index)
			{
				if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity DocumentMigrate51");
				return DocumentMigrate51To54Type.AttributesDefinition[index].Name;
			}

			public override Type GetFieldType(int index)
			{
				if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity DocumentMigrate51");
				return DocumentMigrate51To54Type.AttributesDefinition[index].Type;
			}

			public override object GetField(string field)
			{
				return base.GetField(DocumentMigrate51To54Type.Instance.GetAttributeIndex(field));
			}

			public override object GetField(int index)
			{
				if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity DocumentMigrate51");

				switch(index)
				{
					case 0: return Id;
					case 1: return Queue;
					case 2: return JobId;
					case 3: return JobKey;
					case 4: return Title;
					case 5: return Domain;
					case 6: return User;
					case 7: return StationId;
					case 8: return IpAddress;
					case 9: return Code;
					case 10: return DateSpooled;
					case 11: return Sheets;
					case 12: return Density;
					case 13: return Saturation;
					case 14: return Media;
					case 15: return Surface;
					case 16: return Size;
					case 17: return DateOperation;
					case 18: return Printer;
					case 19: return Status;
					case 20: return IsPrinted;
					case 21: return TransactionId;
					case 22: return IsColor;
					case 23: return Type;
					case 24: return CacheYear;
					case 25: return CacheMonth;
					case 26: return CacheDay;
					case 27: return CacheHour;
					case 28: return Price;
					case 29: return FullName;
					case 30: return GroupId;
					case 31: return ServerId;
					case 32: return OperatingSystem;
					case 33: return JobUid;
					case 34: return Destination;
					case 35: return ColorPages;
					case 36: return LogicalPages;
					case 37: return VirtualCost;
					case 38: return IsDuplex;
					case 39: return IsStapled;
					case 40: return IsFolded;
					case 41: return PaperType;
					case 42: return InputTray;
					case 43: return Features;
					case 44: return RedirectedFrom;
					case 45: return DateUnblocked;
					case 46: return RealCost;
					case 47: return Filter;
					case 48: return IsEconomode;
					case 49: return MovedFlag;
					case 50: return PrintedPages;
					case 51: return QueueStatus;
					case 52: return QueueLoad;
					case 53: return SourceId;
					case 54: return NumCopies;
					case 55: return SpoolFormat;
					case 56: return SpoolerPages;
					case 57: return SpoolerCopies;
					case 58: return SpoolerNup;
					case 59: return InIsColor;
					case 60: return InSheets;
					case 61: return InLogicalPages;
					case 62: return InColorPages;
					case 63: return InIsDuplex;
					case 64: return InNumCopies;
					case 65: return CutPagesColorCount;
					case 66: return TimeSpooling;
					case 67: return TimeWaitParsing;
					case 68: return TimeParsing;
					case 69: return TimeAuthUser;
					case 70: return TimeWaitUser;
					case 71: return TimeWaitQueue;
					case 72: return TimePrinting;
					default: throw new InvalidOperationException("Internal error for DocumentMigrate51To54Entity.GetField(" + index + ")");
				}
			}

			public override string GetFieldAsString(int index)
			{
				if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity DocumentMigrate51");

				switch(index)
				{
					case 0: return (Id != -1 ? Id.ToString(CultureInfo.InvariantCulture) : null);
					case 1: return Queue;
					case 2: return XmlEntitySerializer.ToString(JobId);
					case 3: return JobKey;
					case 4: return Title;
					case 5: return Domain;
					case 6: return User;
					case 7: return StationId;
					case 8: return IpAddress;
					case 9: return Code;
					case 10: return XmlEntitySerializer.ToString(DateSpooled);
					case 11: return XmlEntitySerializer.ToString(Sheets);
					case 12: return XmlEntitySerializer.ToString(Density);
					case 13: return XmlEntitySerializer.ToString(Saturation);
					case 14: return Media;
					case 15: return XmlEntitySerializer.ToString(Surface);
					case 16: return XmlEntitySerializer.ToString(Size);
					case 17: return XmlEntitySerializer.ToString(DateOperation);
					case 18: return Printer;
					case 19: return Status;
					case 20: return XmlEntitySerializer.ToString(IsPrinted);
					case 21: return (TransactionId != null && TransactionId.Value != -1 ? TransactionId.Value.ToString(CultureInfo.InvariantCulture) : null);
					case 22: return XmlEntitySerializer.ToString(IsColor);
					case 23: return Type;
					case 24: return XmlEntitySerializer.ToString(CacheYear);
					case 25: return XmlEntitySerializer.ToString(CacheMonth);
					case 26: return XmlEntitySerializer.ToString(CacheDay);
					case 27: return XmlEntitySerializer.ToString(CacheHour);
					case 28: return XmlEntitySerializer.ToString(Price);
					case 29: return FullName;
					case 30: return GroupId;
					case 31: return ServerId;
					case 32: return OperatingSystem;
					case 33: return JobUid;
					case 34: return Destination;
					case 35: return XmlEntitySerializer.ToString(ColorPages);
					case 36: return XmlEntitySerializer.ToString(LogicalPages);
					case 37: return XmlEntitySerializer.ToString(VirtualCost);
					case 38: return XmlEntitySerializer.ToString(IsDuplex);
					case 39: return XmlEntitySerializer.ToString(IsStapled);
					case 40: return XmlEntitySerializer.ToString(IsFolded);
					case 41: return PaperType;
					case 42: return InputTray;
					case 43: return Features;
					case 44: return RedirectedFrom;
					case 45: return XmlEntitySerializer.ToString(DateUnblocked);
					case 46: return XmlEntitySerializer.ToString(RealCost);
					case 47: return Filter;
					case 48: return XmlEntitySerializer.ToString(IsEconomode);
					case 49: return XmlEntitySerializer.ToString(MovedFlag);
					case 50: return XmlEntitySerializer.ToString(PrintedPages);
					case 51: return QueueStatus;
					case 52: return XmlEntitySerializer.ToString(QueueLoad);
					case 53: return (SourceId != null && SourceId.Value != -1 ? SourceId.Value.ToString(CultureInfo.InvariantCulture) : null);
					case 54: return XmlEntitySerializer.ToString(NumCopies);
					case 55: return SpoolFormat;
					case 56: return XmlEntitySerializer.ToString(SpoolerPages);
					case 57: return XmlEntitySerializer.ToString(SpoolerCopies);
					case 58: return XmlEntitySerializer.ToString(SpoolerNup);
					case 59: return XmlEntitySerializer.ToString(InIsColor);
					case 60: return XmlEntitySerializer.ToString(InSheets);
					case 61: return XmlEntitySerializer.ToString(InLogicalPages);
					case 62: return XmlEntitySerializer.ToString(InColorPages);
					case 63: return XmlEntitySerializer.ToString(InIsDuplex);
					case 64: return XmlEntitySerializer.ToString(InNumCopies);
					case 65: return XmlEntitySerializer.ToString(CutPagesColorCount);
					case 66: return XmlEntitySerializer.ToString(TimeSpooling);
					case 67: return XmlEntitySerializer.ToString(TimeWaitParsing);
					case 68: return XmlEntitySerializer.ToString(TimeParsing);
					case 69: return XmlEntitySerializer.ToString(TimeAuthUser);
					case 70: return XmlEntitySerializer.ToString(TimeWaitUser);
					case 71: return XmlEntitySerializer.ToString(TimeWaitQueue);
					case 72: return XmlEntitySerializer.ToString(TimePrinting);
					default: throw new InvalidOperationException("Internal error for DocumentMigrate51To54Entity.GetField(" + index + ")");
				}
			}

			public override void SetField(string field, object value)
			{
				base.SetField(DocumentMigrate51To54Type.Instance.GetAttributeIndex(field), value);
			}

			public override void SetField(int index, object value)
			{
				if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity DocumentMigrate51");

				switch(index)
				{
					case 0:
						this.Id = (value == null ? default(Int64) : (Int64) value);
						break;
					case 1:
						this.Queue = (String) value;
						break;
					case 2:
						this.JobId = (value == null ? default(Int32) : (Int32) value);
						break;
					case 3:
						this.JobKey = (String) value;
						break;
					case 4:
						this.Title = (String) value;
						break;
					case 5:
						this.Domain = (String) value;
						break;
					case 6:
						this.User = (String) value;
						break;
					case 7:
						this.StationId = (String) value;
						break;
					case 8:
						this.IpAddress = (String) value;
						break;
					case 9:
						this.Code = (String) value;
						break;
					case 10:
						this.DateSpooled = (value == null ? default(DateTime) : (DateTime) value);
						break;
					case 11:
						this.Sheets = (value == null ? default(Int32) : (Int32) value);
						break;
					case 12:
						this.Density = (Int32?) value;
						break;
					case 13:
						this.Saturation = (Int32?) value;
						break;
					case 14:
						this.Media = (String) value;
						break;
					case 15:
						this.Surface = (value == null ? default(Int64) : (Int64) value);
						break;
					case 16:
						this.Size = (Int64?) value;
						break;
					case 17:
						this.DateOperation = (value == null ? default(DateTime) : (DateTime) value);
						break;
					case 18:
						this.Printer = (String) value;
						break;
					case 19:
						this.Status = (String) value;
						break;
					case 20:
						this.IsPrinted = value != null && (Boolean) value;
						break;
					case 21:
						this.TransactionId = (Int64?) value;
						break;
					case 22:
						this.IsColor = value != null && (Boolean) value;
						break;
					case 23:
						this.Type = (String) value;
						break;
					case 24:
						this.CacheYear = (value == null ? default(Int32) : (Int32) value);
						break;
					case 25:
						this.CacheMonth = (value == null ? default(Int32) : (Int32) value);
						break;
					case 26:
						this.CacheDay = (value == null ? default(Int32) : (Int32) value);
						break;
					case 27:
						this.CacheHour = (value == null ? default(Int32) : (Int32) value);
						break;
					case 28:
						this.Price = (Double?) value;
						break;
					case 29:
						this.FullName = (String) value;
						break;
					case 30:
						this.GroupId = (String) value;
						break;
					case 31:
						this.ServerId = (String) value;
						break;
					case 32:
						this.OperatingSystem = (String) value;
						break;
					case 33:
						this.JobUid = (String) value;
						break;
					case 34:
						this.Destination = (String) value;
						break;
					case 35:
						this.ColorPages = (value == null ? default(Int32) : (Int32) value);
						break;
					case 36:
						this.LogicalPages = (value == null ? default(Int32) : (Int32) value);
						break;
					case 37:
						this.VirtualCost = (Double?) value;
						break;
					case 38:
						this.IsDuplex = value != null && (Boolean) value;
						break;
					case 39:
						this.IsStapled = value != null && (Boolean) value;
						break;
					case 40:
						this.IsFolded = value != null && (Boolean) value;
						break;
					case 41:
						this.PaperType = (String) value;
						break;
					case 42:
						this.InputTray = (String) value;
						break;
					case 43:
						this.Features = (String) value;
						break;
					case 44:
						this.RedirectedFrom = (String) value;
						break;
					case 45:
						this.DateUnblocked = (DateTime?) value;
						break;
					case 46:
						this.RealCost = (Double?) value;
						break;
					case 47:
						this.Filter = (String) value;
						break;
					case 48:
						this.IsEconomode = value != null && (Boolean) value;
						break;
					case 49:
						this.MovedFlag = (Int32?) value;
						break;
					case 50:
						this.PrintedPages = (value == null ? default(Int32) : (Int32) value);
						break;
					case 51:
						this.QueueStatus = (String) value;
						break;
					case 52:
						this.QueueLoad = (Int32?) value;
						break;
					case 53:
						this.SourceId = (Int64?) value;
						break;
					case 54:
						this.NumCopies = (value == null ? default(Int32) : (Int32) value);
						break;
					case 55:
						this.SpoolFormat = (String) value;
						break;
					case 56:
						this.SpoolerPages = (Int32?) value;
						break;
					case 57:
						this.SpoolerCopies = (Int32?) value;
						break;
					case 58:
						this.SpoolerNup = (Int32?) value;
						break;
					case 59:
						this.InIsColor = (Boolean?) value;
						break;
					case 60:
						this.InSheets = (Int32?) value;
						break;
					case 61:
						this.InLogicalPages = (Int32?) value;
						break;
					case 62:
						this.InColorPages = (Int32?) value;
						break;
					case 63:
						this.InIsDuplex = (Boolean?) value;
						break;
					case 64:
						this.InNumCopies = (Int32?) value;
						break;
					case 65:
						this.CutPagesColorCount = (Int32?) value;
						break;
					case 66:
						this.TimeSpooling = (float?) value;
						break;
					case 67:
						this.TimeWaitParsing = (float?) value;
						break;
					case 68:
						this.TimeParsing = (float?) value;
						break;
					case 69:
						this.TimeAuthUser = (float?) value;
						break;
					case 70:
						this.TimeWaitUser = (float?) value;
						break;
					case 71:
						this.TimeWaitQueue = (float?) value;
						break;
					case 72:
						this.TimePrinting = (float?) value;
						break;
					default: throw new InvalidOperationException("Internal error for DocumentMigrate51To54Entity.GetField(" + index + ")");
				}
			}

			public override void SetFieldFromString(int index, string value)
			{
				if (index < 0 || index >= 73) throw new ArgumentOutOfRangeException("index", index, "There is only 73 fields in entity DocumentMigrate51");
				if (value == null)
				{
					SetField(index, null);
					return;
				}

				switch(index)
				{
					case 0:
						this.Id = XmlEntitySerializer.ToLong(value);
						break;
					case 1:
						this.Queue = value;
						break;
					case 2:
						this.JobId = XmlEntitySerializer.ToInt(value);
						break;
					case 3:
						this.JobKey = value;
						break;
					case 4:
						this.Title = value;
						break;
					case 5:
						this.Domain = value;
						break;
					case 6:
						this.User = value;
						break;
					case 7:
						this.StationId = value;
						break;
					case 8:
						this.IpAddress = value;
						break;
					case 9:
						this.Code = value;
						break;
					case 10:
						this.DateSpooled = XmlEntitySerializer.ToDateTime(value);
						break;
					case 11:
						this.Sheets = XmlEntitySerializer.ToInt(value);
						break;
					case 12:
						this.Density = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 13:
						this.Saturation = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 14:
						this.Media = value;
						break;
					case 15:
						this.Surface = XmlEntitySerializer.ToLong(value);
						break;
					case 16:
						this.Size = XmlEntitySerializer.ToLongNullable(value);
						break;
					case 17:
						this.DateOperation = XmlEntitySerializer.ToDateTime(value);
						break;
					case 18:
						this.Printer = value;
						break;
					case 19:
						this.Status = value;
						break;
					case 20:
						this.IsPrinted = XmlEntitySerializer.ToBool(value);
						break;
					case 21:
						this.TransactionId = XmlEntitySerializer.ToLongNullable(value);
						break;
					case 22:
						this.IsColor = XmlEntitySerializer.ToBool(value);
						break;
					case 23:
						this.Type = value;
						break;
					case 24:
						this.CacheYear = XmlEntitySerializer.ToInt(value);
						break;
					case 25:
						this.CacheMonth = XmlEntitySerializer.ToInt(value);
						break;
					case 26:
						this.CacheDay = XmlEntitySerializer.ToInt(value);
						break;
					case 27:
						this.CacheHour = XmlEntitySerializer.ToInt(value);
						break;
					case 28:
						this.Price = XmlEntitySerializer.ToDoubleNullable(value);
						break;
					case 29:
						this.FullName = value;
						break;
					case 30:
						this.GroupId = value;
						break;
					case 31:
						this.ServerId = value;
						break;
					case 32:
						this.OperatingSystem = value;
						break;
					case 33:
						this.JobUid = value;
						break;
					case 34:
						this.Destination = value;
						break;
					case 35:
						this.ColorPages = XmlEntitySerializer.ToInt(value);
						break;
					case 36:
						this.LogicalPages = XmlEntitySerializer.ToInt(value);
						break;
					case 37:
						this.VirtualCost = XmlEntitySerializer.ToDoubleNullable(value);
						break;
					case 38:
						this.IsDuplex = XmlEntitySerializer.ToBool(value);
						break;
					case 39:
						this.IsStapled = XmlEntitySerializer.ToBool(value);
						break;
					case 40:
						this.IsFolded = XmlEntitySerializer.ToBool(value);
						break;
					case 41:
						this.PaperType = value;
						break;
					case 42:
						this.InputTray = value;
						break;
					case 43:
						this.Features = value;
						break;
					case 44:
						this.RedirectedFrom = value;
						break;
					case 45:
						this.DateUnblocked = XmlEntitySerializer.ToDateTimeNullable(value);
						break;
					case 46:
						this.RealCost = XmlEntitySerializer.ToDoubleNullable(value);
						break;
					case 47:
						this.Filter = value;
						break;
					case 48:
						this.IsEconomode = XmlEntitySerializer.ToBool(value);
						break;
					case 49:
						this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 50:
						this.PrintedPages = XmlEntitySerializer.ToInt(value);
						break;
					case 51:
						this.QueueStatus = value;
						break;
					case 52:
						this.QueueLoad = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 53:
						this.SourceId = XmlEntitySerializer.ToLongNullable(value);
						break;
					case 54:
						this.NumCopies = XmlEntitySerializer.ToInt(value);
						break;
					case 55:
						this.SpoolFormat = value;
						break;
					case 56:
						this.SpoolerPages = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 57:
						this.SpoolerCopies = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 58:
						this.SpoolerNup = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 59:
						this.InIsColor = XmlEntitySerializer.ToBoolNullable(value);
						break;
					case 60:
						this.InSheets = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 61:
						this.InLogicalPages = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 62:
						this.InColorPages = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 63:
						this.InIsDuplex = XmlEntitySerializer.ToBoolNullable(value);
						break;
					case 64:
						this.InNumCopies = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 65:
						this.CutPagesColorCount = XmlEntitySerializer.ToIntNullable(value);
						break;
					case 66:
						this.TimeSpooling = XmlEntitySerializer.ToFloatNullable(value);
						break;
					case 67:
						this.TimeWaitParsing = XmlEntitySerializer.ToFloatNullable(value);
						break;
					case 68:
						this.TimeParsing = XmlEntitySerializer.ToFloatNullable(value);
						break;
					case 69:
						this.TimeAuthUser = XmlEntitySerializer.ToFloatNullable(value);
						break;
					case 70:
						this.TimeWaitUser = XmlEntitySerializer.ToFloatNullable(value);
						break;
					case 71:
						this.TimeWaitQueue = XmlEntitySerializer.ToFloatNullable(value);
						break;
					case 72:
						this.TimePrinting = XmlEntitySerializer.ToFloatNullable(value);
						break;
					default: throw new InvalidOperationException("Internal error for DocumentMigrate51To54Entity.SetFieldFromString(" + index + ")");
				}
			}

			public override IEntityInfo Copy()
			{
				return new DocumentMigrate51To54Entity(this);
			}

			public DocumentMigrate51To54Entity Duplicate()
			{
				return new DocumentMigrate51To54Entity(this);
			}

			protected override bool CheckNotNullConstraints(out int fieldIndex)
			{
				if (Id < 0) { fieldIndex = 0; return false; }
				if (Queue == null) { fieldIndex = 1; return false; }
				if (JobKey == null) { fieldIndex = 3; return false; }
				if (Domain == null) { fieldIndex = 5; return false; }
				if (User == null) { fieldIndex = 6; return false; }
				if (DateSpooled == DateTime.MinValue) { fieldIndex = 10; return false; }
				if (Media == null) { fieldIndex = 14; return false; }
				if (DateOperation == DateTime.MinValue) { fieldIndex = 17; return false; }
				if (Printer == null) { fieldIndex = 18; return false; }
				if (Status == null) { fieldIndex = 19; return false; }
				if (Type == null) { fieldIndex = 23; return false; }
				if (GroupId == null) { fieldIndex = 30; return false; }
				if (ServerId == null) { fieldIndex = 31; return false; }
				if (PaperType == null) { fieldIndex = 41; return false; }
				fieldIndex = -1;
				return true;
			}

			public bool Equals(DocumentMigrate51To54Entity other)
			{
				if (!object.ReferenceEquals(other, this))
				{
					if ((object)other == null ||
						Id != other.Id ||
						Queue != other.Queue ||
						JobId != other.JobId ||
						JobKey != other.JobKey ||
						Title != other.Title ||
						Domain != other.Domain ||
						User != other.User ||
						StationId != other.StationId ||
						IpAddress != other.IpAddress ||
						Code != other.Code ||
						DateSpooled != other.DateSpooled ||
						Sheets != other.Sheets ||
						Density != other.Density ||
						Saturation != other.Saturation ||
						Media != other.Media ||
						Surface != other.Surface ||
						Size != other.Size ||
						DateOperation != other.DateOperation ||
						Printer != other.Printer ||
						Status != other.Status ||
						IsPrinted != other.IsPrinted ||
						TransactionId != other.TransactionId ||
						IsColor != other.IsColor ||
						Type != other.Type ||
						CacheYear != other.CacheYear ||
						CacheMonth != other.CacheMonth ||
						CacheDay != other.CacheDay ||
						CacheHour != other.CacheHour ||
						Price != other.Price ||
						FullName != other.FullName ||
						GroupId != other.GroupId ||
						ServerId != other.ServerId ||
						OperatingSystem != other.OperatingSystem ||
						JobUid != other.JobUid ||
						Destination != other.Destination ||
						ColorPages != other.ColorPages ||
						LogicalPages != other.LogicalPages ||
						VirtualCost != other.VirtualCost ||
						IsDuplex != other.IsDuplex ||
						IsStapled != other.IsStapled ||
						IsFolded != other.IsFolded ||
						PaperType != other.PaperType ||
						InputTray != other.InputTray ||
						Features != other.Features ||
						RedirectedFrom != other.RedirectedFrom ||
						DateUnblocked != other.DateUnblocked ||
						RealCost != other.RealCost ||
						Filter != other.Filter ||
						IsEconomode != other.IsEconomode ||
						MovedFlag != other.MovedFlag ||
						PrintedPages != other.PrintedPages ||
						QueueStatus != other.QueueStatus ||
						QueueLoad != other.QueueLoad ||
						SourceId != other.SourceId ||
						NumCopies != other.NumCopies ||
						SpoolFormat != other.SpoolFormat ||
						SpoolerPages != other.SpoolerPages ||
						SpoolerCopies != other.SpoolerCopies ||
						SpoolerNup != other.SpoolerNup ||
						InIsColor != other.InIsColor ||
						InSheets != other.InSheets ||
						InLogicalPages != other.InLogicalPages ||
						InColorPages != other.InColorPages ||
						InIsDuplex != other.InIsDuplex ||
						InNumCopies != other.InNumCopies ||
						CutPagesColorCount != other.CutPagesColorCount ||
						TimeSpooling != other.TimeSpooling ||
						TimeWaitParsing != other.TimeWaitParsing ||
						TimeParsing != other.TimeParsing ||
						TimeAuthUser != other.TimeAuthUser ||
						TimeWaitUser != other.TimeWaitUser ||
						TimeWaitQueue != other.TimeWaitQueue ||
						TimePrinting != other.TimePrinting)
						return false;
				}
				return true;
			}

			public override bool Equals(IEntityInfo info)
			{
				if (object.ReferenceEquals(info, this)) return true;
				return Equals(info as DocumentMigrate51To54Entity);
			}

			public override bool Equals(object obj)
			{
				if (obj == this) return true;
				return Equals(obj as DocumentMigrate51To54Entity);
			}

			public static bool operator == (DocumentMigrate51To54Entity a, DocumentMigrate51To54Entity b)
			{
				return (object)a != null ? a.Equals(b) : (object)b == null;
			}

			public static bool operator != (DocumentMigrate51To54Entity a, DocumentMigrate51To54Entity b)
			{
				return (object)a != null ? !a.Equals(b) : (object)b != null;
			}

			void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
			{
				Contract.NotNull(writer, "writer");
				switch(mode)
				{
					case BinarySerializationMode.Compact					:
					{ 
						SerializeToCompactBinary(writer);
						break;
					}
					default:
					{
						SerializeToFullBinary(writer);
						break;
					}
				}
			}

			void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
			{
				Contract.NotNull(reader, "reader");
				var mode = reader.OpenEntity("DocumentMigrate51", 73);
				switch(mode)
				{
					case BinarySerializationMode.Compact					:
					{ 
						DeserializeFromCompactBinary(reader);
						break;
					}
					default:
					{
						DeserializeFromFullBinary(reader);
						break;
					}
				}
			}

			private void SerializeToCompactBinary(BinarySerializationWriter writer)
			{
				writer.BeginEntity(73);
				writer.Write(Id); //0
				writer.Write(Queue); //1
				writer.Write(JobId); //2
				writer.Write(JobKey); //3
				writer.Write(Title); //4
				writer.Write(Domain); //5
				writer.Write(User); //6
				writer.Write(StationId); //7
				writer.Write(IpAddress); //8
				writer.Write(Code); //9
				writer.Write(DateSpooled); //10
				writer.Write(Sheets); //11
				writer.Write(Density); //12
				writer.Write(Saturation); //13
				writer.Write(Media); //14
				writer.Write(Surface); //15
				writer.Write(Size); //16
				writer.Write(DateOperation); //17
				writer.Write(Printer); //18
				writer.Write(Status); //19
				writer.Write(IsPrinted); //20
				writer.Write(TransactionId); //21
				writer.Write(IsColor); //22
				writer.Write(Type); //23
				writer.Write(CacheYear); //24
				writer.Write(CacheMonth); //25
				writer.Write(CacheDay); //26
				writer.Write(CacheHour); //27
				writer.Write(Price); //28
				writer.Write(FullName); //29
				writer.Write(GroupId); //30
				writer.Write(ServerId); //31
				writer.Write(OperatingSystem); //32
				writer.Write(JobUid); //33
				writer.Write(Destination); //34
				writer.Write(ColorPages); //35
				writer.Write(LogicalPages); //36
				writer.Write(VirtualCost); //37
				writer.Write(IsDuplex); //38
				writer.Write(IsStapled); //39
				writer.Write(IsFolded); //40
				writer.Write(PaperType); //41
				writer.Write(InputTray); //42
				writer.Write(Features); //43
				writer.Write(RedirectedFrom); //44
				writer.Write(DateUnblocked); //45
				writer.Write(RealCost); //46
				writer.Write(Filter); //47
				writer.Write(IsEconomode); //48
				writer.Write(MovedFlag); //49
				writer.Write(PrintedPages); //50
				writer.Write(QueueStatus); //51
				writer.Write(QueueLoad); //52
				writer.Write(SourceId); //53
				writer.Write(NumCopies); //54
				writer.Write(SpoolFormat); //55
				writer.Write(SpoolerPages); //56
				writer.Write(SpoolerCopies); //57
				writer.Write(SpoolerNup); //58
				writer.Write(InIsColor); //59
				writer.Write(InSheets); //60
				writer.Write(InLogicalPages); //61
				writer.Write(InColorPages); //62
				writer.Write(InIsDuplex); //63
				writer.Write(InNumCopies); //64
				writer.Write(CutPagesColorCount); //65
				writer.Write(TimeSpooling); //66
				writer.Write(TimeWaitParsing); //67
				writer.Write(TimeParsing); //68
				writer.Write(TimeAuthUser); //69
				writer.Write(TimeWaitUser); //70
				writer.Write(TimeWaitQueue); //71
				writer.Write(TimePrinting); //72
				writer.EndEntity();
			}

			private void DeserializeFromCompactBinary(BinarySerializationReader reader)
			{
				Id = reader.ReadFieldLong(); //0
				Queue = reader.ReadFieldString(); //1
				JobId = reader.ReadFieldInt(); //2
				JobKey = reader.ReadFieldString(); //3
				Title = reader.ReadFieldString(); //4
				Domain = reader.ReadFieldString(); //5
				User = reader.ReadFieldString(); //6
				StationId = reader.ReadFieldString(); //7
				IpAddress = reader.ReadFieldString(); //8
				Code = reader.ReadFieldString(); //9
				DateSpooled = reader.ReadFieldDateTime(); //10
				Sheets = reader.ReadFieldInt(); //11
				Density = reader.ReadFieldIntNullable(); //12
				Saturation = reader.ReadFieldIntNullable(); //13
				Media = reader.ReadFieldString(); //14
				Surface = reader.ReadFieldLong(); //15
				Size = reader.ReadFieldLongNullable(); //16
				DateOperation = reader.ReadFieldDateTime(); //17
				Printer = reader.ReadFieldString(); //18
				Status = reader.ReadFieldString(); //19
				IsPrinted = reader.ReadFieldBoolean(); //20
				TransactionId = reader.ReadFieldLongNullable(); //21
				IsColor = reader.ReadFieldBoolean(); //22
				Type = reader.ReadFieldString(); //23
				CacheYear = reader.ReadFieldInt(); //24
				CacheMonth = reader.ReadFieldInt(); //25
				CacheDay = reader.ReadFieldInt(); //26
				CacheHour = reader.ReadFieldInt(); //27
				Price = reader.ReadFieldDoubleNullable(); //28
				FullName = reader.ReadFieldString(); //29
				GroupId = reader.ReadFieldString(); //30
				ServerId = reader.ReadFieldString(); //31
				OperatingSystem = reader.ReadFieldString(); //32
				JobUid = reader.ReadFieldString(); //33
				Destination = reader.ReadFieldString(); //34
				ColorPages = reader.ReadFieldInt(); //35
				LogicalPages = reader.ReadFieldInt(); //36
				VirtualCost = reader.ReadFieldDoubleNullable(); //37
				IsDuplex = reader.ReadFieldBoolean(); //38
				IsStapled = reader.ReadFieldBoolean(); //39
				IsFolded = reader.ReadFieldBoolean(); //40
				PaperType = reader.ReadFieldString(); //41
				InputTray = reader.ReadFieldString(); //42
				Features = reader.ReadFieldString(); //43
				RedirectedFrom = reader.ReadFieldString(); //44
				DateUnblocked = reader.ReadFieldDateTimeNullable(); //45
				RealCost = reader.ReadFieldDoubleNullable(); //46
				Filter = reader.ReadFieldString(); //47
				IsEconomode = reader.ReadFieldBoolean(); //48
				MovedFlag = reader.ReadFieldIntNullable(); //49
				PrintedPages = reader.ReadFieldInt(); //50
				QueueStatus = reader.ReadFieldString(); //51
				QueueLoad = reader.ReadFieldIntNullable(); //52
				SourceId = reader.ReadFieldLongNullable(); //53
				NumCopies = reader.ReadFieldInt(); //54
				SpoolFormat = reader.ReadFieldString(); //55
				SpoolerPages = reader.ReadFieldIntNullable(); //56
				SpoolerCopies = reader.ReadFieldIntNullable(); //57
				SpoolerNup = reader.ReadFieldIntNullable(); //58
				InIsColor = reader.ReadFieldBooleanNullable(); //59
				InSheets = reader.ReadFieldIntNullable(); //60
				InLogicalPages = reader.ReadFieldIntNullable(); //61
				InColorPages = reader.ReadFieldIntNullable(); //62
				InIsDuplex = reader.ReadFieldBooleanNullable(); //63
				InNumCopies = reader.ReadFieldIntNullable(); //64
				CutPagesColorCount = reader.ReadFieldIntNullable(); //65
				TimeSpooling = reader.ReadFieldFloatNullable(); //66
				TimeWaitParsing = reader.ReadFieldFloatNullable(); //67
				TimeParsing = reader.ReadFieldFloatNullable(); //68
				TimeAuthUser = reader.ReadFieldFloatNullable(); //69
				TimeWaitUser = reader.ReadFieldFloatNullable(); //70
				TimeWaitQueue = reader.ReadFieldFloatNullable(); //71
				TimePrinting = reader.ReadFieldFloatNullable(); //72
				reader.CloseEntity();
			}

			private void SerializeToFullBinary(BinarySerializationWriter writer)
			{
				writer.BeginEntity("DocumentMigrate51", 73);
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[0].Name, Id); //0
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[1].Name, Queue); //1
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[2].Name, JobId); //2
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[3].Name, JobKey); //3
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[4].Name, Title); //4
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[5].Name, Domain); //5
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[6].Name, User); //6
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[7].Name, StationId); //7
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[8].Name, IpAddress); //8
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[9].Name, Code); //9
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[10].Name, DateSpooled); //10
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[11].Name, Sheets); //11
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[12].Name, Density); //12
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[13].Name, Saturation); //13
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[14].Name, Media); //14
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[15].Name, Surface); //15
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[16].Name, Size); //16
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[17].Name, DateOperation); //17
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[18].Name, Printer); //18
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[19].Name, Status); //19
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[20].Name, IsPrinted); //20
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[21].Name, TransactionId); //21
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[22].Name, IsColor); //22
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[23].Name, Type); //23
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[24].Name, CacheYear); //24
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[25].Name, CacheMonth); //25
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[26].Name, CacheDay); //26
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[27].Name, CacheHour); //27
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[28].Name, Price); //28
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[29].Name, FullName); //29
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[30].Name, GroupId); //30
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[31].Name, ServerId); //31
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[32].Name, OperatingSystem); //32
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[33].Name, JobUid); //33
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[34].Name, Destination); //34
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[35].Name, ColorPages); //35
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[36].Name, LogicalPages); //36
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[37].Name, VirtualCost); //37
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[38].Name, IsDuplex); //38
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[39].Name, IsStapled); //39
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[40].Name, IsFolded); //40
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[41].Name, PaperType); //41
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[42].Name, InputTray); //42
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[43].Name, Features); //43
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[44].Name, RedirectedFrom); //44
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[45].Name, DateUnblocked); //45
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[46].Name, RealCost); //46
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[47].Name, Filter); //47
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[48].Name, IsEconomode); //48
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[49].Name, MovedFlag); //49
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[50].Name, PrintedPages); //50
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[51].Name, QueueStatus); //51
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[52].Name, QueueLoad); //52
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[53].Name, SourceId); //53
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[54].Name, NumCopies); //54
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[55].Name, SpoolFormat); //55
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[56].Name, SpoolerPages); //56
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[57].Name, SpoolerCopies); //57
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[58].Name, SpoolerNup); //58
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[59].Name, InIsColor); //59
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[60].Name, InSheets); //60
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[61].Name, InLogicalPages); //61
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[62].Name, InColorPages); //62
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[63].Name, InIsDuplex); //63
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[64].Name, InNumCopies); //64
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[65].Name, CutPagesColorCount); //65
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[66].Name, TimeSpooling); //66
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[67].Name, TimeWaitParsing); //67
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[68].Name, TimeParsing); //68
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[69].Name, TimeAuthUser); //69
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[70].Name, TimeWaitUser); //70
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[71].Name, TimeWaitQueue); //71
				writer.WriteField(DocumentMigrate51To54Type.AttributesDefinition[72].Name, TimePrinting); //72
				writer.EndEntity();
			}

			private void DeserializeFromFullBinary(BinarySerializationReader reader)
			{ 
				for (int fieldCounter = 0; fieldCounter < 73; fieldCounter++)
				{
					var fieldName = reader.ReadNextFieldName();
					if (fieldName == null) return;
					var fieldInfo = DocumentMigrate51To54Type.Instance[fieldName];
					if (fieldInfo == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");
					switch(fieldInfo.Index)
					{
						case 0:
							Id = reader.ReadFieldLong();
							break;
						case 1:
							Queue = reader.ReadFieldString();
							break;
						case 2:
							JobId = reader.ReadFieldInt();
							break;
						case 3:
							JobKey = reader.ReadFieldString();
							break;
						case 4:
							Title = reader.ReadFieldString();
							break;
						case 5:
							Domain = reader.ReadFieldString();
							break;
						case 6:
							User = reader.ReadFieldString();
							break;
						case 7:
							StationId = reader.ReadFieldString();
							break;
						case 8:
							IpAddress = reader.ReadFieldString();
							break;
						case 9:
							Code = reader.ReadFieldString();
							break;
						case 10:
							DateSpooled = reader.ReadFieldDateTime();
							break;
						case 11:
							Sheets = reader.ReadFieldInt();
							break;
						case 12:
							Density = reader.ReadFieldIntNullable();
							break;
						case 13:
							Saturation = reader.ReadFieldIntNullable();
							break;
						case 14:
							Media = reader.ReadFieldString();
							break;
						case 15:
							Surface = reader.ReadFieldLong();
							break;
						case 16:
							Size = reader.ReadFieldLongNullable();
							break;
						case 17:
							DateOperation = reader.ReadFieldDateTime();
							break;
						case 18:
							Printer = reader.ReadFieldString();
							break;
						case 19:
							Status = reader.ReadFieldString();
							break;
						case 20:
							IsPrinted = reader.ReadFieldBoolean();
							break;
						case 21:
							TransactionId = reader.ReadFieldLongNullable();
							break;
						case 22:
							IsColor = reader.ReadFieldBoolean();
							break;
						case 23:
							Type = reader.ReadFieldString();
							break;
						case 24:
							CacheYear = reader.ReadFieldInt();
							break;
						case 25:
							CacheMonth = reader.ReadFieldInt();
							break;
						case 26:
							CacheDay = reader.ReadFieldInt();
							break;
						case 27:
							CacheHour = reader.ReadFieldInt();
							break;
						case 28:
							Price = reader.ReadFieldDoubleNullable();
							break;
						case 29:
							FullName = reader.ReadFieldString();
							break;
						case 30:
							GroupId = reader.ReadFieldString();
							break;
						case 31:
							ServerId = reader.ReadFieldString();
							break;
						case 32:
							OperatingSystem = reader.ReadFieldString();
							break;
						case 33:
							JobUid = reader.ReadFieldString();
							break;
						case 34:
							Destination = reader.ReadFieldString();
							break;
						case 35:
							ColorPages = reader.ReadFieldInt();
							break;
						case 36:
							LogicalPages = reader.ReadFieldInt();
							break;
						case 37:
							VirtualCost = reader.ReadFieldDoubleNullable();
							break;
						case 38:
							IsDuplex = reader.ReadFieldBoolean();
							break;
						case 39:
							IsStapled = reader.ReadFieldBoolean();
							break;
						case 40:
							IsFolded = reader.ReadFieldBoolean();
							break;
						case 41:
							PaperType = reader.ReadFieldString();
							break;
						case 42:
							InputTray = reader.ReadFieldString();
							break;
						case 43:
							Features = reader.ReadFieldString();
							break;
						case 44:
							RedirectedFrom = reader.ReadFieldString();
							break;
						case 45:
							DateUnblocked = reader.ReadFieldDateTimeNullable();
							break;
						case 46:
							RealCost = reader.ReadFieldDoubleNullable();
							break;
						case 47:
							Filter = reader.ReadFieldString();
							break;
						case 48:
							IsEconomode = reader.ReadFieldBoolean();
							break;
						case 49:
							MovedFlag = reader.ReadFieldIntNullable();
							break;
						case 50:
							PrintedPages = reader.ReadFieldInt();
							break;
						case 51:
							QueueStatus = reader.ReadFieldString();
							break;
						case 52:
							QueueLoad = reader.ReadFieldIntNullable();
							break;
						case 53:
							SourceId = reader.ReadFieldLongNullable();
							break;
						case 54:
							NumCopies = reader.ReadFieldInt();
							break;
						case 55:
							SpoolFormat = reader.ReadFieldString();
							break;
						case 56:
							SpoolerPages = reader.ReadFieldIntNullable();
							break;
						case 57:
							SpoolerCopies = reader.ReadFieldIntNullable();
							break;
						case 58:
							SpoolerNup = reader.ReadFieldIntNullable();
							break;
						case 59:
							InIsColor = reader.ReadFieldBooleanNullable();
							break;
						case 60:
							InSheets = reader.ReadFieldIntNullable();
							break;
						case 61:
							InLogicalPages = reader.ReadFieldIntNullable();
							break;
						case 62:
							InColorPages = reader.ReadFieldIntNullable();
							break;
						case 63:
							InIsDuplex = reader.ReadFieldBooleanNullable();
							break;
						case 64:
							InNumCopies = reader.ReadFieldIntNullable();
							break;
						case 65:
							CutPagesColorCount = reader.ReadFieldIntNullable();
							break;
						case 66:
							TimeSpooling = reader.ReadFieldFloatNullable();
							break;
						case 67:
							TimeWaitParsing = reader.ReadFieldFloatNullable();
							break;
						case 68:
							TimeParsing = reader.ReadFieldFloatNullable();
							break;
						case 69:
							TimeAuthUser = reader.ReadFieldFloatNullable();
							break;
						case 70:
							TimeWaitUser = reader.ReadFieldFloatNullable();
							break;
						case 71:
							TimeWaitQueue = reader.ReadFieldFloatNullable();
							break;
						case 72:
							TimePrinting = reader.ReadFieldFloatNullable();
							break;
						default: throw new InvalidOperationException("Unknown field '" + fieldInfo.Name + "'");
					}
				}
				reader.CloseEntity();
			}

			public override string ToString()
			{
				return "DocumentMigrate51:" + Id.ToString(CultureInfo.InvariantCulture);
			}
		}
	}
}
