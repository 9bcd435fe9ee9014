/*
 * Implements IMC7plusExchange2 by writing each call as one record. A record is the Tag byte, then
 * the int uid written through Start for every call except AddType, then the arguments as
 * BinaryWriter primitives: enums as int, flags as one byte each, and byte arrays as an int length
 * followed by the bytes. Every method flushes after its record, so the underlying stream holds
 * complete records as soon as each call returns. AxExchangeBinaryReader must read fields in
 * exactly this order and width, so changing a method here means changing its case there too.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.MC7plus.BinaryExchange
{
    /// <summary>
    /// Serialises every exchange call into the stream: one tag byte per call followed by all of its
    /// arguments. Each call is flushed through at once, so the stream holds the full sequence
    /// without the writer being disposed. <see cref="AxExchangeBinaryReader"/> replays it.
    /// </summary>
    public class AxExchangeBinaryWriter : IMC7plusExchange2
    {
        /// <summary>
        /// The tag byte that opens each call in the stream.
        /// </summary>
        internal enum Tag : byte
        {
            /// <summary>
            /// Tags start at 1 and count up in declaration order to 9; inserting a member would
            /// renumber every member after it.
            /// </summary>
            BeginInstruction = 1,
            AddType,
            AddDirectNative,
            AddDirectArea,
            AddDirectDB,
            AddImmediate,
            AddImmediateLong,
            AddIndirectOffset,
            AddIndirectSlot,
        }

        [NotNull]
        private BinaryWriter Writer { get; }

        public AxExchangeBinaryWriter([NotNull] Stream output)
        {
            // A null stream throws here at construction rather than at the first write.
            Writer = new BinaryWriter(output ?? throw new ArgumentNullException(nameof(output)));
        }

        public void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            Start(Tag.BeginInstruction, uid);
            Writer.Write((int)plusOperator);
            Writer.Write((int)condition);
            Writer.Write(condFlag);
            Writer.Write(enoFlag);
            Writer.Write(stwFlag);
            Writer.Write(writeFlag);
            Writer.Write(noIntFlag);
            Writer.Write(negatedFlag);
            Writer.Flush();
        }

        public void AddType(PlusType type)
        {
            // AddType writes its tag directly rather than through Start, because it has no uid.
            Writer.Write((byte)Tag.AddType);
            Writer.Write((int)type);
            Writer.Flush();
        }

        public void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            Start(Tag.AddDirectNative, uid);
            Writer.Write((int)scope);
            Writer.Write((int)location);
            Writer.Write(nr);
            Writer.Flush();
        }

        public void AddDirectArea(int uid, Area area, uint offset)
        {
            Start(Tag.AddDirectArea, uid);
            Writer.Write((int)area);
            Writer.Write(offset);
            Writer.Flush();
        }

        public void AddDirectDB(int uid, Area area, int dbNr, uint offset)
        {
            Start(Tag.AddDirectDB, uid);
            Writer.Write((int)area);
            Writer.Write(dbNr);
            Writer.Write(offset);
            Writer.Flush();
        }

        public void AddImmediate(int uid, PlusType type, ulong constant)
        {
            Start(Tag.AddImmediate, uid);
            Writer.Write((int)type);
            Writer.Write(constant);
            Writer.Flush();
        }

        public void AddImmediateLong(int uid, PlusType type, byte[] bytes)
        {
            Start(Tag.AddImmediateLong, uid);
            Writer.Write((int)type);
            // The length prefix lets the reader know how many bytes to take and detect a truncated
            // array.
            Writer.Write(bytes.Length);
            Writer.Write(bytes);
            Writer.Flush();
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
        {
            // The two AddIndirect overloads are told apart in the stream only by their tags.
            Start(Tag.AddIndirectOffset, uid);
            Writer.Write(typeSafeFlag);
            Writer.Write(grantedFlag);
            Writer.Write((int)ptrScope);
            Writer.Write(ptrNr);
            Writer.Write(offset);
            Writer.Flush();
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
        {
            // The slot form writes the pointer fields first, then the scope, location and number
            // of the slot.
            Start(Tag.AddIndirectSlot, uid);
            Writer.Write(typeSafeFlag);
            Writer.Write(grantedFlag);
            Writer.Write((int)ptrScope);
            Writer.Write(ptrNr);
            Writer.Write((int)slotScope);
            Writer.Write((int)slotLocation);
            Writer.Write(slotNr);
            Writer.Flush();
        }

        /// <summary>
        /// Writes the record header: the tag byte, then the uid as a four-byte int.
        /// </summary>
        private void Start(Tag tag, int uid)
        {
            Writer.Write((byte)tag);
            Writer.Write(uid);
        }
    }
}
