using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace LORDALIX.Logging
{
    /// <summary>
    /// Levels in rising order: an entry below the manager's Level is not written.
    /// </summary>
    public enum LogLevels
    {
        Trace,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Writes the log lines: date, process id, theme, level and message, tab separated. Each further line of a
    /// message follows as four tabs and the text. The static calls do nothing until a manager is created.
    /// </summary>
    public abstract class cLogManager
    {
        private static readonly int processId = Process.GetCurrentProcess().Id;

        public static cLogger DefaultLogger { get; protected set; }

        public LogLevels Level { get; set; } = LogLevels.Info;

        public static void LogEntry(string message, LogLevels level = LogLevels.Info)
        {
            DefaultLogger?.Manager.WriteEntry(string.Empty, level, message);
        }

        public static void LogMethodBegin(MethodBase method)
        {
            DefaultLogger?.Manager.WriteEntry(GetTheme(method), LogLevels.Trace, "Begin");
        }

        public static void LogMethodEnd(MethodBase method)
        {
            DefaultLogger?.Manager.WriteEntry(GetTheme(method), LogLevels.Trace, "End");
        }

        public static void LogException(Exception exception)
        {
            DefaultLogger?.Manager.WriteEntry(exception.GetType().FullName, LogLevels.Error, (exception.Message + Environment.NewLine + exception.StackTrace).TrimEnd());
        }

        /// <summary>Type.Method; for an async method, its own name rather than the state machine's MoveNext.</summary>
        private static string GetTheme(MethodBase method)
        {
            Type type = method?.DeclaringType;
            string name = method?.Name;
            if (type?.DeclaringType != null && type.Name.StartsWith("<") && type.Name.IndexOf('>') > 1)
            {
                name = type.Name.Substring(1, type.Name.IndexOf('>') - 1);
                type = type.DeclaringType;
            }
            return type?.Name + "." + name;
        }

        internal void WriteEntry(string theme, LogLevels level, string message)
        {
            if (level < Level)
            {
                return;
            }

            string[] lines = (message ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var text = new StringBuilder(string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fffff", CultureInfo.InvariantCulture), processId, theme, level, lines[0]));
            for (int i = 1; i < lines.Length; i++)
            {
                text.Append(Environment.NewLine).Append("\t\t\t\t").Append(lines[i]);
            }
            WriteText(text.ToString());
        }

        /// <summary>Writes one entry, which may span several lines.</summary>
        protected abstract void WriteText(string text);
    }

    public class cLogger
    {
        public cLogger(cLogManager manager)
        {
            Manager = manager;
        }

        public cLogManager Manager { get; }

        public void LogAssemblyInfo(Assembly assembly, LogLevels level = LogLevels.Info)
        {
            AssemblyName name = assembly.GetName();
            Manager.WriteEntry(string.Empty, level, $"Assembly {name.Name}, version {name.Version}, location {assembly.Location}");
        }
    }
}
