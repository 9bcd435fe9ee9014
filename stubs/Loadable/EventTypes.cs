// Stand-in for the outside loadable-format assembly (namespace AX.Simatic.Loadable.Format.EventTypes): the
// events that start an organization block.
using System;

namespace AX.Simatic.Loadable.Format.EventTypes
{
    /// <summary>
    /// An event that starts an organization block.
    /// </summary>
    public abstract class EventBase
    {
    }

    /// <summary>
    /// Started once per program cycle.
    /// </summary>
    public sealed class ProgramCycleEvent : EventBase
    {
    }

    /// <summary>
    /// Started every <see cref="Interval"/> with the given priority.
    /// </summary>
    public sealed class CyclicInterruptEvent : EventBase
    {
        public CyclicInterruptEvent(TimeSpan interval, byte priority)
        {
            Interval = interval;
            Priority = priority;
        }

        public TimeSpan Interval { get; }

        public byte Priority { get; }
    }
}
