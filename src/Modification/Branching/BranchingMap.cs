/*
 * Extension helpers that find branch instructions in a Cecil method body, classify them as
 * conditional or unconditional and as forward or backward, and wrap each one in a
 * BranchInstruction. A BranchInstruction holds the fall-through path, which unconditional branches
 * lack, and one BranchPath per target. The targets come from a single Instruction operand or from
 * a switch's Instruction[] operand. BranchPath compares by its pair of branch and destination
 * instruction references, so it works as a hash-set or dictionary key.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Branching
{
	public static class BranchingExtensions
	{
		public static IEnumerable<BranchInstruction> BranchInstructions(this MethodBody body)
		{
			return body.Instructions.BranchInstructions(body.Method);
		}

		public static IEnumerable<BranchInstruction> ForwardConditionalBranchInstructions(this MethodBody body)
		{
			// Filters to forward conditional branches first, so switches are included because they
			// count as forward.
			return ForwardConditionalBranches(body.Instructions).BranchInstructions(body.Method);
		}

		public static IEnumerable<BranchInstruction> BranchInstructions(this IEnumerable<Instruction> instructions, MethodDefinition method)
		{
			// Deferred LINQ: filtering and wrapping happen on enumeration, and each enumeration
			// creates new BranchInstruction objects.
			return instructions.Where(ins => ins.IsBranch()).Select(ins => CreateBranchInstruction(ins, method));
		}

		public static bool IsSwitch(this BranchInstruction ins)
		{
			return ins.Instruction.IsSwitch();
		}

		public static IEnumerable<Instruction> UnconditionalBranches(this IEnumerable<Instruction> instructions)
		{
			return instructions.Where(InstructionExtensions.IsUnconditionalBranch);
		}

		public static IEnumerable<Instruction> ConditionalBranches(this IEnumerable<Instruction> instructions)
		{
			return instructions.Where(InstructionExtensions.IsConditionalBranch);
		}

		public static IEnumerable<Instruction> ForwardConditionalBranches(this IEnumerable<Instruction> instructions)
		{
			return instructions.Where(IsForwardConditionalBranch);
		}

		public static IEnumerable<Instruction> Branches(this MethodBody body)
		{
			return body.Instructions.Branches();
		}

		public static IEnumerable<Instruction> UnconditionalBranches(this MethodBody body)
		{
			return body.Instructions.UnconditionalBranches();
		}

		public static IEnumerable<Instruction> ConditionalBranches(this MethodBody body)
		{
			return body.Instructions.ConditionalBranches();
		}

		public static bool IsForwardConditionalBranch(this Instruction ins)
		{
			if (!ins.IsConditionalBranch()) return false;
			// A switch's operand is an Instruction[], so it is counted as forward without
			// inspecting its targets, because the cast below needs a single Instruction. Otherwise
			// the branch is forward when its target lies after it.
			if (ins.IsSwitch()) return true;
			return ((Instruction)ins.Operand).OccursAfter(ins);
		}

		public static bool IsBackwardConditionalBranch(this Instruction ins)
		{
			if (!ins.IsConditionalBranch()) return false;
			// A switch is never reported as backward, even when one of its targets lies earlier.
			if (ins.IsSwitch()) return false;
			return ((Instruction)ins.Operand).OccursBefore(ins);
		}

		public static bool IsForwardUnconditionalBranch(this Instruction ins)
		{
			if (!InstructionExtensions.IsUnconditionalBranch(ins)) return false;
			// Mirrors the conditional check: a switch counts as forward here if
			// IsUnconditionalBranch accepts it, and any other branch is judged by where its single
			// target lies.
			if (ins.IsSwitch()) return true;
			return ((Instruction)ins.Operand).OccursAfter(ins);
		}

		public static bool IsBackwardUnconditionalBranch(this Instruction ins)
		{
			if (!InstructionExtensions.IsUnconditionalBranch(ins)) return false;
			if (ins.IsSwitch()) return false;
			return ((Instruction)ins.Operand).OccursBefore(ins);
		}

		public static BranchInstruction CreateBranchInstruction(Instruction branchInstruction, MethodDefinition method)
		{
			// Unconditional branches get no fall-through path; other branches get one to Next.
			// Example: a brtrue followed by an instruction A, with target B, yields NextPath
			// brtrue=>A and TargetPaths { brtrue=>B }.
			var nextPath = InstructionExtensions.IsUnconditionalBranch(branchInstruction) ? null : new BranchPath(branchInstruction, branchInstruction.Next);
			return new BranchInstruction(branchInstruction, nextPath, TargetPathsFor(branchInstruction).ToArray(), method);
		}

		static IEnumerable<BranchPath> TargetPathsFor(Instruction branchInstruction)
		{
			// A single-target branch yields one path and stops. A switch yields one path per array
			// entry, duplicates included. Any other operand yields no paths.
			var operand = branchInstruction.Operand as Instruction;
			if (operand != null)
			{
				yield return new BranchPath(branchInstruction, operand);
				yield break;
			}
			var targets = branchInstruction.Operand as Instruction[];
			if (targets == null)
				yield break;
			foreach (var target in targets)
			{
				yield return new BranchPath(branchInstruction, target);
			}
		}
	}

	[DebuggerDisplay("{Instruction}")]
	public class BranchInstruction
	{
		public readonly Instruction Instruction;
		public readonly BranchPath NextPath;
		public readonly BranchPath[] TargetPaths;
		public readonly MethodDefinition Method;

		public BranchInstruction(Instruction instruction, BranchPath nextPath, BranchPath[] targetPaths, MethodDefinition method)
		{
			Instruction = instruction;
			NextPath = nextPath;
			TargetPaths = targetPaths;
			Method = method;
		}

		/// <summary>
		/// Yields the fall-through path first when present, then the targets in operand order.
		/// </summary>
		public IEnumerable<BranchPath> AllPaths
		{
			get
			{
				if(NextPath != null)
					yield return NextPath;
				foreach (var path in TargetPaths)
					yield return path;
			}
		}
	}

	[DebuggerDisplay("{Branch}=>{Next}")]
	public class BranchPath
	{
		public readonly Instruction Branch;
		public readonly Instruction Next;

		public BranchPath(Instruction branch, Instruction next)
		{
			Branch = branch;
			Next = next;
		}

		/// <summary>
		/// Compares both instructions by reference, so two paths built separately from the same
		/// branch and target are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			var other = obj as BranchPath;
			if (other == null)
				return false;
			return Branch == other.Branch && Next == other.Next;
		}

		public override int GetHashCode()
		{
			// Combines both hashes using 17 and 23; unchecked arithmetic lets overflow wrap
			// instead of throwing.
			const int start = 17;
			const int prime = 23;
			unchecked
			{
				var hash = start;
				hash = hash * prime + Branch.GetHashCode();
				hash = hash * prime + Next.GetHashCode();
				return hash;
			}
		}

		public static bool operator ==(BranchPath left, BranchPath right)
		{
			// Two nulls are equal, and a null is never equal to a non-null; otherwise the
			// comparison matches Equals.
			if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
				return ReferenceEquals(left, right);
			return left.Branch == right.Branch && left.Next == right.Next;
		}

		public static bool operator !=(BranchPath left, BranchPath right)
		{
			return !(left == right);
		}
	}
}
