/*
 * Adds marking rules that keep core-library pieces alive. With the debugger enabled, Initialize
 * keeps a fixed list of core types with all their members. CompilerGeneratedAttribute usages are
 * always kept, and the System.Array methods matched by name are kept with Array marked
 * instantiated. String's instantiation requirements are kept once a string literal load or
 * mscorlib's String.CreateString is reached. The _foundLdstr flag limits the literal-driven work
 * to once per instance.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Marking
{
    public class TinyProfileMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Set after the first method body containing ldstr; later bodies skip the instruction scan
        /// entirely.
        /// </summary>
        private bool _foundLdstr;

        public TinyProfileMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void Initialize()
        {
            if (Context.EnableDebugger)
            {
                // The core library is found as the module that defines System.Object, resolved
                // through the first assembly's type system, rather than looked up by name.
                var coreAssembly = Context.GetAssemblies()
                                          .First()
                                          .MainModule
                                          .TypeSystem
                                          .Object
                                          .Resolve()
                                          .Module;
                // Every type defined in that module is tested by namespace and name, and each
                // match is kept with all of its members. Generic interfaces match by metadata name
                // with arity suffix, for example IList`1.
                foreach (var type in coreAssembly.AllDefinedTypes())
                {
                    if ((type.Namespace == "System" &&
                         (type.Name == "SByte" ||
                          type.Name == "Byte" ||
                          type.Name == "Int16" ||
                          type.Name == "UInt16" ||
                          type.Name == "Int32" ||
                          type.Name == "UInt32" ||
                          type.Name == "Int64" ||
                          type.Name == "UInt64" ||
                          type.Name == "Array" ||
                          type.Name == "Enum" ||
                          type.Name == "Type" ||
                          type.Name == "Nullable" ||
                          type.Name == "RuntimeType" ||
                          type.Name == "UInt64")) ||
                        (type.Namespace == "System.Threading" &&
                         (type.Name == "InternalThread" ||
                          type.Name == "Thread" ||
                          type.Name == "ThreadStateException")) ||
                        (type.Namespace == "System.Diagnostics" && type.Name == "DebuggerHiddenAttribute") ||
                        (type.Namespace == "System.Reflection" && type.Name == "MonoAssembly") ||
                        (type.Namespace == "System.Collections.Generic" && type.Name == "IList`1") ||
                        (type.Namespace == "System.Collections.Generic" && type.Name == "ICollection`1") ||
                        (type.Namespace == "System.Collections.Generic" && type.Name == "IEnumerable`1") ||
                        (type.Namespace == "System.Collections.Generic" && type.Name == "IReadOnlyList`1") ||
                        (type.Namespace == "System.Collections.Generic" && type.Name == "IReadOnlyCollection`1")
                       )
                    {
                        MarkTypeAndAllMembers(type);
                    }
                }
            }
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider,
            out bool value)
        {
            var attrType = ca.AttributeType;
            // CompilerGeneratedAttribute is kept wherever it appears; every other attribute falls
            // back to the base decision.
            if (attrType.Namespace == "System.Runtime.CompilerServices" &&
                attrType.Name == "CompilerGeneratedAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // The Array handling runs before the base type processing.
            if (type.FullNameEquals("System", "Array"))
                KeepGraftedOnArrayMethods(type);

            base.DoAdditionalTypeProcessing(type);
        }

        /// <summary>
        /// Keeps Array methods whose names start with InternalArray__, plus GetGenericValueImpl and
        /// SetGenericValueImpl, matched by name alone. Array is then recorded as instantiated.
        /// </summary>
        void KeepGraftedOnArrayMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                if (method.Name.StartsWith("InternalArray__") ||
                    method.Name == "GetGenericValueImpl" ||
                    method.Name == "SetGenericValueImpl")
                {
                    MarkMethod(method);
                }
            }

            Annotations.MarkInstantiated(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            var declaringType = method.DeclaringType;

            // Only CreateString on the System.String class of the mscorlib assembly matches.
            // Reaching it marks String's instantiated-type requirements.
            if (declaringType.IsClass &&
                method.Name == "CreateString" &&
                declaringType.Module.Assembly.Name.Name == "mscorlib" &&
                declaringType.Name == "String" &&
                declaringType.Namespace == "System")
            {
                MarkRequirementsForInstantiatedTypes(declaringType);
            }
        }

        public override void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
            if (_foundLdstr)
                return;

            // The whole body is scanned for any ldstr opcode. The String type is resolved through
            // the method's own module type system, then marked with its instantiation
            // requirements.
            if (body.Instructions.Any(ins => ins.OpCode.Code == Code.Ldstr))
            {
                var stringType = body.Method.Module.TypeSystem.String.Resolve();
                MarkType(stringType);
                MarkRequirementsForInstantiatedTypes(stringType);
                _foundLdstr = true;
            }
        }
    }
}
