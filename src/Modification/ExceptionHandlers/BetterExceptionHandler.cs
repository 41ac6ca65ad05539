using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
    /// <summary>
    /// A Cecil handler with inclusive ranges instead of exclusive ends. A null end (the body's
    /// end) gives the last instruction of the body. The ranges are taken when the wrapper is made.
    /// </summary>
    public class BetterExceptionHandler
    {
        readonly ExceptionHandler _handler;
        public readonly InstructionRange TryRange;
        /// <summary>
        /// The handler, its filter included when it has one.
        /// </summary>
        public readonly InstructionRange Range;

        public BetterExceptionHandler(ExceptionHandler handler)
        {
            _handler = handler;
            TryRange = new InstructionRange(handler.TryStart, LastBefore(handler.TryStart, handler.TryEnd));
            var start = handler.FilterStart ?? handler.HandlerStart;
            Range = new InstructionRange(start, LastBefore(start, handler.HandlerEnd));
        }

        static Instruction LastBefore(Instruction start, Instruction exclusiveEnd)
        {
            return exclusiveEnd != null ? exclusiveEnd.Previous : start.EndOfBody();
        }

        public bool IsCatch()
        {
            return _handler.HandlerType == ExceptionHandlerType.Catch;
        }

        public bool IsFilter()
        {
            return _handler.HandlerType == ExceptionHandlerType.Filter;
        }

        public bool IsFinally()
        {
            return _handler.HandlerType == ExceptionHandlerType.Finally;
        }

        /// <summary>
        /// A catch doing nothing but rethrow, such as `catch { throw; }`: only nop and pop before
        /// the closing rethrow.
        /// </summary>
        public bool IsRethrowOnlyCatch()
        {
            return IsCatch() &&
                Range.End.OpCode.Code == Code.Rethrow &&
                Range.Sequence.All(ins => ins.IsNoOp() || ins.IsPop() || ins.OpCode.Code == Code.Rethrow);
        }
    }
}
