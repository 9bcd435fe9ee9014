namespace AX.Target.MC7plus
{
    /// <summary>
    ///     The target type of the outcoming code.
    ///     S7_1500_PLC(Only S7-1500 without VPLC), S7_1500_VPLC(Only S7-1500 plc running on virtual system based on aarch64), Jupiter
    ///     (aarch64),
    ///     None(Independent),
    ///     KeyProvidedAsIs(Independent but key is just what it is).
    /// </summary>
    [JetBrains.Annotations.PublicAPI]
    public enum PlcTarget
    {
        /// <summary>
        ///     Default. Specifies that the target is S7-1500 PLC.
        /// </summary>
        S7_1500_PLC = 0,

        /// <summary>
        ///     Specifies that the target is VPLC (natively on windows).
        /// </summary>
        S7_1500_VPLC,

        /// <summary>
        ///     Specifies that the target is Jupiter.
        /// </summary>
        Jupiter,

        /// <summary>
        ///     Specifies that the target is universal.
        /// </summary>
        None,

        /// <summary>
        ///     Similar to None, except that the key is not derived off of the target string, but is "as is".
        /// </summary>
        KeyProvidedAsIs
    }
}
