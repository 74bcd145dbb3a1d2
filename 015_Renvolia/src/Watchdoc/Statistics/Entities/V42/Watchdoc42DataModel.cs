/*
 * Holds a 20-field transaction record, a model object exposing shared entity-type descriptors, and
 * a SQL repository with one table object per entity kind. Each transaction field has a fixed index
 * from 0 to 19. GetField, SetField, the string conversions, the constraint check and both binary
 * formats switch on that index, and GetFieldName and the full binary format look names up in
 * TType.AttributesDefinition at the same position. The literal 20 is repeated in each of these
 * places, so adding, removing or moving a field means updating every switch, every count and the
 * attribute definitions together. The repository creates its tables in its constructors and routes
 * lookups to them by table name, by entity instance or by CLR type.
 */
#pragma warning disable 1591

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Data;
	using System.Data.Common;
	using System.Globalization;
	using System.Xml.Serialization;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using SEntity = Renvolia.Data.Entities.IEntityInfo;
	using TEntity = Renvolia.Watchdoc.Statistics.Entities.V42.Transaction42Entity;
	using TType = Renvolia.Watchdoc.Statistics.Entities.V42.Transactions42Type;
	using TTable = Renvolia.Watchdoc.Statistics.Entities.V42.Transactions42Table;

	/// <summary>Represents the entity of type 'Renvolia.Watchdoc.Statistics.Entities.V42.Transaction42Entity'</summary>
	[Serializable, GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Transaction42Entity : IdentityBasedEntityInfo, IEquatable<Transaction42Entity>, IBinarySerializable
	{

		#region		Public Fields and Properties		...

		/// <summary>
		/// Name of the domain owning this transaction 
		///
		/// </summary>
		public string Domain;

		/// <summary>
		/// Name of the user that owned the spool 
		///
		/// </summary>
		public string User;

		/// <summary>
		/// Text indicating the file name or the source of the transaction 
		///
		/// </summary>
		public string From;

		/// <summary>
		/// Id of the card triggering the transaction, if any 
		///
		/// </summary>
		public string CardId;

		/// <summary>
		/// Cost of the transaction 
		///
		/// </summary>
		public double Cost;

		/// <summary>
		/// Amount of credit BEFORE the transaction 
		///
		/// </summary>
		public double Before;

		/// <summary>
		/// Amount of credit AFTER the transaction 
		///
		/// </summary>
		public double After;

		/// <summary>
		/// Description of what was done 
		///
		/// </summary>
		public string To;

		/// <summary>
		/// Date and time of the transaction 
		///
		/// </summary>
		public DateTime Date;

		/// <summary>
		/// Code explaining the type of the transaction 
		///
		/// </summary>
		public int Code;

		/// <summary>
		/// IP address of the recording computer 
		///
		/// </summary>
		public string Ip;

		/// <summary>
		/// Native Client Generator viewer version 
		///
		/// </summary>
		public string Agent;

		/// <summary>
		/// Id of the transaction which have canceled this one / null otherwise 
		///
		/// </summary>
		public long? Canceled;

		/// <summary>
		/// 1 if this transaction has not been correcty stored / otherwise 
		///
		/// </summary>
		public bool IsBroken;

		/// <summary>
		/// Description of the error that occured 
		///
		/// </summary>
		public string Error;

		/// <summary>
		/// Id of the cancelation transaction which have canceled this one 
		///
		/// </summary>
		public long? Linked;

		/// <summary>
		/// Full details of the transaction 
		///
		/// </summary>
		public string FullName;

		/// <summary>
		/// Used to defined special transaction types 
		///
		/// </summary>
		public int? MovedFlag;

		/// <summary>
		/// Id of the spool which gave rise to this transaction. 
		/// </summary>
		public long? SourceId;

		#endregion
	
		#region		Constructors				...

		/// <summary>
		/// Leaves the strings null and Date at DateTime.MinValue, and CheckNotNullConstraints
		/// rejects both, so callers must fill these fields before the constraint check can pass.
		/// </summary>
		public Transaction42Entity()
		{
		}
		
		/// <summary>
		/// Copies all 20 fields one by one, and both Copy and Duplicate rely on this constructor. A
		/// field added to the class but not here is silently lost in every copy. Contract.NotNull
		/// runs first, so a null source is rejected before any field is touched.
		/// </summary>
		public Transaction42Entity(Transaction42Entity source)
		{
		   	Contract.NotNull(source, nameof(source));
			this.Id = source.Id;
			this.Domain = source.Domain;
			this.User = source.User;
			this.From = source.From;
			this.CardId = source.CardId;
			this.Cost = source.Cost;
			this.Before = source.Before;
			this.After = source.After;
			this.To = source.To;
			this.Date = source.Date;
			this.Code = source.Code;
			this.Ip = source.Ip;
			this.Agent = source.Agent;
			this.Canceled = source.Canceled;
			this.IsBroken = source.IsBroken;
			this.Error = source.Error;
			this.Linked = source.Linked;
			this.FullName = source.FullName;
			this.MovedFlag = source.MovedFlag;
			this.SourceId = source.SourceId;
		}

		#endregion
		
		#region		IEntityInfo implementation	...

		/// <summary>
		/// Returns the shared TType singleton rather than a new descriptor, so every transaction
		/// reports the same type object.
		/// </summary>
		public override IEntityType GetEntityType()
		{
			return TType.Instance;
		}
		
		/// <summary>
		/// Strongly typed alternative to GetEntityType. XmlIgnore keeps the XML serializer from
		/// emitting this descriptor as data.
		/// </summary>
		[XmlIgnore]
		public TType EntityType
		{
			get { return TType.Instance; }
		}
		
		/// <summary>
		/// Singular name, which the binary header and error messages use too; GetStore expects the
		/// plural "Transactions" as the table name.
		/// </summary>
		public override string GetEntityName()
		{
			return "Transaction";
		}

		/// <summary>
		/// This literal must match the 20 used in the range checks, the serialization counts and
		/// the number of switch cases.
		/// </summary>
		public override int GetFieldsCount()
		{
			return 20;
		}

		/// <summary>
		/// The range check runs before the array lookup, so a bad index gives
		/// ArgumentOutOfRangeException with the entity name in the message instead of an array
		/// exception.
		/// </summary>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 20) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 20 fields in entity Transaction");
			return TType.AttributesDefinition[index].Name;
		}

		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 20) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 20 fields in entity Transaction");
			return TType.AttributesDefinition[index].Type;
		}

		/// <summary>
		/// Maps the name to an index and then takes the index path. Whatever index
		/// GetAttributeIndex returns still passes through the range check below.
		/// </summary>
		public override object GetField(string field)
		{
			return GetField(TType.Instance.GetAttributeIndex(field));
		}
		/// <summary>
		/// Value-type fields come back boxed. A nullable field without a value boxes to null, so
		/// callers cannot tell an empty Canceled from a null string field. The default branch can
		/// only be reached if the range check and the cases drift apart.
		/// </summary>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 20) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 20 fields in entity Transaction");
			switch (index)
			{
				case 0:
					return this.Id;
				case 1:
					return this.Domain;
				case 2:
					return this.User;
				case 3:
					return this.From;
				case 4:
					return this.CardId;
				case 5:
					return this.Cost;
				case 6:
					return this.Before;
				case 7:
					return this.After;
				case 8:
					return this.To;
				case 9:
					return this.Date;
				case 10:
					return this.Code;
				case 11:
					return this.Ip;
				case 12:
					return this.Agent;
				case 13:
					return this.Canceled;
				case 14:
					return this.IsBroken;
				case 15:
					return this.Error;
				case 16:
					return this.Linked;
				case 17:
					return this.FullName;
				case 18:
					return this.MovedFlag;
				case 19:
					return this.SourceId;
				default:
					throw new InvalidOperationException("Internal error for Transaction42Entity.GetField(" + index + ")");
			}
		}
		/// <summary>
		/// Gives the text form that SetFieldFromString reads back. An Id of -1 means unassigned and
		/// yields null. Canceled, Linked and SourceId yield null when they are empty or -1: a
		/// Canceled of 42 gives "42", while -1 gives null. Numbers, dates and booleans go through
		/// XmlEntitySerializer, and ids use the invariant culture, so the text does not depend on
		/// the thread culture.
		/// </summary>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 20) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 20 fields in entity Transaction");
			switch (index)
			{
				case 0:
					if (this.Id != -1) return this.Id.ToString(CultureInfo.InvariantCulture);
					return null;
				case 1:
					return this.Domain;
				case 2:
					return this.User;
				case 3:
					return this.From;
				case 4:
					return this.CardId;
				case 5:
					return XmlEntitySerializer.ToString(this.Cost);
				case 6:
					return XmlEntitySerializer.ToString(this.Before);
				case 7:
					return XmlEntitySerializer.ToString(this.After);
				case 8:
					return this.To;
				case 9:
					return XmlEntitySerializer.ToString(this.Date);
				case 10:
					return XmlEntitySerializer.ToString(this.Code);
				case 11:
					return this.Ip;
				case 12:
					return this.Agent;
				case 13:
					if (this.Canceled == null || this.Canceled.Value == -1) return null;
					return this.Canceled.Value.ToString(CultureInfo.InvariantCulture);
				case 14:
					return XmlEntitySerializer.ToString(this.IsBroken);
				case 15:
					return this.Error;
				case 16:
					if (this.Linked == null || this.Linked.Value == -1) return null;
					return this.Linked.Value.ToString(CultureInfo.InvariantCulture);
				case 17:
					return this.FullName;
				case 18:
					return XmlEntitySerializer.ToString(this.MovedFlag);
				case 19:
					if (this.SourceId == null || this.SourceId.Value == -1) return null;
					return this.SourceId.Value.ToString(CultureInfo.InvariantCulture);
				default:
					throw new InvalidOperationException("Internal error for Transaction42Entity.GetField(" + index + ")");
			}
		}

		/// <summary>
		/// Resolves the name through the type descriptor, then applies the same casting rules as
		/// the index overload.
		/// </summary>
		public override void SetField(string field, object value)
		{
			SetField(TType.Instance.GetAttributeIndex(field), value);
		}
		/// <summary>
		/// The casts unbox, so the boxed value must have the exact field type: a boxed int passed
		/// for Id (a long) or Cost (a double) throws InvalidCastException. Null is accepted for
		/// every field. Reference and nullable fields take it as is, and plain value fields fall
		/// back to 0, 0D, DateTime.MinValue or false.
		/// </summary>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 20) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 20 fields in entity Transaction");
			switch (index)
			{
				case 0:
					// A null Id becomes 0, not -1, so it is not treated as the unassigned marker
					// that GetFieldAsString recognises.
					this.Id = value == null ? 0 : (long)value;
					break;
				case 1:
					this.Domain = ((string)value);
					break;
				case 2:
					this.User = ((string)value);
					break;
				case 3:
					this.From = ((string)value);
					break;
				case 4:
					this.CardId = ((string)value);
					break;
				case 5:
					this.Cost = value == null ? 0D : (double)value;
					break;
				case 6:
					this.Before = value == null ? 0D : (double)value;
					break;
				case 7:
					this.After = value == null ? 0D : (double)value;
					break;
				case 8:
					this.To = ((string)value);
					break;
				case 9:
					// A null date becomes DateTime.MinValue, which CheckNotNullConstraints reports
					// as a missing value at index 9.
					this.Date = value == null ? DateTime.MinValue : (DateTime)value;
					break;
				case 10:
					this.Code = value == null ? 0 : (int)value;
					break;
				case 11:
					this.Ip = ((string)value);
					break;
				case 12:
					this.Agent = ((string)value);
					break;
				case 13:
					this.Canceled = ((Nullable<long>)value);
					break;
				case 14:
					// Null gives false; any other value must be a boxed bool.
					this.IsBroken = (value != null) && ((bool)value);
					break;
				case 15:
					this.Error = ((string)value);
					break;
				case 16:
					this.Linked = ((Nullable<long>)value);
					break;
				case 17:
					this.FullName = ((string)value);
					break;
				case 18:
					this.MovedFlag = ((Nullable<int>)value);
					break;
				case 19:
					this.SourceId = ((Nullable<long>)value);
					break;
				default:
					throw new InvalidOperationException("Internal error for Transaction42Entity.GetField(" + index + ")");
			}
		}
		/// <summary>
		/// Null is handed to SetField, so both entry points give the same defaults. Trace:
		/// GetFieldAsString turns an Id of -1 into null, and this method then stores 0. Non-null
		/// text is parsed by XmlEntitySerializer, so the expected format is the one its ToString
		/// helpers produce.
		/// </summary>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 20) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 20 fields in entity Transaction");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0:
					this.Id = XmlEntitySerializer.ToLong(value);
					break;
				case 1:
					this.Domain = value;
					break;
				case 2:
					this.User = value;
					break;
				case 3:
					this.From = value;
					break;
				case 4:
					this.CardId = value;
					break;
				case 5:
					this.Cost = XmlEntitySerializer.ToDouble(value);
					break;
				case 6:
					this.Before = XmlEntitySerializer.ToDouble(value);
					break;
				case 7:
					this.After = XmlEntitySerializer.ToDouble(value);
					break;
				case 8:
					this.To = value;
					break;
				case 9:
					this.Date = XmlEntitySerializer.ToDateTime(value);
					break;
				case 10:
					this.Code = XmlEntitySerializer.ToInt(value);
					break;
				case 11:
					this.Ip = value;
					break;
				case 12:
					this.Agent = value;
					break;
				case 13:
					this.Canceled = XmlEntitySerializer.ToLongNullable(value);
					break;
				case 14:
					this.IsBroken = XmlEntitySerializer.ToBool(value);
					break;
				case 15:
					this.Error = value;
					break;
				case 16:
					this.Linked = XmlEntitySerializer.ToLongNullable(value);
					break;
				case 17:
					this.FullName = value;
					break;
				case 18:
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					break;
				case 19:
					this.SourceId = XmlEntitySerializer.ToLongNullable(value);
					break;
				default:
					throw new InvalidOperationException("Internal error for Transaction42Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>
		/// Interface-level copy built with the same copy constructor as Duplicate; only the
		/// declared return type differs.
		/// </summary>
		public override IEntityInfo Copy()
		{
			return new Transaction42Entity(this);
		}

		#endregion

		#region		Instance Methods			...

		/// <summary>
		/// Create a new copy of this instance.
		/// </summary>
		/// <returns>New instance with the same values in all fields</returns>
		public Transaction42Entity Duplicate()
		{
			return new Transaction42Entity(this);
		}

		#endregion

		#region		Constraint checking		...

		/// <summary>
		/// Reports the first failing field in index order and returns false, or returns true and
		/// leaves fieldIndex at -1. For example, with both Domain and User null, fieldIndex is 1.
		/// It rejects a negative Id, null required strings, NaN amounts and a MinValue date. Code,
		/// IsBroken and the nullable fields Canceled, Linked, MovedFlag and SourceId are never
		/// checked. Error must be non-null whatever IsBroken holds.
		/// </summary>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			fieldIndex = -1;
			if (this.Id < 0) { fieldIndex = 0; return false; }
			if (this.Domain == null) { fieldIndex = 1; return false; }
			if (this.User == null) { fieldIndex = 2; return false; }
			if (this.From == null) { fieldIndex = 3; return false; }
			if (this.CardId == null) { fieldIndex = 4; return false; }
			if (Double.IsNaN(this.Cost)) { fieldIndex = 5; return false; }
			if (Double.IsNaN(this.Before)) { fieldIndex = 6; return false; }
			if (Double.IsNaN(this.After)) { fieldIndex = 7; return false; }
			if (this.To == null) { fieldIndex = 8; return false; }
			if (this.Date == DateTime.MinValue) { fieldIndex = 9; return false; }
			if (this.Ip == null) { fieldIndex = 11; return false; }
			if (this.Agent == null) { fieldIndex = 12; return false; }
			if (this.Error == null) { fieldIndex = 15; return false; }
			if (this.FullName == null) { fieldIndex = 17; return false; }
			return true;
		}

		#endregion

		#region IEquatable

		/// <summary>
		/// Compares all 20 fields with ==. Strings compare ordinally. For doubles NaN never equals
		/// NaN, so an entity whose Cost is NaN equals itself only through the reference shortcut
		/// and is unequal to its own copy. Nullable fields are equal when both are empty or when
		/// both hold the same value.
		/// </summary>
		public bool Equals(Transaction42Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			if ((object)other == null) return false;
			if (!(this.Id == other.Id)) return false;
			if (!(this.Domain == other.Domain)) return false;
			if (!(this.User == other.User)) return false;
			if (!(this.From == other.From)) return false;
			if (!(this.CardId == other.CardId)) return false;
			if (!(this.Cost == other.Cost)) return false;
			if (!(this.Before == other.Before)) return false;
			if (!(this.After == other.After)) return false;
			if (!(this.To == other.To)) return false;
			if (!(this.Date == other.Date)) return false;
			if (!(this.Code == other.Code)) return false;
			if (!(this.Ip == other.Ip)) return false;
			if (!(this.Agent == other.Agent)) return false;
			if (!(this.Canceled == other.Canceled)) return false;
			if (!(this.IsBroken == other.IsBroken)) return false;
			if (!(this.Error == other.Error)) return false;
			if (!(this.Linked == other.Linked)) return false;
			if (!(this.FullName == other.FullName)) return false;
			if (!(this.MovedFlag == other.MovedFlag)) return false;
			if (!(this.SourceId == other.SourceId)) return false;
			return true;
		}

		/// <summary>
		/// Any IEntityInfo that is not a Transaction42Entity gives false; otherwise the
		/// field-by-field comparison decides.
		/// </summary>
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			Transaction42Entity entity = info as Transaction42Entity;
			if ((object)entity == null) return false;
			return Equals(entity);
		}

		/// <summary>
		/// Same routing for plain objects, so object-based collections get the field comparison
		/// too.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			Transaction42Entity info = obj as Transaction42Entity;
			if ((object)info == null) return false;
			return Equals(info);
		}

		/// <summary>
		/// Null-safe. Two nulls compare equal, and a null left side with a non-null right side
		/// gives false. Otherwise the typed Equals decides, and it returns false for a null right
		/// side.
		/// </summary>
		public static bool operator ==(Transaction42Entity a, Transaction42Entity b)
		{
			if ((object)a != null) return a.Equals(b);
			return ((object)b == null); // same ref
		}

		/// <summary>
		/// Mirror of ==: when a is null the result depends only on whether b is non-null.
		/// </summary>
		public static bool operator !=(Transaction42Entity a, Transaction42Entity b)
		{
			if ((object)a != null) return !a.Equals(b);
			return ((object)b != null); // not same ref
		}
		
		#endregion

		#region Serialization ..

		/// <summary>
		/// Compact mode writes bare values in field order. Any other mode writes each value with
		/// its field name.
		/// </summary>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));
			if (mode == BinarySerializationMode.Compact) SerializeToCompactBinary(writer);
			else SerializeToFullBinary(writer);
		}
		
		/// <summary>
		/// OpenEntity reads the header, checked against the entity name and 20 fields, and reports
		/// which mode the writer used. The matching reader must follow, because the two formats are
		/// laid out differently.
		/// </summary>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			BinarySerializationMode mode = reader.OpenEntity("Transaction", 20);
			if (mode == BinarySerializationMode.Compact) 
				DeserializeFromCompactBinary(reader);
			else 
				DeserializeFromFullBinary(reader);
		}	
		/// <summary>
		/// Writes no names, so position alone identifies each value. DeserializeFromCompactBinary
		/// must read the same 20 values in the same order and with the same types, and any
		/// reordering makes data written earlier unreadable.
		/// </summary>
		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			int count = 20;
			writer.BeginEntity(count);
			// [01] Id
			writer.Write(this.Id);
			// [02] Domain
			writer.Write(this.Domain);
			// [03] User
			writer.Write(this.User);
			// [04] From
			writer.Write(this.From);
			// [05] CardId
			writer.Write(this.CardId);
			// [06] Cost
			writer.Write(this.Cost);
			// [07] Before
			writer.Write(this.Before);
			// [08] After
			writer.Write(this.After);
			// [09] To
			writer.Write(this.To);
			// [10] Date
			writer.Write(this.Date);
			// [11] Code
			writer.Write(this.Code);
			// [12] Ip
			writer.Write(this.Ip);
			// [13] Agent
			writer.Write(this.Agent);
			// [14] Canceled
			writer.Write(this.Canceled);
			// [15] IsBroken
			writer.Write(this.IsBroken);
			// [16] Error
			writer.Write(this.Error);
			// [17] Linked
			writer.Write(this.Linked);
			// [18] FullName
			writer.Write(this.FullName);
			// [19] MovedFlag
			writer.Write(this.MovedFlag);
			// [20] SourceId
			writer.Write(this.SourceId);
			writer.EndEntity();
		}
		
		/// <summary>
		/// Reads in exactly the order SerializeToCompactBinary writes: for example, the eleventh
		/// value is read as the int Code. CloseEntity then finishes the entity.
		/// </summary>
		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Id = reader.ReadFieldLong();
			this.Domain = reader.ReadFieldString();
			this.User = reader.ReadFieldString();
			this.From = reader.ReadFieldString();
			this.CardId = reader.ReadFieldString();
			this.Cost = reader.ReadFieldDouble();
			this.Before = reader.ReadFieldDouble();
			this.After = reader.ReadFieldDouble();
			this.To = reader.ReadFieldString();
			this.Date = reader.ReadFieldDateTime();
			this.Code = reader.ReadFieldInt();
			this.Ip = reader.ReadFieldString();
			this.Agent = reader.ReadFieldString();
			this.Canceled = reader.ReadFieldLongNullable();
			this.IsBroken = reader.ReadFieldBoolean();
			this.Error = reader.ReadFieldString();
			this.Linked = reader.ReadFieldLongNullable();
			this.FullName = reader.ReadFieldString();
			this.MovedFlag = reader.ReadFieldIntNullable();
			this.SourceId = reader.ReadFieldLongNullable();
			reader.CloseEntity();
		}
		
		/// <summary>
		/// Writes each value under the name at the same index in TType.AttributesDefinition. A
		/// reader can therefore match fields by name and does not rely on their order.
		/// </summary>
		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			int count = 20;
			writer.BeginEntity("Transaction", count);
			// [01] Id
			writer.WriteField(TType.AttributesDefinition[0].Name, this.Id);
			// [02] Domain
			writer.WriteField(TType.AttributesDefinition[1].Name, this.Domain);
			// [03] User
			writer.WriteField(TType.AttributesDefinition[2].Name, this.User);
			// [04] From
			writer.WriteField(TType.AttributesDefinition[3].Name, this.From);
			// [05] CardId
			writer.WriteField(TType.AttributesDefinition[4].Name, this.CardId);
			// [06] Cost
			writer.WriteField(TType.AttributesDefinition[5].Name, this.Cost);
			// [07] Before
			writer.WriteField(TType.AttributesDefinition[6].Name, this.Before);
			// [08] After
			writer.WriteField(TType.AttributesDefinition[7].Name, this.After);
			// [09] To
			writer.WriteField(TType.AttributesDefinition[8].Name, this.To);
			// [10] Date
			writer.WriteField(TType.AttributesDefinition[9].Name, this.Date);
			// [11] Code
			writer.WriteField(TType.AttributesDefinition[10].Name, this.Code);
			// [12] Ip
			writer.WriteField(TType.AttributesDefinition[11].Name, this.Ip);
			// [13] Agent
			writer.WriteField(TType.AttributesDefinition[12].Name, this.Agent);
			// [14] Canceled
			writer.WriteField(TType.AttributesDefinition[13].Name, this.Canceled);
			// [15] IsBroken
			writer.WriteField(TType.AttributesDefinition[14].Name, this.IsBroken);
			// [16] Error
			writer.WriteField(TType.AttributesDefinition[15].Name, this.Error);
			// [17] Linked
			writer.WriteField(TType.AttributesDefinition[16].Name, this.Linked);
			// [18] FullName
			writer.WriteField(TType.AttributesDefinition[17].Name, this.FullName);
			// [19] MovedFlag
			writer.WriteField(TType.AttributesDefinition[18].Name, this.MovedFlag);
			// [20] SourceId
			writer.WriteField(TType.AttributesDefinition[19].Name, this.SourceId);
			writer.EndEntity();
		}
		
		/// <summary>
		/// Reads up to 20 name/value pairs and dispatches each one on the index of the named
		/// attribute, so the fields may come in any order. A null name stops the loop and returns
		/// at once, and fields not read yet keep their current values. A repeated name overwrites
		/// the earlier value and still uses up one of the 20 slots.
		/// </summary>
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			int count = 20;
			for(int i =0; i < count; i++)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				// Looks the attribute up by name in the type descriptor. A name that is not known
				// there throws instead of being skipped.
				var field = TType.Instance[fieldName];
				if (field == null) throw new InvalidOperationException($"Unknown field '{fieldName}'");
				switch(field.Index)
				{
					case 0:
						this.Id = reader.ReadFieldLong();
						break;
					case 1:
						this.Domain = reader.ReadFieldString();
						break;
					case 2:
						this.User = reader.ReadFieldString();
						break;
					case 3:
						this.From = reader.ReadFieldString();
						break;
					case 4:
						this.CardId = reader.ReadFieldString();
						break;
					case 5:
						this.Cost = reader.ReadFieldDouble();
						break;
					case 6:
						this.Before = reader.ReadFieldDouble();
						break;
					case 7:
						this.After = reader.ReadFieldDouble();
						break;
					case 8:
						this.To = reader.ReadFieldString();
						break;
					case 9:
						this.Date = reader.ReadFieldDateTime();
						break;
					case 10:
						this.Code = reader.ReadFieldInt();
						break;
					case 11:
						this.Ip = reader.ReadFieldString();
						break;
					case 12:
						this.Agent = reader.ReadFieldString();
						break;
					case 13:
						this.Canceled = reader.ReadFieldLongNullable();
						break;
					case 14:
						this.IsBroken = reader.ReadFieldBoolean();
						break;
					case 15:
						this.Error = reader.ReadFieldString();
						break;
					case 16:
						this.Linked = reader.ReadFieldLongNullable();
						break;
					case 17:
						this.FullName = reader.ReadFieldString();
						break;
					case 18:
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;
					case 19:
						this.SourceId = reader.ReadFieldLongNullable();
						break;
					default:
                    	// Reached only if the descriptor returns an index outside 0 to 19.
                    	throw new InvalidOperationException($"Unknown field '{field.Name}'");
				}
			}
			reader.CloseEntity();
		}
		
		#endregion
		
		/// <summary>
		/// Shows only the entity name and the Id, formatted with the invariant culture, e.g.
		/// "Transaction:42".
		/// </summary>
		public override string ToString()
		{
			return "Transaction:" + this.Id.ToString(CultureInfo.InvariantCulture);
		}

	}

}

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{

	using System;
	using System.CodeDom.Compiler;
	using System.Data;
	using System.Data.Common;
	using Renvolia.Data.Entities;
	
	/// <summary>
	/// Keeps no state of its own. Every property returns the shared Instance of its entity-type
	/// descriptor, so many model objects can coexist and still expose the same descriptors as the
	/// static Instance.
	/// </summary>
	[Serializable, GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public class Watchdoc42DataModel
	{
		public static readonly Watchdoc42DataModel Instance = new Watchdoc42DataModel();

		public Documents42Type Documents
		{
			get { return Documents42Type.Instance; }
		}

		public Members42Type Members
		{
			get { return Members42Type.Instance; }
		}

		public Roles42Type Roles
		{
			get { return Roles42Type.Instance; }
		}

		public Transactions42Type Transactions
		{
			get { return Transactions42Type.Instance; }
		}

		public Incidents42Type Incidents
		{
			get { return Incidents42Type.Instance; }
		}

		public QueuesCounters42Type QueueCounters
		{
			get { return QueuesCounters42Type.Instance; }
		}

		public ServerCounters42Type ServerCounters
		{
			get { return ServerCounters42Type.Instance; }
		}

		public MfpCounters42Type MfpCounters
		{
			get { return MfpCounters42Type.Instance; }
		}

	}
}

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{

	using System;
	using System.CodeDom.Compiler;
    using System.Data.Common;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Collections.Caching;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	
	/// <summary>
	/// Owns one table object per entity kind, each built with this repository as its owner. The
	/// second constructor also takes a caller-provided connection and transaction, which go to the
	/// base repository.
	/// </summary>
	[Serializable, GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public class Watchdoc42SqlRepository : EntitySqlRepository
	{
		public Watchdoc42SqlRepository(SqlProxy proxy)
			: base("Watchdoc42", proxy)
		{
			WireTables();
		}

		public Watchdoc42SqlRepository(SqlProxy proxy, DbConnection cnx, DbTransaction transaction)
			: base("Watchdoc42", proxy, cnx, transaction)
		{
			WireTables();
		}

		/// <summary>
		/// Used by GetSession. Only the parent's name and proxy go to the base constructor, not a
		/// connection or transaction. Each table is built from the parent's matching table and
		/// bound to the new repository.
		/// </summary>
		protected Watchdoc42SqlRepository(Watchdoc42SqlRepository parent)
			: base(parent.Name, parent.Proxy)
		{
			m_tableDocuments = new Documents42Table(parent.m_tableDocuments, this);
			m_tableMembers = new Members42Table(parent.m_tableMembers, this);
			m_tableRoles = new Roles42Table(parent.m_tableRoles, this);
			m_tableTransactions = new Transactions42Table(parent.m_tableTransactions, this);
			m_tableIncidents = new Incidents42Table(parent.m_tableIncidents, this);
			m_tableQueueCounters = new QueuesCounters42Table(parent.m_tableQueueCounters, this);
			m_tableServerCounters = new ServerCounters42Table(parent.m_tableServerCounters, this);
			m_tableMfpCounters = new MfpCounters42Table(parent.m_tableMfpCounters, this);
		}

        /// <summary>
        /// Every public constructor must call this method. Without it the table fields stay null,
        /// and the properties and GetStore return null.
        /// </summary>
        private void WireTables()
        {
			m_tableDocuments = new Documents42Table(this);
			m_tableMembers = new Members42Table(this);
			m_tableRoles = new Roles42Table(this);
			m_tableTransactions = new Transactions42Table(this);
			m_tableIncidents = new Incidents42Table(this);
			m_tableQueueCounters = new QueuesCounters42Table(this);
			m_tableServerCounters = new ServerCounters42Table(this);
			m_tableMfpCounters = new MfpCounters42Table(this);
        }		
		/// <summary>
		/// Returns a new repository whose tables come from this one through the protected
		/// constructor.
		/// </summary>
		public Watchdoc42SqlRepository GetSession()
		{
			return new Watchdoc42SqlRepository(this);
		}

		/// <summary>
		/// Matches plural table names exactly and case-sensitively: "Transactions" works, while
		/// "Transaction" or "transactions" throws ArgumentException.
		/// </summary>
		public override IEntityStore GetStore(string tableName)
		{
			if (tableName == null) throw new ArgumentNullException(nameof(tableName));
			switch (tableName)
			{
				case "Documents":
					return m_tableDocuments;
				case "Members":
					return m_tableMembers;
				case "Roles":
					return m_tableRoles;
				case "Transactions":
					return m_tableTransactions;
				case "Incidents":
					return m_tableIncidents;
				case "QueueCounters":
					return m_tableQueueCounters;
				case "ServerCounters":
					return m_tableServerCounters;
				case "MfpCounters":
					return m_tableMfpCounters;
			}
			throw new ArgumentException("Invalid table name '" + tableName + "'", nameof(tableName));
		}

		/// <summary>
		/// Uses is-tests, so an instance of a type derived from one of these entity classes maps to
		/// the same table. Any other entity type throws ArgumentException.
		/// </summary>
		public override IEntityStore GetStore(IEntityInfo entity)
		{
			if (entity == null) throw new ArgumentNullException(nameof(entity));
			if (entity is Document42Entity)
				return m_tableDocuments;
			if (entity is Member42Entity)
				return m_tableMembers;
			if (entity is Role42Entity)
				return m_tableRoles;
			if (entity is Transaction42Entity)
				return m_tableTransactions;
			if (entity is Incident42Entity)
				return m_tableIncidents;
			if (entity is QueueCounter42Entity)
				return m_tableQueueCounters;
			if (entity is ServerCounter42Entity)
				return m_tableServerCounters;
			if (entity is MfpCounter42Entity)
				return m_tableMfpCounters;
			throw new ArgumentException("Entity type " + entity.GetType().FullName + " not recognized by this provider", nameof(entity));
		}

		/// <summary>
		/// Compares types exactly, so a derived type that the instance overload would accept is
		/// rejected here.
		/// </summary>
		public override IEntityStore GetStore(Type typeOfEntity)
		{
			if (typeOfEntity == null) throw new ArgumentNullException(nameof(typeOfEntity));
			if (typeOfEntity == typeof(Document42Entity))
				return m_tableDocuments;
			if (typeOfEntity == typeof(Member42Entity))
				return m_tableMembers;
			if (typeOfEntity == typeof(Role42Entity))
				return m_tableRoles;
			if (typeOfEntity == typeof(Transaction42Entity))
				return m_tableTransactions;
			if (typeOfEntity == typeof(Incident42Entity))
				return m_tableIncidents;
			if (typeOfEntity == typeof(QueueCounter42Entity))
				return m_tableQueueCounters;
			if (typeOfEntity == typeof(ServerCounter42Entity))
				return m_tableServerCounters;
			if (typeOfEntity == typeof(MfpCounter42Entity))
				return m_tableMfpCounters;
			throw new ArgumentException("Entity type " + typeOfEntity.FullName + " not recognized by this provider", nameof(typeOfEntity));
		}
		/// <summary>
		/// Each table field is assigned only in the constructors. The properties are get-only, so a
		/// repository keeps the same table objects for its whole life.
		/// </summary>
		private Documents42Table m_tableDocuments;

		public Documents42Table Documents
		{
			get { return m_tableDocuments; }
		}

		private Members42Table m_tableMembers;

		public Members42Table Members
		{
			get { return m_tableMembers; }
		}

		private Roles42Table m_tableRoles;

		public Roles42Table Roles
		{
			get { return m_tableRoles; }
		}

		private Transactions42Table m_tableTransactions;

		public Transactions42Table Transactions
		{
			get { return m_tableTransactions; }
		}

		private Incidents42Table m_tableIncidents;

		public Incidents42Table Incidents
		{
			get { return m_tableIncidents; }
		}

		private QueuesCounters42Table m_tableQueueCounters;

		public QueuesCounters42Table QueueCounters
		{
			get { return m_tableQueueCounters; }
		}

		private ServerCounters42Table m_tableServerCounters;

		public ServerCounters42Table ServerCounters
		{
			get { return m_tableServerCounters; }
		}

		private MfpCounters42Table m_tableMfpCounters;

		public MfpCounters42Table MfpCounters
		{
			get { return m_tableMfpCounters; }
		}

	}
}

#pragma warning restore 1591
