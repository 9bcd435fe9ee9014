/*
 * Replays a binary stream of exchange calls into an IMC7plusExchange2. Each record is one tag byte
 * followed by the call's arguments, in the order and widths the writer uses. The tag comes from
 * input.ReadByte, whose -1 marks the end of the stream, so the stream may end cleanly only between
 * records. Arguments are read through a BinaryReader on the same stream, opened with leaveOpen so
 * the caller's stream survives its disposal.
 */
using System.IO;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Tag = AX.MC7plus.BinaryExchange.AxExchangeBinaryWriter.Tag;

namespace AX.MC7plus.BinaryExchange
{
    /// <summary>
    /// Replays a stream written by <see cref="AxExchangeBinaryWriter"/> call by call into an
    /// exchange.
    /// </summary>
    public static class AxExchangeBinaryReader
    {
        /// <summary>
        /// Reads from the current position to the end of the stream. An unknown tag throws
        /// <see cref="InvalidDataException"/>, a call cut short <see cref="EndOfStreamException"/>.
        /// </summary>
        public static void Read([NotNull] Stream input, [NotNull] IMC7plusExchange2 output)
        {
            using var reader = new BinaryReader(input, System.Text.Encoding.UTF8, leaveOpen: true);
            int tag;
            while ((tag = input.ReadByte()) >= 0)
            {
                switch ((Tag)tag)
                {
                    case Tag.BeginInstruction:
                        // C# evaluates arguments left to right, so the reads follow the parameter
                        // order: uid, operator, condition, then the flags cond, eno, stw, write,
                        // noInt and negated.
                        output.BeginInstruction(reader.ReadInt32(), (PlusOperator)reader.ReadInt32(), (PlusCondition)reader.ReadInt32(),
                            reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean());
                        break;
                    case Tag.AddType:
                        // AddType records carry no uid, just as the writer writes none.
                        output.AddType((PlusType)reader.ReadInt32());
                        break;
                    case Tag.AddDirectNative:
                        output.AddDirectNative(reader.ReadInt32(), (Scope)reader.ReadInt32(), (Location)reader.ReadInt32(), reader.ReadUInt32());
                        break;
                    case Tag.AddDirectArea:
                        output.AddDirectArea(reader.ReadInt32(), (Area)reader.ReadInt32(), reader.ReadUInt32());
                        break;
                    case Tag.AddDirectDB:
                        output.AddDirectDB(reader.ReadInt32(), (Area)reader.ReadInt32(), reader.ReadInt32(), reader.ReadUInt32());
                        break;
                    case Tag.AddImmediate:
                        output.AddImmediate(reader.ReadInt32(), (PlusType)reader.ReadInt32(), reader.ReadUInt64());
                        break;
                    case Tag.AddImmediateLong:
                        output.AddImmediateLong(reader.ReadInt32(), (PlusType)reader.ReadInt32(), ReadBytes(reader));
                        break;
                    case Tag.AddIndirectOffset:
                        // The offset form of AddIndirect ends with a uint offset, while the slot
                        // form below ends with a scope, a location and a slot number.
                        output.AddIndirect(reader.ReadInt32(), reader.ReadBoolean(), reader.ReadBoolean(), (Scope)reader.ReadInt32(),
                            reader.ReadUInt32(), reader.ReadUInt32());
                        break;
                    case Tag.AddIndirectSlot:
                        output.AddIndirect(reader.ReadInt32(), reader.ReadBoolean(), reader.ReadBoolean(), (Scope)reader.ReadInt32(),
                            reader.ReadUInt32(), (Scope)reader.ReadInt32(), (Location)reader.ReadInt32(), reader.ReadUInt32());
                        break;
                    default:
                        // Any byte outside the tag values, including 0, ends the replay with this
                        // exception.
                        throw new InvalidDataException($"Unknown exchange tag {tag}.");
                }
            }
        }

        [NotNull]
        private static byte[] ReadBytes([NotNull] BinaryReader reader)
        {
            // Reads the int length prefix the writer puts before the bytes. BinaryReader.ReadBytes
            // returns fewer bytes at the end of the stream, so a shortfall is turned into the same
            // EndOfStreamException the other reads throw.
            var length = reader.ReadInt32();
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }

            return bytes;
        }
    }
}
