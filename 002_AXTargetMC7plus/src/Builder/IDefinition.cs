/*
 * Contract for items that expose a LinkerSymbol through Symbol.
 */
namespace AX.Target.MC7plus.Builder
{
    internal interface IDefinition
    {
        LinkerSymbol Symbol { get; }
    }
}
