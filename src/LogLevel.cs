/*
 * Severity levels for log lines; the host drops Noise lines.
 */
namespace Wolf {
    public enum LogLevel {
        Info,
        Noise,
        Warning,
        Error,
        Exception
    }
}
