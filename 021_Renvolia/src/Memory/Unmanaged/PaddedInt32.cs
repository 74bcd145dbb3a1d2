using System.Runtime.InteropServices;

namespace Renvolia.Memory.Unmanaged
{

	/// <summary>32-bit integer alone in its 64-byte cache line, so that threads that write it don't slow down the fields around it</summary>
	[StructLayout(LayoutKind.Explicit, Size = 128)]
	public struct PaddedInt32
	{

		[FieldOffset(64)]
		public int Value;

		public PaddedInt32(int value)
		{
			this.Value = value;
		}

	}

}
