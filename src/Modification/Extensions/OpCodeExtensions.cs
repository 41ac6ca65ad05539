/*
 * Sorts Mono.Cecil opcodes into groups that body-analysis code tests instructions against, and
 * turns a StackBehaviour into a slot count. Most groups match the Code value against fixed cases,
 * folding the numbered and short forms together with the operand forms. The element and indirect
 * groups match the opcode's name by prefix instead, so they take every typed variant without
 * listing it.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    /// <summary>
    /// Opcode groups. Address loads (ldloca, ldarga, ldflda, ldsflda, ldelema) belong to
    /// IsLoadAddress only, not to the local, argument, field or element groups.
    /// </summary>
    public static class OpCodeExtensions
    {
        public static bool IsLoadField(this OpCode opCode)
        {
            return opCode.IsLoadFieldInstance() || opCode.IsLoadFieldStatic();
        }

        public static bool IsLoadFieldInstance(this OpCode opCode)
        {
            return opCode.Code == Code.Ldfld;
        }

        public static bool IsLoadFieldStatic(this OpCode opCode)
        {
            return opCode.Code == Code.Ldsfld;
        }

        public static bool IsStoreField(this OpCode opCode)
        {
            // Instance and static stores are tested together here, unlike loads, which also have
            // separate instance and static tests.
            return opCode.Code == Code.Stfld || opCode.Code == Code.Stsfld;
        }

        /// <summary>
        /// Numeric constants, strings and null.
        /// </summary>
        public static bool IsLoadConstant(this OpCode opCode)
        {
            // Built from the narrower predicates, so a form added to IsLdcInt32 or the others
            // joins this group too; ldnull is the only opcode tested directly.
            return opCode.IsLdcInt32() || opCode.IsLdcInt64() || opCode.IsLdcFloat32() || opCode.IsLdcFloat64() ||
                opCode.IsLdStr() || opCode.Code == Code.Ldnull;
        }

        public static bool IsLoadLocal(this OpCode opCode)
        {
            // ldloc.0 to ldloc.3 carry the index in the opcode and have no operand, while the
            // other forms fall through to IsLoadLocalSpecified. A caller needing the local must
            // therefore read it from one place or the other.
            switch (opCode.Code)
            {
                case Code.Ldloc_0:
                case Code.Ldloc_1:
                case Code.Ldloc_2:
                case Code.Ldloc_3:
                    return true;
            }
            return opCode.Code.IsLoadLocalSpecified();
        }

        public static bool IsStoreLocal(this OpCode opCode)
        {
            switch (opCode.Code)
            {
                case Code.Stloc_0:
                case Code.Stloc_1:
                case Code.Stloc_2:
                case Code.Stloc_3:
                    return true;
            }
            return opCode.Code.IsStoreLocalSpecified();
        }

        public static bool IsLoadArg(this OpCode opCode)
        {
            // In an instance method argument 0 is this, so ldarg.0 there loads the receiver, not
            // the first declared parameter; the group treats both alike.
            switch (opCode.Code)
            {
                case Code.Ldarg_0:
                case Code.Ldarg_1:
                case Code.Ldarg_2:
                case Code.Ldarg_3:
                    return true;
            }
            return opCode.Code.IsLoadArgSpecified();
        }

        public static bool IsStoreArg(this OpCode opCode)
        {
            // starg has no numbered forms, so only the operand forms exist to test.
            return opCode.Code.IsStoreArg();
        }

        /// <summary>
        /// The forms that carry their variable as operand rather than in the opcode.
        /// </summary>
        public static bool IsLoadLocalSpecified(this Code code)
        {
            return code == Code.Ldloc || code == Code.Ldloc_S;
        }

        public static bool IsStoreLocalSpecified(this Code code)
        {
            return code == Code.Stloc || code == Code.Stloc_S;
        }

        public static bool IsLoadArgSpecified(this Code code)
        {
            return code == Code.Ldarg || code == Code.Ldarg_S;
        }

        public static bool IsStoreArg(this Code code)
        {
            return code == Code.Starg || code == Code.Starg_S;
        }

        public static bool IsStoreElement(this OpCode opCode)
        {
            // The dot in the prefix matters: it takes stelem.i4, stelem.ref and the other typed
            // forms by name alone.
            return opCode.Name.StartsWith("stelem.");
        }

        public static bool IsLoadElement(this OpCode opCode)
        {
            // ldelema fails this test because its name has no dot after ldelem.
            return opCode.Name.StartsWith("ldelem.");
        }

        public static bool IsLoadAddress(this OpCode opCode)
        {
            switch (opCode.Code)
            {
                case Code.Ldloca:
                case Code.Ldloca_S:
                case Code.Ldarga:
                case Code.Ldarga_S:
                case Code.Ldflda:
                case Code.Ldsflda:
                case Code.Ldelema:
                    return true;
            }
            return false;
        }

        public static bool IsLoadIndirect(this OpCode opCode)
        {
            // ldobj, which also reads through an address, has another name and is not in this
            // group.
            return opCode.Name.StartsWith("ldind.");
        }

        public static bool IsLdcInt32(this OpCode opCode)
        {
            // ldc.i4.m1 and ldc.i4.0 to ldc.i4.8 hold the value in the opcode, while ldc.i4.s and
            // ldc.i4 hold it as operand, so code reading the constant must handle both kinds.
            switch (opCode.Code)
            {
                case Code.Ldc_I4_M1:
                case Code.Ldc_I4_0:
                case Code.Ldc_I4_1:
                case Code.Ldc_I4_2:
                case Code.Ldc_I4_3:
                case Code.Ldc_I4_4:
                case Code.Ldc_I4_5:
                case Code.Ldc_I4_6:
                case Code.Ldc_I4_7:
                case Code.Ldc_I4_8:
                case Code.Ldc_I4_S:
                case Code.Ldc_I4:
                    return true;
            }
            return false;
        }

        public static bool IsLdcInt64(this OpCode opCode)
        {
            return opCode.Code == Code.Ldc_I8;
        }

        public static bool IsLdcFloat32(this OpCode opCode)
        {
            return opCode.Code == Code.Ldc_R4;
        }

        public static bool IsLdcFloat64(this OpCode opCode)
        {
            return opCode.Code == Code.Ldc_R8;
        }

        public static bool IsLdStr(this OpCode opCode)
        {
            return opCode.Code == Code.Ldstr;
        }

        public static bool IsCompare(this OpCode opCode)
        {
            // Only the compare opcodes that push a 0 or 1 result; conditional branches such as beq
            // and blt compare too but are not included.
            switch (opCode.Code)
            {
                case Code.Ceq:
                case Code.Cgt:
                case Code.Cgt_Un:
                case Code.Clt:
                case Code.Clt_Un:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// How many stack slots a pop or push behaviour takes; -1 when the count is variable (calls,
        /// ret, leave's PopAll).
        /// </summary>
        public static int StackCount(this StackBehaviour behaviour)
        {
            // Worked cases: add pops Pop1_pop1 (2) and pushes Push1 (1); stelem.i4 pops
            // Popref_popi_popi (3: array, index, value) and pushes Push0 (0). A caller summing
            // counts must test for -1 first, or a variable behaviour silently subtracts one slot.
            switch (behaviour)
            {
                case StackBehaviour.Pop0:
                case StackBehaviour.Push0:
                    return 0;
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                case StackBehaviour.Push1:
                case StackBehaviour.Pushi:
                case StackBehaviour.Pushi8:
                case StackBehaviour.Pushr4:
                case StackBehaviour.Pushr8:
                case StackBehaviour.Pushref:
                    return 1;
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                // dup's push behaviour: it leaves the value on the stack twice.
                case StackBehaviour.Push1_push1:
                    return 2;
                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                    return 3;
                default:
                    return -1;
            }
        }
    }
}
