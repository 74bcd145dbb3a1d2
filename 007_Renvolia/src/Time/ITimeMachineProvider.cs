namespace Renvolia.Time
{
	using System;

	/// <summary>Time provider whose clock can be moved by the calling code</summary>
	public interface ITimeMachineProvider : ITimeProvider
	{
		/// <summary>Make time advance (so that <see cref="ITimeProvider.Now"/> will be larger)</summary>
		DateTime Advance(TimeSpan step);
	}

}
