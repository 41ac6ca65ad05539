// Stand-in for the Mono.Linker library, written from this project's calls: the link context holds
// the loaded assemblies, resolves references through its own resolver (so every Resolve() in Cecil
// gives the same definitions), and carries the annotations, tracer, logger and directories.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker
{
    public class LinkContext
    {
        static readonly string RuntimeDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);
        static readonly string[] Extensions = { ".dll", ".exe", ".winmd" };

        readonly Dictionary<string, AssemblyDefinition> _byName = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);
        readonly List<AssemblyDefinition> _assemblies = new List<AssemblyDefinition>();
        readonly List<string> _inputDirectories = new List<string>();
        readonly HashSet<string> _notFound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly ContextResolver _resolver;
        int _notFoundSearchCount = -1;
        int _closureCount;

        public LinkContext()
        {
            _resolver = new ContextResolver(this);
            SearchDirectories = new List<string>();
            Annotations = CreateAnnotationStore();
            Tracer = CreateTracer();
        }

        public AnnotationStore Annotations { get; }
        public Tracer Tracer { get; }
        public ILogger Logger { get; set; }
        public string OutputDirectory { get; set; }
        public List<string> SearchDirectories { get; }

        protected virtual AnnotationStore CreateAnnotationStore() => new AnnotationStore(this);

        protected virtual Tracer CreateTracer() => new Tracer(this);

        /// <summary>
        /// Loads an input file and registers it (an assembly of the same name already loaded is
        /// returned instead). Its folder joins the resolution folders; the caller sets its action.
        /// </summary>
        public AssemblyDefinition Load(string fileName)
        {
            var path = Path.GetFullPath(fileName);
            var directory = Path.GetDirectoryName(path);
            if (!_inputDirectories.Contains(directory))
                _inputDirectories.Add(directory);
            _notFound.Clear();
            var assembly = Read(path, AssemblyAction.Link);
            if (_byName.TryGetValue(assembly.Name.Name, out var loaded))
                return loaded;
            Register(assembly, DefaultAction(assembly.Name, directory));
            return assembly;
        }

        /// <summary>
        /// The loaded assembly of that name, else the first file found in the search directories,
        /// the inputs' folders and the running runtime's folder (registered with Skip when core or
        /// from the runtime's folder, else Link); null when none.
        /// </summary>
        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            if (name == null)
                return null;
            if (_byName.TryGetValue(name.Name, out var loaded))
                return loaded;
            if (_notFoundSearchCount != SearchDirectories.Count)
            {
                _notFound.Clear();
                _notFoundSearchCount = SearchDirectories.Count;
            }
            if (_notFound.Contains(name.Name))
                return null;

            var directories = new List<string>(SearchDirectories);
            directories.AddRange(_inputDirectories);
            directories.Add(RuntimeDirectory);
            foreach (var directory in directories)
            {
                foreach (var extension in Extensions)
                {
                    var path = Path.Combine(directory, name.Name + extension);
                    if (!File.Exists(path))
                        continue;
                    var action = DefaultAction(name, Path.GetDirectoryName(Path.GetFullPath(path)));
                    AssemblyDefinition assembly;
                    try
                    {
                        assembly = Read(path, action);
                    }
                    catch (BadImageFormatException)
                    {
                        continue;
                    }
                    if (_byName.TryGetValue(assembly.Name.Name, out loaded))
                        return loaded;
                    Register(assembly, action);
                    return assembly;
                }
            }

            _notFound.Add(name.Name);
            return null;
        }

        /// <summary>
        /// Every loaded assembly in load order; first loads every assembly that the loaded ones
        /// reference (transitively) and that can be found.
        /// </summary>
        public AssemblyDefinition[] GetAssemblies()
        {
            while (_closureCount < _assemblies.Count)
            {
                var assembly = _assemblies[_closureCount++];
                foreach (var module in assembly.Modules)
                    foreach (var reference in module.AssemblyReferences)
                        Resolve(reference);
            }
            return _assemblies.ToArray();
        }

        public void LogMessage(string message)
        {
            Logger?.LogMessage(MessageImportance.Normal, message);
        }

        public static bool IsCore(AssemblyNameReference name)
        {
            var n = name.Name;
            return n == "mscorlib" || n == "System" || n.StartsWith("System.", StringComparison.Ordinal)
                || n.StartsWith("Microsoft.", StringComparison.Ordinal);
        }

        static AssemblyAction DefaultAction(AssemblyNameReference name, string directory)
        {
            var inRuntime = string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar),
                RuntimeDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal);
            return IsCore(name) || inRuntime ? AssemblyAction.Skip : AssemblyAction.Link;
        }

        /// <summary>
        /// Read in memory (the file may be overwritten later), without symbols, with Windows
        /// metadata recognised; assemblies that will not be changed are read lazily.
        /// </summary>
        AssemblyDefinition Read(string path, AssemblyAction action)
        {
            return AssemblyDefinition.ReadAssembly(path, new ReaderParameters
            {
                AssemblyResolver = _resolver,
                ReadSymbols = false,
                InMemory = true,
                ApplyWindowsRuntimeProjections = true,
                ReadingMode = action == AssemblyAction.Skip ? ReadingMode.Deferred : ReadingMode.Immediate,
            });
        }

        void Register(AssemblyDefinition assembly, AssemblyAction action)
        {
            _byName[assembly.Name.Name] = assembly;
            _assemblies.Add(assembly);
            Annotations.SetAction(assembly, action);
        }

        /// <summary>
        /// Cecil's resolver for the modules this context reads: it answers from the context, and
        /// null (Cecil's "not found") when the context finds nothing.
        /// </summary>
        sealed class ContextResolver : IAssemblyResolver
        {
            readonly LinkContext _context;

            public ContextResolver(LinkContext context)
            {
                _context = context;
            }

            public AssemblyDefinition Resolve(AssemblyNameReference name) => _context.Resolve(name);

            public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters) => _context.Resolve(name);

            public void Dispose()
            {
            }
        }
    }
}
