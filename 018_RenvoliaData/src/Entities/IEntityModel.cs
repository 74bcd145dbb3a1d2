namespace Renvolia.Data.Entities
{

	/// <summary>
	/// The Type overload returns an IEntityStore, not an IEntityType.
	/// </summary>
	public interface IEntityModel // NOTE: IEntityRepository exposes a IEntityStore per EntityType instead...
	{
		IEntityType GetEntityType(string entityTypeName);

		IEntityType GetEntityType(IEntityInfo entity);

		IEntityStore GetEntityType(System.Type typeOfEntity);
	}

}
