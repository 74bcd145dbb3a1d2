using System;
using System.Collections;
using System.Globalization;
using System.Reflection;

using Renvolia;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

#pragma warning disable 1591 // disable warning "Missing XML comment for publicly visible type or member"

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	[Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentMigrate54To60Entity : IdentityBasedEntityInfo, IEquatable<DocumentMigrate54To60Entity>, IBinarySerializable
	{
		// 'Queue' (string, String)
		public string Queue;
		/// <summary>Numero du job</summary>
		public int JobId;
		/// <summary>Cle du job</summary>
		public string JobKey;
		/// <summary>Titre du job</summary>
		public string Title;
		/// <summary>Nom de domaine</summary>
		public string Domain;
		/// <summary>Non de l'utilisateur</summary>
		public string User;
		/// <summary>Nom de la station</summary>
		public string StationId;
		/// <summary>Adresse ip de l'utilisateur</summary>
		public string IpAddress;
		/// <summary>Code qui identifie l'utilisateur</summary>
		public string Code;
		/// <summary>Date du spool</summary>
		public DateTime DateSpooled;
		/// <summary>Nombre de feuilles</summary>
		public int Sheets;
		/// <summary>Niveau de densité noire appliqué (0 si imprimante non agrée)</summary>
		public int? Density;
		/// <summary>Niveau de saturation couleur appliqué (0 si imprimante non agrée)</summary>
		public int? Saturation;
		/// <summary>Taille de papier</summary>
		public string Media;
		/// <summary>Surface non arrondie en mm2</summary>
		public long Surface;
		/// <summary>Taille du fichier spool en octects</summary>
		public long? Size;
		public DateTime DateOperation;
		public string Printer;
		public string Status;
		public bool IsPrinted;
		public long? TransactionId;
		public bool IsColor;
		/// <summary>Type de saisie
		///  - JOB: Job visio
		///  - COPIE: Copie electronique
		///  - DIRECT: Imprimante directe (non eligne en AV)
		///  - EQUIP: Seanreur txt, watch (sans identification)
		///  - SCAN: (bas dans associations)/// </summary>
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

		// 'SpoolFormat' (string, String)
		public string SpoolFormat;

		// 'SpoolerPages' (Int32?, Nullable`1)
		public int? SpoolerPages;

		// 'SpoolerCopies' (Int32?, Nullable`1)
		public int? SpoolerCopies;

		// 'SpoolerNup' (Int32?, Nullable`1)
		public int? SpoolerNup;

		// 'InIsColor' (Boolean?, Nullable`1)
		public bool? InIsColor;

		// 'InSheets' (Int32?, Nullable`1)
		public int? InSheets;

		// 'InLogicalPages' (Int32?, Nullable`1)
		public int? InLogicalPages;

		// 'InColorPages' (Int32?, Nullable`1)
		public int? InColorPages;

		// 'InIsDuplex' (Boolean?, Nullable`1)
		public bool? InIsDuplex;

		// 'InNumCopies' (Int32?, Nullable`1)
		public int? InNumCopies;

		// 'CutPagesColorCount' (Int32?, Nullable`1)
		public int? CutPagesColorCount;

		// 'TimeSpooling' (Single?, Nullable`1)
		public float? TimeSpooling;

		// 'TimeWaitParsing' (Single?, Nullable`1)
		public float? TimeWaitParsing;

		// 'TimeParsing' (Single?, Nullable`1)
		public float? TimeParsing;

		// 'TimeAuthUser' (Single?, Nullable`1)
		public float? TimeAuthUser;

		// 'TimeWaitUser' (Single?, Nullable`1)
		public float? TimeWaitUser;

		// 'TimeWaitQueue' (Single?, Nullable`1)
		public float? TimeWaitQueue;

		// 'TimePrinting' (Single?, Nullable`1)
		public float? TimePrinting;

		// 'Completed' (Boolean?, Nullable`1)
		public bool? Completed;

		// 'Modified' (Int32?, Nullable`1)
		public int? Modified;

		// 'PhysicalInput' (Boolean?, Nullable`1)
		public bool? PhysicalInput;

		// 'PhysicalOutput' (Boolean?, Nullable`1)
		public bool? PhysicalOutput;

		// 'Saving' (Boolean?, Nullable`1)
		public bool? Saving;

		// 'TransfoProfile' (string, String)
		public string TransfoProfile;

		// 'SpoolerJobId' (string, String)
		public string SpoolerJobId;

		// 'SpoolerUserId' (string, String)
		public string SpoolerUserId;

		// 'SpoolerServerId' (string, String)
		public string SpoolerServerId;

		// 'SpoolerServerType' (string, String)
		public string SpoolerServerType;

		// 'SpoolerServerVersion' (string, String)
		public string SpoolerServerVersion;

		// 'SpoolerDate' (DateTime?, Nullable`1)
		public DateTime? SpoolerDate;

		// 'SpoolerRetries' (Int32?, Nullable`1)
		public int? SpoolerRetries;

		// 'ActorType' (string, String)
		public string ActorType;

		// 'ActorVer' (string, String)
		public string ActorVer;

		// 'ActorOrigin' (string, String)
		public string ActorOrigin;

		// 'ActorUserId' (string, String)
		public string ActorUserId;

		// 'ActorTargetType' (string, String)
		public string ActorTargetType;

		// 'ActorTargetInfo' (string, String)
		public string ActorTargetInfo;

		#region Default Constructor...

		/// <summary>Construit une nouvelle instance de DocumentMigrate54.</summary>
		public DocumentMigrate54To60Entity()
		{
		}

		#endregion

		#region Copy Constructor...

		/// <summary>Construit une nouvelle instance de DocumentMigrate54, par copie d'une instance existante</summary>
		/// <param name="source">Instance existante à cloner</param>
		public DocumentMigrate54To60Entity(DocumentMigrate54To60Entity source)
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

		#region Metadata

		/// <summary>Retourne l'IEntityType correspondante à cette entité.</summary>
		public override IEntityType GetEntityType()
		{
			return DocumentMigrate54To60Type.Instance;
		}

		/// <summary>Retourne l'IEntityType correspondante à cette entité.</summary>
		[System.Xml.Serialization.XmlIgnore()]
		public DocumentMigrate54To60Type EntityType => DocumentMigrate54To60Type.Instance;

		public override string GetEntityName()
		{
			return "DocumentMigrate54";
		}

		public override int GetFieldsCount()
		{
			return 92;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 92)
				throw new ArgumentOutOfRangeException("index", index, "There is only 92 fields in entity DocumentMigrate54");
			return DocumentMigrate54To60Type.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 92)
				throw new ArgumentOutOfRangeException("index", index, "There is only 92 fields in entity DocumentMigrate54");
			return DocumentMigrate54To60Type.AttributesDefinition[index].Type;
		}

		#endregion

		#region Get / Set Accessors

		/// <summary>Gets the value of a field in this entity, from its field name</summary>
		/// <exception cref="System.ArgumentException">If fieldName is not a column or property in the underlying entity</exception>
		public override object GetField(string field)
		{
			return GetField(DocumentMigrate54To60Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Gets the value of a field in this entity, from its field index</summary>
		/// <exception cref="System.ArgumentOutOfRangeException">If index is not inside valid range [0..NN[</exception>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 92)
				throw new ArgumentOutOfRangeException("index", index, "There is only 92 fields in entity DocumentMigrate54");

			switch (index)
			{
				case 0: return this.Id;// Id
				case 1: return this.Queue;//Queue
				case 2: return this.JobId;//JobId
				case 3: return this.JobKey;//JobKey
				case 4: return this.Title;//Title
				case 5: return this.Domain;//Domain
				case 6: return this.User;//User
				case 7: return this.StationId;//StationId
				case 8: return this.IpAddress;//IpAddress
				case 9: return this.Code;//Code
				case 10: return this.DateSpooled;//DateSpooled
				case 11: return this.Sheets;//Sheets
				case 12: return this.Density;//Density
				case 13: return this.Saturation;//Saturation
				case 14: return this.Media;//Media
				case 15: return this.Surface;//Surface
				case 16: return this.Size;//Size
				case 17: return this.DateOperation;//DateOperation
				case 18: return this.Printer;//Printer
				case 19: return this.Status;//Status
				case 20: return this.IsPrinted;//IsPrinted
				case 21: return this.TransactionId;//TransactionId
				case 22: return this.IsColor;//IsColor
				case 23: return this.Type;//Type
				case 24: return this.CacheYear;//CacheYear
				case 25: return this.CacheMonth;//CacheMonth
				case 26: return this.CacheDay;//CacheDay
				case 27: return this.CacheHour;//CacheHour
				case 28: return this.Price;//Price
				case 29: return this.FullName;//FullName
				case 30: return this.GroupId;//GroupId
				case 31: return this.ServerId;//ServerId
				case 32: return this.OperatingSystem;//OperatingSystem
				case 33: return this.JobUid;//JobUid
				case 34: return this.Destination;//Destination
				case 35: return this.ColorPages;//ColorPages
				case 36: return this.LogicalPages;//LogicalPages
				case 37: return this.VirtualCost;//VirtualCost
				case 38: return this.IsDuplex;//IsDuplex
				case 39: return this.IsStapled;//IsStapled
				case 40: return this.IsFolded;//IsFolded
				case 41: return this.PaperType;//PaperType
				case 42: return this.InputTray;//InputTray
				case 43: return this.Features;//Features
				case 44: return this.RedirectedFrom;//RedirectedFrom
				case 45: return this.DateUnblocked;//DateUnblocked
				case 46: return this.RealCost;//RealCost
				case 47: return this.Filter;//Filter
				case 48: return this.IsEconomode;//IsEconomode
				case 49: return this.MovedFlag;//MovedFlag
				case 50: return this.PrintedPages;//PrintedPages
				case 51: return this.QueueStatus;//QueueStatus
				case 52: return this.QueueLoad;//QueueLoad
				case 53: return this.SourceId;//SourceId
				case 54: return this.NumCopies;//NumCopies
				case 55: return this.SpoolFormat;//SpoolFormat
				case 56: return this.SpoolerPages;//SpoolerPages
				case 57: return this.SpoolerCopies;//SpoolerCopies
				case 58: return this.SpoolerNup;//SpoolerNup
				case 59: return this.InIsColor;//InIsColor
				case 60: return this.InSheets;//InSheets
				case 61: return this.InLogicalPages;//InLogicalPages
				case 62: return this.InColorPages;//InColorPages
				case 63: return this.InIsDuplex;//InIsDuplex
				case 64: return this.InNumCopies;//InNumCopies
				case 65: return this.CutPagesColorCount;//CutPagesColorCount
				case 66: return this.TimeSpooling;//TimeSpooling
				case 67: return this.TimeWaitParsing;//TimeWaitParsing
				case 68: return this.TimeParsing;//TimeParsing
				case 69: return this.TimeAuthUser;//TimeAuthUser
				case 70: return this.TimeWaitUser;//TimeWaitUser
				case 71: return this.TimeWaitQueue;//TimeWaitQueue
				case 72: return this.TimePrinting;//TimePrinting
				case 73: return this.Completed;//Completed
				case 74: return this.Modified;//Modified
				case 75: return this.PhysicalInput;//PhysicalInput
				case 76: return this.PhysicalOutput;//PhysicalOutput
				case 77: return this.Saving;//Saving
				case 78: return this.TransfoProfile;//TransfoProfile
				case 79: return this.SpoolerJobId;//SpoolerJobId
				case 80: return this.SpoolerUserId;//SpoolerUserId
				case 81: return this.SpoolerServerId;//SpoolerServerId
				case 82: return this.SpoolerServerType;//SpoolerServerType
				case 83: return this.SpoolerServerVersion;//SpoolerServerVersion
				case 84: return this.SpoolerDate;//SpoolerDate
				case 85: return this.SpoolerRetries;//SpoolerRetries
				case 86: return this.ActorType;//ActorType
				case 87: return this.ActorVer;//ActorVer
				case 88: return this.ActorOrigin;//ActorOrigin
				case 89: return this.ActorUserId;//ActorUserId
				case 90: return this.ActorTargetType;//ActorTargetType
				case 91: return this.ActorTargetInfo;//ActorTargetInfo
				default: throw new InvalidOperationException("Internal error for DocumentMigrate54To60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Converts the value of a field in this entity to a string</summary>
		/// <exception cref="System.ArgumentOutOfRangeException">If index is not inside valid range [0..NN[</exception>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 92)
				throw new ArgumentOutOfRangeException("index", index, "There is only 92 fields in entity DocumentMigrate54");

			switch (index)
			{
				case 0: return this.Id != -1L ? this.Id.ToString(CultureInfo.InvariantCulture) : null;// Id
				case 1: return this.Queue;//Queue
				case 2: return XmlEntitySerializer.ToString(this.JobId);//JobId
				case 3: return this.JobKey;//JobKey
				case 4: return this.Title;//Title
				case 5: return this.Domain;//Domain
				case 6: return this.User;//User
				case 7: return this.StationId;//StationId
				case 8: return this.IpAddress;//IpAddress
				case 9: return this.Code;//Code
				case 10: return XmlEntitySerializer.ToString(this.DateSpooled);//DateSpooled
				case 11: return XmlEntitySerializer.ToString(this.Sheets);//Sheets
				case 12: return XmlEntitySerializer.ToString(this.Density);//Density
				case 13: return XmlEntitySerializer.ToString(this.Saturation);//Saturation
				case 14: return this.Media;//Media
				case 15: return XmlEntitySerializer.ToString(this.Surface);//Surface
				case 16: return XmlEntitySerializer.ToString(this.Size);//Size
				case 17: return XmlEntitySerializer.ToString(this.DateOperation);//DateOperation
				case 18: return this.Printer;//Printer
				case 19: return this.Status;//Status
				case 20: return XmlEntitySerializer.ToString(this.IsPrinted);//IsPrinted
				case 21: return (this.TransactionId.HasValue && this.TransactionId.Value != -1L) ? this.TransactionId.Value.ToString(CultureInfo.InvariantCulture) : null;//TransactionId
				case 22: return XmlEntitySerializer.ToString(this.IsColor);//IsColor
				case 23: return this.Type;//Type
				case 24: return XmlEntitySerializer.ToString(this.CacheYear);//CacheYear
				case 25: return XmlEntitySerializer.ToString(this.CacheMonth);//CacheMonth
				case 26: return XmlEntitySerializer.ToString(this.CacheDay);//CacheDay
				case 27: return XmlEntitySerializer.ToString(this.CacheHour);//CacheHour
				case 28: return XmlEntitySerializer.ToString(this.Price);//Price
				case 29: return this.FullName;//FullName
				case 30: return this.GroupId;//GroupId
				case 31: return this.ServerId;//ServerId
				case 32: return this.OperatingSystem;//OperatingSystem
				case 33: return this.JobUid;//JobUid
				case 34: return this.Destination;//Destination
				case 35: return XmlEntitySerializer.ToString(this.ColorPages);//ColorPages
				case 36: return XmlEntitySerializer.ToString(this.LogicalPages);//LogicalPages
				case 37: return XmlEntitySerializer.ToString(this.VirtualCost);//VirtualCost
				case 38: return XmlEntitySerializer.ToString(this.IsDuplex);//IsDuplex
				case 39: return XmlEntitySerializer.ToString(this.IsStapled);//IsStapled
				case 40: return XmlEntitySerializer.ToString(this.IsFolded);//IsFolded
				case 41: return this.PaperType;//PaperType
				case 42: return this.InputTray;//InputTray
				case 43: return this.Features;//Features
				case 44: return this.RedirectedFrom;//RedirectedFrom
				case 45: return XmlEntitySerializer.ToString(this.DateUnblocked);//DateUnblocked
				case 46: return XmlEntitySerializer.ToString(this.RealCost);//RealCost
				case 47: return this.Filter;//Filter
				case 48: return XmlEntitySerializer.ToString(this.IsEconomode);//IsEconomode
				case 49: return XmlEntitySerializer.ToString(this.MovedFlag);//MovedFlag
				case 50: return XmlEntitySerializer.ToString(this.PrintedPages);//PrintedPages
				case 51: return this.QueueStatus;//QueueStatus
				case 52: return XmlEntitySerializer.ToString(this.QueueLoad);//QueueLoad
				case 53: return (this.SourceId.HasValue && this.SourceId.Value != -1L) ? this.SourceId.Value.ToString(CultureInfo.InvariantCulture) : null;//SourceId
				case 54: return XmlEntitySerializer.ToString(this.NumCopies);//NumCopies
				case 55: return this.SpoolFormat;//SpoolFormat
				case 56: return XmlEntitySerializer.ToString(this.SpoolerPages);//SpoolerPages
				case 57: return XmlEntitySerializer.ToString(this.SpoolerCopies);//SpoolerCopies
				case 58: return XmlEntitySerializer.ToString(this.SpoolerNup);//SpoolerNup
				case 59: return XmlEntitySerializer.ToString(this.InIsColor);//InIsColor
				case 60: return XmlEntitySerializer.ToString(this.InSheets);//InSheets
				case 61: return XmlEntitySerializer.ToString(this.InLogicalPages);//InLogicalPages
				case 62: return XmlEntitySerializer.ToString(this.InColorPages);//InColorPages
				case 63: return XmlEntitySerializer.ToString(this.InIsDuplex);//InIsDuplex
				case 64: return XmlEntitySerializer.ToString(this.InNumCopies);//InNumCopies
				case 65: return XmlEntitySerializer.ToString(this.CutPagesColorCount);//CutPagesColorCount
				case 66: return XmlEntitySerializer.ToString(this.TimeSpooling);//TimeSpooling
				case 67: return XmlEntitySerializer.ToString(this.TimeWaitParsing);//TimeWaitParsing
				case 68: return XmlEntitySerializer.ToString(this.TimeParsing);//TimeParsing
				case 69: return XmlEntitySerializer.ToString(this.TimeAuthUser);//TimeAuthUser
				case 70: return XmlEntitySerializer.ToString(this.TimeWaitUser);//TimeWaitUser
				case 71: return XmlEntitySerializer.ToString(this.TimeWaitQueue);//TimeWaitQueue
				case 72: return XmlEntitySerializer.ToString(this.TimePrinting);//TimePrinting
				case 73: return XmlEntitySerializer.ToString(this.Completed);//Completed
				case 74: return XmlEntitySerializer.ToString(this.Modified);//Modified
				case 75: return XmlEntitySerializer.ToString(this.PhysicalInput);//PhysicalInput
				case 76: return XmlEntitySerializer.ToString(this.PhysicalOutput);//PhysicalOutput
				case 77: return XmlEntitySerializer.ToString(this.Saving);//Saving
				case 78: return this.TransfoProfile;//TransfoProfile
				case 79: return this.SpoolerJobId;//SpoolerJobId
				case 80: return this.SpoolerUserId;//SpoolerUserId
				case 81: return this.SpoolerServerId;//SpoolerServerId
				case 82: return this.SpoolerServerType;//SpoolerServerType
				case 83: return this.SpoolerServerVersion;//SpoolerServerVersion
				case 84: return XmlEntitySerializer.ToString(this.SpoolerDate);//SpoolerDate
				case 85: return XmlEntitySerializer.ToString(this.SpoolerRetries);//SpoolerRetries
				case 86: return this.ActorType;//ActorType
				case 87: return this.ActorVer;//ActorVer
				case 88: return this.ActorOrigin;//ActorOrigin
				case 89: return this.ActorUserId;//ActorUserId
				case 90: return this.ActorTargetType;//ActorTargetType
				case 91: return this.ActorTargetInfo;//ActorTargetInfo
				default: throw new InvalidOperationException("Internal error for DocumentMigrate54To60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Sets the value of a field in this entity, from its field name</summary>
		/// <exception cref="System.ArgumentException">If field is not a column or property in the underlying entity</exception>
		/// <exception cref="InvalidCastException">If value is not of the expected type</exception>
		public override void SetField(string field, object value)
		{
			SetField(DocumentMigrate54To60Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Sets the value of a field in this entity, from its field index</summary>
		/// <exception cref="System.ArgumentOutOfRangeException">If index is not inside valid range [0..NN[</exception>
		/// <exception cref="InvalidCastException">If value is not of the expected type</exception>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 92)
				throw new ArgumentOutOfRangeException("index", index, "There is only 92 fields in entity DocumentMigrate54");

			switch (index)
			{
				case 0: this.Id = value == null ? 0 : (long)value; break;// Id
				case 1: this.Queue = (string)value; break;//Queue
				case 2: this.JobId = value == null ? 0 : (int)value; break;//JobId
				case 3: this.JobKey = (string)value; break;//JobKey
				case 4: this.Title = (string)value; break;//Title
				case 5: this.Domain = (string)value; break;//Domain
				case 6: this.User = (string)value; break;//User
				case 7: this.StationId = (string)value; break;//StationId
				case 8: this.IpAddress = (string)value; break;//IpAddress
				case 9: this.Code = (string)value; break;//Code
				case 10: this.DateSpooled = value == null ? DateTime.MinValue : (DateTime)value; break;//DateSpooled
				case 11: this.Sheets = value == null ? 0 : (int)value; break;//Sheets
				case 12: this.Density = (int?)value; break;//Density
				case 13: this.Saturation = (int?)value; break;//Saturation
				case 14: this.Media = (string)value; break;//Media
				case 15: this.Surface = value == null ? 0 : (long)value; break;//Surface
				case 16: this.Size = (long?)value; break;//Size
				case 17: this.DateOperation = value == null ? DateTime.MinValue : (DateTime)value; break;//DateOperation
				case 18: this.Printer = (string)value; break;//Printer
				case 19: this.Status = (string)value; break;//Status
				case 20: this.IsPrinted = value != null && (bool)value; break;//IsPrinted
				case 21: this.TransactionId = (long?)value; break;//TransactionId
				case 22: this.IsColor = value != null && (bool)value; break;//IsColor
				case 23: this.Type = (string)value; break;//Type
				case 24: this.CacheYear = value == null ? 0 : (int)value; break;//CacheYear
				case 25: this.CacheMonth = value == null ? 0 : (int)value; break;//CacheMonth
				case 26: this.CacheDay = value == null ? 0 : (int)value; break;//CacheDay
				case 27: this.CacheHour = value == null ? 0 : (int)value; break;//CacheHour
				case 28: this.Price = (double?)value; break;//Price
				case 29: this.FullName = (string)value; break;//FullName
				case 30: this.GroupId = (string)value; break;//GroupId
				case 31: this.ServerId = (string)value; break;//ServerId
				case 32: this.OperatingSystem = (string)value; break;//OperatingSystem
				case 33: this.JobUid = (string)value; break;//JobUid
				case 34: this.Destination = (string)value; break;//Destination
				case 35: this.ColorPages = value == null ? 0 : (int)value; break;//ColorPages
				case 36: this.LogicalPages = value == null ? 0 : (int)value; break;//LogicalPages
				case 37: this.VirtualCost = (double?)value; break;//VirtualCost
				case 38: this.IsDuplex = value != null && (bool)value; break;//IsDuplex
				case 39: this.IsStapled = value != null && (bool)value; break;//IsStapled
				case 40: this.IsFolded = value != null && (bool)value; break;//IsFolded
				case 41: this.PaperType = (string)value; break;//PaperType
				case 42: this.InputTray = (string)value; break;//InputTray
				case 43: this.Features = (string)value; break;//Features
				case 44: this.RedirectedFrom = (string)value; break;//RedirectedFrom
				case 45: this.DateUnblocked = (DateTime?)value; break;//DateUnblocked
				case 46: this.RealCost = (double?)value; break;//RealCost
				case 47: this.Filter = (string)value; break;//Filter
				case 48: this.IsEconomode = value != null && (bool)value; break;//IsEconomode
				case 49: this.MovedFlag = (int?)value; break;//MovedFlag
				case 50: this.PrintedPages = value == null ? 0 : (int)value; break;//PrintedPages
				case 51: this.QueueStatus = (string)value; break;//QueueStatus
				case 52: this.QueueLoad = (int?)value; break;//QueueLoad
				case 53: this.SourceId = (long?)value; break;//SourceId
				case 54: this.NumCopies = value == null ? 0 : (int)value; break;//NumCopies
				case 55: this.SpoolFormat = (string)value; break;//SpoolFormat
				case 56: this.SpoolerPages = (int?)value; break;//SpoolerPages
				case 57: this.SpoolerCopies = (int?)value; break;//SpoolerCopies
				case 58: this.SpoolerNup = (int?)value; break;//SpoolerNup
				case 59: this.InIsColor = (bool?)value; break;//InIsColor
				case 60: this.InSheets = (int?)value; break;//InSheets
				case 61: this.InLogicalPages = (int?)value; break;//InLogicalPages
				case 62: this.InColorPages = (int?)value; break;//InColorPages
				case 63: this.InIsDuplex = (bool?)value; break;//InIsDuplex
				case 64: this.InNumCopies = (int?)value; break;//InNumCopies
				case 65: this.CutPagesColorCount = (int?)value; break;//CutPagesColorCount
				case 66: this.TimeSpooling = (float?)value; break;//TimeSpooling
				case 67: this.TimeWaitParsing = (float?)value; break;//TimeWaitParsing
				case 68: this.TimeParsing = (float?)value; break;//TimeParsing
				case 69: this.TimeAuthUser = (float?)value; break;//TimeAuthUser
				case 70: this.TimeWaitUser = (float?)value; break;//TimeWaitUser
				case 71: this.TimeWaitQueue = (float?)value; break;//TimeWaitQueue
				case 72: this.TimePrinting = (float?)value; break;//TimePrinting
				case 73: this.Completed = (bool?)value; break;//Completed
				case 74: this.Modified = (int?)value; break;//Modified
				case 75: this.PhysicalInput = (bool?)value; break;//PhysicalInput
				case 76: this.PhysicalOutput = (bool?)value; break;//PhysicalOutput
				case 77: this.Saving = (bool?)value; break;//Saving
				case 78: this.TransfoProfile = (string)value; break;//TransfoProfile
				case 79: this.SpoolerJobId = (string)value; break;//SpoolerJobId
				case 80: this.SpoolerUserId = (string)value; break;//SpoolerUserId
				case 81: this.SpoolerServerId = (string)value; break;//SpoolerServerId
				case 82: this.SpoolerServerType = (string)value; break;//SpoolerServerType
				case 83: this.SpoolerServerVersion = (string)value; break;//SpoolerServerVersion
				case 84: this.SpoolerDate = (DateTime?)value; break;//SpoolerDate
				case 85: this.SpoolerRetries = (int?)value; break;//SpoolerRetries
				case 86: this.ActorType = (string)value; break;//ActorType
				case 87: this.ActorVer = (string)value; break;//ActorVer
				case 88: this.ActorOrigin = (string)value; break;//ActorOrigin
				case 89: this.ActorUserId = (string)value; break;//ActorUserId
				case 90: this.ActorTargetType = (string)value; break;//ActorTargetType
				case 91: this.ActorTargetInfo = (string)value; break;//ActorTargetInfo
				default: throw new InvalidOperationException("Internal error for DocumentMigrate54To60Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Sets the value of a field in this entity, from its string representation</summary>
		/// <exception cref="System.ArgumentOutOfRangeException">If index is not inside valid range [0..NN[</exception>
		/// <exception cref="System.FormatException">If value cannot be parsed as the expected field type</exception>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 92)
				throw new ArgumentOutOfRangeException("index", index, "There is only 92 fields in entity DocumentMigrate54");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0: this.Id = XmlEntitySerializer.ToLong(value); break;// Id
				case 1: this.Queue = value; break;//Queue
				case 2: this.JobId = XmlEntitySerializer.ToInt(value); break;//JobId
				case 3: this.JobKey = value; break;//JobKey
				case 4: this.Title = value; break;//Title
				case 5: this.Domain = value; break;//Domain
				case 6: this.User = value; break;//User
				case 7: this.StationId = value; break;//StationId
				case 8: this.IpAddress = value; break;//IpAddress
				case 9: this.Code = value; break;//Code
				case 10: this.DateSpooled = XmlEntitySerializer.ToDateTime(value); break;//DateSpooled
				case 11: this.Sheets = XmlEntitySerializer.ToInt(value); break;//Sheets
				case 12: this.Density = XmlEntitySerializer.ToIntNullable(value); break;//Density
				case 13: this.Saturation = XmlEntitySerializer.ToIntNullable(value); break;//Saturation
				case 14: this.Media = value; break;//Media
				case 15: this.Surface = XmlEntitySerializer.ToLong(value); break;//Surface
				case 16: this.Size = XmlEntitySerializer.ToLongNullable(value); break;//Size
				case 17: this.DateOperation = XmlEntitySerializer.ToDateTime(value); break;//DateOperation
				case 18: this.Printer = value; break;//Printer
				case 19: this.Status = value; break;//Status
				case 20: this.IsPrinted = XmlEntitySerializer.ToBool(value); break;//IsPrinted
				case 21: this.TransactionId = XmlEntitySerializer.ToLongNullable(value); break;//TransactionId
				case 22: this.IsColor = XmlEntitySerializer.ToBool(value); break;//IsColor
				case 23: this.Type = value; break;//Type
				case 24: this.CacheYear = XmlEntitySerializer.ToInt(value); break;//CacheYear
				case 25: this.CacheMonth = XmlEntitySerializer.ToInt(value); break;//CacheMonth
				case 26: this.CacheDay = XmlEntitySerializer.ToInt(value); break;//CacheDay
				case 27: this.CacheHour = XmlEntitySerializer.ToInt(value); break;//CacheHour
				case 28: this.Price = XmlEntitySerializer.ToDoubleNullable(value); break;//Price
				case 29: this.FullName = value; break;//FullName
				case 30: this.GroupId = value; break;//GroupId
				case 31: this.ServerId = value; break;//ServerId
				case 32: this.OperatingSystem = value; break;//OperatingSystem
				case 33: this.JobUid = value; break;//JobUid
				case 34: this.Destination = value; break;//Destination
				case 35: this.ColorPages = XmlEntitySerializer.ToInt(value); break;//ColorPages
				case 36: this.LogicalPages = XmlEntitySerializer.ToInt(value); break;//LogicalPages
				case 37: this.VirtualCost = XmlEntitySerializer.ToDoubleNullable(value); break;//VirtualCost
				case 38: this.IsDuplex = XmlEntitySerializer.ToBool(value); break;//IsDuplex
				case 39: this.IsStapled = XmlEntitySerializer.ToBool(value); break;//IsStapled
				case 40: this.IsFolded = XmlEntitySerializer.ToBool(value); break;//IsFolded
				case 41: this.PaperType = value; break;//PaperType
				case 42: this.InputTray = value; break;//InputTray
				case 43: this.Features = value; break;//Features
				case 44: this.RedirectedFrom = value; break;//RedirectedFrom
				case 45: this.DateUnblocked = XmlEntitySerializer.ToDateTimeNullable(value); break;//DateUnblocked
				case 46: this.RealCost = XmlEntitySerializer.ToDoubleNullable(value); break;//RealCost
				case 47: this.Filter = value; break;//Filter
				case 48: this.IsEconomode = XmlEntitySerializer.ToBool(value); break;//IsEconomode
				case 49: this.MovedFlag = XmlEntitySerializer.ToIntNullable(value); break;//MovedFlag
				case 50: this.PrintedPages = XmlEntitySerializer.ToInt(value); break;//PrintedPages
				case 51: this.QueueStatus = value; break;//QueueStatus
				case 52: this.QueueLoad = XmlEntitySerializer.ToIntNullable(value); break;//QueueLoad
				case 53: this.SourceId = XmlEntitySerializer.ToLongNullable(value); break;//SourceId
				case 54: this.NumCopies = XmlEntitySerializer.ToInt(value); break;//NumCopies
				case 55: this.SpoolFormat = value; break;//SpoolFormat
				case 56: this.SpoolerPages = XmlEntitySerializer.ToIntNullable(value); break;//SpoolerPages
				case 57: this.SpoolerCopies = XmlEntitySerializer.ToIntNullable(value); break;//SpoolerCopies
				case 58: this.SpoolerNup = XmlEntitySerializer.ToIntNullable(value); break;//SpoolerNup
				case 59: this.InIsColor = XmlEntitySerializer.ToBoolNullable(value); break;//InIsColor
				case 60: this.InSheets = XmlEntitySerializer.ToIntNullable(value); break;//InSheets
				case 61: this.InLogicalPages = XmlEntitySerializer.ToIntNullable(value); break;//InLogicalPages
				case 62: this.InColorPages = XmlEntitySerializer.ToIntNullable(value); break;//InColorPages
				case 63: this.InIsDuplex = XmlEntitySerializer.ToBoolNullable(value); break;//InIsDuplex
				case 64: this.InNumCopies = XmlEntitySerializer.ToIntNullable(value); break;//InNumCopies
				case 65: this.CutPagesColorCount = XmlEntitySerializer.ToIntNullable(value); break;//CutPagesColorCount
				case 66: this.TimeSpooling = XmlEntitySerializer.ToFloatNullable(value); break;//TimeSpooling
				case 67: this.TimeWaitParsing = XmlEntitySerializer.ToFloatNullable(value); break;//TimeWaitParsing
				case 68: this.TimeParsing = XmlEntitySerializer.ToFloatNullable(value); break;//TimeParsing
				case 69: this.TimeAuthUser = XmlEntitySerializer.ToFloatNullable(value); break;//TimeAuthUser
				case 70: this.TimeWaitUser = XmlEntitySerializer.ToFloatNullable(value); break;//TimeWaitUser
				case 71: this.TimeWaitQueue = XmlEntitySerializer.ToFloatNullable(value); break;//TimeWaitQueue
				case 72: this.TimePrinting = XmlEntitySerializer.ToFloatNullable(value); break;//TimePrinting
				case 73: this.Completed = XmlEntitySerializer.ToBoolNullable(value); break;//Completed
				case 74: this.Modified = XmlEntitySerializer.ToIntNullable(value); break;//Modified
				case 75: this.PhysicalInput = XmlEntitySerializer.ToBoolNullable(value); break;//PhysicalInput
				case 76: this.PhysicalOutput = XmlEntitySerializer.ToBoolNullable(value); break;//PhysicalOutput
				case 77: this.Saving = XmlEntitySerializer.ToBoolNullable(value); break;//Saving
				case 78: this.TransfoProfile = value; break;//TransfoProfile
				case 79: this.SpoolerJobId = value; break;//SpoolerJobId
				case 80: this.SpoolerUserId = value; break;//SpoolerUserId
				case 81: this.SpoolerServerId = value; break;//SpoolerServerId
				case 82: this.SpoolerServerType = value; break;//SpoolerServerType
				case 83: this.SpoolerServerVersion = value; break;//SpoolerServerVersion
				case 84: this.SpoolerDate = XmlEntitySerializer.ToDateTimeNullable(value); break;//SpoolerDate
				case 85: this.SpoolerRetries = XmlEntitySerializer.ToIntNullable(value); break;//SpoolerRetries
				case 86: this.ActorType = value; break;//ActorType
				case 87: this.ActorVer = value; break;//ActorVer
				case 88: this.ActorOrigin = value; break;//ActorOrigin
				case 89: this.ActorUserId = value; break;//ActorUserId
				case 90: this.ActorTargetType = value; break;//ActorTargetType
				case 91: this.ActorTargetInfo = value; break;//ActorTargetInfo
				default: throw new InvalidOperationException("Internal error for DocumentMigrate54To60Entity.SetFieldFromString(" + index + ")");
			}
		}

		#endregion

		#region Copy...

		/// <summary>Retourne une copie dynamique de cette entité</summary>
		public override IEntityInfo Copy()
		{
			return new DocumentMigrate54To60Entity(this);
		}

		/// <summary>Retourne une copie typée de cette entité</summary>
		public DocumentMigrate54To60Entity Duplicate()
		{
			return new DocumentMigrate54To60Entity(this);
		}

		#endregion

		#region Validation...

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0)
			{
				fieldIndex = 0; //Id
				return false;
			}
			if (this.Queue == null)
			{
				fieldIndex = 1; //Queue
				return false;
			}
			if (this.JobKey == null)
			{
				fieldIndex = 3; //JobKey
				return false;
			}
			if (this.Domain == null)
			{
				fieldIndex = 5; //Domain
				return false;
			}
			if (this.User == null)
			{
				fieldIndex = 6; //User
				return false;
			}
			if (this.DateSpooled == DateTime.MinValue)
			{
				fieldIndex = 10; //DateSpooled
				return false;
			}
			if (this.Media == null)
			{
				fieldIndex = 14; //Media
				return false;
			}
			if (this.DateOperation == DateTime.MinValue)
			{
				fieldIndex = 17; //DateOperation
				return false;
			}
			if (this.Printer == null)
			{
				fieldIndex = 18; //Printer
				return false;
			}
			if (this.Status == null)
			{
				fieldIndex = 19; //Status
				return false;
			}
			if (this.Type == null)
			{
				fieldIndex = 23; //Type
				return false;
			}
			if (this.GroupId == null)
			{
				fieldIndex = 30; //GroupId
				return false;
			}
			if (this.ServerId == null)
			{
				fieldIndex = 31; //ServerId
				return false;
			}
			if (this.PaperType == null)
			{
				fieldIndex = 41; //PaperType
				return false;
			}

			fieldIndex = -1;
			return true;
		}

		#endregion

		#region Equals / GetHashCode / ToString

		public bool Equals(DocumentMigrate54To60Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			if (object.ReferenceEquals(other, null)) return false;
			if (this.Id != other.Id) return false;
			if (this.Queue != other.Queue) return false;//Queue
			if (this.JobId != other.JobId) return false;//JobId
			if (this.JobKey != other.JobKey) return false;//JobKey
			if (this.Title != other.Title) return false;//Title
			if (this.Domain != other.Domain) return false;//Domain
			if (this.User != other.User) return false;//User
			if (this.StationId != other.StationId) return false;//StationId
			if (this.IpAddress != other.IpAddress) return false;//IpAddress
			if (this.Code != other.Code) return false;//Code
			if (this.DateSpooled != other.DateSpooled) return false;//DateSpooled
			if (this.Sheets != other.Sheets) return false;//Sheets
			if (this.Density != other.Density) return false;//Density
			if (this.Saturation != other.Saturation) return false;//Saturation
			if (this.Media != other.Media) return false;//Media
			if (this.Surface != other.Surface) return false;//Surface
			if (this.Size != other.Size) return false;//Size
			if (this.DateOperation != other.DateOperation) return false;//DateOperation
			if (this.Printer != other.Printer) return false;//Printer
			if (this.Status != other.Status) return false;//Status
			if (this.IsPrinted != other.IsPrinted) return false;//IsPrinted
			if (this.TransactionId != other.TransactionId) return false;//TransactionId
			if (this.IsColor != other.IsColor) return false;//IsColor
			if (this.Type != other.Type) return false;//Type
			if (this.CacheYear != other.CacheYear) return false;//CacheYear
			if (this.CacheMonth != other.CacheMonth) return false;//CacheMonth
			if (this.CacheDay != other.CacheDay) return false;//CacheDay
			if (this.CacheHour != other.CacheHour) return false;//CacheHour
			if (this.Price != other.Price) return false;//Price
			if (this.FullName != other.FullName) return false;//FullName
			if (this.GroupId != other.GroupId) return false;//GroupId
			if (this.ServerId != other.ServerId) return false;//ServerId
			if (this.OperatingSystem != other.OperatingSystem) return false;//OperatingSystem
			if (this.JobUid != other.JobUid) return false;//JobUid
			if (this.Destination != other.Destination) return false;//Destination
			if (this.ColorPages != other.ColorPages) return false;//ColorPages
			if (this.LogicalPages != other.LogicalPages) return false;//LogicalPages
			if (this.VirtualCost != other.VirtualCost) return false;//VirtualCost
			if (this.IsDuplex != other.IsDuplex) return false;//IsDuplex
			if (this.IsStapled != other.IsStapled) return false;//IsStapled
			if (this.IsFolded != other.IsFolded) return false;//IsFolded
			if (this.PaperType != other.PaperType) return false;//PaperType
			if (this.InputTray != other.InputTray) return false;//InputTray
			if (this.Features != other.Features) return false;//Features
			if (this.RedirectedFrom != other.RedirectedFrom) return false;//RedirectedFrom
			if (this.DateUnblocked != other.DateUnblocked) return false;//DateUnblocked
			if (this.RealCost != other.RealCost) return false;//RealCost
			if (this.Filter != other.Filter) return false;//Filter
			if (this.IsEconomode != other.IsEconomode) return false;//IsEconomode
			if (this.MovedFlag != other.MovedFlag) return false;//MovedFlag
			if (this.PrintedPages != other.PrintedPages) return false;//PrintedPages
			if (this.QueueStatus != other.QueueStatus) return false;//QueueStatus
			if (this.QueueLoad != other.QueueLoad) return false;//QueueLoad
			if (this.SourceId != other.SourceId) return false;//SourceId
			if (this.NumCopies != other.NumCopies) return false;//NumCopies
			if (this.SpoolFormat != other.SpoolFormat) return false;//SpoolFormat
			if (this.SpoolerPages != other.SpoolerPages) return false;//SpoolerPages
			if (this.SpoolerCopies != other.SpoolerCopies) return false;//SpoolerCopies
			if (this.SpoolerNup != other.SpoolerNup) return false;//SpoolerNup
			if (this.InIsColor != other.InIsColor) return false;//InIsColor
			if (this.InSheets != other.InSheets) return false;//InSheets
			if (this.InLogicalPages != other.InLogicalPages) return false;//InLogicalPages
			if (this.InColorPages != other.InColorPages) return false;//InColorPages
			if (this.InIsDuplex != other.InIsDuplex) return false;//InIsDuplex
			if (this.InNumCopies != other.InNumCopies) return false;//InNumCopies
			if (this.CutPagesColorCount != other.CutPagesColorCount) return false;//CutPagesColorCount
			if (this.TimeSpooling != other.TimeSpooling) return false;//TimeSpooling
			if (this.TimeWaitParsing != other.TimeWaitParsing) return false;//TimeWaitParsing
			if (this.TimeParsing != other.TimeParsing) return false;//TimeParsing
			if (this.TimeAuthUser != other.TimeAuthUser) return false;//TimeAuthUser
			if (this.TimeWaitUser != other.TimeWaitUser) return false;//TimeWaitUser
			if (this.TimeWaitQueue != other.TimeWaitQueue) return false;//TimeWaitQueue
			if (this.TimePrinting != other.TimePrinting) return false;//TimePrinting
			if (this.Completed != other.Completed) return false;//Completed
			if (this.Modified != other.Modified) return false;//Modified
			if (this.PhysicalInput != other.PhysicalInput) return false;//PhysicalInput
			if (this.PhysicalOutput != other.PhysicalOutput) return false;//PhysicalOutput
			if (this.Saving != other.Saving) return false;//Saving
			if (this.TransfoProfile != other.TransfoProfile) return false;//TransfoProfile
			if (this.SpoolerJobId != other.SpoolerJobId) return false;//SpoolerJobId
			if (this.SpoolerUserId != other.SpoolerUserId) return false;//SpoolerUserId
			if (this.SpoolerServerId != other.SpoolerServerId) return false;//SpoolerServerId
			if (this.SpoolerServerType != other.SpoolerServerType) return false;//SpoolerServerType
			if (this.SpoolerServerVersion != other.SpoolerServerVersion) return false;//SpoolerServerVersion
			if (this.SpoolerDate != other.SpoolerDate) return false;//SpoolerDate
			if (this.SpoolerRetries != other.SpoolerRetries) return false;//SpoolerRetries
			if (this.ActorType != other.ActorType) return false;//ActorType
			if (this.ActorVer != other.ActorVer) return false;//ActorVer
			if (this.ActorOrigin != other.ActorOrigin) return false;//ActorOrigin
			if (this.ActorUserId != other.ActorUserId) return false;//ActorUserId
			if (this.ActorTargetType != other.ActorTargetType) return false;//ActorTargetType
			if (this.ActorTargetInfo != other.ActorTargetInfo) return false;//ActorTargetInfo

			return true;
		}

		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var typed = info as DocumentMigrate54To60Entity;
			return !object.ReferenceEquals(typed, null) && Equals(typed);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var typed = obj as DocumentMigrate54To60Entity;
			return !object.ReferenceEquals(typed, null) && Equals(typed);
		}

		public static bool operator ==(DocumentMigrate54To60Entity a, DocumentMigrate54To60Entity b)
		{
			return object.ReferenceEquals(a, null) ? object.ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(DocumentMigrate54To60Entity a, DocumentMigrate54To60Entity b)
		{
			return object.ReferenceEquals(a, null) ? !object.ReferenceEquals(b, null) : !a.Equals(b);
		}

		#endregion

		#region Binary Serialization

		/// <summary>Sérialise une entité et l'ensemble de ses champs dans un BinaryStream</summary>
		/// <param name="writer">Stream cible sur lequel écrire les données sérialisées</param>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			switch(mode)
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

		/// <summary>Dé-sérialise une entité et l'ensemble de ses champs depuis un BinaryStream</summary>
		/// <param name="reader">Stream duquel lire les données sérialisées</param>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			var mode = reader.OpenEntity("DocumentMigrate54", 92);
			switch(mode)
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
			writer.BeginEntity(92);

			writer.Write(Id);//Id
			writer.Write(Queue);//Queue
			writer.Write(JobId);//JobId
			writer.Write(JobKey);//JobKey
			writer.Write(Title);//Title
			writer.Write(Domain);//Domain
			writer.Write(User);//User
			writer.Write(StationId);//StationId
			writer.Write(IpAddress);//IpAddress
			writer.Write(Code);//Code
			writer.Write(DateSpooled);//DateSpooled
			writer.Write(Sheets);//Sheets
			writer.Write(Density);//Density
			writer.Write(Saturation);//Saturation
			writer.Write(Media);//Media
			writer.Write(Surface);//Surface
			writer.Write(Size);//Size
			writer.Write(DateOperation);//DateOperation
			writer.Write(Printer);//Printer
			writer.Write(Status);//Status
			writer.Write(IsPrinted);//IsPrinted
			writer.Write(TransactionId);//TransactionId
			writer.Write(IsColor);//IsColor
			writer.Write(Type);//Type
			writer.Write(CacheYear);//CacheYear
			writer.Write(CacheMonth);//CacheMonth
			writer.Write(CacheDay);//CacheDay
			writer.Write(CacheHour);//CacheHour
			writer.Write(Price);//Price
			writer.Write(FullName);//FullName
			writer.Write(GroupId);//GroupId
			writer.Write(ServerId);//ServerId
			writer.Write(OperatingSystem);//OperatingSystem
			writer.Write(JobUid);//JobUid
			writer.Write(Destination);//Destination
			writer.Write(ColorPages);//ColorPages
			writer.Write(LogicalPages);//LogicalPages
			writer.Write(VirtualCost);//VirtualCost
			writer.Write(IsDuplex);//IsDuplex
			writer.Write(IsStapled);//IsStapled
			writer.Write(IsFolded);//IsFolded
			writer.Write(PaperType);//PaperType
			writer.Write(InputTray);//InputTray
			writer.Write(Features);//Features
			writer.Write(RedirectedFrom);//RedirectedFrom
			writer.Write(DateUnblocked);//DateUnblocked
			writer.Write(RealCost);//RealCost
			writer.Write(Filter);//Filter
			writer.Write(IsEconomode);//IsEconomode
			writer.Write(MovedFlag);//MovedFlag
			writer.Write(PrintedPages);//PrintedPages
			writer.Write(QueueStatus);//QueueStatus
			writer.Write(QueueLoad);//QueueLoad
			writer.Write(SourceId);//SourceId
			writer.Write(NumCopies);//NumCopies
			writer.Write(SpoolFormat);//SpoolFormat
			writer.Write(SpoolerPages);//SpoolerPages
			writer.Write(SpoolerCopies);//SpoolerCopies
			writer.Write(SpoolerNup);//SpoolerNup
			writer.Write(InIsColor);//InIsColor
			writer.Write(InSheets);//InSheets
			writer.Write(InLogicalPages);//InLogicalPages
			writer.Write(InColorPages);//InColorPages
			writer.Write(InIsDuplex);//InIsDuplex
			writer.Write(InNumCopies);//InNumCopies
			writer.Write(CutPagesColorCount);//CutPagesColorCount
			writer.Write(TimeSpooling);//TimeSpooling
			writer.Write(TimeWaitParsing);//TimeWaitParsing
			writer.Write(TimeParsing);//TimeParsing
			writer.Write(TimeAuthUser);//TimeAuthUser
			writer.Write(TimeWaitUser);//TimeWaitUser
			writer.Write(TimeWaitQueue);//TimeWaitQueue
			writer.Write(TimePrinting);//TimePrinting
			writer.Write(Completed);//Completed
			writer.Write(Modified);//Modified
			writer.Write(PhysicalInput);//PhysicalInput
			writer.Write(PhysicalOutput);//PhysicalOutput
			writer.Write(Saving);//Saving
			writer.Write(TransfoProfile);//TransfoProfile
			writer.Write(SpoolerJobId);//SpoolerJobId
			writer.Write(SpoolerUserId);//SpoolerUserId
			writer.Write(SpoolerServerId);//SpoolerServerId
			writer.Write(SpoolerServerType);//SpoolerServerType
			writer.Write(SpoolerServerVersion);//SpoolerServerVersion
			writer.Write(SpoolerDate);//SpoolerDate
			writer.Write(SpoolerRetries);//SpoolerRetries
			writer.Write(ActorType);//ActorType
			writer.Write(ActorVer);//ActorVer
			writer.Write(ActorOrigin);//ActorOrigin
			writer.Write(ActorUserId);//ActorUserId
			writer.Write(ActorTargetType);//ActorTargetType
			writer.Write(ActorTargetInfo);//ActorTargetInfo

			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldLong();//Id
			this.Queue = reader.ReadFieldString();//Queue
			this.JobId = reader.ReadFieldInt();//JobId
			this.JobKey = reader.ReadFieldString();//JobKey
			this.Title = reader.ReadFieldString();//Title
			this.Domain = reader.ReadFieldString();//Domain
			this.User = reader.ReadFieldString();//User
			this.StationId = reader.ReadFieldString();//StationId
			this.IpAddress = reader.ReadFieldString();//IpAddress
			this.Code = reader.ReadFieldString();//Code
			this.DateSpooled = reader.ReadFieldDateTime();//DateSpooled
			this.Sheets = reader.ReadFieldInt();//Sheets
			this.Density = reader.ReadFieldIntNullable();//Density
			this.Saturation = reader.ReadFieldIntNullable();//Saturation
			this.Media = reader.ReadFieldString();//Media
			this.Surface = reader.ReadFieldLong();//Surface
			this.Size = reader.ReadFieldLongNullable();//Size
			this.DateOperation = reader.ReadFieldDateTime();//DateOperation
			this.Printer = reader.ReadFieldString();//Printer
			this.Status = reader.ReadFieldString();//Status
			this.IsPrinted = reader.ReadFieldBoolean();//IsPrinted
			this.TransactionId = reader.ReadFieldLongNullable();//TransactionId
			this.IsColor = reader.ReadFieldBoolean();//IsColor
			this.Type = reader.ReadFieldString();//Type
			this.CacheYear = reader.ReadFieldInt();//CacheYear
			this.CacheMonth = reader.ReadFieldInt();//CacheMonth
			this.CacheDay = reader.ReadFieldInt();//CacheDay
			this.CacheHour = reader.ReadFieldInt();//CacheHour
			this.Price = reader.ReadFieldDoubleNullable();//Price
			this.FullName = reader.ReadFieldString();//FullName
			this.GroupId = reader.ReadFieldString();//GroupId
			this.ServerId = reader.ReadFieldString();//ServerId
			this.OperatingSystem = reader.ReadFieldString();//OperatingSystem
			this.JobUid = reader.ReadFieldString();//JobUid
			this.Destination = reader.ReadFieldString();//Destination
			this.ColorPages = reader.ReadFieldInt();//ColorPages
			this.LogicalPages = reader.ReadFieldInt();//LogicalPages
			this.VirtualCost = reader.ReadFieldDoubleNullable();//VirtualCost
			this.IsDuplex = reader.ReadFieldBoolean();//IsDuplex
			this.IsStapled = reader.ReadFieldBoolean();//IsStapled
			this.IsFolded = reader.ReadFieldBoolean();//IsFolded
			this.PaperType = reader.ReadFieldString();//PaperType
			this.InputTray = reader.ReadFieldString();//InputTray
			this.Features = reader.ReadFieldString();//Features
			this.RedirectedFrom = reader.ReadFieldString();//RedirectedFrom
			this.DateUnblocked = reader.ReadFieldDateTimeNullable();//DateUnblocked
			this.RealCost = reader.ReadFieldDoubleNullable();//RealCost
			this.Filter = reader.ReadFieldString();//Filter
			this.IsEconomode = reader.ReadFieldBoolean();//IsEconomode
			this.MovedFlag = reader.ReadFieldIntNullable();//MovedFlag
			this.PrintedPages = reader.ReadFieldInt();//PrintedPages
			this.QueueStatus = reader.ReadFieldString();//QueueStatus
			this.QueueLoad = reader.ReadFieldIntNullable();//QueueLoad
			this.SourceId = reader.ReadFieldLongNullable();//SourceId
			this.NumCopies = reader.ReadFieldInt();//NumCopies
			this.SpoolFormat = reader.ReadFieldString();//SpoolFormat
			this.SpoolerPages = reader.ReadFieldIntNullable();//SpoolerPages
			this.SpoolerCopies = reader.ReadFieldIntNullable();//SpoolerCopies
			this.SpoolerNup = reader.ReadFieldIntNullable();//SpoolerNup
			this.InIsColor = reader.ReadFieldBooleanNullable();//InIsColor
			this.InSheets = reader.ReadFieldIntNullable();//InSheets
			this.InLogicalPages = reader.ReadFieldIntNullable();//InLogicalPages
			this.InColorPages = reader.ReadFieldIntNullable();//InColorPages
			this.InIsDuplex = reader.ReadFieldBooleanNullable();//InIsDuplex
			this.InNumCopies = reader.ReadFieldIntNullable();//InNumCopies
			this.CutPagesColorCount = reader.ReadFieldIntNullable();//CutPagesColorCount
			this.TimeSpooling = reader.ReadFieldFloatNullable();//TimeSpooling
			this.TimeWaitParsing = reader.ReadFieldFloatNullable();//TimeWaitParsing
			this.TimeParsing = reader.ReadFieldFloatNullable();//TimeParsing
			this.TimeAuthUser = reader.ReadFieldFloatNullable();//TimeAuthUser
			this.TimeWaitUser = reader.ReadFieldFloatNullable();//TimeWaitUser
			this.TimeWaitQueue = reader.ReadFieldFloatNullable();//TimeWaitQueue
			this.TimePrinting = reader.ReadFieldFloatNullable();//TimePrinting
			this.Completed = reader.ReadFieldBooleanNullable();//Completed
			this.Modified = reader.ReadFieldIntNullable();//Modified
			this.PhysicalInput = reader.ReadFieldBooleanNullable();//PhysicalInput
			this.PhysicalOutput = reader.ReadFieldBooleanNullable();//PhysicalOutput
			this.Saving = reader.ReadFieldBooleanNullable();//Saving
			this.TransfoProfile = reader.ReadFieldString();//TransfoProfile
			this.SpoolerJobId = reader.ReadFieldString();//SpoolerJobId
			this.SpoolerUserId = reader.ReadFieldString();//SpoolerUserId
			this.SpoolerServerId = reader.ReadFieldString();//SpoolerServerId
			this.SpoolerServerType = reader.ReadFieldString();//SpoolerServerType
			this.SpoolerServerVersion = reader.ReadFieldString();//SpoolerServerVersion
			this.SpoolerDate = reader.ReadFieldDateTimeNullable();//SpoolerDate
			this.SpoolerRetries = reader.ReadFieldIntNullable();//SpoolerRetries
			this.ActorType = reader.ReadFieldString();//ActorType
			this.ActorVer = reader.ReadFieldString();//ActorVer
			this.ActorOrigin = reader.ReadFieldString();//ActorOrigin
			this.ActorUserId = reader.ReadFieldString();//ActorUserId
			this.ActorTargetType = reader.ReadFieldString();//ActorTargetType
			this.ActorTargetInfo = reader.ReadFieldString();//ActorTargetInfo
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("DocumentMigrate54", 92);
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[0].Name, Id);//Id
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[1].Name, Queue);//Queue
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[2].Name, JobId);//JobId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[3].Name, JobKey);//JobKey
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[4].Name, Title);//Title
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[5].Name, Domain);//Domain
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[6].Name, User);//User
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[7].Name, StationId);//StationId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[8].Name, IpAddress);//IpAddress
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[9].Name, Code);//Code
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[10].Name, DateSpooled);//DateSpooled
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[11].Name, Sheets);//Sheets
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[12].Name, Density);//Density
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[13].Name, Saturation);//Saturation
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[14].Name, Media);//Media
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[15].Name, Surface);//Surface
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[16].Name, Size);//Size
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[17].Name, DateOperation);//DateOperation
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[18].Name, Printer);//Printer
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[19].Name, Status);//Status
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[20].Name, IsPrinted);//IsPrinted
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[21].Name, TransactionId);//TransactionId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[22].Name, IsColor);//IsColor
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[23].Name, Type);//Type
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[24].Name, CacheYear);//CacheYear
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[25].Name, CacheMonth);//CacheMonth
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[26].Name, CacheDay);//CacheDay
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[27].Name, CacheHour);//CacheHour
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[28].Name, Price);//Price
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[29].Name, FullName);//FullName
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[30].Name, GroupId);//GroupId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[31].Name, ServerId);//ServerId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[32].Name, OperatingSystem);//OperatingSystem
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[33].Name, JobUid);//JobUid
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[34].Name, Destination);//Destination
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[35].Name, ColorPages);//ColorPages
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[36].Name, LogicalPages);//LogicalPages
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[37].Name, VirtualCost);//VirtualCost
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[38].Name, IsDuplex);//IsDuplex
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[39].Name, IsStapled);//IsStapled
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[40].Name, IsFolded);//IsFolded
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[41].Name, PaperType);//PaperType
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[42].Name, InputTray);//InputTray
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[43].Name, Features);//Features
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[44].Name, RedirectedFrom);//RedirectedFrom
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[45].Name, DateUnblocked);//DateUnblocked
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[46].Name, RealCost);//RealCost
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[47].Name, Filter);//Filter
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[48].Name, IsEconomode);//IsEconomode
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[49].Name, MovedFlag);//MovedFlag
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[50].Name, PrintedPages);//PrintedPages
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[51].Name, QueueStatus);//QueueStatus
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[52].Name, QueueLoad);//QueueLoad
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[53].Name, SourceId);//SourceId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[54].Name, NumCopies);//NumCopies
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[55].Name, SpoolFormat);//SpoolFormat
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[56].Name, SpoolerPages);//SpoolerPages
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[57].Name, SpoolerCopies);//SpoolerCopies
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[58].Name, SpoolerNup);//SpoolerNup
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[59].Name, InIsColor);//InIsColor
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[60].Name, InSheets);//InSheets
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[61].Name, InLogicalPages);//InLogicalPages
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[62].Name, InColorPages);//InColorPages
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[63].Name, InIsDuplex);//InIsDuplex
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[64].Name, InNumCopies);//InNumCopies
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[65].Name, CutPagesColorCount);//CutPagesColorCount
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[66].Name, TimeSpooling);//TimeSpooling
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[67].Name, TimeWaitParsing);//TimeWaitParsing
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[68].Name, TimeParsing);//TimeParsing
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[69].Name, TimeAuthUser);//TimeAuthUser
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[70].Name, TimeWaitUser);//TimeWaitUser
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[71].Name, TimeWaitQueue);//TimeWaitQueue
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[72].Name, TimePrinting);//TimePrinting
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[73].Name, Completed);//Completed
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[74].Name, Modified);//Modified
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[75].Name, PhysicalInput);//PhysicalInput
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[76].Name, PhysicalOutput);//PhysicalOutput
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[77].Name, Saving);//Saving
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[78].Name, TransfoProfile);//TransfoProfile
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[79].Name, SpoolerJobId);//SpoolerJobId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[80].Name, SpoolerUserId);//SpoolerUserId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[81].Name, SpoolerServerId);//SpoolerServerId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[82].Name, SpoolerServerType);//SpoolerServerType
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[83].Name, SpoolerServerVersion);//SpoolerServerVersion
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[84].Name, SpoolerDate);//SpoolerDate
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[85].Name, SpoolerRetries);//SpoolerRetries
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[86].Name, ActorType);//ActorType
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[87].Name, ActorVer);//ActorVer
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[88].Name, ActorOrigin);//ActorOrigin
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[89].Name, ActorUserId);//ActorUserId
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[90].Name, ActorTargetType);//ActorTargetType
			writer.WriteField(DocumentMigrate54To60Type.AttributesDefinition[91].Name, ActorTargetInfo);//ActorTargetInfo
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int n = 0; n < 92; n++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;
				var attr = DocumentMigrate54To60Type.Instance[name];
				if (attr == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch (attr.Index)
				{
					case 0: this.Id = reader.ReadFieldLong(); break;//Id
					case 1: this.Queue = reader.ReadFieldString(); break;//Queue
					case 2: this.JobId = reader.ReadFieldInt(); break;//JobId
					case 3: this.JobKey = reader.ReadFieldString(); break;//JobKey
					case 4: this.Title = reader.ReadFieldString(); break;//Title
					case 5: this.Domain = reader.ReadFieldString(); break;//Domain
					case 6: this.User = reader.ReadFieldString(); break;//User
					case 7: this.StationId = reader.ReadFieldString(); break;//StationId
					case 8: this.IpAddress = reader.ReadFieldString(); break;//IpAddress
					case 9: this.Code = reader.ReadFieldString(); break;//Code
					case 10: this.DateSpooled = reader.ReadFieldDateTime(); break;//DateSpooled
					case 11: this.Sheets = reader.ReadFieldInt(); break;//Sheets
					case 12: this.Density = reader.ReadFieldIntNullable(); break;//Density
					case 13: this.Saturation = reader.ReadFieldIntNullable(); break;//Saturation
					case 14: this.Media = reader.ReadFieldString(); break;//Media
					case 15: this.Surface = reader.ReadFieldLong(); break;//Surface
					case 16: this.Size = reader.ReadFieldLongNullable(); break;//Size
					case 17: this.DateOperation = reader.ReadFieldDateTime(); break;//DateOperation
					case 18: this.Printer = reader.ReadFieldString(); break;//Printer
					case 19: this.Status = reader.ReadFieldString(); break;//Status
					case 20: this.IsPrinted = reader.ReadFieldBoolean(); break;//IsPrinted
					case 21: this.TransactionId = reader.ReadFieldLongNullable(); break;//TransactionId
					case 22: this.IsColor = reader.ReadFieldBoolean(); break;//IsColor
					case 23: this.Type = reader.ReadFieldString(); break;//Type
					case 24: this.CacheYear = reader.ReadFieldInt(); break;//CacheYear
					case 25: this.CacheMonth = reader.ReadFieldInt(); break;//CacheMonth
					case 26: this.CacheDay = reader.ReadFieldInt(); break;//CacheDay
					case 27: this.CacheHour = reader.ReadFieldInt(); break;//CacheHour
					case 28: this.Price = reader.ReadFieldDoubleNullable(); break;//Price
					case 29: this.FullName = reader.ReadFieldString(); break;//FullName
					case 30: this.GroupId = reader.ReadFieldString(); break;//GroupId
					case 31: this.ServerId = reader.ReadFieldString(); break;//ServerId
					case 32: this.OperatingSystem = reader.ReadFieldString(); break;//OperatingSystem
					case 33: this.JobUid = reader.ReadFieldString(); break;//JobUid
					case 34: this.Destination = reader.ReadFieldString(); break;//Destination
					case 35: this.ColorPages = reader.ReadFieldInt(); break;//ColorPages
					case 36: this.LogicalPages = reader.ReadFieldInt(); break;//LogicalPages
					case 37: this.VirtualCost = reader.ReadFieldDoubleNullable(); break;//VirtualCost
					case 38: this.IsDuplex = reader.ReadFieldBoolean(); break;//IsDuplex
					case 39: this.IsStapled = reader.ReadFieldBoolean(); break;//IsStapled
					case 40: this.IsFolded = reader.ReadFieldBoolean(); break;//IsFolded
					case 41: this.PaperType = reader.ReadFieldString(); break;//PaperType
					case 42: this.InputTray = reader.ReadFieldString(); break;//InputTray
					case 43: this.Features = reader.ReadFieldString(); break;//Features
					case 44: this.RedirectedFrom = reader.ReadFieldString(); break;//RedirectedFrom
					case 45: this.DateUnblocked = reader.ReadFieldDateTimeNullable(); break;//DateUnblocked
					case 46: this.RealCost = reader.ReadFieldDoubleNullable(); break;//RealCost
					case 47: this.Filter = reader.ReadFieldString(); break;//Filter
					case 48: this.IsEconomode = reader.ReadFieldBoolean(); break;//IsEconomode
					case 49: this.MovedFlag = reader.ReadFieldIntNullable(); break;//MovedFlag
					case 50: this.PrintedPages = reader.ReadFieldInt(); break;//PrintedPages
					case 51: this.QueueStatus = reader.ReadFieldString(); break;//QueueStatus
					case 52: this.QueueLoad = reader.ReadFieldIntNullable(); break;//QueueLoad
					case 53: this.SourceId = reader.ReadFieldLongNullable(); break;//SourceId
					case 54: this.NumCopies = reader.ReadFieldInt(); break;//NumCopies
					case 55: this.SpoolFormat = reader.ReadFieldString(); break;//SpoolFormat
					case 56: this.SpoolerPages = reader.ReadFieldIntNullable(); break;//SpoolerPages
					case 57: this.SpoolerCopies = reader.ReadFieldIntNullable(); break;//SpoolerCopies
					case 58: this.SpoolerNup = reader.ReadFieldIntNullable(); break;//SpoolerNup
					case 59: this.InIsColor = reader.ReadFieldBooleanNullable(); break;//InIsColor
					case 60: this.InSheets = reader.ReadFieldIntNullable(); break;//InSheets
					case 61: this.InLogicalPages = reader.ReadFieldIntNullable(); break;//InLogicalPages
					case 62: this.InColorPages = reader.ReadFieldIntNullable(); break;//InColorPages
					case 63: this.InIsDuplex = reader.ReadFieldBooleanNullable(); break;//InIsDuplex
					case 64: this.InNumCopies = reader.ReadFieldIntNullable(); break;//InNumCopies
					case 65: this.CutPagesColorCount = reader.ReadFieldIntNullable(); break;//CutPagesColorCount
					case 66: this.TimeSpooling = reader.ReadFieldFloatNullable(); break;//TimeSpooling
					case 67: this.TimeWaitParsing = reader.ReadFieldFloatNullable(); break;//TimeWaitParsing
					case 68: this.TimeParsing = reader.ReadFieldFloatNullable(); break;//TimeParsing
					case 69: this.TimeAuthUser = reader.ReadFieldFloatNullable(); break;//TimeAuthUser
					case 70: this.TimeWaitUser = reader.ReadFieldFloatNullable(); break;//TimeWaitUser
					case 71: this.TimeWaitQueue = reader.ReadFieldFloatNullable(); break;//TimeWaitQueue
					case 72: this.TimePrinting = reader.ReadFieldFloatNullable(); break;//TimePrinting
					case 73: this.Completed = reader.ReadFieldBooleanNullable(); break;//Completed
					case 74: this.Modified = reader.ReadFieldIntNullable(); break;//Modified
					case 75: this.PhysicalInput = reader.ReadFieldBooleanNullable(); break;//PhysicalInput
					case 76: this.PhysicalOutput = reader.ReadFieldBooleanNullable(); break;//PhysicalOutput
					case 77: this.Saving = reader.ReadFieldBooleanNullable(); break;//Saving
					case 78: this.TransfoProfile = reader.ReadFieldString(); break;//TransfoProfile
					case 79: this.SpoolerJobId = reader.ReadFieldString(); break;//SpoolerJobId
					case 80: this.SpoolerUserId = reader.ReadFieldString(); break;//SpoolerUserId
					case 81: this.SpoolerServerId = reader.ReadFieldString(); break;//SpoolerServerId
					case 82: this.SpoolerServerType = reader.ReadFieldString(); break;//SpoolerServerType
					case 83: this.SpoolerServerVersion = reader.ReadFieldString(); break;//SpoolerServerVersion
					case 84: this.SpoolerDate = reader.ReadFieldDateTimeNullable(); break;//SpoolerDate
					case 85: this.SpoolerRetries = reader.ReadFieldIntNullable(); break;//SpoolerRetries
					case 86: this.ActorType = reader.ReadFieldString(); break;//ActorType
					case 87: this.ActorVer = reader.ReadFieldString(); break;//ActorVer
					case 88: this.ActorOrigin = reader.ReadFieldString(); break;//ActorOrigin
					case 89: this.ActorUserId = reader.ReadFieldString(); break;//ActorUserId
					case 90: this.ActorTargetType = reader.ReadFieldString(); break;//ActorTargetType
					case 91: this.ActorTargetInfo = reader.ReadFieldString(); break;//ActorTargetInfo
					default: throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
				}

			}
			reader.CloseEntity();
		}

		#endregion

		public override string ToString()
		{
			return string.Concat("DocumentMigrate54:", this.Id.ToString(CultureInfo.InvariantCulture));
		}
	}

}
