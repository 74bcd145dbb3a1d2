namespace Renvolia.Threading.Timers
{
	/// <summary>Item that can expire in a <see cref="TimerWheel"/> (see <see cref="Timeoutable"/>)</summary>
	public interface ITimeoutable
	{
		/// <summary>Called once, when the deadline of the item is reached</summary>
		void MarkAsExpired();
	}
}
