// Stand-in for the Mono.Linker library, written from this project's calls: the assembly actions,
// the logger interface, the tracer stack and the finalizer test.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    public enum AssemblyAction { Skip, Copy, Link, Delete, Save, AddBypassNGen, AddBypassNGenUsed }

    public enum MessageImportance { High, Normal, Low }

    public interface ILogger
    {
        void LogMessage(MessageImportance importance, string message, params object[] values);
    }

    // The stack of what the linker is working on; steps and scopes push and pop on it.
    public class Tracer
    {
        readonly Stack<object> _stack = new Stack<object>();

        // With addToStack false the item is only seen, not pushed.
        public void Push(object o, bool addToStack = true)
        {
            if (addToStack)
                _stack.Push(o);
        }

        // Popping an empty stack does nothing.
        public void Pop()
        {
            if (_stack.Count > 0)
                _stack.Pop();
        }
    }

    public static class MethodDefinitionExtensions
    {
        // A virtual, parameterless, void `Finalize`.
        public static bool IsFinalizer(this MethodDefinition method)
        {
            return method.Name == "Finalize" && method.IsVirtual && !method.IsStatic && !method.HasParameters
                && method.ReturnType.MetadataType == MetadataType.Void;
        }
    }
}
