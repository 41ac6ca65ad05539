/*
 * Lets callers wrap tracer pushes in using blocks, so every push gets its pop even when an
 * exception leaves the block. Disposing one handle twice pops twice.
 */
using System;
using Mono.Linker;

namespace AlreTro
{
    public class UnityTracer : Tracer
    {
        /// <summary>
        /// Pushes the item; disposing the result pops it.
        /// </summary>
        public IDisposable PushScoped(object o)
        {
            Push(o);
            return new Scope(this);
        }

        sealed class Scope : IDisposable
        {
            readonly UnityTracer _tracer;

            public Scope(UnityTracer tracer)
            {
                _tracer = tracer;
            }

            public void Dispose()
            {
                _tracer.Pop();
            }
        }
    }
}
