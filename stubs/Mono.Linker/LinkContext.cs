// Stand-in for the Mono.Linker library, written from this project's calls: the link context holds
// the loaded assemblies, resolves references through its own resolver (so every Resolve() in Cecil
// gives the same definitions), and carries the annotations, tracer, logger and directories.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker
{
    public class LinkContext
    {
        static readonly string RuntimeDirectory = Path.GetFullPath(Path.GetDirectoryName(typeof(object).Assembly.Location)).TrimEnd(Path.DirectorySeparatorChar);

        readonly Dictionary<string, AssemblyDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);
        readonly List<AssemblyDefinition> _assemblies = new();
        readonly List<string> _inputDirectories = new();
        readonly ContextResolver _resolver;
        int _closureCount;

        public LinkContext()
        {
            _resolver = new ContextResolver(this);
            Annotations = CreateAnnotationStore();
            Tracer = CreateTracer();
        }

        public AnnotationStore Annotations { get; }
        public Tracer Tracer { get; }
        public ILogger Logger { get; set; }
        public string OutputDirectory { get; set; }
        public List<string> SearchDirectories { get; } = new();

        protected virtual AnnotationStore CreateAnnotationStore() => new AnnotationStore(this);

        protected virtual Tracer CreateTracer() => new Tracer();

        // Loads and registers an input file (an assembly of that name already loaded is returned
        // instead); its folder joins the resolution folders. The caller sets its action.
        public AssemblyDefinition Load(string fileName)
        {
            var path = Path.GetFullPath(fileName);
            if (!_inputDirectories.Contains(Path.GetDirectoryName(path)))
                _inputDirectories.Add(Path.GetDirectoryName(path));
            var assembly = Read(path, ReadingMode.Immediate);
            return _byName.TryGetValue(assembly.Name.Name, out var loaded) ? loaded : Register(assembly, path);
        }

        // The loaded assembly of that name, else the first file found in the search directories,
        // the inputs' folders and the running runtime's folder (registered: Skip when core or from
        // the runtime's folder, else Link); null when none.
        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            if (name == null)
                return null;
            if (_byName.TryGetValue(name.Name, out var loaded))
                return loaded;
            var candidates = SearchDirectories.Concat(_inputDirectories).Append(RuntimeDirectory)
                .SelectMany(d => new[] { ".dll", ".exe", ".winmd" }.Select(e => Path.Combine(d, name.Name + e)));
            foreach (var path in candidates.Where(File.Exists))
            {
                try
                {
                    var skip = DefaultAction(name, path) == AssemblyAction.Skip;
                    var assembly = Read(path, skip ? ReadingMode.Deferred : ReadingMode.Immediate);
                    return _byName.TryGetValue(assembly.Name.Name, out loaded) ? loaded : Register(assembly, path);
                }
                catch (BadImageFormatException)
                {
                }
            }
            return null;
        }

        // Every loaded assembly in load order, after loading what they reference (transitively).
        public AssemblyDefinition[] GetAssemblies()
        {
            while (_closureCount < _assemblies.Count)
            {
                foreach (var reference in _assemblies[_closureCount++].Modules.SelectMany(m => m.AssemblyReferences))
                    Resolve(reference);
            }
            return _assemblies.ToArray();
        }

        public void LogMessage(string message) => Logger?.LogMessage(MessageImportance.Normal, message);

        public static bool IsCore(AssemblyNameReference name) =>
            name.Name is "mscorlib" or "System" || name.Name.StartsWith("System.", StringComparison.Ordinal) || name.Name.StartsWith("Microsoft.", StringComparison.Ordinal);

        static AssemblyAction DefaultAction(AssemblyNameReference name, string path) =>
            IsCore(name) || Path.GetDirectoryName(Path.GetFullPath(path)) == RuntimeDirectory ? AssemblyAction.Skip : AssemblyAction.Link;

        // In memory (the file may be overwritten), without symbols, through this context's resolver;
        // Windows metadata is read as such (Cecil gives its MetadataKind only with the projections).
        AssemblyDefinition Read(string path, ReadingMode mode) => AssemblyDefinition.ReadAssembly(path, new ReaderParameters
        {
            AssemblyResolver = _resolver, ReadSymbols = false, InMemory = true, ReadingMode = mode, ApplyWindowsRuntimeProjections = true,
        });

        AssemblyDefinition Register(AssemblyDefinition assembly, string path)
        {
            _byName[assembly.Name.Name] = assembly;
            _assemblies.Add(assembly);
            Annotations.SetAction(assembly, DefaultAction(assembly.Name, path));
            return assembly;
        }

        // Cecil's resolver for what this context reads: answers from the context; null is Cecil's
        // "not found", so Resolve() gives null for what cannot be found.
        sealed class ContextResolver : IAssemblyResolver
        {
            readonly LinkContext _context;

            public ContextResolver(LinkContext context) => _context = context;

            public AssemblyDefinition Resolve(AssemblyNameReference name) => _context.Resolve(name);

            public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters) => _context.Resolve(name);

            public void Dispose()
            {
            }
        }
    }
}
