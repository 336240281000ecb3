/*
 * Transforms a string by XORing every character with an integer key through one shared stateless
 * instance; applying it twice with the same key restores the input.
 */
#region	Directives
#endregion

internal sealed class StringDecoder {
    public static string Decrypt(string text, int key) {
        return Decoder.Instance.Decode(text, key);
    }

    private sealed class Decoder {
        public static readonly Decoder Instance = new Decoder();

        private Decoder() {
        }

        public string Decode(string text, int key) {
            char[] chars = text.ToCharArray();
            for (int i = text.Length - 1; i >= 0; i--) {
                // The char cast keeps only the low 16 bits of the XOR, so keys that differ only
                // above bit 15 give the same result; the loop direction does not affect the
                // output.
                chars[i] = (char)(chars[i] ^ key);
            }
            return new string(chars);
        }
    }
}
