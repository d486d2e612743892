using System.IO;
using System.Reflection;
using System.Text;

namespace LORDALIX.Logging
{
    /// <summary>
    /// Appends the log to &lt;folder of the assembly&gt;/Logs/&lt;assembly name&gt;.log, shared so that readers can
    /// open it while it is written.
    /// </summary>
    public class cLogManagerFile : cLogManager
    {
        private readonly string logFileName;
        private StreamWriter writer;

        private cLogManagerFile(Assembly executingAssembly)
        {
            logFileName = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), "Logs", executingAssembly.GetName().Name + ".log");
        }

        /// <summary>
        /// Makes a new manager the default; the file is opened at once when <paramref name="startLogImmediately"/>
        /// is set, else with the first entry.
        /// </summary>
        public static cLogManagerFile CreateInstance(bool startLogImmediately, Assembly executingAssembly)
        {
            var manager = new cLogManagerFile(executingAssembly);
            if (startLogImmediately)
            {
                manager.Open();
            }
            DefaultLogger = new cLogger(manager);
            return manager;
        }

        public string GetLogFileName()
        {
            return logFileName;
        }

        protected override void WriteText(string text)
        {
            lock (this)
            {
                Open();
                writer.WriteLine(text);
            }
        }

        private void Open()
        {
            if (writer != null)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(logFileName));
            var stream = new FileStream(logFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }
    }
}
