/*
 * Performs compile-time conversions of a constant class instance between class, class-reference
 * and interface types. CreateInstanceConvert checks its arguments and requires the constant to be
 * a Pointer. Convert then chooses a case from the target and source types. Class-to-class and
 * reference-to-reference conversions return the pointer unchanged. Class-to-interface-reference
 * conversions move the pointer to the interface descriptor inside the class. Every other pair ends
 * in a BuilderException.
 */
using System;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder
{
  internal class CompileTimeBuilder : ICompileTimeBuilder
  {
    private CompileTimeBuilder()
    {
    }

    /// <summary>
    /// The only instance; the private constructor keeps every caller on this one stateless object.
    /// </summary>
    public static CompileTimeBuilder Instance { get; } = new CompileTimeBuilder();

    public IValue CreateInstanceConvert(IType toType, IType fromType, IValue constClassInstance)
    {
      if (toType == null)
      {
        throw new ArgumentNullException(nameof(toType));
      }

      if (fromType == null)
      {
        throw new ArgumentNullException(nameof(fromType));
      }

      if (constClassInstance == null)
      {
        throw new ArgumentNullException(nameof(constClassInstance));
      }

      if (!(constClassInstance is Pointer constClassPointer))
      {
        throw new BuilderException("Class instance is no constant value.");
      }

      return Convert(toType, fromType, constClassPointer);
    }

    [NotNull]
    private static Pointer Convert([NotNull] IType toType, [NotNull] IType fromType,
      [NotNull] Pointer constClassInstance)
    {
      switch (toType)
      {
        // Conversions to or from a bare interface descriptor leave the switch and reach the
        // exception at the end. So do conversions between two interface references, handled
        // further down.
        case MC7plusInterfaceDescriptor _:
        case var _ when fromType is MC7plusInterfaceDescriptor:
        {
          break;
        }

        case MC7plusPointerType {Pointee: MC7plusInterfaceDescriptor interfaceTo}:
        {
          switch (fromType)
          {
            case MC7plusPointerType {Pointee: MC7plusInterfaceDescriptor}:
              break;
            case IMC7plusStruct structFrom:
              return CreateCastClassToInterface(interfaceTo, structFrom, constClassInstance);
            case MC7plusPointerType {Pointee: IMC7plusStruct classFrom}:
              return CreateCastClassToInterface(interfaceTo, classFrom, constClassInstance);
          }

          break;
        }
        case MC7plusPointerType {Pointee: IMC7plusStruct} when fromType is MC7plusPointerType {Pointee: IMC7plusStruct}:
        case IMC7plusStruct _ when fromType is IMC7plusStruct:
          return constClassInstance;
      }

      throw new BuilderException($"Cannot statically convert from {fromType.Name} to {toType.Name}");
    }

    [NotNull]
    private static Pointer CreateCastClassToInterface([NotNull] MC7plusInterfaceDescriptor interfaceType,
      [NotNull] IMC7plusStruct classType, [NotNull] Pointer constClassInstance)
    {
      // An instance whose own type is a pointer type cannot be shifted at compile time, so only
      // instances held directly can be cast here.
      if (constClassInstance.Type is MC7plusPointerType)
      {
        throw new BuilderException(
          $"Cannot statically convert reference class type {classType.Name} to interface type {interfaceType.Name}.");
      }

      IMC7plusTypeMember? interfaceDescriptor = classType.GetOffsetToInterfaceDescriptor(interfaceType);
      if (interfaceDescriptor == null)
      {
        throw new BuilderException($"{interfaceType.Name} and {classType.Name} are in no inheritance relation.");
      }

      // The result is the same pointer moved by the interface descriptor's bit offset within the
      // class and retyped as the interface.
      return constClassInstance.AddOff(new Offset((ulong) interfaceDescriptor.RelativeBitOffset!),
        interfaceType,
        128u);
    }
  }
}
