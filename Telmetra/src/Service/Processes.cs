using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Telmetra.Service
{
	/// <summary>
	/// Under Mono on Linux a managed program runs as "mono prog.exe": the process is named after
	/// mono, its main module is mono, and the exit code of a process that is not a child cannot be
	/// read. There these take the program from /proc/&lt;pid&gt;/cmdline; on Windows they are the
	/// Process members.
	/// </summary>
	internal static class Processes
	{
		static readonly bool s_bUnix = Environment.OSVersion.Platform == PlatformID.Unix;

		public static Process[] GetProcessesByName(string name)
		{
			if (!s_bUnix)
			{
				return Process.GetProcessesByName(name);
			}

			return Process.GetProcesses().Where(p => Path.GetFileNameWithoutExtension(ProgramPath(p)) == name).ToArray();
		}

		/// <summary>
		/// The program's file. Under Mono: the first .exe after mono on the command line, or the
		/// command itself for a native program; for this process the service's assembly (under
		/// mono-service the command line names mono-service.exe first).
		/// </summary>
		public static string ProgramPath(Process proc)
		{
			if (!s_bUnix)
			{
				return proc.MainModule.FileName;
			}

			if (proc.Id == Process.GetCurrentProcess().Id)
			{
				return typeof(Processes).Assembly.Location;
			}

			try
			{
				string[] args = File.ReadAllText(string.Format("/proc/{0}/cmdline", proc.Id)).Split('\0');
				string program = args.Skip(1).FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? args[0];

				return program.Replace('\\', '/');
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// -1 where the code cannot be read (a process that this one did not start, under Mono).
		/// </summary>
		public static int ExitCode(Process proc)
		{
			try
			{
				return proc.ExitCode;
			}
			catch (InvalidOperationException)
			{
				return -1;
			}
		}
	}
}
