/*
 * Records every IMC7plusExchange2 call as a closure in an ordered list instead of emitting it, so
 * an instruction stream can be inspected, cut and spliced before it is replayed into a real output
 * with WriteBuffer. Each instruction is one BeginInstruction entry followed by one entry per
 * operand call. Positions are plain list indexes, so marks, ranges and splices all share one index
 * space. Instruction starts are recognised by whether a stored delegate's method name contains
 * BeginInstruction. As a SAC provider, the class reports the index of the latest instruction
 * start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using AX.Target.MC7plus.Writer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Exchange
{
    internal class BufferedExchanger : IMC7plusExchange2, IMC7plusSACProvider
    {
        /// <summary>
        /// Ordered record of calls. Replay order equals recording order, and every index taken or
        /// returned by the public methods refers into this list.
        /// </summary>
        [NotNull]
        [ItemNotNull]
        private List<Action<IMC7plusExchange2>> Buffer { get; }

        public BufferedExchanger() : this(Enumerable.Empty<Action<IMC7plusExchange2>>()) { }

        /// <summary>
        /// Copies the given actions into a new list, so later changes to this buffer don't alter
        /// the source sequence. The delegates themselves are shared with the source.
        /// </summary>
        public BufferedExchanger([NotNull][ItemNotNull] IEnumerable<Action<IMC7plusExchange2>> buffer)
        {
            Buffer = new List<Action<IMC7plusExchange2>>(buffer);
        }

        /// <summary>
        /// Replays each recorded call, oldest first, against output. The buffer is left unchanged,
        /// so it can be replayed more than once.
        /// </summary>
        public void WriteBuffer([NotNull] IMC7plusExchange2 output)
        {
            foreach (var action in Buffer)
            {
                action(output);
            }
        }

        /// <summary>
        /// Returns the index of the last recorded entry, or -1 when nothing has been recorded yet.
        /// A later GetRange starting at Mark() + 1 therefore covers exactly what was recorded after
        /// the mark.
        /// </summary>
        public int Mark()
        {
            return Buffer.Count - 1;
        }

        /// <summary>
        /// Yields the entries from startPos to endPos inclusive. Because this is an iterator, the
        /// arguments are checked only when enumeration starts. An index outside the list fails with
        /// the list's own exception at that point.
        /// </summary>
        [NotNull]
        [ItemNotNull]
        public IEnumerable<Action<IMC7plusExchange2>> GetRange(int startPos, int endPos)
        {
            if (startPos > endPos)
            {
                throw new ArgumentOutOfRangeException(nameof(startPos), "The startPos is larger than the endPos");
            }

            for (var pos = startPos; pos <= endPos; pos++)
            {
                yield return Buffer[pos];
            }
        }

        /// <summary>
        /// Works like GetRange, but both ends must be instruction starts. The range is widened past
        /// endPos to take in the operands of that last instruction.
        /// </summary>
        [NotNull]
        [ItemNotNull]
        public IEnumerable<Action<IMC7plusExchange2>> GetInstructionRange(int startPos, int endPos)
        {
            if (startPos > endPos)
            {
                throw new ArgumentOutOfRangeException(nameof(startPos), "The startPos is larger than the endPos.");
            }

            if (!Buffer[startPos].Method.Name.Contains(nameof(IMC7plusExchange2.BeginInstruction)))
            {
                throw new ArgumentOutOfRangeException(nameof(startPos), "The given position is not the beginning of an instruction.");
            }

            if (!Buffer[endPos].Method.Name.Contains(nameof(IMC7plusExchange2.BeginInstruction)))
            {
                throw new ArgumentOutOfRangeException(nameof(endPos), "The given position is not the beginning of an instruction.");
            }

            // Runs through endPos, then keeps going while entries are operands, stopping at the
            // next instruction start or the end of the list. Example: for [Begin, Type, Direct,
            // Begin, Type, Immediate] with 0 and 3, it yields indexes 0 to 5.
            for (var pos = startPos; pos <= endPos || (pos < Buffer.Count && !Buffer[pos].Method.Name.Contains(nameof(IMC7plusExchange2.BeginInstruction))); pos++)
            {
                yield return Buffer[pos];
            }
        }

        /// <summary>
        /// Splices another buffer's entries in before pos. The delegates are shared with that
        /// buffer, not cloned.
        /// </summary>
        public void Insert(int pos, [NotNull] BufferedExchanger buffer)
        {
            Buffer.InsertRange(pos, buffer.Buffer);
        }

        /// <summary>
        /// Removes length entries at pos, then inserts the other buffer's entries at the same
        /// position, so callers give positions as they stood before the change.
        /// </summary>
        public void ReplaceRange(int pos, int length, [NotNull] BufferedExchanger buffer)
        {
            Buffer.RemoveRange(pos, length);
            Buffer.InsertRange(pos, buffer.Buffer);
        }

        /// <summary>
        /// Each recording method copies its arguments into locals. It then stores a closure that
        /// repeats the same call on whatever exchanger is later passed to WriteBuffer.
        /// </summary>
        public void BeginInstruction(int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag)
        {
            var _uid = uid;
            var _plusOperator = plusOperator;
            var _condition = condition;
            var _condFlag = condFlag;
            var _enoFlag = enoFlag;
            var _stwFlag = stwFlag;
            var _writeFlag = writeFlag;
            var _noIntFlag = noIntFlag;
            var _negatedFlag = negatedFlag;

            Buffer.Add(ex => ex.BeginInstruction(_uid, _plusOperator, _condition, _condFlag, _enoFlag, _stwFlag, _writeFlag, _noIntFlag, _negatedFlag));
        }

        public void AddType(PlusType type)
        {
            var _type = type;
            Buffer.Add(ex => ex.AddType(_type));
        }

        public void AddDirectNative(int uid, Scope scope, Location location, uint nr)
        {
            var _uid = uid;
            var _scope = scope;
            var _location = location;
            var _nr = nr;
            Buffer.Add(ex => ex.AddDirectNative(_uid, _scope, _location, _nr));
        }

        public void AddDirectArea(int uid, Area area, uint offset)
        {
            var _uid = uid;
            var _area = area;
            var _offset = offset;
            Buffer.Add(ex => ex.AddDirectArea(_uid, _area, _offset));
        }

        public void AddDirectDB(int uid, Area area, int dbNr, uint offset)
        {
            var _uid = uid;
            var _dbNr = dbNr;
            var _area = area;
            var _offset = offset;
            Buffer.Add(ex => ex.AddDirectDB(_uid, _area, _dbNr, _offset));
        }

        public void AddImmediate(int uid, PlusType type, ulong constant)
        {
            var _uid = uid;
            var _type = type;
            var _constant = constant;
            Buffer.Add(ex => ex.AddImmediate(_uid, _type, _constant));
        }

        public void AddImmediateLong(int uid, PlusType type, byte[] bytes)
        {
            var _uid = uid;
            var _type = type;
            // Copies the array so that later changes by the caller don't alter what is replayed.
            // The closure holds the copy, not the caller's array.
            var _bytes = new byte[bytes.Length];
            Array.Copy(bytes, _bytes, _bytes.Length);
            Buffer.Add(ex => ex.AddImmediateLong(_uid, _type, _bytes));
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, uint offset)
        {
            var _uid = uid;
            var _typeSafeFlag = typeSafeFlag;
            var _grantedFlag = grantedFlag;
            var _ptrScope = ptrScope;
            var _ptrNr = ptrNr;
            var _offset = offset;
            Buffer.Add(ex => ex.AddIndirect(_uid, _typeSafeFlag, _grantedFlag, _ptrScope, _ptrNr, _offset));
        }

        public void AddIndirect(int uid, bool typeSafeFlag, bool grantedFlag, Scope ptrScope, uint ptrNr, Scope slotScope, Location slotLocation, uint slotNr)
        {
            var _uid = uid;
            var _typeSafeFlag = typeSafeFlag;
            var _grantedFlag = grantedFlag;
            var _ptrScope = ptrScope;
            var _slotScope = slotScope;
            var _ptrNr = ptrNr;
            var _slotNr = slotNr;
            var _slotLocation = slotLocation;
            Buffer.Add(ex => ex.AddIndirect(_uid, _typeSafeFlag, _grantedFlag, _ptrScope, _ptrNr, _slotScope, _slotLocation, _slotNr));
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Renders the buffer as text by replaying it into a text writer over a StringWriter.
            // The buffer itself is not changed.
            var sb = new StringWriter();
            IMC7plusExchange2 writer = MC7TextWriter.Create(sb);
            WriteBuffer(writer);
            return sb.GetStringBuilder().ToString();
        }

        /// <inheritdoc />
        public uint GetCurrentSAC()
        {
            // Counts the entries after the last instruction start by scanning from the end. The
            // scan stops at the first entry whose method name contains BeginInstruction.
            var numOfSimpleActionsInCurInstr = Buffer
                                               .AsEnumerable()
                                               .Reverse()
                                               .TakeWhile(action => !action.Method.Name.Contains(nameof(IMC7plusExchange2.BeginInstruction)))
                                               .Count();

            // Count minus those trailing operands minus one is the index of the latest
            // BeginInstruction entry. Example: six entries with the last start at index 3 leave
            // two trailing operands, so 6 - 2 - 1 = 3. With no start recorded at all, the
            // subtraction gives -1 before the cast.
            return (uint) (Buffer.Count - numOfSimpleActionsInCurInstr - 1);
        }
    }
}
