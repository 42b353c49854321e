using Microsoft.Extensions.Logging;

namespace common_agent
{
    /// <summary>
    /// Builds console and debug logger factories for the agent.
    /// </summary>
    public static class Logger
    {
        [System.Obsolete]
        public static ILoggerFactory LoggerFactory { get; } =
            new Microsoft.Extensions.Logging.LoggerFactory().AddConsole().AddDebug();

        [System.Obsolete]
        public static Microsoft.Extensions.Logging.ILogger CreateLogger<T>(LogLevel level)
        {
            return new Microsoft.Extensions.Logging.LoggerFactory().AddConsole(level).AddDebug().CreateLogger<T>();
        }

        /// <summary>
        /// Debug mode logs everything from Trace up; otherwise Information and above.
        /// </summary>
        public static LogLevel AssignLogLevel(bool isDebug)
        {
            return isDebug ? LogLevel.Trace : LogLevel.Information;
        }
    }
}
