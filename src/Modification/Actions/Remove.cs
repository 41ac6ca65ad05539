/*
 * Action that deletes one instruction from a method body through the smart IL processor, passing
 * along the instruction given as the new branch target.
 */
using System.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    /// <summary>
    /// The debugger shows the instruction being removed.
    /// </summary>
    [DebuggerDisplay("Removing: {_ins}")]
    class Remove : IModificationAction
    {
        readonly Instruction _ins;
		readonly Instruction _newBranchTarget;

        Remove(Instruction ins, Instruction newBranchTarget)
        {
            _ins = ins;
			_newBranchTarget = newBranchTarget;
        }

        public string Name => "Remove";

		public BaseAppliedAction CaptureAction()
        {
            // Records the single instruction as the only removal, and passes null for additions
            // because nothing is inserted.
            return new AppliedAction(this, new[] { _ins.ToStats() }, null);
        }

        public void Apply(MethodDefinition method)
        {
			method.Body.GetSmartILProcessor().Remove (_ins, _newBranchTarget);
        }

		/// <summary>
		/// The constructor is private, so this factory is the only way to create the action.
		/// </summary>
		public static IModificationAction Create(Instruction ins, Instruction newBranchTarget)
        {
			return new Remove(ins, newBranchTarget);
        }
    }
}
