/*
 * A code label identified by a numeric id, with a comparer that orders labels by that id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;

namespace AX.Target.MC7plus.Code
{
  [DebuggerDisplay("{ID}")]
  class Label : IMC7PlusLabel
  {
    public uint ID { get; }

    public Label(uint id)
    {
      ID = id;
    }

    /// <summary>
    /// Casts both arguments to Label, so it only works with labels of this class.
    /// </summary>
    private class Comparer : IComparer<ILabel>
    {
      public int Compare(ILabel x, ILabel y)
      {
        return ((Label) x).ID.CompareTo(((Label) y).ID);
      }
    }

    public static IComparer<ILabel> LabelIdComparer { get; } = new Comparer();
  }
}
