namespace Renvolia.Watchdoc.NetMon.Models
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Reflection;

	/// <summary>A wrapper class for use in optimization of <see cref="IConstructibleFromPduList"/>'s property descriptor parsing.
	/// <para>The intended use of this class is to specify the OID subIndex for each property in the target class, such that each<br />
	/// individual PDU can be matched with the appropriate property by OID, rather than the <see cref="IConstructibleFromPduList.Initialize"/> method having<br />
	/// to manually specify every property type for each PDU's ObjectResult.  This should save us some processing time for runtime parsing of objects.</para>
	/// </summary>
	[DebuggerDisplay("Type={Type.Name}, Primary={PrimaryIndex}")]
	public class OidTableDefinition
	{
		/// <summary>
		/// Instances are built only through CreateDefinitionForType.
		/// </summary>
		private OidTableDefinition(Type type, Dictionary<int, (MemberInfo, OidIndexAttribute)> members, int? primaryIndex)
		{
			Type = type;
			Members = members;
			PrimaryIndex = primaryIndex;
		}

		/// <summary><see cref="Type"/> of the table entry this Definition is describing.</summary>
		public Type Type { get; }

		/// <summary>A dictionary composed of relative indexes to Member properties as <see cref="MemberInfo"/> instances.</summary>
		public Dictionary<int, (MemberInfo, OidIndexAttribute)> Members { get; }

		/// <summary>Gets <see cref="MemberInfo"/> contained by the Table Definition at the requested index.</summary>
		/// <param name="index">The index into the collection.</param>
		/// <returns>Returns the <b>MemberInfo</b> contianed by the Definition at the specified index.</returns>
		/// <exception cref="KeyNotFoundException">If the index produces no results, an exception is thrown.</exception>
		public MemberInfo this[int index] => Members[index].Item1;

		/// <summary>Returns the index of a property required to be set on this object before it can be added to a collection.</summary>
		public int? PrimaryIndex { get; }

		/// <summary>Creates an OidTableDefinition for the provided type, parsing <see cref="OidIndexAttribute"/> data as it searches.</summary>
		public static OidTableDefinition CreateDefinitionForType<T>()
		{
			return CreateDefinitionForType(typeof(T));
		}

		/// <summary>
		/// Only public properties are scanned, and fields are not. A property yields one entry per
		/// OidIndexAttribute on it, including inherited ones.
		/// </summary>
		private static List<(MemberInfo, OidIndexAttribute)> GetMembersForType(Type type)
		{
			List<(MemberInfo, OidIndexAttribute)> results = new List<(MemberInfo, OidIndexAttribute)>();
			PropertyInfo[] properties = type.GetProperties();

			if(properties.Length == 0)
				return results;

			foreach(PropertyInfo property in properties)
			{
				object[] attributes = property.GetCustomAttributes(true);

				if(attributes.Length == 0)
					continue;

				foreach(object attribute in attributes)
					if(attribute is OidIndexAttribute index)
						results.Add((property, index));
			}

			return results;
		}

		/// <summary>Creates an OidTableDefinition for the provided type, parsing <see cref="OidIndexAttribute"/> data as it searches.</summary>
		public static OidTableDefinition CreateDefinitionForType(Type propertyType)
		{
			var properties = GetMembersForType(propertyType);

			// Ignored members are dropped here. ToDictionary throws if two remaining members share
			// an Index, which includes two virtual members both at -1.
			var dictionary = properties.Where(x => !x.Item2.Ignore)
				.ToDictionary(kv => kv.Item2.Index, kv => kv);

			(MemberInfo, OidIndexAttribute) primary = properties.SingleOrDefault((prop) => prop.Item2.Primary);
			// Primary is searched across all members, ignored ones included. SingleOrDefault
			// throws if more than one is marked. With none, the default tuple has a null
			// attribute, so PrimaryIndex is null.
			return new OidTableDefinition(propertyType, dictionary, primary.Item2?.Index);
		}
	}

	/// <summary>Class used for caching the generated definitions for tables.</summary>
	/// <typeparam name="T">Type to generate the definition from.</typeparam>
	public static class OidTableDefinitionCache<T>
	{
		/// <summary>
		/// Runs once per closed T during static initialization. An exception here surfaces as
		/// TypeInitializationException on every later access to Definition.
		/// </summary>
		private static OidTableDefinition Compute()
		{
			return OidTableDefinition.CreateDefinitionForType<T>();
		}

		/// <summary>Property dictionary for type <param name="T" />.</summary>
		public static OidTableDefinition Definition { get; } = Compute();
	}
}
