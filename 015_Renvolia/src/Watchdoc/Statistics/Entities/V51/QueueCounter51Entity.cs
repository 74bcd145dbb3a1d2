using System.Linq;
using System.Diagnostics.CodeAnalysis;
#pragma warning disable 618

#pragma warning disable 1591

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System;
	using System.ComponentModel;
	using System.Data.Common;
	using System.CodeDom.Compiler;
	using System.Reflection;
	using System.Xml.Serialization;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	
/// <summary>
/// Compteur de la queue.
/// </summary>
[Serializable]	[GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
public sealed class QueueCounter51Entity : TrackableEntityInfo, IEquatable<QueueCounter51Entity>, Renvolia.Data.Entities.IBinarySerializable
{

// members

	/// <summary>Date sur 5mn.</summary>
	public DateTime Date;

	/// <summary>Temps du jour (HHMMSS).</summary>
	public int Timeslot;

	/// <summary>Niveau d'arborescence (0=serveur 1=serveuroutput 2=portqueue 3=queueoutput).</summary>
	public int Level;

	/// <summary>Serveur, ou serveur de la queue.</summary>
	public string ServerId;

	/// <summary>Queue.</summary>
	public string QueueId;

	/// <summary>Groupe</summary>
	public string GroupId;

	/// <summary>Indique si lesd données SNMP sont présentes.</summary>
	public bool HasSnmp;

	/// <summary>Temps en seconde depuis le dernier demarrage de l'equipement anmt.</summary>
	public Int32? Uptime;

	/// <summary>Octets reçu par l'interface réseau anmt.</summary>
	public Int64? NetworkInbound;

	/// <summary>Octets émis par l'interface réseau anmt.</summary>
	public Int64? NetworkOutbound;

	/// <summary>Temps de la derniere réponse SNMP de l'équipement anmt.</summary>
	public Single? PingTime;

	/// <summary>Taux de perte de trame réseau anmt.</summary>
	public Int32? PacketLoss;

	/// <summary>Espace libre sur le disque de l'equipement anmt.</summary>
	public Int64? StorageFreeDisk;

	/// <summary>Nombre de jobs dans la queue en cours.</summary>
	public Int32? JobsQueued;

	/// <summary>Nombre de pages dans la queue en cours.</summary>
	public Int32? PagesQueued;

	/// <summary>Nombre de pages total imprimées ou copiées</summary>
	public Int32? SheetsTotal;

	/// <summary>Nombre de pages total en noir</summary>
	public Int32? SheetsBlack;

	/// <summary>Nombre de pages total en couleur</summary>
	public Int32? SheetsColor;

	/// <summary>Nombre de pages total en duplex</summary>
	public Int32? SheetsDuplex;

	/// <summary>Nombre de pages format A4</summary>
	public Int32? SheetsA4;

	/// <summary>Nombre de pages format A3</summary>
	public Int32? SheetsA3;

	/// <summary>Nombre de pages imprimées</summary>
	public Int32? SheetsPrint;

	/// <summary>Nombre de pages copiées</summary>
	public Int32? SheetsCopy;

	/// <summary>Nombre de pages scannées</summary>
	public Int32? SheetsScan;

	/// <summary>Nombre de pages fax</summary>
	public Int32? SheetsFax;

	/// <summary>Nombre de pages noir imprimées</summary>
	public Int32? SheetsBlackPrint;

	/// <summary>Nombre de pages couleur imprimées.</summary>
	public Int32? SheetsColorPrint;

	/// <summary>Nombre de pages noir en mode copie</summary>
	public Int32? SheetsBlackCopy;

	/// <summary>Nombre de pages couleur en mode copie</summary>
	public Int32? SheetsColorCopy;

	/// <summary>Nombre de sessions pour un même document (dans les queues d'impression)</summary>
	public Int32? SheetsSession;

	/// <summary>Nombre de fois ou le device a rapporté le status "inconnu" pendant la periode de mesure</summary>
	public Int32? StatusUnreachable;

	/// <summary>Nombre de fois ou le device a rapporté le status "erreur" pendant la periode de mesure</summary>
	public Int32? StatusError;

	/// <summary>Nombre de fois ou le device a rapporté le status "hors ligne" pendant la periode de mesure</summary>
	public Int32? StatusOffline;

	/// <summary>Nombre de fois ou le device a rapporté le status "en pause" pendant la periode de mesure</summary>
	public Int32? StatusPaused;

	/// <summary>Nombre de fois ou le device a rapporté le status "economie d'énergie" pendant la periode de mesure</summary>
	public Int32? StatusPowerSave;

	/// <summary>Nombre de fois ou le device a rapporté le status "pret" pendant la periode de mesure</summary>
	public Int32? StatusReady;

	/// <summary>Nombre de fois ou le device a rapporté le status "en chauffe" pendant la periode de mesure</summary>
	public Int32? StatusWarmingUp;

	/// <summary>Nombre de fois ou le device a rapporté le status "en cours" pendant la periode de mesure</summary>
	public Int32? StatusProcessing;

	/// <summary>Niveau de consommable [0-100]%</summary>
	public Int32? LevelTonerBlack;

	public Int32? LevelTonerCyan;

	public Int32? LevelTonerMagenta;

	public Int32? LevelTonerYellow;

	public Int32? LevelDrumBlack;

	public Int32? LevelDrumCyan;

	public Int32? LevelDrumMagenta;

	public Int32? LevelDrumYellow;

	public Int32? LevelFuser;

	public Int32? LevelTransfer;

	public Int32? LevelWaste;

	public Int32? LevelStaples;

	public Int32? LevelInputTray1;

	public Int32? LevelInputTray2;

	public Int32? LevelInputTray3;

	public Int32? LevelInputTray4;

	public Int32? LevelInputManual;

	public Int32? LevelInputOther;

	public Int32? LevelOutputBin1;

	public Int32? LevelOutputBin2;

	public Int32? LevelOutputOther;

	/// <summary>Niveaux de couverture [0-100]% pendant la periode de mesure</summary>
	public Int32? CoverageAverage;

	public Int32? CoverageBlack;

	public Int32? CoverageCyan;

	public Int32? CoverageMagenta;

	public Int32? CoverageYellow;

	/// <summary>Flag a 1 si le device a changé de serveur à un moment pendant la période de mesure</summary>
	public Int32? MovedFlag;

	/// <summary>Adresse IP du device</summary>
	public string IPAddress;

	/// <summary>Nombre de pages en couleur impression couleur faiblement intense pendant la période de mesure</summary>
	public Int32? SheetsColorLow;

	/// <summary>Nombre de pages en couleur impression couleur intensité moyenne pendant la période de mesure</summary>
	public Int32? SheetsColorMedium;

	/// <summary>Nombre de pages en couleur impression couleur fortement intense pendant la période de mesure</summary>
	public Int32? SheetsColorHigh;

	/// <summary>colonne reservée pour un usage future dans SheetsTotalExtra1.</summary>
	public Int32? SheetsExtra1;

	/// <summary>colonne reservée pour un usage future dans SheetsTotalExtra2.</summary>
	public Int32? SheetsExtra2;
#region Constructors

	/// <summary>
	/// Default constructor
	/// </summary>
	public QueueCounter51Entity()
	{
	}

	/// <summary>
	/// Copy constructor
	/// </summary>
	public QueueCounter51Entity(QueueCounter51Entity source)
	{
		Contract.NotNull(source, nameof(source));
		// members
this.Date = source.Date;		this.Timeslot = source.Timeslot;		this.Level = source.Level;		this.ServerId = source.ServerId;		this.QueueId = source.QueueId;		this.GroupId = source.GroupId;		this.HasSnmp = source.HasSnmp;		this.Uptime = source.Uptime;		this.NetworkInbound = source.NetworkInbound;		this.NetworkOutbound = source.NetworkOutbound;		this.PingTime = source.PingTime;		this.PacketLoss = source.PacketLoss;		this.StorageFreeDisk = source.StorageFreeDisk;		this.JobsQueued = source.JobsQueued;		this.PagesQueued = source.PagesQueued;		this.SheetsTotal = source.SheetsTotal;		this.SheetsBlack = source.SheetsBlack;		this.SheetsColor = source.SheetsColor;		this.SheetsDuplex = source.SheetsDuplex;		this.SheetsA4 = source.SheetsA4;		this.SheetsA3 = source.SheetsA3;		this.SheetsPrint = source.SheetsPrint;		this.SheetsCopy = source.SheetsCopy;		this.SheetsScan = source.SheetsScan;		this.SheetsFax = source.SheetsFax;		this.SheetsBlackPrint = source.SheetsBlackPrint;		this.SheetsColorPrint = source.SheetsColorPrint;		this.SheetsBlackCopy = source.SheetsBlackCopy;		this.SheetsColorCopy = source.SheetsColorCopy;		this.SheetsSession = source.SheetsSession;		this.StatusUnreachable = source.StatusUnreachable;		this.StatusError = source.StatusError;		this.StatusOffline = source.StatusOffline;		this.StatusPaused = source.StatusPaused;		this.StatusPowerSave = source.StatusPowerSave;		this.StatusReady = source.StatusReady;		this.StatusWarmingUp = source.StatusWarmingUp;		this.StatusProcessing = source.StatusProcessing;		this.LevelTonerBlack = source.LevelTonerBlack;		this.LevelTonerCyan = source.LevelTonerCyan;		this.LevelTonerMagenta = source.LevelTonerMagenta;		this.LevelTonerYellow = source.LevelTonerYellow;		this.LevelDrumBlack = source.LevelDrumBlack;		this.LevelDrumCyan = source.LevelDrumCyan;		this.LevelDrumMagenta = source.LevelDrumMagenta;		this.LevelDrumYellow = source.LevelDrumYellow;		this.LevelFuser = source.LevelFuser;		this.LevelTransfer = source.LevelTransfer;		this.LevelWaste = source.LevelWaste;		this.LevelStaples = source.LevelStaples;		this.LevelInputTray1 = source.LevelInputTray1;		this.LevelInputTray2 = source.LevelInputTray2;		this.LevelInputTray3 = source.LevelInputTray3;		this.LevelInputTray4 = source.LevelInputTray4;		this.LevelInputManual = source.LevelInputManual;		this.LevelInputOther = source.LevelInputOther;		this.LevelOutputBin1 = source.LevelOutputBin1;		this.LevelOutputBin2 = source.LevelOutputBin2;		this.LevelOutputOther = source.LevelOutputOther;		this.CoverageAverage = source.CoverageAverage;		this.CoverageBlack = source.CoverageBlack;		this.CoverageCyan = source.CoverageCyan;		this.CoverageMagenta = source.CoverageMagenta;		this.CoverageYellow = source.CoverageYellow;		this.MovedFlag = source.MovedFlag;		this.IPAddress = source.IPAddress;		this.SheetsColorLow = source.SheetsColorLow;		this.SheetsColorMedium = source.SheetsColorMedium;		this.SheetsColorHigh = source.SheetsColorHigh;		this.SheetsExtra1 = source.SheetsExtra1;		this.SheetsExtra2 = source.SheetsExtra2;		
	}
#endregion

// IEntityInfo methods

	/// <summary>
	/// Retourne le type de cette entité.
	/// </summary>
	public override IEntityType GetEntityType()
	{
		return Renvolia.Watchdoc.Statistics.Entities.V51.QueuesCounters51Type.Instance;
	}

	[XmlIgnore]	public QueuesCounters51Type EntityType { get { return Renvolia.Watchdoc.Statistics.Entities.V51.QueuesCounters51Type.Instance; } }
	/// <summary>
	/// Retourne le nom de cette entité dans un dictionnaire.
	/// </summary>
	public override string GetEntityName()
	{
		return "QueueCounter";
	}

	/// <summary>
	/// Retourne le nombre de champs dans cette entité soumis au suivi des modifications.
	/// </summary>
	public override int GetFieldsCount()
	{
		return 71;
	}
	/// <summary>
	/// Retourne le nom d'un des champs suivi.
	/// </summary>
	public override string GetFieldName(int index)
	{
		if (index < 0 || index >= 71) throw new ArgumentOutOfRangeException("index", index, "There is only 71 fields in entity QueueCounter");

		return Renvolia.Watchdoc.Statistics.Entities.V51.QueuesCounters51Type.AttributesDefinition[index].Name;
	}

	/// <summary>
	/// Recupère le type d'un des champs suivi.
	/// </summary>
	public override Type GetFieldType(int index)
	{
		if (index < 0 || index >= 71) throw new ArgumentOutOfRangeException("index", index, "There is only 71 fields in entity QueueCounter");
		return Renvolia.Watchdoc.Statistics.Entities.V51.QueuesCounters51Type.AttributesDefinition[index].Type;
	}


	/// <summary>
	/// Recupère la valeur d'un des champs suivi.
	/// </summary>
	public override object GetField(string field)
	{
		return GetField(QueuesCounters51Type.Instance.GetAttributeIndex(field));
	}

	/// <summary>
	/// Recupère la valeur d'un des champs suivi.
	/// </summary>
	public override object GetField(int index)
	{
		if (index < 0 || index >= 71) throw new ArgumentOutOfRangeException("index", index, "There is only 71 fields in entity QueueCounter");

		switch(index)
		{

			case 0: return Date;
			case 1: return Timeslot;
			case 2: return Level;
			case 3: return ServerId;
			case 4: return QueueId;
			case 5: return GroupId;
			case 6: return HasSnmp;
			case 7: return Uptime;
			case 8: return NetworkInbound;
			case 9: return NetworkOutbound;
			case 10: return PingTime;
			case 11: return PacketLoss;
			case 12: return StorageFreeDisk;
			case 13: return JobsQueued;
			case 14: return PagesQueued;
			case 15: return SheetsTotal;
			case 16: return SheetsBlack;
			case 17: return SheetsColor;
			case 18: return SheetsDuplex;
			case 19: return SheetsA4;
			case 20: return SheetsA3;
			case 21: return SheetsPrint;
			case 22: return SheetsCopy;
			case 23: return SheetsScan;
			case 24: return SheetsFax;
			case 25: return SheetsBlackPrint;
			case 26: return SheetsColorPrint;
			case 27: return SheetsBlackCopy;
			case 28: return SheetsColorCopy;
			case 29: return SheetsSession;
			case 30: return StatusUnreachable;
			case 31: return StatusError;
			case 32: return StatusOffline;
			case 33: return StatusPaused;
			case 34: return StatusPowerSave;
			case 35: return StatusReady;
			case 36: return StatusWarmingUp;
			case 37: return StatusProcessing;
			case 38: return LevelTonerBlack;
			case 39: return LevelTonerCyan;
			case 40: return LevelTonerMagenta;
			case 41: return LevelTonerYellow;
			case 42: return LevelDrumBlack;
			case 43: return LevelDrumCyan;
			case 44: return LevelDrumMagenta;
			case 45: return LevelDrumYellow;
			case 46: return LevelFuser;
			case 47: return LevelTransfer;
			case 48: return LevelWaste;
			case 49: return LevelStaples;
			case 50: return LevelInputTray1;
			case 51: return LevelInputTray2;
			case 52: return LevelInputTray3;
			case 53: return LevelInputTray4;
			case 54: return LevelInputManual;
			case 55: return LevelInputOther;
			case 56: return LevelOutputBin1;
			case 57: return LevelOutputBin2;
			case 58: return LevelOutputOther;
			case 59: return CoverageAverage;
			case 60: return CoverageBlack;
			case 61: return CoverageCyan;
			case 62: return CoverageMagenta;
			case 63: return CoverageYellow;
			case 64: return MovedFlag;
			case 65: return IPAddress;
			case 66: return SheetsColorLow;
			case 67: return SheetsColorMedium;
			case 68: return SheetsColorHigh;
			case 69: return SheetsExtra1;
			case 70: return SheetsExtra2;
		}

		throw new InvalidOperationException("Internal error for QueueCounter51Entity.GetField(" + index + ")");
	}

	/// <summary>
	/// Recupère la valeur d'un des champs suivi.
	/// </summary>
	public override string GetFieldAsString(int index)
	{
		if (index < 0 || index >= 71) throw new ArgumentOutOfRangeException("index", index, "There is only 71 fields in entity QueueCounter");

		switch(index)
		{
			case 0: return XmlEntitySerializer.ToString(Date); 
			case 1: return XmlEntitySerializer.ToString(Timeslot); 
			case 2: return XmlEntitySerializer.ToString(Level); 
			case 3: return ServerId;
			case 4: return QueueId;
			case 5: return GroupId;
			case 6: return XmlEntitySerializer.ToString(HasSnmp); 
			case 7: return XmlEntitySerializer.ToString(Uptime); 
			case 8: return XmlEntitySerializer.ToString(NetworkInbound); 
			case 9: return XmlEntitySerializer.ToString(NetworkOutbound); 
			case 10: return XmlEntitySerializer.ToString(PingTime); 
			case 11: return XmlEntitySerializer.ToString(PacketLoss); 
			case 12: return XmlEntitySerializer.ToString(StorageFreeDisk); 
			case 13: return XmlEntitySerializer.ToString(JobsQueued); 
			case 14: return XmlEntitySerializer.ToString(PagesQueued); 
			case 15: return XmlEntitySerializer.ToString(SheetsTotal); 
			case 16: return XmlEntitySerializer.ToString(SheetsBlack); 
			case 17: return XmlEntitySerializer.ToString(SheetsColor); 
			case 18: return XmlEntitySerializer.ToString(SheetsDuplex); 
			case 19: return XmlEntitySerializer.ToString(SheetsA4); 
			case 20: return XmlEntitySerializer.ToString(SheetsA3); 
			case 21: return XmlEntitySerializer.ToString(SheetsPrint); 
			case 22: return XmlEntitySerializer.ToString(SheetsCopy); 
			case 23: return XmlEntitySerializer.ToString(SheetsScan); 
			case 24: return XmlEntitySerializer.ToString(SheetsFax); 
			case 25: return XmlEntitySerializer.ToString(SheetsBlackPrint); 
			case 26: return XmlEntitySerializer.ToString(SheetsColorPrint); 
			case 27: return XmlEntitySerializer.ToString(SheetsBlackCopy); 
			case 28: return XmlEntitySerializer.ToString(SheetsColorCopy); 
			case 29: return XmlEntitySerializer.ToString(SheetsSession); 
			case 30: return XmlEntitySerializer.ToString(StatusUnreachable); 
			case 31: return XmlEntitySerializer.ToString(StatusError); 
			case 32: return XmlEntitySerializer.ToString(StatusOffline); 
			case 33: return XmlEntitySerializer.ToString(StatusPaused); 
			case 34: return XmlEntitySerializer.ToString(StatusPowerSave); 
			case 35: return XmlEntitySerializer.ToString(StatusReady); 
			case 36: return XmlEntitySerializer.ToString(StatusWarmingUp); 
			case 37: return XmlEntitySerializer.ToString(StatusProcessing); 
			case 38: return XmlEntitySerializer.ToString(LevelTonerBlack); 
			case 39: return XmlEntitySerializer.ToString(LevelTonerCyan); 
			case 40: return XmlEntitySerializer.ToString(LevelTonerMagenta); 
			case 41: return XmlEntitySerializer.ToString(LevelTonerYellow); 
			case 42: return XmlEntitySerializer.ToString(LevelDrumBlack); 
			case 43: return XmlEntitySerializer.ToString(LevelDrumCyan); 
			case 44: return XmlEntitySerializer.ToString(LevelDrumMagenta); 
			case 45: return XmlEntitySerializer.ToString(LevelDrumYellow); 
			case 46: return XmlEntitySerializer.ToString(LevelFuser); 
			case 47: return XmlEntitySerializer.ToString(LevelTransfer); 
			case 48: return XmlEntitySerializer.ToString(LevelWaste); 
			case 49: return XmlEntitySerializer.ToString(LevelStaples); 
			case 50: return XmlEntitySerializer.ToString(LevelInputTray1); 
			case 51: return XmlEntitySerializer.ToString(LevelInputTray2); 
			case 52: return XmlEntitySerializer.ToString(LevelInputTray3); 
			case 53: return XmlEntitySerializer.ToString(LevelInputTray4); 
			case 54: return XmlEntitySerializer.ToString(LevelInputManual); 
			case 55: return XmlEntitySerializer.ToString(LevelInputOther); 
			case 56: return XmlEntitySerializer.ToString(LevelOutputBin1); 
			case 57: return XmlEntitySerializer.ToString(LevelOutputBin2); 
			case 58: return XmlEntitySerializer.ToString(LevelOutputOther); 
			case 59: return XmlEntitySerializer.ToString(CoverageAverage); 
			case 60: return XmlEntitySerializer.ToString(CoverageBlack); 
			case 61: return XmlEntitySerializer.ToString(CoverageCyan); 
			case 62: return XmlEntitySerializer.ToString(CoverageMagenta); 
			case 63: return XmlEntitySerializer.ToString(CoverageYellow); 
			case 64: return XmlEntitySerializer.ToString(MovedFlag); 
			case 65: return IPAddress;
			case 66: return XmlEntitySerializer.ToString(SheetsColorLow); 
			case 67: return XmlEntitySerializer.ToString(SheetsColorMedium); 
			case 68: return XmlEntitySerializer.ToString(SheetsColorHigh); 
			case 69: return XmlEntitySerializer.ToString(SheetsExtra1); 
			case 70: return XmlEntitySerializer.ToString(SheetsExtra2); 
		}

		throw new InvalidOperationException("Internal error for QueueCounter51Entity.GetField(" + index + ")");
	}

	/// <summary>
	/// Change la valeur d'un des champs suivi.
	/// </summary>
	public override void SetField(string field, object value)
	{
		SetField(QueuesCounters51Type.Instance.GetAttributeIndex(field), value);
	}

	/// <summary>
	/// Change la valeur d'un des champs suivi.
	/// </summary>
	public override void SetField(int index, object value)
	{
		if (index < 0 || index >= 71) throw new ArgumentOutOfRangeException("index", index, "There is only 71 fields in entity QueueCounter");

		switch (index)
		{
			case 0: Date = (value == null) ? DateTime.MinValue : (DateTime)value; return;
			case 1: Timeslot = (value == null) ? (int)0 : (int)value; return;
			case 2: Level = (value == null) ? (int)0 : (int)value; return;
			case 3: ServerId = (string)value; return;
			case 4: QueueId = (string)value; return;
			case 5: GroupId = (string)value; return;
			case 6: HasSnmp = (value != null) && (bool)value; return;
			case 7: Uptime = (Int32?)value; return;
			case 8: NetworkInbound = (Int64?)value; return;
			case 9: NetworkOutbound = (Int64?)value; return;
			case 10: PingTime = (Single?)value; return;
			case 11: PacketLoss = (Int32?)value; return;
			case 12: StorageFreeDisk = (Int64?)value; return;
			case 13: JobsQueued = (Int32?)value; return;
			case 14: PagesQueued = (Int32?)value; return;
			case 15: SheetsTotal = (Int32?)value; return;
			case 16: SheetsBlack = (Int32?)value; return;
			case 17: SheetsColor = (Int32?)value; return;
			case 18: SheetsDuplex = (Int32?)value; return;
			case 19: SheetsA4 = (Int32?)value; return;
			case 20: SheetsA3 = (Int32?)value; return;
			case 21: SheetsPrint = (Int32?)value; return;
			case 22: SheetsCopy = (Int32?)value; return;
			case 23: SheetsScan = (Int32?)value; return;
			case 24: SheetsFax = (Int32?)value; return;
			case 25: SheetsBlackPrint = (Int32?)value; return;
			case 26: SheetsColorPrint = (Int32?)value; return;
			case 27: SheetsBlackCopy = (Int32?)value; return;
			case 28: SheetsColorCopy = (Int32?)value; return;
			case 29: SheetsSession = (Int32?)value; return;
			case 30: StatusUnreachable = (Int32?)value; return;
			case 31: StatusError = (Int32?)value; return;
			case 32: StatusOffline = (Int32?)value; return;
			case 33: StatusPaused = (Int32?)value; return;
			case 34: StatusPowerSave = (Int32?)value; return;
			case 35: StatusReady = (Int32?)value; return;
			case 36: StatusWarmingUp = (Int32?)value; return;
			case 37: StatusProcessing = (Int32?)value; return;
			case 38: LevelTonerBlack = (Int32?)value; return;
			case 39: LevelTonerCyan = (Int32?)value; return;
			case 40: LevelTonerMagenta = (Int32?)value; return;
			case 41: LevelTonerYellow = (Int32?)value; return;
			case 42: LevelDrumBlack = (Int32?)value; return;
			case 43: LevelDrumCyan = (Int32?)value; return;
			case 44: LevelDrumMagenta = (Int32?)value; return;
			case 45: LevelDrumYellow = (Int32?)value; return;
			case 46: LevelFuser = (Int32?)value; return;
			case 47: LevelTransfer = (Int32?)value; return;
			case 48: LevelWaste = (Int32?)value; return;
			case 49: LevelStaples = (Int32?)value; return;
			case 50: LevelInputTray1 = (Int32?)value; return;
			case 51: LevelInputTray2 = (Int32?)value; return;
			case 52: LevelInputTray3 = (Int32?)value; return;
			case 53: LevelInputTray4 = (Int32?)value; return;
			case 54: LevelInputManual = (Int32?)value; return;
			case 55: LevelInputOther = (Int32?)value; return;
			case 56: LevelOutputBin1 = (Int32?)value; return;
			case 57: LevelOutputBin2 = (Int32?)value; return;
			case 58: LevelOutputOther = (Int32?)value; return;
			case 59: CoverageAverage = (Int32?)value; return;
			case 60: CoverageBlack = (Int32?)value; return;
			case 61: CoverageCyan = (Int32?)value; return;
			case 62: CoverageMagenta = (Int32?)value; return;
			case 63: CoverageYellow = (Int32?)value; return;
			case 64: MovedFlag = (Int32?)value; return;
			case 65: IPAddress = (string)value; return;
			case 66: SheetsColorLow = (Int32?)value; return;
			case 67: SheetsColorMedium = (Int32?)value; return;
			case 68: SheetsColorHigh = (Int32?)value; return;
			case 69: SheetsExtra1 = (Int32?)value; return;
			case 70: SheetsExtra2 = (Int32?)value; return;
		}
		throw new InvalidOperationException("Internal error for QueueCounter51Entity.GetField(" + index + ")");
	}

	/// <summary>
	/// Change la valeur d'un des champs suivi.
	/// </summary>
	public override void SetFieldFromString(int index, string value)
	{
		if (index < 0 || index >= 71) throw new ArgumentOutOfRangeException("index", index, "There is only 71 fields in entity QueueCounter");

		if (value == null)
		{
			SetField(index, null);
			return;
		}
		switch (index)
		{
			case 0: Date = XmlEntitySerializer.ToDateTime(value); return;
			case 1: Timeslot = XmlEntitySerializer.ToInt(value); return;
			case 2: Level = XmlEntitySerializer.ToInt(value); return;
			case 3: ServerId = value; return;
			case 4: QueueId = value; return;
			case 5: GroupId = value; return;
			case 6: HasSnmp = XmlEntitySerializer.ToBool(value); return;
			case 7: Uptime = XmlEntitySerializer.ToIntNullable(value); return;
			case 8: NetworkInbound = XmlEntitySerializer.ToLongNullable(value); return;
			case 9: NetworkOutbound = XmlEntitySerializer.ToLongNullable(value); return;
			case 10: PingTime = XmlEntitySerializer.ToFloatNullable(value); return;
			case 11: PacketLoss = XmlEntitySerializer.ToIntNullable(value); return;
			case 12: StorageFreeDisk = XmlEntitySerializer.ToLongNullable(value); return;
			case 13: JobsQueued = XmlEntitySerializer.ToIntNullable(value); return;
			case 14: PagesQueued = XmlEntitySerializer.ToIntNullable(value); return;
			case 15: SheetsTotal = XmlEntitySerializer.ToIntNullable(value); return;
			case 16: SheetsBlack = XmlEntitySerializer.ToIntNullable(value); return;
			case 17: SheetsColor = XmlEntitySerializer.ToIntNullable(value); return;
			case 18: SheetsDuplex = XmlEntitySerializer.ToIntNullable(value); return;
			case 19: SheetsA4 = XmlEntitySerializer.ToIntNullable(value); return;
			case 20: SheetsA3 = XmlEntitySerializer.ToIntNullable(value); return;
			case 21: SheetsPrint = XmlEntitySerializer.ToIntNullable(value); return;
			case 22: SheetsCopy = XmlEntitySerializer.ToIntNullable(value); return;
			case 23: SheetsScan = XmlEntitySerializer.ToIntNullable(value); return;
			case 24: SheetsFax = XmlEntitySerializer.ToIntNullable(value); return;
			case 25: SheetsBlackPrint = XmlEntitySerializer.ToIntNullable(value); return;
			case 26: SheetsColorPrint = XmlEntitySerializer.ToIntNullable(value); return;
			case 27: SheetsBlackCopy = XmlEntitySerializer.ToIntNullable(value); return;
			case 28: SheetsColorCopy = XmlEntitySerializer.ToIntNullable(value); return;
			case 29: SheetsSession = XmlEntitySerializer.ToIntNullable(value); return;
			case 30: StatusUnreachable = XmlEntitySerializer.ToIntNullable(value); return;
			case 31: StatusError = XmlEntitySerializer.ToIntNullable(value); return;
			case 32: StatusOffline = XmlEntitySerializer.ToIntNullable(value); return;
			case 33: StatusPaused = XmlEntitySerializer.ToIntNullable(value); return;
			case 34: StatusPowerSave = XmlEntitySerializer.ToIntNullable(value); return;
			case 35: StatusReady = XmlEntitySerializer.ToIntNullable(value); return;
			case 36: StatusWarmingUp = XmlEntitySerializer.ToIntNullable(value); return;
			case 37: StatusProcessing = XmlEntitySerializer.ToIntNullable(value); return;
			case 38: LevelTonerBlack = XmlEntitySerializer.ToIntNullable(value); return;
			case 39: LevelTonerCyan = XmlEntitySerializer.ToIntNullable(value); return;
			case 40: LevelTonerMagenta = XmlEntitySerializer.ToIntNullable(value); return;
			case 41: LevelTonerYellow = XmlEntitySerializer.ToIntNullable(value); return;
			case 42: LevelDrumBlack = XmlEntitySerializer.ToIntNullable(value); return;
			case 43: LevelDrumCyan = XmlEntitySerializer.ToIntNullable(value); return;
			case 44: LevelDrumMagenta = XmlEntitySerializer.ToIntNullable(value); return;
			case 45: LevelDrumYellow = XmlEntitySerializer.ToIntNullable(value); return;
			case 46: LevelFuser = XmlEntitySerializer.ToIntNullable(value); return;
			case 47: LevelTransfer = XmlEntitySerializer.ToIntNullable(value); return;
			case 48: LevelWaste = XmlEntitySerializer.ToIntNullable(value); return;
			case 49: LevelStaples = XmlEntitySerializer.ToIntNullable(value); return;
			case 50: LevelInputTray1 = XmlEntitySerializer.ToIntNullable(value); return;
			case 51: LevelInputTray2 = XmlEntitySerializer.ToIntNullable(value); return;
			case 52: LevelInputTray3 = XmlEntitySerializer.ToIntNullable(value); return;
			case 53: LevelInputTray4 = XmlEntitySerializer.ToIntNullable(value); return;
			case 54: LevelInputManual = XmlEntitySerializer.ToIntNullable(value); return;
			case 55: LevelInputOther = XmlEntitySerializer.ToIntNullable(value); return;
			case 56: LevelOutputBin1 = XmlEntitySerializer.ToIntNullable(value); return;
			case 57: LevelOutputBin2 = XmlEntitySerializer.ToIntNullable(value); return;
			case 58: LevelOutputOther = XmlEntitySerializer.ToIntNullable(value); return;
			case 59: CoverageAverage = XmlEntitySerializer.ToIntNullable(value); return;
			case 60: CoverageBlack = XmlEntitySerializer.ToIntNullable(value); return;
			case 61: CoverageCyan = XmlEntitySerializer.ToIntNullable(value); return;
			case 62: CoverageMagenta = XmlEntitySerializer.ToIntNullable(value); return;
			case 63: CoverageYellow = XmlEntitySerializer.ToIntNullable(value); return;
			case 64: MovedFlag = XmlEntitySerializer.ToIntNullable(value); return;
			case 65: IPAddress = value; return;
			case 66: SheetsColorLow = XmlEntitySerializer.ToIntNullable(value); return;
			case 67: SheetsColorMedium = XmlEntitySerializer.ToIntNullable(value); return;
			case 68: SheetsColorHigh = XmlEntitySerializer.ToIntNullable(value); return;
			case 69: SheetsExtra1 = XmlEntitySerializer.ToIntNullable(value); return;
			case 70: SheetsExtra2 = XmlEntitySerializer.ToIntNullable(value); return;
		}
		throw new InvalidOperationException("Internal error for QueueCounter51Entity.SetFieldFromString(" + index + ")");
	}

	/// <summary>
	/// Fait une copie de cette entité.
	/// </summary>
	public override IEntityInfo Copy()
	{
        return new QueueCounter51Entity(this);
	}

	/// <summary>
	/// Fait une copie de cette entité.
	/// </summary>
    public QueueCounter51Entity Duplicate() { return new QueueCounter51Entity(this); }

	/// <summary>
	/// Compare le contenu de cette entité avec une autre, uniquement sur les champs de la clé primaire.
	/// </summary>
	public override bool IsSame(IEntityInfo info)
	{
		if (info == null) return false;
		if (object.ReferenceEquals(this, info)) return true;
		var other = info as QueueCounter51Entity;
		if (other == null) return false;
	// check primary keys members
		if (this.Date != other.Date) return false;		if (this.Timeslot != other.Timeslot) return false;		if (this.Level != other.Level) return false;		
		return true;
	}

	/// <summary>
	/// Calcul un Hashcode pour cette entité, uniquement sur les champs de la clé primaire.
	/// </summary>
	public override int GetHashCode()
	{
		int hash = 0;
			hash ^= this.Date.GetHashCode();			hash ^= this.Timeslot.GetHashCode();			hash ^= this.Level.GetHashCode();		return hash;
	}

	/// <summary>
	/// Vérifie que toutes les colonnes NOT NULL de l'entité sont correctement initialisées.
	/// </summary>
	protected override bool CheckNotNullConstraints(out int fieldIndex)
	{
		if (this.Date == DateTime.MinValue) { fieldIndex = 0; return false; }
		if (this.ServerId == null) { fieldIndex = 3; return false; }
		if (this.QueueId == null) { fieldIndex = 4; return false; }
		if (this.GroupId == null) { fieldIndex = 5; return false; }
		fieldIndex = -1;
		return true;
	}
	/// <summary>
	/// Helper pour comparer le contenu de cette entité avec une autre.
	/// </summary>
	public bool Equals(QueueCounter51Entity other)
	{
		if (object.ReferenceEquals(other, this)) return true;
		if (object.ReferenceEquals(other, null)) return false;
		return this.Date == other.Date && this.Timeslot == other.Timeslot && this.Level == other.Level && this.ServerId == other.ServerId && this.QueueId == other.QueueId && this.GroupId == other.GroupId && this.HasSnmp == other.HasSnmp && this.Uptime == other.Uptime && this.NetworkInbound == other.NetworkInbound && this.NetworkOutbound == other.NetworkOutbound && this.PingTime == other.PingTime && this.PacketLoss == other.PacketLoss && this.StorageFreeDisk == other.StorageFreeDisk && this.JobsQueued == other.JobsQueued && this.PagesQueued == other.PagesQueued && this.SheetsTotal == other.SheetsTotal && this.SheetsBlack == other.SheetsBlack && this.SheetsColor == other.SheetsColor && this.SheetsDuplex == other.SheetsDuplex && this.SheetsA4 == other.SheetsA4 && this.SheetsA3 == other.SheetsA3 && this.SheetsPrint == other.SheetsPrint && this.SheetsCopy == other.SheetsCopy && this.SheetsScan == other.SheetsScan && this.SheetsFax == other.SheetsFax && this.SheetsBlackPrint == other.SheetsBlackPrint && this.SheetsColorPrint == other.SheetsColorPrint && this.SheetsBlackCopy == other.SheetsBlackCopy && this.SheetsColorCopy == other.SheetsColorCopy && this.SheetsSession == other.SheetsSession && this.StatusUnreachable == other.StatusUnreachable && this.StatusError == other.StatusError && this.StatusOffline == other.StatusOffline && this.StatusPaused == other.StatusPaused && this.StatusPowerSave == other.StatusPowerSave && this.StatusReady == other.StatusReady && this.StatusWarmingUp == other.StatusWarmingUp && this.StatusProcessing == other.StatusProcessing && this.LevelTonerBlack == other.LevelTonerBlack && this.LevelTonerCyan == other.LevelTonerCyan && this.LevelTonerMagenta == other.LevelTonerMagenta && this.LevelTonerYellow == other.LevelTonerYellow && this.LevelDrumBlack == other.LevelDrumBlack && this.LevelDrumCyan == other.LevelDrumCyan && this.LevelDrumMagenta == other.LevelDrumMagenta && this.LevelDrumYellow == other.LevelDrumYellow && this.LevelFuser == other.LevelFuser && this.LevelTransfer == other.LevelTransfer && this.LevelWaste == other.LevelWaste && this.LevelStaples == other.LevelStaples && this.LevelInputTray1 == other.LevelInputTray1 && this.LevelInputTray2 == other.LevelInputTray2 && this.LevelInputTray3 == other.LevelInputTray3 && this.LevelInputTray4 == other.LevelInputTray4 && this.LevelInputManual == other.LevelInputManual && this.LevelInputOther == other.LevelInputOther && this.LevelOutputBin1 == other.LevelOutputBin1 && this.LevelOutputBin2 == other.LevelOutputBin2 && this.LevelOutputOther == other.LevelOutputOther && this.CoverageAverage == other.CoverageAverage && this.CoverageBlack == other.CoverageBlack && this.CoverageCyan == other.CoverageCyan && this.CoverageMagenta == other.CoverageMagenta && this.CoverageYellow == other.CoverageYellow && this.MovedFlag == other.MovedFlag && this.IPAddress == other.IPAddress && this.SheetsColorLow == other.SheetsColorLow && this.SheetsColorMedium == other.SheetsColorMedium && this.SheetsColorHigh == other.SheetsColorHigh && this.SheetsExtra1 == other.SheetsExtra1 && this.SheetsExtra2 == other.SheetsExtra2;
	}

	/// <summary>
	/// Helper pour comparer le contenu de cette entité avec une autre.
	/// </summary>
	public override bool Equals(IEntityInfo info)
	{
		if (object.ReferenceEquals(info, this)) return true;

		var inst = info as QueueCounter51Entity;
		return (object)inst != null && Equals(inst);
	}
	/// <summary>
	/// Helper pour comparer le contenu de cette entité avec une autre.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(obj, this)) return true;

		var inst = obj as QueueCounter51Entity;
		return (object)inst != null && Equals(inst);
	}

	/// <summary>
	/// Helper pour comparer le contenu de cette entité avec une autre.
	/// </summary>
	public static bool operator ==(QueueCounter51Entity a, QueueCounter51Entity b) { return (object)a != null ? a.Equals(b) : (object)b == null; }

	/// <summary>
	/// Helper pour comparer le contenu de cette entité avec une autre.
	/// </summary>
	public static bool operator !=(QueueCounter51Entity a, QueueCounter51Entity b) { return (object)a != null ? !a.Equals(b) : (object)b != null; }

	void Renvolia.Data.Entities.IBinarySerializable.SerializeToBinary(Renvolia.Data.Entities.BinarySerializationWriter writer, Renvolia.Data.Entities.BinarySerializationMode mode)
	{
		Contract.NotNull(writer, nameof(writer));

		if (mode == BinarySerializationMode.Compact)
		{
			SerializeToCompactBinary(writer);
		}
		else {
			SerializeToFullBinary(writer);
		}
	}

	void Renvolia.Data.Entities.IBinarySerializable.DeserializeFromBinary(Renvolia.Data.Entities.BinarySerializationReader reader)
	{
		Contract.NotNull(reader, nameof(reader));

		var mode = reader.OpenEntity("QueueCounter", 71);
		if (mode == BinarySerializationMode.Compact)
		{
			DeserializeFromCompactBinary(reader);
		}
		else
		{
			DeserializeFromFullBinary(reader);
		}
	}

	private void SerializeToCompactBinary(Renvolia.Data.Entities.BinarySerializationWriter writer)
	{
		writer.BeginEntity(71);
	// members order standardized on AttributesDefinition.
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

	private void DeserializeFromCompactBinary(Renvolia.Data.Entities.BinarySerializationReader reader)
	{
		Date = reader.ReadFieldDateTime();
		Timeslot = reader.ReadFieldInt();
		Level = reader.ReadFieldInt();
		ServerId = reader.ReadFieldString();
		QueueId = reader.ReadFieldString();
		GroupId = reader.ReadFieldString();
		HasSnmp = reader.ReadFieldBoolean();
		Uptime = reader.ReadFieldIntNullable();
		NetworkInbound = reader.ReadFieldLongNullable();
		NetworkOutbound = reader.ReadFieldLongNullable();
		PingTime = reader.ReadFieldFloatNullable();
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
		MovedFlag = reader.ReadFieldIntNullable();
		IPAddress = reader.ReadFieldString();
		SheetsColorLow = reader.ReadFieldIntNullable();
		SheetsColorMedium = reader.ReadFieldIntNullable();
		SheetsColorHigh = reader.ReadFieldIntNullable();
		SheetsExtra1 = reader.ReadFieldIntNullable();
		SheetsExtra2 = reader.ReadFieldIntNullable();
		reader.CloseEntity();
	}

	private void SerializeToFullBinary(Renvolia.Data.Entities.BinarySerializationWriter writer)
	{
		writer.BeginEntity("QueueCounter", 71);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[0].Name, this.Date);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[1].Name, this.Timeslot);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[2].Name, this.Level);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[3].Name, this.ServerId);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[4].Name, this.QueueId);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[5].Name, this.GroupId);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[6].Name, this.HasSnmp);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[7].Name, this.Uptime);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[8].Name, this.NetworkInbound);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[9].Name, this.NetworkOutbound);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[10].Name, this.PingTime);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[11].Name, this.PacketLoss);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[12].Name, this.StorageFreeDisk);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[13].Name, this.JobsQueued);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[14].Name, this.PagesQueued);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[15].Name, this.SheetsTotal);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[16].Name, this.SheetsBlack);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[17].Name, this.SheetsColor);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[18].Name, this.SheetsDuplex);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[19].Name, this.SheetsA4);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[20].Name, this.SheetsA3);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[21].Name, this.SheetsPrint);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[22].Name, this.SheetsCopy);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[23].Name, this.SheetsScan);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[24].Name, this.SheetsFax);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[25].Name, this.SheetsBlackPrint);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[26].Name, this.SheetsColorPrint);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[27].Name, this.SheetsBlackCopy);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[28].Name, this.SheetsColorCopy);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[29].Name, this.SheetsSession);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[30].Name, this.StatusUnreachable);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[31].Name, this.StatusError);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[32].Name, this.StatusOffline);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[33].Name, this.StatusPaused);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[34].Name, this.StatusPowerSave);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[35].Name, this.StatusReady);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[36].Name, this.StatusWarmingUp);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[37].Name, this.StatusProcessing);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[38].Name, this.LevelTonerBlack);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[39].Name, this.LevelTonerCyan);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[40].Name, this.LevelTonerMagenta);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[41].Name, this.LevelTonerYellow);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[42].Name, this.LevelDrumBlack);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[43].Name, this.LevelDrumCyan);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[44].Name, this.LevelDrumMagenta);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[45].Name, this.LevelDrumYellow);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[46].Name, this.LevelFuser);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[47].Name, this.LevelTransfer);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[48].Name, this.LevelWaste);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[49].Name, this.LevelStaples);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[50].Name, this.LevelInputTray1);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[51].Name, this.LevelInputTray2);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[52].Name, this.LevelInputTray3);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[53].Name, this.LevelInputTray4);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[54].Name, this.LevelInputManual);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[55].Name, this.LevelInputOther);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[56].Name, this.LevelOutputBin1);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[57].Name, this.LevelOutputBin2);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[58].Name, this.LevelOutputOther);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[59].Name, this.CoverageAverage);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[60].Name, this.CoverageBlack);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[61].Name, this.CoverageCyan);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[62].Name, this.CoverageMagenta);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[63].Name, this.CoverageYellow);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[64].Name, this.MovedFlag);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[65].Name, this.IPAddress);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[66].Name, this.SheetsColorLow);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[67].Name, this.SheetsColorMedium);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[68].Name, this.SheetsColorHigh);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[69].Name, this.SheetsExtra1);
		writer.WriteField(QueuesCounters51Type.AttributesDefinition[70].Name, this.SheetsExtra2);
		writer.EndEntity();
	}

	private void DeserializeFromFullBinary(Renvolia.Data.Entities.BinarySerializationReader reader)
	{
		for(int i = 0; i < 71; i++)
		{
			string name = reader.ReadNextFieldName();
			if (name == null) return;

			IEntityAttributeDefinition attrib = QueuesCounters51Type.Instance[name];
			if (attrib == null) throw new InvalidOperationException("Unknown field '" + name + "'");

			switch(attrib.Index)
			{
				case 0: Date = reader.ReadFieldDateTime();
					break;
				case 1: Timeslot = reader.ReadFieldInt();
					break;
				case 2: Level = reader.ReadFieldInt();
					break;
				case 3: ServerId = reader.ReadFieldString();
					break;
				case 4: QueueId = reader.ReadFieldString();
					break;
				case 5: GroupId = reader.ReadFieldString();
					break;
				case 6: HasSnmp = reader.ReadFieldBoolean();
					break;
				case 7: Uptime = reader.ReadFieldIntNullable();
					break;
				case 8: NetworkInbound = reader.ReadFieldLongNullable();
					break;
				case 9: NetworkOutbound = reader.ReadFieldLongNullable();
					break;
				case 10: PingTime = reader.ReadFieldFloatNullable();
					break;
				case 11: PacketLoss = reader.ReadFieldIntNullable();
					break;
				case 12: StorageFreeDisk = reader.ReadFieldLongNullable();
					break;
				case 13: JobsQueued = reader.ReadFieldIntNullable();
					break;
				case 14: PagesQueued = reader.ReadFieldIntNullable();
					break;
				case 15: SheetsTotal = reader.ReadFieldIntNullable();
					break;
				case 16: SheetsBlack = reader.ReadFieldIntNullable();
					break;
				case 17: SheetsColor = reader.ReadFieldIntNullable();
					break;
				case 18: SheetsDuplex = reader.ReadFieldIntNullable();
					break;
				case 19: SheetsA4 = reader.ReadFieldIntNullable();
					break;
				case 20: SheetsA3 = reader.ReadFieldIntNullable();
					break;
				case 21: SheetsPrint = reader.ReadFieldIntNullable();
					break;
				case 22: SheetsCopy = reader.ReadFieldIntNullable();
					break;
				case 23: SheetsScan = reader.ReadFieldIntNullable();
					break;
				case 24: SheetsFax = reader.ReadFieldIntNullable();
					break;
				case 25: SheetsBlackPrint = reader.ReadFieldIntNullable();
					break;
				case 26: SheetsColorPrint = reader.ReadFieldIntNullable();
					break;
				case 27: SheetsBlackCopy = reader.ReadFieldIntNullable();
					break;
				case 28: SheetsColorCopy = reader.ReadFieldIntNullable();
					break;
				case 29: SheetsSession = reader.ReadFieldIntNullable();
					break;
				case 30: StatusUnreachable = reader.ReadFieldIntNullable();
					break;
				case 31: StatusError = reader.ReadFieldIntNullable();
					break;
				case 32: StatusOffline = reader.ReadFieldIntNullable();
					break;
				case 33: StatusPaused = reader.ReadFieldIntNullable();
					break;
				case 34: StatusPowerSave = reader.ReadFieldIntNullable();
					break;
				case 35: StatusReady = reader.ReadFieldIntNullable();
					break;
				case 36: StatusWarmingUp = reader.ReadFieldIntNullable();
					break;
				case 37: StatusProcessing = reader.ReadFieldIntNullable();
					break;
				case 38: LevelTonerBlack = reader.ReadFieldIntNullable();
					break;
				case 39: LevelTonerCyan = reader.ReadFieldIntNullable();
					break;
				case 40: LevelTonerMagenta = reader.ReadFieldIntNullable();
					break;
				case 41: LevelTonerYellow = reader.ReadFieldIntNullable();
					break;
				case 42: LevelDrumBlack = reader.ReadFieldIntNullable();
					break;
				case 43: LevelDrumCyan = reader.ReadFieldIntNullable();
					break;
				case 44: LevelDrumMagenta = reader.ReadFieldIntNullable();
					break;
				case 45: LevelDrumYellow = reader.ReadFieldIntNullable();
					break;
				case 46: LevelFuser = reader.ReadFieldIntNullable();
					break;
				case 47: LevelTransfer = reader.ReadFieldIntNullable();
					break;
				case 48: LevelWaste = reader.ReadFieldIntNullable();
					break;
				case 49: LevelStaples = reader.ReadFieldIntNullable();
					break;
				case 50: LevelInputTray1 = reader.ReadFieldIntNullable();
					break;
				case 51: LevelInputTray2 = reader.ReadFieldIntNullable();
					break;
				case 52: LevelInputTray3 = reader.ReadFieldIntNullable();
					break;
				case 53: LevelInputTray4 = reader.ReadFieldIntNullable();
					break;
				case 54: LevelInputManual = reader.ReadFieldIntNullable();
					break;
				case 55: LevelInputOther = reader.ReadFieldIntNullable();
					break;
				case 56: LevelOutputBin1 = reader.ReadFieldIntNullable();
					break;
				case 57: LevelOutputBin2 = reader.ReadFieldIntNullable();
					break;
				case 58: LevelOutputOther = reader.ReadFieldIntNullable();
					break;
				case 59: CoverageAverage = reader.ReadFieldIntNullable();
					break;
				case 60: CoverageBlack = reader.ReadFieldIntNullable();
					break;
				case 61: CoverageCyan = reader.ReadFieldIntNullable();
					break;
				case 62: CoverageMagenta = reader.ReadFieldIntNullable();
					break;
				case 63: CoverageYellow = reader.ReadFieldIntNullable();
					break;
				case 64: MovedFlag = reader.ReadFieldIntNullable();
					break;
				case 65: IPAddress = reader.ReadFieldString();
					break;
				case 66: SheetsColorLow = reader.ReadFieldIntNullable();
					break;
				case 67: SheetsColorMedium = reader.ReadFieldIntNullable();
					break;
				case 68: SheetsColorHigh = reader.ReadFieldIntNullable();
					break;
				case 69: SheetsExtra1 = reader.ReadFieldIntNullable();
					break;
				case 70: SheetsExtra2 = reader.ReadFieldIntNullable();
					break;
				default: throw new InvalidOperationException("Unknown field '" + attrib.Name + "'");
			}
		}
		reader.CloseEntity();
	}


	public override string ToString()
	{
		return "QueueCounter:H#" + GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
	public override string GetTrackingId()
	{
		return this.Date + ":" + this.Timeslot.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + this.Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

}
}
