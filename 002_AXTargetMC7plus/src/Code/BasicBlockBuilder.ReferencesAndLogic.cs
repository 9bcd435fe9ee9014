using System;
using System.Linq;
using AX.MC7plus.BinaryExchange;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Extensions;
using Google.Protobuf.WellKnownTypes;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using static AX.Target.Builder.Itf.IBasicBlockBuilder;
using Value = System.Numerics.BigInteger;

namespace AX.Target.MC7plus.Code
{
  partial class BasicBlockBuilder : IBasicBlockBuilder
  {
    /// <summary>
    /// Emits that the <param name="nativeRef"/> persistent pointer is written into a <param name="persistentRef"/> persistent reference.
    /// The structure of <param name="persistentRef"/> and <param name="nativeRef"/> are same.
    /// </summary>
    /// <param name="persistentRef">The target persistent reference.</param>
    /// <param name="nativeRef">The persistent pointer that is written into the persistentRefence.</param>
    void MakePersistentReference([NotNull] NativeSlot persistentRef, [NotNull] NativeSlot nativeRef)
    {
      var blockNumber = MC7plusPersRefType.BlockNumber;
      var area = MC7plusPersRefType.Area;
      var offset = MC7plusPersRefType.Offset;
      var nativeRefWithOffset = ToNativePointerWithOffset(nativeRef);
      // The three destination fields of the persistent reference are addressed by their fixed bit
      // offsets within persistentRef. They are listed in the order block number, area, offset,
      // with the native pointer as the last operand.
      Instructions.Add(SequenceUid, PlusOperator.MakePersRef, PlusType.Unknown, PlusCondition.Undefined, false)
        .WithOperand(new IndirectConst(persistentRef, blockNumber.RelativeBitOffset.Value, blockNumber.Type))
        .WithOperand(new IndirectConst(persistentRef, area.RelativeBitOffset.Value, area.Type))
        .WithOperand(new IndirectConst(persistentRef, offset.RelativeBitOffset.Value, offset.Type))
        .WithOperand(nativeRefWithOffset);
      // If we copy a persistent reference (pointer to an open array) we have to move the bounds of the array as well
      if (persistentRef.Type is MC7plusPersRefUnboundArrayType)
      {
        // For an open array, the bounds stored after the reference are copied as well. Otherwise
        // the new reference would keep the pointer but lose the dimension data. The count
        // immediate passed here must match the one used with ModPtrArrayBound.
        Instructions.Add(SequenceUid, PlusOperator.CopyRegion, PlusType.Unknown, PlusCondition.Undefined, false)
          .WithOperand(new IndirectConst(persistentRef, MC7plusPersRefUnboundArrayType.DimensionCount.RelativeBitOffset.Value, MC7plusArrayBounds.Instance))
          .WithOperand(Immediate.Create(PlusType.DInt, MC7plusArrayBounds.CountDINTs))
          .WithOperand(nativeRef);
      }
    }

    /// <summary>
    /// Copies the contents of a persistent reference pointed by <paramref name="reference"/> to a newly allocated temporary and returns the newly created temporary.
    /// Procedure do deep copy - even nested persistent references will be reincarnated to the newly allocated temporary.
    /// </summary>
    /// <param name="type">Type of the persistent reference. This has to be a <see cref="Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType.Ptr"/> of <see cref="MC7plusPersRefType"/></param>
    /// <param name="reference">Persistent reference</param>
    /// <param name="grantLengthBytes">Expected length of the all persistent reference in the inner structure. If not specified then it will be inferred from the type.
    /// Yet we know that persistent are copiable in chunks of 1023 bytes only. (Call <see cref="M:CalculatePersRefCopySizeInBytes(uint, bool)"/> to calculate correct size.)</param>
    /// <param name="resultPointer">Optional formal of the resulting pointer. If ommited a new temporary will be allocated.</param>
    /// <returns>New persistent reference, with all inner references copied as well to the newly persistently allocated memory.</returns>
    /// <see cref="M:CalculatePersRefCopySizeInBytes(uint, bool)"/>
    [NotNull]
    public NativeSlot ReincarnateReference([NotNull] IMC7plusType type, [NotNull] IMC7PlusValue reference, uint? grantLengthBytes = null, IMC7PlusValue resultPointer = null)
    {
      // Only persistent-reference types can be reincarnated. Any other type is rejected before any
      // instruction is emitted.
      if (!(type is MC7plusPersRefType persRefType)) throw new BuilderException("Operand is no MC7plusPersRefType");
      // enclose in a sequence
      return AddSequence(() =>
      {
        // The pointer conversion happens inside the sequence, so its instructions belong to the
        // same sequence as the copy.
        var ptr = ToNativePointerWithOffset(reference);
        return ReincarnateReference(persRefType, ptr, grantLengthBytes, resultPointer);
      });
    }

    /// <summary>
    /// Copies the contents of a persistent reference pointed by <paramref name="pointerToRef"/> to a newly allocated temporary and returns the newly created temporary.
    /// Procedure do deep copy - even nested persistent references will be reincarnated to the newly allocated temporary.
    /// </summary>
    /// <param name="persRefType">Type of the persistent reference. This has to be a <see cref="Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus.PlusType.Ptr"/> of <see cref="MC7plusPersRefType"/></param>
    /// <param name="pointerToRef">Pointer to a persistent reference</param>
    /// <param name="grantLengthBytes">Expected length of the all persistent reference in the inner structure. If not specified then it will be inferred from the type.
    /// Yet we know that persistent are copiable in chunks of 1023 bytes only. (Call <see cref="M:CalculatePersRefCopySizeInBytes(uint, bool)"/> to calculate correct size.)</param>
    /// <param name="resultPointer">Optional formal of the resulting pointer. If ommited a new temporary will be allocated.</param>
    /// <returns>New persistent reference, with all inner references copied as well to the newly persistently allocated memory.</returns>
    /// <see cref="M:CalculatePersRefCopySizeInBytes(uint, bool)"/>
    [NotNull]
    NativeSlot ReincarnateReference([NotNull] MC7plusPersRefType persRefType, [NotNull] NativeSlot pointerToRef, uint? grantLengthBytes = null, IMC7PlusValue resultPointer = null)
    {
      var pointeeType = persRefType.Pointee;
      // Calculate the length in bytes if not specified
      var bitSize = pointeeType.BitSize;
      if (grantLengthBytes == null)
      {
        // Rounds the pointee bit size up to whole bytes, so for example 9 bits gives (9 + 7) / 8 =
        // 2 bytes and 8 bits gives 1 byte. A pointee of zero bits yields 0, which selects the
        // pointer-only load below.
        grantLengthBytes = (bitSize + 7) / 8;
      }
      // Create formals
      resultPointer = resultPointer == null ? Function.CreatePointer(pointeeType, bitSize) : ToNativePointerWithOffset(resultPointer);
      // Get the thing
      if (grantLengthBytes > 0)
      {
        // Copy region - we know the length of the copy, guarenteed by DB source referenzes made by the user.
        // 67u: L#x, T #formal - we know the length of the referenced thing (grantLengthBytes)
        Instructions.BeginInstruction(SequenceUid, PlusOperator.LoadPersRefRegion, PlusCondition.Undefined, false, false, false, true, false, false);
        // The instruction was only begun, so its operands are appended piecewise. The length and
        // result come first, then the block number, area and offset loaded below. Both branches
        // must leave an open instruction for those later WithOperand calls.
        Instructions.WithOperand(Immediate.Create(PlusType.UDInt, grantLengthBytes.Value))
          .WithOperand(resultPointer);
      }
      else
      {
        // We don't wanna the thing - only the pointer
        // 66u: L#x - we only get the pointer of the referenced thing in the end
        Instructions.Add(SequenceUid, PlusOperator.LoadPersRefPointer, PlusType.Unknown, PlusCondition.Undefined).WithOperand(resultPointer);
      }
      // Now this function is called back, we only need to adjust the PersReference to point to the newly created value
      // 1. Copy the DB no
      var bnoNativeRef = pointerToRef.AddOff(MC7plusPersRefType.BlockNumber.RelativeBitOffset!.Value, MC7plusPersRefType.BlockNumber.Type);
      // LoadValue may emit its own instructions, and they are emitted before the next operand is
      // attached to the open instruction. Keep the order block number, area, offset, because it
      // matches the operand layout of the load.
      var bnoFormalRef = LoadValue(bnoNativeRef);
      Instructions.WithOperand(bnoFormalRef);
      // Memory type
      var memoryTypeNativeRef = pointerToRef.AddOff(MC7plusPersRefType.Area.RelativeBitOffset!.Value, MC7plusPersRefType.Area.Type);
      var memoryTypeFormalRef = LoadValue(memoryTypeNativeRef);
      Instructions.WithOperand(memoryTypeFormalRef);
      // 2. Let the new ptr point to the new thing
      var persRefOffsetNativeRef = pointerToRef.AddOff(MC7plusPersRefType.Offset.RelativeBitOffset!.Value, MC7plusPersRefType.Offset.Type);
      var persRefOffsetFormalRef = LoadValue(persRefOffsetNativeRef);
      Instructions.WithOperand(persRefOffsetFormalRef);
      // 3. When we have bounds we need to push it last so it will appear as the 5th operand again
      if (persRefType is MC7plusPersRefUnboundArrayType)
      {
        // Bounds are only present for unbound-array references. They are applied by a separate
        // ModPtrArrayBound on the result pointer, after the load, rather than as a further operand
        // of it.
        var boundsNativeRef = pointerToRef.AddOff(MC7plusPersRefUnboundArrayType.DimensionCount.RelativeBitOffset!.Value, MC7plusArrayBounds.Instance);
        var boundsFormalRef = LoadValue(boundsNativeRef);
        Instructions.Add(SequenceUid, PlusOperator.ModPtrArrayBound, PlusType.Unknown, PlusCondition.Undefined)
          .WithOperand(resultPointer)
          .WithOperand(Immediate.Create(PlusType.UDInt, MC7plusArrayBounds.CountDINTs))
          .WithOperand(boundsFormalRef);
      }
      // The returned slot is always the resolved result pointer: either a pointer freshly created
      // by Function.CreatePointer or the caller's formal converted by ToNativePointerWithOffset.
      return (NativeSlot)resultPointer;
    }

    public IValue CreateOr(IType type, IValue lhs, IValue rhs)
    {
      // Bool operands take the logical form, and every other type takes the bitwise form.
      // CreateAnd and CreateXOr follow the same rule.
      return AddSequence(() => type.AsMC7plusType().PlusType == PlusType.Bool ?
        CreateBooleanLogicOperation(PlusOperator.Or, lhs, rhs) :
        CreateBitwiseOperation(PlusOperator.BitwiseOr, type, lhs, rhs));
    }


    public IValue CreateAnd(IType type, IValue lhs, IValue rhs)
    {
      return AddSequence(() => type.AsMC7plusType().PlusType == PlusType.Bool ?
        CreateBooleanLogicOperation(PlusOperator.And, lhs, rhs) :
        CreateBitwiseOperation(PlusOperator.BitwiseAnd, type, lhs, rhs));
    }


    public IValue CreateXOr(IType type, IValue lhs, IValue rhs)
    {
      return AddSequence(() => type.AsMC7plusType().PlusType == PlusType.Bool ?
        CreateBooleanLogicOperation(PlusOperator.ExclusiveOr, lhs, rhs) :
        CreateBitwiseOperation(PlusOperator.BitwiseExclusiveOr, type, lhs, rhs));
    }


    public IValue CreateBitwiseNegation(IType type, IValue lhs)
    {
      return AddSequence(() =>
      {
        var underlyingType = type.AsMC7plusType().UnorderedPlusType;

        // A Bool operand uses a load followed by a logical not, not XOR with a mask.
        if (underlyingType == PlusType.Bool)
        {
          lhs = EmitTcsAndLoadValue(lhs);
          var notLhs = CreateValue(TypeSystem.Bool);
          Instructions.AddBBoolAware(SequenceUid, PlusOperator.Load, lhs);
          Instructions.AddBBoolAware(SequenceUid, PlusOperator.Not, notLhs);
          return notLhs;
        }

        // Negation is expressed as XOR with the all-ones value of the operand width. For example,
        // a Byte 0x0F XOR 0xFF gives 0xF0. Widths other than Byte, Word, DWord and LWord throw.
        IMC7PlusValue maxValueConst = underlyingType switch
        {
          PlusType.Byte => Immediate.Create(underlyingType, byte.MaxValue),
          PlusType.Word => Immediate.Create(underlyingType, ushort.MaxValue),
          PlusType.DWord => Immediate.Create(underlyingType, uint.MaxValue),
          PlusType.LWord => Immediate.Create(underlyingType, ulong.MaxValue),
          _ => throw new BuilderException($"Unsupported type {underlyingType} for bitwise negation.")
        };

        return CreateBitwiseOperation(PlusOperator.BitwiseExclusiveOr, type, lhs, maxValueConst);
      });
    }

    /// <summary>
    /// Template operation for Boolean AND / OR / XOR
    /// </summary>
    IValue CreateBooleanLogicOperation(PlusOperator operation, IValue lhs, IValue rhs)
    {
      (lhs, rhs) = EmitTcsAndLoadValue(lhs, rhs);

      // The result is stored into a fresh Bool value, so the operands are not overwritten.
      var result = CreateValue(TypeSystem.Bool);
      Instructions.AddBBoolAware(SequenceUid, PlusOperator.Load, lhs);
      Instructions.AddBBoolAware(SequenceUid, operation, rhs);
      Instructions.AddBBoolAware(SequenceUid, PlusOperator.Assign, result);
      return result;
    }

    /// <summary>
    /// Template operation for bitwise MC7plus operations with input <paramref name="lhs"/> and input <paramref name="rhs"/>. The result will have type <paramref name="type" />.
    /// </summary>
    IValue CreateBitwiseOperation(PlusOperator op, IType type, IValue lhs, IValue rhs)
    {
      (lhs, rhs) = EmitTcsAndLoadValue(lhs, rhs);

      // generate it
      var result = CreateValue(type);
      // The operand order is result type, destination, left, right.
      Instructions.Add(SequenceUid, op, PlusType.Unknown, PlusCondition.Undefined)
        .WithOperand(type.AsMC7plusType().UnorderedPlusType)
        .WithOperand(result)
        .WithOperand(lhs)
        .WithOperand(rhs);
      return result;
    }

    public IValue CreateAddressOf(IType type, IValue operand)
    {
      if (type == null) throw new ArgumentNullException(nameof(type));
      if (operand == null) throw new ArgumentNullException(nameof(operand));
      // Address-of requires a pointer result type, and this is checked before any sequence is
      // opened.
      if (!(type is MC7plusPointerType)) throw new BuilderException(
        $"Type is no {typeof(MC7plusPointerType)}");
      return AddSequence(() =>
      {
        // Get debug information possibly attached to the value - note for info cache convention usage!
        var valueName = GetValueNameFromDebugInfo(operand);
        // A TCS point is emitted only when the operand carries a debug name. Either way, the
        // address is taken from the operand itself and not from the loaded value.
        if (valueName != null)
        {
          // Emit TCS point
          // Note: Emit the TCS point without parent context (parentUid). So that (e.g.) on nested inlined instructions the TCS point isn't closed by parent instructions.
          var loadedValue = LoadValue(operand);
          EmitTcsPoint(valueName, loadedValue);
        }

        return ToNativePointerWithOffset(operand.AsMC7plusValue());
      });
    }

    public IValue CreateDereference(IType type, IValue operand)
    {
      if (type == null) throw new ArgumentNullException(nameof(type));
      if (operand == null) throw new ArgumentNullException(nameof(operand));
      
      return AddSequence(() =>
      {
        // Only persistent references are deep-copied. Other pointers are just resolved to a native
        // pointer with offset.
        var persVar = operand.AsMC7plusValue().Type as MC7plusPersRefType;
        // Not persistent reference
        if (persVar == null)
        {
          return ToNativePointerWithOffset(operand.AsMC7plusValue());
        }
        // Deep dereference persistent reference
        return ReincarnateReference(persVar, operand.AsMC7plusValue());
      });
    }

    public IValue CreateCompareEqual(IType type, IValue lhs, IValue rhs)
    {
      return AddSequence(() => type is MC7plusPointerType ptrType ? 
        CreateCompareReferences(PlusCondition.Equal, ptrType, lhs.AsMC7plusValue(), rhs.AsMC7plusValue()) :
        type.AsMC7plusType().PlusType == PlusType.Bool ?
          CreateBooleanLogicOperation(PlusOperator.Equal, lhs, rhs) :
          CreateCompareForCondition(PlusCondition.Equal, type, lhs, rhs));
    }

    public IValue CreateCompareNotEqual(IType type, IValue lhs, IValue rhs)
    {
      return AddSequence(() => type is MC7plusPointerType ptrType ?
        CreateCompareReferences(PlusCondition.NotEqual, ptrType, lhs.AsMC7plusValue(), rhs.AsMC7plusValue()) :
        type.AsMC7plusType().PlusType == PlusType.Bool ?
          CreateXOr(type, lhs, rhs) :
          CreateCompareForCondition(PlusCondition.NotEqual, type, lhs, rhs));
    }

    IValue CreateCompareReferences(PlusCondition condition, [NotNull] MC7plusPointerType pointerType, [NotNull] IMC7PlusValue lhs, [NotNull] IMC7PlusValue rhs)
    {
      var lhsNull = lhs is NullValue;
      var rhsNull = rhs is NullValue;
      if (lhsNull && rhsNull)
      {
        // When both sides are the null literal, the result is a constant with no emitted code: 1
        // for Equal and 0 otherwise, so NotEqual yields 0.
        return Immediate.Create(PlusType.Bool, (condition == PlusCondition.Equal)?1U:0U);
      }

      // When exactly one side is null, only the non-null side is passed on. Pointers to an
      // interface descriptor use their own comparison, and all other non-null pairs are compared
      // as memory pointers.
      return !lhsNull && !rhsNull ? (pointerType.Pointee is MC7plusInterfaceDescriptor) ?
        CompareFBInterfacePointees(lhs, rhs, condition) :
        CompareMemPointers(lhs, rhs, condition)
                 : CompareNullPointers(lhsNull ? rhs : lhs, condition);
    }


    IValue CreateCompareForCondition(PlusCondition condition, IType type, IValue lhs, IValue rhs)
    {
      // Determine type and sizes
      var cmpType = type.AsMC7plusType().OrderedPlusType;
      // Integer, floating-point and character types use the plain compare. Date_and_time and
      // Time_of_day need the timestamp compare, and any other ordered type throws.
      return cmpType switch
      {
        PlusType.USInt or
        PlusType.UInt or
        PlusType.UDInt or
        PlusType.ULInt or
        PlusType.SInt or
        PlusType.Int or
        PlusType.DInt or
        PlusType.LInt or
        PlusType.Real or
        PlusType.LReal or
        PlusType.Char or
        PlusType.WChar =>
          CreateLdCompare(PlusOperator.Compare, cmpType, condition, lhs, rhs),
        PlusType.Date_and_time or
        PlusType.Time_of_day =>
          CreateLdCompare(PlusOperator.CompareTimestamp, cmpType, condition, lhs, rhs),
        _ => throw new BuilderException($"Unsupported compare {type.Name}"),
      };
    }
  }
}
