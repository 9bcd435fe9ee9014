namespace AX.Target.MC7plus
{
    /// <summary>
    ///     This class defines names of known attributes
    /// </summary>
    public static class KnownAttributes
    {
        /// <summary>
        ///     Attribute name for the parameter attribute 'Slot'
        /// </summary>
        public const string Slot = "slot";

        /// <summary>
        ///     Attribute name for the evaluation time 'inline'
        /// </summary>
        public const string Inline = "inline";

        /// <summary>
        ///     Attribute name for the parameter attribute 'Offset'
        /// </summary>
        public const string Offset = "offset";

        /// <summary>
        ///     Attribute name for the attribute for the padded bit size
        /// </summary>
        public const string PaddedBitSize = "paddedbitsize";

        /// <summary>
        ///     Attribute name for the signature attribute
        /// </summary>
        public const string Signature = "signature";
    }
}
