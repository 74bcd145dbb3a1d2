namespace Renvolia.Watchdoc.Statistics.Entities.V54 {

	/// <summary>An event that occured on a document</summary>
	[System.Serializable()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentsEvents54Entity : Renvolia.Data.Entities.TrackableEntityInfo, System.IEquatable<DocumentsEvents54Entity>, Renvolia.Data.Entities.IBinarySerializable {

		public long DocumentID;

		public int EvenType;

		public System.DateTime EventDate;

		public string Filter;

		public System.Nullable<float> Savings;

		public System.Nullable<int> MovedFlag;

		public string WatchdocObjectID;

		public string Origin;

		public System.Nullable<int> Field;

		public System.Nullable<int> Value;

		public System.Nullable<int> Previous;

		public System.Nullable<int> Flag;

		public System.Nullable<float> Amount;

		public string Text;

		public string Extra;

		/// <summary>Create a new empty entity</summary>
		public DocumentsEvents54Entity() {
		}

		/// <summary>Duplicate an existing entity</summary>
		/// <param name="source">Original entity to duplicate</param>
		public DocumentsEvents54Entity(DocumentsEvents54Entity source) {
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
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

		/// <summary>Return the metadata description for this entity form.</summary>
		/// <returns>An initialized entity form.</returns>
		public override  Renvolia.Data.Entities.IEntityType GetEntityType() {
			return DocumentsEvents54Type.Instance;
		}

		[System.Xml.Serialization.XmlIgnore()]
		public  DocumentsEvents54Type EntityType {
			get {
				return DocumentsEvents54Type.Instance;
			}
		}

		/// <summary>Retourne le nom de l'entité décrite par cet info-entité</summary>
		public override  string GetEntityName() {
			return "DocumentsEvents";
		}

		/// <summary>Retourne le nombre de colonnes de l'entité décrite par cet info-entité</summary>
		public override  int GetFieldsCount() {
			return 15;
		}

		/// <summary>Retourne le nom d'un attribut à un index donné</summary>
		/// <param name="index">Index 0-based de l'attribut à retourner</param>
		public override  string GetFieldName(int index) {
			if (index < 0 || index >= 15) {
				throw new System.ArgumentOutOfRangeException("index", index, "There is only 15 fields in entity " + "DocumentsEvents");
			}
			return Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[index].Name;
		}

		/// <summary>Retourne le type d'un attribut à un index donné</summary>
		/// <param name="index">Index 0-based de l'attribut à retourner</param>
		public override  System.Type GetFieldType(int index) {
			if (index < 0 || index >= 15) {
				throw new System.ArgumentOutOfRangeException("index", index, "There is only 15 fields in entity " + "DocumentsEvents");
			}
			return Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[index].Type;
		}

		/// <summary>Retourne la valeur d'un attribut donné</summary>
		/// <param name="field">Nom de l'attribut à retourner</param>
		/// <returns>Valeur stockée par l'entity dans le champ spécifié à cette instance</returns>
		public override  object GetField(string field) {
			return this.GetField(DocumentsEvents54Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Retourne la valeur d'un attribut donné</summary>
		/// <param name="index">Index de l'attribut à retourner</param>
		/// <returns>Valeur stockée par l'entity dans le champ spécifié à cette instance</returns>
		public override  object GetField(int index) {
			if (index < 0 || index >= 15) {
				throw new System.ArgumentOutOfRangeException("index", index, "There is only 15 fields in entity " + "DocumentsEvents");
			}
			switch (index) {
				case 0: {
					return this.DocumentID;
				}
				case 1: {
					return this.EvenType;
				}
				case 2: {
					return this.EventDate;
				}
				case 3: {
					return this.Filter;
				}
				case 4: {
					return this.Savings;
				}
				case 5: {
					return this.MovedFlag;
				}
				case 6: {
					return this.WatchdocObjectID;
				}
				case 7: {
					return this.Origin;
				}
				case 8: {
					return this.Field;
				}
				case 9: {
					return this.Value;
				}
				case 10: {
					return this.Previous;
				}
				case 11: {
					return this.Flag;
				}
				case 12: {
					return this.Amount;
				}
				case 13: {
					return this.Text;
				}
				case 14: {
					return this.Extra;
				}
			}
			throw new System.InvalidOperationException("Internal error for " + "DocumentsEvents54Entity" + ".GetField(" + index.ToString() + ")");
		}

		/// <summary>Retourne la valeur sérialisée en XML d'un attribut donné</summary>
		/// <param name="index">Index de l'attribut à retourner</param>
		/// <returns>Valeur sous forme de chaine</returns>
		public override  string GetFieldAsString(int index) {
			if (index < 0 || index >= 15) {
				throw new System.ArgumentOutOfRangeException("index", index, "There is only 15 fields in entity " + "DocumentsEvents");
			}
			switch (index) {
				case 0: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.DocumentID);
				}
				case 1: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.EvenType);
				}
				case 2: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.EventDate);
				}
				case 3: {
					return this.Filter;
				}
				case 4: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Savings);
				}
				case 5: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.MovedFlag);
				}
				case 6: {
					return this.WatchdocObjectID;
				}
				case 7: {
					return this.Origin;
				}
				case 8: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Field);
				}
				case 9: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Value);
				}
				case 10: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Previous);
				}
				case 11: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Flag);
				}
				case 12: {
					return Renvolia.Data.Entities.XmlEntitySerializer.ToString(this.Amount);
				}
				case 13: {
					return this.Text;
				}
				case 14: {
					return this.Extra;
				}
			}
			throw new System.InvalidOperationException("Internal error for " + "DocumentsEvents54Entity" + ".GetField(" + index.ToString() + ")");
		}

		/// <summary>Sets the value of a specified field</summary>
		/// <param name="field">name of field to set the value</param>
		/// <param name="value">value for the field</param>
		public override  void SetField(string field, object value) {
			this.SetField(DocumentsEvents54Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Sets the value of a specified field</summary>
		/// <param name="index">index of the field to set the value</param>
		/// <param name="value">value for the field</param>
		public override  void SetField(int index, object value) {
			if (index < 0 || index >= 15) {
				throw new System.ArgumentOutOfRangeException("index", index, "There is only 15 fields in entity " + "DocumentsEvents");
			}
			switch (index) {
				case 0: {
					this.DocumentID = ((value == null) ? (0L) : ((long)(value)));
					break;
				}
				case 1: {
					this.EvenType = ((value == null) ? (0) : ((int)(value)));
					break;
				}
				case 2: {
					this.EventDate = ((value == null) ? (System.DateTime.MinValue) : ((System.DateTime)(value)));
					break;
				}
				case 3: {
					this.Filter = ((string)(value));
					break;
				}
				case 4: {
					this.Savings = ((System.Nullable<float>)(value));
					break;
				}
				case 5: {
					this.MovedFlag = ((System.Nullable<int>)(value));
					break;
				}
				case 6: {
					this.WatchdocObjectID = ((string)(value));
					break;
				}
				case 7: {
					this.Origin = ((string)(value));
					break;
				}
				case 8: {
					this.Field = ((System.Nullable<int>)(value));
					break;
				}
				case 9: {
					this.Value = ((System.Nullable<int>)(value));
					break;
				}
				case 10: {
					this.Previous = ((System.Nullable<int>)(value));
					break;
				}
				case 11: {
					this.Flag = ((System.Nullable<int>)(value));
					break;
				}
				case 12: {
					this.Amount = ((System.Nullable<float>)(value));
					break;
				}
				case 13: {
					this.Text = ((string)(value));
					break;
				}
				case 14: {
					this.Extra = ((string)(value));
					break;
				}
				default: {
					throw new System.InvalidOperationException("Internal error for " + "DocumentsEvents54Entity" + ".GetField(" + index.ToString() + ")");
				}
			}
		}

		/// <summary>Sets the value of a specified field from its serialized XML representation</summary>
		/// <param name="index">index of the field to set the value</param>
		/// <param name="value">serialized XML value for the field</param>
		public override  void SetFieldFromString(int index, string value) {
			if (index < 0 || index >= 15) {
				throw new System.ArgumentOutOfRangeException("index", index, "There is only 15 fields in entity " + "DocumentsEvents");
			}
			if (value == null) {
				this.SetField(index, null);
				return;
			}
			switch (index) {
				case 0: {
					this.DocumentID = Renvolia.Data.Entities.XmlEntitySerializer.ToLong(value);
					break;
				}
				case 1: {
					this.EvenType = Renvolia.Data.Entities.XmlEntitySerializer.ToInt(value);
					break;
				}
				case 2: {
					this.EventDate = Renvolia.Data.Entities.XmlEntitySerializer.ToDateTime(value);
					break;
				}
				case 3: {
					this.Filter = value;
					break;
				}
				case 4: {
					this.Savings = Renvolia.Data.Entities.XmlEntitySerializer.ToFloatNullable(value);
					break;
				}
				case 5: {
					this.MovedFlag = Renvolia.Data.Entities.XmlEntitySerializer.ToIntNullable(value);
					break;
				}
				case 6: {
					this.WatchdocObjectID = value;
					break;
				}
				case 7: {
					this.Origin = value;
					break;
				}
				case 8: {
					this.Field = Renvolia.Data.Entities.XmlEntitySerializer.ToIntNullable(value);
					break;
				}
				case 9: {
					this.Value = Renvolia.Data.Entities.XmlEntitySerializer.ToIntNullable(value);
					break;
				}
				case 10: {
					this.Previous = Renvolia.Data.Entities.XmlEntitySerializer.ToIntNullable(value);
					break;
				}
				case 11: {
					this.Flag = Renvolia.Data.Entities.XmlEntitySerializer.ToIntNullable(value);
					break;
				}
				case 12: {
					this.Amount = Renvolia.Data.Entities.XmlEntitySerializer.ToFloatNullable(value);
					break;
				}
				case 13: {
					this.Text = value;
					break;
				}
				case 14: {
					this.Extra = value;
					break;
				}
				default: {
					throw new System.InvalidOperationException("Internal error for " + "DocumentsEvents54Entity" + ".SetFieldFromString(" + index.ToString() + ")");
				}
			}
		}

		/// <summary>Retourne une copie en profondeur de cette entité</summary>
		/// <returns>Nouvelle instance d'une entité contenant les mêmes valeurs physiques</returns>
		public override  Renvolia.Data.Entities.IEntityInfo Copy() {
			return new DocumentsEvents54Entity(this);
		}

		/// <summary>Retourne une copie en profondeur de cette entité</summary>
		public  DocumentsEvents54Entity Duplicate() {
			return new DocumentsEvents54Entity(this);
		}

		/// <summary>Retourne True si cette entity contient les mêmes valeurs qu'une autre</summary>
		/// <param name="info">Info-Entity à comparer</param>
		public override  bool IsSame(Renvolia.Data.Entities.IEntityInfo info) {
			return this.Equals(info);
		}

		/// <summary>Calcule une valeur de hachage pour cet objet</summary>
		public override  int GetHashCode() {
			int hash = 0;
			hash ^= this.DocumentID.GetHashCode();
			hash ^= this.EvenType.GetHashCode();
			hash ^= this.EventDate.GetHashCode();
			hash ^= ((this.Filter == null) ? (0) : (this.Filter.GetHashCode()));
			hash ^= this.Savings.GetHashCode();
			hash ^= this.MovedFlag.GetHashCode();
			hash ^= ((this.WatchdocObjectID == null) ? (0) : (this.WatchdocObjectID.GetHashCode()));
			hash ^= ((this.Origin == null) ? (0) : (this.Origin.GetHashCode()));
			hash ^= this.Field.GetHashCode();
			hash ^= this.Value.GetHashCode();
			hash ^= this.Previous.GetHashCode();
			hash ^= this.Flag.GetHashCode();
			hash ^= this.Amount.GetHashCode();
			hash ^= ((this.Text == null) ? (0) : (this.Text.GetHashCode()));
			hash ^= ((this.Extra == null) ? (0) : (this.Extra.GetHashCode()));
			return hash;
		}

		protected override  bool CheckNotNullConstraints(out int fieldIndex) {
			if (this.EventDate == System.DateTime.MinValue) {
				fieldIndex = 2;
				return false;
			}
			fieldIndex = -1;
			return true;
		}

		/// <summary>Compare deux entités DocumentsEvents pour vérifier si elles sont identiques</summary>
		/// <param name="other">Autre entité à comparer avec celle-ci</param>
		/// <returns>True if the content of the two entities are identical</returns>
		public bool Equals(DocumentsEvents54Entity other) {
			if (((object)(other)) == ((object)(this))) {
				return true;
			}
			if (((object)(other)) == ((object)(null))) {
				return false;
			}
			if (this.DocumentID != other.DocumentID) {
				return false;
			}
			if (this.EvenType != other.EvenType) {
				return false;
			}
			if (this.EventDate != other.EventDate) {
				return false;
			}
			if (this.Filter != other.Filter) {
				return false;
			}
			if (this.Savings != other.Savings) {
				return false;
			}
			if (this.MovedFlag != other.MovedFlag) {
				return false;
			}
			if (this.WatchdocObjectID != other.WatchdocObjectID) {
				return false;
			}
			if (this.Origin != other.Origin) {
				return false;
			}
			if (this.Field != other.Field) {
				return false;
			}
			if (this.Value != other.Value) {
				return false;
			}
			if (this.Previous != other.Previous) {
				return false;
			}
			if (this.Flag != other.Flag) {
				return false;
			}
			if (this.Amount != other.Amount) {
				return false;
			}
			if (this.Text != other.Text) {
				return false;
			}
			if (this.Extra != other.Extra) {
				return false;
			}
			return true;
		}

		/// <summary>Compare cette instance avec une autre</summary>
		/// <param name="info">Autre entité avec laquelle on compare</param>
		/// <returns>True si les deux entitiés sont identiques, false si l'une contient des valeurs différentes</returns>
		public override  bool Equals(Renvolia.Data.Entities.IEntityInfo info) {
			if (((object)(this)) == ((object)(info))) {
				return true;
			}
			DocumentsEvents54Entity t = (info as DocumentsEvents54Entity);
			if (((object)(t)) == ((object)(null))) {
				return false;
			}
			return this.Equals(t);
		}

		/// <summary>Compare cette instance avec une autre</summary>
		/// <param name="obj">Autre entité avec laquelle on compare</param>
		/// <returns>True si les deux entitiés sont identiques, false si l'une contient des valeurs différentes</returns>
		public override  bool Equals(object obj) {
			if (((object)(this)) == ((object)(obj))) {
				return true;
			}
			DocumentsEvents54Entity t = (obj as DocumentsEvents54Entity);
			if (((object)(t)) == ((object)(null))) {
				return false;
			}
			return this.Equals(t);
		}

		/// <summary>Compare deux instances</summary>
		/// <param name="a">Instance à gauche du test</param>
		/// <param name="b">Instance à droite du test</param>
		/// <returns>True si les deux entitiés sont identiques, false si l'une contient des valeurs différentes</returns>
		public static bool operator ==(DocumentsEvents54Entity a, DocumentsEvents54Entity b) {
			if (((object)(a)) != ((object)(null))) {
				return a.Equals(b);
			}
			return ((object)(b)) == ((object)(null));
		}

		/// <summary>Compare deux instances</summary>
		/// <param name="a">Instance à gauche du test</param>
		/// <param name="b">Instance à droite du test</param>
		/// <returns>True si les deux entitiés sont différentes, false si elles sont identiques</returns>
		public static bool operator !=(DocumentsEvents54Entity a, DocumentsEvents54Entity b) {
			if (((object)(a)) != ((object)(null))) {
				return !(a.Equals(b));
			}
			return ((object)(b)) != ((object)(null));
		}

		void Renvolia.Data.Entities.IBinarySerializable.SerializeToBinary(Renvolia.Data.Entities.BinarySerializationWriter writer, Renvolia.Data.Entities.BinarySerializationMode mode) {
			Renvolia.Diagnostics.Contracts.Contract.NotNull(writer, "writer");
			if (mode == Renvolia.Data.Entities.BinarySerializationMode.Compact) {
				this.SerializeToCompactBinary(writer);
				return;
			}
			this.SerializeToFullBinary(writer);
		}

		void Renvolia.Data.Entities.IBinarySerializable.DeserializeFromBinary(Renvolia.Data.Entities.BinarySerializationReader reader) {
			Renvolia.Diagnostics.Contracts.Contract.NotNull(reader, "reader");
			Renvolia.Data.Entities.BinarySerializationMode mode = reader.OpenEntity("DocumentsEvents", 15);
			if (mode == Renvolia.Data.Entities.BinarySerializationMode.Compact) {
				this.DeserializeFromCompactBinary(reader);
				return;
			}
			this.DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(Renvolia.Data.Entities.BinarySerializationWriter writer) {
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

		private void DeserializeFromCompactBinary(Renvolia.Data.Entities.BinarySerializationReader reader) {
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

		private void SerializeToFullBinary(Renvolia.Data.Entities.BinarySerializationWriter writer) {
			writer.BeginEntity("DocumentsEvents", 15);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[0].Name, this.DocumentID);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[1].Name, this.EvenType);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[2].Name, this.EventDate);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[3].Name, this.Filter);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[4].Name, this.Savings);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[5].Name, this.MovedFlag);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[6].Name, this.WatchdocObjectID);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[7].Name, this.Origin);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[8].Name, this.Field);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[9].Name, this.Value);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[10].Name, this.Previous);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[11].Name, this.Flag);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[12].Name, this.Amount);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[13].Name, this.Text);
			writer.WriteField(Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.AttributesDefinition[14].Name, this.Extra);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(Renvolia.Data.Entities.BinarySerializationReader reader) {
			for (int loop = 0; (loop < 15); loop++) {
				string name = reader.ReadNextFieldName();
				if (name == null) {
					return;
				}
				Renvolia.Data.Entities.IEntityAttributeDefinition attr = Renvolia.Watchdoc.Statistics.Entities.V54.DocumentsEvents54Type.Instance[name];
				if (attr == null) {
					throw new System.InvalidOperationException("Unknown field \'" + name + "\'");
				}
				switch (attr.Index) {
					case 0: {
						this.DocumentID = reader.ReadFieldLong();
						continue;
					}
					case 1: {
						this.EvenType = reader.ReadFieldInt();
						continue;
					}
					case 2: {
						this.EventDate = reader.ReadFieldDateTime();
						continue;
					}
					case 3: {
						this.Filter = reader.ReadFieldString();
						continue;
					}
					case 4: {
						this.Savings = reader.ReadFieldFloatNullable();
						continue;
					}
					case 5: {
						this.MovedFlag = reader.ReadFieldIntNullable();
						continue;
					}
					case 6: {
						this.WatchdocObjectID = reader.ReadFieldString();
						continue;
					}
					case 7: {
						this.Origin = reader.ReadFieldString();
						continue;
					}
					case 8: {
						this.Field = reader.ReadFieldIntNullable();
						continue;
					}
					case 9: {
						this.Value = reader.ReadFieldIntNullable();
						continue;
					}
					case 10: {
						this.Previous = reader.ReadFieldIntNullable();
						continue;
					}
					case 11: {
						this.Flag = reader.ReadFieldIntNullable();
						continue;
					}
					case 12: {
						this.Amount = reader.ReadFieldFloatNullable();
						continue;
					}
					case 13: {
						this.Text = reader.ReadFieldString();
						continue;
					}
					case 14: {
						this.Extra = reader.ReadFieldString();
						continue;
					}
				}
				throw new System.InvalidOperationException("Unknown field \'" + attr.Name + "\'");
			}
			reader.CloseEntity();
		}

		public override  string ToString() {
			string s = "DocumentsEvents:H#" + this.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
			return s;
		}

		public override  string GetTrackingId() {
			string s = ((((((((((((((this.DocumentID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + this.EvenType.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ":" + this.EventDate) + ":" + this.Filter) + ":" + (this.Savings.HasValue ? this.Savings.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)) + ":" + (this.MovedFlag.HasValue ? this.MovedFlag.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)) + ":" + this.WatchdocObjectID) + ":" + this.Origin) + ":" + (this.Field.HasValue ? this.Field.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)) + ":" + (this.Value.HasValue ? this.Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)) + ":" + (this.Previous.HasValue ? this.Previous.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)) + ":" + (this.Flag.HasValue ? this.Flag.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)) + ":" + (this.Amount.HasValue ? this.Amount.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)) + ":" + this.Text) + ":" + this.Extra);
			return s;
		}
	}
}
