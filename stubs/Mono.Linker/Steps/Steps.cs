// Stand-in for the Mono.Linker library, written from this project's calls: a step, the base step
// that walks the loaded assemblies, and the pipeline that runs the steps in order.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }

    public abstract class BaseStep : IStep
    {
        public LinkContext Context { get; private set; }

        // Process(), then ProcessAssembly for every loaded assembly.
        public void Process(LinkContext context)
        {
            Context = context;
            Process();
            foreach (var assembly in context.GetAssemblies())
                ProcessAssembly(assembly);
        }

        protected virtual void Process()
        {
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly)
        {
        }
    }

    public class Pipeline
    {
        readonly List<IStep> _steps = new List<IStep>();

        public void AppendStep(IStep step)
        {
            _steps.Add(step);
        }

        // Loads every assembly that the loaded ones reference, then runs each step with the step
        // pushed on the tracer.
        public void Process(LinkContext context)
        {
            context.GetAssemblies();
            foreach (var step in _steps)
            {
                context.Tracer.Push(step);
                try
                {
                    step.Process(context);
                }
                finally
                {
                    context.Tracer.Pop();
                }
            }
        }
    }
}
