/*
 * Holds the outcome of trying to predict one conditional branch: the method body, the branch, the
 * stack item for its operands, and the path it will take, or null when that could not be decided.
 */
using System.Diagnostics;
using Mono.Cecil.Cil;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
    /// <summary>
    /// The results of an attempt to determine which path a conditional branch will take
    /// </summary>
    [DebuggerDisplay("{BranchInstruction} {DeterminedPath}")]
    public class BranchEvaluationResult
    {
        public readonly MethodBody Body;
        public readonly BranchStackItem StackItem;
        public readonly BranchInstruction BranchInstruction;
        public readonly BranchPath DeterminedPath;

        public BranchEvaluationResult(
            MethodBody body,
            BranchInstruction branch,
            BranchStackItem stackItem,
            BranchPath determinedPath)
        {
            Body = body;
            BranchInstruction = branch;
            StackItem = stackItem;
            DeterminedPath = determinedPath;
        }

        /// <summary>
        /// A null DeterminedPath is how the evaluator reports "undecidable", so this is the test
        /// callers should use before reading the path.
        /// </summary>
        public bool IsPathKnown { get { return DeterminedPath != null; } }

        public override string ToString()
        {
            // Known paths print as the path alone, since it already identifies where control goes;
            // unknown ones name the branch with an Unknown marker.
            if (IsPathKnown)
            {
                return string.Format("{0}", DeterminedPath);
            }
            else
            {
                return string.Format("{0}=>Unknown", BranchInstruction);
            }
        }
    }
}
