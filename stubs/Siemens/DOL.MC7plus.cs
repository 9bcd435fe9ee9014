// Stands in for the factory, the writers and the key keeper of the outside MC7plus code generator
// (namespace Siemens.Simatic.Lang.CodeGenPlus.DOL.MC7plus), which cannot be had here. It lowers
// nothing to machine code: the binary writer encodes each exchange call into a record of its own.

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus.IndependentFragments;

namespace Siemens.Simatic.Lang.CodeGenPlus.DOL.MC7plus
{
    public class Factory : IFactory
    {
        public IMC7plusUsedLanguageLevelDetector CreateMc7PlusUsedLanguageLevelDetector() => new LanguageLevelDetector();

        public IImmediateLongTable CreateImmediateLongTable() => new ImmediateLongTable();

        public IMC7plusBinaryWriter CreateMC7plusBinaryWriter(Stream output, IImmediateLongTable immediateLongTable) => new MC7plusBinaryWriter(output);
    }

    /// <summary>Keeps one key per target, derived from the target name.</summary>
    public class KeyKeeper
    {
        private readonly Dictionary<string, byte[]> _keys = new Dictionary<string, byte[]>();

        /// <summary>The 32-byte key of the target with the given name.</summary>
        public byte[] GetKey(string targetName)
        {
            if (!_keys.TryGetValue(targetName, out var key))
            {
                key = SHA256.HashData(Encoding.UTF8.GetBytes(targetName));
                _keys.Add(targetName, key);
            }

            return key;
        }
    }

    /// <summary>Every instruction needs language level 1 in the stand-in; no instruction, no level.</summary>
    internal class LanguageLevelDetector : IMC7plusUsedLanguageLevelDetector
    {
        public int HighestLanguageLevel { get; private set; }

        public void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag) => HighestLanguageLevel = 1;
        public void AddType(PlusType type) { }
        public void AddDirectNative(int uid, Scope scope, Location location, uint nr) { }
        public void AddDirectArea(int uid, Area area, uint offset) { }
        public void AddDirectDB(int uid, Area area, int dbNr, uint offset) { }
        public void AddImmediate(int uid, PlusType type, ulong constant) { }
        public void AddImmediateLong(int uid, PlusType type, byte[] bytes) { }
        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset) { }
        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr) { }
    }

    /// <summary>Writes the values added, each padded with zeros to a whole number of blocks.</summary>
    internal class ImmediateLongTable : IImmediateLongTable
    {
        private readonly MemoryStream _table = new MemoryStream();

        public void Add(byte[] values, int blockSize)
        {
            _table.Write(values, 0, values.Length);
            _table.Write(new byte[(blockSize - values.Length % blockSize) % blockSize]);
        }

        public void Write(Stream output) => _table.WriteTo(output);
    }

    /// <summary>
    /// Writes one record per call: a tag byte, then the arguments little-endian (uids are left out,
    /// they only serve the debug info). The SAC is the byte address at which the current instruction
    /// begins; after Flush or Dispose it is the address of the next one, i.e. the size written.
    /// </summary>
    internal class MC7plusBinaryWriter : IMC7plusBinaryWriter, IExchanger
    {
        private readonly Stream _output;
        private readonly MemoryStream _record = new MemoryStream();
        private readonly BinaryWriter _writer;
        private uint _written;
        private uint _currentSac;

        public MC7plusBinaryWriter(Stream output)
        {
            _output = output ?? throw new ArgumentNullException(nameof(output));
            _writer = new BinaryWriter(_record);
        }

        public uint GetCurrentSAC() => _currentSac;

        public void Flush()
        {
            _currentSac = _written;
            _output.Flush();
        }

        public void Dispose() => _currentSac = _written;

        private BinaryWriter Begin(byte tag)
        {
            _record.SetLength(0);
            _writer.Write(tag);
            return _writer;
        }

        private void End()
        {
            _writer.Flush();
            _output.Write(_record.GetBuffer(), 0, (int)_record.Length);
            _written += (uint)_record.Length;
        }

        private static byte Flags(params bool[] flags)
        {
            int bits = 0;
            for (int i = 0; i < flags.Length; i++)
            {
                bits |= flags[i] ? 1 << i : 0;
            }

            return (byte)bits;
        }

        public void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            _currentSac = _written;
            var w = Begin(1);
            w.Write((ushort)plusOperator);
            w.Write((byte)condition);
            w.Write(Flags(condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag));
            End();
        }

        public void AddType(PlusType type)
        {
            Begin(2).Write((ushort)type);
            End();
        }

        public void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            var w = Begin(3);
            w.Write((byte)scope);
            w.Write((byte)location);
            w.Write(nr);
            End();
        }

        public void AddDirectArea(int uid, Area area, uint offset)
        {
            var w = Begin(4);
            w.Write((byte)area);
            w.Write(offset);
            End();
        }

        public void AddDirectDB(int uid, Area area, int dbNr, uint offset)
        {
            var w = Begin(5);
            w.Write((byte)area);
            w.Write(dbNr);
            w.Write(offset);
            End();
        }

        public void AddImmediate(int uid, PlusType type, ulong constant)
        {
            var w = Begin(6);
            w.Write((ushort)type);
            w.Write(constant);
            End();
        }

        public void AddImmediateLong(int uid, PlusType type, byte[] bytes)
        {
            var w = Begin(7);
            w.Write((ushort)type);
            w.Write(bytes.Length);
            w.Write(bytes);
            End();
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
        {
            var w = Begin(8);
            w.Write(Flags(typeSafeFlag, grantedFlag));
            w.Write((byte)ptrScope);
            w.Write(ptrNr);
            w.Write(offset);
            End();
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
        {
            var w = Begin(9);
            w.Write(Flags(typeSafeFlag, grantedFlag));
            w.Write((byte)ptrScope);
            w.Write(ptrNr);
            w.Write((byte)slotScope);
            w.Write((byte)slotLocation);
            w.Write(slotNr);
            End();
        }

        /// <summary>A hint is a record of its own at the address where it is given.</summary>
        public void TISHint(uint wrteHintType, bool branchTarget, bool branchDest)
        {
            var w = Begin(10);
            w.Write(wrteHintType);
            w.Write(Flags(branchTarget, branchDest));
            End();
            _currentSac = _written;
        }
    }
}
