/*
 * Checks the analysis helpers used when rewriting method bodies: folding of conditional branches
 * on constants, reachability through leaves and finally handlers, try-block queries, grouping of
 * instructions into ranges, and readers for variable indices and numeric operands. Each test
 * builds a small method from instruction strings, where @ and an index name the jump target in the
 * emitted array. Handler bounds are given as try start, try end, handler start and handler end
 * indices with exclusive ends. Results are compared by instruction index, so the expectations read
 * as positions in the listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;

namespace AlreTro.Tests.Modification
{
    public class ModificationAnalysisTests
    {
        /// <summary>
        /// Turns the evaluator's verdict on one branch into a word the theories can list: "unknown"
        /// when no path is known, otherwise "next" or "target" by comparing the chosen path with
        /// the fall-through path and with the first target path.
        /// </summary>
        static string Evaluate(MethodDefinition m, Instruction branch)
        {
            var paths = BranchingExtensions.CreateBranchInstruction(branch, m);
            var result = new BranchEvaluator(new BodyInspector(m.Body)).Evaluate(paths);
            if (!result.IsPathKnown)
                return "unknown";
            return result.DeterminedPath == paths.NextPath ? "next" : result.DeterminedPath == paths.TargetPaths[0] ? "target" : "other";
        }

        /// <summary>
        /// M returns 1 on the target path and 0 on the next one, so a known path is checked
        /// against the runtime too.
        /// </summary>
        [Theory]
        [InlineData("beq", "ldc.i4 3", "ldc.i4.3", "target")]
        [InlineData("bne.un.s", "ldc.i4 3", "ldc.i4.3", "next")]
        [InlineData("blt", "ldc.i4.s -1", "ldc.i4.1", "target")]
        [InlineData("ble", "ldc.i4.2", "ldc.i4.1", "next")]
        [InlineData("bgt", "ldc.i4.2", "ldc.i4.1", "target")]
        [InlineData("blt.un", "ldc.i4 -1", "ldc.i4.1", "next")]
        [InlineData("bge.un", "ldc.i4.s -1", "ldc.i4.1", "target")]
        [InlineData("bgt.un", "ldc.i4.m1", "ldc.i4.1", "unknown")]
        [InlineData("blt", "ldarg.0", "ldc.i4.1", "unknown")]
        [InlineData("beq", "ldc.i4.1", "ldc.i8 1", "unknown")]
        [InlineData("brtrue", "ldc.i4.0", null, "next")]
        [InlineData("brtrue.s", "ldc.i4.s 5", null, "target")]
        [InlineData("brfalse", "ldc.i4 0", null, "target")]
        [InlineData("brfalse.s", "ldc.i8 7", null, "next")]
        [InlineData("brtrue.s", "ldc.i8 0", null, "next")]
        [InlineData("brfalse", "ldnull", null, "unknown")]
        [InlineData("brtrue", "ldarg.0", null, "unknown")]
        public void BranchEvaluatorFoldsConstantConditions(string branch, string ld1, string ld2, string expected)
        {
            var m = Il.NewMethod();
            var lines = new[] { ld1, ld2 }.Where(l => l != null).ToList();
            // The target is the ldc.i4.1 after the fall-through pair. With two loads, they sit at
            // 0 and 1, the branch at 2, ldc.i4.0 and ret at 3 and 4, and ldc.i4.1 at 5 = 2 + 3.
            // With one load, as in the brtrue/brfalse rows where ld2 is null, everything shifts
            // down by one, so the branch is always at target - 3.
            var target = lines.Count + 3;
            lines.AddRange(new[] { branch + " @" + target, "ldc.i4.0", "ret", "ldc.i4.1", "ret" });
            var ins = Il.Emit(m, lines.ToArray());

            Assert.Equal(expected, Evaluate(m, ins[target - 3]));
            // Only folded rows are run. For bge.un, ldc.i4.s -1 read unsigned is 4294967295, which
            // is above 1, so the target is taken.
            if (expected != "unknown")
                Assert.Equal(expected == "target" ? 1 : 0, Il.Run(m, 0));
        }

        [Fact]
        public void BranchEvaluatorWalksBackByStackCountsAndGivesUpWhereTheStackIsNotKnown()
        {
            var m = Il.NewMethod();
            // The cases sit at 0-4, 5-8, 9-11, 12-14 and 15-16, all aiming at 17. The method is
            // analysed and never run, so the br @6 loop is harmless.
            var ins = Il.Emit(m,
                "ldc.i4.2", "ldc.i4.s 9", "pop", "ldc.i4.3", "blt @17",      // 2 < 3 across a pop
                "ldc.i4.1", "ldc.i4.1", "beq @17", "br @6",                 // ld2 is a jump target
                "ldc.i4.1", "call M", "blt @17",                           // a call's counts are variable
                "br @14", "ldc.i4.0", "brtrue @17",                        // the branch is a jump target
                "ldc.i4.0", "switch @0,@17",                               // a switch
                "ldc.i4.0", "ret");

            // Walking back from the blt, the pop cancels the push of 9. That leaves 2 and 3 as the
            // compared values, and 2 < 3 takes the target.
            Assert.Equal("target", Evaluate(m, ins[4]));
            // Both loads are constants, but ins[6] is also entered from the br at 8, so the
            // verdict is unknown.
            Assert.Equal("unknown", Evaluate(m, ins[7]));
            Assert.Equal("unknown", Evaluate(m, ins[11]));
            // The br at 12 jumps past the ldc.i4.0 at 13, so the brtrue's operand is not fixed by
            // that load.
            Assert.Equal("unknown", Evaluate(m, ins[14]));
            Assert.Equal("unknown", Evaluate(m, ins[16]));
        }

        [Fact]
        public void FollowRunsTheFinallyALeaveCrossesAndStopsOnABackEdge()
        {
            // outer try [0..5] with inner try [0..1] and its catch [2..3]; finally [4..5]
            var m = Il.NewMethod();
            var ins = Il.Emit(m, "nop", "leave.s @6", "pop", "leave.s @6", "nop", "endfinally",
                "ldarg.0", "brtrue.s @6", "ldc.i4.0", "ret");
            Il.AddHandler(m, ins, ExceptionHandlerType.Catch, 0, 2, 2, 4);
            Il.AddHandler(m, ins, ExceptionHandlerType.Finally, 0, 4, 4, 6);
            var inspector = new BodyInspector(m.Body);

            // From the try start, the leave at 1 runs the finally at 4-5 before reaching 6. The
            // catch at 2-3 is not entered, and the back edge from 7 to 6 finds 6 already visited.
            Assert.Equal(new[] { 0, 1, 4, 5, 6, 7, 8, 9 }, Indices(ins, ins[0].Follow(inspector)));
            Assert.Equal(new[] { 2, 3, 4, 5, 6, 7, 8, 9 }, Indices(ins, ins[2].Follow(inspector)));
            // The predicate rejects every step into index 6, so the walk ends after the finally
            // and never enters the loop.
            Assert.Equal(new[] { 0, 1, 4, 5 }, Indices(ins, ins[0].Follow(inspector, (from, to) => to != ins[6])));
        }

        /// <summary>
        /// Lists the indices of the marked instructions in body order, so assertions do not depend
        /// on set ordering.
        /// </summary>
        static int[] Indices(Instruction[] ins, ISet<Instruction> marked)
        {
            return Enumerable.Range(0, ins.Length).Where(i => marked.Contains(ins[i])).ToArray();
        }

        [Fact]
        public void TryBlocksAnswerTheirQueries()
        {
            var m = Il.NewMethod();
            // Three blocks result. The two catches share the try at 0-1 and form one block, the
            // finally at 7-8 guards 0-6, and the try at 9 holds only a leave guarded by a finally
            // of just endfinally.
            var ins = Il.Emit(m,
                "nop", "leave.s @6",            // inner try, in the outer try
                "pop", "rethrow",               // rethrow-only catch
                "pop", "leave.s @6",            // second catch of the same try
                "leave.s @9",                   // end of the outer try
                "nop", "endfinally",            // empty outer finally
                "leave.s @11", "endfinally",    // a try holding only a leave
                "ret");
            var first = Il.AddHandler(m, ins, ExceptionHandlerType.Catch, 0, 2, 2, 4);
            Il.AddHandler(m, ins, ExceptionHandlerType.Catch, 0, 2, 4, 6);
            Il.AddHandler(m, ins, ExceptionHandlerType.Finally, 0, 7, 7, 9);
            Il.AddHandler(m, ins, ExceptionHandlerType.Finally, 9, 10, 10, 11);

            var blocks = new BodyInspector(m.Body).Scan.TryBlocks;
            Assert.Equal(3, blocks.Count);
            var (inner, outer, empty) = (blocks[0], blocks[1], blocks[2]);

            Assert.Equal((ins[0], ins[5]), (inner.EntireRange.Start, inner.EntireRange.End));
            Assert.True(inner.HasCatches && !inner.HasFinally && inner.TryEndsWithLeave);
            Assert.Equal(new[] { ins[2] }, inner.RethrownOnlyCatches.Select(h => h.Range.Start));
            // The rethrow at 3 is not a leave. The three leavable ranges are the try and each of
            // its catches.
            Assert.Equal(new[] { ins[1], ins[5] }, inner.Leaves());
            Assert.Equal(3, inner.LeavableRanges().Count());
            Assert.Same(inner.Handlers[1], inner.HandlerContaining(ins[5]));
            Assert.Null(inner.HandlerContaining(ins[0]));

            Assert.True(outer.HasFinally && outer.HasEmptyFinally && !outer.HasCatches && !outer.HasEmptyTry);
            Assert.Equal((ins[0], ins[8]), (outer.EntireRange.Start, outer.EntireRange.End));
            // Block containment is strict: no block contains itself.
            Assert.True(outer.Contains(inner) && !inner.Contains(outer) && !outer.Contains(outer));
            Assert.Equal(new[] { inner }, outer.InnerBlocks(blocks));
            Assert.Equal(new[] { outer }, inner.OuterBlocks(blocks));
            Assert.True(outer.Contains(ins[7]) && !outer.Contains(ins[9]));

            Assert.True(empty.HasEmptyTry && empty.HasEmptyFinally);
            Assert.Empty(empty.InnerOrOuterBlocks(blocks));
            Assert.Empty(blocks.HandlersImpactedByLeave(ins[1]));   // its target is still in the outer try
            // The leave at 6 exits the outer try for 9, so the outer finally starting at 7 must
            // run.
            Assert.Equal(new[] { ins[7] }, blocks.HandlersImpactedByLeave(ins[6]).Select(h => h.Range.Start));
            Assert.Equal(new[] { ins[10] }, blocks.HandlersImpactedByLeave(ins[9]).Select(h => h.Range.Start));
        }

        [Fact]
        public void HandlersImpactedByLeaveComeInnermostFirst()
        {
            var m = Il.NewMethod();
            // The finally added first guards 0-1 with its handler at 2. The one added second
            // guards only 0 with its handler at 1, which makes it the inner one.
            var ins = Il.Emit(m, "leave.s @3", "endfinally", "endfinally", "ret");
            Il.AddHandler(m, ins, ExceptionHandlerType.Finally, 0, 2, 2, 3);
            Il.AddHandler(m, ins, ExceptionHandlerType.Finally, 0, 1, 1, 2);
            var inspector = new BodyInspector(m.Body);

            // The inner finally at 1 is listed before the outer one at 2, although it was
            // registered second.
            Assert.Equal(new[] { ins[1], ins[2] }, inspector.Scan.TryBlocks.HandlersImpactedByLeave(ins[0]).Select(h => h.Range.Start));
            // Following the leave passes through both finally handlers to the ret, reaching every
            // instruction.
            Assert.Equal(ins.ToHashSet(), ins[0].Follow(inspector));
        }

        [Theory]
        [InlineData("", "")]
        [InlineData("2", "2-2")]
        [InlineData("0,1", "0-1")]
        [InlineData("0,2", "0-0,2-2")]
        [InlineData("0,1,3", "0-1,3-3")]
        [InlineData("0,2,3", "0-0,2-3")]
        [InlineData("0,2,4,5,6", "0-0,2-2,4-6")]
        public void ToRangesGroupsAdjacentInstructions(string indices, string expected)
        {
            var ins = Il.Emit(Il.NewMethod(), Enumerable.Repeat("nop", 7).ToArray());
            var picked = indices.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(i => ins[int.Parse(i)]).ToArray();

            // Ranges print as inclusive start-end indices. Picks 2,3 give 2-3, a lone 0 gives 0-0,
            // and the empty row, split with RemoveEmptyEntries, gives no ranges at all.
            var ranges = picked.ToRanges().Select(r => Array.IndexOf(ins, r.Start) + "-" + Array.IndexOf(ins, r.End));

            Assert.Equal(expected, string.Join(",", ranges));
        }

        [Theory]
        [InlineData("stloc.0", "ldloc.0", true)]
        [InlineData("ldloc.1", "stloc.s V1", true)]
        [InlineData("stloc.0", "ldloc.1", false)]
        [InlineData("stloc.0", "stloc.0", false)]
        [InlineData("starg.s p", "ldarg.1", true)]
        [InlineData("starg.s p", "ldarg.0", false)]
        [InlineData("stfld f", "ldfld f", true)]
        [InlineData("stfld f", "ldfld g", false)]
        [InlineData("nop", "ldloc.0", false)]
        [InlineData("ldnull", "stloc.0", false)]
        public void AreMatchingStoreAndLoad(string a, string b, bool expected)
        {
            // An instance method puts this at argument 0, so p is argument 1 and matches ldarg.1
            // only. A store and a load match in either order, while two stores or an instruction
            // touching no variable do not.
            var m = Il.NewMethod(isStatic: false);
            Assert.Equal(expected, Il.Make(m, a).AreMatchingStoreAndLoad(Il.Make(m, b)));
        }

        [Theory]
        [InlineData("ldloc.2", false, 2)]
        [InlineData("stloc.s V3", false, 3)]
        [InlineData("ldloca.s V1", false, 1)]
        [InlineData("ldarg.s p", false, 1)]
        [InlineData("ldarg.s p", true, 0)]
        [InlineData("ldarga p", false, 1)]
        [InlineData("nop", false, -1)]
        public void GetLoadOrStoreIndex(string line, bool isStatic, int expected)
        {
            // ldarg.s p gives 1 on an instance method and 0 on a static one, so the index counts
            // the implicit this. Address loads report the same index as plain loads, and a nop
            // throws ArgumentException.
            var m = Il.NewMethod(isStatic);
            var ins = Il.Make(m, line);
            if (expected < 0)
                Assert.Throws<ArgumentException>(() => ins.GetLoadOrStoreIndex(m.Body));
            else
                Assert.Equal(expected, ins.GetLoadOrStoreIndex(m.Body));
        }

        /// <summary>
        /// Expected values as text, "-" where the read fails.
        /// </summary>
        [Theory]
        [InlineData("ldc.i4.m1", "-1", "-", "-", "-")]
        [InlineData("ldc.i4.s -1", "-1", "4294967295", "-", "-")]
        [InlineData("ldc.i4 -2", "-2", "4294967294", "-", "-")]
        [InlineData("ldc.i8 5", "-", "-", "5", "5")]
        [InlineData("ldc.i8 -1", "-", "-", "-1", "18446744073709551615")]
        [InlineData("ldstr 5", "-", "-", "-", "-")]
        public void TryGetOperandAsNumbers(string line, string asInt, string asUInt, string asLong, string asULong)
        {
            // Values are the constant's bits read within its width: ldc.i4 -2 read unsigned is
            // 2^32 - 2 = 4294967294, and ldc.i8 -1 read unsigned is 2^64 - 1. The 32-bit readers
            // reject ldc.i8, the 64-bit readers reject 32-bit loads, and a string operand fails
            // every read.
            var ins = Il.Make(Il.NewMethod(), line);
            Assert.Equal(asInt, ins.TryGetOperandAsInt(out var i) ? i.ToString() : "-");
            Assert.Equal(asUInt, ins.TryGetOperandAsUInt(out var u) ? u.ToString() : "-");
            Assert.Equal(asLong, ins.TryGetOperandAsLong(out var l) ? l.ToString() : "-");
            Assert.Equal(asULong, ins.TryGetOperandAsULong(out var ul) ? ul.ToString() : "-");
        }
    }
}
