/*
 * Applies modification actions to method bodies built from text, then checks the result of each
 * edit. The actions are replacing, reducing or removing instructions, removing a local, and making
 * a field public. The Il helper creates a fresh module holding one type and one method, turns
 * opcode lines into Cecil instructions, and adds exception handlers by instruction index. It runs
 * the method by writing and loading the module, which also shows that the edited body loads and
 * executes. Each test captures an action's stats before applying it. It then checks the recorded
 * text, where branches and handler bounds now point, and the value the method returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using AlreTro.Modification;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Tests.Modification
{
    /// <summary>
    /// Builds bodies from lines such as "ldc.i4.s -1", "brtrue.s @4" (an index), "switch @1,@2",
    /// "stloc.s V3", "ldarg p", "ldfld f", and runs them from the written module.
    /// </summary>
    static class Il
    {
        /// <summary>
        /// Keys are IL names such as "ldc.i4.s" or "brtrue.s", gathered from every public static
        /// field of OpCodes. An unknown first word in a line throws when Fill looks it up.
        /// </summary>
        static readonly Dictionary<string, OpCode> Codes = typeof(OpCodes).GetFields()
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Name);

        /// <summary>
        /// T.C::M(int32 p) returning int32, with int32 locals V0.. and int32 fields f and g.
        /// </summary>
        public static MethodDefinition NewMethod(bool isStatic = true, int locals = 4)
        {
            // A new Guid in the name makes every module that Run writes and loads carry a distinct
            // name.
            var module = ModuleDefinition.CreateModule("M" + Guid.NewGuid().ToString("N"), ModuleKind.Dll);
            var int32 = module.TypeSystem.Int32;
            var type = new TypeDefinition("T", "C", TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object);
            module.Types.Add(type);
            type.Fields.Add(new FieldDefinition("f", FieldAttributes.Private, int32));
            type.Fields.Add(new FieldDefinition("g", FieldAttributes.Private, int32));
            // M is static by default. Run invokes it with no instance, so only static methods can
            // be run, and ldarg.0 then reads p.
            var method = new MethodDefinition("M", MethodAttributes.Public | (isStatic ? MethodAttributes.Static : 0), int32);
            method.Parameters.Add(new ParameterDefinition("p", ParameterAttributes.None, int32));
            for (var i = 0; i < locals; i++)
                method.Body.Variables.Add(new VariableDefinition(int32));
            // The locals start at zero when the body runs.
            method.Body.InitLocals = true;
            type.Methods.Add(method);
            return method;
        }

        public static Instruction[] Emit(MethodDefinition method, params string[] lines)
        {
            var ins = lines.Select(_ => Instruction.Create(OpCodes.Nop)).ToArray();
            for (var i = 0; i < lines.Length; i++)
                Fill(ins[i], lines[i], method, ins);
            foreach (var i in ins)
                method.Body.Instructions.Add(i);
            return ins;
        }

        /// <summary>
        /// Passes an empty instruction list, so a line whose operand is a branch target throws
        /// here.
        /// </summary>
        public static Instruction Make(MethodDefinition method, string line)
        {
            var ins = Instruction.Create(OpCodes.Nop);
            Fill(ins, line, method, new Instruction[0]);
            return ins;
        }

        static void Fill(Instruction ins, string line, MethodDefinition method, Instruction[] all)
        {
            // Only the first space splits the line, so the operand text stays whole, as in "switch
            // @1,@2" or "ldc.i4.s -1".
            var parts = line.Split(' ', 2);
            ins.OpCode = Codes[parts[0]];
            if (parts.Length == 1)
                return;
            var text = parts[1];
            switch (ins.OpCode.OperandType)
            {
                case OperandType.ShortInlineI: ins.Operand = sbyte.Parse(text); break;
                case OperandType.InlineI: ins.Operand = int.Parse(text); break;
                case OperandType.InlineI8: ins.Operand = long.Parse(text); break;
                case OperandType.InlineString: ins.Operand = text; break;
                case OperandType.ShortInlineVar:
                // A local operand is written as V followed by its index: V3 drops the V and takes
                // Variables[3].
                case OperandType.InlineVar: ins.Operand = method.Body.Variables[int.Parse(text.Substring(1))]; break;
                case OperandType.ShortInlineArg:
                case OperandType.InlineArg: ins.Operand = method.Parameters.Single(p => p.Name == text); break;
                case OperandType.InlineField: ins.Operand = method.DeclaringType.Fields.Single(f => f.Name == text); break;
                // Any call operand becomes M itself, so a call line makes the method recursive.
                case OperandType.InlineMethod: ins.Operand = method; break;
                case OperandType.InlineSwitch: ins.Operand = text.Split(',').Select(t => all[int.Parse(t.Substring(1))]).ToArray(); break;
                // Every other operand type is read as a branch target "@n" and indexes into the
                // emitted instructions.
                default: ins.Operand = all[int.Parse(text.Substring(1))]; break;
            }
        }

        /// <summary>
        /// A handler over instruction indices; an end equal to the instruction count is the body's end.
        /// </summary>
        public static ExceptionHandler AddHandler(MethodDefinition method, Instruction[] ins, ExceptionHandlerType type, int tryStart, int tryEnd, int handlerStart, int handlerEnd)
        {
            // Any index at or past ins.Length maps to null, which Cecil treats as the end of the
            // body.
            Func<int, Instruction> at = i => i < ins.Length ? ins[i] : null;
            // Catch handlers use System.Object as the catch type, so any exception is caught,
            // including the divide by zero in the range test.
            var handler = new ExceptionHandler(type)
            {
                TryStart = at(tryStart), TryEnd = at(tryEnd), HandlerStart = at(handlerStart), HandlerEnd = at(handlerEnd),
                CatchType = type == ExceptionHandlerType.Catch ? method.Module.TypeSystem.Object : null,
            };
            method.Body.ExceptionHandlers.Add(handler);
            return handler;
        }

        // Loading and calling M shows the written body is valid.
        public static object Run(MethodDefinition method, int argument)
        {
            using (var stream = new MemoryStream())
            {
                // Writing to memory and loading the bytes with reflection makes the runtime take
                // the edited body, so a body it rejects shows up as an exception here.
                method.Module.Write(stream);
                var type = System.Reflection.Assembly.Load(stream.ToArray()).GetType("T.C");
                // The argument is boxed into the single int32 parameter p, and the result comes
                // back as a boxed Int32.
                return type.GetMethod("M").Invoke(null, new object[] { argument });
            }
        }

        public static string[] Texts(IEnumerable<StatsInstruction> stats)
        {
            return stats.Select(s => s.Text).ToArray();
        }

        public static ReplacementInstruction R(OpCode opCode, object operand = null)
        {
            return new ReplacementInstruction(opCode, operand);
        }
    }

    public class ModificationActionTests
    {
        /// <summary>
        /// The stats are taken before Apply changes the body and returned afterwards, so one call
        /// gives a test both the record and the edited method.
        /// </summary>
        static AppliedAction CaptureAndApply(IModificationAction action, MethodDefinition method)
        {
            var stats = (AppliedAction)action.CaptureAction();
            action.Apply(method);
            return stats;
        }

        [Fact]
        public void ReplaceMovesABranchTargetToTheFirstReplacement()
        {
            var m = Il.NewMethod();
            // When p is nonzero, index 1 branches to index 4, which loads 2 and returns; otherwise
            // the method returns 1.
            var ins = Il.Emit(m, "ldarg.0", "brtrue.s @4", "ldc.i4.1", "ret", "ldc.i4.2", "ret");

            // The single ldc.i4.2 becomes 40 + 2, so the branch that targeted it must now land on
            // the first replacement.
            var stats = CaptureAndApply(Replace.Create(ins[4], new[] { Il.R(OpCodes.Ldc_I4, 40), Il.R(OpCodes.Ldc_I4_2), Il.R(OpCodes.Add) }), m);

            Assert.Equal(new[] { "ldc.i4.2" }, Il.Texts(stats.Removals));
            Assert.Equal(new[] { "ldc.i4 40", "ldc.i4.2", "add" }, Il.Texts(stats.Adds));
            Assert.Same(m.Body.Instructions[4], ins[1].Operand);
            // The stats keep "ldc.i4 40" as given, but the body holds ldc.i4.s, because 40 fits in
            // a signed byte.
            Assert.Equal(Code.Ldc_I4_S, m.Body.Instructions[4].OpCode.Code);
            // With p = 1 the branch is taken and 40 + 2 = 42; with p = 0 the method falls through
            // and returns 1.
            Assert.Equal(42, Il.Run(m, 1));
            Assert.Equal(1, Il.Run(m, 0));
        }

        [Fact]
        public void ReplacingARangeMovesHandlerBoundsOnReplacedInstructions()
        {
            var m = Il.NewMethod();
            // The try block, indices 0 to 4, stores p / 0 into V0. The catch, indices 5 to 8,
            // drops the exception and stores -1. Both leave to index 9, which returns V0.
            var ins = Il.Emit(m, "ldarg.0", "ldc.i4.0", "div", "stloc.0", "leave.s @9",
                "pop", "ldc.i4.m1", "stloc.0", "leave.s @9",
                "ldloc.0", "ret");
            // The try covers [0,5) and the handler covers [5,9), so TryEnd and HandlerStart are
            // the same instruction, ins[5].
            var handler = Il.AddHandler(m, ins, ExceptionHandlerType.Catch, 0, 5, 5, 9);

            // The try now computes 100 / p. The first of the three replaced instructions is the
            // handler's TryStart.
            var tryStats = CaptureAndApply(Replace.Create(new InstructionRange(ins[0], ins[2]),
                new[] { Il.R(OpCodes.Ldc_I4_S, (sbyte)100), Il.R(OpCodes.Ldarg_0), Il.R(OpCodes.Div) }), m);
            // The catch now stores -2. ins[5] was both TryEnd and HandlerStart, so both bounds
            // have to move to the new pop.
            var catchStats = CaptureAndApply(Replace.Create(new InstructionRange(ins[5], ins[6]),
                new[] { Il.R(OpCodes.Pop), Il.R(OpCodes.Ldc_I4_S, (sbyte)-2) }), m);

            Assert.Equal(new[] { "ldarg.0", "ldc.i4.0", "div" }, Il.Texts(tryStats.Removals));
            Assert.Equal(new[] { "ldc.i4.s 100", "ldarg.0", "div" }, Il.Texts(tryStats.Adds));
            Assert.Equal(new[] { "pop", "ldc.i4.m1" }, Il.Texts(catchStats.Removals));
            // Three instructions replaced by three keeps the indices, and both replaced starts
            // move to their first replacements. The untouched ins[9] still ends the handler.
            Assert.Same(m.Body.Instructions[0], handler.TryStart);
            Assert.Same(m.Body.Instructions[5], handler.HandlerStart);
            Assert.Same(handler.HandlerStart, handler.TryEnd);
            Assert.Same(ins[9], handler.HandlerEnd);
            // p = 5 gives 100 / 5 = 20; p = 0 divides by zero, and the catch returns -2.
            Assert.Equal(20, Il.Run(m, 5));
            Assert.Equal(-2, Il.Run(m, 0));
        }

        [Fact]
        public void ReduceRangeTakesANewInstructionOrKeepsOneOfTheRange()
        {
            var m = Il.NewMethod();
            var ins = Il.Emit(m, "ldc.i4.1", "ldc.i4.2", "add", "ret");
            // 1 + 2 collapses into one new ldc.i4.3. All three old instructions count as removed,
            // and no handler is involved.
            var stats = CaptureAndApply(ReduceRange.Create(new InstructionRange(ins[0], ins[2]), OpCodes.Ldc_I4_3), m);
            Assert.Equal(new[] { "ldc.i4.1", "ldc.i4.2", "add" }, Il.Texts(stats.Removals));
            Assert.Equal(new[] { "ldc.i4.3" }, Il.Texts(stats.Adds));
            Assert.Empty(stats.ExceptionHandlerRemovals);
            Assert.Equal(3, Il.Run(m, 0));

            // The branch pointed at the removed nop before the kept instruction.
            var m2 = Il.NewMethod();
            // Index 1 branches to the nop at index 4, which comes just before ldc.i4.7.
            var j = Il.Emit(m2, "ldarg.0", "brtrue.s @4", "ldc.i4.1", "ret", "nop", "ldc.i4.7", "nop", "ret");
            // Passing j[5] keeps that same instruction object, which is reported as both removed
            // and added. Only the two nops leave the body, and the branch to j[4] moves to j[5].
            var stats2 = CaptureAndApply(ReduceRange.Create(new InstructionRange(j[4], j[6]), j[5]), m2);
            Assert.Equal(new[] { "nop", "ldc.i4.7", "nop" }, Il.Texts(stats2.Removals));
            Assert.Equal(new[] { "ldc.i4.7" }, Il.Texts(stats2.Adds));
            Assert.Equal(new[] { j[0], j[1], j[2], j[3], j[5], j[7] }, m2.Body.Instructions);
            Assert.Same(j[5], j[1].Operand);
            // p = 1 branches to the kept ldc.i4.7 and returns 7.
            Assert.Equal(7, Il.Run(m2, 1));
        }

        [Fact]
        public void RemoveAndRemoveRangeSendBranchesIntoThemToTheNewTarget()
        {
            var m = Il.NewMethod();
            // Index 1 branches to index 5, which lies inside the range removed first.
            var ins = Il.Emit(m, "ldarg.0", "brtrue.s @5", "ldc.i4.1", "ret",
                "ldc.i4.2", "ldc.i4.3", "pop", "nop", "ldc.i4.s 9", "ret");

            // Removes indices 4 to 6 and redirects the branch to ins[7], the nop passed as the new
            // target.
            var rangeStats = CaptureAndApply(RemoveRange.Create(new InstructionRange(ins[4], ins[6]), ins[7]), m);
            Assert.Same(ins[7], ins[1].Operand);
            // Then removes the nop itself with ins[8] as the new target, so the branch that was
            // already moved once moves again.
            var stats = CaptureAndApply(Remove.Create(ins[7], ins[8]), m);

            Assert.Equal(new[] { "ldc.i4.2", "ldc.i4.3", "pop" }, Il.Texts(rangeStats.Removals));
            Assert.Empty(rangeStats.Adds);
            Assert.Equal(new[] { "nop" }, Il.Texts(stats.Removals));
            Assert.Empty(stats.Adds);
            Assert.Equal(new[] { ins[0], ins[1], ins[2], ins[3], ins[8], ins[9] }, m.Body.Instructions);
            Assert.Same(ins[8], ins[1].Operand);
            // p = 1 now jumps straight to "ldc.i4.s 9"; p = 0 still returns 1.
            Assert.Equal(9, Il.Run(m, 1));
            Assert.Equal(1, Il.Run(m, 0));
        }

        [Fact]
        public void ReplaceBodyRecordsAndDropsTheHandlers()
        {
            var m = Il.NewMethod();
            // A try holding nop and a leave.s to index 4, a finally holding nop and endfinally,
            // then return 0.
            var ins = Il.Emit(m, "nop", "leave.s @4", "nop", "endfinally", "ldc.i4.0", "ret");
            Il.AddHandler(m, ins, ExceptionHandlerType.Finally, 0, 2, 2, 4);

            var stats = CaptureAndApply(ReplaceBody.Create(m.Body, new[] { Il.R(OpCodes.Ldc_I4, 12), Il.R(OpCodes.Ret) }), m);

            // The leave target prints as IL_0000 because this body has never been written, so
            // every instruction's offset is still 0. The handler text shows the same.
            Assert.Equal(new[] { "nop", "leave.s IL_0000", "nop", "endfinally", "ldc.i4.0", "ret" }, Il.Texts(stats.Removals));
            Assert.Equal(new[] { "ldc.i4 12", "ret" }, Il.Texts(stats.Adds));
            Assert.Equal(new[] { "Finally IL_0000" }, stats.ExceptionHandlerRemovals.Select(h => h.Text));
            // The handlers pointed into the old body, so they are dropped with it, and the new
            // body just returns 12.
            Assert.Empty(m.Body.ExceptionHandlers);
            Assert.Equal(12, Il.Run(m, 0));
        }

        [Fact]
        public void RemoveLocalKeepsShortFormsOnTheirVariables()
        {
            var m = Il.NewMethod(locals: 5);
            // Five locals, V0 to V4: p is stored into V4 with the short form, 5 into V1, and then
            // V1 + V4 is returned.
            var ins = Il.Emit(m, "ldarg.0", "stloc.s V4", "ldc.i4.5", "stloc.1", "ldloc.1", "ldloc.s V4", "add", "ret");

            // V0 is removed even though no instruction uses it, so every later local shifts down
            // by one index.
            var action = RemoveLocal.Create(m.Body.Variables[0]);
            var stats = (RemoveLocalAppliedAction)action.CaptureAction();
            action.Apply(m);

            Assert.Equal("V_0 System.Int32", stats.Variable);
            Assert.Equal(4, m.Body.Variables.Count);
            // V4 becomes index 3 and V1 becomes index 0. So "stloc.s V4" turns into stloc.3 and
            // ldloc.1 turns into ldloc.0, because the short opcode forms are chosen again for the
            // new indices.
            Assert.Equal(new[] { Code.Stloc_3, Code.Stloc_0, Code.Ldloc_0, Code.Ldloc_3 },
                new[] { ins[1], ins[3], ins[4], ins[5] }.Select(i => i.OpCode.Code));
            // 10 + 5 = 15, unchanged by the renumbering.
            Assert.Equal(15, Il.Run(m, 10));
        }

        [Fact]
        public void MakePublicChangesTheField()
        {
            var m = Il.NewMethod();
            var field = m.DeclaringType.Fields[0];
            // Targets field f, which NewMethod declares private; Apply still takes the method as
            // its argument.
            var action = MakePublic.Create(field);
            var stats = (MakePublicAppliedAction)action.CaptureAction();
            action.Apply(m);

            // The stats record the field in Cecil's full-name form: type, declaring type and name.
            Assert.Equal("System.Int32 T.C::f", stats.Field);
            Assert.True(field.IsPublic);
        }

        [Fact]
        public void ShortBranchesAreWidenedAndNarrowedAsOffsetsChange()
        {
            var m = Il.NewMethod();
            // Index 1 branches forward to index 5. The nop at index 2 is the instruction that gets
            // replaced.
            var ins = Il.Emit(m, "ldarg.0", "brtrue.s @5", "nop", "ldc.i4.1", "ret", "ldc.i4.2", "ret");

            // The inserted brfalse.s jumps over the 200 nops that come with it.
            var sequence = new[] { Il.R(OpCodes.Ldarg_0), Il.R(OpCodes.Brfalse_S, ins[3]) }
                .Concat(Enumerable.Repeat(Il.R(OpCodes.Nop), 200)).ToArray();
            // One nop becomes 202 instructions, which puts about 200 bytes between brtrue.s and
            // its target. That is past the signed-byte range of -128 to 127, and the inserted
            // brfalse.s faces the same gap.
            Replace.Create(ins[2], sequence).Apply(m);
            // Index 2 holds the inserted ldarg.0, so index 3 holds the inserted branch.
            var inserted = m.Body.Instructions[3];
            Assert.Equal(new[] { Code.Brtrue, Code.Brfalse }, new[] { ins[1].OpCode.Code, inserted.OpCode.Code });
            // p = 1 takes brtrue and returns 2. p = 0 falls through, brfalse sees 0 and jumps over
            // the nops to return 1.
            Assert.Equal(2, Il.Run(m, 1));
            Assert.Equal(1, Il.Run(m, 0));

            // Removes the 200 nops between the inserted branch and ins[3]. No branch targets them,
            // so no new target is given.
            RemoveRange.Create(new InstructionRange(inserted.Next, ins[3].Previous), null).Apply(m);
            // With the gap gone, both offsets fit in a signed byte again, so both branches are
            // back in short form.
            Assert.Equal(new[] { Code.Brtrue_S, Code.Brfalse_S }, new[] { ins[1].OpCode.Code, inserted.OpCode.Code });
            Assert.Equal(1, Il.Run(m, 0));
        }
    }
}
