using System;

namespace TrackIt.Utility.Common.Logging
{
    /// <summary>
    /// Names the part of the product a log line comes from.
    /// </summary>
    public class LoggingCategory
    {
        public LoggingCategory(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The timing handle that TraceIn starts and TraceOut reads.
    /// </summary>
    public class Stopwatch : System.Diagnostics.Stopwatch
    {
    }

    /// <summary>
    /// Writes one line per entry on standard error, level and category first. Trace and debug
    /// lines are written only while enabled.
    /// </summary>
    public static class Log
    {
        public static bool IsTraceEnabled { get; set; }
        public static bool IsDebugEnabled { get; set; }

        public static Stopwatch TraceIn(LoggingCategory category)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            if (IsTraceEnabled)
            {
                Write("TRACE", category, "in");
            }
            return stopwatch;
        }

        public static void TraceOut(LoggingCategory category, Stopwatch stopwatch)
        {
            stopwatch.Stop();
            if (IsTraceEnabled)
            {
                Write("TRACE", category, "out after " + stopwatch.ElapsedMilliseconds + " ms");
            }
        }

        public static void Debug(string message)
        {
            if (IsDebugEnabled)
            {
                Write("DEBUG", null, message);
            }
        }

        public static void Warn(string message)
        {
            Write("WARN", null, message);
        }

        public static void Warn(Exception exception)
        {
            Write("WARN", null, exception.ToString());
        }

        public static void Warn(LoggingCategory category, string message)
        {
            Write("WARN", category, message);
        }

        public static void Error(Exception exception)
        {
            Write("ERROR", null, exception.ToString());
        }

        public static void Error(LoggingCategory category, Exception exception)
        {
            Write("ERROR", category, exception.ToString());
        }

        private static void Write(string level, LoggingCategory category, string message)
        {
            Console.Error.WriteLine(level + " [" + (category == null ? "General" : category.Name) + "] " + message);
        }
    }
}
