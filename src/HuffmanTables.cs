namespace App
{
    /// <summary>
    /// Deflate's fixed tables and canonical Huffman codes (RFC 1951), as the Inflater reads them.
    /// </summary>
    internal static class HuffmanTables
    {
        /// <summary>
        /// The order in which code-length code lengths arrive in a dynamic block header.
        /// </summary>
        internal static readonly int[] CodeLengthOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        internal static readonly int[] DistanceBase =
        {
            1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
            257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577
        };

        internal static readonly int[] DistanceExtraBits =
        {
            0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6,
            7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13
        };

        /// <summary>
        /// The codes of a fixed Huffman block: literal/length lengths 8, 9, 7 and 8 over 0-143,
        /// 144-255, 256-279 and 280-287, and 32 distance codes of 5 bits.
        /// </summary>
        internal static readonly HuffmanCodes FixedCodes = CreateFixedCodes();

        /// <summary>
        /// Length symbols 257 to 285. From 265 on, every four symbols add one extra bit, until 285
        /// stands alone for 258.
        /// </summary>
        internal static void GetLengthBase(int symbol, out int baseLength, out int extraBits)
        {
            if (symbol == 285)
            {
                baseLength = 258;
                extraBits = 0;
                return;
            }
            int index = symbol - 257;
            if (index < 8)
            {
                baseLength = index + 3;
                extraBits = 0;
                return;
            }
            extraBits = (index >> 2) - 1;
            baseLength = ((4 + (index & 3)) << extraBits) + 3;
        }

        /// <summary>
        /// Gives each entry whose Length is above 0 its canonical code in Code: shorter codes
        /// first, and within one length in index order.
        /// </summary>
        internal static void AssignCodes(CodeEntry[] codes)
        {
            int[] lengthCounts = new int[16];
            foreach (CodeEntry entry in codes)
            {
                lengthCounts[entry.Length]++;
            }
            lengthCounts[0] = 0;
            int[] nextCode = new int[16];
            int code = 0;
            for (int length = 1; length < 16; length++)
            {
                code = (code + lengthCounts[length - 1]) << 1;
                nextCode[length] = code;
            }
            for (int i = 0; i < codes.Length; i++)
            {
                if (codes[i].Length > 0)
                {
                    codes[i].Code = nextCode[codes[i].Length]++;
                }
            }
        }

        internal static CodeEntry[] CreateCodes(int[] lengths)
        {
            CodeEntry[] codes = new CodeEntry[lengths.Length];
            for (int i = 0; i < lengths.Length; i++)
            {
                codes[i].Length = lengths[i];
            }
            AssignCodes(codes);
            return codes;
        }

        /// <summary>
        /// Entry i becomes a leaf with Symbol i, reached by its code's bits, most significant
        /// first. Entries of Length 0 get no leaf, so an unused bit pattern meets a missing child.
        /// </summary>
        internal static HuffmanNode BuildTree(CodeEntry[] codes)
        {
            HuffmanNode root = new HuffmanNode();
            for (int i = 0; i < codes.Length; i++)
            {
                HuffmanNode node = root;
                for (int bit = codes[i].Length - 1; bit >= 0; bit--)
                {
                    bool one = ((codes[i].Code >> bit) & 1) > 0;
                    HuffmanNode child = one ? node.OneChild : node.ZeroChild;
                    if (child == null)
                    {
                        child = new HuffmanNode();
                        if (one)
                        {
                            node.OneChild = child;
                        }
                        else
                        {
                            node.ZeroChild = child;
                        }
                    }
                    node = child;
                }
                if (node != root)
                {
                    node.IsLeaf = true;
                    node.Symbol = (ushort)i;
                }
            }
            return root;
        }

        internal static HuffmanCodes BuildCodes(CodeEntry[] literals, CodeEntry[] distances)
        {
            HuffmanCodes codes = new HuffmanCodes();
            codes.Literals = BuildTree(literals);
            codes.Distances = BuildTree(distances);
            return codes;
        }

        private static HuffmanCodes CreateFixedCodes()
        {
            int[] literalLengths = new int[288];
            for (int i = 0; i < literalLengths.Length; i++)
            {
                literalLengths[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8;
            }
            int[] distanceLengths = new int[32];
            for (int i = 0; i < distanceLengths.Length; i++)
            {
                distanceLengths[i] = 5;
            }
            return BuildCodes(CreateCodes(literalLengths), CreateCodes(distanceLengths));
        }
    }
}
