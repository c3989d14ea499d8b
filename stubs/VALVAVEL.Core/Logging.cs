// Stand-in for the maker's logging library (VALVAVEL.Core.Diagnostics.LoggingV4), which no registry serves:
// only the members this project calls, each writing one line to standard error.
using System;
using System.Diagnostics;

namespace VALVAVEL.Core.Diagnostics.LoggingV4
{
    public class Logger
    {
        private readonly string _name;

        internal Logger(string name)
        {
            _name = name;
        }

        public void Info(IFormatProvider provider, string message)
        {
            Write(provider, "INFO", message, null);
        }

        public void Error(IFormatProvider provider, string message, Exception exception)
        {
            Write(provider, "ERROR", message, exception);
        }

        internal void Write(IFormatProvider provider, string level, string message, Exception exception)
        {
            string line = string.Format(provider, "{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", DateTime.Now, level, _name, message);
            if (exception != null)
            {
                line += " (" + exception.Message + ")";
            }
            Console.Error.WriteLine(line);
        }
    }

    public static class LogManager
    {
        public static Logger GetCurrentClassLogger()
        {
            return new Logger(new StackFrame(1).GetMethod().DeclaringType.FullName);
        }
    }

    public static class Log<T>
    {
        private static readonly Logger _logger = new Logger(typeof(T).FullName);

        public static void Debug(IFormatProvider provider, string message)
        {
            _logger.Write(provider, "DEBUG", message, null);
        }

        public static void Info(IFormatProvider provider, string message)
        {
            _logger.Write(provider, "INFO", message, null);
        }

        public static void Error(IFormatProvider provider, string message)
        {
            _logger.Write(provider, "ERROR", message, null);
        }

        public static void Error(IFormatProvider provider, string message, Exception exception)
        {
            _logger.Write(provider, "ERROR", message, exception);
        }
    }
}
