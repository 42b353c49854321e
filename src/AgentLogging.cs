/*
 * Shared logger factory writing to console and debug output; CreateLogger returns per-type
 * loggers.
 */
using Microsoft.Extensions.Logging;

namespace common_agent
{
    public static class AgentLogging
    {
        private static ILoggerFactory LoggerFactory { get; } = new LoggerFactory().AddConsole().AddDebug();
        public static ILogger CreateLogger<T>() => LoggerFactory.CreateLogger<T>();
    }
}
