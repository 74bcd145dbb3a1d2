using System;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using System.Globalization;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
    ///<summary>Table: WmpsOperation</summary>
    [GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    [Serializable]
	public sealed partial class WmpsOperation60Entity : TrackableEntityInfo, IEquatable<WmpsOperation60Entity>, IBinarySerializable
    {
		///<summary>Identifiant de l'opération</summary>
		public Guid OperationId;

		///<summary>Status de l'opération</summary>
		public Int32 StatusId;

		///<summary>Step de l'opération</summary>
		public Int32 StepId;

		///<summary>Type de l'opération</summary>
		public Int32 TypeId;

		///<summary>Identifiant de la file associée a l'opération</summary>
		public Guid? WmpsQueueId;

		///<summary>Identifiant du Driver associé a l'opération</summary>
		public Int32? DriverId;

		///<summary>Machine sur laquelle est enregistrée l'opération</summary>
		public String ServerFqdn;

		///<summary>Fqdn de la machine sur laquelle est enregistrée l'opération</summary>
		public String ServerId;

		///<summary>Date de demarrage de l'opération</summary>
		public DateTime BeginDate;

		///<summary>Date de fin de l'opération</summary>
		public DateTime EndDate;

		///<summary>Utilisateur associé</summary>
		public String User;

		///<summary>Create a new instance of 'WmpsOperation' entity</summary>
        public WmpsOperation60Entity()
        {
        }

		///<summary>Copy constructor for 'WmpsOperation' entity</summary>
		/// <param name="source">Other instance to copy</param>
        public WmpsOperation60Entity(WmpsOperation60Entity source)
        {
			Contract.NotNull(source, "source");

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

        public override IEntityType GetEntityType()
        {
			return WmpsOperation60Type.Instance;
        }

        [XmlIgnore]
        public new WmpsOperation60Type EntityType { get { return WmpsOperation60Type.Instance; } }

        public override string GetEntityName()
        {
            return "WmpsOperation";
        }

        public override int GetFieldsCount()
        {
            return 11;
        }

        public override string GetFieldName(int index)
        {
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException("index", index, "There is only 11 fields in entity WmpsOperation");
			return WmpsOperation60Type.AttributesDefinition[index].Name;
        }

        public override Type GetFieldType(int index)
        {
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException("index", index, "There is only 11 fields in entity WmpsOperation");
			return WmpsOperation60Type.AttributesDefinition[index].Type;
        }

		public override object GetField(string field)
        {
			return GetField(WmpsOperation60Type.Instance.GetAttributeIndex(field));
        }

        public override object GetField(int index)
        {
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException("index", index, "There is only 11 fields in entity WmpsOperation");

			switch(index) {
				case 0: return OperationId;
				case 1: return StatusId;
				case 2: return StepId;
				case 3: return TypeId;
				case 4: return WmpsQueueId;
				case 5: return DriverId;
				case 6: return ServerFqdn;
				case 7: return ServerId;
				case 8: return BeginDate;
				case 9: return EndDate;
				case 10: return User;
				default: break;
			}

			throw new InvalidOperationException("Internal error for WmpsOperation60Entity.GetField(" + index + ")");
		}

        public override string GetFieldAsString(int index)
        {
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException("index", index, "There is only 11 fields in entity WmpsOperation");

			switch(index) {
				case 0: return XmlEntitySerializer.ToString(OperationId);
				case 1: return XmlEntitySerializer.ToString(StatusId);
				case 2: return XmlEntitySerializer.ToString(StepId);
				case 3: return XmlEntitySerializer.ToString(TypeId);
				case 4: return XmlEntitySerializer.ToString(WmpsQueueId);
				case 5: return XmlEntitySerializer.ToString(DriverId);
				case 6: return ServerFqdn;
				case 7: return ServerId;
				case 8: return XmlEntitySerializer.ToString(BeginDate);
				case 9: return XmlEntitySerializer.ToString(EndDate);
				case 10: return User;
				default: break;
			}

			throw new InvalidOperationException("Internal error for WmpsOperation60Entity.GetField(" + index + ")");
        }

		public override void SetField(string field, Object value)
        {
			SetField(WmpsOperation60Type.Instance.GetAttributeIndex(field), value);
        }

        public override void SetField(int index, object value)
        {
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException("index", index, "There is only 11 fields in entity WmpsOperation");
			
			switch(index) {
				case 0: OperationId = value == null ? Guid.Empty : (Guid)value; break;
				case 1: StatusId = value == null ? 0 : (Int32)value; break;
				case 2: StepId = value == null ? 0 : (Int32)value; break;
				case 3: TypeId = value == null ? 0 : (Int32)value; break;
				case 4: WmpsQueueId = (Guid?)value; break;
				case 5: DriverId = (Int32?)value; break;
				case 6: ServerFqdn = (String)value; break;
				case 7: ServerId = (String)value; break;
				case 8: BeginDate = value == null ? DateTime.MinValue : (DateTime)value; break;
				case 9: EndDate = value == null ? DateTime.MinValue : (DateTime)value; break;
				case 10: User = (String)value; break;
				default: throw new InvalidOperationException("Internal error for WmpsOperation60Entity.GetField(" + index + ")");
			}
		}

	    public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 11) throw new ArgumentOutOfRangeException("index", index, "There is only 11 fields in entity WmpsOperation");

			if (value == null)
			{
				SetField(index, null);
				return;
			}

			switch(index) {
				case 0: OperationId = XmlEntitySerializer.ToGuid(value); break;
				case 1: StatusId = XmlEntitySerializer.ToInt(value); break;
				case 2: StepId = XmlEntitySerializer.ToInt(value); break;
				case 3: TypeId = XmlEntitySerializer.ToInt(value); break;
				case 4: WmpsQueueId = XmlEntitySerializer.ToGuidNullable(value); break;
				case 5: DriverId = XmlEntitySerializer.ToIntNullable(value); break;
				case 6: ServerFqdn = value; break;
				case 7: ServerId = value; break;
				case 8: BeginDate = XmlEntitySerializer.ToDateTime(value); break;
				case 9: EndDate = XmlEntitySerializer.ToDateTime(value); break;
				case 10: User = value; break;
				default: throw new InvalidOperationException("Internal error for WmpsOperation60Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>Create a dynamic copy of this entity</summary>
		/// <returns>Copy of the entity, encapsulate inside an untyped wrapper</returns>
		public override IEntityInfo Copy()
		{
			return new WmpsOperation60Entity(this);
		}

		/// <summary>Create a deep copy of this entity, cast as the proper entity type</summary>
		/// <returns>Copy of the entity</returns>
		public WmpsOperation60Entity Duplicate()
		{
			return new WmpsOperation60Entity(this);
		}

		/// <summary>Compare this object with another instance</summary>
		/// <param name="info">Other instance to compare with</param>
		/// <returns>True if both instances have the same values on all corresponding fields</returns>
		public override bool IsSame(IEntityInfo info)
		{
			return Equals(info);
		}

        public override int GetHashCode()
        {
           int hash = 0;

			hash ^= OperationId.GetHashCode();
			hash ^= StatusId.GetHashCode();
			hash ^= StepId.GetHashCode();
			hash ^= TypeId.GetHashCode();
			hash ^= WmpsQueueId.GetHashCode();
			hash ^= DriverId.GetHashCode();
			hash ^= ServerFqdn == null ? 0 : ServerFqdn.GetHashCode();
			hash ^= ServerId == null ? 0 : ServerId.GetHashCode();
			hash ^= BeginDate.GetHashCode();
			hash ^= EndDate.GetHashCode();
			hash ^= User == null ? 0 : User.GetHashCode();

			return hash;
        }

        /// <summary>Validate 'NOT NULL' constraints on all correpsonding fields</summary>
        /// <param name="fieldIndex"></param>
        /// <returns>True if all non-null fields actually have a value, otherwise false.</returns>
        /// <remarks>Numercic and DateTime fields are always assumed to be non-null. Guid fields assumed non-null if value Different from Guid.Empty. Strings assumed non-null is unless null.</remarks>
        protected override bool CheckNotNullConstraints(out int fieldIndex)
        {
			if (OperationId == Guid.Empty) { fieldIndex = 0; return false; }
			if (BeginDate == DateTime.MinValue) { fieldIndex = 8; return false; }
			if (EndDate == DateTime.MinValue) { fieldIndex = 9; return false; }
			if (User == null) { fieldIndex = 10; return false; }
			fieldIndex = -1;
			return true;
        }

        /// <summary>Compare this instance with another typed entity</summary>
        /// <param name="other">Other instance to compare with</param>
        /// <returns>True if both instances hold the same values</returns>
        public bool Equals(WmpsOperation60Entity other)
        {
			if (object.ReferenceEquals(other, this)) return true;
			if (object.ReferenceEquals(other, null)) return false;
			if (OperationId != other.OperationId) return false;
			if (StatusId != other.StatusId) return false;
			if (StepId != other.StepId) return false;
			if (TypeId != other.TypeId) return false;
			if (WmpsQueueId != other.WmpsQueueId) return false;
			if (DriverId != other.DriverId) return false;
			if (ServerFqdn != other.ServerFqdn) return false;
			if (ServerId != other.ServerId) return false;
			if (BeginDate != other.BeginDate) return false;
			if (EndDate != other.EndDate) return false;
			if (User != other.User) return false;

			return true;
        }

        /// <summary>Compare this instance with another entity</summary>
        /// <param name="info">Other instance (must be the same exact type)</param>
        /// <returns>True if both instances hold the same values</returns>
        public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;

			var item = info as WmpsOperation60Entity;
			if (object.ReferenceEquals(item, null)) return false;
			return Equals(item);
		}

        /// <summary>Compare this instance with another object</summary>
        /// <param name="obj">Other object (should be of the same exact type)</param>
        /// <returns>True if both instances hold the same values</returns>
        public override bool Equals(Object obj)
        {
			if (object.ReferenceEquals(obj, this)) return true;

			var item = obj as WmpsOperation60Entity;
			if (object.ReferenceEquals(item, null)) return false;
			return Equals(item);
		}

        /// <summary>Compare to typed entities for equality</summary>
        /// <param name="a">First instance to compare (can be null)</param>
        /// <param name="b">Second instance to compare (can be null)</param>
        /// <returns>True if both instances are null, or hold the same values</returns>
		public static bool operator ==(WmpsOperation60Entity a, WmpsOperation60Entity b)
		{
			if (object.ReferenceEquals(a, null)) return object.ReferenceEquals(b, null);

			return a.Equals(b);
		}

        /// <summary>Compare two typed entities for inequality</summary>
        /// <param name="a">First instance to compare (can be null)</param>
        /// <param name="b">Second instance to compare (can be null)</param>
        /// <returns>False if both instances are null, or hold the same values</returns>
		public static bool operator !=(WmpsOperation60Entity a, WmpsOperation60Entity b)
		{
			if (object.ReferenceEquals(a, null)) return !object.ReferenceEquals(b, null);

			return !a.Equals(b);
		}

		public override string ToString()
		{
			return "WmpsOperation:H#" + GetHashCode().ToString(CultureInfo.InvariantCulture);
		}

        public override string GetTrackingId()
        {
            return this.OperationId.ToString()
			 + ':' + this.StatusId.ToString(CultureInfo.InvariantCulture)
			 + ':' + this.StepId.ToString(CultureInfo.InvariantCulture)
			 + ':' + this.TypeId.ToString(CultureInfo.InvariantCulture)
			 + ':' + this.WmpsQueueId.ToString()
			 + ':' + (this.DriverId == null ? string.Empty : this.DriverId.Value.ToString(CultureInfo.InvariantCulture))
			 + ':' + this.ServerFqdn
			 + ':' + this.ServerId
			 + ':' + this.BeginDate.ToString()
			 + ':' + this.EndDate.ToString()
			 + ':' + this.User
			;
        }
	}
}
