using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.ComponentModel;
using System.Xml.Serialization;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	/// <summary>Compteurs globaux par imprimante</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class QueueCounter41Entity : Renvolia.Data.Entities.TrackableEntityInfo, IEquatable<QueueCounter41Entity>, IBinarySerializable
	{
		/// <summary>Date (tronqué) </summary>
		public DateTime Date;

		/// <summary>Slot temporel sequentiel ou 0 si global</summary>
		public long Timeslot;

		/// <summary>Niveau de l'entité</summary>
		public int Level;

		public String ServerId;

		public String QueueId;

		/// <summary>ID du groupe</summary>
		public String GroupId;

		/// <summary>Si true, un SNMP existe pour cette file</summary>
		public bool HasSnmp;

		/// <summary>Heures glissantes d'existence</summary>
		public Int32? Uptime;

		/// <summary>Données cumulées de réception en octets</summary>
		public Int64? NetworkInbound;

		/// <summary>Données cumulées d'envoi en octets</summary>
		public Int64? NetworkOutbound;

		/// <summary>Ping en ms</summary>
		public Int32? PingTime;

		/// <summary>Taux de perte</summary>
		public Int32? PacketLoss;

		/// <summary>Espace disque libre</summary>
		public Int64? StorageFreeDisk;

		/// <summary>Nombre de tâches dans la file</summary>
		public Int32? JobsQueued;

		/// <summary>Nombre de pages en attente</summary>
		public Int32? PagesQueued;

		/// <summary>Nombre de feuilles imprimées depuis le démarrage du compteur</summary>
		public Int32? SheetsTotal;

		/// <summary>Nombre de noir</summary>
		public Int32? SheetsBlack;

		/// <summary>Nombre de couleur</summary>
		public Int32? SheetsColor;

		/// <summary>Nombre de recto/verso</summary>
		public Int32? SheetsDuplex;

		/// <summary>Nombre de feuilles A4</summary>
		public Int32? SheetsA4;

		/// <summary>Nombre de feuilles A3</summary>
		public Int32? SheetsA3;

		/// <summary>Nombre de pages imprimées à partir d'un poste de travail</summary>
		public Int32? SheetsPrint;

		/// <summary>Nombre de pages imprimées sur la photocopieuse</summary>
		public Int32? SheetsCopy;

		/// <summary>Nombre de pages scannées</summary>
		public Int32? SheetsScan;

		/// <summary>Nombre de pages sorties par télécopie</summary>
		public Int32? SheetsFax;

		/// <summary>Nombre de pages noirs imprimées à partir d'un poste de travail</summary>
		public Int32? SheetsBlackPrint;

		/// <summary>Nombre de pages couleurs imprimées à partir d'un poste de travail</summary>
		public Int32? SheetsColorPrint;

		/// <summary>Nombre de pages noir sur la photocopieuse</summary>
		public Int32? SheetsBlackCopy;

		/// <summary>Nombre de pages couleur sur la photocopieuse</summary>
		public Int32? SheetsColorCopy;

		/// <summary>Nombre de pages imprimées depuis le démarrage du compteur</summary>
		public Int32? SheetsSession;

		/// <summary>Nombre de statuts injoignable détectés durant cette tranche temporelle</summary>
		public Int32? StatusUnreachable;

		/// <summary>Nombre de statuts en erreur détectés durant cette tranche temporelle</summary>
		public Int32? StatusError;

		/// <summary>Nombre de statuts hors-service détectés durant cette tranche temporelle</summary>
		public Int32? StatusOffline;

		/// <summary>Nombre de statuts en pause détectés durant cette tranche temporelle</summary>
		public Int32? StatusPaused;

		/// <summary>Nombre de statuts mise en veille détectés durant cette tranche temporelle</summary>
		public Int32? StatusPowerSave;

		/// <summary>Nombre de statuts prêt détectés durant cette tranche temporelle</summary>
		public Int32? StatusReady;

		/// <summary>Nombre de statuts chauffe en cours détectés durant cette tranche temporelle</summary>
		public Int32? StatusWarmingUp;

		/// <summary>Nombre de statuts occupé détectés durant cette tranche temporelle</summary>
		public Int32? StatusProcessing;

		/// <summary>Niveaux de toner noir</summary>
		public Int32? LevelTonerBlack;

		/// <summary>Niveaux de toner cyan</summary>
		public Int32? LevelTonerCyan;

		/// <summary>Niveaux de toner magenta</summary>
		public Int32? LevelTonerMagenta;

		/// <summary>Niveaux de toner jaune</summary>
		public Int32? LevelTonerYellow;

		/// <summary>Niveaux de tambour noir</summary>
		public Int32? LevelDrumBlack;

		/// <summary>Niveaux de tambour cyan</summary>
		public Int32? LevelDrumCyan;

		/// <summary>Niveaux de tambour magenta</summary>
		public Int32? LevelDrumMagenta;

		/// <summary>Niveaux de tambour jaune</summary>
		public Int32? LevelDrumYellow;

		/// <summary>Niveaux de fonceuse</summary>
		public Int32? LevelFuser;

		public Int32? LevelTransfer;

		public Int32? LevelWaste;

		/// <summary>Niveaux d'agrafes</summary>
		public Int32? LevelStaples;

		/// <summary>Niveau du bac d'entré 1</summary>
		public Int32? LevelInputTray1;

		/// <summary>Niveau du bac d'entré 2</summary>
		public Int32? LevelInputTray2;

		/// <summary>Niveau du bac d'entré 3</summary>
		public Int32? LevelInputTray3;

		/// <summary>Niveau du bac d'entré 4</summary>
		public Int32? LevelInputTray4;

		/// <summary>Niveau du bac d'entré manuel</summary>
		public Int32? LevelInputManual;

		public Int32? LevelInputOther;

		/// <summary>Niveau du bac bin 1</summary>
		public Int32? LevelOutputBin1;

		/// <summary>Niveau du bac bin 2</summary>
		public Int32? LevelOutputBin2;

		public Int32? LevelOutputOther;

		/// <summary>Taux moyen de couverture</summary>
		public Int32? CoverageAverage;

		/// <summary>Taux de couverture des noirs</summary>
		public Int32? CoverageBlack;

		/// <summary>Taux de couverture des cyans</summary>
		public Int32? CoverageCyan;

		/// <summary>Taux de couverture des magentas</summary>
		public Int32? CoverageMagenta;

		/// <summary>Taux de couverture des jaunes</summary>
		public Int32? CoverageYellow;

		public QueueCounter41Entity()
		{
		}

		public QueueCounter41Entity(QueueCounter41Entity source)
		{
			Contract.NotNull(source, "source");
			
			Date = source.Date;
			Timeslot = source.Timeslot;
			Level = source.Level;
			ServerId = source.ServerId;
			QueueId = source.QueueId;
			GroupId = source.GroupId;
			HasSnmp = source.HasSnmp;
			Uptime = source.Uptime;
			NetworkInbound = source.NetworkInbound;
			NetworkOutbound = source.NetworkOutbound;
			PingTime = source.PingTime;
			PacketLoss = source.PacketLoss;
			StorageFreeDisk = source.StorageFreeDisk;
			JobsQueued = source.JobsQueued;
			PagesQueued = source.PagesQueued;
			SheetsTotal = source.SheetsTotal;
			SheetsBlack = source.SheetsBlack;
			SheetsColor = source.SheetsColor;
			SheetsDuplex = source.SheetsDuplex;
			SheetsA4 = source.SheetsA4;
			SheetsA3 = source.SheetsA3;
			SheetsPrint = source.SheetsPrint;
			SheetsCopy = source.SheetsCopy;
			SheetsScan = source.SheetsScan;
			SheetsFax = source.SheetsFax;
			SheetsBlackPrint = source.SheetsBlackPrint;
			SheetsColorPrint = source.SheetsColorPrint;
			SheetsBlackCopy = source.SheetsBlackCopy;
			SheetsColorCopy = source.SheetsColorCopy;
			SheetsSession = source.SheetsSession;
			StatusUnreachable = source.StatusUnreachable;
			StatusError = source.StatusError;
			StatusOffline = source.StatusOffline;
			StatusPaused = source.StatusPaused;
			StatusPowerSave = source.StatusPowerSave;
			StatusReady = source.StatusReady;
			StatusWarmingUp = source.StatusWarmingUp;
			StatusProcessing = source.StatusProcessing;
			LevelTonerBlack = source.LevelTonerBlack;
			LevelTonerCyan = source.LevelTonerCyan;
			LevelTonerMagenta = source.LevelTonerMagenta;
			LevelTonerYellow = source.LevelTonerYellow;
			LevelDrumBlack = source.LevelDrumBlack;
			LevelDrumCyan = source.LevelDrumCyan;
			LevelDrumMagenta = source.LevelDrumMagenta;
			LevelDrumYellow = source.LevelDrumYellow;
			LevelFuser = source.LevelFuser;
			LevelTransfer = source.LevelTransfer;
			LevelWaste = source.LevelWaste;
			LevelStaples = source.LevelStaples;
			LevelInputTray1 = source.LevelInputTray1;
			LevelInputTray2 = source.LevelInputTray2;
			LevelInputTray3 = source.LevelInputTray3;
			LevelInputTray4 = source.LevelInputTray4;
			LevelInputManual = source.LevelInputManual;
			LevelInputOther = source.LevelInputOther;
			LevelOutputBin1 = source.LevelOutputBin1;
			LevelOutputBin2 = source.LevelOutputBin2;
			LevelOutputOther = source.LevelOutputOther;
			CoverageAverage = source.CoverageAverage;
			CoverageBlack = source.CoverageBlack;
			CoverageCyan = source.CoverageCyan;
			CoverageMagenta = source.CoverageMagenta;
			CoverageYellow = source.CoverageYellow;
		}

		public override Renvolia.Data.Entities.IEntityType GetEntityType()
		{
			return Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.Instance;
		}


		[XmlIgnore]
		public Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type EntityType => Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.Instance;

		public override String GetEntityName()
		{
			return "QueueCounter";
		}

		public override Int32 GetFieldsCount()
		{
			return 64;
		}
		
		public override String GetFieldName(Int32 index)
		{
			if (index < 0 || index >= 64)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 64 fields in entity QueueCounter");
			}
			return Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[index].Name;
		}
		
		public override System.Type GetFieldType(Int32 index)
		{
			if (index < 0 || index >= 64)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 64 fields in entity QueueCounter");
			}
			return Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[index].Type;
		}
		
		public override Object GetField(String field)
		{
			return GetField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.Instance.GetAttributeIndex(field));
		}
		
		public override Object GetField(Int32 index)
		{
			if (index < 0 || index >= 64)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 64 fields in entity QueueCounter");
			}
			switch (index)
			{
				case 0:
					return Date;
				case 1:
					return Timeslot;
				case 2:
					return Level;
				case 3:
					return ServerId;
				case 4:
					return QueueId;
				case 5:
					return GroupId;
				case 6:
					return HasSnmp;
				case 7:
					return Uptime;
				case 8:
					return NetworkInbound;
				case 9:
					return NetworkOutbound;
				case 10:
					return PingTime;
				case 11:
					return PacketLoss;
				case 12:
					return StorageFreeDisk;
				case 13:
					return JobsQueued;
				case 14:
					return PagesQueued;
				case 15:
					return SheetsTotal;
				case 16:
					return SheetsBlack;
				case 17:
					return SheetsColor;
				case 18:
					return SheetsDuplex;
				case 19:
					return SheetsA4;
				case 20:
					return SheetsA3;
				case 21:
					return SheetsPrint;
				case 22:
					return SheetsCopy;
				case 23:
					return SheetsScan;
				case 24:
					return SheetsFax;
				case 25:
					return SheetsBlackPrint;
				case 26:
					return SheetsColorPrint;
				case 27:
					return SheetsBlackCopy;
				case 28:
					return SheetsColorCopy;
				case 29:
					return SheetsSession;
				case 30:
					return StatusUnreachable;
				case 31:
					return StatusError;
				case 32:
					return StatusOffline;
				case 33:
					return StatusPaused;
				case 34:
					return StatusPowerSave;
				case 35:
					return StatusReady;
				case 36:
					return StatusWarmingUp;
				case 37:
					return StatusProcessing;
				case 38:
					return LevelTonerBlack;
				case 39:
					return LevelTonerCyan;
				case 40:
					return LevelTonerMagenta;
				case 41:
					return LevelTonerYellow;
				case 42:
					return LevelDrumBlack;
				case 43:
					return LevelDrumCyan;
				case 44:
					return LevelDrumMagenta;
				case 45:
					return LevelDrumYellow;
				case 46:
					return LevelFuser;
				case 47:
					return LevelTransfer;
				case 48:
					return LevelWaste;
				case 49:
					return LevelStaples;
				case 50:
					return LevelInputTray1;
				case 51:
					return LevelInputTray2;
				case 52:
					return LevelInputTray3;
				case 53:
					return LevelInputTray4;
				case 54:
					return LevelInputManual;
				case 55:
					return LevelInputOther;
				case 56:
					return LevelOutputBin1;
				case 57:
					return LevelOutputBin2;
				case 58:
					return LevelOutputOther;
				case 59:
					return CoverageAverage;
				case 60:
					return CoverageBlack;
				case 61:
					return CoverageCyan;
				case 62:
					return CoverageMagenta;
			}
			if (index == 63)
			{
				return CoverageYellow;
			}
			throw new System.InvalidOperationException($"Internal error for QueueCounter41Entity.GetField({index})");
		}

		public override String GetFieldAsString(Int32 index)
		{
			if (index < 0 || index >= 64)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 64 fields in entity QueueCounter");
			}
			switch (index)
			{
				case 0:
					return XmlEntitySerializer.ToString(Date);
				case 1:
					return XmlEntitySerializer.ToString(Timeslot);
				case 2:
					return XmlEntitySerializer.ToString(Level);
				case 3:
					return ServerId;
				case 4:
					return QueueId;
				case 5:
					return GroupId;
				case 6:
					return XmlEntitySerializer.ToString(HasSnmp);
				case 7:
					return XmlEntitySerializer.ToString(Uptime);
				case 8:
					return XmlEntitySerializer.ToString(NetworkInbound);
				case 9:
					return XmlEntitySerializer.ToString(NetworkOutbound);
				case 10:
					return XmlEntitySerializer.ToString(PingTime);
				case 11:
					return XmlEntitySerializer.ToString(PacketLoss);
				case 12:
					return XmlEntitySerializer.ToString(StorageFreeDisk);
				case 13:
					return XmlEntitySerializer.ToString(JobsQueued);
				case 14:
					return XmlEntitySerializer.ToString(PagesQueued);
				case 15:
					return XmlEntitySerializer.ToString(SheetsTotal);
				case 16:
					return XmlEntitySerializer.ToString(SheetsBlack);
				case 17:
					return XmlEntitySerializer.ToString(SheetsColor);
				case 18:
					return XmlEntitySerializer.ToString(SheetsDuplex);
				case 19:
					return XmlEntitySerializer.ToString(SheetsA4);
				case 20:
					return XmlEntitySerializer.ToString(SheetsA3);
				case 21:
					return XmlEntitySerializer.ToString(SheetsPrint);
				case 22:
					return XmlEntitySerializer.ToString(SheetsCopy);
				case 23:
					return XmlEntitySerializer.ToString(SheetsScan);
				case 24:
					return XmlEntitySerializer.ToString(SheetsFax);
				case 25:
					return XmlEntitySerializer.ToString(SheetsBlackPrint);
				case 26:
					return XmlEntitySerializer.ToString(SheetsColorPrint);
				case 27:
					return XmlEntitySerializer.ToString(SheetsBlackCopy);
				case 28:
					return XmlEntitySerializer.ToString(SheetsColorCopy);
				case 29:
					return XmlEntitySerializer.ToString(SheetsSession);
				case 30:
					return XmlEntitySerializer.ToString(StatusUnreachable);
				case 31:
					return XmlEntitySerializer.ToString(StatusError);
				case 32:
					return XmlEntitySerializer.ToString(StatusOffline);
				case 33:
					return XmlEntitySerializer.ToString(StatusPaused);
				case 34:
					return XmlEntitySerializer.ToString(StatusPowerSave);
				case 35:
					return XmlEntitySerializer.ToString(StatusReady);
				case 36:
					return XmlEntitySerializer.ToString(StatusWarmingUp);
				case 37:
					return XmlEntitySerializer.ToString(StatusProcessing);
				case 38:
					return XmlEntitySerializer.ToString(LevelTonerBlack);
				case 39:
					return XmlEntitySerializer.ToString(LevelTonerCyan);
				case 40:
					return XmlEntitySerializer.ToString(LevelTonerMagenta);
				case 41:
					return XmlEntitySerializer.ToString(LevelTonerYellow);
				case 42:
					return XmlEntitySerializer.ToString(LevelDrumBlack);
				case 43:
					return XmlEntitySerializer.ToString(LevelDrumCyan);
				case 44:
					return XmlEntitySerializer.ToString(LevelDrumMagenta);
				case 45:
					return XmlEntitySerializer.ToString(LevelDrumYellow);
				case 46:
					return XmlEntitySerializer.ToString(LevelFuser);
				case 47:
					return XmlEntitySerializer.ToString(LevelTransfer);
				case 48:
					return XmlEntitySerializer.ToString(LevelWaste);
				case 49:
					return XmlEntitySerializer.ToString(LevelStaples);
				case 50:
					return XmlEntitySerializer.ToString(LevelInputTray1);
				case 51:
					return XmlEntitySerializer.ToString(LevelInputTray2);
				case 52:
					return XmlEntitySerializer.ToString(LevelInputTray3);
				case 53:
					return XmlEntitySerializer.ToString(LevelInputTray4);
				case 54:
					return XmlEntitySerializer.ToString(LevelInputManual);
				case 55:
					return XmlEntitySerializer.ToString(LevelInputOther);
				case 56:
					return XmlEntitySerializer.ToString(LevelOutputBin1);
				case 57:
					return XmlEntitySerializer.ToString(LevelOutputBin2);
				case 58:
					return XmlEntitySerializer.ToString(LevelOutputOther);
				case 59:
					return XmlEntitySerializer.ToString(CoverageAverage);
				case 60:
					return XmlEntitySerializer.ToString(CoverageBlack);
				case 61:
					return XmlEntitySerializer.ToString(CoverageCyan);
				case 62:
					return XmlEntitySerializer.ToString(CoverageMagenta);
			}
			if (index == 63)
			{
				return XmlEntitySerializer.ToString(CoverageYellow);
			}
			throw new System.InvalidOperationException($"Internal error for QueueCounter41Entity.GetField({index})");
		}
		
		public override void SetField(String field, Object value)
		{
			SetField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.Instance.GetAttributeIndex(field), value);
		}
		
		public override void SetField(Int32 index, Object value)
		{
			if (index < 0 || index >= 64)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 64 fields in entity QueueCounter");
			}
			switch (index)
			{
				case 0:
					Date = (value == null) ? System.DateTime.MinValue : ((System.DateTime)value);
					return;
				case 1:
					Timeslot = (value == null) ? 0 : ((System.Int64)value);
					return;
				case 2:
					Level = (value == null) ? 0 : ((System.Int32)value);
					return;
				case 3:
					ServerId = ((System.String)value);
					return;
				case 4:
					QueueId = ((System.String)value);
					return;
				case 5:
					GroupId = ((System.String)value);
					return;
				case 6:
					HasSnmp = (value == null) ? false : ((System.Boolean)value);
					return;
				case 7:
					Uptime = ((System.Nullable<System.Int32>)value);
					return;
				case 8:
					NetworkInbound = ((System.Nullable<System.Int64>)value);
					return;
				case 9:
					NetworkOutbound = ((System.Nullable<System.Int64>)value);
					return;
				case 10:
					PingTime = ((System.Nullable<System.Int32>)value);
					return;
				case 11:
					PacketLoss = ((System.Nullable<System.Int32>)value);
					return;
				case 12:
					StorageFreeDisk = ((System.Nullable<System.Int64>)value);
					return;
				case 13:
					JobsQueued = ((System.Nullable<System.Int32>)value);
					return;
				case 14:
					PagesQueued = ((System.Nullable<System.Int32>)value);
					return;
				case 15:
					SheetsTotal = ((System.Nullable<System.Int32>)value);
					return;
				case 16:
					SheetsBlack = ((System.Nullable<System.Int32>)value);
					return;
				case 17:
					SheetsColor = ((System.Nullable<System.Int32>)value);
					return;
				case 18:
					SheetsDuplex = ((System.Nullable<System.Int32>)value);
					return;
				case 19:
					SheetsA4 = ((System.Nullable<System.Int32>)value);
					return;
				case 20:
					SheetsA3 = ((System.Nullable<System.Int32>)value);
					return;
				case 21:
					SheetsPrint = ((System.Nullable<System.Int32>)value);
					return;
				case 22:
					SheetsCopy = ((System.Nullable<System.Int32>)value);
					return;
				case 23:
					SheetsScan = ((System.Nullable<System.Int32>)value);
					return;
				case 24:
					SheetsFax = ((System.Nullable<System.Int32>)value);
					return;
				case 25:
					SheetsBlackPrint = ((System.Nullable<System.Int32>)value);
					return;
				case 26:
					SheetsColorPrint = ((System.Nullable<System.Int32>)value);
					return;
				case 27:
					SheetsBlackCopy = ((System.Nullable<System.Int32>)value);
					return;
				case 28:
					SheetsColorCopy = ((System.Nullable<System.Int32>)value);
					return;
				case 29:
					SheetsSession = ((System.Nullable<System.Int32>)value);
					return;
				case 30:
					StatusUnreachable = ((System.Nullable<System.Int32>)value);
					return;
				case 31:
					StatusError = ((System.Nullable<System.Int32>)value);
					return;
				case 32:
					StatusOffline = ((System.Nullable<System.Int32>)value);
					return;
				case 33:
					StatusPaused = ((System.Nullable<System.Int32>)value);
					return;
				case 34:
					StatusPowerSave = ((System.Nullable<System.Int32>)value);
					return;
				case 35:
					StatusReady = ((System.Nullable<System.Int32>)value);
					return;
				case 36:
					StatusWarmingUp = ((System.Nullable<System.Int32>)value);
					return;
				case 37:
					StatusProcessing = ((System.Nullable<System.Int32>)value);
					return;
				case 38:
					LevelTonerBlack = ((System.Nullable<System.Int32>)value);
					return;
				case 39:
					LevelTonerCyan = ((System.Nullable<System.Int32>)value);
					return;
				case 40:
					LevelTonerMagenta = ((System.Nullable<System.Int32>)value);
					return;
				case 41:
					LevelTonerYellow = ((System.Nullable<System.Int32>)value);
					return;
				case 42:
					LevelDrumBlack = ((System.Nullable<System.Int32>)value);
					return;
				case 43:
					LevelDrumCyan = ((System.Nullable<System.Int32>)value);
					return;
				case 44:
					LevelDrumMagenta = ((System.Nullable<System.Int32>)value);
					return;
				case 45:
					LevelDrumYellow = ((System.Nullable<System.Int32>)value);
					return;
				case 46:
					LevelFuser = ((System.Nullable<System.Int32>)value);
					return;
				case 47:
					LevelTransfer = ((System.Nullable<System.Int32>)value);
					return;
				case 48:
					LevelWaste = ((System.Nullable<System.Int32>)value);
					return;
				case 49:
					LevelStaples = ((System.Nullable<System.Int32>)value);
					return;
				case 50:
					LevelInputTray1 = ((System.Nullable<System.Int32>)value);
					return;
				case 51:
					LevelInputTray2 = ((System.Nullable<System.Int32>)value);
					return;
				case 52:
					LevelInputTray3 = ((System.Nullable<System.Int32>)value);
					return;
				case 53:
					LevelInputTray4 = ((System.Nullable<System.Int32>)value);
					return;
				case 54:
					LevelInputManual = ((System.Nullable<System.Int32>)value);
					return;
				case 55:
					LevelInputOther = ((System.Nullable<System.Int32>)value);
					return;
				case 56:
					LevelOutputBin1 = ((System.Nullable<System.Int32>)value);
					return;
				case 57:
					LevelOutputBin2 = ((System.Nullable<System.Int32>)value);
					return;
				case 58:
					LevelOutputOther = ((System.Nullable<System.Int32>)value);
					return;
				case 59:
					CoverageAverage = ((System.Nullable<System.Int32>)value);
					return;
				case 60:
					CoverageBlack = ((System.Nullable<System.Int32>)value);
					return;
				case 61:
					CoverageCyan = ((System.Nullable<System.Int32>)value);
					return;
				case 62:
					CoverageMagenta = ((System.Nullable<System.Int32>)value);
					return;
			}
			if (index == 63)
			{
				CoverageYellow = ((System.Nullable<System.Int32>)value);
				return;
			}
			throw new System.InvalidOperationException($"Internal error for QueueCounter41Entity.GetField({index})");
		}

		public override void SetFieldFromString(Int32 index, System.String value)
		{
			if (index < 0 || index >= 64)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 64 fields in entity QueueCounter");
			}
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0:
					Date = XmlEntitySerializer.ToDateTime(value);
					return;
				case 1:
					Timeslot = XmlEntitySerializer.ToLong(value);
					return;
				case 2:
					Level = XmlEntitySerializer.ToInt(value);
					return;
				case 3:
					ServerId = value;
					return;
				case 4:
					QueueId = value;
					return;
				case 5:
					GroupId = value;
					return;
				case 6:
					HasSnmp = XmlEntitySerializer.ToBool(value);
					return;
				case 7:
					Uptime = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 8:
					NetworkInbound = XmlEntitySerializer.ToLongNullable(value);
					return;
				case 9:
					NetworkOutbound = XmlEntitySerializer.ToLongNullable(value);
					return;
				case 10:
					PingTime = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 11:
					PacketLoss = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 12:
					StorageFreeDisk = XmlEntitySerializer.ToLongNullable(value);
					return;
				case 13:
					JobsQueued = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 14:
					PagesQueued = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 15:
					SheetsTotal = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 16:
					SheetsBlack = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 17:
					SheetsColor = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 18:
					SheetsDuplex = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 19:
					SheetsA4 = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 20:
					SheetsA3 = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 21:
					SheetsPrint = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 22:
					SheetsCopy = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 23:
					SheetsScan = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 24:
					SheetsFax = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 25:
					SheetsBlackPrint = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 26:
					SheetsColorPrint = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 27:
					SheetsBlackCopy = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 28:
					SheetsColorCopy = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 29:
					SheetsSession = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 30:
					StatusUnreachable = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 31:
					StatusError = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 32:
					StatusOffline = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 33:
					StatusPaused = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 34:
					StatusPowerSave = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 35:
					StatusReady = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 36:
					StatusWarmingUp = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 37:
					StatusProcessing = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 38:
					LevelTonerBlack = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 39:
					LevelTonerCyan = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 40:
					LevelTonerMagenta = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 41:
					LevelTonerYellow = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 42:
					LevelDrumBlack = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 43:
					LevelDrumCyan = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 44:
					LevelDrumMagenta = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 45:
					LevelDrumYellow = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 46:
					LevelFuser = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 47:
					LevelTransfer = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 48:
					LevelWaste = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 49:
					LevelStaples = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 50:
					LevelInputTray1 = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 51:
					LevelInputTray2 = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 52:
					LevelInputTray3 = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 53:
					LevelInputTray4 = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 54:
					LevelInputManual = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 55:
					LevelInputOther = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 56:
					LevelOutputBin1 = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 57:
					LevelOutputBin2 = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 58:
					LevelOutputOther = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 59:
					CoverageAverage = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 60:
					CoverageBlack = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 61:
					CoverageCyan = XmlEntitySerializer.ToIntNullable(value);
					return;
				case 62:
					CoverageMagenta = XmlEntitySerializer.ToIntNullable(value);
					return;
			}
			if (index == 63)
			{
				CoverageYellow = XmlEntitySerializer.ToIntNullable(value);
				return;
			}
			throw new System.InvalidOperationException($"Internal error for QueueCounter41Entity.SetFieldFromString({index})");
		}

		public override Renvolia.Data.Entities.IEntityInfo Copy()
		{
			return new QueueCounter41Entity(this);
		}
		public QueueCounter41Entity Duplicate()
		{
			return new QueueCounter41Entity(this);
		}

		public override bool IsSame(Renvolia.Data.Entities.IEntityInfo info)
		{
			if (info == null) return false;
			if (ReferenceEquals(this, info)) return true;
			var tmp = info as QueueCounter41Entity;
			if ((object)tmp == null) return false;
			if (Date != tmp.Date) return false;
			if (Timeslot != tmp.Timeslot) return false;
			if (Level != tmp.Level) return false;
			return true;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				var hashCode = 0;
				{ hashCode ^= Date.GetHashCode(); }
				{ hashCode ^= Timeslot.GetHashCode(); }
				{ hashCode ^= Level.GetHashCode(); }
				return hashCode;
			}
		}

		protected override Boolean CheckNotNullConstraints(out Int32 fieldIndex)
		{
			if (Date == System.DateTime.MinValue)
			{
				fieldIndex = 0;
				return false;
			}
			if (ServerId == null)
			{
				fieldIndex = 3;
				return false;
			}
			if (QueueId == null)
			{
				fieldIndex = 4;
				return false;
			}
			if (GroupId == null)
			{
				fieldIndex = 5;
				return false;
			}
			fieldIndex = -1;
			return true;
		}
		public bool Equals(QueueCounter41Entity other)
		{
			// == same reference
			if (ReferenceEquals(other, this)) return true;
			// != different types, or nulls
			if ((object)other == null) return false;
			if (Date != other.Date) return false;
			if (Timeslot != other.Timeslot) return false;
			if (Level != other.Level) return false;
			if (ServerId != other.ServerId) return false;
			if (QueueId != other.QueueId) return false;
			if (GroupId != other.GroupId) return false;
			if (HasSnmp != other.HasSnmp) return false;
			if (Uptime != other.Uptime) return false;
			if (NetworkInbound != other.NetworkInbound) return false;
			if (NetworkOutbound != other.NetworkOutbound) return false;
			if (PingTime != other.PingTime) return false;
			if (PacketLoss != other.PacketLoss) return false;
			if (StorageFreeDisk != other.StorageFreeDisk) return false;
			if (JobsQueued != other.JobsQueued) return false;
			if (PagesQueued != other.PagesQueued) return false;
			if (SheetsTotal != other.SheetsTotal) return false;
			if (SheetsBlack != other.SheetsBlack) return false;
			if (SheetsColor != other.SheetsColor) return false;
			if (SheetsDuplex != other.SheetsDuplex) return false;
			if (SheetsA4 != other.SheetsA4) return false;
			if (SheetsA3 != other.SheetsA3) return false;
			if (SheetsPrint != other.SheetsPrint) return false;
			if (SheetsCopy != other.SheetsCopy) return false;
			if (SheetsScan != other.SheetsScan) return false;
			if (SheetsFax != other.SheetsFax) return false;
			if (SheetsBlackPrint != other.SheetsBlackPrint) return false;
			if (SheetsColorPrint != other.SheetsColorPrint) return false;
			if (SheetsBlackCopy != other.SheetsBlackCopy) return false;
			if (SheetsColorCopy != other.SheetsColorCopy) return false;
			if (SheetsSession != other.SheetsSession) return false;
			if (StatusUnreachable != other.StatusUnreachable) return false;
			if (StatusError != other.StatusError) return false;
			if (StatusOffline != other.StatusOffline) return false;
			if (StatusPaused != other.StatusPaused) return false;
			if (StatusPowerSave != other.StatusPowerSave) return false;
			if (StatusReady != other.StatusReady) return false;
			if (StatusWarmingUp != other.StatusWarmingUp) return false;
			if (StatusProcessing != other.StatusProcessing) return false;
			if (LevelTonerBlack != other.LevelTonerBlack) return false;
			if (LevelTonerCyan != other.LevelTonerCyan) return false;
			if (LevelTonerMagenta != other.LevelTonerMagenta) return false;
			if (LevelTonerYellow != other.LevelTonerYellow) return false;
			if (LevelDrumBlack != other.LevelDrumBlack) return false;
			if (LevelDrumCyan != other.LevelDrumCyan) return false;
			if (LevelDrumMagenta != other.LevelDrumMagenta) return false;
			if (LevelDrumYellow != other.LevelDrumYellow) return false;
			if (LevelFuser != other.LevelFuser) return false;
			if (LevelTransfer != other.LevelTransfer) return false;
			if (LevelWaste != other.LevelWaste) return false;
			if (LevelStaples != other.LevelStaples) return false;
			if (LevelInputTray1 != other.LevelInputTray1) return false;
			if (LevelInputTray2 != other.LevelInputTray2) return false;
			if (LevelInputTray3 != other.LevelInputTray3) return false;
			if (LevelInputTray4 != other.LevelInputTray4) return false;
			if (LevelInputManual != other.LevelInputManual) return false;
			if (LevelInputOther != other.LevelInputOther) return false;
			if (LevelOutputBin1 != other.LevelOutputBin1) return false;
			if (LevelOutputBin2 != other.LevelOutputBin2) return false;
			if (LevelOutputOther != other.LevelOutputOther) return false;
			if (CoverageAverage != other.CoverageAverage) return false;
			if (CoverageBlack != other.CoverageBlack) return false;
			if (CoverageCyan != other.CoverageCyan) return false;
			if (CoverageMagenta != other.CoverageMagenta) return false;
			if (CoverageYellow != other.CoverageYellow) return false;
			return true;
		}

		public override bool Equals(Renvolia.Data.Entities.IEntityInfo info)
		{
			// == same reference
			if (ReferenceEquals(info, this)) return true;
			// != different types, or nulls
			var other = info as QueueCounter41Entity;
			return (object)other != null && Equals(other);
		}

		public override bool Equals(Object obj)
		{
			// == same reference
			if (ReferenceEquals(obj, this)) return true;
			// != different types, or nulls
			var other = obj as QueueCounter41Entity;
			return (object)other != null && Equals(other);
		}

		public static bool operator ==(QueueCounter41Entity a, QueueCounter41Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		public static bool operator!=(QueueCounter41Entity a, QueueCounter41Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));
			switch (mode)
			{
				case BinarySerializationMode.Compact:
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
			Contract.NotNull(reader, nameof(reader));
			switch (reader.OpenEntity("QueueCounter", 64))
			{
				case BinarySerializationMode.Compact:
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

			writer.BeginEntity(64);
			
			writer.Write(Date);
			writer.Write(Timeslot);
			writer.Write(Level);
			writer.Write(ServerId);
			writer.Write(QueueId);
			writer.Write(GroupId);
			writer.Write(HasSnmp);
			writer.Write(Uptime);
			writer.Write(NetworkInbound);
			writer.Write(NetworkOutbound);
			writer.Write(PingTime);
			writer.Write(PacketLoss);
			writer.Write(StorageFreeDisk);
			writer.Write(JobsQueued);
			writer.Write(PagesQueued);
			writer.Write(SheetsTotal);
			writer.Write(SheetsBlack);
			writer.Write(SheetsColor);
			writer.Write(SheetsDuplex);
			writer.Write(SheetsA4);
			writer.Write(SheetsA3);
			writer.Write(SheetsPrint);
			writer.Write(SheetsCopy);
			writer.Write(SheetsScan);
			writer.Write(SheetsFax);
			writer.Write(SheetsBlackPrint);
			writer.Write(SheetsColorPrint);
			writer.Write(SheetsBlackCopy);
			writer.Write(SheetsColorCopy);
			writer.Write(SheetsSession);
			writer.Write(StatusUnreachable);
			writer.Write(StatusError);
			writer.Write(StatusOffline);
			writer.Write(StatusPaused);
			writer.Write(StatusPowerSave);
			writer.Write(StatusReady);
			writer.Write(StatusWarmingUp);
			writer.Write(StatusProcessing);
			writer.Write(LevelTonerBlack);
			writer.Write(LevelTonerCyan);
			writer.Write(LevelTonerMagenta);
			writer.Write(LevelTonerYellow);
			writer.Write(LevelDrumBlack);
			writer.Write(LevelDrumCyan);
			writer.Write(LevelDrumMagenta);
			writer.Write(LevelDrumYellow);
			writer.Write(LevelFuser);
			writer.Write(LevelTransfer);
			writer.Write(LevelWaste);
			writer.Write(LevelStaples);
			writer.Write(LevelInputTray1);
			writer.Write(LevelInputTray2);
			writer.Write(LevelInputTray3);
			writer.Write(LevelInputTray4);
			writer.Write(LevelInputManual);
			writer.Write(LevelInputOther);
			writer.Write(LevelOutputBin1);
			writer.Write(LevelOutputBin2);
			writer.Write(LevelOutputOther);
			writer.Write(CoverageAverage);
			writer.Write(CoverageBlack);
			writer.Write(CoverageCyan);
			writer.Write(CoverageMagenta);
			writer.Write(CoverageYellow);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{

			Date = reader.ReadFieldDateTime();
			Timeslot = reader.ReadFieldLong();
			Level = reader.ReadFieldInt();
			ServerId = reader.ReadFieldString();
			QueueId = reader.ReadFieldString();
			GroupId = reader.ReadFieldString();
			HasSnmp = reader.ReadFieldBoolean();
			Uptime = reader.ReadFieldIntNullable();
			NetworkInbound = reader.ReadFieldLongNullable();
			NetworkOutbound = reader.ReadFieldLongNullable();
			PingTime = reader.ReadFieldIntNullable();
			PacketLoss = reader.ReadFieldIntNullable();
			StorageFreeDisk = reader.ReadFieldLongNullable();
			JobsQueued = reader.ReadFieldIntNullable();
			PagesQueued = reader.ReadFieldIntNullable();
			SheetsTotal = reader.ReadFieldIntNullable();
			SheetsBlack = reader.ReadFieldIntNullable();
			SheetsColor = reader.ReadFieldIntNullable();
			SheetsDuplex = reader.ReadFieldIntNullable();
			SheetsA4 = reader.ReadFieldIntNullable();
			SheetsA3 = reader.ReadFieldIntNullable();
			SheetsPrint = reader.ReadFieldIntNullable();
			SheetsCopy = reader.ReadFieldIntNullable();
			SheetsScan = reader.ReadFieldIntNullable();
			SheetsFax = reader.ReadFieldIntNullable();
			SheetsBlackPrint = reader.ReadFieldIntNullable();
			SheetsColorPrint = reader.ReadFieldIntNullable();
			SheetsBlackCopy = reader.ReadFieldIntNullable();
			SheetsColorCopy = reader.ReadFieldIntNullable();
			SheetsSession = reader.ReadFieldIntNullable();
			StatusUnreachable = reader.ReadFieldIntNullable();
			StatusError = reader.ReadFieldIntNullable();
			StatusOffline = reader.ReadFieldIntNullable();
			StatusPaused = reader.ReadFieldIntNullable();
			StatusPowerSave = reader.ReadFieldIntNullable();
			StatusReady = reader.ReadFieldIntNullable();
			StatusWarmingUp = reader.ReadFieldIntNullable();
			StatusProcessing = reader.ReadFieldIntNullable();
			LevelTonerBlack = reader.ReadFieldIntNullable();
			LevelTonerCyan = reader.ReadFieldIntNullable();
			LevelTonerMagenta = reader.ReadFieldIntNullable();
			LevelTonerYellow = reader.ReadFieldIntNullable();
			LevelDrumBlack = reader.ReadFieldIntNullable();
			LevelDrumCyan = reader.ReadFieldIntNullable();
			LevelDrumMagenta = reader.ReadFieldIntNullable();
			LevelDrumYellow = reader.ReadFieldIntNullable();
			LevelFuser = reader.ReadFieldIntNullable();
			LevelTransfer = reader.ReadFieldIntNullable();
			LevelWaste = reader.ReadFieldIntNullable();
			LevelStaples = reader.ReadFieldIntNullable();
			LevelInputTray1 = reader.ReadFieldIntNullable();
			LevelInputTray2 = reader.ReadFieldIntNullable();
			LevelInputTray3 = reader.ReadFieldIntNullable();
			LevelInputTray4 = reader.ReadFieldIntNullable();
			LevelInputManual = reader.ReadFieldIntNullable();
			LevelInputOther = reader.ReadFieldIntNullable();
			LevelOutputBin1 = reader.ReadFieldIntNullable();
			LevelOutputBin2 = reader.ReadFieldIntNullable();
			LevelOutputOther = reader.ReadFieldIntNullable();
			CoverageAverage = reader.ReadFieldIntNullable();
			CoverageBlack = reader.ReadFieldIntNullable();
			CoverageCyan = reader.ReadFieldIntNullable();
			CoverageMagenta = reader.ReadFieldIntNullable();
			CoverageYellow = reader.ReadFieldIntNullable();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("QueueCounter", 64);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[0].Name, Date);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[1].Name, Timeslot);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[2].Name, Level);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[3].Name, ServerId);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[4].Name, QueueId);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[5].Name, GroupId);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[6].Name, HasSnmp);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[7].Name, Uptime);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[8].Name, NetworkInbound);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[9].Name, NetworkOutbound);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[10].Name, PingTime);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[11].Name, PacketLoss);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[12].Name, StorageFreeDisk);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[13].Name, JobsQueued);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[14].Name, PagesQueued);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[15].Name, SheetsTotal);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[16].Name, SheetsBlack);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[17].Name, SheetsColor);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[18].Name, SheetsDuplex);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[19].Name, SheetsA4);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[20].Name, SheetsA3);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[21].Name, SheetsPrint);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[22].Name, SheetsCopy);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[23].Name, SheetsScan);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[24].Name, SheetsFax);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[25].Name, SheetsBlackPrint);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[26].Name, SheetsColorPrint);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[27].Name, SheetsBlackCopy);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[28].Name, SheetsColorCopy);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[29].Name, SheetsSession);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[30].Name, StatusUnreachable);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[31].Name, StatusError);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[32].Name, StatusOffline);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[33].Name, StatusPaused);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[34].Name, StatusPowerSave);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[35].Name, StatusReady);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[36].Name, StatusWarmingUp);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[37].Name, StatusProcessing);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[38].Name, LevelTonerBlack);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[39].Name, LevelTonerCyan);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[40].Name, LevelTonerMagenta);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[41].Name, LevelTonerYellow);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[42].Name, LevelDrumBlack);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[43].Name, LevelDrumCyan);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[44].Name, LevelDrumMagenta);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[45].Name, LevelDrumYellow);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[46].Name, LevelFuser);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[47].Name, LevelTransfer);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[48].Name, LevelWaste);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[49].Name, LevelStaples);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[50].Name, LevelInputTray1);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[51].Name, LevelInputTray2);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[52].Name, LevelInputTray3);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[53].Name, LevelInputTray4);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[54].Name, LevelInputManual);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[55].Name, LevelInputOther);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[56].Name, LevelOutputBin1);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[57].Name, LevelOutputBin2);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[58].Name, LevelOutputOther);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[59].Name, CoverageAverage);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[60].Name, CoverageBlack);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[61].Name, CoverageCyan);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[62].Name, CoverageMagenta);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.AttributesDefinition[63].Name, CoverageYellow);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for( int i = 0; i < 64; i++)
			{
				var name = reader.ReadNextFieldName();
				if (name == null) return;
				var attrib = Renvolia.Watchdoc.Statistics.Entities.Legacy.QueuesCounters41Type.Instance[name];
				if (attrib == null)
				{
					throw new System.InvalidOperationException("Unknown field '" + name + "'");
				}
				switch (attrib.Index)
				{
					case 0:
						Date = reader.ReadFieldDateTime();
						break;
					case 1:
						Timeslot = reader.ReadFieldLong();
						break;
					case 2:
						Level = reader.ReadFieldInt();
						break;
					case 3:
						ServerId = reader.ReadFieldString();
						break;
					case 4:
						QueueId = reader.ReadFieldString();
						break;
					case 5:
						GroupId = reader.ReadFieldString();
						break;
					case 6:
						HasSnmp = reader.ReadFieldBoolean();
						break;
					case 7:
						Uptime = reader.ReadFieldIntNullable();
						break;
					case 8:
						NetworkInbound = reader.ReadFieldLongNullable();
						break;
					case 9:
						NetworkOutbound = reader.ReadFieldLongNullable();
						break;
					case 10:
						PingTime = reader.ReadFieldIntNullable();
						break;
					case 11:
						PacketLoss = reader.ReadFieldIntNullable();
						break;
					case 12:
						StorageFreeDisk = reader.ReadFieldLongNullable();
						break;
					case 13:
						JobsQueued = reader.ReadFieldIntNullable();
						break;
					case 14:
						PagesQueued = reader.ReadFieldIntNullable();
						break;
					case 15:
						SheetsTotal = reader.ReadFieldIntNullable();
						break;
					case 16:
						SheetsBlack = reader.ReadFieldIntNullable();
						break;
					case 17:
						SheetsColor = reader.ReadFieldIntNullable();
						break;
					case 18:
						SheetsDuplex = reader.ReadFieldIntNullable();
						break;
					case 19:
						SheetsA4 = reader.ReadFieldIntNullable();
						break;
					case 20:
						SheetsA3 = reader.ReadFieldIntNullable();
						break;
					case 21:
						SheetsPrint = reader.ReadFieldIntNullable();
						break;
					case 22:
						SheetsCopy = reader.ReadFieldIntNullable();
						break;
					case 23:
						SheetsScan = reader.ReadFieldIntNullable();
						break;
					case 24:
						SheetsFax = reader.ReadFieldIntNullable();
						break;
					case 25:
						SheetsBlackPrint = reader.ReadFieldIntNullable();
						break;
					case 26:
						SheetsColorPrint = reader.ReadFieldIntNullable();
						break;
					case 27:
						SheetsBlackCopy = reader.ReadFieldIntNullable();
						break;
					case 28:
						SheetsColorCopy = reader.ReadFieldIntNullable();
						break;
					case 29:
						SheetsSession = reader.ReadFieldIntNullable();
						break;
					case 30:
						StatusUnreachable = reader.ReadFieldIntNullable();
						break;
					case 31:
						StatusError = reader.ReadFieldIntNullable();
						break;
					case 32:
						StatusOffline = reader.ReadFieldIntNullable();
						break;
					case 33:
						StatusPaused = reader.ReadFieldIntNullable();
						break;
					case 34:
						StatusPowerSave = reader.ReadFieldIntNullable();
						break;
					case 35:
						StatusReady = reader.ReadFieldIntNullable();
						break;
					case 36:
						StatusWarmingUp = reader.ReadFieldIntNullable();
						break;
					case 37:
						StatusProcessing = reader.ReadFieldIntNullable();
						break;
					case 38:
						LevelTonerBlack = reader.ReadFieldIntNullable();
						break;
					case 39:
						LevelTonerCyan = reader.ReadFieldIntNullable();
						break;
					case 40:
						LevelTonerMagenta = reader.ReadFieldIntNullable();
						break;
					case 41:
						LevelTonerYellow = reader.ReadFieldIntNullable();
						break;
					case 42:
						LevelDrumBlack = reader.ReadFieldIntNullable();
						break;
					case 43:
						LevelDrumCyan = reader.ReadFieldIntNullable();
						break;
					case 44:
						LevelDrumMagenta = reader.ReadFieldIntNullable();
						break;
					case 45:
						LevelDrumYellow = reader.ReadFieldIntNullable();
						break;
					case 46:
						LevelFuser = reader.ReadFieldIntNullable();
						break;
					case 47:
						LevelTransfer = reader.ReadFieldIntNullable();
						break;
					case 48:
						LevelWaste = reader.ReadFieldIntNullable();
						break;
					case 49:
						LevelStaples = reader.ReadFieldIntNullable();
						break;
					case 50:
						LevelInputTray1 = reader.ReadFieldIntNullable();
						break;
					case 51:
						LevelInputTray2 = reader.ReadFieldIntNullable();
						break;
					case 52:
						LevelInputTray3 = reader.ReadFieldIntNullable();
						break;
					case 53:
						LevelInputTray4 = reader.ReadFieldIntNullable();
						break;
					case 54:
						LevelInputManual = reader.ReadFieldIntNullable();
						break;
					case 55:
						LevelInputOther = reader.ReadFieldIntNullable();
						break;
					case 56:
						LevelOutputBin1 = reader.ReadFieldIntNullable();
						break;
					case 57:
						LevelOutputBin2 = reader.ReadFieldIntNullable();
						break;
					case 58:
						LevelOutputOther = reader.ReadFieldIntNullable();
						break;
					case 59:
						CoverageAverage = reader.ReadFieldIntNullable();
						break;
					case 60:
						CoverageBlack = reader.ReadFieldIntNullable();
						break;
					case 61:
						CoverageCyan = reader.ReadFieldIntNullable();
						break;
					case 62:
						CoverageMagenta = reader.ReadFieldIntNullable();
						break;
					case 63:
						CoverageYellow = reader.ReadFieldIntNullable();
						break;
					default:
						throw new System.InvalidOperationException("Unknown field '" + attrib.Name + "'");
				}
			}
			reader.CloseEntity();
		}
		public override string ToString()
		{
			return "QueueCounter:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override String GetTrackingId()
		{
			return Date.ToString() + ":" + Timeslot.ToString(CultureInfo.InvariantCulture) + ":" + Level.ToString(CultureInfo.InvariantCulture);
		}
	}
}
