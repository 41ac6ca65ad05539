/*
 * Action that deletes an instruction range from a method body, passing the smart IL processor the
 * instruction to use as the new branch target. Its capture records each instruction of the range's
 * Sequence as a removal and no additions.
 */
using System.Diagnostics;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    /// <summary>
    /// The debugger shows the range being removed.
    /// </summary>
    [DebuggerDisplay("Removing: {_range}")]
    class RemoveRange : IModificationAction
    {
        readonly InstructionRange _range;
		readonly Instruction _newBranchTarget;

		RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            _range = range;
			_newBranchTarget = newBranchTarget;
        }

        public string Name => "Remove Range";

		public BaseAppliedAction CaptureAction()
        {
            // Uses the two-argument AppliedAction constructor, so no additions or handler removals
            // are supplied.
            return new AppliedAction(this, _range.Sequence.ToStats().ToArray());
        }

        public void Apply(MethodDefinition method)
        {
			method.Body.GetSmartILProcessor().RemoveRange(_range, _newBranchTarget);
        }

		public static IModificationAction Create(InstructionRange range, Instruction newBranchTarget)
        {
			return new RemoveRange(range, newBranchTarget);
        }
    }
}
