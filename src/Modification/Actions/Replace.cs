/*
 * Builds actions that swap a single instruction or an instruction range for a sequence of
 * ReplacementInstructions. The Create overloads normalise their input: a single opcode or
 * ReplacementInstruction becomes a one-element array, and bare opcodes are wrapped as
 * ReplacementInstruction without an operand. Single instructions end up in ReplaceWithSequence and
 * ranges in ReplaceRangeWithSequence. Both record the old instructions as removals and the new
 * sequence as additions, then call the smart IL processor's Replace.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
	static class Replace
	{
		public static IModificationAction Create(InstructionRange range, ReplacementInstruction[] replacementSequence)
		{
			return new ReplaceRangeWithSequence(range, replacementSequence);
		}

		public static IModificationAction Create(Instruction instruction, OpCode replacement)
		{
			// Example: Create(ins, OpCodes.Nop) goes to the OpCode[] overload with { Nop }, then
			// to the ReplacementInstruction[] overload with one element, and ends as a
			// ReplaceWithSequence.
			return Create(instruction, new[] { replacement });
		}

		public static IModificationAction Create(Instruction instruction, OpCode[] replacementSequence)
		{
			// Each opcode is wrapped without an operand, keeping the given order.
			return Create(instruction, replacementSequence.Select(c => new ReplacementInstruction(c)).ToArray());
		}

		public static IModificationAction Create(Instruction instruction, ReplacementInstruction replacement)
		{
			return Create(instruction, new[] { replacement });
		}

		public static IModificationAction Create(Instruction instruction, ReplacementInstruction[] replacementSequence)
		{
			return new ReplaceWithSequence(instruction, replacementSequence);
		}

		class ReplaceWithSequence : IModificationAction
		{
			readonly Instruction _instruction;
			readonly ReplacementInstruction[] _replacementSequence;

			public ReplaceWithSequence(Instruction instruction, ReplacementInstruction[] replacementSequence)
			{
				_instruction = instruction;
				_replacementSequence = replacementSequence;
			}

			public string Name { get { return "Replace"; } }

			public BaseAppliedAction CaptureAction()
			{
				// One removal entry for the replaced instruction. Additions come from the whole
				// replacement sequence, so an empty sequence records no adds.
				return new AppliedAction(
					this,
					new[] { _instruction.ToStats() },
					_replacementSequence.ToStats().ToArray());
			}

			public void Apply(MethodDefinition method)
			{
				method.Body.GetSmartILProcessor().Replace(_instruction, _replacementSequence);
			}
		}

		class ReplaceRangeWithSequence : IModificationAction
		{
			readonly InstructionRange _range;
			readonly ReplacementInstruction[] _replacementSequence;

			public ReplaceRangeWithSequence(InstructionRange range, ReplacementInstruction[] replacementSequence)
			{
				_range = range;
				_replacementSequence = replacementSequence;
			}

			public string Name { get { return "Replace"; } }

			public BaseAppliedAction CaptureAction()
			{
				// Removals cover each instruction of the range's Sequence instead of a single
				// instruction.
				return new AppliedAction(
					this,
					_range.Sequence.ToStats().ToArray(),
					_replacementSequence.ToStats().ToArray());
			}

			public void Apply(MethodDefinition method)
			{
				method.Body.GetSmartILProcessor().Replace(_range, _replacementSequence);
			}
		}
	}
}
