/*
 * Wraps one engine module assembly with its dependency references, a strippable flag and a native
 * name, all fixed at construction. ResolvedReferences turns the stored name references into other
 * EngineModule instances through the context's resolver, and fails on the first one that cannot be
 * found.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using System.Runtime.CompilerServices;

namespace AlreTro.EngineStripping
{
    public class EngineModule
    {
        private readonly AssemblyDefinition _assembly;
        private readonly ReadOnlyCollection<AssemblyNameReference> _references;
        private readonly bool _strippable;
        private readonly string _nativeName;
        public EngineModule(AssemblyDefinition assembly, IEnumerable<AssemblyNameReference> references, bool strippable, string nativeName)
        {
            _assembly = assembly;
            // The references are copied into a new list, so later changes to the caller's sequence
            // do not reach this module. Null becomes an empty collection, so AssemblyReferences is
            // never null.
            _references = references == null ? new List<AssemblyNameReference>().AsReadOnly() : references.ToList().AsReadOnly();
            _strippable = strippable;
            _nativeName = nativeName;
        }
        public string NativeName { get { return _nativeName; } }

        public AssemblyDefinition Assembly { get { return _assembly; } }

        public ReadOnlyCollection<AssemblyNameReference> AssemblyReferences { get { return _references; } }

        public bool Strippable { get { return _strippable;} }

        /// <summary>
        /// This is an iterator, so nothing is resolved until enumeration. An
        /// AssemblyResolutionException reaches the enumerating caller after any earlier modules
        /// were already yielded.
        /// </summary>
        public IEnumerable<EngineModule> ResolvedReferences(UnityLinkContext context)
        {
            foreach (var reference in AssemblyReferences)
            {
                var module = context.EngineStripping.Resolve(reference);
                if (module == null)
                    throw new AssemblyResolutionException(reference);
                yield return module;
            }
        }

        public override string ToString()
        {
            // Shows the simple assembly name only, without version.
            return "EngineModule : " + _assembly.Name.Name;
        }
    }
}
