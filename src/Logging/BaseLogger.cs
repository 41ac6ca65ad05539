/*
 * Base for loggers: subclasses implement LogMessage and send text through WriteToStdout, which
 * prints nothing while LinkerOptions.Silent is set.
 */
using Mono.Linker;

namespace AlreTro.Logging
{
    public abstract class BaseLogger : ILogger
    {
        protected string FormatIfNeeded(string message, params object[] values)
        {
            // With no arguments the message is returned unchanged, so braces in it are never read
            // as format items.
            if (values.Length == 0)
                return message;
            return string.Format(message, values);
        }

        protected void WriteToStdout(string message, params object[] values)
        {
            if (!LinkerOptions.Silent)
                Unity.IL2CPP.Common.ConsoleOutput.Info.WriteLine(FormatIfNeeded(message, values));
        }

        public abstract void LogMessage(MessageImportance importance, string message, params object[] values);
    }
}
