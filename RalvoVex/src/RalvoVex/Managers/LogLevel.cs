/*
 * Event-log severities, numbered from Error (0), the most severe, to Verbose (3).
 */
namespace RalvoVex.Managers
{
    internal enum LogLevel
    {
        Error = 0,
        Warning = 1,
        Info = 2,
        Verbose = 3,
    }
}
