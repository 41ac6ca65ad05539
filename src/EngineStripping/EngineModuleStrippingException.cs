/*
 * Exception type for engine module stripping failures, with a message-only constructor and one
 * that wraps a cause.
 */
using System;

namespace AlreTro.EngineStripping
{
    public class EngineModuleStrippingException : Exception
    {
        public EngineModuleStrippingException(string message)
            : base(message)
        {}

        public EngineModuleStrippingException(string message, Exception innerException)
            : base(message, innerException)
        {}
    }
}
