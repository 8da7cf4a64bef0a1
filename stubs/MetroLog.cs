// Stand-in for MetroLog, which no registry here serves: each entry is written as one line
// (level, the logger's type name, message, exception) to standard error.
using System;

namespace MetroLog
{
    /// <summary>
    /// The real MetroLog ILogger also has Error and Fatal levels, among other members; this stub
    /// gives only these four.
    /// </summary>
    public interface ILogger
    {
        void Trace(string message, Exception ex = null);
        void Debug(string message, Exception ex = null);
        void Info(string message, Exception ex = null);
        void Warn(string message, Exception ex = null);
    }

    public class LogManager
    {
        public ILogger GetLogger<T>()
        {
            return new Logger(typeof(T).Name);
        }
    }

    public static class LogManagerFactory
    {
        public static LogManager DefaultLogManager { get; } = new LogManager();
    }

    class Logger : ILogger
    {
        readonly string name;

        public Logger(string name)
        {
            this.name = name;
        }

        public void Trace(string message, Exception ex = null) => Write("TRACE", message, ex);
        public void Debug(string message, Exception ex = null) => Write("DEBUG", message, ex);
        public void Info(string message, Exception ex = null) => Write("INFO", message, ex);
        public void Warn(string message, Exception ex = null) => Write("WARN", message, ex);

        void Write(string level, string message, Exception ex)
        {
            string line = level + "|" + name + "|" + message + (ex is null ? "" : "|" + ex.GetType().Name + ": " + ex.Message);
            Console.Error.WriteLine(line.Replace("\r", "").Replace("\n", "\\n"));
        }
    }
}
