namespace Renvolia.Data.Entities
{
	/// <summary>Defines an entity key using a unique integer identity (SQL-style identity auto-increment column)</summary>
	public interface IEntityUniquePrimaryKey : IEntityKey
	{
		/// <summary>
		/// The integer identity comes back boxed as an object.
		/// </summary>
		object GetPrimaryKey();
	}
}
