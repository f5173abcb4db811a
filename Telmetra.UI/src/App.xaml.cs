/*
 * Starts the UI and routes it by its first command-line argument. "/startservice" starts the
 * Windows service "Telmetra" and exits. Any other argument, or none, goes through a
 * named-semaphore check so only one UI runs: a later launch brings the existing window forward and
 * exits. The first instance shows a login window when registration values are missing from the
 * registry, or a splash otherwise. Registration values are read and written under one HKLM key,
 * with "-1" standing for absent or unreadable.
 */
using System;
using System.Windows;
using System.Threading;
using System.Security.Principal;
using System.ServiceProcess;
using System.Diagnostics;
using Telmetra.Data;
using Telmetra.Lib;
using Microsoft.Win32;

namespace Telmetra.UI
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// StartMainApp sets this to 1 when registration values are missing and the login path is
		/// taken.
		/// </summary>
		public int AppState;
		public bool AppWithDebugFlag;
		public IpcChannel IpcChannel;
		public string AuthToken;
		/// <summary>
		/// Registry.GetValue and SetValue take a full key path that starts with the hive name, so
		/// every property below resolves under this root.
		/// </summary>
		public string RegKeyRoot = "HKEY_LOCAL_MACHINE\\Software\\Telmetra\\telmetra";
		public long TotalStorageFound;
		public SyncDb m_SyncDb;

		/// <summary>
		/// Kept in a static field so the named semaphore stays referenced for the process's
		/// lifetime; only its existence matters, not its count.
		/// </summary>
		private static Semaphore singleInstanceWatcher;
		private static bool createdNew;

		public bool IsRunningAsAdmin { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }

		/// <summary>
		/// Returns 0 when the service is already running or starts now, and -1 after showing an
		/// error box.
		/// </summary>
		public int CheckAndRunService()
		{
			if (this.IsServiceRunning())
				return 0;

			if (StartService())
				return 0;

			MessageBox.Show(this.MainWindow, "Failed to start Telmetra Service", "Telmetra", MessageBoxButton.OK, MessageBoxImage.Error);
			return -1;
		}

		public bool IsServiceRunning()
		{
			try
			{
				// Any failure, such as the service not being installed, is caught and reported as
				// not running.
				using (ServiceController sc = new ServiceController("Telmetra"))
				{
					return sc.Status == ServiceControllerStatus.Running;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		public string GetRegString(string name)
		{
			try
			{
				// Returns the "-1" default when the key exists but the name does not, and null
				// when the key itself is absent; both cases, and any exception, come back as "-1".
				var value = Registry.GetValue(this.RegKeyRoot, name, "-1");
				return value == null ? "-1" : value.ToString();
			}
			catch
			{
				return "-1";
			}
		}

		public void SetRegString(string name, string val)
		{
			// Writing under HKLM needs write access there, and SetValue creates the key if it is
			// absent.
			Registry.SetValue(this.RegKeyRoot, name, val, RegistryValueKind.String);
		}

		public string UserName
		{
			get
			{
				return GetRegString("UserName");
			}
			set
			{
				SetRegString("UserName", value);
			}
		}

		public string MachineId
		{
			get
			{
				return GetRegString("MachineId");
			}
			set
			{
				SetRegString("MachineId", value);
			}
		}

		public string MachineToken
		{
			get
			{
				return GetRegString("MachineToken");
			}
			set
			{
				SetRegString("MachineToken", value);
			}
		}

		public string SessionKey
		{
			get
			{
				return GetRegString("SessionKey");
			}
			set
			{
				SetRegString("SessionKey", value);
			}
		}

		public string SessionKey2
		{
			get
			{
				return GetRegString("SessionKey2");
			}
			set
			{
				SetRegString("SessionKey2", value);
			}
		}

		private void StartOrShowUI()
		{
			// Initial count 0 and maximum 1; only createdNew is used, which is true just for the
			// first process to create this name.
			singleInstanceWatcher = new Semaphore(0, 1, "{4FA81D32-07AB-437F-B7A8-2B86BF17821B}", out createdNew);

			if (createdNew)
			{
				StartMainApp();

				return;
			}
			// A later instance finds another process with the same name, restores and focuses its
			// main window, then exits itself.
			var current = Process.GetCurrentProcess();
			foreach (Process process in Process.GetProcessesByName(current.ProcessName))
			{
				if (process.Id != current.Id)
				{
					NativeMethods.SetForegroundWindow(process.MainWindowHandle);

					NativeMethods.ShowWindow(process.MainWindowHandle, WindowShowStyle.Restore);

					break;
				}
			}
			Environment.Exit(0);
		}

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			if (e.Args.Length == 0)
			{
				StartOrShowUI();
				return;
			}

			if (e.Args[0] == "/startservice")
			{
				StartService();
				Environment.Exit(0);
				return;
			}

			// Any other argument, such as the tray's "/about", shows the UI as no argument does.
			if (e.Args[0] == "/debug")
			{
				this.AppWithDebugFlag = true;
			}
			StartOrShowUI();
		}

		public bool StartService()
		{
			if (this.IsRunningAsAdmin)
			{
				try
				{
					using (var service = new ServiceController("Telmetra"))
					{
						var timeout = TimeSpan.FromSeconds(10);

						if (service.Status != ServiceControllerStatus.Running)
						{
							service.Start();
							// WaitForStatus throws after 10 seconds if the service is not yet
							// running; the catch turns that into false.
							service.WaitForStatus(ServiceControllerStatus.Running, timeout);
							return true;
						}
						return true;
					}
				}
				catch (Exception)
				{
					return false;
				}
			} else
			{
				// Without admin rights, this relaunches itself with "runas" and "/startservice"
				// and blocks until that copy exits; the result is whether the service runs then.
				// Declining the elevation prompt throws, which is caught as false.
				var startInfo = new ProcessStartInfo();
				startInfo.UseShellExecute = true;
				startInfo.WorkingDirectory = Environment.CurrentDirectory;
				startInfo.FileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
				startInfo.Verb = "runas";
				startInfo.Arguments = "/startservice";
				try
				{
					var p = Process.Start(startInfo);
					p.WaitForExit();
					return IsServiceRunning();
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		private void StartMainApp()
		{
			// If any one of these four values is missing, the login path is taken; SessionKey2 is
			// not checked here.
			if (UserName == "-1" || MachineId == "-1" || MachineToken == "-1" || SessionKey == "-1")
			{
				AppState = 1;

				try
				{
					// Without admin rights, this relaunches elevated with no arguments and exits,
					// whether or not the relaunch started.
					if (!this.IsRunningAsAdmin)
					{
						var startInfo = new ProcessStartInfo();
						startInfo.UseShellExecute = true;
						startInfo.WorkingDirectory = Environment.CurrentDirectory;
						startInfo.FileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
						startInfo.Verb = "runas";
						try
						{
							Process.Start(startInfo);
						}
						catch (Exception)
						{
						}
						Environment.Exit(0);
					}
					else
					{
						var win = new LoginWindow();
						win.Show();
						win.Activate();
					}
				}
				catch (Exception )
				{
				} 
			}
			else
			{
				var splash = new Splash();
				splash.Show();
				splash.Activate();
			}
		}
	}
}
