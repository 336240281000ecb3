/*
 * Supplies the Deflate constant tables and the Huffman helpers built on them. The static
 * constructor fills the length and distance base and extra-bit tables and the fixed literal and
 * distance codes, then builds decoding trees from those fixed codes. An encoder turns symbol
 * frequencies into length-limited code lengths with BuildLengths or BuildLengthsLimited (sort,
 * package-merge, map back), gives them canonical bit patterns with CreateCodeTable, and shrinks
 * the length list with RunLengthEncode. A decoder turns code tables into binary trees with
 * BuildTrees. The only shared state is the static tables.
 */
using System;
namespace App.Binding
{
	internal sealed class DeflateTables
	{
		/// <summary>
		/// Sorts an int key array in place and applies every swap to an optional values array as
		/// well, so each value stays paired with its key.
		/// </summary>
		private struct ParallelSorter
		{
			private int[] keys;

			private int[] values;

			internal ParallelSorter(int[] keys, int[] values)
			{
				this.keys = keys;
				this.values = values;
			}

			/// <summary>
			/// Puts the smaller key first: after the call keys[first] &lt;= keys[second], assuming
			/// first &lt; second. Equal indexes are skipped.
			/// </summary>
			internal void CompareAndSwap(int first, int second)
			{
				if (first != second)
				{
					int key = this.keys[first];
					if (key.CompareTo(this.keys[second]) > 0)
					{
						this.keys[first] = this.keys[second];
						this.keys[second] = key;
						if (this.values != null)
						{
							int value = this.values[first];
							this.values[first] = this.values[second];
							this.values[second] = value;
						}
					}
				}
			}

			/// <summary>
			/// Sorts keys[low..high] inclusive in ascending order. The first two steps order the
			/// low, middle and high keys so the median of the three becomes the pivot.
			/// </summary>
			internal void QuickSort(int low, int high)
			{
				do
				{
					int left = low;
					int right = high;
					int middle = left + (right - left >> 1);
					this.CompareAndSwap(left, middle);
					this.CompareAndSwap(left, right);
					this.CompareAndSwap(middle, right);
					int pivot = this.keys[middle];
					do
					{
						// Scans inward from both ends. The pivot value stops each scan, so neither
						// index leaves the range.
						while (this.keys[left].CompareTo(pivot) < 0)
						{
							left++;
						}
						while (pivot.CompareTo(this.keys[right]) < 0)
						{
							right--;
						}
						if (left > right)
						{
							break;
						}
						if (left < right)
						{
							int key = this.keys[left];
							this.keys[left] = this.keys[right];
							this.keys[right] = key;
							if (this.values != null)
							{
								int value = this.values[left];
								this.values[left] = this.values[right];
								this.values[right] = value;
							}
						}
						left++;
						right--;
					}
					while (left <= right);
					// Recurses into the smaller partition and loops on the larger one, which keeps
					// the stack depth logarithmic.
					if (right - low <= high - left)
					{
						if (low < right)
						{
							this.QuickSort(low, right);
						}
						low = left;
					}
					else
					{
						if (left < high)
						{
							this.QuickSort(left, high);
						}
						high = right;
					}
				}
				while (low < high);
			}
		}

		private sealed class HuffmanTreeBuilder
		{
			/// <summary>
			/// Returns a code length for every symbol, with at most maxLength bits. A symbol with
			/// zero frequency gets length 0.
			/// </summary>
			internal static int[] BuildHuffmanLengths(int[] frequencies, int maxLength)
			{
				int[] indices = new int[frequencies.Length];
				for (int i = 0; i < indices.Length; i++)
				{
					indices[i] = i;
				}
				int[] sorted = new int[frequencies.Length];
				Array.Copy(frequencies, sorted, frequencies.Length);
				// The indices array goes through the sort alongside the copied frequencies. It
				// records where each sorted weight came from.
				DeflateTables.ParallelSorter sorter = new DeflateTables.ParallelSorter(sorted, indices);
				sorter.QuickSort(0, sorted.Length - 1);
				int start = 0;
				// Zero frequencies sort to the front and are skipped. For example, frequencies
				// {0,5,0,2} sort to {0,0,2,5}, start becomes 2 and nonZero is {2,5}.
				while (start < sorted.Length && sorted[start] == 0)
				{
					start++;
				}
				int[] nonZero = new int[sorted.Length - start];
				Array.Copy(sorted, start, nonZero, 0, nonZero.Length);
				// With no used symbol, every length stays 0. A single used symbol still needs a
				// one-bit code, so it gets length 1 instead of going through package-merge.
				int[] lengths = (nonZero.Length == 0) ? new int[0] : ((nonZero.Length != 1) ? DeflateTables.HuffmanTreeBuilder.PackageMerge(nonZero, maxLength) : new int[]
				{
					1
				});
				int[] result = new int[frequencies.Length];
				for (int j = 0; j < lengths.Length; j++)
				{
					// Maps each length back to its original symbol. Because nonZero[j] came from
					// sorted[j + start], the matching index is indices[j + start].
					result[indices[j + start]] = lengths[j];
				}
				return result;
			}

			/// <summary>
			/// Package-merge over ascending weights. Level 0 holds the leaves. Each further level
			/// merges the leaves with the packages made from pairs of the level below, and an
			/// unpaired last item is dropped.
			/// </summary>
			private static int[] PackageMerge(int[] weights, int maxLength)
			{
				int count = weights.Length;
				int[][] levels = new int[maxLength][];
				levels[0] = weights;
				int[] packages = new int[weights.Length / 2];
				for (int i = 0; i < packages.Length; i++)
				{
					packages[i] = weights[i * 2] + weights[i * 2 + 1];
				}
				for (int level = 1; level < maxLength; level++)
				{
					// Merge puts a leaf ahead of a package of equal weight, since the weights
					// array is passed second. The backtrack below relies on that order when it
					// tells leaves from packages by weight.
					int[] merged = DeflateTables.HuffmanTreeBuilder.Merge(packages, weights);
					levels[level] = merged;
					packages = new int[merged.Length / 2];
					for (int j = 0; j < packages.Length; j++)
					{
						packages[j] = merged[j * 2] + merged[j * 2 + 1];
					}
				}
				int[] lengths = new int[count];
				// An optimal code for n symbols selects the first 2(n-1) items of the top level.
				// So taken starts at n-1 pairs.
				int taken = count - 1;
				for (int level = maxLength - 1; level >= 0; level--)
				{
					int[] items = levels[level];
					int packageCount = 0;
					int leaf = 0;
					// Among the selected items, one that equals the next leaf weight is a leaf,
					// and that leaf's length grows by one. Every other item is a package. The
					// number of packages becomes the count of pairs to select at the level below.
					for (int k = 0; k < taken * 2; k++)
					{
						if (leaf < weights.Length && weights[leaf] == items[k])
						{
							lengths[leaf]++;
							leaf++;
						}
						else
						{
							packageCount++;
						}
					}
					taken = packageCount;
				}
				return lengths;
			}

			/// <summary>
			/// Stable two-way merge of two ascending arrays. On a tie the element from second goes
			/// first.
			/// </summary>
			private static int[] Merge(int[] first, int[] second)
			{
				int[] merged = new int[first.Length + second.Length];
				int i = 0;
				int j = 0;
				int next = 0;
				while (i < first.Length && j < second.Length)
				{
					if (first[i] < second[j])
					{
						merged[next++] = first[i++];
					}
					else
					{
						merged[next++] = second[j++];
					}
				}
				while (i < first.Length)
				{
					merged[next++] = first[i++];
				}
				while (j < second.Length)
				{
					merged[next++] = second[j++];
				}
				return merged;
			}
		}

		/// <summary>
		/// A code together with the symbol it belongs to, used while BuildNode splits codes into
		/// subtrees.
		/// </summary>
		private struct TreeEntry
		{
			internal HuffmanCode Code;

			internal ushort Position;
		}

		internal static HuffmanCode[] FixedLiteralCodes;

		internal static HuffmanCode[] FixedDistanceCodes;

		/// <summary>
		/// Decoding trees for the fixed literal/length and distance codes, built at the end of the
		/// static constructor from the two fixed code arrays.
		/// </summary>
		internal static TreePair FixedTrees;

		/// <summary>
		/// The order in which the lengths for the code-length alphabet appear in a dynamic block
		/// header.
		/// </summary>
		internal static readonly int[] CodeLengthOrder;

		internal static readonly int[] LengthBase;

		internal static readonly int[] LengthExtraBits;

		internal static readonly int[] DistanceBase;

		internal static readonly int[] DistanceExtraBits;

		static DeflateTables()
		{
			DeflateTables.FixedLiteralCodes = new HuffmanCode[288];
			DeflateTables.FixedDistanceCodes = new HuffmanCode[32];
			DeflateTables.CodeLengthOrder = new int[]
			{
				16,
				17,
				18,
				0,
				8,
				7,
				9,
				6,
				10,
				5,
				11,
				4,
				12,
				3,
				13,
				2,
				14,
				1,
				15
			};
			DeflateTables.LengthBase = new int[]
			{
				3,
				4,
				5,
				6,
				7,
				8,
				9,
				10,
				11,
				13,
				15,
				17,
				19,
				23,
				27,
				31,
				35,
				43,
				51,
				59,
				67,
				83,
				99,
				115,
				131,
				163,
				195,
				227,
				258
			};
			DeflateTables.LengthExtraBits = new int[29];
			// The length extra bits are 0 for codes 0 to 7. They rise by one every fourth code
			// from code 8, reaching 5 for codes 24 to 27. Index 28 (length 258) stays 0.
			int lengthCode = 8;
			int lengthBits = 0;
			while (lengthCode < 28)
			{
				if (lengthCode % 4 == 0)
				{
					lengthBits++;
				}
				DeflateTables.LengthExtraBits[lengthCode] = lengthBits;
				lengthCode++;
			}
			DeflateTables.DistanceBase = new int[]
			{
				1,
				2,
				3,
				4,
				5,
				7,
				9,
				13,
				17,
				25,
				33,
				49,
				65,
				97,
				129,
				193,
				257,
				385,
				513,
				769,
				1025,
				1537,
				2049,
				3073,
				4097,
				6145,
				8193,
				12289,
				16385,
				24577
			};
			DeflateTables.DistanceExtraBits = new int[30];
			// The distance extra bits are 0 for codes 0 to 3. They rise by one every second code
			// from code 4, reaching 13 for codes 28 and 29.
			int distanceCode = 4;
			int distanceBits = 0;
			while (distanceCode < 30)
			{
				if (distanceCode % 2 == 0)
				{
					distanceBits++;
				}
				DeflateTables.DistanceExtraBits[distanceCode] = distanceBits;
				distanceCode++;
			}
			// Builds the fixed literal/length code. Symbols 0 to 143 use 8 bits starting at
			// 00110000, 144 to 255 use 9 bits starting at 110010000, 256 to 279 use 7 bits
			// starting at 0, and 280 to 287 use 8 bits starting at 11000000.
			for (int i = 0; i <= 143; i++)
			{
				DeflateTables.FixedLiteralCodes[i].Bits = 48 + i;
				DeflateTables.FixedLiteralCodes[i].Length = 8;
			}
			for (int j = 144; j <= 255; j++)
			{
				DeflateTables.FixedLiteralCodes[j].Bits = 400 + j - 144;
				DeflateTables.FixedLiteralCodes[j].Length = 9;
			}
			for (int k = 256; k <= 279; k++)
			{
				DeflateTables.FixedLiteralCodes[k].Bits = k - 256;
				DeflateTables.FixedLiteralCodes[k].Length = 7;
			}
			for (int l = 280; l <= 287; l++)
			{
				DeflateTables.FixedLiteralCodes[l].Bits = 192 + l - 280;
				DeflateTables.FixedLiteralCodes[l].Length = 8;
			}
			for (int m = 0; m <= 31; m++)
			{
				DeflateTables.FixedDistanceCodes[m].Bits = m;
				DeflateTables.FixedDistanceCodes[m].Length = 5;
			}
			// This must come last, because BuildTrees reads the code arrays filled above.
			DeflateTables.FixedTrees = DeflateTables.BuildTrees(DeflateTables.FixedLiteralCodes, DeflateTables.FixedDistanceCodes);
		}

		/// <summary>
		/// Iterates over first.Length, so second must be at least that long.
		/// </summary>
		internal static int DotProduct(int[] first, int[] second)
		{
			int sum = 0;
			for (int i = 0; i < first.Length; i++)
			{
				sum += first[i] * second[i];
			}
			return sum;
		}

		/// <summary>
		/// Size in bits of the Huffman codes alone under the fixed codes. Extra bits are not
		/// counted. The count arrays must not be longer than 288 and 32.
		/// </summary>
		internal static int CalculateBitCost(int[] literalCounts, int[] distanceCounts)
		{
			int cost = 0;
			for (int i = 0; i < literalCounts.Length; i++)
			{
				cost += literalCounts[i] * DeflateTables.FixedLiteralCodes[i].Length;
			}
			for (int j = 0; j < distanceCounts.Length; j++)
			{
				cost += distanceCounts[j] * DeflateTables.FixedDistanceCodes[j].Length;
			}
			return cost;
		}

		internal static HuffmanCode[] CreateCodeTable(int[] lengths)
		{
			HuffmanCode[] codes = new HuffmanCode[lengths.Length];
			for (int i = 0; i < lengths.Length; i++)
			{
				codes[i].Length = lengths[i];
			}
			DeflateTables.AssignCanonicalCodes(codes);
			return codes;
		}

		/// <summary>
		/// Assigns canonical Deflate codes. Codes of the same length are consecutive in symbol
		/// order, and each length starts right after the shorter lengths. The array must be
		/// non-empty, because codes[0] is read first.
		/// </summary>
		internal static void AssignCanonicalCodes(HuffmanCode[] codes)
		{
			int maxLength = codes[0].Length;
			for (int i = 1; i < codes.Length; i++)
			{
				if (maxLength < codes[i].Length)
				{
					maxLength = codes[i].Length;
				}
			}
			int[] lengthCounts = new int[maxLength + 1];
			for (int j = 0; j < codes.Length; j++)
			{
				lengthCounts[codes[j].Length]++;
			}
			int[] nextCode = new int[maxLength + 1];
			int code = 0;
			// Zero-length entries are counted above but must not use up code space, so their count
			// is cleared.
			lengthCounts[0] = 0;
			for (int k = 1; k <= maxLength; k++)
			{
				// Shift binds looser than plus here, so this is (code + count of the previous
				// length) << 1. For lengths {2,1,3,3}, nextCode is 0, 2 and 6 for lengths 1, 2 and
				// 3. The symbols get 10, 0, 110 and 111.
				code = code + lengthCounts[k - 1] << 1;
				nextCode[k] = code;
			}
			for (int l = 0; l < codes.Length; l++)
			{
				int length = codes[l].Length;
				if (length != 0)
				{
					codes[l].Bits = nextCode[length];
					nextCode[length]++;
				}
			}
		}

		internal static TreePair BuildTrees(HuffmanCode[] literals, HuffmanCode[] distances)
		{
			return new TreePair
			{
				Literals = DeflateTables.BuildTree(literals),
				Distances = DeflateTables.BuildTree(distances)
			};
		}

		/// <summary>
		/// Builds a binary decoding tree from the codes that have a nonzero length. Position keeps
		/// the original symbol index.
		/// </summary>
		internal static HuffmanTree BuildTree(HuffmanCode[] codes)
		{
			int count = 0;
			DeflateTables.TreeEntry[] entries = new DeflateTables.TreeEntry[codes.Length];
			for (int i = 0; i < codes.Length; i++)
			{
				if (codes[i].Length > 0)
				{
					DeflateTables.TreeEntry entry = default(DeflateTables.TreeEntry);
					entry.Code = codes[i];
					entry.Position = (ushort)i;
					entries[count++] = entry;
				}
			}
			return DeflateTables.BuildNode(entries, count, 0, 0);
		}

		/// <summary>
		/// Each node looks at the entries whose first depth bits equal prefix. An entry whose full
		/// code is exactly prefix makes this node a leaf. The others are split by their next bit,
		/// counted from the most significant end, into the Zero and One subtrees.
		/// </summary>
		private static HuffmanTree BuildNode(DeflateTables.TreeEntry[] entries, int count, int prefix, int depth)
		{
			DeflateTables.TreeEntry[] zeros = new DeflateTables.TreeEntry[count];
			DeflateTables.TreeEntry[] ones = new DeflateTables.TreeEntry[count];
			HuffmanTree tree = new HuffmanTree();
			tree.IsLeaf = false;
			int oneCount = 0;
			int zeroCount = 0;
			for (int i = 0; i < count; i++)
			{
				DeflateTables.TreeEntry entry = entries[i];
				if (entry.Code.Length == depth && entry.Code.Bits == prefix)
				{
					tree.IsLeaf = true;
					tree.Symbol = entry.Position;
				}
				else if ((entry.Code.Bits >> entry.Code.Length - depth - 1 & 1) != 0)
				{
					ones[oneCount++] = entry;
				}
				else
				{
					zeros[zeroCount++] = entry;
				}
			}
			if (!tree.IsLeaf)
			{
				if (zeroCount > 0)
				{
					tree.Zero = DeflateTables.BuildNode(zeros, zeroCount, prefix << 1, depth + 1);
				}
				if (oneCount > 0)
				{
					tree.One = DeflateTables.BuildNode(ones, oneCount, prefix << 1 | 1, depth + 1);
				}
			}
			return tree;
		}

		/// <summary>
		/// symbol must be a length code from 257 to 285.
		/// </summary>
		internal static void GetLengthBase(int symbol, out int baseLength, out int extraBits)
		{
			baseLength = DeflateTables.LengthBase[symbol - 257];
			extraBits = DeflateTables.LengthExtraBits[symbol - 257];
		}

		internal static void GetLengthSymbol(int length, out int symbol, out int extraValue, out int extraBits)
		{
			// When the length is not an exact base, the complement of the insertion point minus
			// one picks the largest base below it. For length 20, 23 sits at index 13, so index
			// becomes 12 (base 19). The result is symbol 269 with extra value 1 in 2 bits. A
			// length of 258 is found exactly at index 28.
			int index = Array.BinarySearch(DeflateTables.LengthBase, length);
			if (index < 0)
			{
				index = ~index - 1;
			}
			symbol = index + 257;
			extraValue = length - DeflateTables.LengthBase[index];
			extraBits = DeflateTables.LengthExtraBits[index];
		}

		internal static void GetDistanceSymbol(int distance, out int symbol, out int extraValue, out int extraBits)
		{
			// Uses the same lookup. Distance 100 lands on index 13 (base 97), which gives symbol
			// 13 with extra value 3 in 5 bits.
			int index = Array.BinarySearch(DeflateTables.DistanceBase, distance);
			if (index < 0)
			{
				index = ~index - 1;
			}
			symbol = index;
			extraValue = distance - DeflateTables.DistanceBase[index];
			extraBits = DeflateTables.DistanceExtraBits[index];
		}

		public DeflateTables()
		{
		}

		internal static int[] BuildLengthsLimited(int[] frequencies, int maxLength)
		{
			return DeflateTables.HuffmanTreeBuilder.BuildHuffmanLengths(frequencies, maxLength);
		}

		internal static int[] BuildLengths(int[] frequencies)
		{
			return DeflateTables.HuffmanTreeBuilder.BuildHuffmanLengths(frequencies, 15);
		}

		/// <summary>
		/// Extra bits after the code-length repeat symbols: 16 takes 2, 17 takes 3, 18 takes 7, and
		/// every other symbol takes none.
		/// </summary>
		internal static int GetCodeLengthExtraBits(int symbol)
		{
			int result;
			if (symbol != 16)
			{
				if (symbol == 17)
				{
					result = 3;
				}
				else if (symbol != 18)
				{
					result = 0;
				}
				else
				{
					result = 7;
				}
			}
			else
			{
				result = 2;
			}
			return result;
		}

		/// <summary>
		/// Turns a slice of code lengths into code-length symbols. Each repeat symbol is followed
		/// by its repeat count, written as a separate value.
		/// </summary>
		internal static int[] RunLengthEncode(int[] lengths, int offset, int count)
		{
			BitWriter writer = new BitWriter();
			int i = 0;
			while (i < count)
			{
				int value = lengths[offset + i];
				if (value == 0)
				{
					int run = 0;
					do
					{
						run++;
					}
					while (i + run < count && run < 138 && lengths[offset + i + run] == 0);
					// One or two zeros are written literally. Runs of 3 to 10 use 17, and runs of
					// 11 to 138 use 18. For example, 20 zeros become 18 followed by 9.
					if (run < 3)
					{
						if (run >= 1)
						{
							writer.Write(0);
						}
						if (run >= 2)
						{
							writer.Write(0);
						}
					}
					else if (run < 11)
					{
						writer.Write(17);
						writer.Write(run - 3);
					}
					else
					{
						writer.Write(18);
						writer.Write(run - 11);
					}
					i += run;
				}
				else
				{
					int current = lengths[offset + i++];
					writer.Write(current);
					int repeat = 0;
					// Counts up to 6 copies of the value just written, the most symbol 16 can
					// express (3 plus 2 bits). With fewer than 3 copies, i is not advanced, so
					// those copies are written literally on the next passes. For example, lengths
					// 5,5,5,5,5 become 5, 16, 1.
					while (i + repeat < count && repeat < 6 && lengths[offset + i + repeat] == current)
					{
						repeat++;
					}
					if (repeat >= 3)
					{
						writer.Write(16);
						writer.Write(repeat - 3);
						i += repeat;
					}
				}
			}
			return writer.ToArray();
		}
	}
}
