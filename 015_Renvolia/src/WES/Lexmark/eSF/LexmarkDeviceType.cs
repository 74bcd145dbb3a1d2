namespace Renvolia.WES.Lexmark.eSF
{
	using System;

	/// <summary>
	/// eSF SDK generations that a Lexmark device may run, as flags: a device whose generation is
	/// not known for sure holds every generation it may be (SDK23 is SDK2 or SDK3), and two
	/// guesses are merged by keeping the flags they share.
	/// </summary>
	[Flags]
	public enum LexmarkDeviceType
	{
		Unknown = 0,
		SDK2 = 1,
		SDK3 = 2,
		SDK4 = 4,
		SDK5 = 8,
		SDK23 = SDK2 | SDK3,
		SDK34 = SDK3 | SDK4,
		SDK45 = SDK4 | SDK5,
		SDK234 = SDK2 | SDK3 | SDK4,
		NotUnknown = SDK2 | SDK3 | SDK4 | SDK5
	}
}
