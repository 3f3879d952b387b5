using System;
using System.IO;
using System.Reflection;
using MqCenCore;

namespace MqUtilsNET
{
    /// <summary>
    /// Writes each entry as one line (time, level, text) to &lt;install root&gt;/Logs/&lt;program name&gt;.log
    /// (a web site's program name is its folder's name).
    /// </summary>
    public static class MqEventLog
    {
        public enum EventLogLevel
        {
            ALWAYS = 0,
            Critical = 1,
            ERROR = 2,
            Error = 3,
            Warning = 4,
            Audit = 5,
            Report = 6,
            Informational = 7,
            LogbookFunctional = 8,
            MonitorDebugLvl6 = 9,
            Debug = 10,
            Verbose = 11
        }

        private static readonly object _lock = new object();

        /// <summary>
        /// The level up to which entries are written; every level is written by default.
        /// </summary>
        public static int CurrentLogLevel { get; set; } = 255;

        /// <summary>
        /// The log file of the running program.
        /// </summary>
        public static string LogFile
        {
            get
            {
                string name = Assembly.GetEntryAssembly()?.GetName().Name ?? (System.Web.Hosting.HostingEnvironment.IsHosted ? Path.GetFileName(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath.TrimEnd('/', '\\')) : AppDomain.CurrentDomain.FriendlyName);
                foreach (char c in Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '_');
                return Path.Combine(VIZORInstallationPaths.LogsFolder(), name + ".log");
            }
        }

        public static void LogInformation(string text)
        {
            Write(EventLogLevel.Informational, text);
        }

        public static void LogInformation(string text, EventLogLevel level)
        {
            Write(level, text);
        }

        public static void LogInformation(string text, EventLogLevel level, string source)
        {
            Write(level, source + ": " + text);
        }

        public static void LogWarning(string text)
        {
            Write(EventLogLevel.Warning, text);
        }

        public static void LogWarning(string text, EventLogLevel level)
        {
            Write(level, text);
        }

        public static void LogError(string text)
        {
            Write(EventLogLevel.Error, text);
        }

        public static void LogError(Exception ex)
        {
            Write(EventLogLevel.Error, ex.ToString());
        }

        public static void LogError(Exception ex, EventLogLevel level)
        {
            Write(level, ex.ToString());
        }

        private static void Write(EventLogLevel level, string text)
        {
            if ((int)level > CurrentLogLevel)
                return;
            try
            {
                lock (_lock)
                {
                    string file = LogFile;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + level + "\t" + text + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(level + " " + text + " (log not written: " + ex.Message + ")");
            }
        }
    }
}
