/*
 * Represents one printer driver record as twelve public fields and exposes each of them both by
 * name and by a fixed position from 0 to 11. That position is shared by the switch statements, the
 * attribute definitions of WmpsDriver54Type and both binary formats. Generic callers read and
 * write through GetField and SetField or their string forms, while typed callers use the fields
 * directly. Equality, hashing and the tracking id are built from all twelve values, and copies are
 * made field by field. Binary output takes either a compact form that depends only on field order
 * or a full form that tags each value with its attribute name.
 */
namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Xml.Serialization;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data.Entities;

	#region WmpsDriver54Entity

	/// <summary>Driver du périphérique</summary>
	[Serializable, System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsDriver54Entity : TrackableEntityInfo, IEquatable<WmpsDriver54Entity>, IBinarySerializable
	{
		/// <summary>Identifiant</summary>
		public Int32 DriverId;

		/// <summary>Marque de l'imprimante</summary>
		public string VendorId;

		/// <summary>Web Enabled Snmp. Identifiant de l'imprimante open-source ou constructeur</summary>
		public string WesId;

		/// <summary>Type de sécurité sur le driver 2 = Basic, 3 = Wep, 4 = Enhanced</summary>
		public Int32 SecurityType;

		/// <summary>Nom en fonction du driver, de la version ws-mps et de la langue</summary>
		public string Label;

		/// <summary>Qualité du driver : -4 = Moins bonne que la version SNMP-iWops (imprimante HP uniquement) ; -3 = Inconnue, -2 = Générique, -1 = Constructeur ; 0-3 = Watchdoc</summary>
		public string Quality;

		/// <summary>Le driver supporte la couleur</summary>
		public Boolean IsColor;

		/// <summary>Le driver supporte le recto-verso</summary>
		public Boolean IsDuplex;

		/// <summary>inf du driver v3</summary>
		public string InfPathV3;

		/// <summary>inf du driver v4</summary>
		public string InfPathV4;

		/// <summary>Le driver est Watchdoc</summary>
		public Boolean IsWatchdoc;

		/// <summary>Le driver est RAW</summary>
		public Boolean IsRaw;

		/// <summary>Constructeur par défaut</summary>
		public WmpsDriver54Entity() : base()
		{
	
		}

		/// <summary>Constructeur (Copie)</summary>
		public WmpsDriver54Entity(WmpsDriver54Entity source)
			: this()
		{
			// Fails fast on a null source, then copies the twelve fields one by one. The base part
			// comes from the parameterless constructor, not from source. Shared string references
			// are harmless because strings are immutable. A field added to the class must also be
			// copied here, or Copy and Duplicate will drop it.
			Contract.NotNull(source, nameof(source));
			this.DriverId = source.DriverId;
			this.VendorId = source.VendorId;
			this.WesId = source.WesId;
			this.SecurityType = source.SecurityType;
			this.Label = source.Label;
			this.Quality = source.Quality;
			this.IsColor = source.IsColor;
			this.IsDuplex = source.IsDuplex;
			this.InfPathV3 = source.InfPathV3;
			this.InfPathV4 = source.InfPathV4;
			this.IsWatchdoc = source.IsWatchdoc;
			this.IsRaw = source.IsRaw;
		}

		/// <summary>Type de cette entité</summary>
		public override IEntityType GetEntityType() { return WmpsDriver54Type.Instance; }

		/// <summary>Type de cette entité</summary>
		[XmlIgnore]
		public WmpsDriver54Type EntityType { get { return WmpsDriver54Type.Instance; } }

		/// <summary>Nom de l'entité</summary>
		public override string GetEntityName() { return "WmpsDriver"; }

		/// <summary>Nombre de champs que contient cette entité</summary>
		public override int GetFieldsCount() { return 12; }

		/// <summary>Retourne le nom du champs à l'index [index]</summary>
		public override string GetFieldName(int index)
		{
			// This is the same 0–11 guard used by every index-based member: with 12 fields, index
			// 12 or -1 throws ArgumentOutOfRangeException before the attribute table is touched.
			if (index < 0 || index >= 12)
				throw new ArgumentOutOfRangeException("index", (object)index, "There is only 12 fields in entity WmpsDriver");
			// The attribute table must list fields in the same order as the switch cases below,
			// because the name at each position is what the full binary format writes for that
			// field.
			return WmpsDriver54Type.AttributesDefinition[index].Name;
		}

		/// <summary>Retourne le type interne du champs [index]</summary>
		public override Type GetFieldType(int index)
		{
			if (index < 0 || index >= 12)
				throw new ArgumentOutOfRangeException("index", (object)index, "There is only 12 fields in entity WmpsDriver");
			return WmpsDriver54Type.AttributesDefinition[index].Type;
		}

		/// <summary>Retourne la valeur du champs [field], sous forme d'instance typée</summary>
		public override object GetField(string field) { return this.GetField(WmpsDriver54Type.Instance.GetAttributeIndex(field)); }

		/// <summary>Retourne la valeur du champs a l'index [index], sous la forme d'une instance d'un type recommendé</summary>
		public override object GetField(int index)
		{
			if (index < 0 || index >= 12)
				throw new ArgumentOutOfRangeException("index", (object)index, "There is only 12 fields in entity WmpsDriver");
			switch (index)
			{
				// Value-type fields come back boxed, so an int returns as a boxed Int32 and a bool
				// as a boxed Boolean; SetField expects exactly these types back.
				case 0: return this.DriverId;
				case 1: return this.VendorId;
				case 2: return this.WesId;
				case 3: return this.SecurityType;
				case 4: return this.Label;
				case 5: return this.Quality;
				case 6: return this.IsColor;
				case 7: return this.IsDuplex;
				case 8: return this.InfPathV3;
				case 9: return this.InfPathV4;
				case 10: return this.IsWatchdoc;
				case 11: return this.IsRaw;
			}

			// This can only be reached if the range check and the case list drift apart, since
			// every index that passes the guard has a case.
			throw new InvalidOperationException("Internal error for WmpsDriver54Entity.GetField(" + index + ")");
		}

		/// <summary>Retourne la valeur du champs a l'index [index], sous la forme d'un string</summary>
		public override string GetFieldAsString(int index)
		{
			if (index < 0 || index >= 12)
				throw new ArgumentOutOfRangeException("index", (object)index, "There is only 12 fields in entity WmpsDriver");
			switch (index)
			{
				// Numbers and flags go through XmlEntitySerializer so the text matches what
				// SetFieldFromString parses back. String fields are returned as they are, so a
				// null string stays null rather than becoming empty.
				case 0: return XmlEntitySerializer.ToString(this.DriverId);
				case 1: return this.VendorId;
				case 2: return this.WesId;
				case 3: return XmlEntitySerializer.ToString(this.SecurityType);
				case 4: return this.Label;
				case 5: return this.Quality;
				case 6: return XmlEntitySerializer.ToString(this.IsColor);
				case 7: return XmlEntitySerializer.ToString(this.IsDuplex);
				case 8: return this.InfPathV3;
				case 9: return this.InfPathV4;
				case 10: return XmlEntitySerializer.ToString(this.IsWatchdoc);
				case 11: return XmlEntitySerializer.ToString(this.IsRaw);
			}

			throw new InvalidOperationException("Internal error for WmpsDriver54Entity.GetField(" + index + ")");
		}

		/// <summary>Modifie la valeur du champs [field]</summary>
		public override void SetField(string field, object value) { this.SetField(WmpsDriver54Type.Instance.GetAttributeIndex(field), value); }

		/// <summary>Modifie la valeur dans le champs à l'index [index]</summary>
		public override void SetField(int index, object value)
		{
			if (index < 0 || index >= 12)
				throw new ArgumentOutOfRangeException("index", (object)index, "There is only 12 fields in entity WmpsDriver");
			switch (index)
			{
				// A null value resets value-type fields to 0 or false instead of throwing. Any
				// other value must be boxed with the exact type, so passing a boxed long for
				// DriverId throws InvalidCastException from the unboxing cast.
				case 0: this.DriverId = value == null ? 0 : (int)value; break;
				// String fields accept null as it is; a non-string object throws
				// InvalidCastException.
				case 1: this.VendorId = (string)value; break;
				case 2: this.WesId = (string)value; break;
				case 3: this.SecurityType = value == null ? 0 : (int)value; break;
				case 4: this.Label = (string)value; break;
				case 5: this.Quality = (string)value; break;
				case 6: this.IsColor = value != null && (bool)value; break;
				case 7: this.IsDuplex = value != null && (bool)value; break;
				case 8: this.InfPathV3 = (string)value; break;
				case 9: this.InfPathV4 = (string)value; break;
				case 10: this.IsWatchdoc = value != null && (bool)value; break;
				case 11: this.IsRaw = value != null && (bool)value; break;
				default: throw new InvalidOperationException("Internal error for WmpsDriver54Entity.GetField(" + index + ")");
			}
		}

		/// <summary>Modifie la valeur dans le champs à l'index [index] à partir d'un string</summary>
		public override void SetFieldFromString(int index, string value)
		{
			if (index < 0 || index >= 12)
				throw new ArgumentOutOfRangeException("index", (object)index, "There is only 12 fields in entity WmpsDriver");
			// A null string is routed to SetField so it follows the same rules. For example,
			// SetFieldFromString(3, null) sets SecurityType to 0 and SetFieldFromString(4, null)
			// sets Label to null.
			if (value == null)
			{
				this.SetField(index, null);
				return;
			}
			switch (index)
			{
				// Parsing is delegated to XmlEntitySerializer, mirroring GetFieldAsString so a
				// value can make the round trip through text.
				case 0: this.DriverId = XmlEntitySerializer.ToInt(value); break;
				case 1: this.VendorId = value; break;
				case 2: this.WesId = value; break;
				case 3: this.SecurityType = XmlEntitySerializer.ToInt(value); break;
				case 4: this.Label = value; break;
				case 5: this.Quality = value; break;
				case 6: this.IsColor = XmlEntitySerializer.ToBool(value); break;
				case 7: this.IsDuplex = XmlEntitySerializer.ToBool(value); break;
				case 8: this.InfPathV3 = value; break;
				case 9: this.InfPathV4 = value; break;
				case 10: this.IsWatchdoc = XmlEntitySerializer.ToBool(value); break;
				case 11: this.IsRaw = XmlEntitySerializer.ToBool(value); break;
				default: throw new InvalidOperationException("Internal error for WmpsDriver54Entity.SetFieldFromString(" + index + ")");
			}
		}

		/// <summary>Retourne une copie de cette instance</summary>
		public override IEntityInfo Copy() { return new WmpsDriver54Entity(this); }

		/// <summary>Retourne une copie de cette instance</summary>
		public WmpsDriver54Entity Duplicate() { return new WmpsDriver54Entity(this); }

		/// <summary>Détermine si cette instance est la même que une autre</summary>
		public override bool IsSame(IEntityInfo info) { return this.Equals(info); }

		/// <summary>Retourne une valeur de hashcode pour cette instance</summary>
		public override int GetHashCode()
		{
			// XOR-combines the hash of every field that Equals compares, so equal entities always
			// hash equally. A null contributes 0, an int contributes its value, and a bool
			// contributes 1 for true and 0 for false. For example, DriverId 5 with IsRaw true and
			// everything else null or false hashes to 5 ^ 1 = 4.
			Int32 hash = 0;
			hash ^= this.DriverId.GetHashCode();
			hash ^= this.VendorId == null ? 0 : this.VendorId.GetHashCode();
			hash ^= this.WesId == null ? 0 : this.WesId.GetHashCode();
			hash ^= this.SecurityType.GetHashCode();
			hash ^= this.Label == null ? 0 : this.Label.GetHashCode();
			hash ^= this.Quality == null ? 0 : this.Quality.GetHashCode();
			hash ^= this.IsColor.GetHashCode();
			hash ^= this.IsDuplex.GetHashCode();
			hash ^= this.InfPathV3 == null ? 0 : this.InfPathV3.GetHashCode();
			hash ^= this.InfPathV4 == null ? 0 : this.InfPathV4.GetHashCode();
			hash ^= this.IsWatchdoc.GetHashCode();
			hash ^= this.IsRaw.GetHashCode();
			return hash;
		}

		/// <summary>Vérifie si la validation des attributs non-null est correcte</summary>
		protected override bool CheckNotNullConstraints(out int fieldIndex)
		{
			// Checks, in field order, only the five string fields that may not be null, and
			// reports the first one that fails. Label may be null, and the int and bool fields
			// cannot be null. With both VendorId and Quality null, fieldIndex is 1.
			if (this.VendorId == null)
			{
				fieldIndex = 1;
				return false;
			}
			if (this.WesId == null)
			{
				fieldIndex = 2;
				return false;
			}
			if (this.Quality == null)
			{
				fieldIndex = 5;
				return false;
			}
			if (this.InfPathV3 == null)
			{
				fieldIndex = 8;
				return false;
			}
			if (this.InfPathV4 == null)
			{
				fieldIndex = 9;
				return false;
			}
			// -1 signals that no field failed.
			fieldIndex = -1;
			return true;
		}

		/// <summary>Compare cette instance typée avec une autre</summary>
		public bool Equals(WmpsDriver54Entity other)
		{
			// The reference check comes first as a cheap hit, then the fields are compared by
			// value. String == compares contents, and two nulls count as equal.
			return ReferenceEquals(other, this) // la même instance?
			  || ((object)other != null // l'autre est nulle?
			  // Valeurs
			  && this.DriverId == other.DriverId
			  && this.VendorId == other.VendorId
			  && this.WesId == other.WesId
			  && this.SecurityType == other.SecurityType
			  && this.Label == other.Label
			  && this.Quality == other.Quality
			  && this.IsColor == other.IsColor
			  && this.IsDuplex == other.IsDuplex
			  && this.InfPathV3 == other.InfPathV3
			  && this.InfPathV4 == other.InfPathV4
			  && this.IsWatchdoc == other.IsWatchdoc
			  && this.IsRaw == other.IsRaw
			  	);
		}

		/// <summary>Compare cette entité avec une autre et indique si elles sont identiques</summary>
		public override bool Equals(IEntityInfo info)
		{
			// The 'as' cast yields null for any other entity type, so comparing with a different
			// kind of entity returns false rather than throwing.
			if (ReferenceEquals(info, this)) return true;
			var other = info as WmpsDriver54Entity;
			return (object)other != null && Equals(other);
		}

		/// <summary>Teste l'égalité avec une autre instance</summary>
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, this)) return true;
			var other = obj as WmpsDriver54Entity;
			return (object)other != null && Equals(other);
		}

		/// <summary>Teste l'égalité entre deux instances</summary>
		public static bool operator ==(WmpsDriver54Entity a, WmpsDriver54Entity b)
		{
			// Casting to object avoids calling this operator recursively when testing for null.
			// Two nulls are equal; a null against a non-null is not.
			return (object)a == null ? (object)b == null : a.Equals(b);
		}

		/// <summary>Teste l'inégalité entre deux instances</summary>
		public static bool operator !=(WmpsDriver54Entity a, WmpsDriver54Entity b)
		{
			return (object)a == null ? (object)b != null : !a.Equals(b);
		}

		/// <summary>
		/// Any mode other than Compact produces the full, name-tagged form.
		/// </summary>
		void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
		{
			Contract.NotNull(writer, nameof(writer));
			if (mode == BinarySerializationMode.Compact)
				SerializeToCompactBinary(writer);
			else
				SerializeToFullBinary(writer);
		}

		void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			// The mode comes back from OpenEntity rather than from the caller, so the branch taken
			// follows the form that was written.
			var mode = reader.OpenEntity("WmpsDriver", 12);
			if (mode == BinarySerializationMode.Compact)
				DeserializeFromCompactBinary(reader);
			else
				DeserializeFromFullBinary(reader);
		}

		private void SerializeToCompactBinary(BinarySerializationWriter writer)
		{
			// The compact form writes values in field order without names.
			// DeserializeFromCompactBinary must read them in exactly this order and with the same
			// types, or every later value is misread.
			writer.BeginEntity(12);
			writer.Write(this.DriverId);
			writer.Write(this.VendorId);
			writer.Write(this.WesId);
			writer.Write(this.SecurityType);
			writer.Write(this.Label);
			writer.Write(this.Quality);
			writer.Write(this.IsColor);
			writer.Write(this.IsDuplex);
			writer.Write(this.InfPathV3);
			writer.Write(this.InfPathV4);
			writer.Write(this.IsWatchdoc);
			writer.Write(this.IsRaw);
			writer.EndEntity();
		}

		private void DeserializeFromCompactBinary(BinarySerializationReader reader)
		{
			// Reads by position, matching SerializeToCompactBinary one field for one field.
			this.DriverId = reader.ReadFieldInt();
			this.VendorId = reader.ReadFieldString();
			this.WesId = reader.ReadFieldString();
			this.SecurityType = reader.ReadFieldInt();
			this.Label = reader.ReadFieldString();
			this.Quality = reader.ReadFieldString();
			this.IsColor = reader.ReadFieldBoolean();
			this.IsDuplex = reader.ReadFieldBoolean();
			this.InfPathV3 = reader.ReadFieldString();
			this.InfPathV4 = reader.ReadFieldString();
			this.IsWatchdoc = reader.ReadFieldBoolean();
			this.IsRaw = reader.ReadFieldBoolean();
			reader.CloseEntity();
		}

		private void SerializeToFullBinary(BinarySerializationWriter writer)
		{
			// Each value is tagged with the attribute name at its position, so the reader can
			// match fields by name instead of by order.
			writer.BeginEntity("WmpsDriver", 12);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[0 ].Name, this.DriverId);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[1 ].Name, this.VendorId);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[2 ].Name, this.WesId);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[3 ].Name, this.SecurityType);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[4 ].Name, this.Label);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[5 ].Name, this.Quality);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[6 ].Name, this.IsColor);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[7 ].Name, this.IsDuplex);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[8 ].Name, this.InfPathV3);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[9 ].Name, this.InfPathV4);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[10 ].Name, this.IsWatchdoc);
			writer.WriteField(WmpsDriver54Type.AttributesDefinition[11 ].Name, this.IsRaw);
			writer.EndEntity();
		}

		private void DeserializeFromFullBinary(BinarySerializationReader reader)
		{
			// At most 12 names are read, and they may arrive in any order because each name is
			// mapped back to its index.
			for(int i = 0; i < 12; i++)
			{
				var name = reader.ReadNextFieldName();
				// A null name ends the loop early, leaving any field absent from the stream at its
				// current value.
				if (name == null) return; // tous les champs ont été lus
				var attrDef = WmpsDriver54Type.Instance[name];
				// A name unknown to WmpsDriver54Type stops deserialization with an exception
				// instead of skipping the value.
				if (attrDef == null) throw new InvalidOperationException("Unknown field '" + name + "'");
				switch(attrDef.Index)
				{
					case 0: this.DriverId = reader.ReadFieldInt(); break;
					case 1: this.VendorId = reader.ReadFieldString(); break;
					case 2: this.WesId = reader.ReadFieldString(); break;
					case 3: this.SecurityType = reader.ReadFieldInt(); break;
					case 4: this.Label = reader.ReadFieldString(); break;
					case 5: this.Quality = reader.ReadFieldString(); break;
					case 6: this.IsColor = reader.ReadFieldBoolean(); break;
					case 7: this.IsDuplex = reader.ReadFieldBoolean(); break;
					case 8: this.InfPathV3 = reader.ReadFieldString(); break;
					case 9: this.InfPathV4 = reader.ReadFieldString(); break;
					case 10: this.IsWatchdoc = reader.ReadFieldBoolean(); break;
					case 11: this.IsRaw = reader.ReadFieldBoolean(); break;
					default: throw new InvalidOperationException("Unknown field '" + attrDef.Name + "'");
				}
			}
			// Closes the entity once twelve fields have been read.
			reader.CloseEntity();
		}

		/// <summary>Retourne une version lisible de cette entité</summary>
		public override string ToString() { return "WmpsDriver:H#" + this.GetHashCode().ToString(CultureInfo.InvariantCulture); }

		/// <summary>Retourne une chaîne de caractères représentant l'identifiant de tracking de cette instance</summary>
		public override string GetTrackingId()
		{
			// Joins all twelve fields with colons. The ints use invariant culture, the bools
			// concatenate as True or False, and null strings add nothing. DriverId 7, VendorId A,
			// WesId B, SecurityType 2, Label L, Quality Q, IsColor true, paths x and y and the
			// other flags false give 7:A:B:2:L:Q:True:False:x:y:False:False.
			return DriverId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + VendorId + ":" + WesId + ":" + SecurityType.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + Label + ":" + Quality + ":" + IsColor + ":" + IsDuplex + ":" + InfPathV3 + ":" + InfPathV4 + ":" + IsWatchdoc + ":" + IsRaw;
		}

	}

	#endregion

}
