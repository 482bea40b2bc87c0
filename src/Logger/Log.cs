/*
 * Writes formatted messages to standard error, filtered by a global minimum level. Both public
 * write methods go through one check against that level.
 */
using System;

namespace Sellerix.Logger
{
    public enum LogLevel
    {
        Info,
        Warn
    }

    public static class Log
    {
        public static LogLevel Level { get; set; } = LogLevel.Info;

        public static bool ShouldLog(LogLevel level)
        {
            // This relies on enum order, where Info is below Warn, so setting Level to Warn
            // silences Info messages.
            return level >= Level;
        }

        public static void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write(LogLevel.Warn, format, args);
        }

        private static void Write(LogLevel level, string format, object[] args)
        {
            if (ShouldLog(level))
            {
                // Standard error is the output the tests redirect and capture.
                Console.Error.WriteLine(format, args);
            }
        }
    }
}
