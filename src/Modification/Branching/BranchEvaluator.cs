/*
 * Predicts which way branches in one method body will go by looking at the constant values loaded
 * just before them. The inspector supplies the body and a stack evaluator; for each branch,
 * Evaluate asks that evaluator which instructions loaded the compared values, then DeterminePath
 * runs a series of bail-out checks before choosing a comparison by opcode. Each comparison reads
 * the loaded operands as signed or unsigned integers and picks either the first target or the
 * fall-through path. Any doubt along the way yields a null path instead of a guess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
    /// <summary>
    /// Logic for evaluating the state of the world at conditional branches
    /// to see which code paths an application will take
    /// </summary>
    public class BranchEvaluator
    {
        /// <summary>
        /// Source of both the method body and the stack evaluation used for every branch.
        /// </summary>
        private readonly IBodyInspector _inspector;

        public BranchEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        /// <summary>
        /// The Select is lazy, so the branches are evaluated only as the sequence is enumerated,
        /// and again on each enumeration.
        /// </summary>
        public IEnumerable<BranchEvaluationResult> EvaluateForwardConditionalBranches()
        {
            return _inspector
                .Body.ForwardConditionalBranchInstructions()
                .Select(Evaluate);
        }

        public BranchEvaluationResult Evaluate(BranchInstruction branchInstruction)
        {
            // The stack item can be null; DeterminePath then reports the path as unknown instead
            // of failing.
            var stackItem = _inspector.StackEvaluator.EvaluateForBranch(branchInstruction);
            var determinedPath = DeterminePath(branchInstruction, stackItem);

            return new BranchEvaluationResult(_inspector.Body,
                branchInstruction,
                stackItem,
                determinedPath);
        }

        /// <summary>
        /// Returns the path the branch will take, or null when it cannot be decided. For example,
        /// ldc.i4 3, ldc.i4 5, blt gives 3 &lt; 5, so the first target is returned; if either load
        /// is not a readable integer constant, the result is null.
        /// </summary>
        private static BranchPath DeterminePath(BranchInstruction branch, BranchStackItem stackItem)
        {
            // Another instruction jumping to the branch means its stack values may come from more
            // than one predecessor, not just the loads found here.
            if (branch.Instruction.TargetedBy().Any())//we can't tell what sort of branch this really is so give up
                return null;

            if (stackItem == null)
                return null;

            // A switch has many targets, and none of the two-way comparisons below can choose
            // among them.
            if (branch.IsSwitch())
                return null;

            var ld1 = stackItem.Inspections.Ld1ForCompare;
            // ld2 is left null for single-operand branches such as brtrue and brfalse, so the
            // comparisons below must not read it in those cases.
            var ld2 = stackItem.Details.HasLd2 ? stackItem.Inspections.Ld2ForCompare : null;
            // Both loads have to be tied to real instructions, or there is no constant to read.
            if (!ld1.HasInstruction || ld2 != null && !ld2.HasInstruction)
                return null;

            // ld1 is reachable by a jump while the instruction before it jumps over it to the next
            // one. The value on the stack at the branch then depends on which path arrived, so the
            // constant in ld1 alone does not decide it.
            if (ld1.Item.TargetedBy().Any() &&
                ld1.Item.Previous != null &&
                ld1.Item.Previous.IsUnconditionalBranch() &&
                ld1.Item.Previous.Operand == ld1.Item.Next)
            {
                return null;
            }

            switch (branch.Instruction.OpCode.Code)
            {
                case Code.Beq://Compare Equal
                case Code.Beq_S:
                    return CompareEquals(ld1, ld2, branch);
                case Code.Brfalse:
                case Code.Brfalse_S://Jump if False or Null
                    return CompareFalse(ld1, ld2, branch);
                case Code.Brtrue:
                case Code.Brtrue_S://Jump if True, not Null
                    return CompareTrue(ld1, ld2, branch);
                case Code.Blt:
                case Code.Blt_S://Compare Less than, consider signed integers
                    return CompareLessThan(ld1, ld2, branch);
                case Code.Blt_Un:
                case Code.Blt_Un_S://Compare Less Than, consider unsigned numbers or unordered floating point numbers
                    return CompareLessThanUnsigned(ld1, ld2, branch);
                case Code.Ble:
                case Code.Ble_S://Compare Less than or equal, consider signed integers
                    return CompareLessThanOrEqual(ld1, ld2, branch);
                case Code.Ble_Un:
                case Code.Ble_Un_S://Compare Less Than or Equal, consider unsigned numbers or unordered floating point numbers
                    return CompareLessThanOrEqualUnsigned(ld1, ld2, branch);
                case Code.Bgt:
                case Code.Bgt_S://Compare Greater than, consider signed integers
                    return CompareGreaterThan(ld1, ld2, branch);
                case Code.Bgt_Un:
                case Code.Bgt_Un_S://Compare greater than, consider unsigned numbers or unordered floating point numbers
                    return CompareGreaterThanUnsigned(ld1, ld2, branch);
                case Code.Bge:
                case Code.Bge_S://Compare greater than or equal, consider signed integers
                    return CompareGreaterThanOrEqual(ld1, ld2, branch);
                case Code.Bge_Un:
                case Code.Bge_Un_S://Compare greater than or equal, consider unsigned integers or unordered floating point numbers
                    return CompareGreaterThanOrEqualUnsigned(ld1, ld2, branch);
                case Code.Bne_Un:
                case Code.Bne_Un_S:
                    return CompareNotEquals(ld1, ld2, branch);
                // Unconditional branches and leaves always go to their single target, with no
                // operands to inspect.
                case Code.Br:
                case Code.Br_S:
                case Code.Leave:
                case Code.Leave_S:
                    return branch.TargetPaths[0];
            }

            // Any opcode not listed here is a programming error, not an undecidable case, so it
            // throws instead of returning null.
            throw new ArgumentException(string.Format("Unhandled branch instruction {0}",
                branch.Instruction));
        }

        /// <summary>
        /// As in IL, ld1 is the first value pushed and ld2 the second. The branch is taken when ld1
        /// &gt;= ld2, for example 5 &gt;= 5, and otherwise falls through to NextPath.
        /// </summary>
        private static BranchPath CompareGreaterThanOrEqual(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            int arg1, arg2;
            if (!ld1.Item.TryGetOperandAsInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsInt(out arg2))
                return null;

            return arg1 >= arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }
        
        /// <summary>
        /// Same as the signed version, but both constants are read as unsigned, so the ordering
        /// follows unsigned rules.
        /// </summary>
        private static BranchPath CompareGreaterThanOrEqualUnsigned(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            uint arg1, arg2;
            if (!ld1.Item.TryGetOperandAsUInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsUInt(out arg2))
                return null;

            return arg1 >= arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }

        private static BranchPath CompareGreaterThan(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            int arg1, arg2;
            if (!ld1.Item.TryGetOperandAsInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsInt(out arg2))
                return null;

            return arg1 > arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }
        
        private static BranchPath CompareGreaterThanUnsigned(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            uint arg1, arg2;
            if (!ld1.Item.TryGetOperandAsUInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsUInt(out arg2))
                return null;

            return arg1 > arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }

        private static BranchPath CompareLessThanOrEqual(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            int arg1, arg2;
            if (!ld1.Item.TryGetOperandAsInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsInt(out arg2))
                return null;

            return arg1 <= arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }
        
        private static BranchPath CompareLessThanOrEqualUnsigned(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            uint arg1, arg2;
            if (!ld1.Item.TryGetOperandAsUInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsUInt(out arg2))
                return null;

            return arg1 <= arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }

        private static BranchPath CompareLessThan(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            int arg1, arg2;
            if (!ld1.Item.TryGetOperandAsInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsInt(out arg2))
                return null;

            return arg1 < arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }
        
        private static BranchPath CompareLessThanUnsigned(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            uint arg1, arg2;
            if (!ld1.Item.TryGetOperandAsUInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsUInt(out arg2))
                return null;

            return arg1 < arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }

        /// <summary>
        /// Compares the values as signed ints, even though the opcode is the unsigned form, and
        /// branches when they differ. For example, 2 and 3 give the first target.
        /// </summary>
        private static BranchPath CompareNotEquals(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            int arg1, arg2;
            if (!ld1.Item.TryGetOperandAsInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsInt(out arg2))
                return null;

            return arg1 != arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }

        private static BranchPath CompareEquals(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            int arg1, arg2;
            if (!ld1.Item.TryGetOperandAsInt(out arg1))
                return null;
            if (!ld2.Item.TryGetOperandAsInt(out arg2))
                return null;

            return arg1 == arg2 ? branch.TargetPaths[0] : branch.NextPath;
        }

        /// <summary>
        /// ldc zero means false or null, so brfalse jumps. Any other integer constant is non-zero,
        /// so it falls through. Other loads, such as ldnull or a field read, stay undecided.
        /// </summary>
        private static BranchPath CompareFalse(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            if (ld1.Item.IsLdcZero())
                return branch.TargetPaths[0];

            if (ld1.Item.IsLdcIntAny())
                return branch.NextPath;

            return null;
        }

        /// <summary>
        /// The mirror image of CompareFalse: a zero constant falls through and a non-zero integer
        /// constant takes the jump.
        /// </summary>
        private static BranchPath CompareTrue(StackItem ld1, StackItem ld2, BranchInstruction branch)
        {
            if (ld1.Item.IsLdcZero())
                return branch.NextPath;

            if (ld1.Item.IsLdcIntAny())
                return branch.TargetPaths[0];

            return null;
        }
    }
}
