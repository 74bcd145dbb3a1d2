using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Xml.Serialization;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data.Entities;
using Renvolia.Serialization;

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	/// <summary>Logical entity of a Document object</summary>
	[System.Serializable()]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Document42Entity : IdentityBasedEntityInfo, IEquatable<Document42Entity>, IBinarySerializable
	{

		/// <summary>Value of the Document.Queue field</summary>
		public string Queue;
		/// <summary>Value of the Document.JobId field</summary>
		public int JobId;
		/// <summary>Value of the Document.JobKey field</summary>
		public string JobKey;
		/// <summary>Value of the Document.Title field</summary>
		public string Title;
		/// <summary>Value of the Document.Domain field</summary>
		public string Domain;
		/// <summary>Value of the Document.User field</summary>
		public string User;
		/// <summary>Value of the Document.StationId field</summary>
		public string StationId;
		/// <summary>Value of the Document.IpAddress field</summary>
		public string IpAddress;
		/// <summary>Value of the Document.Code field</summary>
		public string Code;
		/// <summary>Value of the Document.DateSpooled field</summary>
		public System.DateTime DateSpooled;
		/// <summary>Value of the Document.Sheets field</summary>
		public int Sheets;
		/// <summary>Value of the Document.Density field</summary>
		public Nullable<int> Density;
		/// <summary>Value of the Document.Saturation field</summary>
		public Nullable<int> Saturation;
		/// <summary>Value of the Document.Media field</summary>
		public string Media;
		/// <summary>Value of the Document.Surface field</summary>
		public long Surface;
		/// <summary>Value of the Document.Size field</summary>
		public Nullable<long> Size;
		/// <summary>Value of the Document.DateOperation field</summary>
		public System.DateTime DateOperation;
		/// <summary>Value of the Document.Printer field</summary>
		public string Printer;
		/// <summary>Value of the Document.Status field</summary>
		public string Status;
		/// <summary>Value of the Document.IsPrinted field</summary>
		public bool IsPrinted;
		/// <summary>Value of the Document.TransactionId field</summary>
		public Nullable<long> TransactionId;
		/// <summary>Value of the Document.IsColor field</summary>
		public bool IsColor;
		/// <summary>Value of the Document.Type field</summary>
		public string Type;
		/// <summary>Value of the Document.CacheYear field</summary>
		public int CacheYear;
		/// <summary>Value of the Document.CacheMonth field</summary>
		public int CacheMonth;
		/// <summary>Value of the Document.CacheDay field</summary>
		public int CacheDay;
		/// <summary>Value of the Document.CacheHour field</summary>
		public int CacheHour;
		/// <summary>Value of the Document.Price field</summary>
		public Nullable<double> Price;
		/// <summary>Value of the Document.FullName field</summary>
		public string FullName;
		/// <summary>Value of the Document.GroupId field</summary>
		public string GroupId;
		/// <summary>Value of the Document.ServerId field</summary>
		public string ServerId;
		/// <summary>Value of the Document.OperatingSystem field</summary>
		public string OperatingSystem;
		/// <summary>Value of the Document.JobUid field</summary>
		public string JobUid;
		/// <summary>Value of the Document.Destination field</summary>
		public string Destination;
		/// <summary>Value of the Document.ColorPages field</summary>
		public int ColorPages;
		/// <summary>Value of the Document.LogicalPages field</summary>
		public int LogicalPages;
		/// <summary>Value of the Document.VirtualCost field</summary>
		public Nullable<double> VirtualCost;
		/// <summary>Value of the Document.IsDuplex field</summary>
		public bool IsDuplex;
		/// <summary>Value of the Document.IsStapled field</summary>
		public bool IsStapled;
		/// <summary>Value of the Document.IsFolded field</summary>
		public bool IsFolded;
		/// <summary>Value of the Document.PaperType field</summary>
		public string PaperType;
		/// <summary>Value of the Document.InputTray field</summary>
		public string InputTray;
		/// <summary>Value of the Document.Features field</summary>
		public string Features;
		/// <summary>Value of the Document.RedirectedFrom field</summary>
		public string RedirectedFrom;
		/// <summary>Value of the Document.DateUnblocked field</summary>
		public Nullable<System.DateTime> DateUnblocked;
		/// <summary>Value of the Document.RealCost field</summary>
		public Nullable<double> RealCost;
		/// <summary>Value of the Document.Filter field</summary>
		public string Filter;
		/// <summary>Value of the Document.IsEconomode field</summary>
		public bool IsEconomode;
		/// <summary>Value of the Document.MovedFlag field</summary>
		public Nullable<int> MovedFlag;
		/// <summary>Value of the Document.PrintedPages field</summary>
		public int PrintedPages;
		/// <summary>Value of the Document.QueueStatus field</summary>
		public string QueueStatus;
		/// <summary>Value of the Document.QueueLoad field</summary>
		public Nullable<int> QueueLoad;
		/// <summary>Value of the Document.SourceId field</summary>
		public Nullable<long> SourceId;
		/// <summary>Value of the Document.NumCopies field</summary>
		public int NumCopies;
		/// <summary>Value of the Document.SpoolFormat field</summary>
		public string SpoolFormat;
		/// <summary>Value of the Document.SpoolerPages field</summary>
		public Nullable<int> SpoolerPages;
		/// <summary>Value of the Document.SpoolerCopies field</summary>
		public Nullable<int> SpoolerCopies;
		/// <summary>Value of the Document.SpoolerNup field</summary>
		public Nullable<int> SpoolerNup;

		/// <summary>Constructeur d'entité</summary>
		public Document42Entity()
		{
		}

		/// <summary>Constructeur de copie</summary>
		/// <param name="source">Entité sources</param>
		public Document42Entity(Document42Entity source)
		{
			Contract.NotNull(source, nameof(source ));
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
		}

		/// <summary>Type descriptor object (non serialized)</summary>
		public override IEntityType GetEntityType()
		{
			return Documents42Type.Instance;
		}

		/// <summary>Type descriptor object (non serialized)</summary>
		[XmlIgnore()]
		public Documents42Type EntityType
		{
			get { return Documents42Type.Instance; }
		}

		/// <summary>Returns the logical name of this entity</summary>
		/// <returns>"Document"</returns>
		public override string GetEntityName()
		{
			return "Document";
		}

		/// <summary>Retrieves the total number of fields in this entity</summary>
		/// <returns>59</returns>
		public override int GetFieldsCount()
		{
			return 59;
		}

		/// <summary>Retrieves the name of the field at given position</summary>
		/// <returns>Name of the field, or null if there is no field at this position</returns>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 59)
				throw new ArgumentOutOfRangeException(nameof (index), index, "There is only 59 fields in entity Document");
			return Documents42Type.AttributesDefinition[index].Name;
		}

		/// <summary>Gets the data type of the field at the specified position</summary>
		/// <param name="index">Index of the concerned field (0-based)</param>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 59)
				throw new ArgumentOutOfRangeException(nameof (index), index, "There is only 59 fields in entity Document");
			return Documents42Type.AttributesDefinition[index].Type;
		}

		/// <summary>Retrieves the value of a field given by its name</summary>
		/// <param name="field">Name of the field (case sensitive)</param>
		/// <returns>Value of the field, or null if the field does not exist</returns>
		public override object GetField(string field)
		{
			return this.GetField(Documents42Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Retrieves the value of the field in its .NET type format</summary>
		/// <param name="index">Position of the field to get (0-based)</param>
		/// <returns>Value of the field, or an exception if the position is not valid</returns>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 59)
				throw new ArgumentOutOfRangeException(nameof (index), index, "There is only 59 fields in entity Document");
			switch(index)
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
			}
			throw new InvalidOperationException("Internal error for Document42Entity.GetField(" + index + ")");
		}

		/// <summary>Retrieves the string representation of the field in its XML serialization format</summary>
		/// <param name="index">Index of the field to retrieve</param>
		/// <returns>String representation of the type, or an exception if the index is not valid</returns>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 59)
				throw new ArgumentOutOfRangeException(nameof (index), index, "There is only 59 fields in entity Document");
			switch(index)
			{
					case 0:
						return this.Id == -1L ? null : this.Id.ToString(CultureInfo.InvariantCulture);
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
						return (this.TransactionId == null || ((long)this.TransactionId) == -1L) ? null : this.TransactionId.Value.ToString(CultureInfo.InvariantCulture);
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
						return (this.SourceId == null || ((long)this.SourceId) == -1L) ? null : this.SourceId.Value.ToString(CultureInfo.InvariantCulture);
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
			}
			throw new InvalidOperationException("Internal error for Document42Entity.GetField(" + index + ")");
		}


		/// <summary>Set the value of a field given by its name</summary>
		/// <param name="field">Name of the field (case sensitive)</param>
		/// <param name="value">Value of the field</param>
		/// <exception cref="System.ArgumentException">If there are no fields with the given name</exception>
		public override void SetField(string field, object value)
		{
			this.SetField(Documents42Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Sets the value of the field at the given position</summary>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 59)
				throw new ArgumentOutOfRangeException(nameof (index), index, "There is only 59 fields in entity Document");
			switch(index)
			{
					case 0:
						this.Id = value == null ? 0 :((long)value);
						break;
					case 1:
						this.Queue = (string)value;
						break;
					case 2:
						this.JobId = value == null ? 0 :((int)value);
						break;
					case 3:
						this.JobKey = (string)value;
						break;
					case 4:
						this.Title = (string)value;
						break;
					case 5:
						this.Domain = (string)value;
						break;
					case 6:
						this.User = (string)value;
						break;
					case 7:
						this.StationId = (string)value;
						break;
					case 8:
						this.IpAddress = (string)value;
						break;
					case 9:
						this.Code = (string)value;
						break;
					case 10:
						this.DateSpooled = value == null ? DateTime.MinValue :((DateTime)value);
						break;
					case 11:
						this.Sheets = value == null ? 0 :((int)value);
						break;
					case 12:
						this.Density = (Nullable<int>)value;
						break;
					case 13:
						this.Saturation = (Nullable<int>)value;
						break;
					case 14:
						this.Media = (string)value;
						break;
					case 15:
						this.Surface = value == null ? 0 :((long)value);
						break;
					case 16:
						this.Size = (Nullable<long>)value;
						break;
					case 17:
						this.DateOperation = value == null ? DateTime.MinValue :((DateTime)value);
						break;
					case 18:
						this.Printer = (string)value;
						break;
					case 19:
						this.Status = (string)value;
						break;
					case 20:
						this.IsPrinted = value != null && ((bool)value);
						break;
					case 21:
						this.TransactionId = (Nullable<long>)value;
						break;
					case 22:
						this.IsColor = value != null && ((bool)value);
						break;
					case 23:
						this.Type = (string)value;
						break;
					case 24:
						this.CacheYear = value == null ? 0 :((int)value);
						break;
					case 25:
						this.CacheMonth = value == null ? 0 :((int)value);
						break;
					case 26:
						this.CacheDay = value == null ? 0 :((int)value);
						break;
					case 27:
						this.CacheHour = value == null ? 0 :((int)value);
						break;
					case 28:
						this.Price = (Nullable<double>)value;
						break;
					case 29:
						this.FullName = (string)value;
						break;
					case 30:
						this.GroupId = (string)value;
						break;
					case 31:
						this.ServerId = (string)value;
						break;
					case 32:
						this.OperatingSystem = (string)value;
						break;
					case 33:
						this.JobUid = (string)value;
						break;
					case 34:
						this.Destination = (string)value;
						break;
					case 35:
						this.ColorPages = value == null ? 0 :((int)value);
						break;
					case 36:
						this.LogicalPages = value == null ? 0 :((int)value);
						break;
					case 37:
						this.VirtualCost = (Nullable<double>)value;
						break;
					case 38:
						this.IsDuplex = value != null && ((bool)value);
						break;
					case 39:
						this.IsStapled = value != null && ((bool)value);
						break;
					case 40:
						this.IsFolded = value != null && ((bool)value);
						break;
					case 41:
						this.PaperType = (string)value;
						break;
					case 42:
						this.InputTray = (string)value;
						break;
					case 43:
						this.Features = (string)value;
						break;
					case 44:
						this.RedirectedFrom = (string)value;
						break;
					case 45:
						this.DateUnblocked = (Nullable<System.DateTime>)value;
						break;
					case 46:
						this.RealCost = (Nullable<double>)value;
						break;
					case 47:
						this.Filter = (string)value;
						break;
					case 48:
						this.IsEconomode = value != null && ((bool)value);
						break;
					case 49:
						this.MovedFlag = (Nullable<int>)value;
						break;
					case 50:
						this.PrintedPages = value == null ? 0 :((int)value);
						break;
					case 51:
						this.QueueStatus = (string)value;
						break;
					case 52:
						this.QueueLoad = (Nullable<int>)value;
						break;
					case 53:
						this.SourceId = (Nullable<long>)value;
						break;
					case 54:
						this.NumCopies = value == null ? 0 :((int)value);
						break;
					case 55:
						this.SpoolFormat = (string)value;
						break;
					case 56:
						this.SpoolerPages = (Nullable<int>)value;
						break;
					case 57:
						this.SpoolerCopies = (Nullable<int>)value;
						break;
					case 58:
						this.SpoolerNup = (Nullable<int>)value;
						break;
					default:
						throw new InvalidOperationException("Internal error for Document42Entity.GetField(" + index + ")");
			}
		}

		/// <summary>
		/// Sets the new value of the field to its new value in string form. 
		/// </summary>
		/// <param name="index">Position of the field to change (0-based)</param>
		/// <param name="value">New value of the field</param>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 59)
				throw new ArgumentOutOfRangeException(nameof (index), index, "There is only 59 fields in entity Document");
			if (value == null)
			{
				this.SetField(index, null);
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
					default:
						throw new InvalidOperationException("Internal error for Document42Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>Returns a copy of the entity</summary>
		public override IEntityInfo Copy()
		{
			return new Document42Entity(this);
		}

		/// <summary>Returns a copy of the instance</summary>
		public Document42Entity Duplicate()
		{
			return new Document42Entity(this);
		}

		/// <summary>Checks constraints on this entity instance</summary>
		/// <param name="fieldIndex">Receives the index of the field that has not been set</param>
		/// <returns>True if ok, False if some field is setup incorrectly</returns>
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

		/// <summary>
		/// Allows a type-specific and fast comparison between two instances of Document42Entity
		/// </summary>
		/// <remarks>Comparison is based on the VALUES of the fields, not on their CHANGE STATE</remarks>
		public bool Equals(Document42Entity other)
		{
			if ((object)other == (object)this)
				return true;
			return (object)other != null
			&& this.Id == other.Id
			&& Queue == other.Queue
			&& JobId == other.JobId
			&& JobKey == other.JobKey
			&& Title == other.Title
			&& Domain == other.Domain
			&& User == other.User
			&& StationId == other.StationId
			&& IpAddress == other.IpAddress
			&& Code == other.Code
			&& DateSpooled == other.DateSpooled
			&& Sheets == other.Sheets
			&& Density == other.Density
			&& Saturation == other.Saturation
			&& Media == other.Media
			&& Surface == other.Surface
			&& Size == other.Size
			&& DateOperation == other.DateOperation
			&& Printer == other.Printer
			&& Status == other.Status
			&& IsPrinted == other.IsPrinted
			&& TransactionId == other.TransactionId
			&& IsColor == other.IsColor
			&& Type == other.Type
			&& CacheYear == other.CacheYear
			&& CacheMonth == other.CacheMonth
			&& CacheDay == other.CacheDay
			&& CacheHour == other.CacheHour
			&& Price == other.Price
			&& FullName == other.FullName
			&& GroupId == other.GroupId
			&& ServerId == other.ServerId
			&& OperatingSystem == other.OperatingSystem
			&& JobUid == other.JobUid
			&& Destination == other.Destination
			&& ColorPages == other.ColorPages
			&& LogicalPages == other.LogicalPages
			&& VirtualCost == other.VirtualCost
			&& IsDuplex == other.IsDuplex
			&& IsStapled == other.IsStapled
			&& IsFolded == other.IsFolded
			&& PaperType == other.PaperType
			&& InputTray == other.InputTray
			&& Features == other.Features
			&& RedirectedFrom == other.RedirectedFrom
			&& DateUnblocked == other.DateUnblocked
			&& RealCost == other.RealCost
			&& Filter == other.Filter
			&& IsEconomode == other.IsEconomode
			&& MovedFlag == other.MovedFlag
			&& PrintedPages == other.PrintedPages
			&& QueueStatus == other.QueueStatus
			&& QueueLoad == other.QueueLoad
			&& SourceId == other.SourceId
			&& NumCopies == other.NumCopies
			&& SpoolFormat == other.SpoolFormat
			&& SpoolerPages == other.SpoolerPages
			&& SpoolerCopies == other.SpoolerCopies
			&& SpoolerNup == other.SpoolerNup;
		}

		/// <summary>
		/// Returns true when an instance of Document42Entity has the same value as this instance
		/// </summary>
		/// <remarks>Comparison is based on the VALUES of the fields, not on their CHANGE STATE</remarks>
		public override bool Equals(IEntityInfo info)
		{
			if ((object)info == (object)this)
				return true;
			//note: null is checked by Equals(Document42Entity)
			return Equals(info as Document42Entity);
		}

		/// <summary>
		/// Returns true when an instance of Document42Entity has the same value as this instance
		/// </summary>
		/// <remarks>Comparison is based on the VALUES of the fields, not on their CHANGE STATE</remarks>
		public override bool Equals(object obj)
		{
			if (obj == this)
				return true;
			//note: null is checked by Equals(Document42Entity)
			return Equals(obj as Document42Entity);
		}

		/// <summary>
		/// Compares two instances of Document42Entity for equality
		/// </summary>
		/// <remarks>Comparison is based on the VALUES of the fields, not on their CHANGE STATE</remarks>
		public static bool operator ==(Document42Entity a, Document42Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		/// <summary>
		/// Compares two instances of Document42Entity for inequality
		/// </summary>
		/// <remarks>Comparison is based on the VALUES of the fields, not on their CHANGE STATE</remarks>
		public static bool operator !=(Document42Entity a, Document42Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		/// <summary>Handle the serialization into a writer</summary>
		/// <param name="writer">Binary writer used for the serialization</param>
		/// <param name="mode">Type of serialization to apply</param>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));

			if (mode == BinarySerializationMode.Compact)
				this.SerializeToCompactBinary(writer);
			else
				this.SerializeToFullBinary(writer);
		}

		/// <summary>Handle the deserialization from a reader</summary>
		/// <param name="reader">Binary reader used for the deserialization</param>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			BinarySerializationMode mode = reader.OpenEntity(@"Document", 59 );
			if (mode == BinarySerializationMode.Compact)
				this.DeserializeFromCompactBinary(reader);
			else
				this.DeserializeFromFullBinary(reader);
		}

		/// <summary>Serialization in compact mode</summary>
		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(59 );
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
			writer.EndEntity();
		}

		/// <summary>Deserialization in compact mode</summary>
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
			reader.CloseEntity();
		}

		/// <summary>Serialization in full mode</summary>
		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(@"Document", 59 );
			writer.WriteField(Documents42Type.AttributesDefinition[0].Name, this.Id);
			writer.WriteField(Documents42Type.AttributesDefinition[1].Name, this.Queue);
			writer.WriteField(Documents42Type.AttributesDefinition[2].Name, this.JobId);
			writer.WriteField(Documents42Type.AttributesDefinition[3].Name, this.JobKey);
			writer.WriteField(Documents42Type.AttributesDefinition[4].Name, this.Title);
			writer.WriteField(Documents42Type.AttributesDefinition[5].Name, this.Domain);
			writer.WriteField(Documents42Type.AttributesDefinition[6].Name, this.User);
			writer.WriteField(Documents42Type.AttributesDefinition[7].Name, this.StationId);
			writer.WriteField(Documents42Type.AttributesDefinition[8].Name, this.IpAddress);
			writer.WriteField(Documents42Type.AttributesDefinition[9].Name, this.Code);
			writer.WriteField(Documents42Type.AttributesDefinition[10].Name, this.DateSpooled);
			writer.WriteField(Documents42Type.AttributesDefinition[11].Name, this.Sheets);
			writer.WriteField(Documents42Type.AttributesDefinition[12].Name, this.Density);
			writer.WriteField(Documents42Type.AttributesDefinition[13].Name, this.Saturation);
			writer.WriteField(Documents42Type.AttributesDefinition[14].Name, this.Media);
			writer.WriteField(Documents42Type.AttributesDefinition[15].Name, this.Surface);
			writer.WriteField(Documents42Type.AttributesDefinition[16].Name, this.Size);
			writer.WriteField(Documents42Type.AttributesDefinition[17].Name, this.DateOperation);
			writer.WriteField(Documents42Type.AttributesDefinition[18].Name, this.Printer);
			writer.WriteField(Documents42Type.AttributesDefinition[19].Name, this.Status);
			writer.WriteField(Documents42Type.AttributesDefinition[20].Name, this.IsPrinted);
			writer.WriteField(Documents42Type.AttributesDefinition[21].Name, this.TransactionId);
			writer.WriteField(Documents42Type.AttributesDefinition[22].Name, this.IsColor);
			writer.WriteField(Documents42Type.AttributesDefinition[23].Name, this.Type);
			writer.WriteField(Documents42Type.AttributesDefinition[24].Name, this.CacheYear);
			writer.WriteField(Documents42Type.AttributesDefinition[25].Name, this.CacheMonth);
			writer.WriteField(Documents42Type.AttributesDefinition[26].Name, this.CacheDay);
			writer.WriteField(Documents42Type.AttributesDefinition[27].Name, this.CacheHour);
			writer.WriteField(Documents42Type.AttributesDefinition[28].Name, this.Price);
			writer.WriteField(Documents42Type.AttributesDefinition[29].Name, this.FullName);
			writer.WriteField(Documents42Type.AttributesDefinition[30].Name, this.GroupId);
			writer.WriteField(Documents42Type.AttributesDefinition[31].Name, this.ServerId);
			writer.WriteField(Documents42Type.AttributesDefinition[32].Name, this.OperatingSystem);
			writer.WriteField(Documents42Type.AttributesDefinition[33].Name, this.JobUid);
			writer.WriteField(Documents42Type.AttributesDefinition[34].Name, this.Destination);
			writer.WriteField(Documents42Type.AttributesDefinition[35].Name, this.ColorPages);
			writer.WriteField(Documents42Type.AttributesDefinition[36].Name, this.LogicalPages);
			writer.WriteField(Documents42Type.AttributesDefinition[37].Name, this.VirtualCost);
			writer.WriteField(Documents42Type.AttributesDefinition[38].Name, this.IsDuplex);
			writer.WriteField(Documents42Type.AttributesDefinition[39].Name, this.IsStapled);
			writer.WriteField(Documents42Type.AttributesDefinition[40].Name, this.IsFolded);
			writer.WriteField(Documents42Type.AttributesDefinition[41].Name, this.PaperType);
			writer.WriteField(Documents42Type.AttributesDefinition[42].Name, this.InputTray);
			writer.WriteField(Documents42Type.AttributesDefinition[43].Name, this.Features);
			writer.WriteField(Documents42Type.AttributesDefinition[44].Name, this.RedirectedFrom);
			writer.WriteField(Documents42Type.AttributesDefinition[45].Name, this.DateUnblocked);
			writer.WriteField(Documents42Type.AttributesDefinition[46].Name, this.RealCost);
			writer.WriteField(Documents42Type.AttributesDefinition[47].Name, this.Filter);
			writer.WriteField(Documents42Type.AttributesDefinition[48].Name, this.IsEconomode);
			writer.WriteField(Documents42Type.AttributesDefinition[49].Name, this.MovedFlag);
			writer.WriteField(Documents42Type.AttributesDefinition[50].Name, this.PrintedPages);
			writer.WriteField(Documents42Type.AttributesDefinition[51].Name, this.QueueStatus);
			writer.WriteField(Documents42Type.AttributesDefinition[52].Name, this.QueueLoad);
			writer.WriteField(Documents42Type.AttributesDefinition[53].Name, this.SourceId);
			writer.WriteField(Documents42Type.AttributesDefinition[54].Name, this.NumCopies);
			writer.WriteField(Documents42Type.AttributesDefinition[55].Name, this.SpoolFormat);
			writer.WriteField(Documents42Type.AttributesDefinition[56].Name, this.SpoolerPages);
			writer.WriteField(Documents42Type.AttributesDefinition[57].Name, this.SpoolerCopies);
			writer.WriteField(Documents42Type.AttributesDefinition[58].Name, this.SpoolerNup);
			writer.EndEntity();
		}

		/// <summary>Deserialization in full mode</summary>
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for(int i = 0; i < 59; i++)
			{
				string name = reader.ReadNextFieldName();
				if (name == null)
					return;
				var attribute = Documents42Type.Instance[name];
				if (attribute == null)
					throw new InvalidOperationException("Unknown field '" + name + "'");
				switch(attribute.Index)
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
					default:
						throw new InvalidOperationException("Unknown field '" + attribute.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		/// <summary>Navigates to a related Transaction42Entity given a relation.</summary>
		/// <param name="repository">The repository containing this entity and the related one.</param>
		public Transaction42Entity GetTransaction(EntityRepository repository)
		{
			if (this.TransactionId == null)
				return null;
			Transactions42Table relatedTable = repository.GetStore("Transactions") as Transactions42Table;
			if (relatedTable == null)
				throw new InvalidOperationException("Could not find corresponding EntityTable for 'Transactions42Table'");
			return relatedTable.Select(this.TransactionId.Value);
		}

		/// <summary>Returns a string representation of this object</summary>
		public override string ToString()
		{
			return "Document:" + this.Id.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
