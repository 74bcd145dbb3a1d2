using System;

namespace Renvolia.Watchdoc.NetMon.Models
{
	/// <summary>An attribute used to map Snmp OIDs to the properties of the class</summary>
	public class OidIndexAttribute : Attribute
	{
		/// <summary>The index of the attribute's last subidentifier.
		/// <para>Once the object result is parsed as a Snmp varbind list or instance list, this value can then be matched against an Oid to decide which property to parse.</para></summary>
		public int Index;

		/// <summary>If require, the table's primary key, in which case all rows missing this index will be ignored.</summary>
		public bool Primary;

		/// <summary>If true, this property will be ignored during the aggregation of Oids into the resulting class.</summary>
		public bool Ignore;

		/// <summary>Creates a default OidIndex attribute.</summary>
		public OidIndexAttribute()
		{
			// -1 makes the property Virtual. Only this constructor produces it.
			Index = -1;
		}

		/// <summary>Creates a structured PrintMib OidIndex attribute.</summary>
		/// <param name="index">The attribute's index, relative to the parent class.</param>
		/// <param name="ignore">If true, the property will be ignored when parsing PDUs</param>
		public OidIndexAttribute(int index, bool ignore = false)
		{
			// Primary is set only through a named argument, as in [OidIndex(2, Primary = true)].
			Index = index;
			Ignore = ignore;
		}

		/// <summary>Returns true if this property is not tied to an OID, but is instead the result of an ad-hoc operation performed on the PDU.</summary>
		public bool Virtual => Index < 0;
	}
}
