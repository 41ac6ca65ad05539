/*
 * Extension helpers over Mono.Cecil IL instructions that sort opcodes into kinds, read constant
 * and local or argument operands, walk the linked instruction list and trace reachable code. Most
 * predicates look only at an instruction's OpCode, often passing to OpCode or Code extensions.
 * Positional helpers such as OccursAfter, BeginningOfBody and CollectForwardUntil walk the Next
 * and Previous links, so their cost grows with the body and they expect both instructions to sit
 * in the same list. Follow brings these together: from one instruction it uses the branch, leave
 * and return predicates and the try blocks of an IBodyInspector to gather every reached
 * instruction, while a caller delegate picks which edges to take. Several enumerables are lazy, so
 * they see the body as it is when enumerated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Extensions
{
    public static class InstructionExtensions
    {
        /// <summary>
        /// Count how many instructions need to be traversed to arrive at the <paramref name="end"/>.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public static int CountTo(this Instruction start, Instruction end)
        {
            // Both ends are counted, because CollectForwardUntil yields start and end alike: start
            // == end gives 1 and two adjacent instructions give 2. If end cannot be reached by
            // walking Next, the enumeration throws InvalidOperationException.
            return CollectForwardUntil(start, end).Count();
        }

        public static InstructionRange CreateRange(this Instruction start, Instruction end)
        {
            return new InstructionRange(start, end);
        }

        public static IEnumerable<Instruction> CollectForwardToEndOfBody(this Instruction ins)
        {
            // Passing null as the end walks Next until it runs out, so the result runs from ins to
            // the last instruction and never throws.
            return CollectForwardUntil(ins, null);
        }

        /// <summary>
        /// Lazy iterator that follows Next from start and yields every instruction up to and
        /// including end. Because it is lazy, the links are read while the caller enumerates, not
        /// when the method is called.
        /// </summary>
        public static IEnumerable<Instruction> CollectForwardUntil(this Instruction start, Instruction end)
        {
            var i = start;
            // start is yielded before any comparison, so start == end yields exactly one
            // instruction.
            yield return i;
            while (i != end)
            {
                i = i.Next;
                // Running off the end of the list is normal only when no end was given; otherwise
                // end was never met going forward, and the exception comes after the earlier
                // instructions have already been handed out.
                if (i == null)
                {
                    if (end == null)
                        yield break;
                    throw new InvalidOperationException($"No path from start {start} leads to end {end}");
                }

                yield return i;
            }
        }

        /// <summary>
        /// Matches call and callvirt only; calli is left out here and is included by IsCallAny.
        /// </summary>
        public static bool IsCallOrCallVirt(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt;
        }

        public static bool IsCallAny(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt || ins.OpCode.Code == Code.Calli;
        }

        public static bool IsConstrained(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Constrained;
        }

        public static bool IsDup(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Dup;
        }

        public static bool IsInitObj(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Initobj;
        }

        public static bool IsPop(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Pop;
        }

        public static bool IsNewObj(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Newobj;
        }

        public static bool IsNewArr(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Newarr;
        }

        /// <summary>
        /// newobj counts as calling a method because it invokes a constructor.
        /// </summary>
        public static bool CallsAMethod(this Instruction ins)
        {
            return IsCallAny(ins) || IsNewObj(ins);
        }

        /// <summary>
        /// Scans the half-open range from start up to but not including end for leave, leave.s or
        /// rethrow. If end never comes after start, the walk reaches null and reading OpCode throws
        /// NullReferenceException.
        /// </summary>
        public static bool RangeContainsTry(this Instruction start, Instruction end)
        {
            for (Instruction ins = start; ins != end; ins = ins.Next)
            {
                if (ins.OpCode.Code == Code.Leave)
                    return true;

                if (ins.OpCode.Code == Code.Leave_S)
                    return true;

                if (ins.OpCode.Code == Code.Rethrow)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Yields one TargetedInstruction for each branch edge whose destination is target, built
        /// by the shared visitor below.
        /// </summary>
        public static IEnumerable<TargetedInstruction> TargetedInstructionsTo(this IEnumerable<Instruction> instructions, Instruction target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
             return VisitInstructionsTargetingInstructions(instructions, (by, targetIns) => target == targetIns, TargetedInstruction.Create);
        }
        
        /// <summary>
        /// Accepts every edge, so each single-target branch yields one result and each switch
        /// yields one result per entry in its table.
        /// </summary>
        public static IEnumerable<TargetedInstruction> TargetedInstructions(this IEnumerable<Instruction> instructions)
        {
            return VisitInstructionsTargetingInstructions(instructions, (by, targetIns) => true, TargetedInstruction.Create);
        }

        public static IEnumerable<Instruction> BranchesTo(this IEnumerable<Instruction> instructions, Instruction target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            // Projects each matching edge onto the branching instruction. A switch whose table
            // lists target twice is therefore yielded twice.
            return VisitInstructionsTargetingInstructions(instructions, (by, targetIns) => target == targetIns, (by, targetIns, index, byTargets) => by);
        }

        /// <summary>
        /// Both kinds of operand count as edges: a single Instruction, as used by branches and
        /// leave, and an Instruction array, as used by switch. createResult gets the source, the
        /// destination, the position in the table and the table itself.
        /// </summary>
        static IEnumerable<TResult> VisitInstructionsTargetingInstructions<TResult>(this IEnumerable<Instruction> instructions, Func<Instruction, Instruction, bool> include, Func<Instruction, Instruction, int, Instruction[], TResult> createResult)
        {
            // build lazily so we check with latest changes
            foreach (Instruction instruction in instructions)
                if (instruction.Operand is Instruction targetIns)
                {
                    // A single-target edge has no table position, so -1 and a null array are
                    // passed.
                    if (include(instruction, targetIns))
                        yield return createResult(instruction, targetIns, -1, null);
                }
                else if (instruction.Operand is Instruction[] targets)
                {
                    // Each table entry is offered on its own, so one switch can produce several
                    // results, including repeats when entries point to the same instruction.
                    for (var i = 0; i < targets.Length; i++)
                    {
                        if (!include(instruction, targets[i]))
                            continue;

                        yield return createResult(instruction, targets[i], i, targets);
                    }
                }
        }
        
        /// <summary>
        /// This and the similar predicates below pass straight to the OpCode extension of the same
        /// name, so their exact opcode sets are defined there.
        /// </summary>
        public static bool IsLoadField(this Instruction ins)
        {
            return ins.OpCode.IsLoadField();
        }

        public static bool IsLoadFieldInstance(this Instruction ins)
        {
            return ins.OpCode.IsLoadFieldInstance();
        }

        public static bool IsLoadFieldStatic(this Instruction ins)
        {
            return ins.OpCode.IsLoadFieldStatic();
        }

        public static bool IsLoadConstant(this Instruction ins)
        {
            return ins.OpCode.IsLoadConstant();
        }

        public static bool IsStoreField(this Instruction ins)
        {
            return ins.OpCode.IsStoreField();
        }

        public static bool IsLoadLocal(this Instruction ins)
        {
            return ins.OpCode.IsLoadLocal();
        }

        public static bool IsStoreLocal(this Instruction ins)
        {
            return ins.OpCode.IsStoreLocal();
        }

        public static bool IsLoadOrStoreLocal(this Instruction ins)
        {
            return ins.IsLoadLocal() || ins.IsStoreLocal();
        }

        public static bool IsLoadArg(this Instruction ins)
        {
            return ins.OpCode.IsLoadArg();
        }

        public static bool IsStoreArg(this Instruction ins)
        {
            return ins.OpCode.IsStoreArg();
        }

        public static bool IsLoadOrStoreArg(this Instruction ins)
        {
            return ins.IsLoadArg() || ins.IsStoreArg();
        }

        /// <summary>
        /// Besides argument, local and field loads this counts ldlen and ldobj. Element loads,
        /// indirect loads and address loads are not part of this set.
        /// </summary>
        public static bool IsLoadVariable(this Instruction ins)
        {
            return ins.IsLoadArg() || ins.IsLoadLocal() || ins.IsLoadField() || ins.IsLoadLength() || ins.IsLoadObj();
        }

        /// <summary>
        /// Adds constant loads to the variable loads above; this is the load test used by
        /// AreMatchingStoreAndLoad.
        /// </summary>
        public static bool IsLoad(this Instruction ins)
        {
            return ins.IsLoadVariable() || ins.IsLoadConstant();
        }

        public static bool IsLoadObj(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldobj;
        }

        /// <summary>
        /// Covers argument, local and field stores; element stores are tested separately by
        /// IsStoreElement.
        /// </summary>
        public static bool IsStore(this Instruction ins)
        {
            return ins.IsStoreArg() || ins.IsStoreLocal() || ins.IsStoreField();
        }

        public static bool IsLoadLength(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldlen;
        }

        public static bool IsLoadToken(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldtoken;
        }

        public static bool IsStoreElement(this Instruction ins)
        {
            return ins.OpCode.IsStoreElement();
        }

        public static bool IsLoadElement(this Instruction ins)
        {
            return ins.OpCode.IsLoadElement();
        }

        public static bool IsLoadAddress(this Instruction ins)
        {
            return ins.OpCode.IsLoadAddress();
        }

        public static bool IsLoadIndirect(this Instruction ins)
        {
            return ins.OpCode.IsLoadIndirect();
        }

        /// <summary>
        /// Classifies by the opcode's FlowControl rather than by listing codes, so short and long
        /// forms are covered alike. Follow relies on switch falling under this conditional case.
        /// </summary>
        public static bool IsConditionalBranch(this Instruction ins)
        {
            return ins.OpCode.FlowControl == FlowControl.Cond_Branch;
        }

        public static bool IsUnconditionalBranch(this Instruction ins)
        {
            return ins.OpCode.FlowControl == FlowControl.Branch;
        }

        public static bool IsReturn(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ret;
        }

        /// <summary>
        /// Used by Branches, TargetedBy, Targeted and Follow to decide which instructions carry a
        /// jump target.
        /// </summary>
        public static bool IsBranch(this Instruction ins)
        {
            return ins.IsUnconditionalBranch() || ins.IsConditionalBranch();
        }

        public static IEnumerable<Instruction> Branches(this IEnumerable<Instruction> instructions)
        {
            return instructions.Where(i => i.IsBranch());
        }
        
        /// <summary>
        /// Walks forward from the instruction after other, so an instruction never occurs after
        /// itself. The result is false when ins is not in the same list.
        /// </summary>
        public static bool OccursAfter(this Instruction ins, Instruction other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            // Starting at other.Next rather than other is what makes ins == other return false.
            for (var i = other.Next; i != null; i = i.Next)
            {
                if (i == ins)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Mirror of OccursAfter that walks Previous links backward from other.
        /// </summary>
        public static bool OccursBefore(this Instruction ins, Instruction other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            for (var i = other.Previous; i != null; i = i.Previous)
            {
                if (i == ins)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Both ends are inclusive. For a list a, b, c: b is in range (a, c), a is in range (a, c)
        /// through the first test, and c is not in range (a, b). With start after end nothing
        /// between them qualifies, so only the two ends match.
        /// </summary>
        public static bool IsInRange(this Instruction ins, Instruction start, Instruction end)
        {
            if (ins == start || ins == end)
                return true;

            return ins.OccursAfter(start) && ins.OccursBefore(end);
        }

        public static bool IsLdcZero(this Instruction instruction)
        {
            // Short forms carry an sbyte operand, long forms an int and ldc.i8 a long, so each
            // boxed type is checked.
            return instruction.OpCode.Code == Code.Ldc_I4_0 ||
                (instruction.IsLdcInt32() && instruction.Operand != null && ((instruction.Operand is int intValue && intValue == 0) || (instruction.Operand is sbyte sbyteValue && sbyteValue == 0))) ||
                (instruction.OpCode.Code == Code.Ldc_I8 && instruction.Operand is long longValue && longValue == 0);
        }

        /// <summary>
        /// True for any integer or floating constant load of either width, grouped through the four
        /// width-specific tests below.
        /// </summary>
        public static bool IsLdcAny(this Instruction instruction)
        {
            return instruction.IsLdcIntAny() || instruction.IsLdcFloatAny();
        }

        public static bool IsLdcIntAny(this Instruction instruction)
        {
            return instruction.IsLdcInt32() || instruction.IsLdcInt64();
        }

        public static bool IsLdcFloatAny(this Instruction instruction)
        {
            return instruction.IsLdcFloat32() || instruction.IsLdcFloat64();
        }

        public static bool IsLdcInt32(this Instruction instruction)
        {
            return instruction.OpCode.IsLdcInt32();
        }

        public static bool IsLdcInt64(this Instruction instruction)
        {
            return instruction.OpCode.IsLdcInt64();
        }

        public static bool IsLdcFloat32(this Instruction instruction)
        {
            return instruction.OpCode.IsLdcFloat32();
        }

        public static bool IsLdcFloat64(this Instruction instruction)
        {
            return instruction.OpCode.IsLdcFloat64();
        }

        public static bool IsLdStr(this Instruction instruction)
        {
            return instruction.OpCode.IsLdStr();
        }

        /// <summary>
        /// A null instruction gives null rather than a StatsInstruction, so null entries in a
        /// sequence stay null.
        /// </summary>
        public static StatsInstruction ToStats(this Instruction ins)
        {
            return ins != null ? new StatsInstruction(ins) : null;
        }

        public static StatsInstruction ToStats(this ReplacementInstruction ins)
        {
            return new StatsInstruction(ins);
        }

        public static IEnumerable<StatsInstruction> ToStats(this IEnumerable<Instruction> ins)
        {
            // Lazy projection: each element is converted only when the result is enumerated.
            return ins.Select(i => i.ToStats());
        }

        public static IEnumerable<StatsInstruction> ToStats(this IEnumerable<ReplacementInstruction> ins)
        {
            return ins.Select(i => i.ToStats());
        }
        
        /// <summary>
        /// Reads the value pushed by an int32 constant load. The short forms carry the value in the
        /// opcode, ldc.i4 a boxed int and ldc.i4.s a boxed sbyte. Any other opcode gives false with
        /// value 0.
        /// </summary>
        public static bool TryGetOperandAsInt(this Instruction ins, out int value)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Ldc_I4_M1:
                    value = -1;
                    return true;
                case Code.Ldc_I4_0:
                    value = 0;
                    return true;
                case Code.Ldc_I4_1:
                    value = 1;
                    return true;
                case Code.Ldc_I4_2:
                    value = 2;
                    return true;
                case Code.Ldc_I4_3:
                    value = 3;
                    return true;
                case Code.Ldc_I4_4:
                    value = 4;
                    return true;
                case Code.Ldc_I4_5:
                    value = 5;
                    return true;
                case Code.Ldc_I4_6:
                    value = 6;
                    return true;
                case Code.Ldc_I4_7:
                    value = 7;
                    return true;
                case Code.Ldc_I4_8:
                    value = 8;
                    return true;
                case Code.Ldc_I4:
                    // The boxed operand must be unboxed as its exact type; an operand stored as
                    // another type would throw InvalidCastException.
                    value = (int) ins.Operand;
                    return true;
                case Code.Ldc_I4_S:
                    // The sbyte is widened with its sign kept, so an operand of -2 gives -2.
                    value = (sbyte) ins.Operand;
                    return true;
                default:
                    value = 0;
                    return false;
            }
        }

        /// <summary>
        /// Same cases as TryGetOperandAsInt except that ldc.i4.m1 is not listed, so that opcode
        /// gives false.
        /// </summary>
        public static bool TryGetOperandAsUInt(this Instruction ins, out uint value)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Ldc_I4_0:
                    value = 0;
                    return true;
                case Code.Ldc_I4_1:
                    value = 1;
                    return true;
                case Code.Ldc_I4_2:
                    value = 2;
                    return true;
                case Code.Ldc_I4_3:
                    value = 3;
                    return true;
                case Code.Ldc_I4_4:
                    value = 4;
                    return true;
                case Code.Ldc_I4_5:
                    value = 5;
                    return true;
                case Code.Ldc_I4_6:
                    value = 6;
                    return true;
                case Code.Ldc_I4_7:
                    value = 7;
                    return true;
                case Code.Ldc_I4_8:
                    value = 8;
                    return true;
                case Code.Ldc_I4:
                    value = (uint) (int) ins.Operand;
                    return true;
                case Code.Ldc_I4_S:
                    // The sbyte is first widened to int and then reinterpreted: an operand of -1
                    // gives 4294967295.
                    value = (uint) (sbyte) ins.Operand;
                    return true;
                default:
                    value = 0;
                    return false;
            }
        }

        /// <summary>
        /// Only ldc.i8 counts; int32 constant loads give false here even though their values would
        /// fit in a long.
        /// </summary>
        public static bool TryGetOperandAsLong(this Instruction ins, out long value)
        {
            if (ins.OpCode.Code == Code.Ldc_I8)
            {
                value = (long) ins.Operand;
                return true;
            }

            value = 0;
            return false;
        }

        public static bool TryGetOperandAsULong(this Instruction ins, out ulong value)
        {
            if (ins.OpCode.Code == Code.Ldc_I8)
            {
                // The operand of ldc.i8 is a boxed long, so it is unboxed as a long and then
                // reinterpreted: -1 reads as 18446744073709551615.
                value = (ulong) (long) ins.Operand;
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Figures out the value of an instruction operand.<br />
        /// <br />
        /// For integers the value will be from several possibilities<br />
        /// &bull; single byte instructions<br />
        /// &bull; value in operand<br />
        /// For variable/argument it will be the <see cref="VariableDefinition"/>/<see cref="ParameterDefinition"/>.<br />
        /// Otherwise you'll get <paramref name="ins"/>.<see cref="Instruction.Operand"/>.
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        public static object GetOperandValue(this Instruction ins, MethodBody body)
        {
            // The short constant forms give boxed ints. The short local forms, for load and store
            // alike, give the VariableDefinition at that slot of body.Variables. ldarg.0 to
            // ldarg.3 are mapped to the this parameter or a declared parameter depending on
            // HasThis. Every other opcode, including ldc.i4.s, ldc.i4.m1 and the long load forms,
            // gives the raw Operand as stored.
            switch (ins.OpCode.Code)
            {
                case Code.Ldc_I4_0:
                    return 0;
                case Code.Ldc_I4_1:
                    return 1;
                case Code.Ldc_I4_2:
                    return 2;
                case Code.Ldc_I4_3:
                    return 3;
                case Code.Ldc_I4_4:
                    return 4;
                case Code.Ldc_I4_5:
                    return 5;
                case Code.Ldc_I4_6:
                    return 6;
                case Code.Ldc_I4_7:
                    return 7;
                case Code.Ldc_I4_8:
                    return 8;
                case Code.Ldloc_0:
                // Load and store of the same slot share a case, so stloc.0 and ldloc.0 give the
                // same VariableDefinition.
                case Code.Stloc_0:
                    return body.Variables[0];
                case Code.Ldloc_1:
                case Code.Stloc_1:
                    return body.Variables[1];
                case Code.Ldloc_2:
                case Code.Stloc_2:
                    return body.Variables[2];
                case Code.Ldloc_3:
                case Code.Stloc_3:
                    return body.Variables[3];
                case Code.Ldarg_0:
                    // In an instance method argument 0 is the implicit this, so each declared
                    // parameter sits one slot higher. For example ldarg.1 gives Parameters[0] in
                    // an instance method and Parameters[1] in a static one.
                    if (body.Method.HasThis)
                        return body.ThisParameter;
                    else
                        return body.Method.Parameters[0];
                case Code.Ldarg_1:
                    if (body.Method.HasThis)
                        return body.Method.Parameters[0];
                    else
                        return body.Method.Parameters[1];
                case Code.Ldarg_2:
                    if (body.Method.HasThis)
                        return body.Method.Parameters[1];
                    else
                        return body.Method.Parameters[2];
                case Code.Ldarg_3:
                    if (body.Method.HasThis)
                        return body.Method.Parameters[2];
                    else
                        return body.Method.Parameters[3];
            }

            return ins.Operand;
        }

        /// <summary>
        /// Matches the short form directly, or a form that names its local through a
        /// VariableDefinition operand whose Index is 0. The IsStloc and IsLdloc tests that follow
        /// do the same for slots 1 to 3.
        /// </summary>
        public static bool IsStloc0(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Stloc_0 ||
                (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition var && var.Index == 0);
        }

        public static bool IsStloc1(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Stloc_1 ||
                (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition var && var.Index == 1);
        }

        public static bool IsStloc2(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Stloc_2 ||
                (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition var && var.Index == 2);
        }

        public static bool IsStloc3(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Stloc_3 ||
                (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition var && var.Index == 3);
        }

        public static bool IsLdloc0(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloc_0 ||
                (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition var && var.Index == 0);
        }

        public static bool IsLdloc1(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloc_1 ||
                (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition var && var.Index == 1);
        }

        public static bool IsLdloc2(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloc_2 ||
                (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition var && var.Index == 2);
        }

        public static bool IsLdloc3(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloc_3 ||
                (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition var && var.Index == 3);
        }

        /// <summary>
        /// There is no starg short form, so only the operand is checked: it must be a
        /// ParameterDefinition whose absolute argument index, counting this, is 0.
        /// </summary>
        public static bool IsStarg0(this Instruction ins)
        {
            return ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 0;
        }

        public static bool IsStarg1(this Instruction ins)
        {
            return ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 1;
        }

        public static bool IsStarg2(this Instruction ins)
        {
            return ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 2;
        }

        public static bool IsStarg3(this Instruction ins)
        {
            return ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 3;
        }

        /// <summary>
        /// Like IsLdloc0: the short form matches directly, and other forms match through their
        /// ParameterDefinition operand converted to an absolute argument index.
        /// </summary>
        public static bool IsLdarg0(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldarg_0 ||
                (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 0);
        }

        public static bool IsLdarg1(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldarg_1 ||
                (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 1);
        }

        public static bool IsLdarg2(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldarg_2 ||
                (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 2);
        }

        public static bool IsLdarg3(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldarg_3 ||
                (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition param && param.ArgIndexForParameterDefinition() == 3);
        }

        /// <summary>
        /// Turns a declared-parameter index into the IL argument index: in an instance method the
        /// first declared parameter (Index 0) is argument 1, and in a static method it is argument
        /// 0.
        /// </summary>
        static int ArgIndexForParameterDefinition(this ParameterDefinition parameterDefinition)
        {
            return parameterDefinition.Method.HasThis ? parameterDefinition.Index + 1 : parameterDefinition.Index;
        }

        /// <summary>
        /// True when one instruction is a store and the other a load of the same location, in
        /// either order. Two stores, two loads, or an instruction that is neither store nor load
        /// give false.
        /// </summary>
        public static bool AreMatchingStoreAndLoad(this Instruction ins, Instruction other)
        {
            Instruction store = null;
            Instruction load = null;

            if (ins.IsStore())
                store = ins;
            else if (ins.IsLoad())
                load = ins;
            else
                return false;

            // The second instruction is accepted only if it fills the role the first left open,
            // which is what rejects two stores or two loads.
            if (other.IsStore() && store == null)
                store = other;
            else if (other.IsLoad() && load == null)
                load = other;
            else
                return false;

            if (store == null || load == null)
                return false;

            // Compares slots 0 to 3 across encodings, so stloc.0 pairs with an ldloc.s whose
            // operand is local 0, and starg.s pairs with ldarg.1 when both name argument 1.
            if (load.IsLdloc0() && store.IsStloc0())
                return true;

            if (load.IsLdloc1() && store.IsStloc1())
                return true;

            if (load.IsLdloc2() && store.IsStloc2())
                return true;

            if (load.IsLdloc3() && store.IsStloc3())
                return true;

            if (load.IsLdarg0() && store.IsStarg0())
                return true;

            if (load.IsLdarg1() && store.IsStarg1())
                return true;

            if (load.IsLdarg2() && store.IsStarg2())
                return true;

            if (load.IsLdarg3() && store.IsStarg3())
                return true;

            // Any other pairing, such as higher local or argument slots or fields, falls back to
            // the operand object. Both operands are typed object, so this is reference equality
            // and two distinct references to the same field do not match.
            if (load.Operand == null || store.Operand == null)
                return false;

            return load.Operand == store.Operand;
        }

        /// <summary>
        /// Determine the index of a load or store instruction. This index
        /// might not be the same as the underlying VariableDefinition itself
        /// in some cases:
        /// <para>
        /// If a method is non-static, argument 0 is always the `this` pointer.
        /// When using `ldarg_0` or `ldarg 0`, they will always refer to the `this`
        /// pointer. This function will return the absolute index, which takes the
        /// `this` pointer into account. This means that when the method is non-static,
        /// the absolute index for all loads and stores of parameter definitions will be
        /// one off.
        /// </para>
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        public static int GetLoadOrStoreIndex(this Instruction ins, MethodBody body)
        {
            // Returns the local index for local loads, stores and address loads, and the absolute
            // argument index for argument loads, stores and address loads. Any other opcode throws
            // ArgumentException.
            switch (ins.OpCode.Code)
            {
                case Code.Ldloc_0:
                    return 0;
                case Code.Ldloc_1:
                    return 1;
                case Code.Ldloc_2:
                    return 2;
                case Code.Ldloc_3:
                    return 3;
                // ldloca and ldloca.s are included, so taking a local's address reports the same
                // index as loading it.
                case Code.Ldloca_S:
                case Code.Ldloca:
                case Code.Stloc_S:
                case Code.Stloc:
                    return ((VariableDefinition)ins.Operand).Index;
                case Code.Stloc_0:
                    return 0;
                case Code.Stloc_1:
                    return 1;
                case Code.Stloc_2:
                    return 2;
                case Code.Stloc_3:
                    return 3;
                case Code.Ldloc_S:
                case Code.Ldloc:
                    return ((VariableDefinition)ins.Operand).Index;
                // The short argument forms already encode the absolute index, this included, so
                // they are returned as they stand with no HasThis adjustment.
                case Code.Ldarg_0:
                    return 0;
                case Code.Ldarg_1:
                    return 1;
                case Code.Ldarg_2:
                    return 2;
                case Code.Ldarg_3:
                    return 3;
                case Code.Ldarg_S:
                case Code.Ldarg:
                case Code.Starg_S:
                case Code.Starg:
                    // ParameterDefinition.Index counts declared parameters only, so one is added
                    // in an instance method: ldarg.s naming the second declared parameter (Index
                    // 1) gives 2.
                    var parameterIndex = ((ParameterDefinition)ins.Operand).Index;
                    return body.Method.HasThis ? parameterIndex + 1 : parameterIndex;
                case Code.Ldarga_S:
                case Code.Ldarga:
                    var addressedParameterIndex = ((ParameterDefinition)ins.Operand).Index;
                    return body.Method.HasThis ? addressedParameterIndex + 1 : addressedParameterIndex;
            }

            throw new ArgumentException($"Instruction `{ins}` does not have a load or store index");
        }

        /// <summary>
        /// Scans the whole body from its first instruction and lazily yields each branch whose
        /// single operand is ins. A switch operand is an array, so switch tables never match here.
        /// </summary>
        public static IEnumerable<Instruction> TargetedBy(this Instruction ins)
        {
            for (var current = ins.BeginningOfBody(); current != null; current = current.Next)
            {
                if (current == ins)
                    continue;

                // The instruction itself is skipped, so a branch that jumps to itself is not
                // reported.
                if (current.IsBranch() && current.Operand == ins)
                    yield return current;
            }
        }

        /// <summary>
        /// Same scan as TargetedBy, but stops at the first match.
        /// </summary>
        public static bool Targeted(this Instruction ins)
        {
            for (var current = ins.BeginningOfBody(); current != null; current = current.Next)
            {
                if (current == ins)
                    continue;

                if (current.IsBranch() && current.Operand == ins)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Walks Previous until it runs out, so the cost is linear in the distance to the first
        /// instruction.
        /// </summary>
        public static Instruction BeginningOfBody(this Instruction ins)
        {
            var current = ins;
            while (current.Previous != null)
                current = current.Previous;

            return current;
        }

        /// <summary>
        /// Walks Next until it runs out, giving the last instruction in the list.
        /// </summary>
        public static Instruction EndOfBody(this Instruction ins)
        {
            var current = ins;
            while (current.Next != null)
                current = current.Next;

            return current;
        }

        public static bool IsCompare(this Instruction ins)
        {
            return ins.OpCode.IsCompare();
        }

        public static IEnumerable<Instruction> Compares(this IEnumerable<Instruction> instructions)
        {
            return instructions.Where(i => i.IsCompare());
        }

        public static bool IsSwitch(this Instruction ins)
        {
            // Detected by operand type, the jump table, rather than by opcode code.
            return ins.OpCode.OperandType == OperandType.InlineSwitch;
        }

        /// <summary>
        /// Both counts come from the StackCount extension applied to the opcode's stack-behaviour
        /// values.
        /// </summary>
        public static int StackPopCount(this Instruction ins)
        {
            return ins.OpCode.StackBehaviourPop.StackCount();
        }

        public static int StackPushCount(this Instruction ins)
        {
            return ins.OpCode.StackBehaviourPush.StackCount();
        }

        /// <summary>
        /// Picks instructions that only push one value onto the stack and take none from it.
        /// </summary>
        public static bool Pops0Pushes1(this Instruction ins)
        {
            return ins.StackPopCount() == 0 && ins.StackPushCount() == 1;
        }

        /// <summary>
        /// <see cref="Code.Leave"/> or <see cref="Code.Leave_S"/>
        /// </summary>
        /// <param name="ins"></param>
        /// <returns></returns>
        public static bool IsLeave(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Leave || ins.OpCode.Code == Code.Leave_S;
        }
        
        /// <summary>
        /// <see cref="Code.Endfinally"/>
        /// </summary>
        /// <param name="ins"></param>
        /// <returns></returns>
        public static bool IsEndFinally(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Endfinally;
        }

        public static bool IsNoOp(this Instruction ins)
        {
            return ins.OpCode.Code == Code.Nop;
        }

        /// <summary>
        /// Is instruction inside of the <paramref name="tryBlock"/>?
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="tryBlock"></param>
        /// <returns></returns>
        public static bool IsWithin(this Instruction ins, TryBlock tryBlock)
        {
            // Membership is decided by the try block's EntireRange and that range's Contains.
            return ins.IsWithin(tryBlock.EntireRange);
        }

        /// <summary>
        /// Is instruction inside of the <paramref name="range"/>?
        /// </summary>
        /// <returns></returns>
        public static bool IsWithin(this Instruction ins, InstructionRange range)
        {
            return range.Contains(ins);
        }

        /// <summary>
        /// Is instruction outside of the <paramref name="tryBlock"/>?
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="tryBlock"></param>
        /// <returns></returns>
        public static bool IsOutsideOf(this Instruction ins, TryBlock tryBlock)
        {
            return ins.IsOutsideOf(tryBlock.EntireRange);
        }

        /// <summary>
        /// Is instruction outside of the <paramref name="range"/>?
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        public static bool IsOutsideOf(this Instruction ins, InstructionRange range)
        {
            // Exact complement of IsWithin for the same range.
            return !ins.IsWithin(range);
        }
        
        public static bool ContainsBox(this IEnumerable<Instruction> instructions)
        {
            return instructions.ContainsInstructionWithCode(Code.Box);
        }
        
        public static bool ContainsInstructionWithCode(this IEnumerable<Instruction> instructions, Code code)
        {
            // Any stops at the first match and enumerates the sequence at most once.
            return instructions.Any(ins => ins.OpCode.Code == code);
        }

        /// <summary>
        /// Walk instructions until some paths merge or method returns, building the set of reachable instructions as we go
        /// This properly handles each exception handling block, following all branches.
        /// Branches and switches/switch-likes are followed properly
        /// </summary>
        /// <param name="instruction"></param>
        /// <param name="inspector"></param>
        /// <returns></returns>
        public static HashSet<Instruction> Follow(this Instruction instruction, IBodyInspector inspector, Func<Instruction, Instruction, bool> customFollower = null)
        {
            // Gathers every instruction reached from instruction. The set is filled in place by
            // the private overload and returned when the walk ends.
            HashSet<Instruction> marked = new HashSet<Instruction>();

            // With no follower given, every edge is taken. The same delegate is passed as both the
            // current and the original follower so that handler walks can wrap the original even
            // from inside other handler walks.
            Func<Instruction, Instruction, bool> originalFollower = customFollower ?? ((c, n) => true);
            Follow(instruction, inspector.Scan.TryBlocks, marked, originalFollower, originalFollower);

            return marked;
        }

        /// <summary>
        /// Depth-first walk: fallthrough and taken jumps are followed in this loop, while side
        /// paths such as branch targets and handlers recurse. It stops at an instruction already
        /// marked, at ret, or when Next is null.
        /// </summary>
        static void Follow(Instruction instruction, ReadOnlyCollection<TryBlock> tryBlocks, HashSet<Instruction> marked, Func<Instruction, Instruction, bool> customFollower, Func<Instruction, Instruction, bool> originalFollower)
        {
            var ins = instruction;

            while (ins != null)
            {
                // This check is also how a refused edge ends the walk: when customFollower says
                // no, ins is left unchanged and the next pass finds it marked and returns.
                if (marked.Contains(ins))
                    return;

                marked.Add(ins);

                // Conditional branches are handled first, and leave is tested before the plain
                // unconditional case so that it always takes the handler-aware path, whatever
                // flow-control kind it reports.
                if (InstructionExtensions.IsConditionalBranch(ins))
                {
                    if (InstructionExtensions.IsSwitch(ins))
                    {
                        // Each switch table entry gets its own recursive walk; entries already
                        // marked are skipped.
                        foreach (var target in (Instruction[])ins.Operand)
                        {
                            if (!marked.Contains(target) && customFollower(ins, target))
                                Follow(target, tryBlocks, marked, customFollower, originalFollower);
                        }
                    }
                    else
                    {
                        var target = (Instruction)ins.Operand;
                        // Checking marked before recursing avoids a call that would return at
                        // once.
                        if (!marked.Contains(target) && customFollower(ins, target))
                            Follow(target, tryBlocks, marked, customFollower, originalFollower);
                    }
                    // this instruction does something like "breakIfTrue;" it branches if the condition is met, otherwise
                    // it continues to the next instruction. We need to descend into both paths

                    if (customFollower(ins, ins.Next))
                    {
                        ins = ins.Next;
                    }
                }
                else if (InstructionExtensions.IsLeave(ins))
                {
                    var target = (Instruction)ins.Operand;

                    // A leave that jumps backward returns at once, before any handler is visited.
                    if (target.OccursBefore(ins))
                        return;

                    // Each handler that this leave affects, as reported by the try-block data, is
                    // walked from its first instruction unless that start is already marked.
                    foreach (var handler in tryBlocks.HandlersImpactedByLeave(ins))
                    {
                        // The HandlerFollower wraps originalFollower, not the current
                        // customFollower, so handler walks started inside another handler do not
                        // inherit that handler's limits.
                        if (!marked.Contains(handler.Range.Start))
                            Follow(handler.Range.Start, tryBlocks, marked, new HandlerFollower(originalFollower, handler).ShouldFollow, originalFollower);
                    }

                    // Handlers are visited before this check, so they are walked even when the
                    // leave target was reached earlier.
                    if (marked.Contains(target))
                        return;

                    if (customFollower(ins, target))
                    {
                        // as we leave the try/catch, any branches inside need to be followed. These come out as branches
                        // where we haven't yet dived to the next instruction
                        ins = target;
                    }
                }
                else if (InstructionExtensions.IsUnconditionalBranch(ins))
                {
                    // The target is taken as a single Instruction, since switch was already
                    // handled in the conditional case.
                    var target = (Instruction)ins.Operand;

                    if (marked.Contains(target))
                        return;

                    // With no instruction after the branch, the target is walked by recursion and
                    // this call ends.
                    if (ins.Next == null)
                    {
                        // no fallthrough so we just need to follow because it won't reach here

                        if (customFollower(ins, target))
                            Follow(target, tryBlocks, marked, customFollower, originalFollower);

                        return;
                    }

                    // fallthrough so as an optimization we can just loop and check the next instructions
                    if (customFollower(ins, target))
                    {
                        ins = target;
                    }
                }
                else if (InstructionExtensions.IsReturn(ins))
                {
                    // stop scanning.
                    return;
                }
                else
                {
                    // Every other instruction is treated as falling through to ins.Next; if Next
                    // is null, the loop ends.
                    if (customFollower(ins, ins.Next))
                    {
                        ins = ins.Next;
                    }
                }
            }
        }

        /// <summary>
        /// Follower used while walking an exception handler. It keeps the walk inside the handler's
        /// range until the walk first leaves it, then passes every decision to the wrapped
        /// follower.
        /// </summary>
        private class HandlerFollower
        {
            /// <summary>
            /// The follower that was in force before the handler walk began; it gets the decision
            /// once _done is set.
            /// </summary>
            readonly Func<Instruction, Instruction, bool> _customFollower;
            /// <summary>
            /// The handler whose Range limits the walk.
            /// </summary>
            readonly BetterExceptionHandler _handler;
            /// <summary>
            /// Set the first time an edge leaves the handler range and never reset, so the range
            /// limit applies only up to that edge.
            /// </summary>
            bool _done;

            public HandlerFollower(Func<Instruction, Instruction, bool> customFollower, BetterExceptionHandler handler)
            {
                _customFollower = customFollower;
                _handler = handler;
            }

            /// <summary>
            /// Until _done is set, an edge that stays inside the handler is decided by the wrapped
            /// follower, and the first edge that leaves the range is decided here.
            /// </summary>
            public bool ShouldFollow(Instruction instruction, Instruction next)
            {
                if (!_done)
                {
                    // make sure we continue to the end of the whole statement. this does make us consider the exception handling
                    // to be a branch

                    if (instruction.IsLeave() && _handler.Range.Contains(instruction) && !_handler.Range.Contains(next))
                    {
                        // A leave from inside the handler to an instruction outside it is taken,
                        // so the walk continues after the handler.
                        _done = true;
                        return true;
                    }

                    // Any other exit from the range, such as falling off the handler's end, is
                    // refused, which stops this walk.
                    if (!_handler.Range.Contains(next))
                    {
                        _done = true;
                        return false;
                    }
                }

                // Reached for edges inside the range before _done, and for every edge after it.
                return _customFollower(instruction, next);
            }
        }

        /// <summary>
        /// Groups instructions into runs of neighbouring instructions, where a neighbour is one
        /// whose Previous is the last instruction of the run. The array is expected in body order.
        /// For a, b, d, with b right after a and d not right after b, the result is (a, b) and (d,
        /// d).
        /// </summary>
        public static ReadOnlyCollection<InstructionRange> ToRanges(this Instruction[] instructions)
        {
            if (instructions.Length == 0)
                return new InstructionRange[0].AsReadOnly<InstructionRange>();

            if (instructions.Length == 1)
                return new InstructionRange[] {new InstructionRange(instructions[0])}.AsReadOnly<InstructionRange>();

            var list = new List<InstructionRange>();

            Instruction start = instructions[0];
            Instruction last = start;
            // The last element is left out of this loop so that the code after it can close the
            // final run.
            for (int i = 1; i < instructions.Length - 1; i++)
            {
                if (instructions[i].Previous == last)
                {
                    last = instructions[i];
                    continue;
                }

                list.Add(new InstructionRange(start, last));
                // A gap closes the current run and starts a new one at this instruction.
                start = last = instructions[i];
            }

            Instruction end = instructions[instructions.Length - 1];
            // If the last element follows the open run it extends that run; otherwise the run is
            // closed and the last element forms its own range.
            if (end.Previous == last)
            {
                list.Add(new InstructionRange(start, end));
            }
            else
            {
                list.Add(new InstructionRange(start, last));
                list.Add(new InstructionRange(end, end));
            }

            return list.AsReadOnly();
        }
    }
}
