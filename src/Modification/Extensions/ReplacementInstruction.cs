using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    /// <summary>
    /// What a Cecil instruction will be; a new instruction is made from it each time Create is
    /// called, so one replacement can be applied more than once.
    /// </summary>
    public class ReplacementInstruction
    {
        public readonly OpCode OpCode;
        public readonly object Operand;

        public ReplacementInstruction(OpCode opCode, object operand = null)
        {
            OpCode = opCode;
            Operand = operand;
        }

        public Instruction Create()
        {
            var ins = Instruction.Create(OpCodes.Nop);
            ins.OpCode = OpCode;
            ins.Operand = Operand;
            return ins;
        }
    }
}
