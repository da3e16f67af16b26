/*
 * One log entry: its level, place and message text, and an optional stack trace that is null when
 * there is none.
 */
using Terminus.DAL.Models.DataBaseModels.Enums;

namespace Terminus.DAL.Models.LocalModels.Logs
{
    public class AppLogDTO
    {
        public LogLevel Level { get; set; }
        public LogPlace Place { get; set; }
        public string Message { get; set; }
        public string? StackTrace { get; set; }
    }
}
