using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
	public class StackEvaluator
	{
		readonly MethodBody _body;

		public StackEvaluator(MethodBody body)
		{
			_body = body;
		}

		/// <summary>
		/// Finds the instructions that pushed the branch's operands: Ld1 the first (deeper) and
		/// Ld2 the second (top) of a two-operand compare; Ld1 the top value for any other branch.
		/// </summary>
		public BranchStackItem EvaluateForBranch(BranchInstruction branch)
		{
			var operands = Math.Max(branch.Instruction.StackPopCount(), 1);
			var mergePoints = MergePoints();
			var ld1 = new StackItem(PushedBy(branch.Instruction, operands - 1, mergePoints));
			var ld2 = new StackItem(operands == 2 ? PushedBy(branch.Instruction, 0, mergePoints) : null);
			return new BranchStackItem(new BranchStackInspections(ld1, ld2), new BranchStackDetails(operands == 2));
		}

		/// <summary>
		/// Where the stack may come from more than one path: branch and switch targets, and
		/// handler and filter starts (their stack holds the exception, not what came before).
		/// </summary>
		HashSet<Instruction> MergePoints()
		{
			var points = new HashSet<Instruction>(_body.Instructions.TargetedInstructions().Select(t => t.Target));
			foreach (var handler in _body.ExceptionHandlers)
			{
				points.Add(handler.HandlerStart);
				if (handler.FilterStart != null)
					points.Add(handler.FilterStart);
			}
			return points;
		}

		/// <summary>
		/// Walks back from at by stack counts to the instruction that pushed the value lying depth
		/// slots below the top. Null (unknown) when the walk would step back over a merge point, an
		/// instruction that does not fall through, the start of the body, or an instruction whose
		/// counts are variable.
		/// </summary>
		static Instruction PushedBy(Instruction at, int depth, HashSet<Instruction> mergePoints)
		{
			for (var ins = at; ; ins = ins.Previous)
			{
				var previous = ins.Previous;
				if (mergePoints.Contains(ins) || previous == null)
					return null;

				var flow = previous.OpCode.FlowControl;
				if (flow == FlowControl.Branch || flow == FlowControl.Return || flow == FlowControl.Throw)
					return null;

				var pushes = previous.StackPushCount();
				var pops = previous.StackPopCount();
				if (pushes < 0 || pops < 0)
					return null;
				if (depth < pushes)
					return previous;
				depth += pops - pushes;
			}
		}
	}
}
