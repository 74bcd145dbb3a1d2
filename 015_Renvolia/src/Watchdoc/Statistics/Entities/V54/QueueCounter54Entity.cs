namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	#region Using Directives

	using System;
	using System.CodeDom.Compiler;
	using System.Globalization;
	using System.Xml.Serialization;
	using Renvolia;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Xml;

	#endregion

	/// <summary>Type safe descriptor for the QueueCounterEntity class</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class QueueCounter54Entity : TrackableEntityInfo, IEquatable<QueueCounter54Entity>, IBinarySerializable
	{
		#region Instance Variables

		public DateTime Date;
		public int Timeslot;
		public int Level;
		public string ServerId;
		public string QueueId;
		public string GroupId;
		public bool HasSnmp;
		public int? Uptime;
		public Int64? NetworkInbound;
		public Int64? NetworkOutbound;
		public float? PingTime;
		public int? PacketLoss;
		public Int64? StorageFreeDisk;
		public int? JobsQueued;
		public int? PagesQueued;
		public int? SheetsTotal;
		public int? SheetsBlack;
		public int? SheetsColor;
		public int? SheetsDuplex;
		public int? SheetsA4;
		public int? SheetsA3;
		public int? SheetsPrint;
		public int? SheetsCopy;
		public int? SheetsScan;
		public int? SheetsFax;
		public int? SheetsBlackPrint;
		public int? SheetsColorPrint;
		public int? SheetsBlackCopy;
		public int? SheetsColorCopy;
		public int? SheetsSession;
		public int? StatusUnreachable;
		public int? StatusError;
		public int? StatusOffline;
		public int? StatusPaused;
		public int? StatusPowerSave;
		public int? StatusReady;
		public int? StatusWarmingUp;
		public int? StatusProcessing;
		public int? LevelTonerBlack;
		public int? LevelTonerCyan;
		public int? LevelTonerMagenta;
		public int? LevelTonerYellow;
		public int? LevelDrumBlack;
		public int? LevelDrumCyan;
		public int? LevelDrumMagenta;
		public int? LevelDrumYellow;
		public int? LevelFuser;
		public int? LevelTransfer;
		public int? LevelWaste;
		public int? LevelStaples;
		public int? LevelInputTray1;
		public int? LevelInputTray2;
		public int? LevelInputTray3;
		public int? LevelInputTray4;
		public int? LevelInputManual;
		public int? LevelInputOther;
		public int? LevelOutputBin1;
		public int? LevelOutputBin2;
		public int? LevelOutputOther;
		public int? CoverageAverage;
		public int? CoverageBlack;
		public int? CoverageCyan;
		public int? CoverageMagenta;
		public int? CoverageYellow;
		public int? MovedFlag;
		public string IPAddress;
		public int? SheetsColorLow;
		public int? SheetsColorMedium;
		public int? SheetsColorHigh;
		public int? SheetsExtra1;
		public int? SheetsExtra2;

		#endregion

		#region Constructors...

		public QueueCounter54Entity()
		{
		}

		public QueueCounter54Entity(QueueCounter54Entity source)
		{
			Contract.NotNull(source, nameof(source));

			this.Date = source.Date;
			this.Timeslot = source.Timeslot;
			this.Level = source.Level;
			this.ServerId = source.ServerId;
			this.QueueId = source.QueueId;
			this.GroupId = source.GroupId;
			this.HasSnmp = source.HasSnmp;
			this.Uptime = source.Uptime;
			this.NetworkInbound = source.NetworkInbound;
			this.NetworkOutbound = source.NetworkOutbound;
			this.PingTime = source.PingTime;
			this.PacketLoss = source.PacketLoss;
			this.StorageFreeDisk = source.StorageFreeDisk;
			this.JobsQueued = source.JobsQueued;
			this.PagesQueued = source.PagesQueued;
			this.SheetsTotal = source.SheetsTotal;
			this.SheetsBlack = source.SheetsBlack;
			this.SheetsColor = source.SheetsColor;
			this.SheetsDuplex = source.SheetsDuplex;
			this.SheetsA4 = source.SheetsA4;
			this.SheetsA3 = source.SheetsA3;
			this.SheetsPrint = source.SheetsPrint;
			this.SheetsCopy = source.SheetsCopy;
			this.SheetsScan = source.SheetsScan;
			this.SheetsFax = source.SheetsFax;
			this.SheetsBlackPrint = source.SheetsBlackPrint;
			this.SheetsColorPrint = source.SheetsColorPrint;
			this.SheetsBlackCopy = source.SheetsBlackCopy;
			this.SheetsColorCopy = source.SheetsColorCopy;
			this.SheetsSession = source.SheetsSession;
			this.StatusUnreachable = source.StatusUnreachable;
			this.StatusError = source.StatusError;
			this.StatusOffline = source.StatusOffline;
			this.StatusPaused = source.StatusPaused;
			this.StatusPowerSave = source.StatusPowerSave;
			this.StatusReady = source.StatusReady;
			this.StatusWarmingUp = source.StatusWarmingUp;
			this.StatusProcessing = source.StatusProcessing;
			this.LevelTonerBlack = source.LevelTonerBlack;
			this.LevelTonerCyan = source.LevelTonerCyan;
			this.LevelTonerMagenta = source.LevelTonerMagenta;
			this.LevelTonerYellow = source.LevelTonerYellow;
			this.LevelDrumBlack = source.LevelDrumBlack;
			this.LevelDrumCyan = source.LevelDrumCyan;
			this.LevelDrumMagenta = source.LevelDrumMagenta;
			this.LevelDrumYellow = source.LevelDrumYellow;
			this.LevelFuser = source.LevelFuser;
			this.LevelTransfer = source.LevelTransfer;
			this.LevelWaste = source.LevelWaste;
			this.LevelStaples = source.LevelStaples;
			this.LevelInputTray1 = source.LevelInputTray1;
			this.LevelInputTray2 = source.LevelInputTray2;
			this.LevelInputTray3 = source.LevelInputTray3;
			this.LevelInputTray4 = source.LevelInputTray4;
			this.LevelInputManual = source.LevelInputManual;
			this.LevelInputOther = source.LevelInputOther;
			this.LevelOutputBin1 = source.LevelOutputBin1;
			this.LevelOutputBin2 = source.LevelOutputBin2;
			this.LevelOutputOther = source.LevelOutputOther;
			this.CoverageAverage = source.CoverageAverage;
			this.CoverageBlack = source.CoverageBlack;
			this.CoverageCyan = source.CoverageCyan;
			this.CoverageMagenta = source.CoverageMagenta;
			this.CoverageYellow = source.CoverageYellow;
			this.MovedFlag = source.MovedFlag;
			this.IPAddress = source.IPAddress;
			this.SheetsColorLow = source.SheetsColorLow;
			this.SheetsColorMedium = source.SheetsColorMedium;
			this.SheetsColorHigh = source.SheetsColorHigh;
			this.SheetsExtra1 = source.SheetsExtra1;
			this.SheetsExtra2 = source.SheetsExtra2;
		}

		#endregion

		public override IEntityType GetEntityType()
		{
			return QueuesCounters54Type.Instance;
		}

		[XmlIgnore]
		public QueuesCounters54Type EntityType
		{
			get { return QueuesCounters54Type.Instance; }
		}

		public override string GetEntityName()
		{
			return "QueueCounter";
		}

		public override int GetFieldsCount()
		{
			return 71;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 71)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 71 fields in entity QueueCounter");
			return QueuesCounters54Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 71)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 71 fields in entity QueueCounter");
			return QueuesCounters54Type.AttributesDefinition[index].Type;
		}

		public override object GetField(string field)
		{
			return GetField(QueuesCounters54Type.Instance.GetAttributeIndex(field));
		}

		public override object GetField(int index)
		{
			if (index < 0 || index >= 71)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 71 fields in entity QueueCounter");

			switch (index)
			{
				case 0:
					return this.Date;
				case 1:
					return this.Timeslot;
				case 2:
					return this.Level;
				case 3:
					return this.ServerId;
				case 4:
					return this.QueueId;
				case 5:
					return this.GroupId;
				case 6:
					return this.HasSnmp;
				case 7:
					return this.Uptime;
				case 8:
					return this.NetworkInbound;
				case 9:
					return this.NetworkOutbound;
				case 10:
					return this.PingTime;
				case 11:
					return this.PacketLoss;
				case 12:
					return this.StorageFreeDisk;
				case 13:
					return this.JobsQueued;
				case 14:
					return this.PagesQueued;
				case 15:
					return this.SheetsTotal;
				case 16:
					return this.SheetsBlack;
				case 17:
					return this.SheetsColor;
				case 18:
					return this.SheetsDuplex;
				case 19:
					return this.SheetsA4;
				case 20:
					return this.SheetsA3;
				case 21:
					return this.SheetsPrint;
				case 22:
					return this.SheetsCopy;
				case 23:
					return this.SheetsScan;
				case 24:
					return this.SheetsFax;
				case 25:
					return this.SheetsBlackPrint;
				case 26:
					return this.SheetsColorPrint;
				case 27:
					return this.SheetsBlackCopy;
				case 28:
					return this.SheetsColorCopy;
				case 29:
					return this.SheetsSession;
				case 30:
					return this.StatusUnreachable;
				case 31:
					return this.StatusError;
				case 32:
					return this.StatusOffline;
				case 33:
					return this.StatusPaused;
				case 34:
					return this.StatusPowerSave;
				case 35:
					return this.StatusReady;
				case 36:
					return this.StatusWarmingUp;
				case 37:
					return this.StatusProcessing;
				case 38:
					return this.LevelTonerBlack;
				case 39:
					return this.LevelTonerCyan;
				case 40:
					return this.LevelTonerMagenta;
				case 41:
					return this.LevelTonerYellow;
				case 42:
					return this.LevelDrumBlack;
				case 43:
					return this.LevelDrumCyan;
				case 44:
					return this.LevelDrumMagenta;
				case 45:
					return this.LevelDrumYellow;
				case 46:
					return this.LevelFuser;
				case 47:
					return this.LevelTransfer;
				case 48:
					return this.LevelWaste;
				case 49:
					return this.LevelStaples;
				case 50:
					return this.LevelInputTray1;
				case 51:
					return this.LevelInputTray2;
				case 52:
					return this.LevelInputTray3;
				case 53:
					return this.LevelInputTray4;
				case 54:
					return this.LevelInputManual;
				case 55:
					return this.LevelInputOther;
				case 56:
					return this.LevelOutputBin1;
				case 57:
					return this.LevelOutputBin2;
				case 58:
					return this.LevelOutputOther;
				case 59:
					return this.CoverageAverage;
				case 60:
					return this.CoverageBlack;
				case 61:
					return this.CoverageCyan;
				case 62:
					return this.CoverageMagenta;
				case 63:
					return this.CoverageYellow;
				case 64:
					return this.MovedFlag;
				case 65:
					return this.IPAddress;
				case 66:
					return this.SheetsColorLow;
				case 67:
					return this.SheetsColorMedium;
				case 68:
					return this.SheetsColorHigh;
				case 69:
					return this.SheetsExtra1;
				case 70:
					return this.SheetsExtra2;
				default:
					throw new InvalidOperationException("Internal error for QueueCounter54Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 71) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 71 fields in entity QueueCounter");

			switch (index)
			{
				case 0:
					return XmlEntitySerializer.ToString(this.Date);
				case 1:
					return XmlEntitySerializer.ToString(this.Timeslot);
				case 2:
					return XmlEntitySerializer.ToString(this.Level);
				case 3:
					return this.ServerId;
				case 4:
					return this.QueueId;
				case 5:
					return this.GroupId;
				case 6:
					return XmlEntitySerializer.ToString(this.HasSnmp);
				case 7:
					return XmlEntitySerializer.ToString(this.Uptime);
				case 8:
					return XmlEntitySerializer.ToString(this.NetworkInbound);
				case 9:
					return XmlEntitySerializer.ToString(this.NetworkOutbound);
				case 10:
					return XmlEntitySerializer.ToString(this.PingTime);
				case 11:
					return XmlEntitySerializer.ToString(this.PacketLoss);
				case 12:
					return XmlEntitySerializer.ToString(this.StorageFreeDisk);
				case 13:
					return XmlEntitySerializer.ToString(this.JobsQueued);
				case 14:
					return XmlEntitySerializer.ToString(this.PagesQueued);
				case 15:
					return XmlEntitySerializer.ToString(this.SheetsTotal);
				case 16:
					return XmlEntitySerializer.ToString(this.SheetsBlack);
				case 17:
					return XmlEntitySerializer.ToString(this.SheetsColor);
				case 18:
					return XmlEntitySerializer.ToString(this.SheetsDuplex);
				case 19:
					return XmlEntitySerializer.ToString(this.SheetsA4);
				case 20:
					return XmlEntitySerializer.ToString(this.SheetsA3);
				case 21:
					return XmlEntitySerializer.ToString(this.SheetsPrint);
				case 22:
					return XmlEntitySerializer.ToString(this.SheetsCopy);
				case 23:
					return XmlEntitySerializer.ToString(this.SheetsScan);
				case 24:
					return XmlEntitySerializer.ToString(this.SheetsFax);
				case 25:
					return XmlEntitySerializer.ToString(this.SheetsBlackPrint);
				case 26:
					return XmlEntitySerializer.ToString(this.SheetsColorPrint);
				case 27:
					return XmlEntitySerializer.ToString(this.SheetsBlackCopy);
				case 28:
					return XmlEntitySerializer.ToString(this.SheetsColorCopy);
				case 29:
					return XmlEntitySerializer.ToString(this.SheetsSession);
				case 30:
					return XmlEntitySerializer.ToString(this.StatusUnreachable);
				case 31:
					return XmlEntitySerializer.ToString(this.StatusError);
				case 32:
					return XmlEntitySerializer.ToString(this.StatusOffline);
				case 33:
					return XmlEntitySerializer.ToString(this.StatusPaused);
				case 34:
					return XmlEntitySerializer.ToString(this.StatusPowerSave);
				case 35:
					return XmlEntitySerializer.ToString(this.StatusReady);
				case 36:
					return XmlEntitySerializer.ToString(this.StatusWarmingUp);
				case 37:
					return XmlEntitySerializer.ToString(this.StatusProcessing);
				case 38:
					return XmlEntitySerializer.ToString(this.LevelTonerBlack);
				case 39:
					return XmlEntitySerializer.ToString(this.LevelTonerCyan);
				case 40:
					return XmlEntitySerializer.ToString(this.LevelTonerMagenta);
				case 41:
					return XmlEntitySerializer.ToString(this.LevelTonerYellow);
				case 42:
					return XmlEntitySerializer.ToString(this.LevelDrumBlack);
				case 43:
					return XmlEntitySerializer.ToString(this.LevelDrumCyan);
				case 44:
					return XmlEntitySerializer.ToString(this.LevelDrumMagenta);
				case 45:
					return XmlEntitySerializer.ToString(this.LevelDrumYellow);
				case 46:
					return XmlEntitySerializer.ToString(this.LevelFuser);
				case 47:
					return XmlEntitySerializer.ToString(this.LevelTransfer);
				case 48:
					return XmlEntitySerializer.ToString(this.LevelWaste);
				case 49:
					return XmlEntitySerializer.ToString(this.LevelStaples);
				case 50:
					return XmlEntitySerializer.ToString(this.LevelInputTray1);
				case 51:
					return XmlEntitySerializer.ToString(this.LevelInputTray2);
				case 52:
					return XmlEntitySerializer.ToString(this.LevelInputTray3);
				case 53:
					return XmlEntitySerializer.ToString(this.LevelInputTray4);
				case 54:
					return XmlEntitySerializer.ToString(this.LevelInputManual);
				case 55:
					return XmlEntitySerializer.ToString(this.LevelInputOther);
				case 56:
					return XmlEntitySerializer.ToString(this.LevelOutputBin1);
				case 57:
					return XmlEntitySerializer.ToString(this.LevelOutputBin2);
				case 58:
					return XmlEntitySerializer.ToString(this.LevelOutputOther);
				case 59:
					return XmlEntitySerializer.ToString(this.CoverageAverage);
				case 60:
					return XmlEntitySerializer.ToString(this.CoverageBlack);
				case 61:
					return XmlEntitySerializer.ToString(this.CoverageCyan);
				case 62:
					return XmlEntitySerializer.ToString(this.CoverageMagenta);
				case 63:
					return XmlEntitySerializer.ToString(this.CoverageYellow);
				case 64:
					return XmlEntitySerializer.ToString(this.MovedFlag);
				case 65:
					return this.IPAddress;
				case 66:
					return XmlEntitySerializer.ToString(this.SheetsColorLow);
				case 67:
					return XmlEntitySerializer.ToString(this.SheetsColorMedium);
				case 68:
					return XmlEntitySerializer.ToString(this.SheetsColorHigh);
				case 69:
					return XmlEntitySerializer.ToString(this.SheetsExtra1);
				case 70:
					return XmlEntitySerializer.ToString(this.SheetsExtra2);
				default:
					throw new InvalidOperationException("Internal error for QueueCounter54Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override void SetField(string field, object value)
		{
			SetField(QueuesCounters54Type.Instance.GetAttributeIndex(field), value);
		}

		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 71)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 71 fields in entity QueueCounter");

			switch (index)
			{
				case 0:
					this.Date = value == null ? DateTime.MinValue : (DateTime)value;
					break;
				case 1:
					this.Timeslot = value == null ? default(int) : (int)value;
					break;
				case 2:
					this.Level = value == null ? default(int) : (int)value;
					break;
				case 3:
					this.ServerId = (string)value;
					break;
				case 4:
					this.QueueId = (string)value;
					break;
				case 5:
					this.GroupId = (string)value;
					break;
				case 6:
					this.HasSnmp = value != null && (bool)value;
					break;
				case 7:
					this.Uptime = (int?)value;
					break;
				case 8:
					this.NetworkInbound = (Int64?)value;
					break;
				case 9:
					this.NetworkOutbound = (Int64?)value;
					break;
				case 10:
					this.PingTime = (float?)value;
					break;
				case 11:
					this.PacketLoss = (int?)value;
					break;
				case 12:
					this.StorageFreeDisk = (Int64?)value;
					break;
				case 13:
					this.JobsQueued = (int?)value;
					break;
				case 14:
					this.PagesQueued = (int?)value;
					break;
				case 15:
					this.SheetsTotal = (int?)value;
					break;
				case 16:
					this.SheetsBlack = (int?)value;
					break;
				case 17:
					this.SheetsColor = (int?)value;
					break;
				case 18:
					this.SheetsDuplex = (int?)value;
					break;
				case 19:
					this.SheetsA4 = (int?)value;
					break;
				case 20:
					this.SheetsA3 = (int?)value;
					break;
				case 21:
					this.SheetsPrint = (int?)value;
					break;
				case 22:
					this.SheetsCopy = (int?)value;
					break;
				case 23:
					this.SheetsScan = (int?)value;
					break;
				case 24:
					this.SheetsFax = (int?)value;
					break;
				case 25:
					this.SheetsBlackPrint = (int?)value;
					break;
				case 26:
					this.SheetsColorPrint = (int?)value;
					break;
				case 27:
					this.SheetsBlackCopy = (int?)value;
					break;
				case 28:
					this.SheetsColorCopy = (int?)value;
					break;
				case 29:
					this.SheetsSession = (int?)value;
					break;
				case 30:
					this.StatusUnreachable = (int?)value;
					break;
				case 31:
					this.StatusError = (int?)value;
					break;
				case 32:
					this.StatusOffline = (int?)value;
					break;
				case 33:
					this.StatusPaused = (int?)value;
					break;
				case 34:
					this.StatusPowerSave = (int?)value;
					break;
				case 35:
					this.StatusReady = (int?)value;
					break;
				case 36:
					this.StatusWarmingUp = (int?)value;
					break;
				case 37:
					this.StatusProcessing = (int?)value;
					break;
				case 38:
					this.LevelTonerBlack = (int?)value;
					break;
				case 39:
					this.LevelTonerCyan = (int?)value;
					break;
				case 40:
					this.LevelTonerMagenta = (int?)value;
					break;
				case 41:
					this.LevelTonerYellow = (int?)value;
					break;
				case 42:
					this.LevelDrumBlack = (int?)value;
					break;
				case 43:
					this.LevelDrumCyan = (int?)value;
					break;
				case 44:
					this.LevelDrumMagenta = (int?)value;
					break;
				case 45:
					this.LevelDrumYellow = (int?)value;
					break;
				case 46:
					this.LevelFuser = (int?)value;
					break;
				case 47:
					this.LevelTransfer = (int?)value;
					break;
				case 48:
					this.LevelWaste = (int?)value;
					break;
				case 49:
					this.LevelStaples = (int?)value;
					break;
				case 50:
					this.LevelInputTray1 = (int?)value;
					break;
				case 51:
					this.LevelInputTray2 = (int?)value;
					break;
				case 52:
					this.LevelInputTray3 = (int?)value;
					break;
				case 53:
					this.LevelInputTray4 = (int?)value;
					break;
				case 54:
					this.LevelInputManual = (int?)value;
					break;
				case 55:
					this.LevelInputOther = (int?)value;
					break;
				case 56:
					this.LevelOutputBin1 = (int?)value;
					break;
				case 57:
					this.LevelOutputBin2 = (int?)value;
					break;
				case 58:
					this.LevelOutputOther = (int?)value;
					break;
				case 59:
					this.CoverageAverage = (int?)value;
					break;
				case 60:
					this.CoverageBlack = (int?)value;
					break;
				case 61:
					this.CoverageCyan = (int?)value;
					break;
				case 62:
					this.CoverageMagenta = (int?)value;
					break;
				case 63:
					this.CoverageYellow = (int?)value;
					break;
				case 64:
					this.MovedFlag = (int?)value;
					break;
				case 65:
					this.IPAddress = (string)value;
					break;
				case 66:
					this.SheetsColorLow = (int?)value;
					break;
				case 67:
					this.SheetsColorMedium = (int?)value;
					break;
				case 68:
					this.SheetsColorHigh = (int?)value;
					break;
				case 69:
					this.SheetsExtra1 = (int?)value;
					break;
				case 70:
					this.SheetsExtra2 = (int?)value;
					break;
				default:
					throw new InvalidOperationException("Internal error for QueueCounter54Entity.GetField(" + index.ToString() + ")");
			}
		}

		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 71)
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 71 fields in entity QueueCounter");
			if (value == null)
			{
				SetField(index, null);
				return;
			}

			switch (index)
			{
				case 0:
					this.Date = XmlEntitySerializer.ToDateTime(value);
					break;
				case 1:
					this.Timeslot = XmlEntitySerializer.ToInt(value);
					break;
				case 2:
					this.Level = XmlEntitySerializer.ToInt(value);
					break;
				case 3:
					this.ServerId = value;
					break;
				case 4:
					this.QueueId = value;
					break;
				case 5:
					this.GroupId = value;
					break;
				case 6:
					this.HasSnmp = XmlEntitySerializer.ToBool(value);
					break;
				case 7:
					this.Uptime = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 8:
					this.NetworkInbound = XmlEntitySerializer.ToLongNullable(value);
					break;
				case 9:
					this.NetworkOutbound = XmlEntitySerializer.ToLongNullable(value);
					break;
				case 10:
					this.PingTime = XmlEntitySerializer.ToFloatNullable(value);
					break;
				case 11:
					this.PacketLoss = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 12:
					this.StorageFreeDisk = XmlEntitySerializer.ToLongNullable(value);
					break;
				case 13:
					this.JobsQueued = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 14:
					this.PagesQueued = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 15:
					this.SheetsTotal = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 16:
					this.SheetsBlack = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 17:
					this.SheetsColor = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 18:
					this.SheetsDuplex = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 19:
					this.SheetsA4 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 20:
					this.SheetsA3 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 21:
					this.SheetsPrint = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 22:
					this.SheetsCopy = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 23:
					this.SheetsScan = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 24:
					this.SheetsFax = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 25:
					this.SheetsBlackPrint = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 26:
					this.SheetsColorPrint = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 27:
					this.SheetsBlackCopy = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 28:
					this.SheetsColorCopy = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 29:
					this.SheetsSession = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 30:
					this.StatusUnreachable = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 31:
					this.StatusError = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 32:
					this.StatusOffline = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 33:
					this.StatusPaused = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 34:
					this.StatusPowerSave = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 35:
					this.StatusReady = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 36:
					this.StatusWarmingUp = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 37:
					this.StatusProcessing = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 38:
					this.LevelTonerBlack = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 39:
					this.LevelTonerCyan = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 40:
					this.LevelTonerMagenta = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 41:
					this.LevelTonerYellow = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 42:
					this.LevelDrumBlack = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 43:
					this.LevelDrumCyan = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 44:
					this.LevelDrumMagenta = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 45:
					this.LevelDrumYellow = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 46:
					this.LevelFuser = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 47:
					this.LevelTransfer = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 48:
					this.LevelWaste = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 49:
					this.LevelStaples = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 50:
					this.LevelInputTray1 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 51:
					this.LevelInputTray2 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 52:
					this.LevelInputTray3 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 53:
					this.LevelInputTray4 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 54:
					this.LevelInputManual = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 55:
					this.LevelInputOther = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 56:
					this.LevelOutputBin1 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 57:
					this.LevelOutputBin2 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 58:
					this.LevelOutputOther = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 59:
					this.CoverageAverage = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 60:
					this.CoverageBlack = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 61:
					this.CoverageCyan = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 62:
					this.CoverageMagenta = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 63:
					this.CoverageYellow = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 64:
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 65:
					this.IPAddress = value;
					break;
				case 66:
					this.SheetsColorLow = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 67:
					this.SheetsColorMedium = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 68:
					this.SheetsColorHigh = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 69:
					this.SheetsExtra1 = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 70:
					this.SheetsExtra2 = XmlEntitySerializer.ToIntNullable(value);
					break;
				default:
					throw new InvalidOperationException("Internal error for QueueCounter54Entity.SetFieldFromString(" + index.ToString() + ")");
			}
		}

		public override IEntityInfo Copy()
		{
			return new QueueCounter54Entity(this);
		}

		public new QueueCounter54Entity Duplicate()
		{
			return new QueueCounter54Entity(this);
		}

		public override bool IsSame(IEntityInfo info)
		{
			if (info == null)
				return false;
			if (ReferenceEquals(this, info))
				return true;

			var other = info as QueueCounter54Entity;
			if (other == null)
				return false;

			if (this.Date != other.Date)
				return false;
			if (this.Timeslot != other.Timeslot)
				return false;
			if (this.Level != other.Level)
				return false;
			return true;
		}

		public override int GetHashCode()
		{
			int h = 0;

			h ^= this.Date.GetHashCode();
			h ^= this.Timeslot.GetHashCode();
			h ^= this.Level.GetHashCode();

			return h;
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Date == DateTime.MinValue)
			{
				fieldIndex = 0 /* Date */;
				return false;
			}
			if (this.ServerId == null)
			{
				fieldIndex = 3 /* ServerId */;
				return false;
			}
			if (this.QueueId == null)
			{
				fieldIndex = 4 /* QueueId */;
				return false;
			}
			if (this.GroupId == null)
			{
				fieldIndex = 5 /* GroupId */;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		#region IEquatable<T>...

		public bool Equals(QueueCounter54Entity other)
		{
			if (ReferenceEquals(other, this))
				return true;
			if (!object.ReferenceEquals(other, null)
				&& this.Date == other.Date
				&& this.Timeslot == other.Timeslot
				&& this.Level == other.Level
				&& this.ServerId == other.ServerId
				&& this.QueueId == other.QueueId
				&& this.GroupId == other.GroupId
				&& this.HasSnmp == other.HasSnmp
				&& this.Uptime == other.Uptime
				&& this.NetworkInbound == other.NetworkInbound
				&& this.NetworkOutbound == other.NetworkOutbound
				&& this.PingTime == other.PingTime
				&& this.PacketLoss == other.PacketLoss
				&& this.StorageFreeDisk == other.StorageFreeDisk
				&& this.JobsQueued == other.JobsQueued
				&& this.PagesQueued == other.PagesQueued
				&& this.SheetsTotal == other.SheetsTotal
				&& this.SheetsBlack == other.SheetsBlack
				&& this.SheetsColor == other.SheetsColor
				&& this.SheetsDuplex == other.SheetsDuplex
				&& this.SheetsA4 == other.SheetsA4
				&& this.SheetsA3 == other.SheetsA3
				&& this.SheetsPrint == other.SheetsPrint
				&& this.SheetsCopy == other.SheetsCopy
				&& this.SheetsScan == other.SheetsScan
				&& this.SheetsFax == other.SheetsFax
				&& this.SheetsBlackPrint == other.SheetsBlackPrint
				&& this.SheetsColorPrint == other.SheetsColorPrint
				&& this.SheetsBlackCopy == other.SheetsBlackCopy
				&& this.SheetsColorCopy == other.SheetsColorCopy
				&& this.SheetsSession == other.SheetsSession
				&& this.StatusUnreachable == other.StatusUnreachable
				&& this.StatusError == other.StatusError
				&& this.StatusOffline == other.StatusOffline
				&& this.StatusPaused == other.StatusPaused
				&& this.StatusPowerSave == other.StatusPowerSave
				&& this.StatusReady == other.StatusReady
				&& this.StatusWarmingUp == other.StatusWarmingUp
				&& this.StatusProcessing == other.StatusProcessing
				&& this.LevelTonerBlack == other.LevelTonerBlack
				&& this.LevelTonerCyan == other.LevelTonerCyan
				&& this.LevelTonerMagenta == other.LevelTonerMagenta
				&& this.LevelTonerYellow == other.LevelTonerYellow
				&& this.LevelDrumBlack == other.LevelDrumBlack
				&& this.LevelDrumCyan == other.LevelDrumCyan
				&& this.LevelDrumMagenta == other.LevelDrumMagenta
				&& this.LevelDrumYellow == other.LevelDrumYellow
				&& this.LevelFuser == other.LevelFuser
				&& this.LevelTransfer == other.LevelTransfer
				&& this.LevelWaste == other.LevelWaste
				&& this.LevelStaples == other.LevelStaples
				&& this.LevelInputTray1 == other.LevelInputTray1
				&& this.LevelInputTray2 == other.LevelInputTray2
				&& this.LevelInputTray3 == other.LevelInputTray3
				&& this.LevelInputTray4 == other.LevelInputTray4
				&& this.LevelInputManual == other.LevelInputManual
				&& this.LevelInputOther == other.LevelInputOther
				&& this.LevelOutputBin1 == other.LevelOutputBin1
				&& this.LevelOutputBin2 == other.LevelOutputBin2
				&& this.LevelOutputOther == other.LevelOutputOther
				&& this.CoverageAverage == other.CoverageAverage
				&& this.CoverageBlack == other.CoverageBlack
				&& this.CoverageCyan == other.CoverageCyan
				&& this.CoverageMagenta == other.CoverageMagenta
				&& this.CoverageYellow == other.CoverageYellow
				&& this.MovedFlag == other.MovedFlag
				&& this.IPAddress == other.IPAddress
				&& this.SheetsColorLow == other.SheetsColorLow
				&& this.SheetsColorMedium == other.SheetsColorMedium
				&& this.SheetsColorHigh == other.SheetsColorHigh
				&& this.SheetsExtra1 == other.SheetsExtra1
				&& this.SheetsExtra2 == other.SheetsExtra2
				)
				return true;
			return false;
		}
		public override bool Equals(IEntityInfo info)
		{
			if (ReferenceEquals(info, this))
				return true;

			return info is QueueCounter54Entity && Equals((QueueCounter54Entity)info);
		}

		#endregion

		#region Operators...

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, this))
				return true;

			return obj is QueueCounter54Entity && Equals((QueueCounter54Entity)obj);
		}

		public static bool operator ==(QueueCounter54Entity a, QueueCounter54Entity b)
		{
			if (object.ReferenceEquals(a, null))
				return object.ReferenceEquals(b, null);
			return a.Equals(b);
		}

		public static bool operator !=(QueueCounter54Entity a, QueueCounter54Entity b)
		{
			if (object.ReferenceEquals(a, null))
				return !object.ReferenceEquals(b, null);
			return !a.Equals(b);
		}

		#endregion

		#region Serialization...

		void IBinarySerializable.SerializeToBinary(
			BinarySerializationWriter writer,
			BinarySerializationMode mode
		)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == BinarySerializationMode.Compact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity("QueueCounter", 71);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(71);
			writer.Write(this.Date);
			writer.Write(this.Timeslot);
			writer.Write(this.Level);
			writer.Write(this.ServerId);
			writer.Write(this.QueueId);
			writer.Write(this.GroupId);
			writer.Write(this.HasSnmp);
			writer.Write(this.Uptime);
			writer.Write(this.NetworkInbound);
			writer.Write(this.NetworkOutbound);
			writer.Write(this.PingTime);
			writer.Write(this.PacketLoss);
			writer.Write(this.StorageFreeDisk);
			writer.Write(this.JobsQueued);
			writer.Write(this.PagesQueued);
			writer.Write(this.SheetsTotal);
			writer.Write(this.SheetsBlack);
			writer.Write(this.SheetsColor);
			writer.Write(this.SheetsDuplex);
			writer.Write(this.SheetsA4);
			writer.Write(this.SheetsA3);
			writer.Write(this.SheetsPrint);
			writer.Write(this.SheetsCopy);
			writer.Write(this.SheetsScan);
			writer.Write(this.SheetsFax);
			writer.Write(this.SheetsBlackPrint);
			writer.Write(this.SheetsColorPrint);
			writer.Write(this.SheetsBlackCopy);
			writer.Write(this.SheetsColorCopy);
			writer.Write(this.SheetsSession);
			writer.Write(this.StatusUnreachable);
			writer.Write(this.StatusError);
			writer.Write(this.StatusOffline);
			writer.Write(this.StatusPaused);
			writer.Write(this.StatusPowerSave);
			writer.Write(this.StatusReady);
			writer.Write(this.StatusWarmingUp);
			writer.Write(this.StatusProcessing);
			writer.Write(this.LevelTonerBlack);
			writer.Write(this.LevelTonerCyan);
			writer.Write(this.LevelTonerMagenta);
			writer.Write(this.LevelTonerYellow);
			writer.Write(this.LevelDrumBlack);
			writer.Write(this.LevelDrumCyan);
			writer.Write(this.LevelDrumMagenta);
			writer.Write(this.LevelDrumYellow);
			writer.Write(this.LevelFuser);
			writer.Write(this.LevelTransfer);
			writer.Write(this.LevelWaste);
			writer.Write(this.LevelStaples);
			writer.Write(this.LevelInputTray1);
			writer.Write(this.LevelInputTray2);
			writer.Write(this.LevelInputTray3);
			writer.Write(this.LevelInputTray4);
			writer.Write(this.LevelInputManual);
			writer.Write(this.LevelInputOther);
			writer.Write(this.LevelOutputBin1);
			writer.Write(this.LevelOutputBin2);
			writer.Write(this.LevelOutputOther);
			writer.Write(this.CoverageAverage);
			writer.Write(this.CoverageBlack);
			writer.Write(this.CoverageCyan);
			writer.Write(this.CoverageMagenta);
			writer.Write(this.CoverageYellow);
			writer.Write(this.MovedFlag);
			writer.Write(this.IPAddress);
			writer.Write(this.SheetsColorLow);
			writer.Write(this.SheetsColorMedium);
			writer.Write(this.SheetsColorHigh);
			writer.Write(this.SheetsExtra1);
			writer.Write(this.SheetsExtra2);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Date = reader.ReadFieldDateTime();
			this.Timeslot = reader.ReadFieldInt();
			this.Level = reader.ReadFieldInt();
			this.ServerId = reader.ReadFieldString();
			this.QueueId = reader.ReadFieldString();
			this.GroupId = reader.ReadFieldString();
			this.HasSnmp = reader.ReadFieldBoolean();
			this.Uptime = reader.ReadFieldIntNullable();
			this.NetworkInbound = reader.ReadFieldLongNullable();
			this.NetworkOutbound = reader.ReadFieldLongNullable();
			this.PingTime = reader.ReadFieldFloatNullable();
			this.PacketLoss = reader.ReadFieldIntNullable();
			this.StorageFreeDisk = reader.ReadFieldLongNullable();
			this.JobsQueued = reader.ReadFieldIntNullable();
			this.PagesQueued = reader.ReadFieldIntNullable();
			this.SheetsTotal = reader.ReadFieldIntNullable();
			this.SheetsBlack = reader.ReadFieldIntNullable();
			this.SheetsColor = reader.ReadFieldIntNullable();
			this.SheetsDuplex = reader.ReadFieldIntNullable();
			this.SheetsA4 = reader.ReadFieldIntNullable();
			this.SheetsA3 = reader.ReadFieldIntNullable();
			this.SheetsPrint = reader.ReadFieldIntNullable();
			this.SheetsCopy = reader.ReadFieldIntNullable();
			this.SheetsScan = reader.ReadFieldIntNullable();
			this.SheetsFax = reader.ReadFieldIntNullable();
			this.SheetsBlackPrint = reader.ReadFieldIntNullable();
			this.SheetsColorPrint = reader.ReadFieldIntNullable();
			this.SheetsBlackCopy = reader.ReadFieldIntNullable();
			this.SheetsColorCopy = reader.ReadFieldIntNullable();
			this.SheetsSession = reader.ReadFieldIntNullable();
			this.StatusUnreachable = reader.ReadFieldIntNullable();
			this.StatusError = reader.ReadFieldIntNullable();
			this.StatusOffline = reader.ReadFieldIntNullable();
			this.StatusPaused = reader.ReadFieldIntNullable();
			this.StatusPowerSave = reader.ReadFieldIntNullable();
			this.StatusReady = reader.ReadFieldIntNullable();
			this.StatusWarmingUp = reader.ReadFieldIntNullable();
			this.StatusProcessing = reader.ReadFieldIntNullable();
			this.LevelTonerBlack = reader.ReadFieldIntNullable();
			this.LevelTonerCyan = reader.ReadFieldIntNullable();
			this.LevelTonerMagenta = reader.ReadFieldIntNullable();
			this.LevelTonerYellow = reader.ReadFieldIntNullable();
			this.LevelDrumBlack = reader.ReadFieldIntNullable();
			this.LevelDrumCyan = reader.ReadFieldIntNullable();
			this.LevelDrumMagenta = reader.ReadFieldIntNullable();
			this.LevelDrumYellow = reader.ReadFieldIntNullable();
			this.LevelFuser = reader.ReadFieldIntNullable();
			this.LevelTransfer = reader.ReadFieldIntNullable();
			this.LevelWaste = reader.ReadFieldIntNullable();
			this.LevelStaples = reader.ReadFieldIntNullable();
			this.LevelInputTray1 = reader.ReadFieldIntNullable();
			this.LevelInputTray2 = reader.ReadFieldIntNullable();
			this.LevelInputTray3 = reader.ReadFieldIntNullable();
			this.LevelInputTray4 = reader.ReadFieldIntNullable();
			this.LevelInputManual = reader.ReadFieldIntNullable();
			this.LevelInputOther = reader.ReadFieldIntNullable();
			this.LevelOutputBin1 = reader.ReadFieldIntNullable();
			this.LevelOutputBin2 = reader.ReadFieldIntNullable();
			this.LevelOutputOther = reader.ReadFieldIntNullable();
			this.CoverageAverage = reader.ReadFieldIntNullable();
			this.CoverageBlack = reader.ReadFieldIntNullable();
			this.CoverageCyan = reader.ReadFieldIntNullable();
			this.CoverageMagenta = reader.ReadFieldIntNullable();
			this.CoverageYellow = reader.ReadFieldIntNullable();
			this.MovedFlag = reader.ReadFieldIntNullable();
			this.IPAddress = reader.ReadFieldString();
			this.SheetsColorLow = reader.ReadFieldIntNullable();
			this.SheetsColorMedium = reader.ReadFieldIntNullable();
			this.SheetsColorHigh = reader.ReadFieldIntNullable();
			this.SheetsExtra1 = reader.ReadFieldIntNullable();
			this.SheetsExtra2 = reader.ReadFieldIntNullable();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("QueueCounter", 71);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[0].Name, this.Date);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[1].Name, this.Timeslot);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[2].Name, this.Level);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[3].Name, this.ServerId);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[4].Name, this.QueueId);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[5].Name, this.GroupId);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[6].Name, this.HasSnmp);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[7].Name, this.Uptime);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[8].Name, this.NetworkInbound);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[9].Name, this.NetworkOutbound);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[10].Name, this.PingTime);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[11].Name, this.PacketLoss);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[12].Name, this.StorageFreeDisk);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[13].Name, this.JobsQueued);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[14].Name, this.PagesQueued);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[15].Name, this.SheetsTotal);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[16].Name, this.SheetsBlack);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[17].Name, this.SheetsColor);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[18].Name, this.SheetsDuplex);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[19].Name, this.SheetsA4);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[20].Name, this.SheetsA3);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[21].Name, this.SheetsPrint);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[22].Name, this.SheetsCopy);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[23].Name, this.SheetsScan);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[24].Name, this.SheetsFax);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[25].Name, this.SheetsBlackPrint);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[26].Name, this.SheetsColorPrint);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[27].Name, this.SheetsBlackCopy);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[28].Name, this.SheetsColorCopy);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[29].Name, this.SheetsSession);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[30].Name, this.StatusUnreachable);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[31].Name, this.StatusError);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[32].Name, this.StatusOffline);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[33].Name, this.StatusPaused);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[34].Name, this.StatusPowerSave);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[35].Name, this.StatusReady);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[36].Name, this.StatusWarmingUp);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[37].Name, this.StatusProcessing);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[38].Name, this.LevelTonerBlack);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[39].Name, this.LevelTonerCyan);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[40].Name, this.LevelTonerMagenta);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[41].Name, this.LevelTonerYellow);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[42].Name, this.LevelDrumBlack);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[43].Name, this.LevelDrumCyan);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[44].Name, this.LevelDrumMagenta);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[45].Name, this.LevelDrumYellow);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[46].Name, this.LevelFuser);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[47].Name, this.LevelTransfer);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[48].Name, this.LevelWaste);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[49].Name, this.LevelStaples);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[50].Name, this.LevelInputTray1);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[51].Name, this.LevelInputTray2);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[52].Name, this.LevelInputTray3);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[53].Name, this.LevelInputTray4);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[54].Name, this.LevelInputManual);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[55].Name, this.LevelInputOther);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[56].Name, this.LevelOutputBin1);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[57].Name, this.LevelOutputBin2);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[58].Name, this.LevelOutputOther);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[59].Name, this.CoverageAverage);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[60].Name, this.CoverageBlack);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[61].Name, this.CoverageCyan);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[62].Name, this.CoverageMagenta);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[63].Name, this.CoverageYellow);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[64].Name, this.MovedFlag);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[65].Name, this.IPAddress);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[66].Name, this.SheetsColorLow);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[67].Name, this.SheetsColorMedium);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[68].Name, this.SheetsColorHigh);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[69].Name, this.SheetsExtra1);
			writer.WriteField(QueuesCounters54Type.AttributesDefinition[70].Name, this.SheetsExtra2);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 71; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null)
					return;

				var definition = QueuesCounters54Type.Instance[fieldName];
				if (definition == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");

				switch (definition.Index)
				{
					case 0:
						this.Date = reader.ReadFieldDateTime();
						break;
					case 1:
						this.Timeslot = reader.ReadFieldInt();
						break;
					case 2:
						this.Level = reader.ReadFieldInt();
						break;
					case 3:
						this.ServerId = reader.ReadFieldString();
						break;
					case 4:
						this.QueueId = reader.ReadFieldString();
						break;
					case 5:
						this.GroupId = reader.ReadFieldString();
						break;
					case 6:
						this.HasSnmp = reader.ReadFieldBoolean();
						break;
					case 7:
						this.Uptime = reader.ReadFieldIntNullable();
						break;
					case 8:
						this.NetworkInbound = reader.ReadFieldLongNullable();
						break;
					case 9:
						this.NetworkOutbound = reader.ReadFieldLongNullable();
						break;
					case 10:
						this.PingTime = reader.ReadFieldFloatNullable();
						break;
					case 11:
						this.PacketLoss = reader.ReadFieldIntNullable();
						break;
					case 12:
						this.StorageFreeDisk = reader.ReadFieldLongNullable();
						break;
					case 13:
						this.JobsQueued = reader.ReadFieldIntNullable();
						break;
					case 14:
						this.PagesQueued = reader.ReadFieldIntNullable();
						break;
					case 15:
						this.SheetsTotal = reader.ReadFieldIntNullable();
						break;
					case 16:
						this.SheetsBlack = reader.ReadFieldIntNullable();
						break;
					case 17:
						this.SheetsColor = reader.ReadFieldIntNullable();
						break;
					case 18:
						this.SheetsDuplex = reader.ReadFieldIntNullable();
						break;
					case 19:
						this.SheetsA4 = reader.ReadFieldIntNullable();
						break;
					case 20:
						this.SheetsA3 = reader.ReadFieldIntNullable();
						break;
					case 21:
						this.SheetsPrint = reader.ReadFieldIntNullable();
						break;
					case 22:
						this.SheetsCopy = reader.ReadFieldIntNullable();
						break;
					case 23:
						this.SheetsScan = reader.ReadFieldIntNullable();
						break;
					case 24:
						this.SheetsFax = reader.ReadFieldIntNullable();
						break;
					case 25:
						this.SheetsBlackPrint = reader.ReadFieldIntNullable();
						break;
					case 26:
						this.SheetsColorPrint = reader.ReadFieldIntNullable();
						break;
					case 27:
						this.SheetsBlackCopy = reader.ReadFieldIntNullable();
						break;
					case 28:
						this.SheetsColorCopy = reader.ReadFieldIntNullable();
						break;
					case 29:
						this.SheetsSession = reader.ReadFieldIntNullable();
						break;
					case 30:
						this.StatusUnreachable = reader.ReadFieldIntNullable();
						break;
					case 31:
						this.StatusError = reader.ReadFieldIntNullable();
						break;
					case 32:
						this.StatusOffline = reader.ReadFieldIntNullable();
						break;
					case 33:
						this.StatusPaused = reader.ReadFieldIntNullable();
						break;
					case 34:
						this.StatusPowerSave = reader.ReadFieldIntNullable();
						break;
					case 35:
						this.StatusReady = reader.ReadFieldIntNullable();
						break;
					case 36:
						this.StatusWarmingUp = reader.ReadFieldIntNullable();
						break;
					case 37:
						this.StatusProcessing = reader.ReadFieldIntNullable();
						break;
					case 38:
						this.LevelTonerBlack = reader.ReadFieldIntNullable();
						break;
					case 39:
						this.LevelTonerCyan = reader.ReadFieldIntNullable();
						break;
					case 40:
						this.LevelTonerMagenta = reader.ReadFieldIntNullable();
						break;
					case 41:
						this.LevelTonerYellow = reader.ReadFieldIntNullable();
						break;
					case 42:
						this.LevelDrumBlack = reader.ReadFieldIntNullable();
						break;
					case 43:
						this.LevelDrumCyan = reader.ReadFieldIntNullable();
						break;
					case 44:
						this.LevelDrumMagenta = reader.ReadFieldIntNullable();
						break;
					case 45:
						this.LevelDrumYellow = reader.ReadFieldIntNullable();
						break;
					case 46:
						this.LevelFuser = reader.ReadFieldIntNullable();
						break;
					case 47:
						this.LevelTransfer = reader.ReadFieldIntNullable();
						break;
					case 48:
						this.LevelWaste = reader.ReadFieldIntNullable();
						break;
					case 49:
						this.LevelStaples = reader.ReadFieldIntNullable();
						break;
					case 50:
						this.LevelInputTray1 = reader.ReadFieldIntNullable();
						break;
					case 51:
						this.LevelInputTray2 = reader.ReadFieldIntNullable();
						break;
					case 52:
						this.LevelInputTray3 = reader.ReadFieldIntNullable();
						break;
					case 53:
						this.LevelInputTray4 = reader.ReadFieldIntNullable();
						break;
					case 54:
						this.LevelInputManual = reader.ReadFieldIntNullable();
						break;
					case 55:
						this.LevelInputOther = reader.ReadFieldIntNullable();
						break;
					case 56:
						this.LevelOutputBin1 = reader.ReadFieldIntNullable();
						break;
					case 57:
						this.LevelOutputBin2 = reader.ReadFieldIntNullable();
						break;
					case 58:
						this.LevelOutputOther = reader.ReadFieldIntNullable();
						break;
					case 59:
						this.CoverageAverage = reader.ReadFieldIntNullable();
						break;
					case 60:
						this.CoverageBlack = reader.ReadFieldIntNullable();
						break;
					case 61:
						this.CoverageCyan = reader.ReadFieldIntNullable();
						break;
					case 62:
						this.CoverageMagenta = reader.ReadFieldIntNullable();
						break;
					case 63:
						this.CoverageYellow = reader.ReadFieldIntNullable();
						break;
					case 64:
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;
					case 65:
						this.IPAddress = reader.ReadFieldString();
						break;
					case 66:
						this.SheetsColorLow = reader.ReadFieldIntNullable();
						break;
					case 67:
						this.SheetsColorMedium = reader.ReadFieldIntNullable();
						break;
					case 68:
						this.SheetsColorHigh = reader.ReadFieldIntNullable();
						break;
					case 69:
						this.SheetsExtra1 = reader.ReadFieldIntNullable();
						break;
					case 70:
						this.SheetsExtra2 = reader.ReadFieldIntNullable();
						break;
					default:
						throw new InvalidOperationException("Unknown field '" + definition.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		#endregion

		#region ToString/Debug...

		public override string ToString()
		{
			return String.Concat("QueueCounter:H#", GetHashCode().ToString(CultureInfo.InvariantCulture));
		}

		public override string GetTrackingId()
		{
			return this.Date.ToString() + ':' + this.Timeslot.ToString(System.Globalization.CultureInfo.InvariantCulture) + ':' + this.Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		#endregion
	}
}
