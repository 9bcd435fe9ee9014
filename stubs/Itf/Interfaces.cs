// Stand-in for the host compiler's interface assembly (namespace AX.Target.Builder.Itf).
// The target implements these interfaces; the host calls them. IType, IValue, IFunction, ILabel,
// IInitializer and IBasicBlock are handles: the host only passes back objects that the target made.
using System.Collections.Generic;
using AX.Target.Builder.Itf.DebugInfo;

namespace AX.Target.Builder.Itf
{
    /// <summary>A code-generation target: the host's entry point.</summary>
    public interface IBuilder
    {
        string TargetId { get; }

        IModule AddModule(in FullyQualifiedName name);
    }

    /// <summary>Completes a module or function; called once by the host when it is fully built.</summary>
    public interface IFinishable
    {
        void Finish();
    }

    public interface IAttributable
    {
        void AddAttribute(in Attribute attribute);

        bool TryGetAttribute(string key, out Attribute attribute);

        IEnumerable<Attribute> GetAttributes();
    }

    public interface IModule
    {
        FullyQualifiedName Name { get; }

        ITypeSystem TypeSystem { get; }

        IDebugInfoBuilder GetDebugInfoBuilder();

        ICompileTimeBuilder GetCompileTimeBuilder();

        IFunction AddEntryFunction(FullyQualifiedName name, Scheduling scheduling, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = default);

        IFunction AddEntryFunctionWithTaskConfiguration(FullyQualifiedName name, TaskConfiguration taskConfiguration, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = default);

        IFunction AddFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = default);

        IFunction AddExternFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = default);

        IFunction AddPrototypeFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = default);

        IValue CreateGlobalVariable(FullyQualifiedName name, IType type, IInitializer initializer = null, AttributeContainer attributes = default);

        IValue CreateGlobalVariable(FullyQualifiedName name, IType type, GlobalMemoryArea globalMemory, Offset offset);

        IValue CreateRetentiveVariable(FullyQualifiedName fullyQualifiedName, IType type, IInitializer initializer = null);

        void SetVariableInitializer(FullyQualifiedName name, IInitializer initializer);
    }

    public interface IFunction
    {
        FullyQualifiedName Name { get; }

        IBasicBlockBuilder CreateBasicBlockBuilder();

        IBasicBlock CreateAssemblerBlock(string assembler);

        void AddBasicBlock(IBasicBlock basicBlock);

        IValue CreateStaticNamedValue(string name, IType type, IInitializer initializer = null);

        IValue CreateRetentiveNamedValue(string name, IType type, IInitializer initializer = null);

        IValue CreateImmediate(IType type, IReadOnlyList<byte> value);

        IValue CreateNamedValue(string name, IType type, IInitializer initializer = null);

        IValue CreateExternNamedValue(FullyQualifiedName name, IType type);

        void SetValueInitializer(string name, IInitializer initializer);
    }

    public interface IBasicBlockBuilder
    {
        ILabel Label { get; }

        IBasicBlock Build();

        IValue CreateNullValue(IType type);

        IValue CreateValue(IType type);

        IValue CreateAdd(IType type, IValue lhs, IValue rhs);

        IValue CreateSub(IType type, IValue lhs, IValue rhs);

        IValue CreateMul(IType type, IValue lhs, IValue rhs);

        IValue CreateDiv(IType type, IValue lhs, IValue rhs);

        IValue CreateMod(IType type, IValue lhs, IValue rhs);

        IValue CreateExpt(IType resultType, IType rhsType, IValue lhs, IValue rhs);

        IValue CreateConvert(IType resultType, IType inputType, IValue inputValue);

        IValue CreateDynamicConvert(IType resultType, IType inputType, IValue inputValue);

        IValue CreateUnsafeConvert(IType resultType, IType inputType, IValue inputValue);

        IValue CreateRotateLeft(IType inputType, IValue inputValue, IType countType, IValue countValue);

        IValue CreateRotateRight(IType inputType, IValue inputValue, IType countType, IValue countValue);

        IValue CreateShiftLeft(IType inputType, IValue inputValue, IType countType, IValue countValue);

        IValue CreateShiftRight(IType inputType, IValue inputValue, IType countType, IValue countValue);

        IValue CreateCall(IFunction calledFunction, IReadOnlyCollection<Argument> arguments);

        IValue CreateVirtualCall(IFunction calledFunction, IReadOnlyCollection<Argument> arguments);

        IValue CreateIntrinsicCall(string intrinsicName, IReadOnlyCollection<Argument> arguments);

        void CreateAssign(IType type, IValue target, IValue source);

        IValue CreateOr(IType type, IValue lhs, IValue rhs);

        IValue CreateAnd(IType type, IValue lhs, IValue rhs);

        IValue CreateXOr(IType type, IValue lhs, IValue rhs);

        IValue CreateBitwiseNegation(IType type, IValue lhs);

        IValue CreateAddressOf(IType type, IValue operand);

        IValue CreateDereference(IType type, IValue operand);

        IValue CreateCompareEqual(IType type, IValue lhs, IValue rhs);

        IValue CreateCompareNotEqual(IType type, IValue lhs, IValue rhs);

        IValue CreateCompareGreaterThan(IType type, IValue lhs, IValue rhs);

        IValue CreateCompareGreaterEqualThan(IType type, IValue lhs, IValue rhs);

        IValue CreateCompareLessThan(IType type, IValue lhs, IValue rhs);

        IValue CreateCompareLessEqualThan(IType type, IValue lhs, IValue rhs);

        IValue CreateMemberAccess(IType type, IValue instance, string memberName);

        IValue CreateArrayAccess(IType arrayType, IValue arrayInstance, IEnumerable<(IType, IValue)> indices);

        void CreateReturn();

        void CreateGoto(ILabel label);

        void CreateIfThenElse(IValue conditionValue, ILabel thenBlockLabel, ILabel elseBlockLabel);

        void CreateSwitch(IType typeOfSelector, IValue selector, IDictionary<IValue, ILabel> dictValue2Label, ILabel defaultBlockLabel);

        void AddInlineAssembler(string assembler);

        void SetCurrentInstructionLocation(DebugLocation debugLocation);
    }

    public interface IBasicBlock
    {
        ILabel Label { get; }
    }

    public interface ILabel
    {
    }

    public interface IValue
    {
    }

    public interface IInitializer
    {
    }

    public interface IType
    {
        FullyQualifiedName Name { get; }

        IInitializer DefaultInitializer { get; }
    }

    public interface ITypeSystem
    {
        IType Bool { get; }

        IType Byte8 { get; }

        IType Byte16 { get; }

        IType Byte32 { get; }

        IType Byte64 { get; }

        IType Int8 { get; }

        IType Int16 { get; }

        IType Int32 { get; }

        IType Int64 { get; }

        IType UInt8 { get; }

        IType UInt16 { get; }

        IType UInt32 { get; }

        IType UInt64 { get; }

        IType Float { get; }

        IType Double { get; }

        IType Char { get; }

        IType WChar { get; }

        /// <summary>The registered type of that name, or null.</summary>
        IType GetType(in FullyQualifiedName name);

        void AddType(IType type);

        IStructuredTypeBuilder CreateStructuredTypeBuilder(in FullyQualifiedName name);

        IType CreateAliasType(FullyQualifiedName name, IType baseType);

        IType CreatePointerType(in FullyQualifiedName name, IType pointeeType);

        IArrayTypeBuilder CreateArrayTypeBuilder(in FullyQualifiedName name, IType elementType);

        IInterfaceTypeBuilder CreateInterfaceTypeBuilder(in FullyQualifiedName name);

        IType CreateStringType(FullyQualifiedName name, IType charType, uint capacity);

        IType CreateUnboundArrayType(FullyQualifiedName name, int dimensions, IType elementType);

        IInitializer CreateScalarInitializer(IType type, IReadOnlyList<byte> bytes);

        IInitializer CreateArrayInitializer(IType type, IEnumerable<IInitializer> elementInitializers);

        IInitializer CreateStructuredTypeInitializer(IType type, IReadOnlyList<(FullyQualifiedName MemberName, IInitializer initializer)> memberInitializers);

        IInitializer CreateReferenceInitializer(IType type, IValue referencedValue);

        IInitializer CreateStringInitializer(IType stringType, byte[] initialValue);
    }

    public interface IStructuredTypeBuilder
    {
        IStructuredTypeBuilder AddMember(string name, IType memberType, IInitializer defaultInitializer = null);

        IStructuredTypeBuilder AddStartMember(string name, IType memberType, IInitializer defaultInitializer = null);

        IStructuredTypeBuilder AddAttribute(in Attribute attribute);

        IStructuredTypeBuilder AddMemberAttribute(in Attribute attribute, string name);

        IClassDescriptorBuilder GetClassDescriptorBuilder();

        IType GetForwardDeclaration();

        IType Build();
    }

    public interface IClassDescriptorBuilder
    {
        IClassDescriptorBuilder SetBaseClass(IType baseClass);

        IImplementationResolver AddInterface(IType interfaceType);

        IClassDescriptorBuilder SetVirtualFunctionCount(int count);

        IVirtualFunctionResolver Build();
    }

    public interface IArrayTypeBuilder
    {
        IArrayTypeBuilder AddAttribute(in Attribute attribute);

        IArrayTypeBuilder AddDimension(int lowerBound, int upperBound);

        IArrayTypeBuilder SetInitializers(IEnumerable<IInitializer> elementInitializers);

        IType Build();
    }

    public interface IInterfaceTypeBuilder
    {
        IInterfaceTypeBuilder AddAttribute(in Attribute attribute);

        IInterfaceTypeBuilder AddBaseInterface(IType @interface);

        IInterfaceTypeBuilder SetFunctionCount(int count);

        IType GetForwardDeclaration();

        (IType, IVirtualFunctionResolver) Build();
    }

    public interface IVirtualFunctionResolver
    {
        void ResolveVirtualFunctions(IEnumerable<(int virtualFunctionOffset, IFunction function)> functions);
    }

    public interface IImplementationResolver
    {
        void BindImplementations(IType interfaceType, IEnumerable<(int, IFunction)> implementations);
    }

    public interface ICompileTimeBuilder
    {
        IValue CreateInstanceConvert(IType toType, IType fromType, IValue constClassInstance);
    }
}
