/*
 * Hands out native slots numbered separately for each scope and location. For each location it
 * records the highest number given so far. CreateNativeSlot picks the per-scope provider, and that
 * provider chooses the number.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
    internal class SlotProvider : ISlotProvider
    {
        sealed class ScopedSlotProvider
        {
            Dictionary<Location, uint> UsedSlotNumbers { get; } = new Dictionary<Location, uint>();

            public ScopedSlotProvider(Scope scope)
            {
                Scope = scope;
            }

            Scope Scope { get; }

            public NativeSlot CreateNativeSlot(Location location, [NotNull] IMC7plusType type, uint bitSize, uint? number = null)
            {
                // Example for one location: no number gives 0, then 1. An explicit 5 gives 5 and
                // is recorded, and no number then gives 6. An explicit 3 gives 3 but leaves 6
                // recorded, so the next automatic number is 7.
                uint NextSlotNumber()
                {
                    if (!UsedSlotNumbers.TryGetValue(location, out var lastNumber))
                    {
                        var value = number ?? 0;
                        UsedSlotNumbers[location] = value;
                        return value;
                    }

                    // Explicit numbers are returned even if they were already handed out, so the
                    // same number can appear twice.
                    if (number.HasValue)
                    {
                        if (number < lastNumber)
                        {
                            return number.Value;
                        }

                        UsedSlotNumbers[location] = number.Value;
                        return number.Value;
                    }

                    lastNumber++;
                    UsedSlotNumbers[location] = lastNumber;
                    return lastNumber;
                }

                return new NativeSlot(Scope, location, NextSlotNumber(), type, bitSize);
            }
        }

        [NotNull]
        IDictionary<Scope, ScopedSlotProvider> ScopedSlotProviders { get; }

        public SlotProvider()
        {
            // Only these three scopes are registered. Any other Scope value makes the dictionary
            // indexer in CreateNativeSlot throw KeyNotFoundException.
            ScopedSlotProviders = new Dictionary<Scope, ScopedSlotProvider>
            {
                [Scope.AbsoluteScope] = new ScopedSlotProvider(Scope.AbsoluteScope),
                [Scope.CallScope] = new ScopedSlotProvider(Scope.CallScope),
                [Scope.BlockScope] = new ScopedSlotProvider(Scope.BlockScope),
            };
        }

        public NativeSlot CreateNativeSlot(Scope scope, Location location, IMC7plusType type, uint bitSize, uint? number = null)
        {
            return ScopedSlotProviders[scope].CreateNativeSlot(location, type, bitSize, number);
        }
    }
}
