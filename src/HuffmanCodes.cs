namespace App
{
    /// <summary>
    /// One code entry, holding its canonical code and its bit length.
    /// </summary>
    internal struct CodeEntry
    {
        public int Code;

        public int Length;
    }

    /// <summary>
    /// Binary decoding tree node. Only leaves carry a meaningful Symbol.
    /// </summary>
    internal sealed class HuffmanNode
    {
        internal bool IsLeaf;

        internal ushort Symbol;

        internal HuffmanNode ZeroChild;

        internal HuffmanNode OneChild;
    }

    /// <summary>
    /// Decoding trees for one block.
    /// </summary>
    internal sealed class HuffmanCodes
    {
        internal HuffmanNode Literals;

        internal HuffmanNode Distances;
    }
}
