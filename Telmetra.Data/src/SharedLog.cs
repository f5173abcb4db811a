/*
 * Appends lines tagged with a timestamp and an app name to one text file. A line whose write fails
 * is kept in memory and retried before the next message, so lines stay in their original order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telmetra.Data
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S1104:Fields should not have public accessibility", Justification = "<Pending>")]
    public class SharedLog
    {
        private string m_LogFileName;
        private string m_AppName;
        private List<String> m_Pending; // lines that failed to be written to log file but we want to retry.

        public SharedLog(string logFileName, string appName)
        {
            this.m_LogFileName = logFileName;
            this.m_AppName = appName;
            m_Pending = new List<string>();
        }
        /// <summary>
        /// Prefixes the local time and the app name, applies the caller's format, adds a line
        /// break, then hands the line to LogEx.
        /// </summary>
        public void Log(string fmt, params object[] args)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("[{0}]-{1} ", DateTime.Now, m_AppName);
            sb.AppendFormat(fmt, args);
            sb.AppendLine();
            LogEx(sb.ToString());
        }
        public void LogEx(String mes)
        {
            try
            {
                // Each pending line is removed only after its write succeeds, so a failure midway
                // keeps the rest, and the new message is queued behind them.
                while (m_Pending.Count > 0)
                {
                    File.AppendAllText(m_LogFileName, m_Pending[0]);
                    m_Pending.RemoveAt(0);
                }
                File.AppendAllText(m_LogFileName, mes);
            }
            catch (Exception)
            {
                m_Pending.Add(mes);
            }
        }
    }
}
