using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    /// <summary>
    /// A value on the stack and the instruction that pushed it, null when it is unknown.
    /// </summary>
    public class StackItem
    {
        public readonly Instruction Item;

        public StackItem(Instruction item)
        {
            Item = item;
        }

        public bool HasInstruction
        {
            get { return Item != null; }
        }
    }
}
