namespace AX.Target.MC7plus
{
    /// <summary>
    ///     Specifies the optimization level of the produced code
    /// </summary>
    [JetBrains.Annotations.PublicAPI]
    public enum Optimizations
    {
        /// <summary>
        ///     No optimizations are applied
        /// </summary>
        None = 0,

        /// <summary>
        ///     All optimizations are applied
        /// </summary>
        Full = 1,
    }
}
