/*
 * Converts between byte arrays and uppercase hexadecimal text, two digits per byte, so { 0x0A,
 * 0xFF } becomes "0AFF" and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNEMEX
{
    public static class SRT
    {
        public static string CharToHexStr(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        public static string CharToHexStr(byte b)
        {
            return b.ToString("X2");
        }

        public static byte[] HexStringToByte(string hex)
        {
            // Spaces are stripped first, so "0A FF" parses like "0AFF"; an odd digit count left
            // over throws FormatException.
            hex = hex.Replace(" ", "");
            if (hex.Length % 2 != 0)
                throw new FormatException("Not a hex string: " + hex);
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static List<byte> HexStringToByteList(string hex)
        {
            // Null gives null here, whereas HexStringToByte would throw on the Replace call.
            if (hex == null) return null;
            return HexStringToByte(hex).ToList();
        }
    }
}
