namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System;
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Globalization;
	using System.Linq;
	using System.Xml.Serialization;

	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentsEvents51Entity : TrackableEntityInfo, IEquatable<DocumentsEvents51Entity>, IBinarySerializable
	{

		public long DocumentID;
		public int EvenType;
		public DateTime EventDate;
		public string Filter;
		public float? Savings;
		public int? MovedFlag;
		public string WatchdocObjectID;
		public string Origin;
		public int? Field;
		public int? Value;
		public int? Previous;
		public int? Flag;
		public float? Amount;
		public string Text;
		public string Extra;

		public DocumentsEvents51Entity()
		{ }

		public DocumentsEvents51Entity(DocumentsEvents51Entity source)
		{
			Contract.NotNull<DocumentsEvents51Entity>(source, "source");

			this.DocumentID = source.DocumentID;
			this.EvenType = source.EvenType;
			this.EventDate = source.EventDate;
			this.Filter = source.Filter;
			this.Savings = source.Savings;
			this.MovedFlag = source.MovedFlag;
			this.WatchdocObjectID = source.WatchdocObjectID;
			this.Origin = source.Origin;
			this.Field = source.Field;
			this.Value = source.Value;
			this.Previous = source.Previous;
			this.Flag = source.Flag;
			this.Amount = source.Amount;
			this.Text = source.Text;
			this.Extra = source.Extra;
		}

		#region Implementation of IEntityInfo
		/// <summary>Returns the entity type descriptor of an entity info</summary>
		public override IEntityType GetEntityType() { return DocumentsEvents51Type.Instance; }

		/// <summary>Returns the type descriptor of this entity</summary>
		[XmlIgnore]
		public DocumentsEvents51Type EntityType { get { return DocumentsEvents51Type.Instance; } }

		/// <summary>Returns the name of the entity</summary>
		public override string GetEntityName() { return "DocumentsEvents"; }
		/// <summary>Returns the number of attributes of this entity type</summary>
		public override int GetFieldsCount() { return 15; }
		/// <summary>Returns the name of an attribute of this entity instance</summary>
		/// <param name="index">The index of this attribute; Must be greater or equal than 0 and smaller than the total count of attributes declared in this entity type</param>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 15) throw new System.ArgumentOutOfRangeException("index", index, @"There is only 15 fields in entity DocumentsEvents");
			return DocumentsEvents51Type.AttributesDefinition[index].Name;
		}
		/// <summary>Returns the type of an attribute of this entity instance</summary>
		/// <param name="index">The index of this attribute; Must be greater or equal than 0 and smaller than the total count of attributes declared in this entity type</param>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 15) throw new System.ArgumentOutOfRangeException("index", index, @"There is only 15 fields in entity DocumentsEvents");
			return DocumentsEvents51Type.AttributesDefinition[index].Type;
		}
		/// <summary>Returns the value of an attribute of this entity instance</summary>
		/// <param name="field">The name of the attribute to get; Must identify an actual attribute declared in this entity type</param>
		public override object GetField(string field) { return GetField(DocumentsEvents51Type.Instance.GetAttributeIndex(field)); }
		/// <summary>Returns the value of an attribute of this entity instance</summary>
		/// <param name="index">The index of this attribute; Must be greater or equal than 0 and smaller than the total count of attributes declared in this entity type</param>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 15) throw new System.ArgumentOutOfRangeException("index", index, @"There is only 15 fields in entity DocumentsEvents");
			switch(index)
			{
				case 0: return this.DocumentID;
				case 1: return this.EvenType;
				case 2: return this.EventDate;
				case 3: return this.Filter;
				case 4: return this.Savings;
				case 5: return this.MovedFlag;
				case 6: return this.WatchdocObjectID;
				case 7: return this.Origin;
				case 8: return this.Field;
				case 9: return this.Value;
				case 10: return this.Previous;
				case 11: return this.Flag;
				case 12: return this.Amount;
				case 13: return this.Text;
				case 14: return this.Extra;
				default: throw new System.InvalidOperationException("Internal error for DocumentsEvents51Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Returns the value of an attribute of this entity instance, converted as a string</summary>
		/// <param name="index">The index of this attribute; Must be greater or equal than 0 and smaller than the total count of attributes declared in this entity type</param>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 15) throw new System.ArgumentOutOfRangeException("index", index, @"There is only 15 fields in entity DocumentsEvents");
			switch(index)
			{
				case 0: return XmlEntitySerializer.ToString(this.DocumentID);
				case 1: return XmlEntitySerializer.ToString(this.EvenType);
				case 2: return XmlEntitySerializer.ToString(this.EventDate);
				case 3: return this.Filter;
				case 4: return XmlEntitySerializer.ToString(this.Savings);
				case 5: return XmlEntitySerializer.ToString(this.MovedFlag);
				case 6: return this.WatchdocObjectID;
				case 7: return this.Origin;
				case 8: return XmlEntitySerializer.ToString(this.Field);
				case 9: return XmlEntitySerializer.ToString(this.Value);
				case 10: return XmlEntitySerializer.ToString(this.Previous);
				case 11: return XmlEntitySerializer.ToString(this.Flag);
				case 12: return XmlEntitySerializer.ToString(this.Amount);
				case 13: return this.Text;
				case 14: return this.Extra;
				default: throw new System.InvalidOperationException("Internal error for DocumentsEvents51Entity.GetField(" + index + ")");
			}
		}
		/// <summary>Spécifie la valeur d'un attribut de cette instance d'entité</summary>
		/// <param name="field">Nom de l'attribut à changer ; doit identifier un attribut réellement déclaré dans ce type d'entité</param>
		public override void SetField(string field, object value) { SetField(DocumentsEvents51Type.Instance.GetAttributeIndex(field), value); }
		/// <summary>Spécifie la valeur d'un attribut de cette instance d'entité</summary>
		/// <param name="index">Index de l'attribut à changer ; doit être plus grand ou égal à 0 est plus petit que le nombre d'attribut de ce type d'entité</param>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 15) throw new System.ArgumentOutOfRangeException("index", index, @"There is only 15 fields in entity DocumentsEvents");
			switch(index)
			{
				case 0: this.DocumentID = value == null ? default(long) : (long)value; break;
				case 1: this.EvenType = value == null ? default(int) : (int)value; break;
				case 2: this.EventDate = value == null ? System.DateTime.MinValue : (System.DateTime)value; break;
				case 3: this.Filter = (string)value; break;
				case 4: this.Savings = (float? )value; break;
				case 5: this.MovedFlag = (int? )value; break;
				case 6: this.WatchdocObjectID = (string)value; break;
				case 7: this.Origin = (string)value; break;
				case 8: this.Field = (int? )value; break;
				case 9: this.Value = (int? )value; break;
				case 10: this.Previous = (int? )value; break;
				case 11: this.Flag = (int? )value; break;
				case 12: this.Amount = (float? )value; break;
				case 13: this.Text = (string)value; break;
				case 14: this.Extra = (string)value; break;
				default: throw new System.InvalidOperationException("Internal error for DocumentsEvents51Entity.GetField(" + index + ")");
			}
		}
		/// <summary>Spécifie la valeur d'un attribut de cette instance d'entité, depuis une conversion à partir d'une chaîne</summary>
		/// <param name="index">Index de l'attribut à changer ; doit être plus grand ou égal à 0 est plus petit que le nombre d'attribut de ce type d'entité</param>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 15) throw new System.ArgumentOutOfRangeException("index", index, @"There is only 15 fields in entity DocumentsEvents");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0: this.DocumentID = XmlEntitySerializer.ToLong(value); break;
				case 1: this.EvenType = XmlEntitySerializer.ToInt(value); break;
				case 2: this.EventDate = XmlEntitySerializer.ToDateTime(value); break;
				case 3: this.Filter = value; break;
				case 4: this.Savings = XmlEntitySerializer.ToFloatNullable(value); break;
				case 5: this.MovedFlag = XmlEntitySerializer.ToIntNullable(value); break;
				case 6: this.WatchdocObjectID = value; break;
				case 7: this.Origin = value; break;
				case 8: this.Field = XmlEntitySerializer.ToIntNullable(value); break;
				case 9: this.Value = XmlEntitySerializer.ToIntNullable(value); break;
				case 10: this.Previous = XmlEntitySerializer.ToIntNullable(value); break;
				case 11: this.Flag = XmlEntitySerializer.ToIntNullable(value); break;
				case 12: this.Amount = XmlEntitySerializer.ToFloatNullable(value); break;
				case 13: this.Text = value; break;
				case 14: this.Extra = value; break;
				default: throw new System.InvalidOperationException("Internal error for DocumentsEvents51Entity.SetFieldFromString(" + index + ")");
			}
		}
		/// <summary>Retourne une copie de cet objet</summary>
		public override IEntityInfo Copy() { return new DocumentsEvents51Entity(this); }

		/// <summary>Retourne une copie typée de cet objet</summary>
		public DocumentsEvents51Entity Duplicate() { return new DocumentsEvents51Entity(this); }

		/// <summary>Test si cet objet contient les memes valeurs qu'un autre</summary>
		/// <param name="info">Autre instance d'entité</param>
		/// <returns>true, si les valeurs sont identiques</returns>
		public override bool IsSame(IEntityInfo info) { return Equals(info); }
		/// <summary>Retourne le HashCode de cette instance</summary>
		public override int GetHashCode()
		{
			int num = 0;
			num ^= this.DocumentID.GetHashCode();
			num ^= this.EvenType.GetHashCode();
			num ^= this.EventDate.GetHashCode();
			num ^= this.Filter == null ? 0 : this.Filter.GetHashCode();
			num ^= this.Savings.GetHashCode();
			num ^= this.MovedFlag.GetHashCode();
			num ^= this.WatchdocObjectID == null ? 0 : this.WatchdocObjectID.GetHashCode();
			num ^= this.Origin == null ? 0 : this.Origin.GetHashCode();
			num ^= this.Field.GetHashCode();
			num ^= this.Value.GetHashCode();
			num ^= this.Previous.GetHashCode();
			num ^= this.Flag.GetHashCode();
			num ^= this.Amount.GetHashCode();
			num ^= this.Text == null ? 0 : this.Text.GetHashCode();
			num ^= this.Extra == null ? 0 : this.Extra.GetHashCode();

			return num;
		}
		#endregion

		#region Constraints
		/// <summary>Vérifie les attributs NOT NULL ; retourne false et l'index du premier attribut sans valeur, ou true et -1 si toutes les valeurs sont présentes</summary>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (this.EventDate == DateTime.MinValue) { fieldIndex = 2; return false; }
			fieldIndex = -1;
			return true;
		}
		#endregion



		#region IEquatable<DocumentsEvents51Entity> Members

		/// <summary>Test si cet objet contient les même valeurs qu'un autre</summary>
		/// <param name="other">Autre instance à comparer</param>
		/// <returns>true si les deux instances contiennent toutes les même valeurs</returns>
		public bool Equals(DocumentsEvents51Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			if ((object)other == null) return false;

			return 
				this.DocumentID == other.DocumentID &&
				this.EvenType == other.EvenType &&
				this.EventDate == other.EventDate &&
				this.Filter == other.Filter &&
				this.Savings == other.Savings &&
				this.MovedFlag == other.MovedFlag &&
				this.WatchdocObjectID == other.WatchdocObjectID &&
				this.Origin == other.Origin &&
				this.Field == other.Field &&
				this.Value == other.Value &&
				this.Previous == other.Previous &&
				this.Flag == other.Flag &&
				this.Amount == other.Amount &&
				this.Text == other.Text &&
				this.Extra == other.Extra;
		}

		public override bool Equals(IEntityInfo info) {
			if (object.ReferenceEquals(info, this)) return true;
			DocumentsEvents51Entity entity = info as DocumentsEvents51Entity;
			return (object)entity != null && Equals(entity);
		}

		public override bool Equals(object? obj) {
			if (object.ReferenceEquals(obj, this)) return true;
			DocumentsEvents51Entity entity = obj as DocumentsEvents51Entity;
			return (object)entity != null && Equals(entity);
		}

		/// <summary>Test si deux instances de DocumentsEvents51Entity contiennent les mêmes valeurs</summary>
		public static bool operator ==(DocumentsEvents51Entity? a, DocumentsEvents51Entity? b) {
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		/// <summary>Test si deux instances de DocumentsEvents51Entity sont différentes</summary>
		public static bool operator !=(DocumentsEvents51Entity? a, DocumentsEvents51Entity? b) {
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		#endregion

		#region IBinarySerializable Members

		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode) {
			Contract.NotNull<BinarySerializationWriter>(writer, "writer");
			if (mode == BinarySerializationMode.Smart)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader) {
			Contract.NotNull<BinarySerializationReader>(reader, "reader");
			var mode = reader.OpenEntity("DocumentsEvents", 15);
			if (mode == BinarySerializationMode.Smart)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer) {
			writer.BeginEntity(15);
			writer.Write(this.DocumentID);
			writer.Write(this.EvenType);
			writer.Write(this.EventDate);
			writer.Write(this.Filter);
			writer.Write(this.Savings);
			writer.Write(this.MovedFlag);
			writer.Write(this.WatchdocObjectID);
			writer.Write(this.Origin);
			writer.Write(this.Field);
			writer.Write(this.Value);
			writer.Write(this.Previous);
			writer.Write(this.Flag);
			writer.Write(this.Amount);
			writer.Write(this.Text);
			writer.Write(this.Extra);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader) {
			this.DocumentID = reader.ReadFieldLong();
			this.EvenType = reader.ReadFieldInt();
			this.EventDate = reader.ReadFieldDateTime();
			this.Filter = reader.ReadFieldString();
			this.Savings = reader.ReadFieldFloatNullable();
			this.MovedFlag = reader.ReadFieldIntNullable();
			this.WatchdocObjectID = reader.ReadFieldString();
			this.Origin = reader.ReadFieldString();
			this.Field = reader.ReadFieldIntNullable();
			this.Value = reader.ReadFieldIntNullable();
			this.Previous = reader.ReadFieldIntNullable();
			this.Flag = reader.ReadFieldIntNullable();
			this.Amount = reader.ReadFieldFloatNullable();
			this.Text = reader.ReadFieldString();
			this.Extra = reader.ReadFieldString();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("DocumentsEvents", 15);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[0].Name, this.DocumentID);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[1].Name, this.EvenType);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[2].Name, this.EventDate);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[3].Name, this.Filter);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[4].Name, this.Savings);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[5].Name, this.MovedFlag);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[6].Name, this.WatchdocObjectID);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[7].Name, this.Origin);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[8].Name, this.Field);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[9].Name, this.Value);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[10].Name, this.Previous);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[11].Name, this.Flag);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[12].Name, this.Amount);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[13].Name, this.Text);
			writer.WriteField(DocumentsEvents51Type.AttributesDefinition[14].Name, this.Extra);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader) {
			for (var i = 0; i < 15; i++)
			{
				string? fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				IEntityAttributeDefinition? def = DocumentsEvents51Type.Instance[fieldName];
				if ((object)def == null) throw new InvalidOperationException("Unknown field '" + fieldName + "'");
					switch(def.Index)
					{
						case 0:
							this.DocumentID = reader.ReadFieldLong();
							break;
						case 1:
							this.EvenType = reader.ReadFieldInt();
							break;
						case 2:
							this.EventDate = reader.ReadFieldDateTime();
							break;
						case 3:
							this.Filter = reader.ReadFieldString();
							break;
						case 4:
							this.Savings = reader.ReadFieldFloatNullable();
							break;
						case 5:
							this.MovedFlag = reader.ReadFieldIntNullable();
							break;
						case 6:
							this.WatchdocObjectID = reader.ReadFieldString();
							break;
						case 7:
							this.Origin = reader.ReadFieldString();
							break;
						case 8:
							this.Field = reader.ReadFieldIntNullable();
							break;
						case 9:
							this.Value = reader.ReadFieldIntNullable();
							break;
						case 10:
							this.Previous = reader.ReadFieldIntNullable();
							break;
						case 11:
							this.Flag = reader.ReadFieldIntNullable();
							break;
						case 12:
							this.Amount = reader.ReadFieldFloatNullable();
							break;
						case 13:
							this.Text = reader.ReadFieldString();
							break;
						case 14:
							this.Extra = reader.ReadFieldString();
							break;
						default: throw new InvalidOperationException("Unknown field '" + def.Name + "'");
					}
			}
			reader.CloseEntity();
		}
		#endregion

		public override string ToString() {
			return "DocumentsEvents:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		public override string GetTrackingId()
		{
			return this.DocumentID.ToString(CultureInfo.InvariantCulture) + ":" +
				this.EvenType.ToString(CultureInfo.InvariantCulture) + ":" +
				this.EventDate + ":" +
				this.Filter + ":" +
				(this.Savings.HasValue ? this.Savings.Value.ToString(CultureInfo.InvariantCulture) : string.Empty) + ":" +
				(this.MovedFlag.HasValue ? this.MovedFlag.Value.ToString(CultureInfo.InvariantCulture) : string.Empty) + ":" +
				this.WatchdocObjectID + ":" +
				this.Origin + ":" +
				(this.Field.HasValue ? this.Field.Value.ToString(CultureInfo.InvariantCulture) : string.Empty) + ":" +
				(this.Value.HasValue ? this.Value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty) + ":" +
				(this.Previous.HasValue ? this.Previous.Value.ToString(CultureInfo.InvariantCulture) : string.Empty) + ":" +
				(this.Flag.HasValue ? this.Flag.Value.ToString(CultureInfo.InvariantCulture) : string.Empty) + ":" +
				(this.Amount.HasValue ? this.Amount.Value.ToString(CultureInfo.InvariantCulture) : string.Empty) + ":" +
				this.Text + ":" +
				this.Extra;
		}

	}
}
