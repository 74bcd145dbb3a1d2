/*
 * Collects the operand tokens that precede an operator, copying each non-numeric token's bytes
 * into a pooled scratch buffer. Each token gets a slot recording its symbol and either its number
 * or its offset and size in the scratch. The indexer rebuilds PdfToken views from those slots.
 * Slots and scratch are rented from ArrayPool, doubled on demand and returned by Dispose, while
 * Clear resets both cursors between statements and keeps the buffers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Buffers;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Stack of PDF tokens</summary>
	/// <remarks>
	/// <para>For performance reasons, takes a copy of the <see cref="PdfToken.Value"/> in a scratch buffer.</para>
	/// <para>Call <see cref="Clear"/> between each statement to reset the stack</para>
	/// </remarks>
	[DebuggerDisplay("Count={Cursor}")]
	[DebuggerTypeProxy(typeof(DebugView))]
	public sealed class PdfTokenStack : IDisposable
	{

		/// <summary>Private byte array containing the contents of the tokens.</summary>
		/// <remarks>Has too be externally synchronized</remarks>
		byte[] Scratch;

		/// <summary>
		/// Next free byte in Scratch; the bytes before it hold the values of the tokens enqueued
		/// since the last Clear.
		/// </summary>
		int StratchCursor;

		/// <summary>
		/// Numbers keep RawNumber with Offset and Size 0; other tokens keep Offset and Size into
		/// Scratch with RawNumber 0.
		/// </summary>
		[DebuggerDisplay("[{Symbol}] @{Offset}/{Size} {RawNumber}")]
		struct Slot
		{
			public PdfSymbol Symbol;
			public int Offset;
			public int Size;
			public ulong RawNumber;
		}

		Slot[] Slots;

		/// <summary>
		/// Number of live slots; entries beyond it are stale and are only overwritten.
		/// </summary>
		int Cursor;

		public int Count => this.Cursor;

		/// <summary>Create a new stack of Pdf Tokens</summary>
		public PdfTokenStack()
		{
			this.Scratch = Array.Empty<byte>();
			this.Slots = Array.Empty<Slot>();
		}

		/// <summary>Release the stack</summary>
		public void Dispose()
		{
			var slots = this.Slots;
			var data = this.Scratch;

			this.Slots = Array.Empty<Slot>();
			this.Scratch = Array.Empty<byte>();

			ArrayPool<Slot>.Shared.Return(slots, clearArray: false);
			ArrayPool<byte>.Shared.Return(data, clearArray: false);
		}

		/// <summary>Clear the content of the stack, but keep the underlying buffers</summary>
		public void Clear()
		{
			// Zeroes just the bytes in use, so the cost follows the last statement rather than the
			// buffer's peak size.
			this.Scratch.AsSpan(0, this.StratchCursor).Fill(0);
			this.StratchCursor = 0;
			this.Cursor = 0;
		}

		/// <summary>Add a new token to the top of the stack</summary>
		public void Enqueue(in PdfToken token)
		{
			int pos = this.Cursor;
			if (pos >= this.Slots.Length) GrowSlots();

			ref var sl = ref this.Slots[pos];
			sl.Symbol = token.Symbol;

			int ofs = this.StratchCursor;
			// Number tokens and empty values take no scratch space: with StratchCursor at 10, a
			// 4-byte name gets Offset 10 and Size 4 and moves the cursor to 14.
			if (!PdfToken.IsNumber(token.Symbol) && token.Value.Length != 0)
			{
				sl.Offset = ofs;
				sl.Size = token.Value.Length;
				sl.RawNumber = 0;
				while (ofs + token.Value.Length > this.Scratch.Length) GrowScratch();
				this.StratchCursor = ofs + token.Value.Length;

				token.Value.CopyTo(this.Scratch.AsSpan(ofs));
			}
			else
			{
				sl.Offset = 0;
				sl.Size = 0;
				sl.RawNumber = token.RawNumber;
			}

			this.Cursor = pos + 1;
		}

		/// <summary>Get a token at a given position</summary>
		public PdfToken this[int index]
		{
			get
			{
				// The uint cast also rejects negative indexes, since -1 becomes 4294967295.
				if ((uint) index >= this.Cursor) throw new ArgumentOutOfRangeException(nameof(index));

				ref var sl = ref this.Slots[index];
				// The span points into Scratch, so a token read here stays valid only until a
				// later Enqueue grows and returns the buffer or Clear zeroes it.
				return new PdfToken(sl.Symbol, this.Scratch.AsSpan(sl.Offset, sl.Size), sl.RawNumber);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void GrowScratch()
		{
			// grow scratch space
			var pool = ArrayPool<byte>.Shared;
			var oldScratch = this.Scratch;
			// Starts at 1024 bytes, then doubles; the whole old array is copied so every byte
			// before StratchCursor survives, and the checked multiply throws rather than wraps.
			var newScratch = pool.Rent(Math.Max(1024, checked(oldScratch.Length * 2)));
			oldScratch.AsSpan().CopyTo(newScratch);
			this.Scratch = newScratch;
			pool.Return(oldScratch, clearArray: false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void GrowSlots()
		{
			// grow slots
			var pool = ArrayPool<Slot>.Shared;
			var oldSlots = this.Slots;
			var newSlots = pool.Rent(Math.Max(16, checked(oldSlots.Length * 2)));
			oldSlots.AsSpan().CopyTo(newSlots);
			this.Slots = newSlots;
			pool.Return(oldSlots, clearArray: false);
		}

		public override string ToString()
		{
			int n = this.Count;
			if (n == 0) return "<empty>";
			if (n == 1) return this[0].ToString();

			var sb = new System.Text.StringBuilder();
			sb.Append(this[0].ToString());
			for (int i = 1; i < n; i++)
			{
				sb.Append("; ").Append(this[i].ToString());
			}

			return sb.ToString();
		}

		private class DebugView
		{
			public DebugView(PdfTokenStack stack)
			{
				var count = stack.Count;
				var items = new MemoizedToken[count];
				for (int i = 0; i < items.Length; i++)
				{
					items[i] = new MemoizedToken(stack[i]);
				}
				this.Items = items;
			}

			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
			public MemoizedToken[] Items { get; }
		}

		/// <summary>
		/// Keeps a number as a double or text as a string, so debugger entries stay readable after
		/// the stack's buffers change.
		/// </summary>
		[DebuggerDisplay("{ToString(),nq}")]
		private sealed class MemoizedToken
		{
			public readonly PdfSymbol Symbol;
			public readonly string Literal;
			public readonly double? Number;

			public MemoizedToken(PdfToken token)
			{
				this.Symbol = token.Symbol;
				if (PdfToken.IsNumber(token.Symbol))
				{
					this.Number = token.ReadAsDouble();
				}
				else
				{
					this.Literal = token.ReadAsString();
				}
			}

			public override string ToString()
			{
				// N0 formats numbers to whole units with group separators, so decimals display
				// without their fraction.
				return $"[{this.Symbol}] {(this.Number.HasValue ? this.Number.Value.ToString("N0") : "'" + this.Literal + "'")}";
			}
		}
	}



}
