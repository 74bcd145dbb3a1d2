namespace Renvolia
{

	/// <summary>Combines the hash codes of the fields of a value into one</summary>
	public static class HashCodes
	{

		public static int Combine(int h1, int h2)
		{
			// the order of the values matters: Combine(a, b) and Combine(b, a) differ
			return unchecked(((h1 << 5) + h1) ^ h2);
		}

		public static int Combine(int h1, int h2, int h3)
		{
			return Combine(Combine(h1, h2), h3);
		}

		public static int Combine(int h1, int h2, int h3, int h4)
		{
			return Combine(Combine(Combine(h1, h2), h3), h4);
		}

	}

}
