namespace AX.Target.MC7plus.Builder.TypeSystem
{
    /// <summary>
    /// Represents a single dimension of an array.
    /// </summary>
    internal readonly struct Dimension
    {
        public Dimension(int lower, int upper)
        {
            // Bounds are stored as given; the array builder rejects upper below lower before a
            // Dimension is made.
            Upper = upper;
            Lower = lower;
        }

        /// <summary>
        /// Gets the upper bound of the dimension.
        /// </summary>
        public int Upper { get; }

        /// <summary>
        /// Gets the lower bound of the dimension.
        /// </summary>
        public int Lower { get; }

        /// <summary>
        /// Gets the count of the dimension.
        /// </summary>
        public uint Count => (uint) (Upper - Lower + 1);
    }
}
