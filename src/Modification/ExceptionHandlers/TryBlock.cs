/*
 * Groups the exception handlers that protect one try range into a single block and answers
 * structural questions about it. The constructor splits the handlers into at most one finally and
 * a list of catch or filter handlers, all sharing the try range of the first handler. The
 * properties test for empty try and finally bodies. The containment methods compare EntireRange
 * values so that blocks can be sorted into inner and outer nesting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
    [DebuggerDisplay("{EntireRange}")]
    public class TryBlock
    {
        public readonly InstructionRange TryRange;
        public readonly ReadOnlyCollection<BetterExceptionHandler> Handlers;
        public readonly InstructionRange EntireRange;
        public readonly BetterExceptionHandler Finally;
        public readonly ReadOnlyCollection<BetterExceptionHandler> Catches;

        /// <summary>
        /// The handler list must be non-null and non-empty, because the try range is read from its
        /// first entry.
        /// </summary>
        public TryBlock(ReadOnlyCollection<BetterExceptionHandler> handlers, InstructionRange entireRange)
        {
            if (handlers == null)
                throw new ArgumentNullException("handlers");
            if (handlers.Count == 0)
                throw new ArgumentException();

            Handlers = handlers;
            TryRange = handlers.First().TryRange;
            EntireRange = entireRange;
            // Only the first finally handler is kept; fault handlers land in neither Finally nor
            // Catches.
            Finally = handlers.FirstOrDefault(h => h.IsFinally());
            Catches = handlers.Where(h => h.IsCatch() || h.IsFilter()).ToArray().AsReadOnly();
        }

        public bool HasCatches { get { return Catches.Any(); } }
        public bool HasFinally { get { return Finally != null; } }

        public bool HasEmptyFinally
        {
            get
            {
                if (HasFinally)
                {
                    if (Finally.Range.End.IsEndFinally())
                    {
                        // Counts as empty only when every instruction is a nop or endfinally and
                        // the range ends on endfinally.
                        if (Finally.Range.Sequence.All(ins => ins.IsNoOp() || ins.IsEndFinally()))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public bool HasEmptyTry
        {
            get
            {
                // A try body holding nothing but a single leave does no work, so it is treated the
                // same as an empty range.
                return TryRange.Empty || (TryRange.Start == TryRange.End && TryRange.Start.IsLeave());
            }
        }

        public bool TryEndsWithLeave
        {
            get
            {
                return TryRange.End.IsLeave();
            }
        }

        public IEnumerable<BetterExceptionHandler> RethrownOnlyCatches
        {
            get { return Catches.Where(h => h.IsRethrowOnlyCatch()); }
        }

        public bool Contains(TryBlock other)
        {
            // The check is by reference, so a block never contains itself, but a distinct block
            // with the same range still counts as contained.
            if (other == this) return false;
            return other.EntireRange.IsWithin(EntireRange);
        }

        public bool Contains(Instruction ins)
        {
            return EntireRange.Contains(ins);
        }

        public bool InnerOrOuter(TryBlock other)
        {
            return Contains(other) || other.Contains(this);
        }

        public IEnumerable<TryBlock> OuterBlocks(IEnumerable<TryBlock> others)
        {
            return others.Where(b => b.Contains(this));
        }

        public IEnumerable<TryBlock> InnerBlocks(IEnumerable<TryBlock> others)
        {
            return others.Where(Contains);
        }

        public IEnumerable<TryBlock> InnerOrOuterBlocks(IEnumerable<TryBlock> others)
        {
            return others.Where(InnerOrOuter);
        }

        /// <summary>
        /// Yields the leave that ends the try range or any catch range; ranges ending in anything
        /// else, such as throw, are skipped.
        /// </summary>
        public IEnumerable<Instruction> Leaves()
        {
            foreach (var handler in LeavableRanges())
            {
                var ins = handler.End;
                if (ins.IsLeave())
                {
                    yield return ins;
                }
            }
        }

        /// <summary>
        /// The try range always comes first, then each catch or filter range in handler order; the
        /// finally range is never included.
        /// </summary>
        public IEnumerable<InstructionRange> LeavableRanges()
        {
            yield return TryRange;

            if (HasCatches)
            {
                foreach (var catchHandler in Catches)
                {
                    yield return catchHandler.Range;
                }
            }
        }

        /// <summary>
        /// Returns the first handler in list order whose own range holds the instruction.
        /// Instructions inside the try range, or outside the block, give null.
        /// </summary>
        public BetterExceptionHandler HandlerContaining(Instruction instruction)
        {
            foreach (var handler in Handlers)
            {
                if (handler.Range.Contains(instruction))
                    return handler;
            }

            return null;
        }
    }
}
