using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using UnityEditor;
using AlreTro.Steps.ILPostProcessing;

namespace AlreTro
{
    /// <summary>
    /// The annotations plus what the engine's rules ask: stub actions, serialized types, and the
    /// derived types and implementors among the loaded types.
    /// </summary>
    public class UnityAnnotationStore : AnnotationStore
    {
        readonly Dictionary<MethodDefinition, StubAction> _stubActions = new Dictionary<MethodDefinition, StubAction>();

        public UnityAnnotationStore(LinkContext context) : base(context)
        {
        }

        public StubAction GetStubAction(MethodDefinition method)
        {
            return _stubActions.TryGetValue(method, out var action) ? action : StubAction.None;
        }

        public void SetStubAction(MethodDefinition method, StubAction action)
        {
            _stubActions[method] = action;
        }

        /// <summary>
        /// A type the engine serializes: it carries the serializable flag or is a UnityEngine.Object.
        /// </summary>
        public bool IsSerialized(TypeDefinition type)
        {
            return type.IsSerializable || MonoBehaviorUtilities.IsUnityObject((UnityLinkContext)Context, type);
        }

        /// <summary>
        /// The loaded types whose base type resolves to the type; null when none.
        /// </summary>
        public IEnumerable<TypeDefinition> GetDerived(TypeDefinition type)
        {
            var derived = GetLoadedTypes().Where(t => t.BaseType != null && t.BaseType.Resolve() == type).ToList();
            return derived.Count > 0 ? derived : null;
        }

        /// <summary>
        /// One entry for each loaded type that lists the interface; null when none.
        /// </summary>
        public IEnumerable<InterfaceImplementorInformation> GetImplementors(TypeDefinition iface)
        {
            var implementors = new List<InterfaceImplementorInformation>();
            foreach (var type in GetLoadedTypes())
            {
                var implementation = type.Interfaces.FirstOrDefault(i => i.InterfaceType.Resolve() == iface);
                if (implementation != null)
                    implementors.Add(new InterfaceImplementorInformation(type, implementation));
            }
            return implementors.Count > 0 ? implementors : null;
        }
    }
}
