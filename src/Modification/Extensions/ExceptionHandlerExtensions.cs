using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Extensions
{
    public static class ExceptionHandlerExtensions
    {
        public static IEnumerable<StatsExceptionHandler> ToStats(this IEnumerable<ExceptionHandler> handlers)
        {
            return handlers.Select(h => new StatsExceptionHandler(h));
        }

        /// <summary>
        /// The finally handlers whose try range holds the leave but not its target, innermost
        /// (shortest try range) first. A leave out of a catch runs only the finally handlers that
        /// protect that catch, not one sharing the catch's own try range.
        /// </summary>
        public static IEnumerable<BetterExceptionHandler> HandlersImpactedByLeave(this ReadOnlyCollection<TryBlock> tryBlocks, Instruction leave)
        {
            var target = (Instruction)leave.Operand;
            return tryBlocks
                .Where(b => b.HasFinally && b.TryRange.Contains(leave) && !b.TryRange.Contains(target))
                .OrderBy(b => b.TryRange.Sequence.Count())
                .Select(b => b.Finally);
        }
    }
}
