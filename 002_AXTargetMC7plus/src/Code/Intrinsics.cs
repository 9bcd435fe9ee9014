/*
 * Loads extern function declarations from three zip-packaged libraries embedded as manifest
 * resources in the builder assembly, and keeps them keyed by linker symbol. Each function starts
 * out as not yet defined. A getter looks up its fixed symbol and, on the first request, fills in
 * the return and parameter signature plus any attributes. It then marks the entry as defined, so
 * later requests return the same object untouched. A name-keyed table of factories lets callers
 * reach the string and array-bound getters by a known intrinsic name. GetExternFunctions hands
 * every loaded function, requested or not, back to the builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AX.Target.MC7plus.Reader.Library;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Attribute = AX.Target.Builder.Itf.Attribute;

namespace AX.Target.MC7plus.Code
{
  /// <summary>
  /// Holds the per-build table of intrinsic library functions. The constructor reads every library,
  /// so all getters rely on construction having succeeded.
  /// </summary>
  internal class Intrinsics
  {
    public Intrinsics([NotNull] IMC7plusTypeSystem typeSystem)
    {
      TypeSystem = typeSystem;
      // One-character string types used as the 'src' parameter type of the string get/set
      // intrinsics, one for CHAR and one for WCHAR.
      StringType = typeSystem.GetOneCharString(typeSystem.Char.PlusType);
      WStringType = typeSystem.GetOneCharString(typeSystem.WChar.PlusType);

      // Factories run only when a name is looked up, not here. They also run after the library
      // declarations below have been loaded, which GetOrDeclare needs.
      ExternKnownIntrinsics = new Dictionary<string, Func<IMC7plusFunction>>
      {
        {KnownIntrinsics.StringGetAt, () => GetStringGetAt(false)},
        {KnownIntrinsics.WStringGetAt, () => GetStringGetAt(true)},
        {KnownIntrinsics.StringSetAt, () => GetStringSetAt(false)},
        {KnownIntrinsics.WStringSetAt, () => GetStringSetAt(true)},
        {KnownIntrinsics.LowerBound, () => GetArrayBound(true)},
        {KnownIntrinsics.UpperBound, () => GetArrayBound(false)}
      };
      // Symbols across the three libraries share one dictionary. A symbol appearing twice makes
      // Add throw, and that error comes out as a BuilderException.
      DeclareExternDynCastFunctions();
      DeclareExternStringFunctions();
      DeclareExternArrayBoundFunctions();
    }

    [NotNull] private IMC7plusTypeSystem TypeSystem { get; }

    /// <summary>Symbol / Extern function and whether it was already defined or must be declared.</summary>
    [NotNull] private Dictionary<LinkerSymbol, (ExternFunction fn, bool isDefined)> ExternFunctions { get; } = new Dictionary<LinkerSymbol, (ExternFunction fn, bool isDefined)>();

    /// <summary>
    /// Maps a known intrinsic name to a factory. Invoking the factory completes the declaration on
    /// first use and returns the shared function object.
    /// </summary>
    [NotNull] private IDictionary<string, Func<IMC7plusFunction>> ExternKnownIntrinsics { get; }
    [NotNull] private IType StringType { get; }
    [NotNull] private IType WStringType { get; }

    /// <summary>
    /// Searches for <paramref name="name"/> in KnownIntrinsics list.
    /// </summary>
    /// <param name="name">Extern name in KnownIntrinsics list.</param>
    /// <returns><c>null</c> or the extern function.</returns>
    [CanBeNull]
    public IMC7plusFunction GetExternKnownIntrinsic([NotNull] string name)
    {
      // An unknown name yields null instead of throwing. A known name whose symbol is missing from
      // the loaded libraries still throws in GetOrDeclare.
      return ExternKnownIntrinsics.TryGetValue(name, out var func) ? func() : null;
    }


    /// <summary>Get or Declare 'ax_dyn_cast_class_itf' intrinsic library function.</summary>
    /// <remarks>
    /// Must match extern function declaration in "_AX.Intrinsic.DynCast.lib" lib file.
    /// </remarks>
    /// <returns>'ax_dyn_cast_class_itf' function object.</returns>
    [NotNull]
    public IMC7plusFunction GetDynamicCastClassToInterface()
    {
      // The symbol text must equal the symbol read from the embedded library byte for byte, or
      // GetOrDeclare throws "Missing intrinsic".
      var symbol = new LinkerSymbol("_AX.Intrinsic.DynCast.ax_dyn_cast_class_itf$I@V@UDINT@typeId?I@V@REF_TO BYTE@classInstance");

      // The signature lambda runs only on the first request for this symbol. Later calls return
      // the already-resolved function.
      return GetOrDeclare(in symbol,
        () => (
          new Parameter(TypeSystem.BytePtr,
            "ax_dyn_cast_class_itf", ParameterDirection.Return, ParameterPassing.ByValue),
          new[]
          {
            new Parameter(TypeSystem.UInt32, "typeId", ParameterDirection.In, ParameterPassing.ByValue),
            new Parameter(TypeSystem.BytePtr, "classInstance", ParameterDirection.In, ParameterPassing.ByValue),
          }));
    }


    /// <summary>Get or Declare 'ax_dyn_cast_itf_class' intrinsic library function.</summary>
    /// <remarks>
    /// Must match extern function declaration in "_AX.Intrinsic.DynCast.lib" lib file.
    /// </remarks>
    /// <returns>'ax_dyn_cast_itf_class' function object.</returns>
    [NotNull]
    public IMC7plusFunction GetDynamicCastInterfaceToClass()
    {
      // Both inputs and the result are byte pointers. The class descriptor is passed as the first
      // argument.
      var symbol = new LinkerSymbol("_AX.Intrinsic.DynCast.ax_dyn_cast_itf_class$I@V@REF_TO BYTE@classDescriptor?I@V@REF_TO BYTE@interfaceDescInstance");

      return GetOrDeclare(in symbol,
        () => (
          new Parameter(TypeSystem.BytePtr,
            "ax_dyn_cast_itf_class", ParameterDirection.Return, ParameterPassing.ByValue),
          new[]
          {
            new Parameter(TypeSystem.BytePtr, "classDescriptor", ParameterDirection.In, ParameterPassing.ByValue),
            new Parameter(TypeSystem.BytePtr, "interfaceDescInstance", ParameterDirection.In, ParameterPassing.ByValue)
          }));
    }


    /// <summary>Get or Declare 'ax_dyn_cast_itf_itf' intrinsic library function.</summary>
    /// <remarks>
    /// Must match extern function declaration in "_AX.Intrinsic.DynCast.lib" lib file.
    /// </remarks>
    /// <returns>'ax_dyn_cast_itf_itf' function object.</returns>
    [NotNull]
    public IMC7plusFunction GetDynamicCastInterfaceToInterface()
    {
      // Like the class-to-interface cast, it takes a UDINT type id first, but the second argument
      // is an interface descriptor instance.
      var symbol = new LinkerSymbol("_AX.Intrinsic.DynCast.ax_dyn_cast_itf_itf$I@V@UDINT@typeId?I@V@REF_TO BYTE@interfaceDescInstance");

      return GetOrDeclare(in symbol,
        () => (
          new Parameter(TypeSystem.BytePtr,
            "ax_dyn_cast_itf_itf", ParameterDirection.Return, ParameterPassing.ByValue),
          new[]
          {
            new Parameter(TypeSystem.UInt32, "typeId", ParameterDirection.In, ParameterPassing.ByValue),
            new Parameter(TypeSystem.BytePtr, "interfaceDescInstance", ParameterDirection.In,
              ParameterPassing.ByValue)
          }));
    }


    /// <summary>Get or Declare 'ax_dyn_cast_class_class' intrinsic library function.</summary>
    /// <remarks>
    /// Must match extern function declaration in "_AX.Intrinsic.DynCast.lib" lib file.
    /// </remarks>
    /// <returns>'ax_dyn_cast_class_class' function object.</returns>
    [NotNull]
    public IMC7plusFunction GetDynamicCastClassToClass()
    {
      // Unlike the interface targets, the target here is given by a class descriptor pointer, not
      // by a numeric type id.
      var symbol = new LinkerSymbol("_AX.Intrinsic.DynCast.ax_dyn_cast_class_class$I@V@REF_TO BYTE@classDescriptor?I@V@REF_TO BYTE@classInstance");

      return GetOrDeclare(in symbol,
        () => (
          new Parameter(TypeSystem.BytePtr,
            "ax_dyn_cast_class_class", ParameterDirection.Return, ParameterPassing.ByValue),
          new[]
          {
            new Parameter(TypeSystem.BytePtr, "classDescriptor", ParameterDirection.In, ParameterPassing.ByValue),
            new Parameter(TypeSystem.BytePtr, "classInstance", ParameterDirection.In, ParameterPassing.ByValue)
          }));
    }


    /// <summary>Get or Declare 'ax_ref_equals_interfaces' (Comparison Operator == on two interfaces) intrinsic library function.</summary>
    /// <remarks>
    /// Must match extern function declaration in "_AX.Intrinsic.DynCast.lib" lib file.
    /// </remarks>
    /// <returns>'ax_ref_equals_interfaces' function object.</returns>
    [NotNull]
    public IMC7plusFunction GetReferenceEquals4Interfaces()
    {
      // The only dynamic-cast library function with a BOOL result. Both operands are passed as
      // byte pointers.
      var symbol = new LinkerSymbol("_AX.Intrinsic.DynCast.ax_ref_equals_interfaces$I@V@REF_TO BYTE@lhs?I@V@REF_TO BYTE@rhs");

      return GetOrDeclare(in symbol,
        () => (
          new Parameter(TypeSystem.Bool,
            "ax_ref_equals_interfaces", ParameterDirection.Return, ParameterPassing.ByValue),
          new[]
          {
            new Parameter(TypeSystem.BytePtr, "lhs", ParameterDirection.In, ParameterPassing.ByValue),
            new Parameter(TypeSystem.BytePtr, "rhs", ParameterDirection.In, ParameterPassing.ByValue)
          }));
    }


    /// <summary>
    /// Picks the STRING or WSTRING variant of the library's character read. The position type
    /// follows the variant: USINT/UInt8 for STRING, UINT/UInt16 for WSTRING.
    /// </summary>
    [NotNull]
    public IMC7plusFunction GetStringGetAt(bool wideString)
    {
      var symbol = new LinkerSymbol(wideString ? 
        "_AX.Intrinsic.Strings.string_get_at$I@V@WSTRING@src?I@V@UINT@pos" :
        "_AX.Intrinsic.Strings.string_get_at$I@V@STRING@src?I@V@USINT@pos");
      
      // These values are computed on every call, but they only reach the declaration on the first
      // call for the chosen symbol.
      var retType = wideString ? TypeSystem.WChar : TypeSystem.Char;
      // Attributes are added only while the declaration is first completed, so this inline marker
      // lands on the function exactly once.
      var attribute = new Attribute("inline");
      return GetOrDeclare(in symbol,
        () => (
          new Parameter(
            retType,
            "string_get_at", ParameterDirection.Return, ParameterPassing.ByValue),
          new[]
          {
            new Parameter(
              wideString ? WStringType : StringType, 
              "src", ParameterDirection.In, ParameterPassing.ByValue),
            new Parameter(
              wideString ? TypeSystem.UInt16 : TypeSystem.UInt8, 
              "pos", ParameterDirection.In, ParameterPassing.ByValue)
          }),
        attribute);
    }

    /// <summary>
    /// Writes one character into a string passed by reference. It has no return value, so the
    /// return parameter is null.
    /// </summary>
    [NotNull]
    public IMC7plusFunction GetStringSetAt(bool wideString)
    {
      var symbol = new LinkerSymbol(wideString ? 
        "_AX.Intrinsic.Strings.string_set_at$I@R@WSTRING@src?I@V@UINT@pos?I@V@WCHAR@value" :
        "_AX.Intrinsic.Strings.string_set_at$I@R@STRING@src?I@V@USINT@pos?I@V@CHAR@value");
      
      var attribute = new Attribute("inline");
      return GetOrDeclare(in symbol,
        () => (
          null,
          new[]
          {
            new Parameter(
              wideString ? WStringType : StringType,
              "src", ParameterDirection.In, ParameterPassing.ByReference),
            new Parameter(
              wideString ? TypeSystem.UInt16 : TypeSystem.UInt8,
              "pos", ParameterDirection.In, ParameterPassing.ByValue),
            new Parameter(
              wideString ? TypeSystem.WChar : TypeSystem.Char,
              "value", ParameterDirection.In, ParameterPassing.ByValue)
          }),
        attribute);
    }

    /// <summary>
    /// Both bounds share one signature and differ only in the name. The name is used for the symbol
    /// and for the return parameter, and the result is a signed DINT/Int32.
    /// </summary>
    [NotNull]
    public IMC7plusFunction GetArrayBound(bool isLowerBound)
    {
      var name = isLowerBound ? "get_lower_bound" : "get_upper_bound";
      var symbol = new LinkerSymbol(
        $"_AX.Intrinsic.ArrayBounds.{name}$I@V@REF_TO BYTE@arrayPointer?I@V@UDINT@dimension");

      var attribute = new Attribute("inline");
      return GetOrDeclare(in symbol,
        () => (
          new Parameter(TypeSystem.Int32, name, ParameterDirection.Return, ParameterPassing.ByValue),
          new[]
          {
            new Parameter(TypeSystem.BytePtr, "arrayPointer", ParameterDirection.In, ParameterPassing.ByValue),
            new Parameter(TypeSystem.UInt32, "dimension", ParameterDirection.In, ParameterPassing.ByValue)
          }),
        attribute);
    }

    /// <summary>
    /// Returns every function read from the libraries, including ones never requested and still
    /// only declared. The sequence is evaluated lazily against the live dictionary.
    /// </summary>
    public IEnumerable<IDefinition> GetExternFunctions()
    {
      // That's a bit lazy but Values will be edited.
      return ExternFunctions.Select(ef => ef.Value.fn);
    }

    /// <summary>
    /// Precondition: the symbol was loaded from an embedded library. Otherwise a BuilderException
    /// is thrown, so a getter can never create a declaration on its own.
    /// </summary>
    [NotNull]
    private IMC7plusFunction GetOrDeclare(in LinkerSymbol symbol, [NotNull] Func<(Parameter, Parameter[])> parameters, params Attribute[] attributes)
    {
      if (!ExternFunctions.TryGetValue(symbol, out var named))
      {
        throw new BuilderException($"Missing intrinsic '{symbol.Text}'.");
      }

      // Resolving a second time would add parameters and attributes again, so a defined entry
      // returns early.
      if (named.isDefined)
        return named.fn;

      // 'named' is a copy of the stored tuple. Mutating named.fn changes the shared function
      // object, but the defined flag only changes through the write-back below.
      var (ret, pars) = parameters();
      named.fn.ResolveCallParameters(ret, pars);

      foreach (var attr in attributes)
        named.fn.AddAttribute(in attr);

      // Writing the tuple back is what makes a later call take the early-return path.
      ExternFunctions[symbol] = (named.fn, isDefined: true);
      
      return named.fn;
    }
    
    
    private void DeclareExternDynCastFunctions()
    {
      var resourceName = "AX.Target.MC7plus.Intrinsics.DynCast._AX.Intrinsic.DynCast.lib";
      DeclareExternFunctionsFromResourceLib(resourceName);
    }

    private void DeclareExternStringFunctions()
    {
      var resourceName = "AX.Target.MC7plus.Intrinsics.Strings._AX.Intrinsic.Strings.lib";
      DeclareExternFunctionsFromResourceLib(resourceName);
    }

    private void DeclareExternArrayBoundFunctions()
    {
      var resourceName = "AX.Target.MC7plus.Intrinsics.ArrayBounds._AX.Intrinsic.ArrayBounds.lib";
      DeclareExternFunctionsFromResourceLib(resourceName);
    }

    /// <summary>
    /// Opens the resource as a zip archive and reads its function declarations. Each one is marked
    /// intrinsic and stored as not yet defined.
    /// </summary>
    private void DeclareExternFunctionsFromResourceLib([NotNull] string resourceName)
    {
      // The resource is looked up in the assembly that contains Mc7PlusBuilder, so these names
      // must match resources embedded there.
      using (var libStream = typeof(Mc7PlusBuilder).Assembly.GetManifestResourceStream(resourceName))
      {
        if (libStream == null)
        {
          throw new BuilderException($"Missing intrinsic library '{resourceName}'.");
        }

        // Any failure while reading, including a duplicate symbol on Add, is wrapped in a
        // BuilderException that names the library.
        try
        {
          using (var archive = new ZipArchive(libStream, ZipArchiveMode.Read))
          {
            var library = new EmbeddedLibrary(resourceName, archive);
            var items = LibraryFunctionReader.ReadFunctions(library);

            foreach (var f in items)
            {
              f.IsIntrinsic = true;
              ExternFunctions.Add(f.Symbol, (f, isDefined: false));
            }
          }
        }
        catch (Exception ex)
        {
          throw new BuilderException($"Couldn't read from library '{resourceName}'.", ex);
        }
      }
    }

    /// <summary>
    /// Adapts a zip archive to the library interface the function reader expects. Resources are zip
    /// entries looked up by name.
    /// </summary>
    private sealed class EmbeddedLibrary : ILibrary
    {
      public EmbeddedLibrary([NotNull] string name, [NotNull] ZipArchive archive)
      {
        Name = name;
        Archive = archive;
      }

      [NotNull] private ZipArchive Archive { get; }

      #region Implementation of ILibrary

      public string Name { get; }

      public Stream OpenResource(string name)
      {
        // A missing entry yields null, not an exception.
        return Archive.GetEntry(name)?.Open();
      }

      #endregion
    }
  }
}
