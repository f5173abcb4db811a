/*
 * Writes timestamped lines to a log file and echoes each message to the console. Close and Dispose
 * both write a closing line, close the writer and set it to null, so a second call does nothing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Telmetra.Data.WebApi;
using Telmetra.Data;
using Telmetra.Lib;

namespace Telmetra.Backup
{
	// ProcessLog
	// A better logging class for the backup / restore processes

	class ProcessLog
		: IDisposable
	{
		public EngineType m_ProcessType;
		
		public string m_LogFileName;
		public TextWriter m_Logger;

		public ProcessLog(EngineType type, string logFileName)
		{
			m_ProcessType = type;
			m_LogFileName = logFileName;

			// CreateText replaces any existing file at this path, so each instance starts a fresh
			// log.
			m_Logger = File.CreateText(logFileName);
		}

		private void DisposeLog()
		{
			ReleaseLog();
		}

		private void ReleaseLog()
		{
			if (m_Logger != null)
			{
				m_Logger.WriteLine("Log file closed in destructor");
				m_Logger.Close();
				m_Logger = null;
			}
		}

		public void Close()
		{
			if (m_Logger != null)
			{
				m_Logger.WriteLine("Log Closed");
				m_Logger.Close();
				m_Logger = null;
			}
		}

		public void Log(string mes, params object[] args)
		{
			DateTime now = DateTime.Now;

			// Only the file copy gets the timestamp; the console line is the bare message.
			m_Logger.Write("[{0}] ", now);
			m_Logger.WriteLine(mes, args);
			m_Logger.Flush();
			
			Console.WriteLine(mes, args);
		}

		public void LogEx(string mes)
		{
			// Adds no timestamp or line break, so callers can build one line from several calls.
			m_Logger.Write(mes);
			m_Logger.Flush();

			Console.Write(mes);
		}

		protected virtual void Dispose(bool disposing)
		{
			if(disposing)
			{
				DisposeLog();
			}
			else
			{
				ReleaseLog();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
