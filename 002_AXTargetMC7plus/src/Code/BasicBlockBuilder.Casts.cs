/*
 * Emits builder instructions for casts between MC7plus pointer, class and interface types. Dynamic
 * casts choose one of four runtime intrinsics from the shapes of the input and result types, and
 * pass either the target TypeId or a native pointer to the target class descriptor along with the
 * value. Unsafe casts retype a pointer with no runtime check. Static casts move references by
 * fixed member offsets. The public methods wrap their work in AddSequence, while the two private
 * cast helpers emit straight into Instructions under the current SequenceUid.
 */
using System;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Extensions;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
  internal partial class BasicBlockBuilder : IBasicBlockBuilder
  {
    /// <summary>
    /// The null checks run before any sequence is opened. Inside the sequence, every pairing the
    /// branches below do not match ends in the BuilderException at the bottom, so callers get
    /// either an intrinsic call result or an exception, never null.
    /// </summary>
    public IValue CreateDynamicConvert(IType resultType, IType inputType, IValue inputValue)
    {
      if (resultType == null) throw new ArgumentNullException(nameof(resultType));

      if (inputType == null) throw new ArgumentNullException(nameof(inputType));

      if (inputValue == null) throw new ArgumentNullException(nameof(inputValue));

      return AddSequence<IValue>(() =>
      {
        MC7plusPointerType inputPointerType = inputType as MC7plusPointerType;
        MC7plusPointerType resultPointerType = resultType as MC7plusPointerType;

        // The input is a pointer to an interface descriptor, and only pointer results are handled
        // for it. An interface result is matched by TypeId, and a class result is matched by class
        // descriptor.
        if (inputPointerType is {Pointee: MC7plusInterfaceDescriptor _})
        {
          if (resultPointerType != null)
          {
            switch (resultPointerType.Pointee)
            {
              case MC7plusInterfaceDescriptor resultInterfaceDescriptor:
              {
                Argument[] arguments =
                {
                  new("typeId", Immediate.Create(PlusType._uint64, resultInterfaceDescriptor.TypeId)),
                  new("interfaceDescInstance", inputValue)
                };
                IMC7plusFunction intrinsic = Intrinsics.GetDynamicCastInterfaceToInterface();
                return CreateCall(intrinsic, arguments);
              }
              // The class-result intrinsic receives a native pointer to the target's class
              // descriptor instance instead of a numeric type id.
              case MC7plusStruct {ClassDescriptorInstance: not null} cType:
              {
                NativeSlot resultClassDescriptorInstance = ToNativePointerWithOffset(cType.ClassDescriptorInstance!);

                Argument[] arguments =
                {
                  new("classDescriptor", resultClassDescriptorInstance),
                  new("interfaceDescInstance", inputValue)
                };
                IMC7plusFunction intrinsic = Intrinsics.GetDynamicCastInterfaceToClass();
                return CreateCall(intrinsic, arguments);
              }
            }

            // This is reached when the result pointee matched neither case. The class-to-class
            // attempt returns null unless both pointees are class structs with descriptor
            // instances, and a null result falls through to the throw.
            IValue classToClassResult = TryCreateDynamicCastClassToClass(inputPointerType, resultPointerType, inputValue);
            if (classToClassResult != null) return classToClassResult;
          }
        }
        else if (inputType is IMC7plusStruct {ClassDescriptor: not null})
        {
          if (resultPointerType is {Pointee: MC7plusInterfaceDescriptor resultInterfaceDescriptor})
          {
            Argument[] arguments =
            {
              new("typeId", Immediate.Create(PlusType._uint64, resultInterfaceDescriptor.TypeId)),
              new("classInstance", inputValue)
            };
            IMC7plusFunction intrinsic = Intrinsics.GetDynamicCastClassToInterface();
            return CreateCall(intrinsic, arguments);
          }

          if (inputPointerType != null && resultPointerType != null)
          {
            IValue classToClassResult = TryCreateDynamicCastClassToClass(inputPointerType, resultPointerType, inputValue);
            if (classToClassResult != null) return classToClassResult;
          }
        }
        else if (inputPointerType != null && resultPointerType != null)
        {
          IValue classToClassResult = TryCreateDynamicCastClassToClass(inputPointerType, resultPointerType, inputValue);
          if (classToClassResult != null) return classToClassResult;
        }

        throw new BuilderException($"Cannot convert dynamically from {inputType.Name} to {resultType.Name}");
      });
    }

    /// <summary>
    /// Returns null instead of throwing, so each caller can fall through to the shared error in
    /// CreateDynamicConvert. Only the result pointee's descriptor is passed to the intrinsic; the
    /// input's descriptor is only checked for presence.
    /// </summary>
    private IValue TryCreateDynamicCastClassToClass(MC7plusPointerType inputPointerType, MC7plusPointerType resultPointerType, IValue inputValue)
    {
      if (inputPointerType.Pointee is MC7plusStruct { ClassDescriptorInstance: not null } &&
          resultPointerType.Pointee is MC7plusStruct { ClassDescriptorInstance: not null } outPointee)
      {
        NativeSlot descriptor = ToNativePointerWithOffset(outPointee.ClassDescriptorInstance!);
        Argument[] arguments =
        {
          new("classDescriptor", descriptor),
          new("classInstance", inputValue)
        };
        IMC7plusFunction intrinsic = Intrinsics.GetDynamicCastClassToClass();
        return CreateCall(intrinsic, arguments);
      }
      return null;
    }

    /// <summary>
    /// Both types must be pointer types, and the check happens before emitting anything. The result
    /// is a new pointer sized to the result pointee's BitSize, with the input reference assigned
    /// into it, so the target type is taken as given.
    /// </summary>
    public IValue CreateUnsafeConvert(IType resultType, IType inputType, IValue inputValue)
    {
      if (resultType is not MC7plusPointerType resultPointerType)
      {
        throw new BuilderException($"Expected result type of unsafe assignment to be {nameof(MC7plusPointerType)}, but found {resultType.Name}.");
      }
      if (inputType is not MC7plusPointerType)
      {
        throw new BuilderException($"Expected input type of unsafe assignment to be {nameof(MC7plusPointerType)}, but found {inputType.Name}.");
      }
      if (inputValue == null) throw new ArgumentNullException(nameof(inputValue));

      return AddSequence(() =>
      {
        NativeSlot resultSlot = Function.CreatePointer(resultPointerType.Pointee, resultPointerType.Pointee.BitSize);
        CreateAssignReferences(resultSlot, inputValue.AsMC7plusValue(), true);
        return resultSlot;
      });
    }

    [NotNull]
    public IMC7PlusValue CreateCastInterfaceToClass([NotNull] IMC7plusStruct classType, [NotNull] InterfaceDescriptorInstance descriptorInstance, [NotNull] IMC7PlusValue instanceValue)
    {
      // The offset lookup happens before AddSequence, so an unrelated class/interface pair fails
      // without emitting any instructions.
      IMC7plusTypeMember classOffset = classType.GetOffsetToInterfaceDescriptorInstance(descriptorInstance);
      if (classOffset == null)
      {
        throw new BuilderException($"{descriptorInstance.Descriptor.Name} and {classType.Name} are in no inheritance relation.");
      }

      return AddSequence(() =>
      {
        if (instanceValue.Type is not MC7plusPointerType instanceType)
        {
          throw new BuilderException($"Cannot convert non-reference type {instanceValue.Type.Name} to class type {classType.Name}.");
        }
        // The reference is copied into freshly allocated local memory of the instance's pointer
        // type. The in-place add below then changes that copy's offset field instead of
        // instanceValue.
        NativeSlot pointerToInstanceDescriptor = ToNativePointerWithOffset(Function.LocalMemory.Allocate(instanceType, null));
        CreateAssignReferences(pointerToInstanceDescriptor, instanceValue, false);
        {
          IMC7plusTypeMember off2OffOfClassDescriptorInstance = MC7plusPersRefType.Offset;
          // Loads the reference's Offset member and adds the negated bit offset of the interface
          // descriptor inside the class, writing the sum back to the same slot. For example, an
          // interface at bit 256 gives the immediate (ulong)-256, so an offset of 1000 becomes 744
          // and points at the class start.
          IMC7PlusValue val_off_off = LoadValue(pointerToInstanceDescriptor.AddOff(off2OffOfClassDescriptorInstance.RelativeBitOffset!.Value, off2OffOfClassDescriptorInstance.Type));
          Instructions
            .Add(SequenceUid, PlusOperator.Add, PlusType._v32, PlusCondition.None, false)
            .WithOperand(val_off_off)
            .WithOperand(val_off_off)
            .WithOperand(Immediate.Create(PlusType._v32, (ulong) -(long) classOffset.RelativeBitOffset!.Value));
        }
        // Retypes the adjusted reference as a persistent reference to the class, so later accesses
        // see class members.
        MC7plusPersRefType resultType = MC7plusPersRefType.New(classType);
        pointerToInstanceDescriptor = ReincarnateReference(resultType, pointerToInstanceDescriptor, null);

        return pointerToInstanceDescriptor;
      });
    }

    [NotNull]
    private IMC7PlusValue CreateCastClassToInterface([NotNull] MC7plusInterfaceDescriptor @interface,
      [NotNull] IMC7plusType classType, [NotNull] IMC7PlusValue instanceValue)
    {
      // Persistent references are rejected. Only instances that can be addressed directly as a
      // native pointer are converted.
      if (instanceValue.Type.PlusType == PlusType._pers_ref)
      {
        throw new BuilderException($"Cannot convert reference class type {classType.Name} to interface type {@interface.Name}.");
      }
      IMC7plusTypeMember interfaceOffset = ((IMC7plusStruct) classType).GetOffsetToInterfaceDescriptor(@interface);
      if (interfaceOffset == null)
      {
        throw new BuilderException($"{@interface.Name} and {classType.Name} are in no inheritance relation.");
      }
      // Copies the interface descriptor out of the instance. The operands are the member's bit
      // offset and its size in bytes (BitSize / 8), so a 128-bit descriptor at bit 64 copies 16
      // bytes.
      NativeSlot pointerToValue = ToNativePointerWithOffset(instanceValue);
      NativeSlot resultSlot = Function.CreatePointer(@interface, interfaceOffset.BitSize);
      Instructions
        .Add(SequenceUid, PlusOperator.Copy, PlusType._void, PlusCondition.None, false)
        .WithOperand(resultSlot)
        .WithOperand(pointerToValue)
        .WithOperand(Immediate.Create(PlusType._uint64, interfaceOffset.RelativeBitOffset!.Value))
        .WithOperand(Immediate.Create(PlusType._uint64, interfaceOffset.BitSize / 8));
      return resultSlot;
    }

    [NotNull]
    private IMC7PlusValue CreateCastInterfaceToInterface([NotNull] MC7plusInterfaceDescriptor toInterface, [NotNull] MC7plusInterfaceDescriptor fromInterface, [NotNull] IMC7PlusValue instanceValue)
    {
      // A null index means the target is no member of the source's inheritance lattice, and the
      // value is returned unchanged with no instructions emitted.
      int? indexOfInheritanceLatticeMember = fromInterface.GetRelativeIndexOfInheritanceLatticeMember(toInterface);
      if (indexOfInheritanceLatticeMember == null) return instanceValue; //nothing to do
      NativeSlot pointerToValue;
      // A class reference is turned into a native pointer and reincarnated with the lattice grant
      // length. Any other value must be a NativeSlot, and the cast throws otherwise.
      if (instanceValue.Type is MC7plusPersRefType instanceClassType)
      {
        //deref class reference:
        pointerToValue = ToNativePointerWithOffset(instanceValue);
        pointerToValue = ReincarnateReference(instanceClassType, pointerToValue,
          fromInterface.GrantLengthOfInheritanceLatticeBytes);
      }
      else
      {
        pointerToValue = RegrantInstance(fromInterface.GrantLengthOfInheritanceLatticeBytes, (NativeSlot) instanceValue);
      }

      // Each lattice entry is 128 bits wide, so the entry at index 2 starts at bit 256 and 16
      // bytes are copied into the new interface pointer.
      NativeSlot resultSlot = Function.CreatePointer(toInterface, 128);
      ulong offset = (ulong) indexOfInheritanceLatticeMember.Value * 128;
      Instructions
        .Add(SequenceUid, PlusOperator.Copy, PlusType._void, PlusCondition.None, false)
        .WithOperand(resultSlot)
        .WithOperand(pointerToValue)
        .WithOperand(Immediate.Create(PlusType._uint64, offset))
        .WithOperand(Immediate.Create(PlusType._uint64, 128 / 8));
      return resultSlot;
    }
  }
}
