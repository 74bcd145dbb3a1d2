namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.CodeDom.Compiler;
	using Renvolia.Data.Entities;

	#region Entity

	/// <summary>Entity BillingCodes</summary>
	[System.Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class BillingCodes54Entity : TrackableEntityInfo, IEquatable<global::Renvolia.Watchdoc.Statistics.Entities.V54.BillingCodes54Entity>, IBinarySerializable
	{

		#region Properties...

		public string Value;
		public string Label;
		public bool IsDeleted;
		public bool HasParentDeleted;
		public bool IsSelectable;
		public int Left;
		public int Right;
		public int Depth;
		public string Reserved1;
		public string Reserved2;
		public string Reserved3;
		public string Reserved4;
		public string Reserved5;
		public string LoginCreation;
		public System.DateTime DateCreation;
		public string LoginLastUpdate;
		public System.Nullable<System.DateTime> DateLastUpdate;
		public System.Nullable<int> MovedFlag;

		#endregion

		#region Constructors...

		/// <summary>Create a new empty BillingCodes entity instance</summary>
		public BillingCodes54Entity()
		{
		}

		/// <summary>Create a new BillingCodes instance by copying the fields of an existing instance</summary>
		/// <param name="source">Source instance used to copy the fields from</param>
		public BillingCodes54Entity(global::Renvolia.Watchdoc.Statistics.Entities.V54.BillingCodes54Entity source)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(source, "source");
			this.Value = source.Value;
			this.Label = source.Label;
			this.IsDeleted = source.IsDeleted;
			this.HasParentDeleted = source.HasParentDeleted;
			this.IsSelectable = source.IsSelectable;
			this.Left = source.Left;
			this.Right = source.Right;
			this.Depth = source.Depth;
			this.Reserved1 = source.Reserved1;
			this.Reserved2 = source.Reserved2;
			this.Reserved3 = source.Reserved3;
			this.Reserved4 = source.Reserved4;
			this.Reserved5 = source.Reserved5;
			this.LoginCreation = source.LoginCreation;
			this.DateCreation = source.DateCreation;
			this.LoginLastUpdate = source.LoginLastUpdate;
			this.DateLastUpdate = source.DateLastUpdate;
			this.MovedFlag = source.MovedFlag;
		}

		#endregion

		#region Public Methods...

		/// <summary>Return a description of the type of this entity</summary>
		/// <returns>IEntityType instance representing the BillingCodes entity type</returns>
		public override IEntityType GetEntityType()
		{
			return BillingCodes54Type.Instance;
		}

		/// <summary>Return a description of the type of this entity</summary>
		/// <returns>BillingCodes entity type</returns>
		[System.Xml.Serialization.XmlIgnore]
		public BillingCodes54Type EntityType
		{
			get { return BillingCodes54Type.Instance; }
		}

		/// <summary>Return the name of the entity</summary>
		public override string GetEntityName()
		{
			return "BillingCodes";
		}

		/// <summary>Return the number of fields of this entity</summary>
		public override int GetFieldsCount()
		{
			return 18;
		}

		/// <summary>Return the name of a specific field of this entity</summary>
		/// <param name="index">Index of the field</param>
		public override string GetFieldName(int index)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException("index", index, "There is only 18 fields in entity BillingCodes");
			return BillingCodes54Type.AttributesDefinition[index].Name;
		}

		/// <summary>Return the type of a specific field of this entity</summary>
		/// <param name="index">Index of the field</param>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException("index", index, "There is only 18 fields in entity BillingCodes");
			return BillingCodes54Type.AttributesDefinition[index].Type;
		}

		/// <summary>Return the value of a specific field of this entity</summary>
		/// <param name="field">The name of the field. This must be one of the <see cref="BillingCodes54Type.Columns">defined columns</see>.</param>
		/// <returns>Value of the corresponding field, or a non-null default value</returns>
		/// <exception cref="ArgumentException">If the <paramref name="field"/> parameter does not match the name of a column in this entity</exception>
		public override object GetField(string field)
		{
			return GetField(BillingCodes54Type.Instance.GetAttributeIndex(field));
		}

		/// <summary>Return the value of a specific field of this entity</summary>
		/// <param name="index">Index of the field</param>
		/// <returns>Value of the field at the specified index</returns>
		/// <exception cref="ArgumentOutOfRangeException">If the <paramref name="index"/> parameter is less than zero, or greater than the number of fields in the entity</exception>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException("index", index, "There is only 18 fields in entity BillingCodes");
			switch (index)
			{
				case 0:
				{
					return this.Value;
				}
				case 1:
				{
					return this.Label;
				}
				case 2:
				{
					return this.IsDeleted;
				}
				case 3:
				{
					return this.HasParentDeleted;
				}
				case 4:
				{
					return this.IsSelectable;
				}
				case 5:
				{
					return this.Left;
				}
				case 6:
				{
					return this.Right;
				}
				case 7:
				{
					return this.Depth;
				}
				case 8:
				{
					return this.Reserved1;
				}
				case 9:
				{
					return this.Reserved2;
				}
				case 10:
				{
					return this.Reserved3;
				}
				case 11:
				{
					return this.Reserved4;
				}
				case 12:
				{
					return this.Reserved5;
				}
				case 13:
				{
					return this.LoginCreation;
				}
				case 14:
				{
					return this.DateCreation;
				}
				case 15:
				{
					return this.LoginLastUpdate;
				}
				case 16:
				{
					return this.DateLastUpdate;
				}
				case 17:
				{
					return this.MovedFlag;
				}
				default:
				{
					throw new System.InvalidOperationException("Internal error for BillingCodes54Entity.GetField(" + index.ToString() + ")");
				}
			}
		}

		/// <summary>Return the string representation of a specific field of this entity</summary>
		/// <param name="index">Index of the field</param>
		/// <returns>String representation of the value of the field at the specified index</returns>
		/// <exception cref="ArgumentOutOfRangeException">If the <paramref name="index"/> parameter is less than zero, or greater than the number of fields in the entity</exception>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException("index", index, "There is only 18 fields in entity BillingCodes");
			switch (index)
			{
				case 0:
				{
					return this.Value;
				}
				case 1:
				{
					return this.Label;
				}
				case 2:
				{
					return XmlEntitySerializer.ToString(this.IsDeleted);
				}
				case 3:
				{
					return XmlEntitySerializer.ToString(this.HasParentDeleted);
				}
				case 4:
				{
					return XmlEntitySerializer.ToString(this.IsSelectable);
				}
				case 5:
				{
					return XmlEntitySerializer.ToString(this.Left);
				}
				case 6:
				{
					return XmlEntitySerializer.ToString(this.Right);
				}
				case 7:
				{
					return XmlEntitySerializer.ToString(this.Depth);
				}
				case 8:
				{
					return this.Reserved1;
				}
				case 9:
				{
					return this.Reserved2;
				}
				case 10:
				{
					return this.Reserved3;
				}
				case 11:
				{
					return this.Reserved4;
				}
				case 12:
				{
					return this.Reserved5;
				}
				case 13:
				{
					return this.LoginCreation;
				}
				case 14:
				{
					return XmlEntitySerializer.ToString(this.DateCreation);
				}
				case 15:
				{
					return this.LoginLastUpdate;
				}
				case 16:
				{
					return XmlEntitySerializer.ToString(this.DateLastUpdate);
				}
				case 17:
				{
					return XmlEntitySerializer.ToString(this.MovedFlag);
				}
				default:
				{
					throw new System.InvalidOperationException("Internal error for BillingCodes54Entity.GetField(" + index.ToString() + ")");
				}
			}
		}

		/// <summary>Change the value of a specific field of this entity</summary>
		/// <param name="field">Name of the field. This must be one of the <see cref="BillingCodes54Type.Columns">defined columns</see>.</param>
		/// <param name="value">New value of the field, or null</param>
		/// <exception cref="ArgumentException">If the <paramref name="field"/> parameter does not match the name of a column in this entity</exception>
		public override void SetField(string field, object value)
		{
			SetField(BillingCodes54Type.Instance.GetAttributeIndex(field), value);
		}

		/// <summary>Change the value of a specific field of this entity</summary>
		/// <param name="index">Index of the field</param>
		/// <param name="value">New value of the field, or null</param>
		/// <exception cref="ArgumentOutOfRangeException">If the <paramref name="index"/> parameter is less than zero, or greater than the number of fields in the entity</exception>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException("index", index, "There is only 18 fields in entity BillingCodes");
			switch (index)
			{
				case 0:
				{
					this.Value = (string) value;
					break;
				}
				case 1:
				{
					this.Label = (string) value;
					break;
				}
				case 2:
				{
					this.IsDeleted = value != null && (bool) value;
					break;
				}
				case 3:
				{
					this.HasParentDeleted = value != null && (bool) value;
					break;
				}
				case 4:
				{
					this.IsSelectable = value != null && (bool) value;
					break;
				}
				case 5:
				{
					this.Left = value == null ? 0 : (int) value;
					break;
				}
				case 6:
				{
					this.Right = value == null ? 0 : (int) value;
					break;
				}
				case 7:
				{
					this.Depth = value == null ? 0 : (int) value;
					break;
				}
				case 8:
				{
					this.Reserved1 = (string) value;
					break;
				}
				case 9:
				{
					this.Reserved2 = (string) value;
					break;
				}
				case 10:
				{
					this.Reserved3 = (string) value;
					break;
				}
				case 11:
				{
					this.Reserved4 = (string) value;
					break;
				}
				case 12:
				{
					this.Reserved5 = (string) value;
					break;
				}
				case 13:
				{
					this.LoginCreation = (string) value;
					break;
				}
				case 14:
				{
					this.DateCreation = value == null ? DateTime.MinValue : (System.DateTime) value;
					break;
				}
				case 15:
				{
					this.LoginLastUpdate = (string) value;
					break;
				}
				case 16:
				{
					this.DateLastUpdate = (System.Nullable<System.DateTime>) value;
					break;
				}
				case 17:
				{
					this.MovedFlag = (System.Nullable<int>) value;
					break;
				}
				default:
				{
					throw new System.InvalidOperationException("Internal error for BillingCodes54Entity.GetField(" + index.ToString() + ")");
				}
			}
		}

		/// <summary>Sets the value of a field from its string representation</summary>
		/// <param name="index">The index of the field to convert</param>
		/// <param name="value">The string that contains the new value.</param>
		/// <exception cref="ArgumentOutOfRangeException">If the <paramref name="index"/> parameter is less than zero, or greater than the number of fields in the entity</exception>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 18) throw new ArgumentOutOfRangeException("index", index, "There is only 18 fields in entity BillingCodes");
			if (value == null)
			{
				SetField(index, null);
				return;
			}
			switch (index)
			{
				case 0:
				{
					this.Value = value;
					break;
				}
				case 1:
				{
					this.Label = value;
					break;
				}
				case 2:
				{
					this.IsDeleted = XmlEntitySerializer.ToBool(value);
					break;
				}
				case 3:
				{
					this.HasParentDeleted = XmlEntitySerializer.ToBool(value);
					break;
				}
				case 4:
				{
					this.IsSelectable = XmlEntitySerializer.ToBool(value);
					break;
				}
				case 5:
				{
					this.Left = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 6:
				{
					this.Right = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 7:
				{
					this.Depth = XmlEntitySerializer.ToInt(value);
					break;
				}
				case 8:
				{
					this.Reserved1 = value;
					break;
				}
				case 9:
				{
					this.Reserved2 = value;
					break;
				}
				case 10:
				{
					this.Reserved3 = value;
					break;
				}
				case 11:
				{
					this.Reserved4 = value;
					break;
				}
				case 12:
				{
					this.Reserved5 = value;
					break;
				}
				case 13:
				{
					this.LoginCreation = value;
					break;
				}
				case 14:
				{
					this.DateCreation = XmlEntitySerializer.ToDateTime(value);
					break;
				}
				case 15:
				{
					this.LoginLastUpdate = value;
					break;
				}
				case 16:
				{
					this.DateLastUpdate = XmlEntitySerializer.ToDateTimeNullable(value);
					break;
				}
				case 17:
				{
					this.MovedFlag = XmlEntitySerializer.ToIntNullable(value);
					break;
				}
				default:
				{
					throw new System.InvalidOperationException("Internal error for BillingCodes54Entity.SetFieldFromString(" + index.ToString() + ")");
				}
			}
		}

		/// <summary>Create a copy of this entity</summary>
		/// <returns>Identical copy of this entity</returns>
		public override IEntityInfo Copy()
		{
			return new BillingCodes54Entity(this);
		}

		/// <summary>Create a copy of this entity</summary>
		/// <returns>Identical copy of this entity</returns>
		public BillingCodes54Entity Duplicate()
		{
			return new BillingCodes54Entity(this);
		}

		/// <summary>Check if two entities are the same entity (ie: same type and same primary key)</summary>
		/// <param name="info">Entity to compare</param>
		/// <returns>True if both entities have the same primary key; otherwise, false</returns>
		public override bool IsSame(IEntityInfo info)
		{
			if (info == null) return false;
			if (object.ReferenceEquals(this, info)) return true;
			var other = info as BillingCodes54Entity;
			if ((object)other == null) return false;
			return this.Value == other.Value;
		}

		/// <summary>Return a hashcode based on the identity of this entity</summary>
		/// <returns>A value that is dependant on the primary key of this entity</returns>
		public override int GetHashCode()
		{
			if (this.Value != null) return this.Value.GetHashCode(); 
			return 0;
		}

		/// <summary>Check the state of this entity and all its children, to see if they can be saved</summary>
		/// <param name="fieldIndex">On return, returns the index of the first field with a null value, if there is one</param>
		/// <returns>True is all fields with a NOT NULL constraint have a valid value, otherwise false</returns>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			if (string.IsNullOrEmpty(this.Value))
			{
				fieldIndex = 0;
				return false;
			}
			if (this.Label == null)
			{
				fieldIndex = 1;
				return false;
			}
			if (this.LoginCreation == null)
			{
				fieldIndex = 13;
				return false;
			}
			if (this.DateCreation == default(System.DateTime))
			{
				fieldIndex = 14;
				return false;
			}
			fieldIndex = -1;
			return true;
		}
		#endregion

		#region IEquatable<BillingCodes54Entity> Methods...

		/// <summary>Compare if two BillingCodes54Entity are equal</summary>
		/// <param name="other">BillingCodes entity instance to compare with</param>
		/// <returns>True is all fields are equal; otherwise false.</returns>
		public bool Equals(BillingCodes54Entity other)
		{
			if (object.ReferenceEquals(other, this)) return true;
			if ((object)other == null) return false;
			return
				this.Value == other.Value
				 && this.Label == other.Label
				 && this.IsDeleted == other.IsDeleted
				 && this.HasParentDeleted == other.HasParentDeleted
				 && this.IsSelectable == other.IsSelectable
				 && this.Left == other.Left
				 && this.Right == other.Right
				 && this.Depth == other.Depth
				 && this.Reserved1 == other.Reserved1
				 && this.Reserved2 == other.Reserved2
				 && this.Reserved3 == other.Reserved3
				 && this.Reserved4 == other.Reserved4
				 && this.Reserved5 == other.Reserved5
				 && this.LoginCreation == other.LoginCreation
				 && this.DateCreation == other.DateCreation
				 && this.LoginLastUpdate == other.LoginLastUpdate
				 && this.DateLastUpdate == other.DateLastUpdate
				 && this.MovedFlag == other.MovedFlag
			;
		}

		/// <summary>Compare if two BillingCodes entity are equal</summary>
		/// <param name="info">A IEntityInfo instance of type BillingCodes that represents tye entity to compare with</param>
		/// <returns>True if the other entity is of the same type and has the same value; otherwise false.</returns>
		public override bool Equals(IEntityInfo info)
		{
			if (object.ReferenceEquals(info, this)) return true;
			var other = info as BillingCodes54Entity;
			if ((object)other == null) return false;
			return Equals(other);
		}

		/// <summary>Compare if two entity are equal</summary>
		/// <param name="obj">A BillingCodes entity to compare with</param>
		/// <returns>True if the other entity is of the same type and has the same value; otherwise false.</returns>
		public override bool Equals(object obj)
		{
			if (obj == this) return true;
			var other = obj as BillingCodes54Entity;
			if ((object)other == null) return false;
			return Equals(other);
		}

		/// <summary>Compare if two BillingCodes entitys are equal</summary>
		public static bool operator ==(BillingCodes54Entity a, BillingCodes54Entity b)
		{
			return (object)a != null ? a.Equals(b) : (object)b == null;
		}

		/// <summary>Compare if two BillingCodes entitys are different</summary>
		public static bool operator !=(BillingCodes54Entity a, BillingCodes54Entity b)
		{
			return (object)a != null ? !a.Equals(b) : (object)b != null;
		}
		#endregion

		#region IBinarySerializable Members...

		/// <summary>Serialize a BillingCodes entity into a stream of bytes</summary>
		/// <param name="writer">Stream that will receive the serialized data</param>
		/// <param name="mode">Serialization mode (Compact or Full)</param>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(writer, "writer");
			if (mode == BinarySerializationMode.Compact)
			{
				SerializeToCompactBinary(writer);
			}
			else
			{
				SerializeToFullBinary(writer);
			}
		}

		/// <summary>Deserialize a BillingCodes entity from a stream of bytes</summary>
		/// <param name="reader">Read serialized data from a serialized entity</param>
		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(reader, "reader");
			var mode = reader.OpenEntity("BillingCodes", 18);
			if (mode == BinarySerializationMode.Compact)
			{
				DeserializeFromCompactBinary(reader);
			}
			else
			{
				DeserializeFromFullBinary(reader);
			}
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity(18);
			writer.Write(this.Value);
			writer.Write(this.Label);
			writer.Write(this.IsDeleted);
			writer.Write(this.HasParentDeleted);
			writer.Write(this.IsSelectable);
			writer.Write(this.Left);
			writer.Write(this.Right);
			writer.Write(this.Depth);
			writer.Write(this.Reserved1);
			writer.Write(this.Reserved2);
			writer.Write(this.Reserved3);
			writer.Write(this.Reserved4);
			writer.Write(this.Reserved5);
			writer.Write(this.LoginCreation);
			writer.Write(this.DateCreation);
			writer.Write(this.LoginLastUpdate);
			writer.Write(this.DateLastUpdate);
			writer.Write(this.MovedFlag);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			this.Value = reader.ReadFieldString();
			this.Label = reader.ReadFieldString();
			this.IsDeleted = reader.ReadFieldBoolean();
			this.HasParentDeleted = reader.ReadFieldBoolean();
			this.IsSelectable = reader.ReadFieldBoolean();
			this.Left = reader.ReadFieldInt();
			this.Right = reader.ReadFieldInt();
			this.Depth = reader.ReadFieldInt();
			this.Reserved1 = reader.ReadFieldString();
			this.Reserved2 = reader.ReadFieldString();
			this.Reserved3 = reader.ReadFieldString();
			this.Reserved4 = reader.ReadFieldString();
			this.Reserved5 = reader.ReadFieldString();
			this.LoginCreation = reader.ReadFieldString();
			this.DateCreation = reader.ReadFieldDateTime();
			this.LoginLastUpdate = reader.ReadFieldString();
			this.DateLastUpdate = reader.ReadFieldDateTimeNullable();
			this.MovedFlag = reader.ReadFieldIntNullable();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			writer.BeginEntity("BillingCodes", 18);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[0].Name, this.Value);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[1].Name, this.Label);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[2].Name, this.IsDeleted);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[3].Name, this.HasParentDeleted);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[4].Name, this.IsSelectable);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[5].Name, this.Left);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[6].Name, this.Right);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[7].Name, this.Depth);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[8].Name, this.Reserved1);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[9].Name, this.Reserved2);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[10].Name, this.Reserved3);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[11].Name, this.Reserved4);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[12].Name, this.Reserved5);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[13].Name, this.LoginCreation);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[14].Name, this.DateCreation);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[15].Name, this.LoginLastUpdate);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[16].Name, this.DateLastUpdate);
			writer.WriteField(BillingCodes54Type.AttributesDefinition[17].Name, this.MovedFlag);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			int counter = 18;
			while (counter-- > 0)
			{
				string fieldName = reader.ReadNextFieldName();
				if (fieldName == null) return;
				var attrDef = BillingCodes54Type.Instance[fieldName];
				if (attrDef == null) throw new System.InvalidOperationException("Unknown field '" + fieldName + "'");
				switch (attrDef.Index)
				{
					case 0:
					{
						this.Value = reader.ReadFieldString();
						break;
					}
					case 1:
					{
						this.Label = reader.ReadFieldString();
						break;
					}
					case 2:
					{
						this.IsDeleted = reader.ReadFieldBoolean();
						break;
					}
					case 3:
					{
						this.HasParentDeleted = reader.ReadFieldBoolean();
						break;
					}
					case 4:
					{
						this.IsSelectable = reader.ReadFieldBoolean();
						break;
					}
					case 5:
					{
						this.Left = reader.ReadFieldInt();
						break;
					}
					case 6:
					{
						this.Right = reader.ReadFieldInt();
						break;
					}
					case 7:
					{
						this.Depth = reader.ReadFieldInt();
						break;
					}
					case 8:
					{
						this.Reserved1 = reader.ReadFieldString();
						break;
					}
					case 9:
					{
						this.Reserved2 = reader.ReadFieldString();
						break;
					}
					case 10:
					{
						this.Reserved3 = reader.ReadFieldString();
						break;
					}
					case 11:
					{
						this.Reserved4 = reader.ReadFieldString();
						break;
					}
					case 12:
					{
						this.Reserved5 = reader.ReadFieldString();
						break;
					}
					case 13:
					{
						this.LoginCreation = reader.ReadFieldString();
						break;
					}
					case 14:
					{
						this.DateCreation = reader.ReadFieldDateTime();
						break;
					}
					case 15:
					{
						this.LoginLastUpdate = reader.ReadFieldString();
						break;
					}
					case 16:
					{
						this.DateLastUpdate = reader.ReadFieldDateTimeNullable();
						break;
					}
					case 17:
					{
						this.MovedFlag = reader.ReadFieldIntNullable();
						break;
					}
					default:
					{
						throw new System.InvalidOperationException("Unknown field '" + attrDef.Name + "'");
					}
				}
			}
			reader.CloseEntity();
		}

		#endregion

		#region Misc...

		/// <summary>Return a string representation of this entity</summary>
		/// <returns>String that represents the BillingCodes with the hash code of its primary key</returns>
		public override string ToString()
		{
			return "BillingCodes:H#" + this.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>Return an ID that uniquely identifies this entity in the database</summary>
		/// <returns>Value of the primary key of this entity</returns>
		public override string GetTrackingId()
		{
			return this.Value;
		}

		#endregion
	}
	#endregion
}
