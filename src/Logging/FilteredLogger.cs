using System.Collections.Generic;
using Mono.Linker;
using NiceIO;

namespace AlreTro.Logging
{
    public class FilteredLogger : BaseLogger
    {
        private readonly HashSet<MessageImportance> _importantanceLevelsToInclude;

        public FilteredLogger(MessageImportance importantanceLevelToInclude)
            : this(new[] { importantanceLevelToInclude })
        {
        }

        public FilteredLogger(IEnumerable<MessageImportance> importantanceLevelsToInclude)
        {
            // Several importance levels may be allowed; duplicates collapse, and an empty set
            // filters out every message.
            _importantanceLevelsToInclude = new HashSet<MessageImportance>(importantanceLevelsToInclude);
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            if (!_importantanceLevelsToInclude.Contains(importance))
                return;
            WriteToStdout(message, values);
        }
    }
}
