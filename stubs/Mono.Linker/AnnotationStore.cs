// Stand-in for the Mono.Linker library, written from this project's calls: what the linker records
// about the loaded assemblies (actions, marks, instantiated types) and which methods override or
// implement which, worked out from the loaded types.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;

namespace Mono.Linker
{
    public class OverrideInformation(MethodDefinition @base, MethodDefinition @override)
    {
        public MethodDefinition Base { get; } = @base;
        public MethodDefinition Override { get; } = @override;
    }

    public class AnnotationStore
    {
        readonly Dictionary<AssemblyDefinition, AssemblyAction> _actions = new();
        readonly HashSet<object> _marked = new(ReferenceEqualityComparer.Instance);
        readonly List<object> _markOrder = new();
        readonly HashSet<TypeDefinition> _instantiated = new();
        readonly HashSet<MethodDefinition> _parsedBodies = new();
        int _version, _cacheVersion = -1, _changes;
        bool _skipIndexed;
        List<TypeDefinition> _loadedTypes;
        Dictionary<MethodDefinition, List<OverrideInformation>> _overrides;
        Dictionary<MethodDefinition, List<MethodDefinition>> _bases;

        public AnnotationStore(LinkContext context)
        {
            Context = context;
        }

        protected LinkContext Context { get; }

        // An assembly the context never registered counts as Skip.
        public AssemblyAction GetAction(AssemblyDefinition assembly) =>
            assembly != null && _actions.TryGetValue(assembly, out var action) ? action : AssemblyAction.Skip;

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            _actions[assembly] = action;
            _version++;
        }

        // Any metadata item; a type also marks its module and assembly.
        public void Mark(object item)
        {
            if (item == null || !_marked.Add(item))
                return;
            _markOrder.Add(item);
            _changes++;
            if (item is TypeDefinition type && type.Module != null)
            {
                Mark(type.Module);
                Mark(type.Module.Assembly);
            }
        }

        public bool IsMarked(object item) => item != null && _marked.Contains(item);

        public void MarkInstantiated(TypeDefinition type)
        {
            if (type != null && _instantiated.Add(type))
                _changes++;
        }

        public bool IsInstantiated(TypeDefinition type) => type != null && _instantiated.Contains(type);

        // The methods of loaded types that override or implement the method (null when none):
        // `.override` entries; virtual, not newslot methods of derived types with the same name
        // and signature (up to a newslot one); implementors' public virtual methods with the
        // interface method's name and signature (their own or inherited).
        public IEnumerable<OverrideInformation> GetOverrides(MethodDefinition method)
        {
            BuildIndex();
            if (method == null)
                return null;
            if (!_skipIndexed && GetAction(method.DeclaringType?.Module?.Assembly) == AssemblyAction.Skip)
            {
                // Overrides of a Skip assembly's method may sit in Skip assemblies too: their
                // types are indexed the first time such a method is asked about.
                _skipIndexed = true;
                foreach (var assembly in Context.GetAssemblies().Where(a => GetAction(a) == AssemblyAction.Skip))
                    foreach (var module in assembly.Modules)
                        foreach (var type in module.GetAllTypes())
                            IndexType(type);
            }
            return _overrides.TryGetValue(method, out var list) ? list.Where(o => o.Override.DeclaringType != null).ToList() : null;
        }

        // The types (nested included) of the loaded assemblies whose action is not Skip.
        protected IEnumerable<TypeDefinition> GetLoadedTypes()
        {
            BuildIndex();
            return _loadedTypes;
        }

        // What the steps of this library share. Changes counts every new mark or instantiation,
        // so a step can tell whether anything changed; the marks are kept in order.
        internal int Changes => _changes;
        internal int MarkCount => _markOrder.Count;
        internal object MarkedItem(int index) => _markOrder[index];
        internal void MarkBodyParsed(MethodDefinition method) => _parsedBodies.Add(method);
        internal bool IsBodyParsed(MethodDefinition method) => _parsedBodies.Contains(method);
        internal void Invalidate() => _version++;

        internal IEnumerable<MethodDefinition> GetBaseMethods(MethodDefinition method)
        {
            BuildIndex();
            return _bases.TryGetValue(method, out var list) ? list : Enumerable.Empty<MethodDefinition>();
        }

        void BuildIndex()
        {
            if (_cacheVersion == _version)
                return;
            // Loading the references registers more assemblies (and bumps the version) first.
            var assemblies = Context.GetAssemblies();
            _cacheVersion = _version;
            _skipIndexed = false;
            _loadedTypes = new List<TypeDefinition>();
            foreach (var assembly in assemblies.Where(a => GetAction(a) != AssemblyAction.Skip))
                foreach (var module in assembly.Modules)
                    _loadedTypes.AddRange(module.GetAllTypes());
            _overrides = new Dictionary<MethodDefinition, List<OverrideInformation>>();
            _bases = new Dictionary<MethodDefinition, List<MethodDefinition>>();
            foreach (var type in _loadedTypes)
                IndexType(type);
        }

        void IndexType(TypeDefinition type)
        {
            var chain = Chain(type);
            foreach (var method in type.Methods)
            {
                foreach (var reference in method.Overrides)
                    AddOverride(reference.Resolve(), method);
                if (!method.IsVirtual || method.IsNewSlot || type.IsInterface)
                    continue;
                var key = SignatureKey(method, chain[0].Map);
                foreach (var (ancestor, map) in chain.Skip(1))
                {
                    var found = ancestor.Methods.FirstOrDefault(m => m.IsVirtual && m.Name == method.Name && SignatureKey(m, map) == key);
                    if (found == null)
                        continue;
                    AddOverride(found, method);
                    if (found.IsNewSlot)
                        break;
                }
            }

            if (type.IsInterface)
                return;
            foreach (var implementation in type.Interfaces)
            {
                var iface = implementation.InterfaceType.Resolve();
                if (iface == null)
                    continue;
                var map = ArgumentMap(implementation.InterfaceType, chain[0].Map);
                foreach (var method in iface.Methods.Where(m => m.IsVirtual && !m.IsStatic))
                {
                    if (type.Methods.Any(m => m.Overrides.Any(o => o.Name == method.Name && o.Resolve() == method)))
                        continue;
                    var key = SignatureKey(method, map);
                    foreach (var (candidateType, candidateMap) in chain)
                    {
                        var found = candidateType.Methods.FirstOrDefault(m => m.IsVirtual && m.IsPublic && !m.IsStatic
                            && m.Name == method.Name && SignatureKey(m, candidateMap) == key);
                        if (found == null)
                            continue;
                        AddOverride(method, found);
                        break;
                    }
                }
            }
        }

        void AddOverride(MethodDefinition @base, MethodDefinition @override)
        {
            if (@base == null || @base == @override)
                return;
            if (!_bases.TryGetValue(@override, out var bases))
                _bases[@override] = bases = new List<MethodDefinition>();
            if (bases.Contains(@base))
                return;
            bases.Add(@base);
            if (!_overrides.TryGetValue(@base, out var list))
                _overrides[@base] = list = new List<OverrideInformation>();
            list.Add(new OverrideInformation(@base, @override));
        }

        // The type and its resolved bases, each with the text of its generic parameters seen from the type.
        static List<(TypeDefinition Type, Func<GenericParameter, string> Map)> Chain(TypeDefinition type)
        {
            Func<GenericParameter, string> map = p => "!" + p.Position;
            var chain = new List<(TypeDefinition, Func<GenericParameter, string>)> { (type, map) };
            for (var reference = type.BaseType; reference != null;)
            {
                var definition = reference.Resolve();
                if (definition == null)
                    break;
                map = ArgumentMap(reference, map);
                chain.Add((definition, map));
                reference = definition.BaseType;
            }
            return chain;
        }

        static Func<GenericParameter, string> ArgumentMap(TypeReference reference, Func<GenericParameter, string> outer)
        {
            var arguments = (reference as GenericInstanceType)?.GenericArguments;
            return p => arguments != null && p.Position < arguments.Count ? Key(arguments[p.Position], outer) : "?" + p.Position;
        }

        static string SignatureKey(IMethodSignature method, Func<GenericParameter, string> map) =>
            Key(method.ReturnType, map) + "(" + string.Join(",", method.Parameters.Select(p => Key(p.ParameterType, map))) + ")"
            + (method is MethodDefinition definition ? definition.Name + "`" + definition.GenericParameters.Count : "");

        static string Key(TypeReference type, Func<GenericParameter, string> map) => type switch
        {
            GenericParameter p => p.Type == GenericParameterType.Method ? "!!" + p.Position : map(p),
            GenericInstanceType g => Key(g.ElementType, map) + "<" + string.Join(",", g.GenericArguments.Select(a => Key(a, map))) + ">",
            ArrayType a => Key(a.ElementType, map) + "[" + a.Rank + "]",
            ByReferenceType r => Key(r.ElementType, map) + "&",
            PointerType p => Key(p.ElementType, map) + "*",
            IModifierType m => Key(m.ElementType, map) + (m is RequiredModifierType ? " modreq(" : " modopt(") + m.ModifierType.FullName + ")",
            FunctionPointerType f => "method " + SignatureKey(f, map),
            TypeSpecification s => Key(s.ElementType, map),
            _ => type.FullName,
        };
    }
}
