/*
 * Decompresses a bit-packed, DEFLATE-style stream. Inflate pumps decoded bytes from an
 * InflateStream into an output stream, and InflateStream reads block headers and decodes stored or
 * Huffman-coded blocks. BitReader supplies bits least-significant first, and OutputWindow keeps
 * recent output so back-references can be copied. Read alternates between ReadBlockHeader and
 * InflateBlock, resetting blockType to -1 whenever a block yields nothing. A match cut short by
 * the caller's count is kept in matchLength and matchDistance and finished on the next Read.
 */
using System;
using System.IO;

namespace App.Binding
{
	internal sealed class Inflater
	{
		/// <summary>
		/// Loops until Read returns 0, which Read does only after the final block has been used up.
		/// </summary>
		public static void Inflate(Stream input, Stream output)
		{
			byte[] buffer = new byte[4096];
			Inflater.InflateStream inflateStream = new Inflater.InflateStream(input);
			int read;
			while ((read = inflateStream.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, read);
			}
		}

		public sealed class InflateStream
		{
			public InflateStream(Stream input)
			{
				this.reader = new Inflater.BitReader(input);
			}

			/// <summary>
			/// Fills the buffer across block boundaries and returns fewer than count bytes only
			/// once the stream is finished. A zero return from InflateBlock marks the block as
			/// spent, and blockType -1 forces a new header on the next pass.
			/// </summary>
			public int Read(byte[] buffer, int offset, int count)
			{
				if (count == 0 || this.finished)
				{
					return 0;
				}
				int total = 0;
				while (total < count)
				{
					while (this.blockType < 0 && !this.finished)
					{
						this.finished = !this.ReadBlockHeader();
					}
					if (this.finished)
					{
						break;
					}
					int read = this.InflateBlock(buffer, offset + total, count - total);
					if (read > 0)
					{
						total += read;
					}
					else
					{
						this.blockType = -1;
					}
				}
				return total;
			}

			/// <summary>
			/// Returns false when the previous block was final, which Read turns into finished. The
			/// header is 1 final bit, then 3 type bits: 1 is stored, 6 uses the fixed trees and 5
			/// carries its own tree description. Any other type leaves table and storedRemaining as
			/// they were.
			/// </summary>
			private bool ReadBlockHeader()
			{
				if (this.isFinalBlock)
				{
					return false;
				}
				this.blockStart = this.reader.BitPosition;
				this.isFinalBlock = this.reader.ReadBits(1) > 0;
				this.blockType = this.reader.ReadBits(3);
				if (this.blockType == 1)
				{
					this.reader.AlignToByte();
					// The 16-bit field XORed with this constant gives the stored block's byte
					// count.
					this.storedRemaining = this.reader.ReadBits(16) ^ 54933;
					this.table = null;
					// Marking stored blocks as ended keeps the Huffman branch of InflateBlock from
					// running. These blocks end when storedRemaining reaches zero and InflateBlock
					// returns 0.
					this.endOfBlock = true;
				}
				else if (this.blockType == 6)
				{
					this.storedRemaining = 0;
					this.table = DeflateTables.FixedTrees;
					this.endOfBlock = false;
				}
				else if (this.blockType == 5)
				{
					HuffmanCode[] literals;
					HuffmanCode[] distances;
					this.ReadDynamicTables(this.reader, out literals, out distances);
					this.storedRemaining = 0;
					this.table = DeflateTables.BuildTrees(literals, distances);
					this.endOfBlock = false;
				}
				this.blockEnd = this.reader.BitPosition;
				return true;
			}

			/// <summary>
			/// Returns the number of bytes written in this call, where 0 means the block is
			/// exhausted. Huffman decoding stops at symbol 256, and endOfBlock then keeps later
			/// calls returning 0. Symbols 257 to 285 are length codes followed by a distance code,
			/// and larger symbols produce no output.
			/// </summary>
			private int InflateBlock(byte[] buffer, int offset, int count)
			{
				int start = offset;
				if (this.blockType == 1)
				{
					if (this.storedRemaining > 0)
					{
						int length = Math.Min(count, this.storedRemaining);
						this.reader.ReadRaw(buffer, offset, length);
						this.window.WriteBytes(buffer, offset, length);
						this.storedRemaining -= length;
						count -= length;
						offset += length;
					}
				}
				else if (!this.endOfBlock)
				{
					// A match left over because the previous call's buffer filled up is finished
					// before new symbols are decoded.
					if (this.matchLength > 0)
					{
						this.CopyMatch(buffer, ref offset, ref count);
					}
					while (count > 0)
					{
						int symbol = Inflater.InflateStream.DecodeSymbol(this.reader, this.table.Literals);
						this.endOfBlock = (symbol == 256);
						if (this.endOfBlock)
						{
							break;
						}
						if (symbol < 256)
						{
							buffer[offset++] = (byte)symbol;
							this.window.WriteByte((byte)symbol);
							count--;
						}
						else if (symbol <= 285)
						{
							int length = Inflater.InflateStream.DecodeLength(this.reader, symbol);
							this.matchDistance = Inflater.InflateStream.DecodeDistance(this.reader, this.table.Distances);
							this.matchLength = length;
							this.CopyMatch(buffer, ref offset, ref count);
						}
					}
				}
				this.blockEnd = this.reader.BitPosition;
				return offset - start;
			}

			/// <summary>
			/// Copies min(matchLength, count) bytes. The history chunk is at most distance bytes
			/// long, and repeating it reproduces overlapping matches. With history 'ab', distance 2
			/// and length 5, 'ab' is written twice and then 'a', giving 'ababa'. Each piece also
			/// goes into the window, and any remainder stays in matchLength.
			/// </summary>
			private void CopyMatch(byte[] buffer, ref int offset, ref int count)
			{
				int length = Math.Min(this.matchLength, count);
				byte[] chunk = this.window.CopyFromHistory(this.matchDistance, Math.Min(length, this.matchDistance));
				count -= length;
				this.matchLength -= length;
				while (length > chunk.Length)
				{
					Array.Copy(chunk, 0, buffer, offset, chunk.Length);
					offset += chunk.Length;
					length -= chunk.Length;
					this.window.WriteBytes(chunk, 0, chunk.Length);
				}
				Array.Copy(chunk, 0, buffer, offset, length);
				offset += length;
				this.window.WriteBytes(chunk, 0, length);
			}

			/// <summary>
			/// Discards bytes through Read in 1024-byte pieces and returns true only if all count
			/// bytes were skipped before the stream ended.
			/// </summary>
			public bool SkipBytes(int count)
			{
				byte[] buffer = new byte[1024];
				while (count > 0)
				{
					int read = this.Read(buffer, 0, Math.Min(1024, count));
					if (read <= 0)
					{
						break;
					}
					count -= read;
				}
				return count <= 0;
			}

			/// <summary>
			/// Decodes and discards everything up to the end of the final block.
			/// </summary>
			public void Drain()
			{
				byte[] buffer = new byte[1024];
				while (this.Read(buffer, 0, 1024) > 0)
				{
				}
			}

			/// <summary>
			/// Walks from the root, taking One on a 1 bit and Zero on a 0 bit, until it reaches a
			/// leaf.
			/// </summary>
			private static int DecodeSymbol(Inflater.BitReader reader, HuffmanTree node)
			{
				while (node != null && !node.IsLeaf)
				{
					node = ((reader.ReadBits(1) > 0) ? node.One : node.Zero);
				}
				return node.Symbol;
			}

			/// <summary>
			/// The symbol maps through GetLengthBase to a base length, plus extraBits raw bits read
			/// after the symbol.
			/// </summary>
			private static int DecodeLength(Inflater.BitReader reader, int symbol)
			{
				int baseLength;
				int extraBits;
				DeflateTables.GetLengthBase(symbol, out baseLength, out extraBits);
				if (extraBits > 0)
				{
					return baseLength + reader.ReadBits(extraBits);
				}
				return baseLength;
			}

			private static int DecodeDistance(Inflater.BitReader reader, HuffmanTree node)
			{
				int symbol = Inflater.InflateStream.DecodeSymbol(reader, node);
				int baseDistance = DeflateTables.DistanceBase[symbol];
				int extraBits = DeflateTables.DistanceExtraBits[symbol];
				if (extraBits <= 0)
				{
					return baseDistance;
				}
				return baseDistance + reader.ReadBits(extraBits);
			}

			/// <summary>
			/// Reads the block's trees as follows: 5 bits give the literal count minus 257, 5 bits
			/// the distance count minus 1, and 4 bits the code-length count minus 4. Then 3-bit
			/// lengths follow in CodeLengthOrder, and unlisted entries stay 0. One run of lengths
			/// covers both alphabets and is split at literalCount.
			/// </summary>
			private void ReadDynamicTables(Inflater.BitReader reader, out HuffmanCode[] literals, out HuffmanCode[] distances)
			{
				int literalCount = reader.ReadBits(5) + 257;
				int distanceCount = reader.ReadBits(5) + 1;
				int codeLengthCount = reader.ReadBits(4) + 4;
				int[] order = DeflateTables.CodeLengthOrder;
				int[] codeLengthLengths = new int[19];
				for (int i = 0; i < codeLengthCount; i++)
				{
					codeLengthLengths[order[i]] = reader.ReadBits(3);
				}
				HuffmanTree codeLengthTree = DeflateTables.BuildTree(DeflateTables.CreateCodeTable(codeLengthLengths));
				int[] lengths = Inflater.InflateStream.ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
				literals = new HuffmanCode[literalCount];
				for (int i = 0; i < literalCount; i++)
				{
					literals[i].Length = lengths[i];
				}
				DeflateTables.AssignCanonicalCodes(literals);
				distances = new HuffmanCode[distanceCount];
				for (int i = 0; i < distanceCount; i++)
				{
					distances[i].Length = lengths[i + literalCount];
				}
				DeflateTables.AssignCanonicalCodes(distances);
			}

			/// <summary>
			/// Symbols 0-15 are lengths. 16 repeats the previous length 3-6 times, while 17 leaves
			/// 3-10 zeros and 18 leaves 11-138, relying on the array starting zeroed. For example,
			/// 18 with extra bits 5 covers 16 entries, since index gains repeat-1 plus the shared
			/// increment.
			/// </summary>
			private static int[] ReadCodeLengths(Inflater.BitReader reader, HuffmanTree tree, int count)
			{
				int[] lengths = new int[count];
				int index = 0;
				while (index < count)
				{
					int symbol = Inflater.InflateStream.DecodeSymbol(reader, tree);
					if (symbol < 16)
					{
						lengths[index] = symbol;
					}
					else if (symbol == 16)
					{
						int repeat = reader.ReadBits(2) + 3;
						for (int i = 0; i < repeat; i++)
						{
							lengths[index + i] = lengths[index - 1];
						}
						index += repeat - 1;
					}
					else if (symbol == 17)
					{
						int repeat = reader.ReadBits(3) + 3;
						index += repeat - 1;
					}
					else if (symbol == 18)
					{
						int repeat = reader.ReadBits(7) + 11;
						index += repeat - 1;
					}
					index++;
				}
				return lengths;
			}

			private Inflater.BitReader reader;

			/// <summary>
			/// Holds the literal and distance trees of the current block; it is null for stored
			/// blocks.
			/// </summary>
			private TreePair table;

			private bool isFinalBlock;

			private int storedRemaining;

			/// <summary>
			/// Bit position where the current block's header began.
			/// </summary>
			private long blockStart;

			/// <summary>
			/// Reader position after the latest header or InflateBlock call.
			/// </summary>
			private long blockEnd;

			private bool finished;

			private int matchLength;

			private bool endOfBlock;

			private Inflater.OutputWindow window = new Inflater.OutputWindow(32769);

			/// <summary>
			/// -1 means no block is active and a header must be read next.
			/// </summary>
			private int blockType = -1;

			private int matchDistance = -1;
		}

		private sealed class BitReader
		{
			internal BitReader(Stream stream)
			{
				this.stream = stream;
			}

			/// <summary>
			/// Whole bytes are appended above the buffered bits, the count bits after bitsConsumed
			/// are returned, and consumed bytes are shifted out. Afterwards fewer than 8 unread
			/// bits remain buffered. At end of input ReadByte gives -1, and the checked cast throws
			/// OverflowException.
			/// </summary>
			internal int ReadBits(int count)
			{
				this.BitPosition += count;
				int needed = count - (this.bitsAvailable - this.bitsConsumed);
				while (needed > 0)
				{
					this.bitBuffer |= checked((uint)this.stream.ReadByte()) << this.bitsAvailable;
					this.bitsAvailable += 8;
					needed -= 8;
				}
				int result = (int)(this.bitBuffer >> this.bitsConsumed) & ((1 << count) - 1);
				this.bitsConsumed += count;
				if (this.bitsAvailable == this.bitsConsumed)
				{
					this.bitsAvailable = 0;
					this.bitsConsumed = 0;
					this.bitBuffer = 0u;
					return result;
				}
				if (this.bitsConsumed >= 8)
				{
					this.bitBuffer >>= this.bitsConsumed;
					this.bitsAvailable -= this.bitsConsumed;
					this.bitsConsumed = 0;
				}
				return result;
			}

			/// <summary>
			/// Drops the unread rest of the current byte and counts it in BitPosition. Because
			/// ReadBits leaves fewer than 8 unread bits, no whole byte is lost before ReadRaw reads
			/// the stream directly.
			/// </summary>
			internal void AlignToByte()
			{
				if (this.bitsAvailable != this.bitsConsumed)
				{
					this.BitPosition += this.bitsAvailable - this.bitsConsumed;
				}
				this.bitsAvailable = 0;
				this.bitsConsumed = 0;
				this.bitBuffer = 0u;
			}

			/// <summary>
			/// Stops at count bytes or at end of stream, and BitPosition grows by eight times the
			/// bytes actually read.
			/// </summary>
			internal void ReadRaw(byte[] buffer, int offset, int count)
			{
				int read = 0;
				int got;
				while (read < count && (got = this.stream.Read(buffer, offset + read, count - read)) > 0)
				{
					read += got;
				}
				this.BitPosition += read << 3;
			}

			private uint bitBuffer;

			private int bitsConsumed;

			private int bitsAvailable;

			private Stream stream;

			internal long BitPosition;
		}

		private sealed class OutputWindow
		{
			internal OutputWindow(int size)
			{
				this.Size = size;
				this.buffer = new byte[size];
			}

			internal void WriteByte(byte value)
			{
				this.buffer[this.position++] = value;
				if (this.position >= this.Size)
				{
					this.position = 0;
				}
				this.TotalWritten += 1L;
			}

			/// <summary>
			/// Keeps only the last Size bytes. A run of at least Size bytes fills the buffer from
			/// its tail and resets position, while a run crossing the end is split into a tail
			/// piece and a piece starting at index 0.
			/// </summary>
			internal void WriteBytes(byte[] data, int offset, int count)
			{
				this.TotalWritten += count;
				if (count >= this.Size)
				{
					Array.Copy(data, offset + count - this.Size, this.buffer, 0, this.Size);
					this.position = 0;
					return;
				}
				if (this.position + count > this.Size)
				{
					int firstPart = this.Size - this.position;
					int secondPart = this.position + count - this.Size;
					Array.Copy(data, offset, this.buffer, this.position, firstPart);
					Array.Copy(data, offset + firstPart, this.buffer, 0, secondPart);
					this.position = secondPart;
					return;
				}
				Array.Copy(data, offset, this.buffer, this.position, count);
				this.position += count;
				if (this.position == this.Size)
				{
					this.position = 0;
				}
			}

			/// <summary>
			/// Returns length bytes starting distance back from position, and callers keep length
			/// at most distance. When distance passes position the start wraps: with Size 10,
			/// position 3, distance 5 and length 4, indices 8-9 and then 0-1 are returned.
			/// </summary>
			internal byte[] CopyFromHistory(int distance, int length)
			{
				byte[] result = new byte[length];
				if (this.position >= distance)
				{
					Array.Copy(this.buffer, this.position - distance, result, 0, length);
					return result;
				}
				int wrapped = distance - this.position;
				if (wrapped < length)
				{
					Array.Copy(this.buffer, this.Size - wrapped, result, 0, wrapped);
					Array.Copy(this.buffer, 0, result, wrapped, length - wrapped);
				}
				else
				{
					Array.Copy(this.buffer, this.Size - wrapped, result, 0, length);
				}
				return result;
			}

			private byte[] buffer;

			private int position;

			internal int Size;

			/// <summary>
			/// Counts every byte ever written, unlike position, which wraps.
			/// </summary>
			internal long TotalWritten;
		}
	}
}
