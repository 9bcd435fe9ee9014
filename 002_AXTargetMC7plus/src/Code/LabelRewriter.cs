/*
 * Passes MC7plus instruction output through unchanged, except for immediates that hold label ids.
 * Those are replaced with freshly allocated ids. Each operand callback counts the operands of the
 * current instruction. The operator chooses which operand index holds a label. A map shared across
 * all instructions gives the same old id the same new id every time.
 */
using System;
using System.Collections.Generic;
using AX.Target.MC7plus.Exchange;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
  /// <summary>Replaces embedded labels with new label ids.</summary>
  /// <remarks>Label Immediates embedded in the DOL byte code aren't linkable. They are fixed, because they have been generated
  /// by the first python codegeneration script of DOL. For that reason we have to rewrite them.</remarks>
  class LabelRewriter : Forwarder
  {
    /// <summary>
    /// getNextLabelId is called once per distinct old label id seen by this rewriter.
    /// </summary>
    public LabelRewriter([NotNull] IMC7plusExchange2 output, [NotNull] Func<uint> getNextLabelId)
      : base(output)
    {
      GetNextLabelId = getNextLabelId;
    }

    [NotNull] private Func<uint> GetNextLabelId { get; }

    /// <summary>
    /// Number of operands already emitted for the current instruction. Every operand override
    /// increments it.
    /// </summary>
    private int OperandNumber { get; set; }
    /// <summary>
    /// Zero-based index of the operand expected to carry a label. Null means nothing left to
    /// rewrite in this instruction.
    /// </summary>
    private int? TriggerNumber { get; set; }
    /// <summary>
    /// For jump lists, every immediate from the trigger index onward is treated as a label.
    /// </summary>
    private bool IsJumpList { get; set; }

    /// <summary>
    /// Old label id to new label id. It lives for the whole rewriter, so jumps and their targets
    /// stay consistent across instructions.
    /// </summary>
    [NotNull] private IDictionary<ulong, ulong> LabelIdMap { get; } = new Dictionary<ulong, ulong>();

    public override void BeginInstruction(int uid, PlusOperator plusOperator,
      PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, 
      bool noIntFlag, bool negatedFlag)
    {
      // Per-instruction state is reset before any operands arrive.
      OperandNumber = 0;
      TriggerNumber = null;
      IsJumpList = false;
      switch (plusOperator)
      {
        case PlusOperator.CALL:    // <- fn
        case PlusOperator.CALLCC:  // <- fn
        case PlusOperator.SERVICE: // <- service_id 
          // Rewrite space.
          TriggerNumber = 0;
          break;
        case PlusOperator.JUMPABS: // <- laddr
        case PlusOperator.JMABC:   // <- laddr
        case PlusOperator.SERCAOOV_X:
          // Rewrite laddr.
          TriggerNumber = 1;
          break;
        case PlusOperator.JUMPABSLIST: // <- labellist, index
          // Rewrite every entry.
          IsJumpList = true;
          // Example: for JUMPABSLIST the immediates at operand indices 3, 4, 5 and onward are
          // rewritten, because each rewrite moves the trigger to the next index.
          TriggerNumber = 3;
          break;
        case PlusOperator.NEXT: // <- laddr
          TriggerNumber = 2;
          break;
        case PlusOperator.JU:      // <- adr, jo/ja laddr
        case PlusOperator.MODNEXT: // <- laddr
          // Rewrite second laddr
          TriggerNumber = 3;
          break;
        case PlusOperator.MOMERALL_X:
          // Rewrite second laddr
          TriggerNumber = 4;
          break;

        // All these aren't linkable.
        case PlusOperator.LOOP:
          break;
      }


      base.BeginInstruction(uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag);
    }

    public override void AddType(PlusType type)
    {
      ++OperandNumber;
      base.AddType(type);
    }

    public override void AddDirectNative(int uid, Scope scope, Location location,
      uint nr)
    {
      ++OperandNumber;
      base.AddDirectNative(uid, scope, location, nr);
    }

    public override void AddDirectArea(int uid, Area area, uint offset)
    {
      ++OperandNumber;
      base.AddDirectArea(uid, area, offset);
    }

    public override void AddDirectDB(int uid, Area area, int dbNr, uint offset)
    {
      ++OperandNumber;
      base.AddDirectDB(uid, area, dbNr, offset);
    }

    public override void AddImmediate(int uid, PlusType type, ulong constant)
    {
      // The comparison uses the count before this operand is added, so the index is zero-based. A
      // non-immediate operand at the trigger index leaves the trigger unused.
      if (TriggerNumber == OperandNumber)
      {
        // Example: old id 7 first seen gets new id N from the allocator. Any later immediate 7 at
        // a trigger index is emitted as N again.
        if (!LabelIdMap.TryGetValue(constant, out var newLabelId))
        {
          newLabelId = GetNextLabelId();
          LabelIdMap.Add(constant, newLabelId);
        }

        base.AddImmediate(uid, type, newLabelId);
        if (IsJumpList)
          TriggerNumber = OperandNumber + 1;
        else
          TriggerNumber = null;
      }
      else
        base.AddImmediate(uid, type, constant);

      // The count goes up after the check here, while the other overrides increment before
      // forwarding. Both leave it equal to the number of operands emitted.
      ++OperandNumber;
    }

    public override void AddImmediateLong(int uid, PlusType type, byte[] bytes)
    {
      ++OperandNumber;
      base.AddImmediateLong(uid, type, bytes);
    }

    public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope,
      Location slotLocation, uint slotNr)
    {
      ++OperandNumber;
      base.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, slotScope, slotLocation, slotNr);
    }

    public override void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
    {
      ++OperandNumber;
      base.AddIndirect(uid, typeSafeFlag, grantedFlag, ptrScope, ptrNr, offset);
    }
  }
}
