// Stands in for the outside MC7plus text-writer plug-in (AX.Dev.MC7plusText.dll), which cannot be had here.

using System.IO;
using System.Linq;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Dev.MC7plusText
{
    /// <summary>
    /// Prints each instruction on a line of its own in the assembler's syntax: the operator, the
    /// flags, the condition and the operands, separated by commas. Lines are begun, not ended, with
    /// a line break, so a header written between two instructions stays on a line of its own.
    /// </summary>
    public class MC7PlusASCIIWriter : IMC7plusExchange2
    {
        private readonly TextWriter _writer;
        private bool _first = true;
        private bool _hasPart;

        public MC7PlusASCIIWriter(TextWriter writer)
        {
            _writer = writer;
        }

        private void Part(string text)
        {
            _writer.Write((_hasPart ? ", " : " ") + text);
            _hasPart = true;
        }

        private static string Offset(uint bits) => $"{bits / 8}.{bits % 8}";

        public void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            _writer.Write((_first ? "" : _writer.NewLine) + plusOperator);
            _first = false;
            _hasPart = false;
            // In the order of the assembler's flag values.
            var flags = new[] { (negatedFlag, "F_NOT"), (condFlag, "F_COND"), (enoFlag, "F_ENO"), (writeFlag, "F_WRITE"), (noIntFlag, "F_NOINT"), (stwFlag, "F_STW") };
            foreach (var flag in flags.Where(f => f.Item1))
            {
                Part(flag.Item2);
            }

            if (condition != 0)
            {
                Part(condition.ToString());
            }
        }

        public void AddType(PlusType type) => Part(type.ToString());

        public void AddDirectNative(int uid, Scope scope, Location location, uint nr) => Part($"{scope} {location} {nr}");

        public void AddDirectArea(int uid, Area area, uint offset) => Part($"{area}[{Offset(offset)}]");

        public void AddDirectDB(int uid, Area area, int dbNr, uint offset) => Part($"DB{dbNr} {area} [{Offset(offset)}]");

        public void AddImmediate(int uid, PlusType type, ulong constant) => Part($"{type} {constant}");

        public void AddImmediateLong(int uid, PlusType type, byte[] bytes) => Part($"IMM LONG {type} {string.Join(" ", bytes.Select(b => b.ToString("X")))}");

        private static string Pointer(bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr) =>
            $"{(typeSafeFlag ? "TYPE_SAFE " : "")}{(grantedFlag ? "GRANTED " : "")}{ptrScope} {Location.L} {ptrNr}";

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset) =>
            Part($"{Pointer(typeSafeFlag, grantedFlag, ptrScope, ptrNr)}[{offset}]");

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr) =>
            Part($"{Pointer(typeSafeFlag, grantedFlag, ptrScope, ptrNr)}[{slotScope} {slotLocation} {slotNr}]");
    }
}
