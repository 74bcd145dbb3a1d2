namespace Renvolia.Data.Entities
{
	/// <summary>Key that identifies an entity in its store</summary>
	public interface IEntityKey
	{
	}
}
