// Stand-in for the host compiler's interface assembly (namespace AX.Target.Builder.Itf.DebugInfo).
// The target implements the interfaces; the host supplies the locations.
using System;

namespace AX.Target.Builder.Itf.DebugInfo
{
    /// <summary>A place in a source file; <see cref="None"/> stands for no place.</summary>
    public sealed class DebugLocation
    {
        public DebugLocation(string sourceName, byte[] sourceChecksum, int startLine, int startColumn)
        {
            SourceName = sourceName;
            SourceChecksum = sourceChecksum;
            StartLine = startLine;
            StartColumn = startColumn;
        }

        public static DebugLocation None { get; } = new DebugLocation(string.Empty, Array.Empty<byte>(), 0, 0);

        public string SourceName { get; }

        public byte[] SourceChecksum { get; }

        public int StartLine { get; }

        public int StartColumn { get; }
    }

    public interface IDebugInfoBuilder
    {
        IDebugScope GetRootScope();
    }

    public interface IDebugScope
    {
        void AddGlobalVariableDI(string name, IType type, DebugLocation location);

        void AddRetentiveVariableDI(string name, IType type, DebugLocation location);

        void AddArrayDI(IType arrayType, DebugLocation location);

        void AddStringDI(IType stringType, DebugLocation location);

        IClassDIBuilder AddClassDI(IType classType, DebugLocation location);

        IEnumDIBuilder AddEnumDI(IType enumType, DebugLocation location);

        IFunctionDIBuilder AddFunctionDI(IFunction function, DebugLocation location);

        IDebugScope AddNamespaceDI(string name);

        void AddScalarDI(IType scalarType, string typeName);

        IStructDIBuilder AddStructDI(IType structType, DebugLocation location);
    }

    public interface IFunctionDIBuilder
    {
        void AddThisDI(string name, IType type);

        void AddReturnDI(string name, IType type, DebugLocation location);

        void AddParameterDI(string name, IType type, DebugLocation location);

        void AddLocalVariableDI(string name, IType type, DebugLocation location);

        void AddStaticVariableDI(string name, IType type, DebugLocation location);

        void AddRetentiveVariableDI(string name, IType type, DebugLocation location);

        void Build();
    }

    public interface IStructDIBuilder
    {
        void AddMemberDI(string name, DebugLocation location);

        void Build();
    }

    public interface IClassDIBuilder : IStructDIBuilder
    {
        IFunctionDIBuilder AddMethodDI(IFunction method, DebugLocation location);
    }

    public interface IEnumDIBuilder
    {
        void AddValue(string name, long value, DebugLocation location);

        void Build();
    }
}
