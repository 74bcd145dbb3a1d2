/*
 * Sync directions between servers and the kinds of sync operations exchanged.
 */
namespace Renvolia.Watchdoc.Servers
{
	public enum ServerSynchMode
	{
		None,
		Push,
		Pull,
		Bidi
	}

	public enum SyncOperationKind
	{
		Invalid,
		Insert,
		Remove,
		Update,
		INeedVersion,
		Data,
		IHaveVersion,
	}
}
