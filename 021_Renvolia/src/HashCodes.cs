namespace Renvolia
{

	/// <summary>Combines the hash codes of the fields of a value into one</summary>
	public static class HashCodes
	{

		public static int Combine(int h1, int h2)
		{
			// rotate the first hash before mixing, so that Combine(a, b) differs from Combine(b, a)
			return unchecked((((h1 << 5) | (int) ((uint) h1 >> 27)) + h1) ^ h2);
		}

		public static int Combine(int h1, int h2, int h3)
		{
			return Combine(Combine(h1, h2), h3);
		}

		public static int Combine(int h1, int h2, int h3, int h4)
		{
			return Combine(Combine(Combine(h1, h2), h3), h4);
		}

		public static int Combine(params int[] hashes)
		{
			int h = 0;
			foreach (int x in hashes) h = Combine(h, x);
			return h;
		}

	}
}
