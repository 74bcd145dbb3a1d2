/*
 * An entity that can carry a change tracker and report its tracked state.
 */
namespace Renvolia.Data.Entities
{
	public interface ITrackableEntityInfo : IEntityInfo
	{
		TrackedEntity ChangeTracker { get; set; }

		bool IsTracked { get; }

		TrackedState GetState();

		string GetTrackingId();
	}
}
