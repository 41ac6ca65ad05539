using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    /// <summary>
    /// One branch target: the instruction By jumps to Target. For a switch, Index is the entry in
    /// Targets (the switch's own operand array); for a single-target branch, Index is -1 and
    /// Targets is null.
    /// </summary>
    public class TargetedInstruction
    {
        public readonly Instruction By;
        public readonly Instruction Target;
        public readonly int Index;
        public readonly Instruction[] Targets;

        TargetedInstruction(Instruction by, Instruction target, int index, Instruction[] targets)
        {
            By = by;
            Target = target;
            Index = index;
            Targets = targets;
        }

        public static TargetedInstruction Create(Instruction by, Instruction target, int index, Instruction[] targets)
        {
            return new TargetedInstruction(by, target, index, targets);
        }
    }
}
