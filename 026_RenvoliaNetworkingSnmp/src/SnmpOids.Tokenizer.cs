using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Networking.Snmp
{
	public static partial class SnmpOids
	{

		/// <summary>
		/// Being a struct, a copy keeps its own Offset, so passing the tokenizer by value never
		/// advances the caller's position.
		/// </summary>
		private struct Tokenizer
		{
			// this is a low-allocation, struct-based string tokenizer, that reads token by token, on demand, without allocating an array or string object

			/// <summary>Original string being tokenized</summary>
			public readonly string Text;
			/// <summary>Offset where a token chain starts</summary>
			public int Offset;
			/// <summary>Maximum offset where a token chain can end</summary>
			public readonly int End;

			public Tokenizer(string text)
			{
				Contract.NotNull(text);

				this.Text = text;
				this.Offset = 0;
				this.End = text.Length;
			}

			public Tokenizer(string text, int index, int count)
			{
				Contract.DoesNotOverflow(text, index, count);

				this.Text = text;
				this.Offset = index;
				this.End = index + count;
			}

			/// <summary>
			/// Counts separators only between Offset and End, not over the whole string.
			/// </summary>
			public unsafe int Count(char sep)
			{
				fixed (char* ptr = this.Text)
				{
					char* p = ptr + this.Offset;
					char* pe = ptr + this.End;
					int n = 0;
					while (p < pe)
					{
						if (*p++ == sep) ++n;
					}
					return n;
				}
			}

			/// <summary>
			/// The returned offset is the absolute index of the separator that ends the token, or
			/// End for the last token. For "1.3.6" successive reads give 1, 3, 5, then false.
			/// </summary>
			public unsafe bool TryReadNext(char sep, out int offset)
			{
				if (this.Offset >= this.End)
				{ // fin normale atteinte
					offset = this.End;
					return false;
				}

				fixed (char* ptr = this.Text)
				{
					// nous sommes au début d'un token, ou à la fin d'une chaîne

					char* p = ptr + this.Offset;
					char* pe = ptr + this.End;
					while (p < pe)
					{ // on avance jusqu'au prochain séparator
						if (*p == sep) break;
						++p;
					}

					// caclul de la longueur du token, toujours valide puisque fixed {}
					int tokenLength = (int) (p - ptr);

					// avance de 1 caractère pour sauter le séparateur, mais rester en borne pour la fin de chaîne
					this.Offset = p < pe ? tokenLength + 1 : tokenLength;

					offset = tokenLength;
					return true;
				}
			}

			public void Seek(int offset)
			{
				Contract.Between(offset, 0, this.End);
				this.Offset = offset;
			}

			/// <summary>
			/// One slot per token, so an empty string or a trailing separator throws, because the
			/// last read finds Offset already at End.
			/// </summary>
			public static int[] Tokenify(string text)
			{
				var tokenizer = new Tokenizer(text);
				int pivot;

				var res = new int[tokenizer.Count('.') + 1];
				for (int i = 0; i < res.Length; i++)
				{
					if (!tokenizer.TryReadNext('.', out pivot)) throw new InvalidOperationException();
					res[i] = pivot;
				}
				return res;
			}

		}
	}
}
