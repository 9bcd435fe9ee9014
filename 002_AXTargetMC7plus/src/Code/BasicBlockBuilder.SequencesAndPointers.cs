/*
 * Emits the instructions of one basic block and keeps the block's label and debug sequences
 * consistent. Every emitting path goes through AddSequence, which throws once the block is
 * finished and, on the first call, emits a labelled AWNL so the label sits on the block's first
 * instruction. LoadValue turns values into operands, and ToNativePointerWithOffset first
 * materializes native pointers for pointers that need them, using either a direct L load or an
 * indexed LAR1 load through the callee list. Debug-info variable writes (TCS) are either emitted
 * at once as WFTCS instructions or queued and flushed when a new source-location sequence begins.
 * FinishBasicBlock refuses to close a block while queued writes remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.DebugInfoProto;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using AX.Target.MC7plus.Memory.Initializer;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
	internal partial class BasicBlockBuilder : IBasicBlockBuilder
	{
		/// <summary>
		/// Writes the bytes into local memory at the offset, but an all-zero run emits nothing. The
		/// byte count picks the type, so 4 bytes become one Byte32 assignment; counts other than 1,
		/// 2, 4 or 8 throw.
		/// </summary>
		private void CreateMemoryInitialization(in Offset offset,
			IEnumerable<byte> bytes)
		{
			// Materialized once because the bytes are read by All, by Count and again by
			// Immediate.Create.
			List<byte> byteList = bytes.ToList();
			if (byteList.All(b => b == 0))
			{
				return;
			}

			IMC7plusType type = byteList.Count switch
			{
				1 => TypeSystem.Byte8,
				2 => TypeSystem.Byte16,
				4 => TypeSystem.Byte32,
				8 => TypeSystem.Byte64,
				_ => throw new BuilderException("Invalid type for local memory initialization.")
			};

			// The LOC address is built from the offset in bits.
			Pointer pointer = new Pointer(new Address(Area.LOC, offset.OffsetBits), type);

			this.CreateAssign(type, pointer, Immediate.Create(type, byteList));
		}

		/// <summary>
		/// A null location is ignored entirely. DebugLocation.None, or a missing debug-info
		/// builder, still passes through AddSequence, so it can emit the block label but starts no
		/// sequence.
		/// </summary>
		public void SetCurrentInstructionLocation(DebugLocation debugLocation)
		{
			if (debugLocation is null)
			{
				return;
			}

			this.AddSequence(() =>
			{
				if (this.DebugInfoBuilder == null || ReferenceEquals(debugLocation, DebugLocation.None))
				{
					return;
				}

				// Opening the sequence first makes SequenceUid return its uid for the AWNO and for
				// any TCS writes flushed below.
				this.DebugInfoBuilder.BeginNewSequence(debugLocation);
				// The first instruction that belongs to a sequence should be AWNO. However, AWNO can target only to the
				// data area. Because the first instruction (label) open a text sequence, we put AWNO under the label
				// instead of it.
				this.Instructions.Add(this.SequenceUid, PlusOperator.AWNO, PlusType.Void, PlusCondition.None, false);
				this.DebugInfoBuilder.AddUnresolvedCodeLocation();
				// Queued TCS writes land inside the new sequence, after its AWNO marker.
				this.FlushPendingTcsWrites();
			});
		}

		private int SequenceUid
		{
			// Falls back to 0 when there is no debug-info builder, so instructions still get a
			// uid.
			get { return this.DebugInfoBuilder?.CurrentSequenceUid ?? 0; }
		}

		/// <summary>
		/// Hands the instruction list to the sequence while keeping the finished check and label
		/// emission.
		/// </summary>
		private void AddSequence([NotNull] Action<IMC7plusExchange2> sequence)
		{
			this.AddSequence(() => sequence(this.Instructions));
		}

		public IBasicBlock Build()
		{
			// Created on the first call and cached, so later calls return the same block object.
			return this.BasicBlock ??= new BasicBlock(this.Label, Instructions);
		}

		private void FinishBasicBlock()
		{
			this.CheckFinished();
			// A null CodeBodyDIBuilder counts as having no pending writes.
			if (this.Function.CodeBodyDIBuilder?.GetPendingTcsWrites().Any() == true)
			{
				throw new BuilderException($"Basic block {this.Mc7PlusLabel.ID} finished with pending TCS writes.");
			}

			// From here on, AddSequence and a second FinishBasicBlock throw through CheckFinished.
			this.Finished = true;
		}

		private void CheckFinished()
		{
			if (this.Finished)
			{
				throw new BuilderException($"Basic block {this.Mc7PlusLabel.ID} already finished.");
			}
		}

		/// <summary>
		/// The order matters: the check rejects a finished block, and the label instruction must be
		/// emitted before any instruction of the sequence.
		/// </summary>
		private T AddSequence<T>([NotNull] Func<T> sequence)
		{
			this.CheckFinished();
			this.EmitLabelOnFirstInstruction();
			return sequence();
		}

		private void AddSequence([NotNull] Action sequence)
		{
			this.CheckFinished();
			this.EmitLabelOnFirstInstruction();
			sequence();
		}

		/// <summary>
		/// Guarded by FirstInstruction, so it emits only once per builder. A sequence without a
		/// location is opened so that the AWNL carrying the label gets a uid.
		/// </summary>
		private void EmitLabelOnFirstInstruction()
		{
			if (!this.FirstInstruction)
			{
				return;
			}

			this.DebugInfoBuilder?.BeginNewSequence(DebugLocation.None);
			this.Instructions
				.Add(this.SequenceUid, PlusOperator.AWNL, PlusType.Void, PlusCondition.None, false)
				.WithLabel(this.Label);
			this.FirstInstruction = false;
		}

		/// <summary>
		/// Pointers to immediate-long or extern memory are first converted to a native pointer, and
		/// that slot is then loaded by the slot cases. Other pointers become DirectArea operands,
		/// an ACCU slot is read indirectly at its relative offset, and other slots and immediates
		/// pass through unchanged.
		/// </summary>
		[NotNull]
		private IMC7PlusValue LoadValue([NotNull] IValue value)
		{
			switch (value)
			{
				case Pointer pointer when pointer.IsPointerToImmediateLong || pointer.IsPointerToExtern:
					return LoadValue(this.ToNativePointerWithOffset(pointer));
				case Pointer pointer:
					return new DirectArea(pointer.Address.Area, pointer.Address.Offset.OffsetBits,
						pointer.Type, pointer.BitSize);
				// For a pointer-typed ACCU slot the operand type becomes the pointee type, because
				// the access reads through the pointer.
				case NativeSlot nativeSlot when nativeSlot.Location == Location.ACCU:
				{
					IMC7plusType type = nativeSlot.Type;
					if (nativeSlot.Type is MC7plusPointerType mc7PlusPointerType)
					{
						type = mc7PlusPointerType.Pointee;
					}
					return new IndirectConst(nativeSlot, nativeSlot.RelativeOffset, type, nativeSlot.BitSize);
				}
				case NativeSlot nativeSlot when nativeSlot.Location != Location.ACCU:
					return nativeSlot;
				case Immediate immediate:
					return immediate;
				default:
					throw new BuilderException($"Don't know how to load value of {value.GetType()}.");
			}
		}

		[NotNull]
		private NativeSlot ToNativePointerWithOffset([NotNull] IMC7PlusValue pointerToConvert)
		{
			NativeSlot nativePointer;

			switch (pointerToConvert)
			{
				// A nonzero relative offset is folded in with an add on the offset-cleared slot.
				// For example, RelativeOffset 4 yields a new slot equal to base plus 4, which
				// keeps the same type.
				case NativeSlot { Location: Location.ACCU } nativeSlot:
				{
					nativePointer = nativeSlot;
					if (nativePointer.RelativeOffset != 0)
					{
						Immediate offset =
							Immediate.Create(PlusType.InternalPointer, nativePointer.RelativeOffset);
						nativePointer =
							this.CreateAddOff(nativePointer.ClearOff(), offset, nativePointer.Type, null);
					}

					break;
				}
				case Pointer pointer:
					// Extern addresses and immediate-long pointees need the indexed LAR1 form; all
					// other pointers use the direct load.
					nativePointer = pointer.Address.IsExternAddress || pointer.IsPointerToImmediateLong
						? this.CreateIndexNativePointer(pointer)
						: this.CreateDirectNativePointer(pointer);
					break;
				default:
					throw new BuilderException(
						$"{pointerToConvert} is no pointer and cannot be converted to native pointer with offset.");
			}

			return nativePointer;
		}

		/// <summary>
		/// Produces a new pointer slot holding base plus offset, and the result inherits IsGranted
		/// from the base. Granted pointers use ADOG with a byte size rounded up, so 12 bits give 2.
		/// Other pointers use ADO, typed BinaryCodedDecimal, with no size operand.
		/// </summary>
		[NotNull]
		private NativeSlot CreateAddOff([NotNull] NativeSlot nativePointer, [NotNull] IMC7PlusValue offset,
			[NotNull] IMC7plusType newType, uint? bitSize = null)
		{
			// Without an explicit size the new type's size is used.
			bitSize ??= newType.BitSize;
			NativeSlot result = this.Function.CreatePointer(newType, bitSize.Value);
			result.IsGranted = nativePointer.IsGranted;
			if (result.IsGranted)
			{
				Immediate size = Immediate.Create(PlusType.InternalPointer, (bitSize.Value + 7) / 8);
				this.Instructions
					.Add(this.SequenceUid, PlusOperator.ADOG, PlusType.Void, PlusCondition.None, false)
					.WithOperand(result)
					.WithOperand(nativePointer)
					.WithOperand(offset)
					.WithOperand(size);
				return result;
			}

			this.Instructions
				.Add(this.SequenceUid, PlusOperator.ADO, PlusType.Void, PlusCondition.None, false)
				.WithOperand(result)
				.WithOperand(nativePointer)
				.WithType(PlusType.BinaryCodedDecimal)
				.WithOperand(offset);

			return result;
		}

		[NotNull]
		private NativeSlot CreateDirectNativePointer([NotNull] Pointer pointer)
		{
			NativeSlot nativePointer = this.Function.CreatePointer(pointer.Type, pointer.BitSize);

			// We are not allowed to add the label to an instruction that isn't the first in a basic block. So we'll track this
			// ourself.
			this.Instructions.BeginInstruction(
				this.SequenceUid, PlusOperator.L, PlusCondition.None, false, false, false, true, false, false);

			// The operands are the pointee size in whole bytes, the destination slot and the
			// direct-area source.
			this.Instructions
				.WithOperand(Immediate.Create(PlusType.InternalPointer, (pointer.BitSize + 7) / 8))
				.WithOperand(nativePointer)
				.WithOperand(new DirectArea(pointer.Address.Area, pointer.Address.Offset.OffsetBits,
					pointer.Type, pointer.BitSize));

			return nativePointer;
		}

		[NotNull]
		private NativeSlot CreateIndexNativePointer([NotNull] Pointer pointer)
		{
			// The flag is false only for pointers to immediate-long memory; extern pointers pass
			// true.
			bool noAccuClear = !pointer.IsPointerToImmediateLong;

			// For the function's own data the address offset in bits is used, while extern
			// pointers replace it with the pointer's RelativeOffset. The value ends up in a Word16
			// immediate.
			uint dbRelativeOffset = (uint)pointer.Address.Offset.OffsetBits;

			CalleeListEntry symbol;
			if (pointer.Address.IsExternAddress)
			{
				// An extern address without a symbol throws InvalidOperationException.
				symbol = this.Function.CalleeList.GetOrAddExternSymbol(pointer.Address.Symbol ?? throw new InvalidOperationException());
				dbRelativeOffset = pointer.RelativeOffset;
			}
			else
			{
				// Immediate-long data is addressed through the current function's own callee-list
				// entry.
				symbol = this.Function.CalleeList.GetOrAddFunction(this.Function);
			}

			NativeSlot nativePointer = this.Function.CreatePointer(pointer.Type, pointer.BitSize);

			// We are not allowed to add the label to an instruction that isn't the first in a basic block. So we'll track this
			// ourself.
			this.Instructions.BeginInstruction(
				this.SequenceUid, PlusOperator.LAR1, PlusCondition.None, false, false, false, noAccuClear,
				false, false);

			// Size operand rounds the bit size up to whole bytes, so a 1-bit pointee gives 1 and
			// 17 bits give 3, as in the direct case.
			this.Instructions
				.WithOperand(Immediate.Create(PlusType.InternalPointer, (pointer.BitSize + 7) / 8))
				.WithOperand(Immediate.Create(PlusType.Byte32, symbol.Index))
				.WithOperand(Immediate.Create(PlusType.Word16, symbol.Crc))
				.WithOperand(nativePointer)
				.WithOperand(Immediate.Create(PlusType.Byte8, (byte)pointer.Address.Area))
				.WithOperand(Immediate.Create(PlusType.Word16, dbRelativeOffset));
			return nativePointer;
		}

		/// <summary>
		/// Builds a bounds record in immediate memory holding the dimension count and, for each
		/// dimension, its lower and upper bound. For example, [1..3, 0..9] gives count 2, then
		/// (1,3) and (0,9). A TAR1 then copies the record to where the unbound array pointer
		/// points, and that native pointer is returned.
		/// </summary>
		private NativeSlot CreateAndSetArrayBounds(IValue unboundArrayPointer, IMC7plusArray boundArray)
		{
			NativeSlot createAndSetArrayBoundsNativePointer = this.ToNativePointerWithOffset(unboundArrayPointer.AsMC7plusValue());
			IMC7plusStruct arrayBoundsType = MC7plusArrayBounds.Instance;
			var arrayBoundsInitializer =
				new List<(FullyQualifiedName fullyQualifiedName, IInitializer initializer)>
				{
					(MC7plusArrayBounds.DimensionCount.FullyQualifiedName,
						new ScalarInitializer(BitConverter.GetBytes(boundArray.DimensionCount)))
				};
			for (int iArrayDimension = 0; iArrayDimension < boundArray.DimensionCount; iArrayDimension++)
			{
				IMC7plusTypeMember typeMemberDimension = MC7plusArrayBounds.GetBounds(iArrayDimension);
				Dimension dimension = boundArray[iArrayDimension];
				IInitializer initializer = this.TypeSystem.CreateStructuredTypeInitializer(typeMemberDimension.Type,
					new (FullyQualifiedName, IInitializer)[]
					{
						(MC7plusOneDimBounds.Lower.FullyQualifiedName,
							new ScalarInitializer(BitConverter.GetBytes(dimension.Lower))),
						(MC7plusOneDimBounds.Upper.FullyQualifiedName,
							new ScalarInitializer(BitConverter.GetBytes(dimension.Upper)))
					});
				arrayBoundsInitializer.Add((typeMemberDimension.FullyQualifiedName, initializer));
			}

			IInitializer arrayBoundsStructInitializer =
				this.TypeSystem.CreateStructuredTypeInitializer(arrayBoundsType, arrayBoundsInitializer);

			Pointer arrayBoundsStruct = this.Function.ImmediateMemory.Allocate(arrayBoundsType,
				(IMemoryInitializer)arrayBoundsStructInitializer);
			// The allocated record is a pointer into immediate memory, so LoadValue may first load
			// a native pointer for it before it serves as the TAR1 source.
			IMC7PlusValue srcAdress = this.LoadValue(arrayBoundsStruct);
			// The operands are the destination pointer, the CountDINTs count and the source.
			this.Instructions
				.Add(this.SequenceUid, PlusOperator.TAR1, PlusType.Void, PlusCondition.None, false)
				.WithOperand(createAndSetArrayBoundsNativePointer)
				.WithOperand(Immediate.Create(PlusType.InternalPointer, MC7plusArrayBounds.CountDINTs))
				.WithOperand(srcAdress);
			return createAndSetArrayBoundsNativePointer;
		}

		[NotNull]
		public IValue EmitTcsAndLoadValue([NotNull] IValue value)
		{
			string? valueName = this.GetValueNameFromDebugInfo(value);
			return this.AddSequence<IValue>(() =>
			{
				IMC7PlusValue loadedValue = this.LoadValue(value);
				this.EmitTcsPoint(valueName, loadedValue);
				return loadedValue;
			});
		}

		private (IValue lhs, IValue rhs) EmitTcsAndLoadValue(IValue lhs, IValue rhs)
		{
			// The left operand is loaded and traced before the right one, so the emitted
			// instructions follow argument order.
			return (this.EmitTcsAndLoadValue(lhs), this.EmitTcsAndLoadValue(rhs));
		}

		/// <summary>
		/// Defers the write until FlushPendingTcsWrites runs; without a debug-info builder or a
		/// name it does nothing.
		/// </summary>
		private void EnqueueTcsWrite([CanBeNull] string variableName, [NotNull] IValue variableValue)
		{
			if (this.Function.CodeBodyDIBuilder is not null && variableName is not null)
			{
				this.Function.CodeBodyDIBuilder.EnqueueTcsWrite((variableName, variableValue.AsMC7plusValue()));
			}
		}

		/// <summary>
		/// Registers the variable with its operand type, then emits a WFTCS of that type with the
		/// value as operand.
		/// </summary>
		private void EmitTcsPoint([CanBeNull] string variableName, [NotNull] IValue variableValue)
		{
			if (this.Function.CodeBodyDIBuilder is null || variableName is null)
			{
				return;
			}

			this.Function.CodeBodyDIBuilder.AddVariableWithUnresolvedDataAddress(variableName, variableValue.AsMC7plusValue().Type);

			this.Instructions.BeginInstruction(
				this.SequenceUid, PlusOperator.WFTCS, PlusCondition.None, false, false, false, false, false, false);
			this.Instructions.WithType(variableValue.AsMC7plusValue().Type);
			this.Instructions.WithOperand(variableValue);
		}

		private void FlushPendingTcsWrites()
		{
			if (this.Function.CodeBodyDIBuilder is null)
			{
				return;
			}

			// The queue is cleared after the loop, so each queued write is emitted once.
			foreach (var (variableName, variableValue) in this.DebugInfoBuilder!.GetPendingTcsWrites())
			{
				this.EmitTcsPoint(variableName, variableValue);
			}

			this.DebugInfoBuilder.ClearTcsWrites();
		}

		/// <summary>
		/// Returns null when there is no CodeBodyDIBuilder; otherwise it returns whatever
		/// TryGetInterfaceVariableName sets.
		/// </summary>
		[CanBeNull]
		private string? GetValueNameFromDebugInfo([NotNull] IValue value)
		{
			string? valueName = null;
			this.Function.CodeBodyDIBuilder?.TryGetInterfaceVariableName(value.AsMC7plusValue(), out valueName);
			return valueName;
		}
	}
}
