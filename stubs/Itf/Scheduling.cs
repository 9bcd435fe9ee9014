// Stand-in for the host compiler's interface assembly (namespace AX.Target.Builder.Itf).
using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.Target.Builder.Itf
{
    /// <summary>When an entry function runs: in the program cycle, or at a fixed interval.</summary>
    public readonly struct Scheduling
    {
        private Scheduling(bool isCyclic, TimeSpan? interval, uint? priority)
        {
            IsCyclic = isCyclic;
            Interval = interval;
            Priority = priority;
        }

        /// <summary>Runs in the program cycle.</summary>
        public static Scheduling Cyclic() => new Scheduling(true, null, null);

        /// <summary>Runs every <paramref name="interval"/>, with an optional priority.</summary>
        public static Scheduling CyclicInterrupt(TimeSpan interval, uint? priority = null) => new Scheduling(false, interval, priority);

        public bool IsCyclic { get; }

        public bool IsInterval => Interval.HasValue;

        public uint? Priority { get; }

        public TimeSpan? Interval { get; }
    }

    /// <summary>An entry function's task given by a type name, pragmas and parameters.</summary>
    public class TaskConfiguration
    {
        public TaskConfiguration(string typeName, IEnumerable<string> pragmas = null, IEnumerable<TaskConfigurationParameter> parameters = null)
        {
            TypeName = typeName;
            Pragmas = pragmas ?? Enumerable.Empty<string>();
            Parameters = parameters ?? Enumerable.Empty<TaskConfigurationParameter>();
        }

        public string TypeName { get; }

        public IEnumerable<string> Pragmas { get; }

        public IEnumerable<TaskConfigurationParameter> Parameters { get; }
    }

    /// <summary>One parameter of a <see cref="TaskConfiguration"/>.</summary>
    public class TaskConfigurationParameter
    {
        public TaskConfigurationParameter(string name, string value, IEnumerable<string> pragmas = null)
        {
            Name = name;
            Value = value;
            Pragmas = pragmas ?? Enumerable.Empty<string>();
        }

        public string Name { get; }

        public string Value { get; }

        public IEnumerable<string> Pragmas { get; }
    }
}
