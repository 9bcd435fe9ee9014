namespace AX.Target.MC7plus
{
    /// <summary>
    ///     This class defines names of known intrinsics, as passed to CreateIntrinsicCall
    /// </summary>
    public static class KnownIntrinsics
    {
        /// <summary>
        ///     Intrinsic name for reading one character of a STRING
        /// </summary>
        public const string StringGetAt = "string_get_at";

        /// <summary>
        ///     Intrinsic name for reading one character of a WSTRING
        /// </summary>
        public const string WStringGetAt = "wstring_get_at";

        /// <summary>
        ///     Intrinsic name for writing one character of a STRING
        /// </summary>
        public const string StringSetAt = "string_set_at";

        /// <summary>
        ///     Intrinsic name for writing one character of a WSTRING
        /// </summary>
        public const string WStringSetAt = "wstring_set_at";

        /// <summary>
        ///     Intrinsic name for the lower bound of an array dimension
        /// </summary>
        public const string LowerBound = "get_lower_bound";

        /// <summary>
        ///     Intrinsic name for the upper bound of an array dimension
        /// </summary>
        public const string UpperBound = "get_upper_bound";
    }
}
