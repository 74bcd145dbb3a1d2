#region Header

//Cette entité a été générée par Renvolia.Data.Entities.Designer.

#endregion

#pragma warning disable 1591

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using System.CodeDom.Compiler;
	using System.Globalization;
	using System.Xml.Serialization;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Cette classe représente l'entité 'QueueCounter'</summary>
	/// <remarks>Statistics for printing queue usage</remarks>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class QueueCounter42Entity : TrackableEntityInfo, IEquatable<QueueCounter42Entity>, IBinarySerializable
	{

		#region Champs...

		public DateTime Date;
		public int Timeslot;
		public int Level;
		public string ServerId;
		public string QueueId;
		public string GroupId;
		public bool HasSnmp;
		public int? Uptime;
		public long? NetworkInbound;
		public long? NetworkOutbound;
		public float? PingTime;
		public int? PacketLoss;
		public long? StorageFreeDisk;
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

		#endregion

		#region Constructeurs...

		/// <summary>Constructeur par défaut</summary>
		public QueueCounter42Entity()
		{
		}

		/// <summary>Constructeur par copie</summary>
		public QueueCounter42Entity(QueueCounter42Entity source)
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
		}

		#endregion

		#region Méthodes génériques...

		/// <summary>Retourne la définition de l'entitée 'QueueCounter'</summary>
		public override IEntityType GetEntityType()
		{
			return QueuesCounters42Type.Instance;
		}

		[XmlIgnore]
		public QueuesCounters42Type EntityType => QueuesCounters42Type.Instance;

		/// <summary>Retourne le nom de l'entité</summary>
		public override string GetEntityName()
		{
			return "QueueCounter";
		}

		/// <summary>Retourne le nombre de champs de l'entité</summary>
		public override int GetFieldsCount()
		{
			return 65;
		}

		/// <summary>Retourne le nom du champ à une position donnée</summary>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 65)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 65 fields in entity QueueCounter");
			}

			return QueuesCounters42Type.AttributesDefinition[index].Name;
		}

		/// <summary>Retourne le type d'un champ à une position donnée</summary>
		public override System.Type GetFieldType(int index)
		{
			if (index < 0 || index >= 65)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 65 fields in entity QueueCounter");
			}

			return QueuesCounters42Type.AttributesDefinition[index].Type;
		}

		/// <summary>Retourne la valeur du champ 'field'</summary>
		/// <param name="field">Nom du champs lu</param>
		public override object GetField(string field)
		{
			return this.GetField(QueuesCounters42Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Retourne la valeur du champ à un position donnée</summary>
		/// <param name="index">Position du champs à lire</param>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 65)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 65 fields in entity QueueCounter");
			}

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
				default:
					throw new InvalidOperationException("Internal error for QueueCounter42Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Retourne la valeur du champ à une position donnée sous la forme d'une chaîne de caractères</summary>
		/// <param name="index">Position du champs à lire</param>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 65)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 65 fields in entity QueueCounter");
			}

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
				default:
					throw new InvalidOperationException("Internal error for QueueCounter42Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Fixe la valeur du champ 'field'</summary>
		/// <param name="field">Nom du champs lu</param>
		/// <param name="value">Nouvelle valeur du champs</param>
		public override void SetField(string field, object value)
		{
			this.SetField(QueuesCounters42Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Fixe la valeur du champ à une position donnée</summary>
		/// <param name="index">Position du champs à lire</param>
		/// <param name="value">Nouvelle valeur du champs</param>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 65)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 65 fields in entity QueueCounter");
			}

			switch (index)
			{
				case 0:
					this.Date = value == null ? DateTime.MinValue : (DateTime)value;
					break;
				case 1:
					this.Timeslot = (System.Int32)(value == null ? (int)0 : value);
					break;
				case 2:
					this.Level = (System.Int32)(value == null ? (int)0 : value);
					break;
				case 3:
					this.ServerId = (System.String)value;
					break;
				case 4:
					this.QueueId = (System.String)value;
					break;
				case 5:
					this.GroupId = (System.String)value;
					break;
				case 6:
					this.HasSnmp = (System.Boolean)(value != null && (bool)value);
					break;
				case 7:
					this.Uptime = (System.Int32?)value;
					break;
				case 8:
					this.NetworkInbound = (System.Int64?)value;
					break;
				case 9:
					this.NetworkOutbound = (System.Int64?)value;
					break;
				case 10:
					this.PingTime = (System.Single?)value;
					break;
				case 11:
					this.PacketLoss = (System.Int32?)value;
					break;
				case 12:
					this.StorageFreeDisk = (System.Int64?)value;
					break;
				case 13:
					this.JobsQueued = (System.Int32?)value;
					break;
				case 14:
					this.PagesQueued = (System.Int32?)value;
					break;
				case 15:
					this.SheetsTotal = (System.Int32?)value;
					break;
				case 16:
					this.SheetsBlack = (System.Int32?)value;
					break;
				case 17:
					this.SheetsColor = (System.Int32?)value;
					break;
				case 18:
					this.SheetsDuplex = (System.Int32?)value;
					break;
				case 19:
					this.SheetsA4 = (System.Int32?)value;
					break;
				case 20:
					this.SheetsA3 = (System.Int32?)value;
					break;
				case 21:
					this.SheetsPrint = (System.Int32?)value;
					break;
				case 22:
					this.SheetsCopy = (System.Int32?)value;
					break;
				case 23:
					this.SheetsScan = (System.Int32?)value;
					break;
				case 24:
					this.SheetsFax = (System.Int32?)value;
					break;
				case 25:
					this.SheetsBlackPrint = (System.Int32?)value;
					break;
				case 26:
					this.SheetsColorPrint = (System.Int32?)value;
					break;
				case 27:
					this.SheetsBlackCopy = (System.Int32?)value;
					break;
				case 28:
					this.SheetsColorCopy = (System.Int32?)value;
					break;
				case 29:
					this.SheetsSession = (System.Int32?)value;
					break;
				case 30:
					this.StatusUnreachable = (System.Int32?)value;
					break;
				case 31:
					this.StatusError = (System.Int32?)value;
					break;
				case 32:
					this.StatusOffline = (System.Int32?)value;
					break;
				case 33:
					this.StatusPaused = (System.Int32?)value;
					break;
				case 34:
					this.StatusPowerSave = (System.Int32?)value;
					break;
				case 35:
					this.StatusReady = (System.Int32?)value;
					break;
				case 36:
					this.StatusWarmingUp = (System.Int32?)value;
					break;
				case 37:
					this.StatusProcessing = (System.Int32?)value;
					break;
				case 38:
					this.LevelTonerBlack = (System.Int32?)value;
					break;
				case 39:
					this.LevelTonerCyan = (System.Int32?)value;
					break;
				case 40:
					this.LevelTonerMagenta = (System.Int32?)value;
					break;
				case 41:
					this.LevelTonerYellow = (System.Int32?)value;
					break;
				case 42:
					this.LevelDrumBlack = (System.Int32?)value;
					break;
				case 43:
					this.LevelDrumCyan = (System.Int32?)value;
					break;
				case 44:
					this.LevelDrumMagenta = (System.Int32?)value;
					break;
				case 45:
					this.LevelDrumYellow = (System.Int32?)value;
					break;
				case 46:
					this.LevelFuser = (System.Int32?)value;
					break;
				case 47:
					this.LevelTransfer = (System.Int32?)value;
					break;
				case 48:
					this.LevelWaste = (System.Int32?)value;
					break;
				case 49:
					this.LevelStaples = (System.Int32?)value;
					break;
				case 50:
					this.LevelInputTray1 = (System.Int32?)value;
					break;
				case 51:
					this.LevelInputTray2 = (System.Int32?)value;
					break;
				case 52:
					this.LevelInputTray3 = (System.Int32?)value;
					break;
				case 53:
					this.LevelInputTray4 = (System.Int32?)value;
					break;
				case 54:
					this.LevelInputManual = (System.Int32?)value;
					break;
				case 55:
					this.LevelInputOther = (System.Int32?)value;
					break;
				case 56:
					this.LevelOutputBin1 = (System.Int32?)value;
					break;
				case 57:
					this.LevelOutputBin2 = (System.Int32?)value;
					break;
				case 58:
					this.LevelOutputOther = (System.Int32?)value;
					break;
				case 59:
					this.CoverageAverage = (System.Int32?)value;
					break;
				case 60:
					this.CoverageBlack = (System.Int32?)value;
					break;
				case 61:
					this.CoverageCyan = (System.Int32?)value;
					break;
				case 62:
					this.CoverageMagenta = (System.Int32?)value;
					break;
				case 63:
					this.CoverageYellow = (System.Int32?)value;
					break;
				case 64:
					this.MovedFlag = (System.Int32?)value;
					break;
				default:
					throw new InvalidOperationException("Internal error for QueueCounter42Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Fixe la valeur du champ à une position donnée à partir de sa forme sous la forme d'une chaîne de caractères</summary>
		/// <param name="index">Position du champs à lire</param>
		/// <param name="value">Nouvelle valeur du champs</param>
		public override void SetFieldFromString(int index, System.String value)
		{
			if (index < 0 || index >= 65)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 65 fields in entity QueueCounter");
			}

			if (value == null)
			{
				this.SetField(index, null);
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
				default:
					throw new InvalidOperationException("Internal error for QueueCounter42Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>Duplique l'EntityInfo courante</summary>
		/// <returns>Une copie actualisable de l'EntityInfo courante</returns>
		public override IEntityInfo Copy()
		{
			return new QueueCounter42Entity(this);
		}

		/// <summary>Duplique une instance </summary>
		/// <returns>Une copie de l'instance courante</returns>
		public QueueCounter42Entity Duplicate()
		{
			return new QueueCounter42Entity(this);
		}

		/// <summary>Détermine si deux EntityInfo représente la même instance d'entité en DB</summary>
		/// <param name="info">Entité à tester</param>
		/// <returns>True si les deux entités sont la même instance en DB</returns>
		public override bool IsSame(IEntityInfo info)
		{
			if (info == null)
			{
				return false;
			}

			if (ReferenceEquals(this, info))
			{
				return true;
			}

			var entity = info as QueueCounter42Entity;
			if (entity == null)
			{
				return false;
			}

			if (this.Date != entity.Date)
			{
				return false;
			}

			if (this.Timeslot != entity.Timeslot)
			{
				return false;
			}

			if (this.Level != entity.Level)
			{
				return false;
			}

			return true;
		}

		/// <summary>Retourne un code de hashage unique et permanent pour une entité</summary>
		public override int GetHashCode()
		{
			int hash = 0;

			hash ^= this.Date.GetHashCode();
			hash ^= this.Timeslot.GetHashCode();
			hash ^= this.Level.GetHashCode();

			return hash;
		}

		/// <summary>Test rapide si l'entité respecte les contraintes de type NOT NULL</summary>
		/// <param name="fieldIndex">[out] Renvoi l'index du premier champ coupable</param>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Date == DateTime.MinValue)
			{
				fieldIndex = 0;
				return false;
			}

			if (this.ServerId == null)
			{
				fieldIndex = 3;
				return false;
			}

			if (this.QueueId == null)
			{
				fieldIndex = 4;
				return false;
			}

			if (this.GroupId == null)
			{
				fieldIndex = 5;
				return false;
			}

			fieldIndex = -1;
			return true;
		}

		#endregion

		#region Egalité

		///<summary>Detecte si this et other représente la même valeur, sans comparer d'éventuelles collections.<para>L'égalité est totale.</para></summary>
		public bool Equals(QueueCounter42Entity other)
		{
			if(ReferenceEquals(other, this)) return true;
    		if (ReferenceEquals(other, null))	return false;
    		
   			if (this.Date != other.Date) return false;
			if (this.Timeslot != other.Timeslot) return false;
			if (this.Level != other.Level) return false;
			if (this.ServerId != other.ServerId) return false;
			if (this.QueueId != other.QueueId) return false;
			if (this.GroupId != other.GroupId) return false;
			if (this.HasSnmp != other.HasSnmp) return false;
			if (this.Uptime != other.Uptime) return false;
			if (this.NetworkInbound != other.NetworkInbound) return false;
			if (this.NetworkOutbound != other.NetworkOutbound) return false;
			if (this.PingTime != other.PingTime) return false;
			if (this.PacketLoss != other.PacketLoss) return false;
			if (this.StorageFreeDisk != other.StorageFreeDisk) return false;
			if (this.JobsQueued != other.JobsQueued) return false;
			if (this.PagesQueued != other.PagesQueued) return false;
			if (this.SheetsTotal != other.SheetsTotal) return false;
			if (this.SheetsBlack != other.SheetsBlack) return false;
			if (this.SheetsColor != other.SheetsColor) return false;
			if (this.SheetsDuplex != other.SheetsDuplex) return false;
			if (this.SheetsA4 != other.SheetsA4) return false;
			if (this.SheetsA3 != other.SheetsA3) return false;
			if (this.SheetsPrint != other.SheetsPrint) return false;
			if (this.SheetsCopy != other.SheetsCopy) return false;
			if (this.SheetsScan != other.SheetsScan) return false;
			if (this.SheetsFax != other.SheetsFax) return false;
			if (this.SheetsBlackPrint != other.SheetsBlackPrint) return false;
			if (this.SheetsColorPrint != other.SheetsColorPrint) return false;
			if (this.SheetsBlackCopy != other.SheetsBlackCopy) return false;
			if (this.SheetsColorCopy != other.SheetsColorCopy) return false;
			if (this.SheetsSession != other.SheetsSession) return false;
			if (this.StatusUnreachable != other.StatusUnreachable) return false;
			if (this.StatusError != other.StatusError) return false;
			if (this.StatusOffline != other.StatusOffline) return false;
			if (this.StatusPaused != other.StatusPaused) return false;
			if (this.StatusPowerSave != other.StatusPowerSave) return false;
			if (this.StatusReady != other.StatusReady) return false;
			if (this.StatusWarmingUp != other.StatusWarmingUp) return false;
			if (this.StatusProcessing != other.StatusProcessing) return false;
			if (this.LevelTonerBlack != other.LevelTonerBlack) return false;
			if (this.LevelTonerCyan != other.LevelTonerCyan) return false;
			if (this.LevelTonerMagenta != other.LevelTonerMagenta) return false;
			if (this.LevelTonerYellow != other.LevelTonerYellow) return false;
			if (this.LevelDrumBlack != other.LevelDrumBlack) return false;
			if (this.LevelDrumCyan != other.LevelDrumCyan) return false;
			if (this.LevelDrumMagenta != other.LevelDrumMagenta) return false;
			if (this.LevelDrumYellow != other.LevelDrumYellow) return false;
			if (this.LevelFuser != other.LevelFuser) return false;
			if (this.LevelTransfer != other.LevelTransfer) return false;
			if (this.LevelWaste != other.LevelWaste) return false;
			if (this.LevelStaples != other.LevelStaples) return false;
			if (this.LevelInputTray1 != other.LevelInputTray1) return false;
			if (this.LevelInputTray2 != other.LevelInputTray2) return false;
			if (this.LevelInputTray3 != other.LevelInputTray3) return false;
			if (this.LevelInputTray4 != other.LevelInputTray4) return false;
			if (this.LevelInputManual != other.LevelInputManual) return false;
			if (this.LevelInputOther != other.LevelInputOther) return false;
			if (this.LevelOutputBin1 != other.LevelOutputBin1) return false;
			if (this.LevelOutputBin2 != other.LevelOutputBin2) return false;
			if (this.LevelOutputOther != other.LevelOutputOther) return false;
			if (this.CoverageAverage != other.CoverageAverage) return false;
			if (this.CoverageBlack != other.CoverageBlack) return false;
			if (this.CoverageCyan != other.CoverageCyan) return false;
			if (this.CoverageMagenta != other.CoverageMagenta) return false;
			if (this.CoverageYellow != other.CoverageYellow) return false;
			if (this.MovedFlag != other.MovedFlag) return false;
			return true;
		}

		///<summary>Detecte si this et other représente la même valeur, sans comparer d'éventuelles collections.<para>L'égalité est totale.</para></summary>
		public override bool Equals(IEntityInfo info)
		{
			if (ReferenceEquals(info, this))
			{
				return true;
			}
			var entity = info as QueueCounter42Entity;
			return !ReferenceEquals(entity, null) && this.Equals(entity);
		}

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, this))
			{
				return true;
			}
			
			var entity = obj as QueueCounter42Entity;
			return !ReferenceEquals(entity, null) && this.Equals(entity);
		}

		/// <summary>Lecture rapide si deux entité désignent la même ligne</summary>
		public static bool operator ==(QueueCounter42Entity a, QueueCounter42Entity b)
		{
			return a?.Equals(b) ?? ReferenceEquals(b, null);
		}

		/// <summary>Lecture rapide si deux entité désignent pas la même ligne</summary>
		public static bool operator !=(QueueCounter42Entity a, QueueCounter42Entity b)
		{
			return !(a?.Equals(b) ?? ReferenceEquals(b, null));
		}

		#endregion

		#region IBinarySerializable...

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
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
			var mode = reader.OpenEntity("QueueCounter", 65);

			if (mode == BinarySerializationMode.Compact)
				this.DeserializeFromCompactBinary(reader);
			else
				this.DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(65);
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
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("QueueCounter", 65);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[0].Name, this.Date);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[1].Name, this.Timeslot);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[2].Name, this.Level);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[3].Name, this.ServerId);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[4].Name, this.QueueId);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[5].Name, this.GroupId);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[6].Name, this.HasSnmp);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[7].Name, this.Uptime);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[8].Name, this.NetworkInbound);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[9].Name, this.NetworkOutbound);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[10].Name, this.PingTime);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[11].Name, this.PacketLoss);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[12].Name, this.StorageFreeDisk);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[13].Name, this.JobsQueued);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[14].Name, this.PagesQueued);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[15].Name, this.SheetsTotal);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[16].Name, this.SheetsBlack);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[17].Name, this.SheetsColor);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[18].Name, this.SheetsDuplex);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[19].Name, this.SheetsA4);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[20].Name, this.SheetsA3);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[21].Name, this.SheetsPrint);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[22].Name, this.SheetsCopy);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[23].Name, this.SheetsScan);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[24].Name, this.SheetsFax);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[25].Name, this.SheetsBlackPrint);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[26].Name, this.SheetsColorPrint);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[27].Name, this.SheetsBlackCopy);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[28].Name, this.SheetsColorCopy);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[29].Name, this.SheetsSession);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[30].Name, this.StatusUnreachable);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[31].Name, this.StatusError);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[32].Name, this.StatusOffline);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[33].Name, this.StatusPaused);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[34].Name, this.StatusPowerSave);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[35].Name, this.StatusReady);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[36].Name, this.StatusWarmingUp);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[37].Name, this.StatusProcessing);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[38].Name, this.LevelTonerBlack);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[39].Name, this.LevelTonerCyan);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[40].Name, this.LevelTonerMagenta);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[41].Name, this.LevelTonerYellow);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[42].Name, this.LevelDrumBlack);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[43].Name, this.LevelDrumCyan);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[44].Name, this.LevelDrumMagenta);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[45].Name, this.LevelDrumYellow);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[46].Name, this.LevelFuser);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[47].Name, this.LevelTransfer);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[48].Name, this.LevelWaste);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[49].Name, this.LevelStaples);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[50].Name, this.LevelInputTray1);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[51].Name, this.LevelInputTray2);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[52].Name, this.LevelInputTray3);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[53].Name, this.LevelInputTray4);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[54].Name, this.LevelInputManual);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[55].Name, this.LevelInputOther);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[56].Name, this.LevelOutputBin1);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[57].Name, this.LevelOutputBin2);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[58].Name, this.LevelOutputOther);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[59].Name, this.CoverageAverage);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[60].Name, this.CoverageBlack);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[61].Name, this.CoverageCyan);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[62].Name, this.CoverageMagenta);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[63].Name, this.CoverageYellow);
			writer.WriteField(QueuesCounters42Type.AttributesDefinition[64].Name, this.MovedFlag);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i=0;i < 65;i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;

				var attrDefinition = QueuesCounters42Type.Instance[name];
				if (attrDefinition == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch (attrDefinition.Index)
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
					default:
						throw new InvalidOperationException("Unknown field '" + attrDefinition.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		#endregion

		#region Surcharge fonctions Debug...

		/// <summary>Retourne une chaîne de caractères contenant toutes les informations sur cet entité</summary>
		public override string ToString()
		{
			return "QueueCounter:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			System.Text.StringBuilder s = new System.Text.StringBuilder(48);
			s.Append(this.Date.ToString());
			s.Append(':');
			s.Append(this.Timeslot.ToString(CultureInfo.InvariantCulture));
			s.Append(':');
			s.Append(this.Level.ToString(CultureInfo.InvariantCulture));
			return s.ToString();
		}

		#endregion 

	}

}

#pragma warning restore 1591
