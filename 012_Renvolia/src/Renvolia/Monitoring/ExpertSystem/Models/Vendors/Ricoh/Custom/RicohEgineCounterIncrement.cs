// ReSharper disable ConvertToAutoPropertyWhenPossible

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Custom
{
	using System;
	using System.Runtime.CompilerServices;

	/// <summary>Bits-mask indicating the behavior of the counter</summary>
	public struct RicohEgineCounterIncrement
	{
		/// <summary>Unknown</summary>
		private const int UNKNOWN_OFFSET = 0;

		/// <summary>
		/// Bit 1. Each offset is a bit position in Value, tested as 1 &lt;&lt; offset. For example,
		/// Value 10 (binary 1010) sets bits 1 and 3, so Other and IncrementWhenPaperOut are true
		/// and Unkown is false.
		/// </summary>
		private const int OTHER_OFFSET = 1;

		/// <summary>Increment</summary>
		private const int INCREMENTING_OFFSET = 2;

		/// <summary>Print when paper out</summary>
		private const int PAPER_OFFSET = 3;

		/// <summary>Double count on A3</summary>
		private const int DOUBLE_COUNT_A3_OFFSET = 4;

		/// <summary>Double count on Ledger</summary>
		private const int DOUBLE_COUNT_DLT_OFFSET = 5;

		/// <summary>Double count on the back side of 2 sided prints</summary>
		private const int DOUBLE_COUNT_DUPLEX_OFFSET = 6;

		/// <summary>Double count on A2</summary>
		private const int DOUBLE_COUNT_A2_OFFSET = 7;

		/// <summary>Value of the bitmask</summary>
		public int Value;

		/// <summary>Wraps a value in a custom struct that can be interpreted</summary>
		/// <param name="value">Original value</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RicohEgineCounterIncrement(int value)
		{
			// The raw integer is stored unmasked. Bits above 7 are kept but no property reads
			// them.
			this.Value = value;
		}

		/// <summary>Is the counter still Unknown</summary>
		public bool Unkown
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << RicohEgineCounterIncrement.UNKNOWN_OFFSET)) != 0; }
		}

		/// <summary>Is something else incrementing the counter?</summary>
		public bool Other
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << RicohEgineCounterIncrement.OTHER_OFFSET)) != 0; }
		}

		/// <summary>Is the counter incrementing normally?</summary>
		public bool Increment
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << RicohEgineCounterIncrement.INCREMENTING_OFFSET)) != 0; }
		}

		/// <summary>Is the counter increments when printing on paper but out</summary>
		public bool IncrementWhenPaperOut
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << RicohEgineCounterIncrement.PAPER_OFFSET)) != 0; }
		}

		/// <summary>Is A3 prints are double counted ?</summary>
		public bool DoubleCountA3
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << RicohEgineCounterIncrement.DOUBLE_COUNT_A3_OFFSET)) != 0; }
		}

		/// <summary>Are Ledger prints double counted ?</summary>
		public bool DoubleCountDLT
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << RicohEgineCounterIncrement.DOUBLE_COUNT_DLT_OFFSET)) != 0; }
		}

		/// <summary>Are the back-side of duplex prints double counted ?</summary>
		public bool DoubleCountDuplex
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << RicohEgineCounterIncrement.DOUBLE_COUNT_DUPLEX_OFFSET)) != 0; }
		}

		/// <summary>Are A2 prints double counted ?</summary>
		public bool DoubleCountA2
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.Value & (1 << RicohEgineCounterIncrement.DOUBLE_COUNT_A2_OFFSET)) != 0; }
		}

		/// <summary>
		/// This prints the raw integer, not the decoded flags, so logs show the bitmask as a
		/// number.
		/// </summary>
		public override string ToString()
		{
			return this.Value.ToString();
		}
	}

}
