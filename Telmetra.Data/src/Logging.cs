using System;
using System.IO;

namespace Telmetra.Data
{
    /// <summary>
    /// A log file of one program. A message is written when its level is at or below the level
    /// the log was opened with; CONSOLE_ONLY writes every message to the console and none to the
    /// file. The static Debug, Info and Error write to the log registered with SetSingleton.
    /// </summary>
    public class Logging
    {
        private static Logging s_Singleton;

        /// <summary>
        /// The levels' names in the log; several LogLevel names share a value.
        /// </summary>
        private static readonly string[] s_LevelNames = { "Disabled", "Error", "Warning", "Info", "Verbose", "Debug" };

        private readonly object m_Lock = new object();
        private StreamWriter m_Writer;
        private LogLevel m_Level;

        public Logging()
        {
            m_Level = LogLevel.Error;
        }

        public string LogFileName { get; private set; }

        public bool AutoFlush { get; set; }

        /// <summary>
        /// While set nothing is written.
        /// </summary>
        public bool Disabled { get; set; }

        public static void SetSingleton(Logging logger)
        {
            s_Singleton = logger;
        }

        public static void Debug(string fmt, params object[] args)
        {
            s_Singleton?.Write(LogLevel.Debug, fmt, args);
        }

        public static void Info(string fmt, params object[] args)
        {
            s_Singleton?.Write(LogLevel.Informative, fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            s_Singleton?.Write(LogLevel.Error, fmt, args);
        }

        /// <summary>
        /// Opens the file for appending, creating its folder when needed.
        /// </summary>
        public void Open(string path, LogLevel level)
        {
            lock (m_Lock)
            {
                Close();
                LogFileName = path;
                m_Level = level;
                string dir = Path.GetDirectoryName(path);
                if (!String.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                m_Writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
            }
        }

        public void Close()
        {
            lock (m_Lock)
            {
                if (m_Writer != null)
                {
                    m_Writer.Dispose();
                    m_Writer = null;
                }
            }
        }

        /// <summary>
        /// Keeps the current file as "name.old", replacing an older one, and goes on in a new
        /// file of the same name.
        /// </summary>
        public void Rotate()
        {
            lock (m_Lock)
            {
                if (LogFileName == null)
                    return;
                Close();
                try
                {
                    string old = LogFileName + ".old";
                    if (File.Exists(old))
                        File.Delete(old);
                    if (File.Exists(LogFileName))
                        File.Move(LogFileName, old);
                }
                catch (Exception)
                {
                }
                Open(LogFileName, m_Level);
            }
        }

        public long LogFileSize()
        {
            lock (m_Lock)
            {
                m_Writer?.Flush();
                return LogFileName != null && File.Exists(LogFileName) ? new FileInfo(LogFileName).Length : 0;
            }
        }

        /// <summary>
        /// Takes the level from the settings, or Debug while debug logging is switched on.
        /// </summary>
        public void AdjustLogLevel(ClientSettings settings)
        {
            if (settings == null)
                return;
            m_Level = Settings.EnableDebugLogging ? LogLevel.Debug : settings.GlobalLogLevel;
        }

        public void LogDebug(string fmt, params object[] args)
        {
            Write(LogLevel.Debug, fmt, args);
        }

        /// <summary>
        /// The form that names the source file, line and function.
        /// </summary>
        public void LogDebug(string file, int line, string func, string fmt, params object[] args)
        {
            Write(LogLevel.Debug, String.Format("{0}({1}) {2}: ", file, line, func) + fmt, args);
        }

        public void LogInfo(string fmt, params object[] args)
        {
            Write(LogLevel.Informative, fmt, args);
        }

        public void LogWarn(string fmt, params object[] args)
        {
            Write(LogLevel.Warning, fmt, args);
        }

        public void LogError(string fmt, params object[] args)
        {
            Write(LogLevel.Error, fmt, args);
        }

        private void Write(LogLevel level, string fmt, object[] args)
        {
            if (Disabled || m_Level == LogLevel.Disabled)
                return;
            if (m_Level != LogLevel.CONSOLE_ONLY && level > m_Level)
                return;

            string mes = args == null || args.Length == 0 ? fmt : String.Format(fmt, args);
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, s_LevelNames[(int)level], mes);
            lock (m_Lock)
            {
                if (m_Level == LogLevel.CONSOLE_ONLY)
                {
                    Console.WriteLine(line);
                    return;
                }
                if (m_Writer == null)
                    return;
                m_Writer.WriteLine(line);
                if (AutoFlush)
                    m_Writer.Flush();
            }
        }
    }
}
