/*
 * Severity levels where None is 0 and Critical through Debug run from 2 to 6.
 */
namespace Zalnozo.Logging
{
    public enum LogLevel
    {
        None,
        Critical = 2,
        Error,
        Warning,
        Info,
        Debug
    }
}
