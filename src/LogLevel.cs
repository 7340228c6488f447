/*
 * Orders severities from Trace (0) to Critical (5), with None (6) ranking above every level.
 */
namespace CalnoLix
{
    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        Information = 2,
        Warning = 3,
        Error = 4,
        Critical = 5,
        None = 6
    }
}
