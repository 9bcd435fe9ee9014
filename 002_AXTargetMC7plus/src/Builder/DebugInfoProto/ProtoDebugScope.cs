/*
 * Writes debug records for globals, types, functions and namespaces into the shared debug context
 * container, all placed in the one namespace this instance wraps. Every record gets a fresh id
 * from the context and the wrapped namespace's id as its Scope. Type records store their new id
 * back into the MC7plus type's TypeDebugInfoRef so that later records can point at them. Array
 * element, string char and pointer pointee types therefore need their own records first, while an
 * alias registers its aliased type itself when needed. Class, enum, function and struct requests
 * return separate builders that share this context and scope, and AddNamespaceDI returns a nested
 * scope of this same class.
 */
using AX.Simatic.DebugInfo.Format;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;

namespace AX.Target.MC7plus.Builder.DebugInfoProto {
    internal class ProtoDebugScope : IDebugScope {
        [NotNull]
        private IMC7plusModule Module { get; }

        [NotNull]
        private ProtoDebugContext DebugContext { get; }

        [NotNull]
        private DINamespace CurrentScope { get; }

        [NotNull]
        private BuilderParams BuilderParams { get; }

        public ProtoDebugScope(
            [NotNull] IMC7plusModule module,
            ProtoDebugContext debugContext,
            DINamespace currentScope,
            [NotNull] BuilderParams builderParams) {
            Module = module;
            DebugContext = debugContext;
            CurrentScope = currentScope;
            BuilderParams = builderParams;
        }

        /// <summary>
        /// The type argument is only null-checked. The record's type comes from the global value
        /// the module resolves for the name.
        /// </summary>
        public void AddGlobalVariableDI(string name, IType type, DebugLocation location) {
            if (name == null) {
                throw new System.ArgumentNullException(nameof(name));
            }

            if (type == null) {
                throw new System.ArgumentNullException(nameof(type));
            }

            if (location == null) {
                throw new System.ArgumentNullException(nameof(location));
            }

            DIFlag diFlag = DIFlag.None;
            // Names beginning with '$', such as '$ASSERTSIM', are flagged Artificial; all other
            // names get None.
            if (name.StartsWith("$")) {
                diFlag = DIFlag.Artificial;
            }

            // If the module has no global value for the name, globalVariable is null and execution
            // falls through to the BuilderException at the end.
            Pointer? globalVariable = Module.GetGlobalValue(name);
            if (globalVariable != null) {
                // Three areas get a record with a direct address. Any other area gets a record
                // only when its address is extern: that record carries no address and is tied to
                // the extern symbol through the context instead. A non-extern address in another
                // area breaks out of the switch and throws.
                switch (globalVariable.Address.Area) {
                    case Area.DirectMem12Ext:
                    case Area.Local:
                    case Area.DirectMem10Ext:
                        DIVariable diVariable = new DIVariable {
                            Id = DebugContext.GetNextId(),
                            Name = name,
                            Type = globalVariable.Type.TypeDebugInfoRef.ToProto(),
                            DirectAddress = new() {
                                Area = globalVariable.Address.Area.ToProto(),
                                Offset = globalVariable.Address.Offset.OffsetBits
                            },
                            Flag = diFlag,
                            Scope = CurrentScope.Id,
                            Location = DebugContext.CreateSourceLocation(location)
                        };

                        DebugContext.Container.Variables.Add(diVariable);
                        return;
                    default:
                        if (!globalVariable.Address.IsExternAddress) {
                            break;
                        }

                        DIVariable diExternComponentVariable = new DIVariable {
                            Id = DebugContext.GetNextId(),
                            Name = name,
                            Type = globalVariable.Type.TypeDebugInfoRef.ToProto(),
                            Flag = diFlag,
                            Scope = CurrentScope.Id,
                            Location = DebugContext.CreateSourceLocation(location)
                        };

                        // An extern address is expected to carry a symbol, and its value names the
                        // linkage entry for this record.
                        DebugContext.AddElementWithExternLinkage(
                            globalVariable.Address.Symbol!.Value,
                            diExternComponentVariable);
                        DebugContext.Container.Variables.Add(diExternComponentVariable);
                        return;
                }
            }

            throw new BuilderException($"Unknown address for DI creation: {globalVariable?.Address}");
        }

        /// <summary>
        /// Retentive variables get exactly the same record as globals, so nothing in the record
        /// marks them as retentive.
        /// </summary>
        public void AddRetentiveVariableDI(string name, IType type, DebugLocation location) {
            AddGlobalVariableDI(name, type, location);
        }

        public void AddArrayDI(IType arrayType, DebugLocation location) {
            if (arrayType == null) {
                throw new System.ArgumentNullException(nameof(arrayType));
            }

            if (location == null) {
                throw new System.ArgumentNullException(nameof(location));
            }

            switch (arrayType) {
                case IMC7plusArray mc7plusArray: {
                    // There is one subrange per dimension, in dimension order. For example, an
                    // array with bounds [1..3, 0..9] yields subranges (1,3) and (0,9).
                    DIArrayType.Types.DISubrange[] diSubranges = new DIArrayType.Types.DISubrange[mc7plusArray.DimensionCount];
                    for (int i = 0; i < mc7plusArray.DimensionCount; i++) {
                        Dimension dimension = mc7plusArray[i];
                        var diSubrange = new DIArrayType.Types.DISubrange {
                            Lower = dimension.Lower,
                            Upper = dimension.Upper,
                        };

                        diSubranges[i] = diSubrange;
                    }

                    DIArrayType diArrayType = new DIArrayType {
                        Id = DebugContext.GetNextId(),
                        Name = mc7plusArray.Name.LocalName,
                        BitSize = mc7plusArray.BitSize,
                        ElementaryType = mc7plusArray.ElementType.AsMC7plusType().TypeDebugInfoRef.ToProto(),
                        Dimensions = { diSubranges },
                        Scope = CurrentScope.Id,
                        Location = DebugContext.CreateSourceLocation(location)
                    };
                    // Storing the new id on the array type lets variables and other types declared
                    // with this array refer to this record.
                    mc7plusArray.TypeDebugInfoRef = diArrayType.Id.FromProto();

                    DebugContext.Container.ArrayTypes.Add(diArrayType);
                    break;
                }
                // This case comes after the IMC7plusArray case, so it only catches unbound arrays
                // that do not match that interface. They get no record, and their TypeDebugInfoRef
                // is left unchanged.
                case MC7plusUnboundArray _:
                    // When OLocalVarStatAcc encounters an unbound array we don't need DI, as we can't decide how big the target is anyways
                    break;
                default:
                    throw new BuilderException($"Type '{arrayType}' is no array.");
            }
        }

        public void AddStringDI(IType stringType, DebugLocation location) {
            if (stringType == null) {
                throw new System.ArgumentNullException(nameof(stringType));
            }

            if (location == null) {
                throw new System.ArgumentNullException(nameof(location));
            }

            if (stringType is not IMC7plusString mc7plusString) {
                throw new BuilderException($"{stringType.Name} is no string type.");
            }

            // Unlike the array record, the string record has no source location; the location
            // argument is only null-checked.
            var diStringType = new DIStringType {
                Id = DebugContext.GetNextId(),
                Name = mc7plusString.Name.LocalName,
                BitSize = mc7plusString.BitSize,
                CharType = mc7plusString.CharType.TypeDebugInfoRef.ToProto(),
                Scope = CurrentScope.Id,
            };
            mc7plusString.TypeDebugInfoRef = diStringType.Id.FromProto();

            DebugContext.Container.StringTypes.Add(diStringType);
        }

        public IClassDIBuilder AddClassDI(IType classType, DebugLocation location) {
            if (classType == null) {
                throw new System.ArgumentNullException(nameof(classType));
            }

            if (location == null) {
                throw new System.ArgumentNullException(nameof(location));
            }

            if (classType is not IMC7plusStruct mc7plusStruct) {
                throw new BuilderException($"Type '{classType}' is not a IMC7plusStruct.");
            }

            // The class builder receives the module and the full builder params, which the enum
            // and struct builders do not get.
            return new ProtoClassDIBuilder(DebugContext, CurrentScope, mc7plusStruct, location, Module, BuilderParams);
        }

        public IEnumDIBuilder AddEnumDI(IType enumType, DebugLocation location) {
            if (enumType == null) {
                throw new System.ArgumentNullException(nameof(enumType));
            }

            if (location == null) {
                throw new System.ArgumentNullException(nameof(location));
            }

            // ProtoEnumDIBuilder casts the type to MC7plusAliasType in its constructor. An
            // IMC7plusType that is not an alias passes this check but throws InvalidCastException
            // there.
            if (enumType is not IMC7plusType mc7pType) {
                throw new BuilderException($"Type '{enumType}' is not a IMC7plusType.");
            }

            return new ProtoEnumDIBuilder(mc7pType, DebugContext, CurrentScope, location, this);
        }

        public IFunctionDIBuilder AddFunctionDI(IFunction function, DebugLocation location) {
            if (function == null) {
                throw new System.ArgumentNullException(nameof(function));
            }

            if (location == null) {
                throw new System.ArgumentNullException(nameof(location));
            }

            // Of the builder params, only the GenerateDebuggableCode flag is passed to the
            // function builder.
            return new ProtoFunctionDIBuilder(
                DebugContext,
                CurrentScope,
                function.AsMC7plusFunction(),
                Module,
                location,
                BuilderParams.GenerateDebuggableCode);
        }

        public IDebugScope AddNamespaceDI(string name) {
            if (name == null) {
                throw new System.ArgumentNullException(nameof(name));
            }

            // The context supplies the namespace record for this name under the current scope.
            // Each call wraps that record in a new ProtoDebugScope.
            DINamespace namespaceScope = DebugContext.GetOrCreateNamespace(name, currentScope: CurrentScope);
            return new ProtoDebugScope(Module, DebugContext, namespaceScope, BuilderParams);
        }

        public void AddScalarDI(IType scalarType, string typeName) {
            if (scalarType == null) {
                throw new System.ArgumentNullException(nameof(scalarType));
            }

            if (typeName == null) {
                throw new System.ArgumentNullException(nameof(typeName));
            }

            IMC7plusType? mc7plusType = scalarType.AsMC7plusType();
            if (mc7plusType is null) {
                throw new BuilderException($"Type '{scalarType}' is not a MC7P type.");
            }

            DebugInfoRef typeRef = mc7plusType.TypeDebugInfoRef;
            // A type that already has a record is skipped, except the bool type. Bool gets a new
            // record on every call, and its TypeDebugInfoRef is overwritten with the newest id.
            if (!typeRef.IsNull() && mc7plusType != BBoolType.Instance) {
                return;
            }

            switch (mc7plusType) {
                // The pointee's reference is copied as is, so the pointee type must be registered
                // before the pointer.
                case MC7plusPointerType mc7plusPointerType: {
                    // Attention: Target specific data types are not alowed here like e.g. UDTs
                    DIRefType diRefType = new DIRefType {
                        Id = DebugContext.GetNextId(),
                        Name = typeName,
                        BaseType = mc7plusPointerType.Pointee.TypeDebugInfoRef.ToProto(),
                        Scope = CurrentScope.Id
                    };
                    mc7plusType.TypeDebugInfoRef = diRefType.Id.FromProto();

                    DebugContext.Container.RefTypes.Add(diRefType);
                    break;
                }
                case MC7plusAliasType mc7plusAliasType: {
                    // If the aliased type has no record yet, it is registered first under its
                    // local name so that the alias can point at it. For a chain of aliases, this
                    // recursion registers each level bottom-up before the outer alias record is
                    // written.
                    typeRef = mc7plusAliasType.AliasedType.TypeDebugInfoRef;
                    if (typeRef.IsNull()) {
                        AddScalarDI(mc7plusAliasType.AliasedType, mc7plusAliasType.AliasedType.Name.LocalName);
                    }

                    DIAliasType diAliasType = new DIAliasType {
                        Id = DebugContext.GetNextId(),
                        Name = typeName,
                        BaseType = mc7plusAliasType.AliasedType.TypeDebugInfoRef.ToProto(),
                        Scope = CurrentScope.Id
                    };
                    mc7plusType.TypeDebugInfoRef = diAliasType.Id.FromProto();

                    DebugContext.Container.AliasTypes.Add(diAliasType);
                    break;
                }
                default: {
                    // Every other scalar becomes a basic record holding only its name, bit size
                    // and scope.
                    DIBasicType diBasicType = new DIBasicType {
                        Id = DebugContext.GetNextId(),
                        Name = typeName,
                        BitSize = mc7plusType.BitSize,
                        Scope = CurrentScope.Id
                    };
                    mc7plusType.TypeDebugInfoRef = diBasicType.Id.FromProto();

                    DebugContext.Container.BasicTypes.Add(diBasicType);
                    break;
                }
            }
        }

        public IStructDIBuilder AddStructDI(IType structType, DebugLocation location) {
            if (structType == null) {
                throw new System.ArgumentNullException(nameof(structType));
            }

            if (location == null) {
                throw new System.ArgumentNullException(nameof(location));
            }

            // The cast requires the concrete MC7plusStruct class, which is stricter than
            // AddClassDI's interface check. Any other IType throws InvalidCastException.
            return new ProtoStructTypeDIBuilder(DebugContext, CurrentScope, (MC7plusStruct)structType, location);
        }
    }
}
