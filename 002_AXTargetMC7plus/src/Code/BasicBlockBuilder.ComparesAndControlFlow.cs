/*
 * Emits MC7plus instructions for comparisons, member and array access, control flow and inline
 * assembler in a basic block builder. Each public method wraps its work in AddSequence, so
 * instructions go to Instructions under the current SequenceUid. Operands pass through
 * EmitTcsAndLoadValue first. Comparisons return a new Bool value. Member and array access build a
 * bit offset and pass it, with the base pointer, to CreateAddOff. Return, goto, if-then-else and
 * switch flush pending TCS writes and emit their branch, then call FinishBasicBlock after the
 * sequence is added, so each of them ends the current block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AX.MC7plus.Assembler;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Builder.TypeSystem;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Extensions;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Code
{
    internal partial class BasicBlockBuilder : IBasicBlockBuilder
    {
        #region Compare operators

        /// <summary>
        /// Emits one generic compare with the given operator, type and condition on the two loaded
        /// operands. An AddBBoolAware Assign then stores the outcome in a new Bool. The Assign is
        /// added after the compare so that it stores that compare's outcome.
        /// </summary>
        private IValue CreateLdCompare( PlusOperator @operator, PlusType plusType, PlusCondition condition, IValue lhs, IValue rhs )
        {
            (lhs, rhs) = EmitTcsAndLoadValue( lhs, rhs ); // Emit two TCS corresponding to lhs and rhs right before instruction.

            IValue resultValue = CreateValue( TypeSystem.Bool );
            
            Instructions
                .Add( SequenceUid, @operator, plusType, condition, false )
                .WithOperand( lhs )
                .WithOperand( rhs );

            Instructions
                .AddBBoolAware( SequenceUid, PlusOperator.Assign, resultValue );

            return resultValue;
        }

        #endregion

        #region Interface implementation of IBasicBlockBuilder

        /// <inheritdoc cref="IBasicBlockBuilder.CreateCompareGreaterThan" />
        public IValue CreateCompareGreaterThan( IType type, IValue lhs, IValue rhs )
        {
            // The MC7plus type is resolved once, outside the lambda, and the lambda only tests
            // whether it is Real.
            PlusType plusType = type.AsMC7plusType().PlusType;

            return AddSequence( () =>
                                {
                                    // Real operands take a load-then-compare form: L loads lhs, Gt
                                    // compares it with rhs, and Assign stores the outcome in a new
                                    // Bool. Every other type goes to CreateCompareForCondition
                                    // with GreaterThan.
                                    if ( plusType == PlusType.Real )
                                    {
                                        (lhs, rhs) = EmitTcsAndLoadValue( lhs, rhs );

                                        IValue resultValue = CreateValue( TypeSystem.Bool );

                                        // Order matters here: the load, then the compare, then the
                                        // Assign, all in one sequence under the same SequenceUid.
                                        Instructions
                                            .AddBBoolAware( SequenceUid, PlusOperator.L, lhs )
                                            .AddBBoolAware( SequenceUid, PlusOperator.Gt, rhs )
                                            .AddBBoolAware( SequenceUid, PlusOperator.Assign, resultValue );

                                        return resultValue;
                                    }
                                    else
                                    {
                                        return CreateCompareForCondition( PlusCondition.GreaterThan, type, lhs, rhs );
                                    }
                                } );
        }

        /// <inheritdoc cref="IBasicBlockBuilder.CreateCompareGreaterEqualThan" />
        public IValue CreateCompareGreaterEqualThan( IType type, IValue lhs, IValue rhs )
        {
            PlusType plusType = type.AsMC7plusType().PlusType;

            return AddSequence( () =>
                                {
                                    // Same shape as CreateCompareGreaterThan, with Ge as the
                                    // compare; non-Real types use GreaterEqualThan.
                                    if ( plusType == PlusType.Real )
                                    {
                                        (lhs, rhs) = EmitTcsAndLoadValue( lhs, rhs );

                                        IValue resultValue = CreateValue( TypeSystem.Bool );

                                        Instructions
                                            .AddBBoolAware( SequenceUid, PlusOperator.L, lhs )
                                            .AddBBoolAware( SequenceUid, PlusOperator.Ge, rhs )
                                            .AddBBoolAware( SequenceUid, PlusOperator.Assign, resultValue );

                                        return resultValue;
                                    }
                                    else
                                    {
                                        return CreateCompareForCondition( PlusCondition.GreaterEqualThan, type, lhs, rhs );
                                    }
                                } );
        }

        /// <inheritdoc cref="IBasicBlockBuilder.CreateValue" />
        public IValue CreateValue( IType type )
        {
            // Complex types, as IsComplex reports them, get storage from the function's local
            // memory with no initial value passed. All other types become a value created by the
            // function itself. The Bool results of the compares in this file come from here.
            IMC7plusType mc7plusType = type.AsMC7plusType();
            return mc7plusType.IsComplex ? Function.LocalMemory.Allocate( mc7plusType, null )
                : Function.CreateValue( mc7plusType );
        }

        /// <inheritdoc />
        public IValue CreateCompareLessThan( IType type, IValue lhs, IValue rhs )
        {
            PlusType plusType = type.AsMC7plusType().PlusType;

            return AddSequence( () =>
                                {
                                    // For Real, the lhs is loaded with Lf, not L, then Lt compares
                                    // it with rhs and Assign stores the result. Other types go to
                                    // CreateCompareForCondition with LessThan.
                                    if ( plusType == PlusType.Real )
                                    {
                                        (lhs, rhs) = EmitTcsAndLoadValue( lhs, rhs );

                                        IValue resultValue = CreateValue( TypeSystem.Bool );

                                        Instructions
                                            .AddBBoolAware( SequenceUid, PlusOperator.Lf, lhs )
                                            .AddBBoolAware( SequenceUid, PlusOperator.Lt, rhs )
                                            .AddBBoolAware( SequenceUid, PlusOperator.Assign, resultValue );

                                        return resultValue;
                                    }
                                    else
                                    {
                                        return CreateCompareForCondition( PlusCondition.LessThan, type, lhs, rhs );
                                    }
                                } );
        }

        /// <inheritdoc />
        public IValue CreateCompareLessEqualThan( IType type, IValue lhs, IValue rhs )
        {
            PlusType plusType = type.AsMC7plusType().PlusType;

            return AddSequence( () =>
                                {
                                    // Mirrors CreateCompareLessThan: Lf loads lhs, Le compares it
                                    // with rhs, and non-Real types use LessEqualThan.
                                    if ( plusType == PlusType.Real )
                                    {
                                        (lhs, rhs) = EmitTcsAndLoadValue( lhs, rhs );

                                        IValue resultValue = CreateValue( TypeSystem.Bool );

                                        Instructions
                                            .AddBBoolAware( SequenceUid, PlusOperator.Lf, lhs )
                                            .AddBBoolAware( SequenceUid, PlusOperator.Le, rhs )
                                            .AddBBoolAware( SequenceUid, PlusOperator.Assign, resultValue );

                                        return resultValue;
                                    }
                                    else
                                    {
                                        return CreateCompareForCondition( PlusCondition.LessEqualThan, type, lhs, rhs );
                                    }
                                } );
        }

        /// <inheritdoc />
        public IValue CreateMemberAccess( IType type, IValue instance, string memberName )
        {
            // All checks run before AddSequence, so a null type, a non-struct type or an unknown
            // member throws before any instruction of this access is emitted.
            if ( type == null )
                throw new ArgumentNullException( nameof(type) );
            
            IMC7plusStruct mc7PlusStruct = type as IMC7plusStruct;
            
            if ( !( type is IMC7plusStruct ) )
                throw new BuilderException( $"Expected {type.Name} to be instance of {nameof(IMC7plusStruct)} but was {type.GetType().Name}" );

            ( IMC7plusTypeMember typeMember, IMC7plusStruct _ ) = mc7PlusStruct.GetMemberRecursive( memberName );
            
            // The member half of GetMemberRecursive's result is null when the name is not found;
            // the struct half is discarded.
            if ( typeMember == null )
                throw new BuilderException( $"Unknown member {memberName} of {type.Name}" );
            
            return AddSequence( () =>
                                {
                                    // The instance becomes a native pointer with an offset.
                                    // CreateAddOff adds the member's bit offset to it and yields a
                                    // value typed as the member. Example: a member with
                                    // RelativeBitOffset 32 is addressed 32 bits past the instance.
                                    // A member without a RelativeBitOffset makes .Value throw
                                    // InvalidOperationException.
                                    NativeSlot nativeSlot = ToNativePointerWithOffset( instance.AsMC7plusValue() );
                                    // Member offsets are stored in bits, and the address offset is
                                    // in bits too, as ToNativePointerWithOffset passes it.
                                    uint bitOffset = typeMember.RelativeBitOffset!.Value;
                                    
                                    return CreateAddOff( nativeSlot, Immediate.Create( PlusType.InternalPointer, bitOffset ), typeMember.Type );
                                } );
        }

        /// <inheritdoc />
        public IValue CreateArrayAccess( IType arrayType, IValue arrayInstance, IEnumerable<(IType, IValue)> indices )
        {
            // Only arrayType is checked up front. arrayInstance and indices are first used inside
            // the sequence.
            if ( arrayType == null )
                throw new ArgumentNullException( nameof(arrayType) );
            
            return AddSequence( () =>
                                {
                                    // This base pointer is an operand of the unbound-array
                                    // instructions and of the final CreateAddOff.
                                    NativeSlot nativePointer = ToNativePointerWithOffset( arrayInstance.AsMC7plusValue() );

                                    // Counts the indices consumed so far and picks the array
                                    // dimension the next index applies to. Indices therefore must
                                    // arrive in dimension order, first dimension first.
                                    int dimension = 0;
                                    // Each Ac instruction below takes this Int32 as its first
                                    // operand. Its final value is the offset handed to
                                    // CreateAddOff.
                                    IValue calcOfsn = CreateValue( TypeSystem.Int32 );
                                    // Overwritten for every index from the same array type, so
                                    // after the loop it holds that array's padded element bit
                                    // size.
                                    uint boundBitSizeOfElementType = 0;
                                    IMC7plusType elementType = null;
                                    
                                    foreach ( (IType type, IValue value) in indices )
                                    {
                                        // Each index is loaded as a value without its address. Its
                                        // paired IType is attached to the instruction by WithType.
                                        IValue convertedInteger = EmitTcsAndLoadValue( value );
                                        
                                        // arrayType is tested again for every index, so a
                                        // non-array type throws on the first index.
                                        switch ( arrayType )
                                        {
                                            case IMC7plusArray mc7PlusArray:
                                            {
                                                Dimension step = mc7PlusArray[dimension];

                                                bool isLastDimension = dimension == ( mc7PlusArray.DimensionCount - 1 );
                                                boundBitSizeOfElementType = mc7PlusArray.PaddedBitSizeOfElementType;

                                                elementType = mc7PlusArray.ElementType;
                                                // The last dimension jumps by the padded element bit
                                                // size; any other dimension uses the Count of the
                                                // next dimension. Example: a 2-D array whose element
                                                // is padded to 16 bits gives index 0 a jump of
                                                // mc7PlusArray[1].Count and index 1 a jump of 16.
                                                uint jumpSize = isLastDimension ? boundBitSizeOfElementType : mc7PlusArray[dimension + 1].Count;
                                                var immediate = Immediate.Create( PlusType.Dint, jumpSize );

                                                // The first index is emitted with Ac2ao and each
                                                // later one with AcAo. Both take calcOfsn, lower
                                                // bound, upper bound, jump size, then the typed
                                                // index, in that order.
                                                if ( dimension == 0 )
                                                {
                                                    Instructions
                                                        .Add( SequenceUid, PlusOperator.Ac2ao, PlusType.Void )
                                                        .WithOperand( calcOfsn )
                                                        .WithOperand( Immediate.Create( PlusType.Dint, (ulong) step.Lower ) ) // Lower
                                                        .WithOperand( Immediate.Create( PlusType.Dint, (ulong) step.Upper ) ) // Upper
                                                        .WithOperand( immediate ) // Jump into subarray
                                                        .WithType( type.AsMC7plusType() )
                                                        .WithOperand( convertedInteger );
                                                    
                                                    // This break leaves only the switch, so dimension++
                                                    // still runs for this index.
                                                    break;
                                                }

                                                Instructions
                                                    .Add( SequenceUid, PlusOperator.AcAo, PlusType.Void )
                                                    .WithOperand( calcOfsn )
                                                    .WithOperand( Immediate.Create( PlusType.Dint, (ulong) step.Lower ) ) // Lower
                                                    .WithOperand( Immediate.Create( PlusType.Dint, (ulong) step.Upper ) ) // Upper
                                                    .WithOperand( immediate ) // Jump into subarray
                                                    .WithType( type.AsMC7plusType() )
                                                    .WithOperand( convertedInteger );
                                                
                                                break;
                                            }
                                            // For an unbound array, AcBao gets the native pointer
                                            // and the dimension number instead of literal bounds.
                                            // Its last operand is the padded element bit size on
                                            // the last dimension and 0 on every other. Example: a
                                            // 2-D unbound array passes 0 for index 0 and the
                                            // element size for index 1.
                                            case MC7plusUnboundArray mc7PlusUnboundArray:
                                            {
                                                elementType = mc7PlusUnboundArray.ElementType;
                                                boundBitSizeOfElementType = mc7PlusUnboundArray.PaddedBitSizeOfElementType;
                                                
                                                bool isLastDimension = dimension == ( mc7PlusUnboundArray.DimensionCount - 1 );

                                                Instructions
                                                    .Add( SequenceUid, PlusOperator.AcBao, PlusType.Void )
                                                    .WithOperand( calcOfsn )
                                                    .WithOperand( nativePointer )
                                                    .WithOperand( Immediate.Create( PlusType.Dint, (ulong) dimension ) )
                                                    .WithOperand( isLastDimension
                                                                      ? Immediate.Create( PlusType.Dint, mc7PlusUnboundArray.PaddedBitSizeOfElementType )
                                                                      : Immediate.Create( PlusType.Dint, 0 ) )
                                                    .WithType( type.AsMC7plusType() )
                                                    .WithOperand( convertedInteger );
                                                
                                                break;
                                            }
                                            default:
                                                // Any type other than the two array kinds is
                                                // rejected here.
                                                throw new BuilderException( $"Expected {arrayType.Name} to be an array but was {arrayType.GetType().Name}" );
                                        }

                                        dimension++;
                                    }

                                    // The accumulated offset, the element type and its padded bit
                                    // size go with the base pointer to CreateAddOff, which yields
                                    // the element value.
                                    return CreateAddOff( nativePointer, calcOfsn.AsMC7plusValue(), elementType, boundBitSizeOfElementType );
                                } );
        }

        /// <inheritdoc />
        public void CreateReturn()
        {
            AddSequence( () =>
                         {
                             // Pending TCS writes are flushed first so that they come before the
                             // return in the sequence.
                             FlushPendingTcsWrites();

                             Instructions
                                 .Add( SequenceUid, PlusOperator.Return, PlusType.Void )
                                 .WithOperand( Immediate.Create( PlusType.Real, 1 ) );
                         } );

            // The block is finished outside the lambda, after AddSequence has added the return.
            FinishBasicBlock();
        }

        /// <inheritdoc />
        public void CreateGoto( ILabel label )
        {
            AddSequence( () =>
                         {
                             // Flushed before the jump so that pending writes precede it in the
                             // sequence.
                             FlushPendingTcsWrites();

                             Instructions
                                 .Add( SequenceUid, PlusOperator.Bra, PlusType.Void )
                                 .WithLabel( label );
                         } );

            // A goto always ends the current basic block.
            FinishBasicBlock();
        }

        /// <inheritdoc />
        public void CreateIfThenElse( IValue conditionValue, ILabel thenBlockLabel, ILabel elseBlockLabel )
        {
            AddSequence( () =>
                         {
                             // Flushed before the condition load and both jumps, so pending writes
                             // precede every exit of the block.
                             FlushPendingTcsWrites();

                             conditionValue = EmitTcsAndLoadValue( conditionValue ); // We do not need the address of condition value

                             // Jmc jumps to thenBlockLabel when the loaded condition holds.
                             // Otherwise control reaches the Bra, which goes to elseBlockLabel, so
                             // both outcomes leave the block.
                             Instructions
                                 .AddBBoolAware( SequenceUid, PlusOperator.Jmc, conditionValue ).WithLabel( thenBlockLabel );

                             Instructions
                                 .Add( SequenceUid, PlusOperator.Bra, PlusType.Void )
                                 .WithLabel( elseBlockLabel );
                         } );

            // The block is closed only after both branches have been added.
            FinishBasicBlock();
        }

        /// <inheritdoc />
        public void CreateSwitch( IType typeOfSelector, IValue selector, IDictionary<IValue, ILabel> dictValue2Label, ILabel defaultBlockLabel )
        {
            AddSequence( () =>
                         {
                             // Flushed before any compare, so the writes precede all of the case
                             // jumps.
                             FlushPendingTcsWrites();

                             // The selector is loaded once and reused by every Je below.
                             IValue loadedSelector = EmitTcsAndLoadValue( selector ); // We do not need the address of selector

                             foreach ( IValue selectorValue in dictValue2Label.Keys )
                             {
                                 // One Je is emitted per key, in the dictionary's enumeration
                                 // order. Each compares the loaded selector with the key under the
                                 // selector's PlusType and jumps to that key's label. Example:
                                 // with keys 1→A and 2→B and a selector of 2, the first Je falls
                                 // through and the second jumps to B.
                                 Instructions
                                     .Add( SequenceUid, PlusOperator.Je, typeOfSelector.AsMC7plusType().PlusType, PlusCondition.Equal )
                                     .WithOperand( loadedSelector )
                                     .WithOperand( selectorValue )
                                     .WithLabel( dictValue2Label[selectorValue] );
                             }

                             // Reached when no key matched; with an empty dictionary this is the
                             // only jump emitted.
                             Instructions
                                 .Add( SequenceUid, PlusOperator.Bra, PlusType.Void )
                                 .WithLabel( defaultBlockLabel );
                         } );

            FinishBasicBlock();
        }

        /// <inheritdoc />
        public void AddInlineAssembler( string assembler )
        {
            // The null check runs before the sequence is added, so nothing is emitted for a null
            // text.
            if ( assembler == null )
                throw new ArgumentNullException( nameof(assembler) );

            // This overload gives the lambda an exchange output, innerAssembler, and the replayed
            // instructions are written to it.
            AddSequence( innerAssembler =>
                         {
                             // The text is assembled into a buffer first: the assembler may have sent
                             // part of the code when it reports an error, and it hands over its callee
                             // list only after the code.
                             var buffer = new BufferedExchanger();
                             // Collects the assembler's error messages for the exception below.
                             var errors = new StringWriter();
                             // Maps each index in the text's callee list to the index of that
                             // entry in the function's list. Compile fills it through the consumer
                             // and CalleeIndexRewriter reads it during replay, so the replay must
                             // come after Compile.
                             var calleeIndices = new Dictionary<uint, uint>();
                             // Compile returns the number of errors it found.
                             int errorCount = Assembler.Compile( assembler, new AssemblerOutput
                             {
                                 Exchanger = buffer,
                                 ErrorWriter = errors,
                                 // Each entry of the text's callee list joins the function's list; its
                                 // index there replaces the text's index in the calls.
                                 CalleeListConsumer = ( index, symbol, blockType, blockNumber, signature ) =>
                                     calleeIndices[index] = Function.CalleeList.AddForeign(
                                         CalleeListEntry.NewIntern( (LinkerSymbol)symbol, convertBlockType( blockType ), index, signature, blockNumber ) ).Index
                             } );
                             // On any error the buffer is never written, so nothing reaches
                             // innerAssembler. The message holds the function name and the trimmed
                             // error text.
                             if ( errorCount > 0 )
                                 throw new BuilderException( $"Inline assembler in '{Function.Name}': {errors.ToString().Trim()}" );

                             // Label ids of jump operators are renumbered into the function's ids.
                             buffer.WriteBuffer( new LabelRewriter( new CalleeIndexRewriter( innerAssembler, calleeIndices ), Function.GetNextLabelId ) );
                         } );
        }

        #endregion

        #region HELPER METHODS

        /// <summary>
        /// Replaces the block immediate of an assembler CALL (operand #3), an index into the text's
        /// callee list, with the index of that entry in the function's callee list.
        /// </summary>
        private sealed class CalleeIndexRewriter : Forwarder
        {
            /// <summary>
            /// The text-to-function callee index map built during Compile, read here only.
            /// </summary>
            [NotNull]
            private IReadOnlyDictionary<uint, uint> CalleeIndices { get; }

            /// <summary>
            /// Set again on every BeginInstruction, so it only describes the instruction being
            /// forwarded.
            /// </summary>
            private bool IsCall { get; set; }

            public CalleeIndexRewriter( [NotNull] IMC7plusExchange2 output, [NotNull] IReadOnlyDictionary<uint, uint> calleeIndices )
                : base( output )
            {
                CalleeIndices = calleeIndices;
            }

            public override void BeginInstruction( int uid, PlusOperator plusOperator, PlusCondition condition, bool condFlag, bool enoFlag, bool stwFlag, bool writeFlag, bool noIntFlag, bool negatedFlag )
            {
                // The flag is recorded before forwarding, so later AddImmediate calls for this
                // instruction can see it.
                IsCall = plusOperator == PlusOperator.CALL;
                base.BeginInstruction( uid, plusOperator, condition, condFlag, enoFlag, stwFlag, writeFlag, noIntFlag, negatedFlag );
            }

            public override void AddImmediate( int uid, PlusType type, ulong constant )
            {
                // Operand index 2 is the third operand, the one the summary names. Immediates at
                // other positions, and all immediates of non-CALL instructions, pass through
                // unchanged. Example: text callee 0 registered at function index 5 is forwarded as
                // 5.
                if ( IsCall && CurrentOperandIndex == 2 )
                {
                    // A CALL to an index the text's callee list never reported throws instead of
                    // being forwarded.
                    if ( !CalleeIndices.TryGetValue( (uint)constant, out uint index ) )
                        throw new BuilderException( $"Inline assembler CALL of callee {constant}, which its callee list does not hold." );
                    constant = index;
                }

                base.AddImmediate( uid, type, constant );
            }
        }

        /// <summary>
        /// Adds instructions directly under the current SequenceUid, without AddSequence. Grant
        /// takes three new values (16-, 8- and 32-bit) and the instance. Copy then moves
        /// instanceByteSize bytes into a new pointer, reading the same three values. Example: 12
        /// bytes gives a 96-bit pointer and a Copy immediate of 12.
        /// </summary>
        [NotNull]
        private NativeSlot RegrantInstance( uint instanceByteSize, [NotNull] NativeSlot instance )
        {
            IValue gdbValue = CreateValue( TypeSystem.Byte16 );
            IValue dataBlockNumber = CreateValue( TypeSystem.Byte8 );
            IValue nativeMemoryTag = CreateValue( TypeSystem.Byte32 );
            
            Instructions.BeginInstruction( SequenceUid, PlusOperator.Grant, PlusCondition.None, false, false, false, false, false, false );
            
            Instructions.WithOperand( gdbValue ).WithOperand( dataBlockNumber ).WithOperand( nativeMemoryTag ).WithOperand( instance );

            // The new pointer's size is in bits, hence the factor of 8.
            NativeSlot copy = Function.CreatePointer( instance.Type, instanceByteSize * 8u );
            
            // Copy is added after Grant because it reads the three values passed to Grant; its
            // write flag is set.
            Instructions.BeginInstruction( SequenceUid, PlusOperator.Copy, PlusCondition.None, false, false, false, true, false, false );
            Instructions.WithOperand( Immediate.Create( PlusType.Hex, instanceByteSize ) ).WithOperand( copy ).WithOperand( gdbValue ).WithOperand( dataBlockNumber ).WithOperand( nativeMemoryTag );

            return copy;
        }

        /// <summary>
        /// The initial pointer becomes a native pointer with an offset and is converted to the
        /// local reference's type. CreateAssignReferences then stores it in the reference.
        /// </summary>
        public void CreateLocalReferenceInitialization( [NotNull] NativeSlot localReference, [NotNull] Pointer initialValue )
        {
            AddSequence( () =>
                         {
                             NativeSlot initialValuePointer = ToNativePointerWithOffset( initialValue );
                             IValue convert = CreateConvert( localReference.Type, initialValuePointer.Type, initialValuePointer );
                             
                             CreateAssignReferences( localReference, convert.AsMC7plusValue(), false );
                         } );
        }

        /// <summary>
        /// Forwards each (offset, bytes) pair to the per-offset overload in the enumeration's
        /// order; an empty sequence emits nothing.
        /// </summary>
        public void CreateMemoryInitialization( IEnumerable<(Offset, byte[])> initialValues )
        {
            foreach ( (Offset offset, byte[] value) in initialValues )
                CreateMemoryInitialization( offset, value );
        }

        #endregion
    }
}
