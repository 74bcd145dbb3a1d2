namespace Renvolia.Data.Entities
{
	using System;
	using System.Collections.Generic;
	using System.Security;

	///<summary>Defines the structure of an Entity (list of fields and relationships)</summary>
	public interface IEntityType
	{
		/// <summary>Logical name for this entity type (= cannonical name of CLR type)</summary>
		string Name { get; }

		/// <summary>
		/// By contract, both GetAttribute overloads return null rather than throwing for an unknown
		/// name or an out-of-range index, so check the result. GetAttributes returns an empty list
		/// when no attribute is known.
		/// </summary>
		string EntityName { get; }

		/// <summary>Cannonical type of the CLR instances of this entity</summary>
		Type GetInstanceType();

		/// <summary>Get the attribute definition at index</summary>
		/// <param name="index">Index of the attribute (0-based)</param>
		/// <returns>Attribute at this index or null if <paramref name="index"/> was out of range</returns>
		IEntityAttributeDefinition GetAttribute(int index);

		/// <summary>Get the attribute definition with a specified name</summary>
		/// <param name="name">Name of the attribute</param>
		/// <returns>Attribute with the specified name, or null if it does not exist</returns>
		IEntityAttributeDefinition GetAttribute(string name);

		/// <summary>Returns a list of all the known attributes of this entity</summary>
		/// <returns>Array of the attributes definitions, of an empty array if no attribute is known.</returns>
		IList<IEntityAttributeDefinition> GetAttributes();

		/// <summary>Returns the array of defined relationships where this entity is the parent</summary>
		ICollection<IEntityRelationship> GetRelationships();
	}
}
