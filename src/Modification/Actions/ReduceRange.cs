/*
 * Builds actions that collapse an instruction range into one replacement, given either as a
 * ReplacementInstruction (an opcode plus an optional operand) or as an existing Cecil Instruction.
 * Callers go through the static Create overloads, because the nested classes are private.
 * CaptureAction records each instruction of the range's Sequence as a removal and the replacement
 * as the single addition. Apply passes the range and the replacement to the smart IL processor of
 * the given method's body.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    static class ReduceRange
    {
        /// <summary>
        /// Convenience overload that wraps the opcode and operand (null by default) in a
        /// ReplacementInstruction.
        /// </summary>
        public static IModificationAction Create(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            return new ReduceRangeToReplacement(range, new ReplacementInstruction(replacementOpCode, replacementOperand));
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction replacement)
        {
            return new ReduceRangeToReplacement(range, replacement);
        }

        public static IModificationAction Create(InstructionRange range, Instruction replacement)
        {
            return new ReduceRangeToInstruction(range, replacement);
        }


        /// <summary>
        /// Keeps removals, additions and handler removals in separate methods, and CaptureAction
        /// combines them into one AppliedAction.
        /// </summary>
        class ReduceRangeToReplacement : IModificationAction
        {
            readonly InstructionRange _range;
            readonly ReplacementInstruction _replacement;

            public ReduceRangeToReplacement(InstructionRange range, ReplacementInstruction replacement)
            {
                _range = range;
                _replacement = replacement;
            }

            public string Name {
                get { return "Reduce Range"; }
            }

            public StatsInstruction[] CaptureRemovals()
            {
                // Converts each instruction of the range's Sequence into a stats entry.
                return _range.Sequence.ToStats()
                    .ToArray();
            }

            public StatsInstruction[] CaptureAdds()
            {
                return new[] { _replacement.ToStats() };
            }

            public StatsExceptionHandler[] CaptureExceptionHandlerRemovals()
            {
                // No exception handlers are recorded as removed, so an empty array is passed
                // rather than null.
                return new StatsExceptionHandler[0];
            }

            public BaseAppliedAction CaptureAction()
            {
                return new AppliedAction(this, CaptureRemovals(), CaptureAdds(), CaptureExceptionHandlerRemovals());
            }

            public void Apply(MethodDefinition method)
            {
                // The range and the replacement are fixed at creation. The argument only supplies
                // the body whose IL processor does the work.
                method.Body.GetSmartILProcessor().ReduceRange(_range, _replacement);
            }
        }

        /// <summary>
        /// Same reduction, but the replacement is an already-built Instruction rather than a
        /// ReplacementInstruction.
        /// </summary>
        class ReduceRangeToInstruction : IModificationAction
        {
            readonly InstructionRange _range;
            readonly Instruction _replacement;

            public ReduceRangeToInstruction(InstructionRange range, Instruction replacement)
            {
                _range = range;
                _replacement = replacement;
            }

            public string Name {
                get { return "Reduce Range"; }
            }

            /// <summary>
            /// Leaves out the exception-handler argument, unlike ReduceRangeToReplacement, so no
            /// handler removals are recorded.
            /// </summary>
            public BaseAppliedAction CaptureAction()
            {
                return new AppliedAction(this,
                    _range.Sequence.ToStats().ToArray(),
                    new[] { _replacement.ToStats() }
                );
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().ReduceRange(_range, _replacement);
            }
        }
    }
}
