using System;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;

namespace AX.Target.MC7plus.IntrinsicsGenerator
{
    /// <summary>
    /// Builds the intrinsic functions through the builder interface, with the names and parameters that
    /// <c>Code/Intrinsics.cs</c> declares, over the layouts of <c>Builder/TypeSystem/Intern</c>:
    /// a class instance starts with the persistent reference $cd to its class descriptor; an interface reference
    /// points at the instance's $iDesc_ member, a persistent reference to an interface descriptor instance, which
    /// starts with $cd as well; a class descriptor holds $base_cd, $num_itf and $itf_table, whose entries give an
    /// interface's $type_id, its descriptor instance $itf_desc and the bit $offset of its member in the instance.
    /// Pointers are moved through a persistent reference, whose Offset counts bits.
    /// </summary>
    internal sealed class IntrinsicFunctions
    {
        private readonly IModule module;
        private readonly IMC7plusTypeSystem ts;

        /// <summary>View of what starts with a persistent reference: an instance, a descriptor instance, an $iDesc_ member.</summary>
        private readonly IType head;
        private readonly IType headPtr;
        private readonly MC7plusClassDescriptor classDescriptor;
        private readonly IType classDescriptorPtr;
        private readonly MC7plusInterfaceTableEntry entry;
        private readonly IType entryPtr;

        private IFunction function;
        private int localCount;

        public IntrinsicFunctions(IModule module)
        {
            this.module = module;
            ts = (IMC7plusTypeSystem)module.TypeSystem;
            head = ts.CreateStructuredTypeBuilder("$Head").AddStartMember("$ref", ts.BytePtr).Build();
            headPtr = ts.CreatePointerType("REF_TO $Head", head);
            // Without virtual functions: the fields before the vtable are the same in every class descriptor.
            classDescriptor = MC7plusClassDescriptor.New(ts, "$CD", VTableType.New("$VTable", ts.UInt16, 0), null);
            classDescriptorPtr = ts.CreatePointerType("REF_TO $CD", classDescriptor);
            entry = ts.InterfaceTableEntryType;
            entryPtr = ts.CreatePointerType("REF_TO $InterfaceTableEntry", entry);
        }

        /// <summary>The four dynamic casts and the comparison of interface references.</summary>
        public void AddDynCast()
        {
            ClassToClass();
            ClassToInterface();
            InterfaceToClass();
            InterfaceToInterface();
            InterfaceReferencesEqual();
        }

        /// <summary>
        /// string_get_at and string_set_at for STRING and WSTRING. The string is seen as ARRAY[-1..capacity] OF the
        /// character type: element -1 is the maximum length, 0 the current length, element pos (from 1) a character.
        /// </summary>
        public void AddStrings()
        {
            AddStringFunctions("STRING", ts.Char, 254, ts.UInt8);
            AddStringFunctions("WSTRING", ts.WChar, 16382, ts.UInt16);
        }

        /// <summary>
        /// get_lower_bound and get_upper_bound of the dimension (from 1) of the array that arrayPointer points to:
        /// the pointer is stored with its bounds into a persistent reference to an unbound array, whose BoundsDim1..6
        /// are read as ARRAY[1..6] OF $OneDimBounds.
        /// </summary>
        public void AddArrayBounds()
        {
            var stored = MC7plusPersRefUnboundArrayType.New((MC7plusUnboundArray)ts.CreateUnboundArrayType("ARRAY[*] OF BYTE", 1, ts.Byte8));
            IType bounds = MC7plusOneDimBounds.New();
            IType boundsPtr = ts.CreatePointerType("REF_TO $OneDimBounds", bounds);
            IType dimensions = ts.CreateArrayTypeBuilder("$Dimensions", bounds).AddDimension(1, 6).Build();
            IType dimensionsPtr = ts.CreatePointerType("REF_TO $Dimensions", dimensions);
            foreach (var (name, member) in new[] { ("get_lower_bound", "Lower"), ("get_upper_bound", "Upper") })
            {
                Begin(name, ts.Int32, In("arrayPointer", ts.BytePtr), In("dimension", ts.UInt32));
                IBasicBlockBuilder b = Block();
                IValue reference = Local(stored);
                b.CreateAssign(ts.BytePtr, reference, Arg("arrayPointer"));
                IValue all = b.CreateUnsafeConvert(dimensionsPtr, boundsPtr, b.CreateMemberAccess(stored, reference, "BoundsDim1"));
                IValue one = b.CreateArrayAccess(dimensions, all, new[] { ((IType)ts.UInt32, Arg("dimension")) });
                b.CreateAssign(ts.Int32, Arg(name), b.CreateMemberAccess(bounds, one, member));
                Finish(b);
            }
        }

        private void AddStringFunctions(string name, IType charType, uint capacity, IType posType)
        {
            IType stringType = ts.CreateStringType(name, charType, capacity);
            IType stringPtr = ts.CreatePointerType($"REF_TO {name}", stringType);
            IType chars = ts.CreateArrayTypeBuilder($"$Chars_{name}", charType).AddDimension(-1, (int)capacity).Build();
            IType charsPtr = ts.CreatePointerType($"REF_TO $Chars_{name}", chars);

            IValue Character(IBasicBlockBuilder b) =>
                b.CreateArrayAccess(chars, b.CreateUnsafeConvert(charsPtr, stringPtr, Arg("src")), new[] { (posType, Arg("pos")) });

            Begin("string_get_at", charType, In("src", stringType), In("pos", posType));
            IBasicBlockBuilder get = Block();
            get.CreateAssign(charType, Arg("string_get_at"), Character(get));
            Finish(get);

            Begin("string_set_at", null, In("src", stringType, ParameterPassing.ByReference), In("pos", posType), In("value", charType));
            IBasicBlockBuilder set = Block();
            set.CreateAssign(charType, Character(set), Arg("value"));
            Finish(set);
        }

        /// <summary>ax_dyn_cast_class_class: the instance if its class is the described one or derives from it, else NULL.</summary>
        private void ClassToClass()
        {
            Begin("ax_dyn_cast_class_class", ts.BytePtr, In("classDescriptor", ts.BytePtr), In("classInstance", ts.BytePtr));
            IValue instance = Arg("classInstance"), result = Arg("ax_dyn_cast_class_class");
            IBasicBlockBuilder b = Block(), end = Block(), yes = Block();
            b = NullGuard(b, instance, result, end.Label);
            IsA(b, ClassDescriptorOf(b, instance), Arg("classDescriptor"), yes.Label, end.Label);
            Return(yes, result, instance, end);
            Finish(end);
        }

        /// <summary>ax_dyn_cast_class_itf: the reference to the instance's member of the interface typeId, else NULL.</summary>
        private void ClassToInterface()
        {
            Begin("ax_dyn_cast_class_itf", ts.BytePtr, In("typeId", ts.UInt32), In("classInstance", ts.BytePtr));
            IValue instance = Arg("classInstance"), result = Arg("ax_dyn_cast_class_itf"), reference = Local(ts.PersBytePtr);
            IBasicBlockBuilder b = Block(), end = Block();
            b = NullGuard(b, instance, result, end.Label);
            var (found, e) = Scan(b, ClassDescriptorOf(b, instance), HasTypeId, end.Label);
            found.CreateAssign(ts.BytePtr, reference, instance);
            MoveBy(found, reference, found.CreateMemberAccess(entry, e, "$offset"), false);
            Return(found, result, reference, end);
            Finish(end);
        }

        /// <summary>ax_dyn_cast_itf_class: the instance behind the interface reference if of the described class, else NULL.</summary>
        private void InterfaceToClass()
        {
            Begin("ax_dyn_cast_itf_class", ts.BytePtr, In("classDescriptor", ts.BytePtr), In("interfaceDescInstance", ts.BytePtr));
            IValue itf = Arg("interfaceDescInstance"), result = Arg("ax_dyn_cast_itf_class"), reference = Local(ts.PersBytePtr);
            IBasicBlockBuilder b = Block(), end = Block(), yes = Block();
            b = NullGuard(b, itf, result, end.Label);
            var (atInstance, cd) = InstanceOf(b, itf, reference, end.Label);
            IsA(atInstance, cd, Arg("classDescriptor"), yes.Label, end.Label);
            Return(yes, result, reference, end);
            Finish(end);
        }

        /// <summary>ax_dyn_cast_itf_itf: the reference to the same instance's member of the interface typeId, else NULL.</summary>
        private void InterfaceToInterface()
        {
            Begin("ax_dyn_cast_itf_itf", ts.BytePtr, In("typeId", ts.UInt32), In("interfaceDescInstance", ts.BytePtr));
            IValue itf = Arg("interfaceDescInstance"), result = Arg("ax_dyn_cast_itf_itf"), reference = Local(ts.PersBytePtr);
            IBasicBlockBuilder b = Block(), end = Block();
            b = NullGuard(b, itf, result, end.Label);
            var (atInstance, cd) = InstanceOf(b, itf, reference, end.Label);
            var (found, e) = Scan(atInstance, cd, HasTypeId, end.Label);
            MoveBy(found, reference, found.CreateMemberAccess(entry, e, "$offset"), false);
            Return(found, result, reference, end);
            Finish(end);
        }

        /// <summary>ax_ref_equals_interfaces: TRUE if both references are NULL or lead to the same instance.</summary>
        private void InterfaceReferencesEqual()
        {
            Begin("ax_ref_equals_interfaces", ts.Bool, In("lhs", ts.BytePtr), In("rhs", ts.BytePtr));
            IValue lhs = Arg("lhs"), rhs = Arg("rhs"), result = Arg("ax_ref_equals_interfaces");
            IValue lhsInstance = Local(ts.PersBytePtr), rhsInstance = Local(ts.PersBytePtr);
            IBasicBlockBuilder b = Block(), end = Block(), both = Block();
            IValue lhsNull = IsNull(b, lhs), rhsNull = IsNull(b, rhs);
            b.CreateAssign(ts.Bool, result, b.CreateAnd(ts.Bool, lhsNull, rhsNull));
            b.CreateIfThenElse(b.CreateOr(ts.Bool, lhsNull, rhsNull), end.Label, both.Label);
            Add(b);
            var (atLhs, _) = InstanceOf(both, lhs, lhsInstance, end.Label);
            var (atRhs, _) = InstanceOf(atLhs, rhs, rhsInstance, end.Label);
            atRhs.CreateAssign(ts.Bool, result, atRhs.CreateCompareEqual(ts.BytePtr, lhsInstance, rhsInstance));
            atRhs.CreateGoto(end.Label);
            Add(atRhs);
            Finish(end);
        }

        /// <summary>
        /// Moves the persistent reference <paramref name="instance"/> from the interface reference to the start of its
        /// instance, by the $offset of the table entry of its descriptor instance in the class found through $cd.
        /// Returns the block that goes on there, and the class descriptor; leaves for <paramref name="notFound"/> if the
        /// table has no such entry.
        /// </summary>
        private (IBasicBlockBuilder next, IValue cd) InstanceOf(IBasicBlockBuilder b, IValue reference, IValue instance, ILabel notFound)
        {
            IValue descriptor = Local(headPtr), candidate = Local(headPtr);
            b.CreateAssign(headPtr, descriptor, b.CreateMemberAccess(head, b.CreateUnsafeConvert(headPtr, ts.BytePtr, reference), "$ref"));
            IValue cd = ClassDescriptorOf(b, descriptor);
            var (found, e) = Scan(b, cd, (s, current) =>
            {
                s.CreateAssign(headPtr, candidate, s.CreateMemberAccess(entry, current, "$itf_desc"));
                return s.CreateCompareEqual(ts.BytePtr, candidate, descriptor);
            }, notFound);
            found.CreateAssign(ts.BytePtr, instance, reference);
            MoveBy(found, instance, found.CreateMemberAccess(entry, e, "$offset"), true);
            return (found, cd);
        }

        /// <summary>
        /// Walks the interface table of <paramref name="cd"/>; the returned block is entered with the first entry for
        /// which <paramref name="match"/> is TRUE, <paramref name="notFound"/> after the last entry.
        /// </summary>
        private (IBasicBlockBuilder found, IValue entry) Scan(IBasicBlockBuilder b, IValue cd, Func<IBasicBlockBuilder, IValue, IValue> match, ILabel notFound)
        {
            IValue count = Local(ts.UInt16), index = Local(ts.UInt16), table = Local(ts.PersBytePtr), current = Local(entryPtr);
            IBasicBlockBuilder loop = Block(), body = Block(), next = Block(), found = Block();
            b.CreateAssign(ts.UInt16, count, b.CreateMemberAccess(classDescriptor, cd, "$num_itf"));
            b.CreateAssign(ts.BytePtr, table, b.CreateMemberAccess(classDescriptor, cd, "$itf_table"));
            b.CreateAssign(ts.UInt16, index, Const(ts.UInt16, 0));
            b.CreateGoto(loop.Label);
            Add(b);
            loop.CreateIfThenElse(loop.CreateCompareLessThan(ts.UInt16, index, count), body.Label, notFound);
            Add(loop);
            body.CreateAssign(entryPtr, current, table);
            body.CreateIfThenElse(match(body, current), found.Label, next.Label);
            Add(body);
            MoveBy(next, table, Const(ts.UInt32, ((IMC7plusType)entry).BitSize), false);
            next.CreateAssign(ts.UInt16, index, next.CreateAdd(ts.UInt16, index, Const(ts.UInt16, 1)));
            next.CreateGoto(loop.Label);
            Add(next);
            return (found, current);
        }

        /// <summary>Goes to <paramref name="found"/> if <paramref name="cd"/> or one of its $base_cd is <paramref name="target"/>.</summary>
        private void IsA(IBasicBlockBuilder b, IValue cd, IValue target, ILabel found, ILabel notFound)
        {
            IBasicBlockBuilder loop = Block(), compare = Block(), next = Block();
            b.CreateGoto(loop.Label);
            Add(b);
            loop.CreateIfThenElse(IsNull(loop, cd), notFound, compare.Label);
            Add(loop);
            compare.CreateIfThenElse(compare.CreateCompareEqual(ts.BytePtr, cd, target), found, next.Label);
            Add(compare);
            next.CreateAssign(classDescriptorPtr, cd, next.CreateMemberAccess(classDescriptor, cd, "$base_cd"));
            next.CreateGoto(loop.Label);
            Add(next);
        }

        /// <summary>The class descriptor that the $cd at the start of <paramref name="pointer"/>'s target refers to.</summary>
        private IValue ClassDescriptorOf(IBasicBlockBuilder b, IValue pointer)
        {
            IValue cd = Local(classDescriptorPtr);
            b.CreateAssign(classDescriptorPtr, cd, b.CreateMemberAccess(head, b.CreateUnsafeConvert(headPtr, ts.BytePtr, pointer), "$ref"));
            return cd;
        }

        private IValue HasTypeId(IBasicBlockBuilder b, IValue current) =>
            b.CreateCompareEqual(ts.UInt32, b.CreateMemberAccess(entry, current, "$type_id"), Arg("typeId"));

        /// <summary>Adds the UDINT <paramref name="bits"/> to the Offset of the persistent reference, or subtracts them.</summary>
        private void MoveBy(IBasicBlockBuilder b, IValue reference, IValue bits, bool back)
        {
            IValue offset = b.CreateMemberAccess(ts.PersBytePtr, reference, "Offset");
            IValue delta = b.CreateConvert(ts.Int32, ts.UInt32, bits);
            b.CreateAssign(ts.Int32, offset, back ? b.CreateSub(ts.Int32, offset, delta) : b.CreateAdd(ts.Int32, offset, delta));
        }

        /// <summary>Sets the result to NULL and leaves for <paramref name="end"/> if <paramref name="pointer"/> is NULL.</summary>
        private IBasicBlockBuilder NullGuard(IBasicBlockBuilder b, IValue pointer, IValue result, ILabel end)
        {
            IBasicBlockBuilder next = Block();
            b.CreateAssign(ts.BytePtr, result, b.CreateNullValue(ts.BytePtr));
            b.CreateIfThenElse(IsNull(b, pointer), end, next.Label);
            Add(b);
            return next;
        }

        private IValue IsNull(IBasicBlockBuilder b, IValue pointer) =>
            b.CreateCompareEqual(ts.BytePtr, pointer, b.CreateNullValue(ts.BytePtr));

        private void Return(IBasicBlockBuilder b, IValue result, IValue value, IBasicBlockBuilder end)
        {
            b.CreateAssign(ts.BytePtr, result, value);
            b.CreateGoto(end.Label);
            Add(b);
        }

        /// <summary>Adds <c>&lt;module&gt;.&lt;name&gt;</c>; its return value is named like the function.</summary>
        private void Begin(string name, IType returnType, params Parameter[] parameters)
        {
            Parameter returnParameter = returnType == null ? null : new Parameter(returnType, name, ParameterDirection.Return, ParameterPassing.ByValue);
            function = module.AddFunction(new FullyQualifiedName(name, module.Name.Parts), returnParameter, parameters);
            localCount = 0;
        }

        private static Parameter In(string name, IType type, ParameterPassing passing = ParameterPassing.ByValue) =>
            new Parameter(type, name, ParameterDirection.In, passing);

        private IValue Arg(string name) => function.CreateNamedValue(name, null);

        private IValue Local(IType type) => function.CreateNamedValue($"$l{localCount++}", type);

        private IValue Const(IType type, uint value) =>
            function.CreateImmediate(type, BitConverter.GetBytes(value).Take((int)((IMC7plusType)type).BitSize / 8).ToArray());

        private IBasicBlockBuilder Block() => function.CreateBasicBlockBuilder();

        private void Add(IBasicBlockBuilder b) => function.AddBasicBlock(b.Build());

        private void Finish(IBasicBlockBuilder end)
        {
            end.CreateReturn();
            Add(end);
            ((IFinishable)function).Finish();
        }
    }
}
