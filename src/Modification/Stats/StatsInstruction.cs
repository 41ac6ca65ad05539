using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stats
{
	/// <summary>
	/// An instruction as text at the time it is made, opcode and operand without the offset
	/// label, e.g. "ldc.i4 5" or "br IL_0010"; later edits of the instruction do not change it.
	/// </summary>
	public class StatsInstruction
	{
		public readonly string Text;

		public StatsInstruction(Instruction ins)
		{
			var text = ins.ToString();
			Text = text.Substring(text.IndexOf(": ") + 2);
		}

		public StatsInstruction(ReplacementInstruction ins) : this(ins.Create())
		{
		}
	}
}
