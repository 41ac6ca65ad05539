using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace AlreTro.Modification.Extensions
{
    public static class MethodBodyExtensions
    {
        public static SmartILProcessor GetSmartILProcessor(this MethodBody body)
        {
            return new SmartILProcessor(body);
        }
    }

    /// <summary>
    /// Edits a body so it stays writable. Branch and switch targets and handler bounds that
    /// pointed at a removed instruction move to the first replacement (or the given new branch
    /// target; with neither, to the instruction after the removed ones). Each edit runs between
    /// SimplifyMacros and OptimizeMacros: short forms are widened first, so locals are held by
    /// their VariableDefinition rather than by index and no branch is out of reach, then narrowed
    /// again where the new offsets allow.
    /// </summary>
    public class SmartILProcessor
    {
        readonly MethodBody _body;

        public SmartILProcessor(MethodBody body)
        {
            _body = body;
        }

        public void Replace(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            Replace(new InstructionRange(instruction), replacementSequence);
        }

        public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            var adds = replacementSequence.Select(r => r.Create()).ToArray();
            Edit(() => Swap(range.Sequence.ToArray(), adds, null));
        }

        public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
        {
            Replace(range, new[] { replacement });
        }

        /// <summary>
        /// The replacement may lie inside the range, where it is kept in place, or be a new
        /// instruction, which takes the range's place.
        /// </summary>
        public void ReduceRange(InstructionRange range, Instruction replacement)
        {
            var adds = range.Contains(replacement) ? new Instruction[0] : new[] { replacement };
            Edit(() => Swap(range.Sequence.Where(ins => ins != replacement).ToArray(), adds, replacement));
        }

        public void Remove(Instruction instruction, Instruction newBranchTarget)
        {
            Edit(() => Swap(new[] { instruction }, new Instruction[0], newBranchTarget));
        }

        public void RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            Edit(() => Swap(range.Sequence.ToArray(), new Instruction[0], newBranchTarget));
        }

        /// <summary>
        /// Drops every instruction and exception handler; the variables stay.
        /// </summary>
        public void ReplaceBody(ReplacementInstruction[] replacementInstructions)
        {
            Edit(() =>
            {
                _body.ExceptionHandlers.Clear();
                _body.Instructions.Clear();
                foreach (var replacement in replacementInstructions)
                    _body.Instructions.Add(replacement.Create());
            });
        }

        /// <summary>
        /// Cecil renumbers the remaining variables; the widened ldloc/stloc forms hold them by
        /// reference, and OptimizeMacros picks the short forms for their new indices.
        /// </summary>
        public void RemoveLocal(VariableDefinition variable)
        {
            Edit(() => _body.Variables.Remove(variable));
        }

        /// <summary>
        /// Simplifies again after the edit, so short forms inside the inserted instructions are
        /// widened too before the branches are measured.
        /// </summary>
        void Edit(Action edit)
        {
            _body.SimplifyMacros();
            edit();
            _body.SimplifyMacros();
            _body.OptimizeMacros();
        }

        void Swap(Instruction[] removals, Instruction[] adds, Instruction newTarget)
        {
            var target = newTarget ?? adds.FirstOrDefault() ?? removals.LastOrDefault()?.Next;
            var removed = new HashSet<Instruction>(removals);
            Func<Instruction, Instruction> moved = ins => ins != null && removed.Contains(ins) ? target : ins;

            foreach (var targeted in _body.Instructions.TargetedInstructions().Where(t => removed.Contains(t.Target)).ToList())
            {
                if (targeted.Targets == null)
                    targeted.By.Operand = target;
                else
                    targeted.Targets[targeted.Index] = target;
            }

            foreach (var handler in _body.ExceptionHandlers)
            {
                handler.TryStart = moved(handler.TryStart);
                handler.TryEnd = moved(handler.TryEnd);
                handler.HandlerStart = moved(handler.HandlerStart);
                handler.HandlerEnd = moved(handler.HandlerEnd);
                handler.FilterStart = moved(handler.FilterStart);
            }

            var il = _body.GetILProcessor();
            foreach (var add in adds)
                il.InsertBefore(removals[0], add);
            foreach (var removal in removals)
                il.Remove(removal);
        }
    }
}
