using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Data;
	using System.Globalization;
	using System.Text;
	using System.Xml.Serialization;
	using Renvolia.Data.Entities;

	#region Entity Info

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Document41Entity: IdentityBasedEntityInfo, IEquatable<Document41Entity>, IBinarySerializable
	{

		#region Members...

		/// <summary>Représente le champ Queue</summary>
		public string Queue;
		/// <summary>Représente le champ JobId</summary>
		public int JobId;
		/// <summary>Représente le champ JobKey</summary>
		public string JobKey;
		/// <summary>Représente le champ Title</summary>
		public string Title;
		/// <summary>Représente le champ Domain</summary>
		public string Domain;
		/// <summary>Représente le champ User</summary>
		public string User;
		/// <summary>Représente le champ StationId</summary>
		public string StationId;
		/// <summary>Représente le champ IpAddress</summary>
		public string IpAddress;
		/// <summary>Représente le champ Code</summary>
		public string Code;
		/// <summary>Représente le champ DateSpooled</summary>
		public DateTime DateSpooled;
		/// <summary>Représente le champ Sheets</summary>
		public int Sheets;
		/// <summary>Représente le champ Density</summary>
		public int? Density;
		/// <summary>Représente le champ Saturation</summary>
		public int? Saturation;
		/// <summary>Représente le champ Media</summary>
		public string Media;
		/// <summary>Représente le champ Surface</summary>
		public long Surface;
		/// <summary>Représente le champ Size</summary>
		public long? Size;
		/// <summary>Représente le champ DateOperation</summary>
		public DateTime DateOperation;
		/// <summary>Représente le champ Printer</summary>
		public string Printer;
		/// <summary>Représente le champ Status</summary>
		public string Status;
		/// <summary>Représente le champ IsPrinted</summary>
		public bool IsPrinted;
		/// <summary>Représente le champ TransactionId</summary>
		public long? TransactionId;
		/// <summary>Représente le champ IsColor</summary>
		public bool IsColor;
		/// <summary>Représente le champ Type</summary>
		public string Type;
		/// <summary>Représente le champ CacheYear</summary>
		public int CacheYear;
		/// <summary>Représente le champ CacheMonth</summary>
		public int CacheMonth;
		/// <summary>Représente le champ CacheDay</summary>
		public int CacheDay;
		/// <summary>Représente le champ CacheHour</summary>
		public int CacheHour;
		/// <summary>Représente le champ Price</summary>
		public double? Price;
		/// <summary>Représente le champ FullName</summary>
		public string FullName;
		/// <summary>Représente le champ GroupId</summary>
		public string GroupId;
		/// <summary>Représente le champ ServerId</summary>
		public string ServerId;
		/// <summary>Représente le champ OperatingSystem</summary>
		public string OperatingSystem;
		/// <summary>Représente le champ JobUid</summary>
		public string JobUid;
		/// <summary>Représente le champ Destination</summary>
		public string Destination;
		/// <summary>Représente le champ ColorPages</summary>
		public int ColorPages;
		/// <summary>Représente le champ LogicalPages</summary>
		public int LogicalPages;
		/// <summary>Représente le champ VirtualCost</summary>
		public double? VirtualCost;
		/// <summary>Représente le champ IsDuplex</summary>
		public bool IsDuplex;
		/// <summary>Représente le champ IsStapled</summary>
		public bool IsStapled;
		/// <summary>Représente le champ IsFolded</summary>
		public bool IsFolded;
		/// <summary>Représente le champ PaperType</summary>
		public string PaperType;
		/// <summary>Représente le champ InputTray</summary>
		public string InputTray;
		/// <summary>Représente le champ Features</summary>
		public string Features;
		/// <summary>Représente le champ RedirectedFrom</summary>
		public string RedirectedFrom;
		/// <summary>Représente le champ DateUnblocked</summary>
		public DateTime? DateUnblocked;
		/// <summary>Représente le champ RealCost</summary>
		public double? RealCost;
		/// <summary>Représente le champ Filter</summary>
		public string Filter;
		/// <summary>Représente le champ IsEconomode</summary>
		public bool IsEconomode;
		/// <summary>Représente le champ MovedFlag</summary>
		public int? MovedFlag;
		/// <summary>Représente le champ PrintedPages</summary>
		public int PrintedPages;
		/// <summary>Représente le champ QueueStatus</summary>
		public string QueueStatus;
		/// <summary>Représente le champ QueueLoad</summary>
		public int? QueueLoad;

		#endregion

		#region Constructors...

		/// <summary>Initialise une nouvelle instance vide de l'entité <see cref="Document41Entity"/></summary>
		public Document41Entity()
		{
		}

		/// <summary>Initialise une copie conforme d'une instance existante de l'entité <see cref="Document41Entity"/></summary>
		/// <param name="source">Instance à dupliquer</param>
		public Document41Entity([NotNull] Document41Entity source)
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
		}

		#endregion

		#region Entity Type/Name/Fields Metadata...

		/// <inheritdoc />
		public override IEntityType GetEntityType()
		{
			return Documents41Type.Instance;
		}

		/// <summary>Type associé à cette entité</summary>
		[XmlIgnore]
		public new Documents41Type EntityType => Documents41Type.Instance;

		/// <inheritdoc />
		public override string GetEntityName()
		{
			return "Document";
		}

		/// <inheritdoc />
		public override int GetFieldsCount()
		{
			return 53;
		}

		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 53)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 53 fields in entity Document");
			}

			return Documents41Type.AttributesDefinition[index].Name;
		}

		/// <inheritdoc />
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 53)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 53 fields in entity Document");
			}

			return Documents41Type.AttributesDefinition[index].Type;
		}

		/// <inheritdoc />
		public override object GetField(string field)
		{
			return this.GetField(Documents41Type.Instance.GetAttributeIndex(field));
		}

		/// <inheritdoc />
		public override Object GetField(int index)
		{
			if (index < 0 || index >= 53)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 53 fields in entity Document");
			}

			switch (index)
			{
				case 0:
				{
					return this.Id;
				}
				case 1:
				{
					return this.Queue;
				}
				case 2:
				{
					return this.JobId;
				}
				case 3:
				{
					return this.JobKey;
				}
				case 4:
				{
					return this.Title;
				}
				case 5:
				{
					return this.Domain;
				}
				case 6:
				{
					return this.User;
				}
				case 7:
				{
					return this.StationId;
				}
				case 8:
				{
					return this.IpAddress;
				}
				case 9:
				{
					return this.Code;
				}
				case 10:
				{
					return this.DateSpooled;
				}
				case 11:
				{
					return this.Sheets;
				}
				case 12:
				{
					return this.Density;
				}
				case 13:
				{
					return this.Saturation;
				}
				case 14:
				{
					return this.Media;
				}
				case 15:
				{
					return this.Surface;
				}
				case 16:
				{
					return this.Size;
				}
				case 17:
				{
					return this.DateOperation;
				}
				case 18:
				{
					return this.Printer;
				}
				case 19:
				{
					return this.Status;
				}
				case 20:
				{
					return this.IsPrinted;
				}
				case 21:
				{
					return this.TransactionId;
				}
				case 22:
				{
					return this.IsColor;
				}
				case 23:
				{
					return this.Type;
				}
				case 24:
				{
					return this.CacheYear;
				}
				case 25:
				{
					return this.CacheMonth;
				}
				case 26:
				{
					return this.CacheDay;
				}
				case 27:
				{
					return this.CacheHour;
				}
				case 28:
				{
					return this.Price;
				}
				case 29:
				{
					return this.FullName;
				}
				case 30:
				{
					return this.GroupId;
				}
				case 31:
				{
					return this.ServerId;
				}
				case 32:
				{
					return this.OperatingSystem;
				}
				case 33:
				{
					return this.JobUid;
				}
				case 34:
				{
					return this.Destination;
				}
				case 35:
				{
					return this.ColorPages;
				}
				case 36:
				{
					return this.LogicalPages;
				}
				case 37:
				{
					return this.VirtualCost;
				}
				case 38:
				{
					return this.IsDuplex;
				}
				case 39:
				{
					return this.IsStapled;
				}
				case 40:
				{
					return this.IsFolded;
				}
				case 41:
				{
					return this.PaperType;
				}
				case 42:
				{
					return this.InputTray;
				}
				case 43:
				{
					return this.Features;
				}
				case 44:
				{
					return this.RedirectedFrom;
				}
				case 45:
				{
					return this.DateUnblocked;
				}
				case 46:
				{
					return this.RealCost;
				}
				case 47:
				{
					return this.Filter;
				}
				case 48:
				{
					return this.IsEconomode;
				}
				case 49:
				{
					return this.MovedFlag;
				}
				case 50:
				{
					return this.PrintedPages;
				}
				case 51:
				{
					return this.QueueStatus;
				}
				case 52:
				{
					return this.QueueLoad;
				}
			}

			throw new InvalidOperationException("Internal error for Document41Entity.GetField(" + index + ")");
		}

		/// <summary>Représente les valeurs des champs sous forme de chaînes XML</summary>
		/// <param name="index">Index du champ à retourner</param>
		/// <returns>Représentation du contenu du champ en valeur de chaîne XML, ou null si la valeur du champ est absente</returns>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 53)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 53 fields in entity Document");
			}

			switch (index)
			{
				case 0:
				{
					if (this.Id == -1L) return null;
					return this.Id.ToString(CultureInfo.InvariantCulture);
				}
				case 1:
				{
					return this.Queue;
				}
				case 2:
				{
					return XmlEntitySerializer.ToString(this.JobId);
				}
				case 3:
				{
					return this.JobKey;
				}
				case 4:
				{
					return this.Title;
				}
				case 5:
				{
					return this.Domain;
				}
				case 6:
				{
					return this.User;
				}
				case 7:
				{
					return this.StationId;
				}
				case 8:
				{
					return this.IpAddress;
				}
				case 9:
				{
					return this.Code;
				}
				case 10:
				{
					return XmlEntitySerializer.ToString(this.DateSpooled);
				}
				case 11:
				{
					return XmlEntitySerializer.ToString(this.Sheets);
				}
				case 12:
				{
					return XmlEntitySerializer.ToString(this.Density);
				}
				case 13:
				{
					return XmlEntitySerializer.ToString(this.Saturation);
				}
				case 14:
				{
					return this.Media;
				}
				case 15:
				{
					return XmlEntitySerializer.ToString(this.Surface);
				}
				case 16:
				{
					return XmlEntitySerializer.ToString(this.Size);
				}
				case 17:
				{
					return XmlEntitySerializer.ToString(this.DateOperation);
				}
				case 18:
				{
					return this.Printer;
				}
				case 19:
				{
					return this.Status;
				}
				case 20:
				{
					return XmlEntitySerializer.ToString(this.IsPrinted);
				}
				case 21:
				{
					if (this.TransactionId == null || this.TransactionId.Value == -1L) return null;
					return this.TransactionId.Value.ToString(CultureInfo.InvariantCulture);
				}
				case 22:
				{
					return XmlEntitySerializer.ToString(this.IsColor);
				}
				case 23:
				{
					return this.Type;
				}
				case 24:
				{
					return XmlEntitySerializer.ToString(this.CacheYear);
				}
				case 25:
				{
					return XmlEntitySerializer.ToString(this.CacheMonth);
				}
				case 26:
				{
					return XmlEntitySerializer.ToString(this.CacheDay);
				}
				case 27:
				{
					return XmlEntitySerializer.ToString(this.CacheHour);
				}
				case 28:
				{
					return XmlEntitySerializer.ToString(this.Price);
				}
				case 29:
				{
					return this.FullName;
				}
				case 30:
				{
					return this.GroupId;
				}
				case 31:
				{
					return this.ServerId;
				}
				case 32:
				{
					return this.OperatingSystem;
				}
				case 33:
				{
					return this.JobUid;
				}
				case 34:
				{
					return this.Destination;
				}
				case 35:
				{
					return XmlEntitySerializer.ToString(this.ColorPages);
				}
				case 36:
				{
					return XmlEntitySerializer.ToString(this.LogicalPages);
				}
				case 37:
				{
					return XmlEntitySerializer.ToString(this.VirtualCost);
				}
				case 38:
				{
					return XmlEntitySerializer.ToString(this.IsDuplex);
				}
				case 39:
				{
					return XmlEntitySerializer.ToString(this.IsStapled);
				}
				case 40:
				{
					return XmlEntitySerializer.ToString(this.IsFolded);
				}
				case 41:
				{
					return this.PaperType;
				}
				case 42:
				{
					return this.InputTray;
				}
				case 43:
				{
					return this.Features;
				}
				case 44:
				{
					return this.RedirectedFrom;
				}
				case 45:
				{
					return XmlEntitySerializer.ToString(this.DateUnblocked);
				}
				case 46:
				{
					return XmlEntitySerializer.ToString(this.RealCost);
				}
				case 47:
				{
					return this.Filter;
				}
				case 48:
				{
					return XmlEntitySerializer.ToString(this.IsEconomode);
				}
				case 49:
				{
					return XmlEntitySerializer.ToString(this.MovedFlag);
				}
				case 50:
				{
					return XmlEntitySerializer.ToString(this.PrintedPages);
				}
				case 51:
				{
					return this.QueueStatus;
				}
				case 52:
				{
					return XmlEntitySerializer.ToString(this.QueueLoad);
				}
			}

			throw new InvalidOperationException("Internal error for Document41Entity.GetField(" + index + ")");
		}


		/// <inheritdoc />
		public override void SetField(string field, object value)
		{
			this.SetField(Documents41Type.Instance.GetAttributeIndex(field), value);
		}

		/// <inheritdoc />
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 53)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 53 fields in entity Document");
			}

			switch (index)
			{
				case 0:
				{
					this.Id = value == null ? 0L : (long) value;
					return;
				}
				case 1:
				{
					this.Queue = (String) value;
					return;
				}
				case 2:
				{
					this.JobId = value == null ? 0 : (Int32) value;
					return;
				}
				case 3:
				{
					this.JobKey = (String) value;
					return;
				}
				case 4:
				{
					this.Title = (String) value;
					return;
				}
				case 5:
				{
					this.Domain = (String) value;
					return;
				}
				case 6:
				{
					this.User = (String) value;
					return;
				}
				case 7:
				{
					this.StationId = (String) value;
					return;
				}
				case 8:
				{
					this.IpAddress = (String) value;
					return;
				}
				case 9:
				{
					this.Code = (String) value;
					return;
				}
				case 10:
				{
					this.DateSpooled = value == null ? DateTime.MinValue : (DateTime) value;
					return;
				}
				case 11:
				{
					this.Sheets = value == null ? 0 : (Int32) value;
					return;
				}
				case 12:
				{
					this.Density = (Int32?) value;
					return;
				}
				case 13:
				{
					this.Saturation = (Int32?) value;
					return;
				}
				case 14:
				{
					this.Media = (String) value;
					return;
				}
				case 15:
				{
					this.Surface = value == null ? 0L : (Int64) value;
					return;
				}
				case 16:
				{
					this.Size = (Int64?) value;
					return;
				}
				case 17:
				{
					this.DateOperation = value == null ? DateTime.MinValue : (DateTime) value;
					return;
				}
				case 18:
				{
					this.Printer = (String) value;
					return;
				}
				case 19:
				{
					this.Status = (String) value;
					return;
				}
				case 20:
				{
					this.IsPrinted = value != null && (Boolean) value;
					return;
				}
				case 21:
				{
					this.TransactionId = (Int64?) value;
					return;
				}
				case 22:
				{
					this.IsColor = value != null && (Boolean) value;
					return;
				}
				case 23:
				{
					this.Type = (String) value;
					return;
				}
				case 24:
				{
					this.CacheYear = value == null ? 0 : (Int32) value;
					return;
				}
				case 25:
				{
					this.CacheMonth = value == null ? 0 : (Int32) value;
					return;
				}
				case 26:
				{
					this.CacheDay = value == null ? 0 : (Int32) value;
					return;
				}
				case 27:
				{
					this.CacheHour = value == null ? 0 : (Int32) value;
					return;
				}
				case 28:
				{
					this.Price = (Double?) value;
					return;
				}
				case 29:
				{
					this.FullName = (String) value;
					return;
				}
				case 30:
				{
					this.GroupId = (String) value;
					return;
				}
				case 31:
				{
					this.ServerId = (String) value;
					return;
				}
				case 32:
				{
					this.OperatingSystem = (String) value;
					return;
				}
				case 33:
				{
					this.JobUid = (String) value;
					return;
				}
				case 34:
				{
					this.Destination = (String) value;
					return;
				}
				case 35:
				{
					this.ColorPages = value == null ? 0 : (Int32) value;
					return;
				}
				case 36:
				{
					this.LogicalPages = value == null ? 0 : (Int32) value;
					return;
				}
				case 37:
				{
					this.VirtualCost = (Double?) value;
					return;
				}
				case 38:
				{
					this.IsDuplex = value != null && (Boolean) value;
					return;
				}
				case 39:
				{
					this.IsStapled = value != null && (Boolean) value;
					return;
				}
				case 40:
				{
					this.IsFolded = value != null && (Boolean) value;
					return;
				}
				case 41:
				{
					this.PaperType = (String) value;
					return;
				}
				case 42:
				{
					this.InputTray = (String) value;
					return;
				}
				case 43:
				{
					this.Features = (String) value;
					return;
				}
				case 44:
				{
					this.RedirectedFrom = (String) value;
					return;
				}
				case 45:
				{
					this.DateUnblocked = (DateTime?) value;
					return;
				}
				case 46:
				{
					this.RealCost = (Double?) value;
					return;
				}
				case 47:
				{
					this.Filter = (String) value;
					return;
				}
				case 48:
				{
					this.IsEconomode = value != null && (Boolean) value;
					return;
				}
				case 49:
				{
					this.MovedFlag = (Int32?) value;
					return;
				}
				case 50:
				{
					this.PrintedPages = value == null ? 0 : (Int32) value;
					return;
				}
				case 51:
				{
					this.QueueStatus = (String) value;
					return;
				}
				case 52:
				{
					this.QueueLoad = (Int32?) value;
					return;
				}
			}

			throw new InvalidOperationException("Internal error for Document41Entity.GetField(" + index + ")");
		}

		/// <summary>Modifie le champ à partir de sa représentation sous chaîne XML</summary>
		/// <param name="index">Index du champ</param>
		/// <param name="value">Nouvelle valeur du champ</param>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 53)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 53 fields in entity Document");
			}

			if (value == null)
			{
				this.SetField(index, (object) null);
				return;
			}

			switch (index)
			{
				case 0:
				{
					this.Id = XmlEntitySerializer.ToLong(value);
					return;
				}
				case 1:
				{
					this.Queue =  value;
					return;
				}
				case 2:
				{
					this.JobId = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 3:
				{
					this.JobKey =  value;
					return;
				}
				case 4:
				{
					this.Title =  value;
					return;
				}
				case 5:
				{
					this.Domain =  value;
					return;
				}
				case 6:
				{
					this.User =  value;
					return;
				}
				case 7:
				{
					this.StationId =  value;
					return;
				}
				case 8:
				{
					this.IpAddress =  value;
					return;
				}
				case 9:
				{
					this.Code =  value;
					return;
				}
				case 10:
				{
					this.DateSpooled = XmlEntitySerializer.ToDateTime(value);
					return;
				}
				case 11:
				{
					this.Sheets = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 12:
				{
					this.Density = XmlEntitySerializer.ToIntNullable(value);
					return;
				}
				case 13:
				{
					this.Saturation = XmlEntitySerializer.ToIntNullable(value);
					return;
				}
				case 14:
				{
					this.Media =  value;
					return;
				}
				case 15:
				{
					this.Surface = XmlEntitySerializer.ToLong(value);
					return;
				}
				case 16:
				{
					this.Size = XmlEntitySerializer.ToLongNullable(value);
					return;
				}
				case 17:
				{
					this.DateOperation = XmlEntitySerializer.ToDateTime(value);
					return;
				}
				case 18:
				{
					this.Printer =  value;
					return;
				}
				case 19:
				{
					this.Status =  value;
					return;
				}
				case 20:
				{
					this.IsPrinted = XmlEntitySerializer.ToBool(value);
					return;
				}
				case 21:
				{
					this.TransactionId = XmlEntitySerializer.ToLongNullable(value);
					return;
				}
				case 22:
				{
					this.IsColor = XmlEntitySerializer.ToBool(value);
					return;
				}
				case 23:
				{
					this.Type =  value;
					return;
				}
				case 24:
				{
					this.CacheYear = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 25:
				{
					this.CacheMonth = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 26:
				{
					this.CacheDay = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 27:
				{
					this.CacheHour = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 28:
				{
					this.Price = XmlEntitySerializer.ToDoubleNullable(value);
					return;
				}
				case 29:
				{
					this.FullName =  value;
					return;
				}
				case 30:
				{
					this.GroupId =  value;
					return;
				}
				case 31:
				{
					this.ServerId =  value;
					return;
				}
				case 32:
				{
					this.OperatingSystem =  value;
					return;
				}
				case 33:
				{
					this.JobUid =  value;
					return;
				}
				case 34:
				{
					this.Destination =  value;
					return;
				}
				case 35:
				{
					this.ColorPages = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 36:
				{
					this.LogicalPages = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 37:
				{
					this.VirtualCost = XmlEntitySerializer.ToDoubleNullable(value);
					return;
				}
				case 38:
				{
					this.IsDuplex = XmlEntitySerializer.ToBool(value);
					return;
				}
				case 39:
				{
					this.IsStapled = XmlEntitySerializer.ToBool(value);
					return;
				}
				case 40:
				{
					this.IsFolded = XmlEntitySerializer.ToBool(value);
					return;
				}
				case 41:
				{
					this.PaperType =  value;
					return;
				}
				case 42:
				{
					this.InputTray =  value;
					return;
				}
				case 43:
				{
					this.Features =  value;
					return;
				}
				case 44:
				{
					this.RedirectedFrom =  value;
					return;
				}
				case 45:
				{
					this.DateUnblocked = XmlEntitySerializer.ToDateTimeNullable(value);
					return;
				}
				case 46:
				{
					this.RealCost = XmlEntitySerializer.ToDoubleNullable(value);
					return;
				}
				case 47:
				{
					this.Filter =  value;
					return;
				}
				case 48:
				{
					this.IsEconomode = XmlEntitySerializer.ToBool(value);
					return;
				}
				case 49:
				{
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					return;
				}
				case 50:
				{
					this.PrintedPages = XmlEntitySerializer.ToInt(value);
					return;
				}
				case 51:
				{
					this.QueueStatus =  value;
					return;
				}
				case 52:
				{
					this.QueueLoad = XmlEntitySerializer.ToIntNullable(value);
					return;
				}
			}

			throw new InvalidOperationException("Internal error for Document41Entity.SetFieldFromString(" + index + ")");
		}

		/// <summary>Retourne une copie de cette entité</summary>
		/// <return>Instance clonée de cette entité</return>
		public override IEntityInfo Copy()
		{
			return new Document41Entity(this);
		}

		/// <summary>Retourne une copie de cette entité</summary>
		/// <return>Instance clonée de cette entité</return>
		public Document41Entity Duplicate()
		{
			return new Document41Entity(this);
		}

		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.Id < 0L)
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
			if (this.DateSpooled == System.DateTime.MinValue)
			{
				fieldIndex = 10;
				return false;
			}
			if (this.Media == null)
			{
				fieldIndex = 14;
				return false;
			}
			if (this.DateOperation == System.DateTime.MinValue)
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

		public bool Equals(Document41Entity other)
		{
			if (!object.ReferenceEquals(other, this))
			{
				if (((object) other != null) && (this.Id == other.Id) && (this.Queue == other.Queue) && (this.JobId == other.JobId) && (this.JobKey == other.JobKey) && (this.Title == other.Title) && (this.Domain == other.Domain) && (this.User == other.User) && (this.StationId == other.StationId) && (this.IpAddress == other.IpAddress) && (this.Code == other.Code) && (this.DateSpooled == other.DateSpooled) && (this.Sheets == other.Sheets) && (this.Density == other.Density) && (this.Saturation == other.Saturation) && (this.Media == other.Media) && (this.Surface == other.Surface) && (this.Size == other.Size) && (this.DateOperation == other.DateOperation) && (this.Printer == other.Printer) && (this.Status == other.Status) && (this.IsPrinted == other.IsPrinted) && (this.TransactionId == other.TransactionId) && (this.IsColor == other.IsColor) && (this.Type == other.Type) && (this.CacheYear == other.CacheYear) && (this.CacheMonth == other.CacheMonth) && (this.CacheDay == other.CacheDay) && (this.CacheHour == other.CacheHour) && (this.Price == other.Price) && (this.FullName == other.FullName) && (this.GroupId == other.GroupId) && (this.ServerId == other.ServerId) && (this.OperatingSystem == other.OperatingSystem) && (this.JobUid == other.JobUid) && (this.Destination == other.Destination) && (this.ColorPages == other.ColorPages) && (this.LogicalPages == other.LogicalPages) && (this.VirtualCost == other.VirtualCost) && (this.IsDuplex == other.IsDuplex) && (this.IsStapled == other.IsStapled) && (this.IsFolded == other.IsFolded) && (this.PaperType == other.PaperType) && (this.InputTray == other.InputTray) && (this.Features == other.Features) && (this.RedirectedFrom == other.RedirectedFrom) && (this.DateUnblocked == other.DateUnblocked) && (this.RealCost == other.RealCost) && (this.Filter == other.Filter) && (this.IsEconomode == other.IsEconomode) && (this.MovedFlag == other.MovedFlag) && (this.PrintedPages == other.PrintedPages) && (this.QueueStatus == other.QueueStatus) && (this.QueueLoad == other.QueueLoad))
				{
					return true;
				}

				return false;
			}

			return true;
		}

		/// <inheritdoc />
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this))
			{
				return true;
			}

			var id = info as Document41Entity;
			return (object) id != null && this.Equals(id);
		}

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			if (obj == this) return true;
			var id = obj as Document41Entity;
			return (object) id != null && this.Equals(id);
		}

		/// <summary>Compares two instance of this entity for equality</summary>
		/// <param name="a">First instance to compare</param>
		/// <param name="b">Second instance to compare</param>
		/// <return>true if a are equal and have the same content, or if both <paramref name="a"/> and <paramref name="b"/> are null, otherwise false.</return>
		public static bool operator ==(Document41Entity a, Document41Entity b)
		{
			if ((object) a != null)
			{
				return a.Equals(b);
			}

			return (object) b == null;
		}

		/// <summary>Compares two instance of this entity for an inequality</summary>
		/// <param name="a">First instance to compare</param>
		/// <param name="b">Second instance to compare</param>
		/// <return>false if a are equal and have the same content, or if both <paramref name="a"/> and <paramref name="b"/> are null, otherwise true.</return>
		public static bool operator !=(Document41Entity a, Document41Entity b)
		{
			if ((object) a != null)
			{
				return !a.Equals(b);
			}

			return (object) b != null;
		}

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));
			if (mode == BinarySerializationMode.Compact)
			{
				this.SerializeToCompactBinary(writer);
				return;
			}

			this.SerializeToFullBinary(writer);
		}

		/// <inheritdoc />
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			BinarySerializationMode mode = reader.OpenEntity("Document", 53);
			if (mode == BinarySerializationMode.Compact)
			{
				this.DeserializeFromCompactBinary(reader);
				return;
			}

			this.DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(53);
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
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("Document", 53);
			writer.WriteField(Documents41Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Documents41Type.AttributesDefinition[1].Name, this.Queue);
			writer.WriteField(Documents41Type.AttributesDefinition[2].Name, this.JobId);
			writer.WriteField(Documents41Type.AttributesDefinition[3].Name, this.JobKey);
			writer.WriteField(Documents41Type.AttributesDefinition[4].Name, this.Title);
			writer.WriteField(Documents41Type.AttributesDefinition[5].Name, this.Domain);
			writer.WriteField(Documents41Type.AttributesDefinition[6].Name, this.User);
			writer.WriteField(Documents41Type.AttributesDefinition[7].Name, this.StationId);
			writer.WriteField(Documents41Type.AttributesDefinition[8].Name, this.IpAddress);
			writer.WriteField(Documents41Type.AttributesDefinition[9].Name, this.Code);
			writer.WriteField(Documents41Type.AttributesDefinition[10].Name, this.DateSpooled);
			writer.WriteField(Documents41Type.AttributesDefinition[11].Name, this.Sheets);
			writer.WriteField(Documents41Type.AttributesDefinition[12].Name, this.Density);
			writer.WriteField(Documents41Type.AttributesDefinition[13].Name, this.Saturation);
			writer.WriteField(Documents41Type.AttributesDefinition[14].Name, this.Media);
			writer.WriteField(Documents41Type.AttributesDefinition[15].Name, this.Surface);
			writer.WriteField(Documents41Type.AttributesDefinition[16].Name, this.Size);
			writer.WriteField(Documents41Type.AttributesDefinition[17].Name, this.DateOperation);
			writer.WriteField(Documents41Type.AttributesDefinition[18].Name, this.Printer);
			writer.WriteField(Documents41Type.AttributesDefinition[19].Name, this.Status);
			writer.WriteField(Documents41Type.AttributesDefinition[20].Name, this.IsPrinted);
			writer.WriteField(Documents41Type.AttributesDefinition[21].Name, this.TransactionId);
			writer.WriteField(Documents41Type.AttributesDefinition[22].Name, this.IsColor);
			writer.WriteField(Documents41Type.AttributesDefinition[23].Name, this.Type);
			writer.WriteField(Documents41Type.AttributesDefinition[24].Name, this.CacheYear);
			writer.WriteField(Documents41Type.AttributesDefinition[25].Name, this.CacheMonth);
			writer.WriteField(Documents41Type.AttributesDefinition[26].Name, this.CacheDay);
			writer.WriteField(Documents41Type.AttributesDefinition[27].Name, this.CacheHour);
			writer.WriteField(Documents41Type.AttributesDefinition[28].Name, this.Price);
			writer.WriteField(Documents41Type.AttributesDefinition[29].Name, this.FullName);
			writer.WriteField(Documents41Type.AttributesDefinition[30].Name, this.GroupId);
			writer.WriteField(Documents41Type.AttributesDefinition[31].Name, this.ServerId);
			writer.WriteField(Documents41Type.AttributesDefinition[32].Name, this.OperatingSystem);
			writer.WriteField(Documents41Type.AttributesDefinition[33].Name, this.JobUid);
			writer.WriteField(Documents41Type.AttributesDefinition[34].Name, this.Destination);
			writer.WriteField(Documents41Type.AttributesDefinition[35].Name, this.ColorPages);
			writer.WriteField(Documents41Type.AttributesDefinition[36].Name, this.LogicalPages);
			writer.WriteField(Documents41Type.AttributesDefinition[37].Name, this.VirtualCost);
			writer.WriteField(Documents41Type.AttributesDefinition[38].Name, this.IsDuplex);
			writer.WriteField(Documents41Type.AttributesDefinition[39].Name, this.IsStapled);
			writer.WriteField(Documents41Type.AttributesDefinition[40].Name, this.IsFolded);
			writer.WriteField(Documents41Type.AttributesDefinition[41].Name, this.PaperType);
			writer.WriteField(Documents41Type.AttributesDefinition[42].Name, this.InputTray);
			writer.WriteField(Documents41Type.AttributesDefinition[43].Name, this.Features);
			writer.WriteField(Documents41Type.AttributesDefinition[44].Name, this.RedirectedFrom);
			writer.WriteField(Documents41Type.AttributesDefinition[45].Name, this.DateUnblocked);
			writer.WriteField(Documents41Type.AttributesDefinition[46].Name, this.RealCost);
			writer.WriteField(Documents41Type.AttributesDefinition[47].Name, this.Filter);
			writer.WriteField(Documents41Type.AttributesDefinition[48].Name, this.IsEconomode);
			writer.WriteField(Documents41Type.AttributesDefinition[49].Name, this.MovedFlag);
			writer.WriteField(Documents41Type.AttributesDefinition[50].Name, this.PrintedPages);
			writer.WriteField(Documents41Type.AttributesDefinition[51].Name, this.QueueStatus);
			writer.WriteField(Documents41Type.AttributesDefinition[52].Name, this.QueueLoad);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i = 0; i < 53; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null) return;
				IEntityAttributeDefinition def = Documents41Type.Instance[name];
				if (def == null)
				{
					throw new InvalidOperationException("Unknown field '" + name + "'");
				}
				switch (def.Index)
				{
					case 0:
					{
						this.Id = reader.ReadFieldLong();
						break;
					}
					case 1:
					{
						this.Queue = reader.ReadFieldString();
						break;
					}
					case 2:
					{
						this.JobId = reader.ReadFieldInt();
						break;
					}
					case 3:
					{
						this.JobKey = reader.ReadFieldString();
						break;
					}
					case 4:
					{
						this.Title = reader.ReadFieldString();
						break;
					}
					case 5:
					{
						this.Domain = reader.ReadFieldString();
						break;
					}
					case 6:
					{
						this.User = reader.ReadFieldString();
						break;
					}
					case 7:
					{
						this.StationId = reader.ReadFieldString();
						break;
					}
					case 8:
					{
						this.IpAddress = reader.ReadFieldString();
						break;
					}
					case 9:
					{
						this.Code = reader.ReadFieldString();
						break;
					}
					case 10:
					{
						this.DateSpooled = reader.ReadFieldDateTime();
						break;
					}
					case 11:
					{
						this.Sheets = reader.ReadFieldInt();
						break;
					}
					case 12:
					{
						this.Density = reader.ReadFieldIntNullable();
						break;
					}
					case 13:
					{
						this.Saturation = reader.ReadFieldIntNullable();
						break;
					}
					case 14:
					{
						this.Media = reader.ReadFieldString();
						break;
					}
					case 15:
					{
						this.Surface = reader.ReadFieldLong();
						break;
					}
					case 16:
					{
						this.Size = reader.ReadFieldLongNullable();
						break;
					}
					case 17:
					{
						this.DateOperation = reader.ReadFieldDateTime();
						break;
					}
					case 18:
					{
						this.Printer = reader.ReadFieldString();
						break;
					}
					case 19:
					{
						this.Status = reader.ReadFieldString();
						break;
					}
					case 20:
					{
						this.IsPrinted = reader.ReadFieldBoolean();
						break;
					}
					case 21:
					{
						this.TransactionId = reader.ReadFieldLongNullable();
						break;
					}
					case 22:
					{
						this.IsColor = reader.ReadFieldBoolean();
						break;
					}
					case 23:
					{
						this.Type = reader.ReadFieldString();
						break;
					}
					case 24:
					{
						this.CacheYear = reader.ReadFieldInt();
						break;
					}
					case 25:
					{
						this.CacheMonth = reader.ReadFieldInt();
						break;
					}
					case 26:
					{
						this.CacheDay = reader.ReadFieldInt();
						break;
					}
					case 27:
					{
						this.CacheHour = reader.ReadFieldInt();
						break;
					}
					case 28:
					{
						this.Price = reader.ReadFieldDoubleNullable();
						break;
					}
					case 29:
					{
						this.FullName = reader.ReadFieldString();
						break;
					}
					case 30:
					{
						this.GroupId = reader.ReadFieldString();
						break;
					}
					case 31:
					{
						this.ServerId = reader.ReadFieldString();
						break;
					}
					case 32:
					{
						this.OperatingSystem = reader.ReadFieldString();
						break;
					}
					case 33:
					{
						this.JobUid = reader.ReadFieldString();
						break;
					}
					case 34:
					{
						this.Destination = reader.ReadFieldString();
						break;
					}
					case 35:
					{
						this.ColorPages = reader.ReadFieldInt();
						break;
					}
					case 36:
					{
						this.LogicalPages = reader.ReadFieldInt();
						break;
					}
					case 37:
					{
						this.VirtualCost = reader.ReadFieldDoubleNullable();
						break;
					}
					case 38:
					{
						this.IsDuplex = reader.ReadFieldBoolean();
						break;
					}
					case 39:
					{
						this.IsStapled = reader.ReadFieldBoolean();
						break;
					}
					case 40:
					{
						this.IsFolded = reader.ReadFieldBoolean();
						break;
					}
					case 41:
					{
						this.PaperType = reader.ReadFieldString();
						break;
					}
					case 42:
					{
						this.InputTray = reader.ReadFieldString();
						break;
					}
					case 43:
					{
						this.Features = reader.ReadFieldString();
						break;
					}
					case 44:
					{
						this.RedirectedFrom = reader.ReadFieldString();
						break;
					}
					case 45:
					{
						this.DateUnblocked = reader.ReadFieldDateTimeNullable();
						break;
					}
					case 46:
					{
						this.RealCost = reader.ReadFieldDoubleNullable();
						break;
					}
					case 47:
					{
						this.Filter = reader.ReadFieldString();
						break;
					}
					case 48:
					{
						this.IsEconomode = reader.ReadFieldBoolean();
						break;
					}
					case 49:
					{
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;
					}
					case 50:
					{
						this.PrintedPages = reader.ReadFieldInt();
						break;
					}
					case 51:
					{
						this.QueueStatus = reader.ReadFieldString();
						break;
					}
					case 52:
					{
						this.QueueLoad = reader.ReadFieldIntNullable();
						break;
					}
					default:
					{
						throw new InvalidOperationException("Unknown field '" + def.Name + "'");
					}
				}
			}

			reader.CloseEntity();
		}


		/// <summary>Retourne la transaction si la propriété <see cref="TransactionId"/> est renseignée, sinon null</summary>
		/// <param name="repository">Le conteneur associé</param>
		public Transaction41Entity GetTransaction(EntityRepository repository)
		{
			if (!this.TransactionId.HasValue)
			{
				return null;
			}

			var table = repository.GetStore("Transactions") as Transactions41Table;
			if (table == null)
			{
				throw new InvalidOperationException("Could not find corresponding EntityTable for 'Transactions41Table'");
			}

			return table.Select(this.TransactionId.Value);
		}

		/// <summary>Retourne la chaîne de caractères représentant cette entité</summary>
		/// <returns>Une chaîne de caractères contenant l'identifiant de cette entité.</returns>
		public override string ToString()
		{
			var sb = new StringBuilder(13);
			sb.Append("Document:");
			sb.Append(this.Id.ToString(CultureInfo.InvariantCulture));
			return sb.ToString();
		}

		#endregion

	}

	#endregion

}
