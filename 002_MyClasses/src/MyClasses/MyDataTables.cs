/*
 * Maps fixed integer keys to integer values, read one at a time through GetInt.
 */
#region	Directives
	using System.Collections.Generic;
#endregion

internal static class DataTables {
    private static readonly Dictionary<int, int> values = new Dictionary<int, int> {
        { 4, 0x40 },
        { 5, 0 }, { 6, 1 }, { 13, 2 }, { 16, 3 }, { 19, 4 }, { 24, 5 },
        { 27, 6 }, { 30, 7 }, { 33, 8 }, { 38, 9 }, { 42, 10 },
        { 45, 11 }, { 47, 12 }, { 49, 13 }, { 52, 14 }, { 55, 15 },
        { 57, 16 }, { 60, 17 }, { 62, 18 }, { 64, 19 }, { 67, 20 },
        { 73, 24 },
        { 87, 16777216 }, { 88, 65536 }, { 89, 256 },
        { 90, 0x2E }, { 91, 0x50 }, { 92, 0x7F },
        { 97, 500 },
        { 109, 0x78 },
        { 159, 0x27 },
        { 178, 0xFF }, { 179, -1 },
        { 180, 115200 }, { 181, 1000 }, { 182, 1000 },
        { 183, 4095 }, { 184, 3000 },
        { 185, 0x7DF }, { 186, 0x3E }, { 187, 0x80 }
    };

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for an unlisted key such as 7, so
    /// GetInt(5) returning 0 or GetInt(179) returning -1 is a stored value, never a default.
    /// </summary>
    public static int GetInt(int index) {
        return values[index];
    }
}
