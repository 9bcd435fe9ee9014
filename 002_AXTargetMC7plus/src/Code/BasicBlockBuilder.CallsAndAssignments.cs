using AX.Target.Builder.Itf;
using System;
using System.Collections.Generic;
using System.Linq;

using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Builder.TypeSystem.Intern;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Extensions;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using AX.Target.MC7plus.Code.Access;
using JetBrains.Annotations;
using AX.Target.MC7plus.Memory;

namespace AX.Target.MC7plus.Code
{
	internal partial class BasicBlockBuilder : IBasicBlockBuilder
	{
		#region Instructions

		/// <inheritdoc />
		public IValue CreateCall(IFunction calledFunction, IReadOnlyCollection<Argument> arguments)
		{
			Builder.IMC7plusFunction callee = calledFunction.AsMC7plusFunction();

			return AddSequence(
				() =>
				{
					int callStart = Instructions.Mark();

					IValue returnValue = CreateCallBody(calledFunction, arguments);

					// The call sequence starts just after the mark taken before the body was
					// emitted, so the CALL instruction inserted here ends up ahead of the argument
					// writes.
					int firstMarker = callStart + 1;

					if (callee.TryGetAttribute("inline", out AX.Target.Builder.Itf.Attribute _))
					{
						// Function shall be inlined.
						// Check if it is possible.
						int callEnd = Instructions.Mark();
						// The inliner only sees the argument and copy-out instructions emitted for
						// this call. A null result means inlining was refused and the ordinary
						// call is emitted instead.
						BufferedExchanger result = InlineCall.TryInline(
							Instructions.GetRange(firstMarker, callEnd),
							Function, callee);

						if (result != null)
						{
							// Success! Substitute Call_SFC / Call_SFB with body of function 'callee'.
							int callLength = callEnd - callStart;
							Instructions.ReplaceRange(firstMarker, callLength, result);

							// Finish.
							return returnValue;
						}
					}

					// We can't inline.

					// Add CALL_@ instruction.
					Builder.CalleeListEntry calleeEntry = Function.CalleeList.GetOrAddFunction(callee);

					BufferedExchanger xchg = new BufferedExchanger();
					xchg
					   .Add(SequenceUid, PlusOperator.Call1)
					   .WithOperand(Immediate.Create(PlusType.LWord, calleeEntry.Index))
					   .WithOperand(Immediate.Create(PlusType.Word, calleeEntry.Crc));
					// Inserted at firstMarker rather than appended, because CreateCallBody has
					// already emitted the argument writes that must follow the call opener.
					Instructions.Insert(firstMarker, xchg);

					// Add CALL_END.
					Instructions
					   .Add(SequenceUid, PlusOperator.Ret1);

					// Finish.
					return returnValue;
				});
		}

		/// <inheritdoc />
		public IValue CreateVirtualCall(IFunction calledFunction, IReadOnlyCollection<Argument> arguments)
		{
			Builder.IMC7plusFunction callee = calledFunction.AsMC7plusFunction();

			return AddSequence(
				() =>
				{
					// Get instance argument.

					// Decltype is REF_TO class or pointer to class
					Builder.CallParameter instanceParameter = callee.InstanceParameter;
					// The lookup runs before the null check on instanceParameter. If no argument
					// matches, FirstOrDefault yields a default Argument and its Value is read from
					// it.
					IMC7PlusValue instanceValue = (IMC7PlusValue) arguments
					   .FirstOrDefault(a => a.ParameterName == instanceParameter?.Name)
					   .Value;
					if (instanceParameter == null)
					{
						throw new BuilderException(
							$"Virtual function call to '{callee.Name}' with no instance argument in '{Function.Name}'.");
					}

					Builder.TypeSystem.IMC7plusType decltype = instanceValue.Type;

					// DECLTYPE -> REF_TO decltype
					if (decltype is MC7plusPersRefType refType)
					{
						IType newType = MC7plusPersRefType.New(refType);
						instanceValue = ReincarnateReference(newType.AsMC7plusType(), instanceValue);
						decltype = refType.Pointee;
					}
					else if (decltype is Builder.TypeSystem.Intern.MC7plusPointerType pointerType)
					{
						decltype = pointerType.Pointee;
					}

					// Class slot.
					// => Pointer with offset.
					NativeSlot classSlot = ToNativePointerWithOffset(instanceValue.AsMC7plusValue());

					// Determine vTable.
					if (!(decltype is IMC7plusStruct paramStruct))
					{
						throw new BuilderException(
							$"Instance argument is no class or interface type '{decltype.Name}' in '{Function.Name}'.");
					}

					if (paramStruct.VTableHolder == null)
					{
						throw new BuilderException(
							$"No vTable in '{decltype.Name}' in call to '{callee.Name}' in '{Function.Name}'.");
					}

					// Put global function index on the stack.
					Builder.CalleeListEntry calleeEntry = Function.CalleeList.GetOrAddFunction(callee);

					// Get vtable member relative to base variable.
					IVTableHolder vTableHolder = paramStruct.VTableHolder;

					// => Ptr TO {vTable instance typ}
					IType vTablePointerDecltype = MC7plusPersRefType.New(vTableHolder.Type);
					// The instance pointer is reinterpreted as a pointer to the vTable holder
					// type, so the vTable member can be reached by name.
					NativeSlot vTablePtrSlot = ReincarnateReference(
						vTablePointerDecltype.AsMC7plusType(), classSlot);
					NativeSlot vTableSlot = (NativeSlot) CreateMemberAccess(
						vTableHolder.Type, vTablePtrSlot, vTableHolder.VTableMember.Name);

					// Get data segment member of virtual function (data segment was pushed before calling this method).
					int vTableIndex = vTableHolder.VTable.GetVirtualFunctionIndex(callee);
					if (vTableIndex < 0)
						throw new BuilderException(
							$"Virtual call to non virtual function '{callee}' in '{Function.Name}'.");
					// Each vTable entry has the size of the function pointer type. For example,
					// index 3 with a 64-bit entry gives a bit offset of 192.
					uint entryBitSize = vTableHolder.VTable.FuncPtrType.BitSize;
					NativeSlot funcPtrSlot = vTableSlot.AddOff(
						(uint) (vTableIndex * entryBitSize),
						vTableHolder.VTable.FuncPtrType);
					// The function pointer is loaded before the CALL_REF opener, so the load
					// instructions come ahead of the call sequence.
					IMC7PlusValue funcPtr = LoadValue(funcPtrSlot);

					// Add function body.
					Instructions
					   .Add(SequenceUid, PlusOperator.CallRef1)
					   .WithOperand(Immediate.Create(PlusType.LWord, calleeEntry.Index))
					   .WithType(PlusType.FunctionPointer) // Function ptr type in vTable
					   .WithOperand(funcPtr);

					// Add function body
					IValue returnValue = CreateCallBody(calledFunction, arguments);

					// Add CALL_END.
					Instructions
					   .Add(SequenceUid, PlusOperator.Ret1);

					// Finish.
					return returnValue;
				});
		}

		/// <inheritdoc />
		public IValue CreateIntrinsicCall(
			[NotNull] string intrinsicName,
			[NotNull] IReadOnlyCollection<Argument> arguments)
		{
			if (intrinsicName == null)
			{
				throw new ArgumentNullException(nameof(intrinsicName));
			}

			if (arguments == null)
			{
				throw new ArgumentNullException(nameof(arguments));
			}

			// Get known intrinsic
			Builder.IMC7plusFunction calledFunction = Intrinsics.GetExternKnownIntrinsic(intrinsicName);
			if (calledFunction == null)
			{
				throw new BuilderException($"Call to unknown intrinsic '{intrinsicName}'.");
			}

			// Add function body.
			return CreateCall(calledFunction, arguments);
		}

		/// <summary>
		/// Serialize call body.
		/// </summary>
		/// <param name="calledFunction">Function to call.</param>
		/// <param name="arguments">Arguments (ignores any return value).</param>
		/// <returns>Optional return value.</returns>
		[CanBeNull]
		private IValue CreateCallBody(
			[NotNull] IFunction calledFunction,
			[NotNull] IReadOnlyCollection<Argument> arguments)
		{
			bool IsPointer(IMC7PlusValue value)
			{
				return value is Pointer
					|| (value is NativeSlot slot && slot.Location == Location.Pointer);
			}

			Builder.IMC7plusFunction callee = calledFunction.AsMC7plusFunction();

			// Allocate copy-in return variable, if needed.
			ILocalMemory localMemory = Function.LocalMemory;

			IMC7PlusValue returnValue = null;
			bool isReturnTypePassedInReturnSlot = false;

			IMC7plusType returnType = callee.ReturnParameter?.Type;
			if (returnType != null)
			{
				// Complex return types are passed as a pointer into the caller's own value. Only
				// elementary and pointer returns are copied back after the call.
				isReturnTypePassedInReturnSlot = returnType.IsComplex;
				returnValue = CreateValue(returnType).AsMC7plusValue();
			}

			IList<(Pointer Temp, IMC7PlusValue CallValue)> copyOuts = null;
			foreach (Argument arg in arguments)
			{
				// Resolve parameter details.
				Builder.CallParameter parameter = callee.GetCallParameterWithReturn(arg.ParameterName);
				IMC7PlusValue argValue = arg.Value.AsMC7plusValue();

				// Write arguments to call slots.
				switch (parameter.Passing)
				{
					case ParameterPassing.ByValue:
						// Call parameter may have the callee as owner (local data is passed by reference).
						// It may also be of a local data type.
						{
							// If type is complex, we can simply reference to the original value.
							// (ByVal means no writes from callee!)
							// Otherwise, load argument with auto-deref.

							// This is an error-prone decision...
							if (parameter.Type.IsComplex)
							{
								NativeSlot valueSource = ToNativePointerWithOffset(argValue);
								CreateAssignNativePointers(parameter.CallSlot, valueSource);
							}
							else
							{
								CreateAssign(parameter.Type, parameter.CallSlot, argValue);
							}
						}
						break;

					case ParameterPassing.ByRef:
						// Only ANY pointers are allowed for call by reference.
						NativeSlot source;
						// A by-ref argument that is already a pointer is passed as it is. Any
						// other value goes through a local temporary and is written back after the
						// call.
						if (IsPointer(argValue))
						{
							source = ToNativePointerWithOffset(argValue);
							CreateAssignNativePointers(parameter.CallSlot, source);
						}
						else
						{
							copyOuts ??= new List<(Pointer Temp, IMC7PlusValue CallValue)>();

							// The temporary is filled with the current value, so in-out semantics
							// see the caller's value on entry.
							Pointer temp = localMemory.Allocate(argValue.Type, null);
							CreateAssign(argValue.Type, temp, argValue);
							source = ToNativePointerWithOffset(temp);
							CreateAssignNativePointers(parameter.CallSlot, source);

							copyOuts.Add((temp, argValue));
						}

						break;
				}
			}

			// Pass return value.
			// NOTE: We also have to reset any garbage on the return slot.
			if (returnValue != null)
			{
				if (isReturnTypePassedInReturnSlot)
				{
					CreateAssignNativePointers(callee.ReturnParameter.CallSlot, ToNativePointerWithOffset(returnValue));
				}
				else
				{
					// A pointer return slot is cleared first, so the callee never sees stale
					// pointer data in the return slot.
					if (returnType is MC7plusPointerType)
					{
						// It is assumed that ANY* or local REF TO is returned here.
						NativeSlot returnSlot = (NativeSlot) returnValue;
						CreateSetNativePointerNull(returnSlot);
						CreateAssignNativePointers(callee.ReturnParameter.CallSlot, returnSlot);
					}
					else
					{
						// Init with 0-Constant.
						CreateAssign(returnType, callee.ReturnParameter.CallSlot, Immediate.Create(returnType.UnorderedPlusType, 0));
					}
				}
			}
			
			Instructions
			   .Add(SequenceUid, PlusOperator.Call2);

			// Read copy-outs and input-outs
			foreach (Argument arg in arguments)
			{
				// Resolve parameter details.
				Builder.CallParameter parameter = callee.GetCallParameterWithReturn(arg.ParameterName);

				// Only output and input-output parameters require copy-out.
				// Also filter for by-ref, because we don't need to copy-out complex values and unbound arrays.
				if (parameter.Passing != ParameterPassing.ByRef
					&& parameter.Direction == ParameterDirection.Out
					&& !parameter.Type.IsComplex
					&& !(parameter.Type is MC7plusUnboundArray))
				{
					CreateAssign(parameter.Type, arg.Value.AsMC7plusValue(), parameter.CallSlot);
				}
			}

			if (copyOuts != null)
			{
				foreach ((Pointer temp, IMC7PlusValue callValue) in copyOuts)
				{
					// Temporaries are written back after the direct copy-outs, so a by-ref
					// argument's final value comes from its temporary.
					CreateAssign(callValue.Type, callValue, temp);
				}
			}
			
			// Read return value.
			// We cannot read complex types because they are only passed per reference. And if, the value is already copied-out.
			// Otherwise, do copy-out!
			if (returnValue != null
				&& !isReturnTypePassedInReturnSlot)
			{
				CreateAssign(returnType, returnValue, callee.ReturnParameter.CallSlot);
			}

			// Finish.
			return returnValue;
		}
		#endregion

		#region Assignment

		/// <inheritdoc />
		public void CreateAssign(
			IType type,
			IValue target,
			IValue source)
		{
			AddSequence(
				() => CreateAssignInternal(type, target, source, default));
		}

		private void CreateAssignInternal(
			[NotNull] IType type,
			[NotNull] IValue target,
			[NotNull] IValue source,
			bool atomic)
		{
			switch (type)
			{
				// For reference assignment, semantics in StruX are easier to handle.
				case MC7plusPointerType _:
				case MC7plusUnboundArray _:
					CreateAssignReferences(target.AsMC7plusValue(), source.AsMC7plusValue());
					break;

				default:
				{
					// TCS.
					source = EmitTcsAndLoadValue(source);
					// For writes, we need to access the TCS id too.
					string tcsValueName = GetValueNameFromDebugInfo(target);

					target = LoadValue(target);

					switch (type)
					{
						case IMC7plusType mcType:
						{
							if (mcType.PlusType == PlusType.BBool)
							{
								Instructions.AddBBoolAware(SequenceUid, PlusOperator.AssignBBool, target, source);
							}
							else if (type is IMC7plusString mc7String)
							{
								// Strings require a different move operation, which is byte based.
								Instructions
								   .Add(SequenceUid, PlusOperator.FixedStringMove1)
								   .WithType(mc7String.PlusType)
								   .WithOperand(target)
								   .WithType(mc7String.PlusType)
								   .WithOperand(source);
							}
							else if (mcType.IsComplex)
							{
								// Use 'unsafe' block move for complex types.
								// Move one byte per default (optimizer has to mach registers to datatype size).
								uint size = (mcType.BitSize + 7u) / 8u;
								if (size > 0)
								{
									Instructions
									   .Add(SequenceUid, PlusOperator.MoveBlock2, PlusType.Byte, atomic: atomic)
									   .WithOperand(target)
									   .WithOperand(source)
									   .WithOperand(Immediate.Create(PlusType.LWord, size));
								}
							}
							else
							{
								// For elementary data types (=NativeTypeValueType), use default assign.
								Instructions
								   .Add(SequenceUid, PlusOperator.Assign, type.AsMC7plusType().UnorderedPlusType, atomic: atomic)
								   .WithOperand(target)
								   .WithOperand(source);
							}

							break;
						}
						default:
						{
							Instructions
							   .Add(SequenceUid, PlusOperator.Assign, type.AsMC7plusType().UnorderedPlusType, atomic: atomic)
							   .WithOperand(target)
							   .WithOperand(source);
							break;
						}
					}
					
					// Enqueue TCS write.
					EnqueueTcsWrite(tcsValueName, target);
					break;
				}
			}
		}

		#endregion

		#region References Assignment

		/// <summary>
		/// Creates an assignment of <paramref name="source"/> with pointer type (either native or persistent ref types) to <paramref name="target"/> with pointer type.
		/// </summary>
		/// <param name="target">Target pointer operand (either native or persistent ref).</param>
		/// <param name="source">Source pointer operand (either native or persistent ref).</param>
		/// <param name="unsafeAssign">If an unsafe assignment of pointers of different base type is allowed.
		/// This allows, for example, assigning partially allocated memory (e.g. just Fld of a StruX string) to e.g. ANY* by re-granting the base address.
		/// </param>
		/// <exception cref="BuilderException">This exception is thrown if ...
		/// ... target operand is NULL pointer constant/slot;
		/// ... source operand is not a pointer type;
		/// ... unsafeAssign is false and the pointer operands are of different base types.
		/// </exception>
		private void CreateAssignReferences(
			[NotNull] IMC7PlusValue target,
			[NotNull] IMC7PlusValue source,
			bool unsafeAssign = false)
		{
			uint GetBitSize(IMC7plusType type)
			{
				return type is MC7plusPointerType pointer ? pointer.Pointee.BitSize : type.BitSize;
			}

			PlusType targetKind = target.Type.PlusType;
			PlusType sourceKind = source.Type.PlusType;

			// Native pointers.
			if (source is NullValue)
			{
				// A RealPointer target is cleared by filling all its bytes with zero, while a
				// native pointer target uses a pointer clear.
				if (targetKind == PlusType.RealPointer) // Cannot be other value.
				{
					IMC7PlusValue persRefValueClone = LoadValue(target);
					Instructions
					   .Add(SequenceUid, PlusOperator.FixedFill2, PlusType.Byte, atomic: true)
					   .WithOperand(persRefValueClone)
					   .WithOperand(Immediate.Create(PlusType.Byte, 0))
					   .WithType(PlusType.DWord)
					   .WithOperand(Immediate.Create(PlusType.DWord, target.BitSize / 8));
				}
				else
				{
					CreateSetNativePointerNull((NativeSlot) target);
				}

				return;
			}

			if (targetKind == PlusType.RealPointer)
			{
				if (sourceKind == PlusType.RealPointer)
				{
					IMC7PlusValue persRefValueClone = LoadValue(target);
					IMC7PlusValue sourceRefValue = LoadValue(source);

					Instructions
					   .Add(SequenceUid, PlusOperator.FixedMove2, PlusType.Byte, atomic: true)
					   .WithOperand(persRefValueClone)
					   .WithOperand(sourceRefValue)
					   .WithType(PlusType.LWord)
					   .WithOperand(Immediate.Create(PlusType.LWord, target.BitSize / 8));
				}
				else
				{
					// Persistent.
					MakePersistentReference(ToNativePointerWithOffset(target), ToNativePointerWithOffset(source));
				}
			}
			else if (sourceKind == PlusType.RealPointer)
			{
				// => Native*
				// !Only FB instances are real pointers, so they require special care for type conversion!

				// Check if pointing to FB instance.
				// Then copy pointer value (AX ptr -> dereference DB -> full FB Ptr/Iptr type);
				// Otherwise, grant base address.

				MC7plusPersRefType persRef = (MC7plusPersRefType)source.Type;
				// Interface descriptors always use 16 bytes. Other sizes round the pointee bit
				// size up to whole bytes, for example 9 bits gives 2.
				uint size = (persRef.Pointee is MC7plusInterfaceDescriptor) ? 16 : ((GetBitSize(target.Type) + 7u) / 8);
				ReincarnateReference(persRef, source, size, target);
			}
			else
			{
				// => Native pointers
				// Native pointers may also be unsafe assignments (see comment above unsafeAssign parameter).

				NativeSlot targetSlot = ToNativePointerWithOffset(target);
				NativeSlot sourceSlot = ToNativePointerWithOffset(source);

				// Stop if complex check fails...
				if (unsafeAssign)
				{
					uint targetTypeBitSize = GetBitSize(target.Type);
					uint sourceTypeBitSize = GetBitSize(source.Type);
					if (targetTypeBitSize != sourceTypeBitSize)
					{
						// When the base sizes differ, the source is re-granted with the target's
						// size in bytes before the pointer copy. This happens only if unsafeAssign
						// is set.
						sourceSlot = RegrantInstance((targetTypeBitSize + 7u) / 8u, sourceSlot);
					}
				}

				CreateAssignNativePointers(
					target: targetSlot,
					source: sourceSlot);
			}
		}

		/// <summary>
		/// Creates a native pointer check, i.e., to test if pointer is not null.
		/// </summary>
		/// <param name="pointer">Native pointer to check.</param>
		/// <returns>Result value which is true, if pointer does NOT point to NPIN; false otherwise.</returns>
		[NotNull]
		public IMC7PlusValue CreateIsNativePointerNotNull([NotNull] NativeSlot pointer)
		{
			// IsPIdOrNull gives true for a null pointer, and Not1 inverts it, so the result is
			// true only for a non-null pointer.
			return AddSequence(
				() =>
				{
					// FBc later used this op to create P ID check, so we continue to use instructions, propagating bool result.
					Instructions
					   .Add(SequenceUid, PlusOperator.IsPIdOrNull, default)
					   .WithOperand(pointer);

					NativeSlot result = Function.CreateValue(TypeSystem.Bool);
					Instructions
					   .Add(SequenceUid, PlusOperator.Not1, default)
					   .WithOperand(result);

					return result;
				});
		}

		/// <summary>
		/// Creates a load native pointer instruction.
		/// </summary>
		public void CreateAssignNativePointers([NotNull] NativeSlot target, [NotNull] NativeSlot source)
		{
			AddSequence(
				() =>
				{
					// Expect all ANY pointers to be updated with offset.
					NativeSlot realPointer = ToNativePointerWithOffset(source);

					Instructions
					   .Add(SequenceUid, PlusOperator.SetPointer1)
					   .WithOperand(target)
					   .WithOperand(realPointer);
				});
		}

		public void CreateSetNativePointerNull([NotNull] NativeSlot pointer)
		{
			AddSequence(
				() =>
				{
					Instructions
					   .Add(SequenceUid, PlusOperator.ClearPointer1)
					   .WithOperand(pointer);
				});
		}
		#endregion
	}
}
