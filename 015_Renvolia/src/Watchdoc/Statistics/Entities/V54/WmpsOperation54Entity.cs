using System;
using System.CodeDom.Compiler;
using System.Globalization;

using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	/// <summary>WmpsOperation(OperationId:GUID,StatusId:INT,StepId:INT,TypeId:INT,WmpsQueueId:GUID?,DriverId:INT?,ServerFqdn:String?,ServerId:String?,BeginDate:DATETIME,EndDate:DATETIME,User:String)</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer" , "6.1.0.0")]
	public sealed class WmpsOperation54Entity : TrackableEntityInfo, IEquatable<WmpsOperation54Entity>, IBinarySerializable
	{
		/// <summary>OperationId</summary>
		public Guid OperationId;

		/// <summary>StatusId</summary>
		public int StatusId;

		/// <summary>StepId</summary>
		public int StepId;

		/// <summary>TypeId</summary>
		public int TypeId;

		/// <summary>WmpsQueueId</summary>
		public Guid? WmpsQueueId;

		/// <summary>DriverId</summary>
		public int? DriverId;

		/// <summary>ServerFqdn</summary>
		public string ServerFqdn;

		/// <summary>ServerId</summary>
		public string ServerId;

		/// <summary>BeginDate</summary>
		public DateTime BeginDate;

		/// <summary>EndDate</summary>
		public DateTime EndDate;

		/// <summary>User</summary>
		public string User;

		/// <summary>Constructeur par défaut (pour la déserialisation)</summary>
		public WmpsOperation54Entity() {}

		/// <summary>Constructeur par copie</summary>
		/// <param name="source">Source</param>
		public WmpsOperation54Entity(WmpsOperation54Entity source)
		{
			Contract.NotNull(source, nameof(source));
			OperationId = source.OperationId;
			StatusId = source.StatusId;
			StepId = source.StepId;
			TypeId = source.TypeId;
			WmpsQueueId = source.WmpsQueueId;
			DriverId = source.DriverId;
			ServerFqdn = source.ServerFqdn;
			ServerId = source.ServerId;
			BeginDate = source.BeginDate;
			EndDate = source.EndDate;
			User = source.User;
		}

		/// <summary>Retourne le type de l'entité depuis son interface</summary>
		/// <returns>Une instance de <see cref="IEntityType"/>.</returns>
		public override IEntityType GetEntityType()
		{
			return WmpsOperation54Type.Instance;
		}
		/// <summary>Retourne le type de l'entité typé</summary>
		[System.Xml.Serialization.XmlIgnore]
		public WmpsOperation54Type EntityType { get { return WmpsOperation54Type.Instance; } }

		/// <summary>Retourne le nom de l'entité</summary>
		/// <returns>Le nom de l'entité</returns>
		public override string GetEntityName() { return "WmpsOperation"; }

		/// <summary>Retourne le nombre de champs</summary>
		/// <returns>Le nombre de champs</returns>
		public override int GetFieldsCount() { return 11; }

		/// <summary>Retourne le nom du champ à la position spécifiée</summary>
		/// <param name="index">index</param>
		/// <returns>Le nom du champ</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si index est hors limite</exception>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 11 fields in entity WmpsOperation");
			return WmpsOperation54Type.AttributesDefinition[index].Name;
		}

		/// <summary>Retourne le CLR type d'un champ</summary>
		/// <param name="index">index</param>
		/// <returns>Le CLR type du champ</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si index est hors limite</exception>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 11 fields in entity WmpsOperation");
			return WmpsOperation54Type.AttributesDefinition[index].Type;
		}

		/// <summary>Retourne la valeur d'un champ donnée par son nom</summary>
		/// <param name="field">Nom du champ</param>
		/// <returns>Valeur de ce champ</returns>
		public override object GetField(string field)
		{
			return GetField(WmpsOperation54Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Retourne la valeur d'un champ donnée par son index</summary>
		/// <param name="index">Index du champ</param>
		/// <returns>Valeur de ce champ</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si index est hors limite</exception>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 11 fields in entity WmpsOperation");
			switch(index)
			{
				case 0: { return this.OperationId ; }
				case 1: { return this.StatusId ; }
				case 2: { return this.StepId ; }
				case 3: { return this.TypeId ; }
				case 4: { return this.WmpsQueueId ; }
				case 5: { return this.DriverId ; }
				case 6: { return this.ServerFqdn ; }
				case 7: { return this.ServerId ; }
				case 8: { return this.BeginDate ; }
				case 9: { return this.EndDate ; }
				case 10: { return this.User ; }
			}
			throw new System.InvalidOperationException("Internal error for WmpsOperation54Entity.GetField(" + index + ")");
		}

		/// <summary>Retourne la valeur d'un champ en tant que chaine de caractères</summary>
		/// <param name="index">Index du champ</param>
		/// <returns>Valeur de ce champ, représentée sous la forme d'une chaine de caractère</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si index est hors limite</exception>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 11 fields in entity WmpsOperation");
			switch(index)
			{
				case 0: { return XmlEntitySerializer.ToString(this.OperationId) ; }
				case 1: { return XmlEntitySerializer.ToString(this.StatusId) ; }
				case 2: { return XmlEntitySerializer.ToString(this.StepId) ; }
				case 3: { return XmlEntitySerializer.ToString(this.TypeId) ; }
				case 4: { return XmlEntitySerializer.ToString(this.WmpsQueueId) ; }
				case 5: { return XmlEntitySerializer.ToString(this.DriverId) ; }
				case 6: { return this.ServerFqdn ; }
				case 7: { return this.ServerId ; }
				case 8: { return XmlEntitySerializer.ToString(this.BeginDate) ; }
				case 9: { return XmlEntitySerializer.ToString(this.EndDate) ; }
				case 10: { return this.User ; }
			}
			throw new System.InvalidOperationException("Internal error for WmpsOperation54Entity.GetField(" + index + ")");
		}

		/// <summary>Change la valeur d'un champ donné par son nom</summary>
		/// <param name="field">Nom du champ</param>
		/// <param name="value">Nouvelle valeur du champ</param>
		public override void SetField(string field, object value)
		{
			SetField(WmpsOperation54Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Change la valeur d'un champ donné par son index</summary>
		/// <param name="index">Index du champ</param>
		/// <param name="value">Nouvelle valeur du champ</param>
		/// <exception cref="System.ArgumentOutOfRangeException">Si index est hors limite</exception>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 11 fields in entity WmpsOperation");
			switch(index)
			{
				case 0: { this.OperationId = value == null ? Guid.Empty : (Guid)value; break; }
				case 1: { this.StatusId = value == null ? 0 : (int)value; break; }
				case 2: { this.StepId = value == null ? 0 : (int)value; break; }
				case 3: { this.TypeId = value == null ? 0 : (int)value; break; }
				case 4: { this.WmpsQueueId = (Guid?)value; break; }
				case 5: { this.DriverId = (int?)value; break; }
				case 6: { this.ServerFqdn = (string)value; break; }
				case 7: { this.ServerId = (string)value; break; }
				case 8: { this.BeginDate = value == null ? DateTime.MinValue : (DateTime)value; break; }
				case 9: { this.EndDate = value == null ? DateTime.MinValue : (DateTime)value; break; }
				case 10: { this.User = (string)value; break; }
				default:
					throw new System.InvalidOperationException("Internal error for WmpsOperation54Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Modifie la valeur d'un champ depuis un chaine de caractère</summary>
		/// <param name="index">Index du champ</param>
		/// <param name="value">Valeur du champ, sous forme d'une chaine de caractère</param>
		/// <exception cref="System.ArgumentOutOfRangeException">Si index est hors limite</exception>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException(nameof(index), index, "There is only 11 fields in entity WmpsOperation");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch(index)
			{
				case 0: { this.OperationId = XmlEntitySerializer.ToGuid(value); break; }
				case 1: { this.StatusId = XmlEntitySerializer.ToInt(value); break; }
				case 2: { this.StepId = XmlEntitySerializer.ToInt(value); break; }
				case 3: { this.TypeId = XmlEntitySerializer.ToInt(value); break; }
				case 4: { this.WmpsQueueId = XmlEntitySerializer.ToGuidNullable(value); break; }
				case 5: { this.DriverId = XmlEntitySerializer.ToIntNullable(value); break; }
				case 6: { this.ServerFqdn = value; break; }
				case 7: { this.ServerId = value; break; }
				case 8: { this.BeginDate = XmlEntitySerializer.ToDateTime(value); break; }
				case 9: { this.EndDate = XmlEntitySerializer.ToDateTime(value); break; }
				case 10: { this.User = value; break; }
				default:
					throw new System.InvalidOperationException("Internal error for WmpsOperation54Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>Retourne une copie de cette entité</summary>
		/// <returns>Copie de cette entité</returns>
		public override IEntityInfo Copy()
		{
			return new WmpsOperation54Entity(this);
		}

		/// <summary>Retourne une copie de cette entité</summary>
		/// <returns>Copie de cette entité</returns>
		public WmpsOperation54Entity Duplicate()
		{
			return new WmpsOperation54Entity(this);
		}

		/// <summary>Compare cette instance avec un autre objets similaire</summary>
		/// <param name="info">Objets avec lequel on compare</param>
		/// <returns>True si les 2 objets sont identiques (par valeur)</returns>
		public override bool IsSame(IEntityInfo info)
		{
			return Equals(info);
		}

		/// <summary>Calcule le Hash Code de cette instance</summary>
		/// <returns>Hash sur 32 bits de cet objet</returns>
		public override int GetHashCode()
		{
			int hash = 0;
			hash ^= this.OperationId.GetHashCode();
			hash ^= this.StatusId.GetHashCode();
			hash ^= this.StepId.GetHashCode();
			hash ^= this.TypeId.GetHashCode();
			hash ^= this.WmpsQueueId.GetHashCode();
			hash ^= this.DriverId.GetHashCode();
			hash ^= this.ServerFqdn == null ? 0 : this.ServerFqdn.GetHashCode();
			hash ^= this.ServerId == null ? 0 : this.ServerId.GetHashCode();
			hash ^= this.BeginDate.GetHashCode();
			hash ^= this.EndDate.GetHashCode();
			hash ^= this.User == null ? 0 : this.User.GetHashCode();
			return hash;
		}

		/// <summary>Force le check des contraintes sur les valeurs des champs [NotEmpty], [NotNull] pour les string, et différent de la valeur par défaut pour les int, date, etc...</summary>
		/// <param name="fieldIndex">Si le résultat est false, contient l'index du champ pour lequel la valeur n'est pas valide, sinon -1.</param>
		/// <returns>True si toutes les contraintes sont respectées, false si une d'elles est au moins violée. Dans ce cas, <paramref name="fieldIndex"/> indique le premier champ qui viole ces contraintes</returns>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if ((this.OperationId == Guid.Empty)) { fieldIndex = 0;return false; }
			if ((this.BeginDate == DateTime.MinValue)) { fieldIndex = 8;return false; }
			if ((this.EndDate == DateTime.MinValue)) { fieldIndex = 9;return false; }
			if ((this.User == null)) { fieldIndex = 10;return false; }
			fieldIndex = -1;return true;
		}

		/// <summary>Compare cette instance avec un autre objets similaire</summary>
		/// <param name="other">Autre objets avec lequel comparé</param>
		/// <returns>True si les 2 objets sont identiques (par valeur)</returns>
		public bool Equals(WmpsOperation54Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			if ((object)other == null) return false;
			return (this.OperationId == other.OperationId)
				&& (this.StatusId == other.StatusId)
				&& (this.StepId == other.StepId)
				&& (this.TypeId == other.TypeId)
				&& this.WmpsQueueId == other.WmpsQueueId
				&& this.DriverId == other.DriverId
				&& (this.ServerFqdn == other.ServerFqdn)
				&& (this.ServerId == other.ServerId)
				&& (this.BeginDate == other.BeginDate)
				&& (this.EndDate == other.EndDate)
				&& (this.User == other.User);
		}

		/// <summary>Compare cette instance avec un autre objets similaire</summary>
		/// <param name="info">Objets avec lequel on compare</param>
		/// <returns>True si les 2 objets sont identiques (par valeur)</returns>
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var other = info as WmpsOperation54Entity;
			return (object)other != null && Equals(other);
		}

		/// <summary>Compare cette instance avec un autre objets similaire</summary>
		/// <param name="obj">Objets avec lequel on compare (typiquement un <see cref="WmpsOperation54Entity"/>)</param>
		/// <returns>True si c'est le même type d'entité avec la même valeur</returns>
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, this)) return true;
			var other = obj as WmpsOperation54Entity;
			return (object)other != null && Equals(other);
		}

		/// <summary>Compare deux instances de cette entité</summary>
		/// <param name="a">Premier objets à comparer</param>
		/// <param name="b">Deuxième objets à comparer</param>
		/// <returns>True si les deux instances sont identiques</returns>
		public static bool operator ==(WmpsOperation54Entity a, WmpsOperation54Entity b)
		{
			return (object)a == null ? (object)b == null : a.Equals(b);
		}

		/// <summary>Compare deux instances de cette entité</summary>
		/// <param name="a">Premier objets à comparer</param>
		/// <param name="b">Deuxième objets à comparer</param>
		/// <returns>True si les deux instances sont différentes</returns>
		public static bool operator !=(WmpsOperation54Entity a, WmpsOperation54Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}

		/// <summary>Sérialise cette instance</summary>
		/// <param name="writer">Writer que l'instance utilise pour se sérialiser</param>
		/// <param name="mode">Mode de sérialisation</param>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));
			if (mode == BinarySerializationMode.Compact)
			{
				SerializeToCompactBinary(writer);
				return;
			}
			SerializeToFullBinary(writer);
		}

		/// <summary>Met à jour cette instance depuis un stream binaire</summary>
		/// <param name="reader">Reader que l'instance utilise pour se déserialiser</param>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			var mode = reader.OpenEntity("WmpsOperation", 11);
			if (mode == BinarySerializationMode.Compact)
			{
				DeserializeFromCompactBinary(reader);
				return;
			}
			DeserializeFromFullBinary(reader);
		}

		/// <summary>Sérialise l'instance vers un stream en mode Compact</summary>
		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(11);
			writer.Write(OperationId);
			writer.Write(StatusId);
			writer.Write(StepId);
			writer.Write(TypeId);
			writer.Write(WmpsQueueId);
			writer.Write(DriverId);
			writer.Write(ServerFqdn);
			writer.Write(ServerId);
			writer.Write(BeginDate);
			writer.Write(EndDate);
			writer.Write(User);
			writer.EndEntity();
		}

		/// <summary>Met à jour cette instance depuis un stream binaire au format Compact</summary>
		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			OperationId = reader.ReadFieldGuid();
			StatusId = reader.ReadFieldInt();
			StepId = reader.ReadFieldInt();
			TypeId = reader.ReadFieldInt();
			WmpsQueueId = reader.ReadFieldGuidNullable();
			DriverId = reader.ReadFieldIntNullable();
			ServerFqdn = reader.ReadFieldString();
			ServerId = reader.ReadFieldString();
			BeginDate = reader.ReadFieldDateTime();
			EndDate = reader.ReadFieldDateTime();
			User = reader.ReadFieldString();
			reader.CloseEntity();
		}

		/// <summary>Sérialise l'instance vers un stream en mode Full</summary>
		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("WmpsOperation", 11);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[0].Name, OperationId);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[1].Name, StatusId);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[2].Name, StepId);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[3].Name, TypeId);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[4].Name, WmpsQueueId);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[5].Name, DriverId);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[6].Name, ServerFqdn);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[7].Name, ServerId);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[8].Name, BeginDate);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[9].Name, EndDate);
			writer.WriteField(WmpsOperation54Type.AttributesDefinition[10].Name, User);
			writer.EndEntity();
		}

		/// <summary>Met à jour cette instance depuis un stream binaire au format Full</summary>
		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			for (int i = 0; i < 11; i++) {
				string name = reader.ReadNextFieldName();
				if (name == null) return;
				var att = WmpsOperation54Type.Instance[name];
				if (att == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch(att.Index)
				{
					case 0:
					{
						OperationId = reader.ReadFieldGuid();
						break;
					}
					case 1:
					{
						StatusId = reader.ReadFieldInt();
						break;
					}
					case 2:
					{
						StepId = reader.ReadFieldInt();
						break;
					}
					case 3:
					{
						TypeId = reader.ReadFieldInt();
						break;
					}
					case 4:
					{
						WmpsQueueId = reader.ReadFieldGuidNullable();
						break;
					}
					case 5:
					{
						DriverId = reader.ReadFieldIntNullable();
						break;
					}
					case 6:
					{
						ServerFqdn = reader.ReadFieldString();
						break;
					}
					case 7:
					{
						ServerId = reader.ReadFieldString();
						break;
					}
					case 8:
					{
						BeginDate = reader.ReadFieldDateTime();
						break;
					}
					case 9:
					{
						EndDate = reader.ReadFieldDateTime();
						break;
					}
					case 10:
					{
						User = reader.ReadFieldString();
						break;
					}
					default:
						throw new InvalidOperationException("Unknown field '" + att.Name + "'");
				}
			}
			reader.CloseEntity();
		}

		/// <summary>Retourne une chaîne de caractères contenant le nom du type d'entité et son hash code</summary>
		/// <returns>Chaîne de caractères de la forme "EntityType:H#HashCode"</returns>
		public override string ToString()
		{
			return "WmpsOperation:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Retourne un string uniquement utilisé pour distinguer 2 entités du même type (typiquement, pour tracker les instances).</summary>
		/// <remarks>Ce string contient la valeur de chaque champ et ne doit pas être utilisé dans un affichage utilisateur !</remarks>
		/// <returns>Id simple "Valeur:Valeur:..."</returns>
		public override string GetTrackingId()
		{
			return this.OperationId.ToString() + ":" + this.StatusId.ToString(CultureInfo.InvariantCulture) + ":" + this.StepId.ToString(CultureInfo.InvariantCulture) + ":" + this.TypeId.ToString(CultureInfo.InvariantCulture) + ":" + this.WmpsQueueId.ToString() + ":" + (this.DriverId == null ? string.Empty : this.DriverId.Value.ToString(CultureInfo.InvariantCulture)) + ":" + this.ServerFqdn + ":" + this.ServerId + ":" + this.BeginDate.ToString() + ":" + this.EndDate.ToString() + ":" + this.User;
		}
	}
}
