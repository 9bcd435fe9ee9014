/*
 * Ties a type to its vtable and to the member that holds the vtable; all three are declared
 * non-null.
 */
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Builder.TypeSystem.Intern {
    internal interface IVTableHolder{
        [NotNull]
        IMC7plusType Type {get;}

        [NotNull]
        VTableType VTable {get;}

        [NotNull]
        IMC7plusTypeMember VTableMember {get;}
    }
}
