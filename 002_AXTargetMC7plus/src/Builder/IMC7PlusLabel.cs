/*
 * Extends ILabel with a uint ID property and nothing else.
 */
using AX.Target.Builder.Itf;

namespace AX.Target.MC7plus.Builder
{
    internal interface IMC7PlusLabel: ILabel
    {
        uint ID { get; }
    }
}
