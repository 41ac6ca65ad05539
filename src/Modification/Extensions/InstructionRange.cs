using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    /// <summary>
    /// A run of instructions with both ends inclusive. An end lying right before the start (as
    /// made from an exclusive end equal to the start) stands for an empty range.
    /// </summary>
    public class InstructionRange
    {
        public readonly Instruction Start;
        public readonly Instruction End;

        public InstructionRange(Instruction start, Instruction end)
        {
            Start = start;
            End = end;
        }

        public InstructionRange(Instruction instruction) : this(instruction, instruction)
        {
        }

        public bool Empty
        {
            get { return Start == null || End == null || End.Next == Start; }
        }

        /// <summary>
        /// Walks the linked instructions as they are now, so it reflects later edits of the body.
        /// </summary>
        public IEnumerable<Instruction> Sequence
        {
            get { return Empty ? Enumerable.Empty<Instruction>() : Start.CollectForwardUntil(End); }
        }

        public bool Contains(Instruction ins)
        {
            return Sequence.Contains(ins);
        }

        public bool IsWithin(InstructionRange other)
        {
            return other.Contains(Start) && other.Contains(End);
        }
    }
}
