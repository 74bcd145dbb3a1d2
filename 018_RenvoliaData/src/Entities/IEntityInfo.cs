/*
 * Gives access to any entity's fields by name or index, plus copying, sameness checks, key and
 * data presence, and constraint verification, without knowing the concrete type.
 */
namespace Renvolia.Data.Entities
{
	using System;
	using Renvolia;

	public interface IEntityInfo : IEquatable<IEntityInfo>
	{
		IEntityInfo Copy();

		bool IsSame(IEntityInfo entity);

		string GetEntityName();


		IEntityType GetEntityType();

		int GetEntityPriority(); // 0 = NonSignificant, 1 = increases update count if changed, 2 = Significant

		int GetFieldsCount();

		object GetField(string field);

		object GetField(int index);

		void SetField(string field, object value);

		void SetField(int index, object value);

		/// <summary>
		/// This string pair reads and writes a field as text at an index, unlike the object-valued
		/// accessors above.
		/// </summary>
		string GetFieldAsString(int index);

		void SetFieldFromString(int index, string value);

		string GetFieldName(int index);

		Type GetFieldType(int index);

		bool HasKey();

		bool HasData();

		void VerifyConstraints();
	}
}
