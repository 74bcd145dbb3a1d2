namespace Renvolia.Crypto
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Memory;

	/// <summary>
	/// While visiting the file to claim for the space, we'll fill this table at the same time
	/// The size is exactly defined by writableDataTable.Count
	/// 
	/// This table will include for each chunk :
	///		offsetBegin : the offset where the encrypted stream begins
	///		offsetEnd : the offset where the stream ends
	///		offsetBeginClear : the offset where the clear stream begins
	///		offsetEndClear : teh offset where the clear stream ends
	/// </summary>
	public class SecuredFileOffsetTable
	{
		/// <summary>
		/// Each entry takes 32 bytes, so 10 chunks take 320 bytes.
		/// </summary>
		public const int OFFSET_FIXED_LENGTH = 8 + 8 + 8 + 8;

		public SecuredFileOffsetTable()
		{
			Offsets = new List<(long, long, long, long)>();
		}

		public List<(long offsetBegin, long offsetEnd, long offsetBeginClear, long offsetEndClear)> Offsets { get; set; }

		/// <summary>
		/// The table is written without a count prefix. A reader must supply the entry count.
		/// </summary>
		public void Pack(ref SliceWriter sw)
		{
			sw.EnsureBytes(OFFSET_FIXED_LENGTH * Offsets.Count);

			foreach (var t in Offsets)
			{
				sw.WriteFixed64(t.offsetBegin);
				sw.WriteFixed64(t.offsetEnd);
				sw.WriteFixed64(t.offsetBeginClear);
				sw.WriteFixed64(t.offsetEndClear);
			}
		}

		/// <summary>
		/// count must match the number of packed entries. Each entry is read in the same order Pack
		/// writes it.
		/// </summary>
		public static SecuredFileOffsetTable Unpack(Slice data, int count)
		{
			var reader = new SliceReader(data);

			reader.EnsureBytes(OFFSET_FIXED_LENGTH*count);

			var table = new SecuredFileOffsetTable();

			for (int i = 0; i < count; i++)
			{
				table.Offsets.Add((
					(long)reader.ReadFixed64(), // offset begin
					(long)reader.ReadFixed64(), // offset end
					(long)reader.ReadFixed64(), // offset begin clear
					(long)reader.ReadFixed64()  // offset end clear
				));
			}

			return table;
		}
	}
}
