/*
 * Runs the Windows service that authenticates the machine, tracks its licence and settings, and
 * starts and watches an imbackup child process for backups and restores. OnStart starts
 * ServiceMain on a background thread. ServiceMainLoop sets up the shared memory, the sync db and
 * the IControl server, then polls every m_dwWaitTime ms: it gets or renews the auth token,
 * rebuilds the machine client and the upload manager whenever the token changes, and runs the
 * periodic checks. StartOnlineBackup and StartRestore set m_oBackupProcess and refuse while it is
 * set, and OnBackupExited clears it. Pause, resume and abort only write state and flags into the
 * shared control block for imbackup to act on. OnStop aborts the child and signals the loop's stop
 * event.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;

using Telmetra.Lib;
using Telmetra.Data;
using Telmetra.Data.IPC;
using Telmetra.Data.WebApi;
using Telmetra.Data.nisUpdate;
using Telmetra.Data.nisUpdate.IPC;

namespace Telmetra.Service 
{
	partial class TelmetraWinService : ServiceBase, Telmetra.Data.IPC.IControl
	{
		/// <summary>
		/// Set once by OnStart; while it is non-null OnStart starts no second loop, and OnStop
		/// joins this thread.
		/// </summary>
		Thread m_MainThread;
		Thread m_UploadThread;
		/// <summary>
		/// Result of the last authentication: -2 at start, 0 after a successful one, otherwise the
		/// server's error code. StartOnlineBackup refuses to run unless it equals NoError.
		/// </summary>
		ErrorCodes m_AuthErrorCode;

		/// <summary>
		/// Written only by PauseBackup and read back by ResumeBackup.
		/// </summary>
		BackupProcessStates m_BackupProcessStateBeforePause;

		SyncDb m_SyncDb;

		UploadManager m_UploadManager;

		/// <summary>
		/// Manual-reset event that ServiceMainLoop creates unsignalled. The loop waits on it with a
		/// timeout each pass, and OnStop sets it to end the loop.
		/// </summary>
		unsafe void* m_hGlobalStopper;
		/// <summary>
		/// Unnamed mutex, not owned at creation, that lets only one caller at a time renew the
		/// token in GetAuthToken.
		/// </summary>
		unsafe void* m_hAuthMutex;

		ClientSettings m_Settings;
		LicenseInfo m_LicenseInfo;
		BwMachineClient m_BwMachineClient;

		/// <summary>
		/// Poll interval of the main loop in milliseconds. It starts at 2000 and GetAuthToken
		/// raises it to 30000 once the licence is reported as expired.
		/// </summary>
		uint m_dwWaitTime;

		/// <summary>
		/// True until DoHealthChecks has sent the client version to the server once.
		/// </summary>
		bool m_bUpdateVersion;

		DateTime m_LastReportTime;

		DateTime m_NextTimeSync;
		/// <summary>
		/// Seconds that the server clock is ahead of local UTC, set by SyncTime. It is added to
		/// local time when checking the backup schedule and when stamping saved settings.
		/// </summary>
		long m_TimeDiff;

		DateTime m_LastLicenseNotif;

		/// <summary>
		/// Grows by one with each expiry notice, which spaces the notices further apart; see
		/// GetAuthToken.
		/// </summary>
		int m_LicenseErrorCount;

		DateTime m_LastLogOpenTime;
		LogLevel m_LogLevel;
		Logging m_Logger;

		/// <summary>
		/// The running imbackup process, or null when none is tracked.
		/// </summary>
		Process m_oBackupProcess;

		/// <summary>
		/// Bits that remember which one-off log messages have already been written, so each is
		/// logged once until its bit is cleared.
		/// </summary>
		Flags32 m_ReportingFlags;

		int m_iBackupProcessExitCode;
		/// <summary>
		/// Set by OnBackupExited; the main loop clears it and then runs DoPostBackupWork on its own
		/// thread.
		/// </summary>
		bool m_bBackupFinished;

		bool m_bRegedWithUpdater;

		/// <summary>
		/// End time of the last backup. An automatic start waits until at least one minute after
		/// it.
		/// </summary>
		DateTime m_LastBackupEndTime;

		DateTime m_AuthTokenTime;
		/// <summary>
		/// Cached token together with the time it was obtained, in m_AuthTokenTime; it is renewed
		/// once it is 3599 seconds old.
		/// </summary>
		string m_AuthToken;

		IpcChannel m_IpcChannel;
		/// <summary>
		/// Server that passes IControl calls in to this object.
		/// </summary>
		Server m_IpcServer;
		public unsafe TelmetraWinService()
		{
			// If any step below throws, the finally block disposes the half-built service before
			// the exception leaves the constructor.
			bool bCreated = false;
			try
			{
				InitializeComponent();
				
				m_LogLevel = LogLevel.Debug;

				m_MainThread = null;
				m_UploadThread = null;
				m_SyncDb = null;
				m_oBackupProcess = null;
				m_LicenseInfo = null;
				m_BwMachineClient = null;
				m_Settings = null;
				m_dwWaitTime = 2000; //ms
				m_LicenseErrorCount = 0;
				m_LastLicenseNotif = DateTime.MinValue;

				m_LastReportTime = DateTime.MinValue;

				m_AuthTokenTime = DateTime.MinValue;

				m_LastBackupEndTime = DateTime.MinValue;

				m_NextTimeSync = DateTime.MinValue;
				m_TimeDiff = 0;

				m_hGlobalStopper = null;
				m_ReportingFlags = new Flags32();

				m_bUpdateVersion = true;

				m_bBackupFinished = false;

				m_bRegedWithUpdater = false;

				m_hAuthMutex = NativeMethods.CreateMutexW(IntPtr.Zero, 0, IntPtr.Zero);
				m_AuthToken = null;

				m_AuthErrorCode = (ErrorCodes)(-2);

				m_IpcChannel = new IpcChannel(true);
				m_IpcServer = new Server(this);

                m_Logger = new Logging();

                String logFilePath = string.Format("{0}\\imservice.log", PathUtils.TelmetraDataPath);
				
				m_Logger.Open(logFilePath, m_LogLevel);
				Logging.SetSingleton(m_Logger);

				Logging.Info("Service object created");

				m_LastLogOpenTime = DateTime.Now;
			
				bCreated = true;
			}
			finally
			{
				if (bCreated == false)
				{
					Dispose();
				}
			}
		}

		/// <summary>
		/// Returns the cached token and renews it when there is none or it is at least 3599 s old.
		/// Only the renewing path takes the mutex, waiting up to 300000 ms (5 minutes) and
		/// returning null on timeout, and that path releases it at the end. A valid cached token is
		/// returned without locking. On InvalidLicense authentication is tried again after
		/// FixSession succeeds. On ExpiredLicense the licence is marked present but invalid,
		/// polling slows to 30 s, and notifications are issued at growing intervals. An exception
		/// clears the token, so the caller gets null.
		/// </summary>
		public unsafe virtual string GetAuthToken()
		{
			bool bTimeOut = false;
			unsafe
			{
				AuthResponse resp;

				TimeSpan diff = DateTime.Now - m_AuthTokenTime;
				

				if (m_AuthToken == null || diff.TotalSeconds >= 3599)
				{
					bTimeOut = true;
					if (NativeMethods.WaitForSingleObject(m_hAuthMutex, 300000) == NativeMethods.WAIT_TIMEOUT)
					{
						return null;
					}
				}				

				while (true)
				{
					try
					{
						if (bTimeOut)
						{
							// Checked again once the mutex is held.
							if (m_AuthToken == null || diff.TotalSeconds >= 3599)
							{
								Logging.Debug("Calling AuthenticateMachine");

								resp = AuthmClient.AuthenticateMachine();

								if (resp.Status == "Ok")
								{
									// The session key and licence expiry from the response are
									// stored before the token is cached.
									Settings.SessionKey = resp.SessionKey;
									Settings.LicExpiry = resp.LicExpiry;

									Logging.Debug("Authentication status Ok");

									m_AuthToken = resp.Token;

									m_AuthTokenTime = DateTime.Now;
									m_AuthErrorCode = 0;
								}
								else
								{
									Logging.Error("Authentication error {0}, {1}", resp.Error, resp.ErrorMessage);

									m_AuthErrorCode = resp.Error;

									if (resp.Error == ErrorCodes.InvalidLicense)
									{
										if (FixSession())
										{
											continue;
										}
									}
									else if (resp.Error == ErrorCodes.ExpiredLicense)
									{
										m_dwWaitTime = 30000;
										m_IpcChannel.License.Valid = false;
										m_IpcChannel.License.Present = true;

										// Each notice needs a longer gap since the last one, 0.75
										// h per earlier notice. With a count of 0 the first notice
										// goes out at once, a count of 1 needs 45 minutes, and a
										// count of 2 needs 1.5 hours. m_LastLicenseNotif starts at
										// MinValue, so the first expiry always notifies.
										double hours = m_LicenseErrorCount * 0.75;

										if (m_LastLicenseNotif < DateTime.Now.AddHours(hours * -1))
										{
											m_LicenseErrorCount++;
											m_LastLicenseNotif = DateTime.Now;

											DateTimeOffset expDateTimeOffset = new DateTimeOffset();

											string strWhen;
											if (resp.License != null)
											{
												expDateTimeOffset = resp.License.GetDateTime(resp.License.ExpiryDate);

												strWhen = string.Format("since {0}", expDateTimeOffset.ToLocalTime());
												// Seconds since 1970-01-01 UTC. This is the form in
												// which Settings.LicExpiry is stored and read back
												// below.
												TimeSpan ts = expDateTimeOffset.ToUniversalTime() - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.FromSeconds(0));
												hours = ts.TotalSeconds;

												Settings.LicExpiry = Convert.ToInt64(ts.TotalSeconds);
												Logging.Debug("LicExpiry {0}", ts.TotalSeconds);
											}
											else if (Settings.LicExpiry > 0)
											{
												TimeSpan ts = TimeSpan.FromSeconds(0);
												// Here the stored epoch seconds are put in hours and
												// added to 1970-01-01 UTC to rebuild the expiry
												// date.
												hours = Convert.ToDouble(Settings.LicExpiry);

												DateTimeOffset offset = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.FromSeconds(0));
												expDateTimeOffset = offset.AddSeconds(hours);

												strWhen = string.Format("since {0}", expDateTimeOffset.ToLocalTime());
											}
											else
											{
												strWhen = "since unknown time";
											}

											string details = string.Format("Your Telmetra license has expired {0}. Please renew your license.", strWhen);

											// The same text is queued twice and differs only in
											// the last constructor argument.
											m_SyncDb.AddNotification(new Notification(NotificationType.Error, "Telmetra License Expired", details, true));
											m_SyncDb.AddNotification(new Notification(NotificationType.Error, "Telmetra License Expired", details, false));

											Logging.Debug("Issued notif [{0}]", details);
										}
									}
								}
							}
						}			
						// The loop ends after one attempt whatever the result; only the
						// InvalidLicense path above goes round again.
						break;
					}
					catch (Exception ex)
					{
						Logging.Debug("Authentication exception {0}", ex);

						m_AuthToken = null;
						break;
					}		
				}

				// The mutex is released only on the path that took it.
				if (bTimeOut)
				{
					NativeMethods.ReleaseMutex(m_hAuthMutex);
				}

			}
			return m_AuthToken;
		}

		/// <summary>
		/// Rejects null with -1. Otherwise it stores the settings in the sync db, makes them
		/// current and stamps SettingsTime with server-adjusted time. That stamp makes SyncSettings
		/// see the local copy as newer and push it to the server.
		/// </summary>
		public virtual int SaveSettings(ClientSettings settings)
		{
			Logging.Debug("Save Settings Requested");

			unsafe
			{
				if (settings == null)
				{
					Logging.Debug("Rejecting Null settings");
					return -1;
				}

				try
				{
					m_SyncDb.SaveSettings(settings);
					m_Settings = settings;

					// For example, with m_TimeDiff at 30 the stamp is 30 seconds ahead of the
					// local clock.
					Settings.SettingsTime = DateTime.Now.AddSeconds(Convert.ToDouble(m_TimeDiff));

					Logging.Debug("Settings saved, time updated");

					return (int)CuiErrors.CUI_ERROR_OK;
				}
				catch(Exception ex)
				{
					Logging.Debug("Error saving settings {0}", ex);

					return (int)CuiErrors.CUI_ERROR_FAIL;
				}
			}
		}

		/// <summary>
		/// A backup is refused as already in progress when a child is tracked, when the engine is
		/// not Off, or when the backup state is between start and end. After that it needs a
		/// NoError authentication and a licence that is present and valid. It then resets the
		/// control flags and launches imbackup from the entry assembly's folder, with a fixed id
		/// argument and /manual or /auto.
		/// </summary>
		public virtual int StartOnlineBackup(bool bManual)
		{
			if (m_oBackupProcess != null)
			{
				return (int)CuiErrors.CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS;
			}

			// Refused while StartRestore's Converting state or any other non-Off engine state is
			// set.
			if (m_IpcChannel.Engine.EngineState != EngineStates.Off)
			{
				return (int)CuiErrors.CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS;
			}

			if (m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Off &&
    			m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Finished &&
				m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Aborted &&
				m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Error)
			{
				return (int)CuiErrors.CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS;
			}

			if (m_AuthErrorCode != ErrorCodes.NoError)
			{
				Logging.Debug("Client not authenticated, cannot start backup");
				return (int)CuiErrors.CUI_ERROR_AUTH_FAILED;
			}

			if (!m_IpcChannel.License.Present)
			{
				Logging.Debug("License is not present for this machine, will not start backup");
				return (int)CuiErrors.CUI_ERROR_LICENSE_NOT_PRESENT;
			}

			if (!m_IpcChannel.License.Valid)
			{
				Logging.Debug("Machine license is not valid, expiry={0}", m_IpcChannel.License.ExpiryDate);
				return (int)CuiErrors.CUI_ERROR_LICENSE_NOT_VALID;
			}

			m_IpcChannel.Control.Reset();

			string strImbackupPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\imbackup.exe";
			string strArgs = string.Format("{0} {1}", "{B15468D5-E854-4D30-A8BE-14DA6DAC93F9}", bManual ? "/manual" : "/auto");

			Logging.Debug("Starting backup in {0} mode", bManual ? "manual" : "auto");

			try
			{
				Process proc = Process.Start(new ProcessStartInfo(strImbackupPath, strArgs));
				m_oBackupProcess = proc;
				// The Exited handler is attached before EnableRaisingEvents is set, so it fires
				// also for a process that has already ended. OnBackupExited clears
				// m_oBackupProcess, which allows the next start.
				m_oBackupProcess.Exited += OnBackupExited;
				proc.EnableRaisingEvents = true;
				return (int)CuiErrors.CUI_ERROR_OK;
			}
			catch (Exception e)
			{
				Logging.Debug("Exception Starting Backup\n{0}", e);
				return (int)CuiErrors.CUI_ERROR_FAIL;
			}
		}

		public virtual int StartDvdBackup()
		{
			return (int)CuiErrors.CUI_ERROR_FAIL;
		}

		public virtual int StartUsbBackup()
		{
			return (int)CuiErrors.CUI_ERROR_FAIL;
		}

		/// <summary>
		/// Only requests the pause: imbackup reads the PauseBackup flag from shared memory, and OK
		/// is returned without waiting for it.
		/// </summary>
		public virtual int PauseBackup()
		{
			Logging.Debug("Received PauseBackup IPC command");

			// Saves the current state so ResumeBackup can restore it. Pausing again keeps the state
			// saved by the first pause.
			if (m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Pausing && m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Paused)
				m_BackupProcessStateBeforePause = m_IpcChannel.Engine.BackupProcessState;
			m_IpcChannel.Engine.BackupProcessState = BackupProcessStates.Pausing;
			m_IpcChannel.Control.PauseBackup = 1;
			return (int)CuiErrors.CUI_ERROR_OK;
		}

		public virtual int ResumeBackup()
		{
			Logging.Debug("Received ResumeBackup IPC command");

			// Puts back the state saved by the first PauseBackup before signalling imbackup.
			m_IpcChannel.Engine.BackupProcessState = m_BackupProcessStateBeforePause;
			m_IpcChannel.Control.ResumeBackup = 1;
			return (int)CuiErrors.CUI_ERROR_OK;
		}

		public virtual int AbortBackup()
		{
			Logging.Debug("Received AbortBackup IPC command");

			// Shown as Aborting until imbackup ends; OnBackupExited keeps Aborted and Error states
			// and sets any other state to Finished.
			m_IpcChannel.Engine.BackupProcessState = BackupProcessStates.Aborting;
			m_IpcChannel.Control.AbortProcess = 1;
			return (int)CuiErrors.CUI_ERROR_OK;
		}

		/// <summary>
		/// Uses the same guards as StartOnlineBackup but without the authentication check. It
		/// clears the three control flags one by one and sets EngineState to Converting before the
		/// launch, so a backup cannot start meanwhile; the state goes back to Off if the launch
		/// throws. The same exit handler as for backups tracks the child.
		/// </summary>
		public virtual int StartRestore()
		{
			Console.WriteLine("Start Restore requested");

			if (m_oBackupProcess != null)
			{
				return (int)CuiErrors.CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS;
			}

			if (m_IpcChannel.Engine.EngineState != EngineStates.Off)
			{
				return (int)CuiErrors.CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS;
			}

			if (!m_IpcChannel.License.Present)
			{
				Logging.Debug("License is not present for this machine, will not start backup");
				return (int)CuiErrors.CUI_ERROR_LICENSE_NOT_PRESENT;
			}

			if (!m_IpcChannel.License.Valid)
			{
				Logging.Debug("Machine license is not valid, expiry={0}", m_IpcChannel.License.ExpiryDate);
				return (int)CuiErrors.CUI_ERROR_LICENSE_NOT_VALID;
			}

			m_IpcChannel.Control.ResumeBackup = 0;
			m_IpcChannel.Control.AbortProcess = 0;
			m_IpcChannel.Control.PauseBackup = 0;

			string strImbackupPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\imbackup.exe";
			// The restore launch passes its own fixed id and /ui to the same executable.
			string strArgs = string.Format("{0} /ui", "{13378C74-9766-47F0-A7F6-FB47C21CC571}");

			Logging.Debug("Starting restore process");

			try
			{
				m_IpcChannel.Engine.RestoreProcessState = RestoreProcessStates.Off;
				m_IpcChannel.Engine.EngineState = EngineStates.Converting;

				Process proc = Process.Start(new ProcessStartInfo(strImbackupPath, strArgs));
				m_oBackupProcess = proc;
				m_oBackupProcess.Exited += OnBackupExited;
				proc.EnableRaisingEvents = true;

				return (int)CuiErrors.CUI_ERROR_OK;
			}
			catch(Exception e)
			{
				m_IpcChannel.Engine.EngineState = EngineStates.Off;

				Console.WriteLine("Error starting restore process {0}", e);

				Logging.Debug("Exception starting restore\n{0}", e);
				return (int)CuiErrors.CUI_ERROR_FAIL;
			}
		}

		public virtual int PauseRestore()
		{
			return (int)CuiErrors.CUI_ERROR_FAIL;
		}

		public virtual int ResumeRestore()
		{
			return (int)CuiErrors.CUI_ERROR_FAIL;
		}

		public virtual int AbortRestore()
		{
			return (int)CuiErrors.CUI_ERROR_FAIL;
		}

		protected override void OnStart(string[] args)
		{
			Logging.Debug("Service OnStart called");

			// Guards against a second main thread if OnStart is called again.
			if (m_MainThread == null)
			{
				Logging.Debug("Starting service main thread");

				Thread threadMain = new Thread(new ThreadStart(ServiceMain));

				m_MainThread = threadMain;
				{
					// Background thread, so it does not keep the process alive on its own.
					threadMain.IsBackground = true;
					m_MainThread.Name = "ServiceMain";
					m_MainThread.Start();
				}
			}
		}

		protected override void OnContinue()
		{
		}

		protected override void OnPause()
		{
		}

		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			Logging.Debug("Power Event {0}", powerStatus);
			// Returning true accepts the power event.
			return true;
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			Logging.Debug("Session Change Event Event: {0}, SessionId {1}", changeDescription.Reason, changeDescription.SessionId);
		}

		protected override void OnShutdown()
		{
			Logging.Debug("OS shutting down");
		}

		/// <summary>
		/// Body of the main thread. Any exception from the loop is logged instead of escaping the
		/// thread.
		/// </summary>
		protected void ServiceMain()
		{
			try
			{
				ServiceMainLoop();
			}
			catch (Exception ex)
			{
				Logging.Error("Service crashed\n{0}\n{1}", ex, ex.StackTrace);
			}

			// The log is closed only after ServiceMainLoop returns or throws. Logging after this
			// point has no open file.
			m_Logger.Close();
		}

		/// <summary>
		/// Sets up the shared memory, sync.db, the settings, the cached licence and the IControl
		/// server, then works every m_dwWaitTime ms until OnStop sets m_hGlobalStopper. A failed
		/// pass is logged and the next one runs.
		/// </summary>
		protected unsafe void ServiceMainLoop()
		{
			// Unhandled exceptions on any thread are written to a crash file by
			// OnUnhandledException.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			m_Logger.AutoFlush = true;

			m_hGlobalStopper = NativeMethods.CreateEventW(IntPtr.Zero, 1, 0, IntPtr.Zero);

			try
			{
				int nResult = m_IpcChannel.Initialize();
				// This early return and the one below still run the finally block, which stops the
				// IPC server and closes the channel and db.
				if (nResult != Errors.NoError)
				{
					Logging.Error("Shared memory initialization failed, {0}", nResult);
					return;
				}

				m_SyncDb = new SyncDb();
				if (!m_SyncDb.OpenDb())
				{
					Logging.Error("Could not open the sync db");
					return;
				}

				// Runs before GetSettings so that legacy settings, once converted, are the ones
				// loaded.
				MigrateSettings();

				m_Settings = m_SyncDb.GetSettings();
				m_Logger.AdjustLogLevel(m_Settings);

				m_LicenseInfo = m_SyncDb.GetLicense();
				// A licence cached from an earlier run fills the shared block before the server is
				// asked.
				if (m_LicenseInfo != null)
				{
					UpdateIpcLicense();
				}

				m_IpcServer.Start();

				// Adopts an imbackup left running from a previous service process, so its exit is
				// still tracked.
				CheckRunningBackupOnStartup();

				Logging.Info("Service main loop started");

				string strToken = null;
				// The licence is asked for again on each pass until CheckLicense succeeds, and
				// again after every token change.
				bool bLicenseChecked = false;

				while (NativeMethods.WaitForSingleObject(m_hGlobalStopper, m_dwWaitTime) == NativeMethods.WAIT_TIMEOUT)
				{
					try
					{
						string token = GetAuthToken();

						if (token != null && token != strToken)
						{
							// A new token: the server client takes it, the licence is checked
							// again, and the upload manager, which keeps the token it was made
							// with, is made again.
							strToken = token;

							if (m_BwMachineClient == null)
							{
								m_BwMachineClient = new BwMachineClient(token);
							}
							else
							{
								m_BwMachineClient.SetToken(token);
							}

							bLicenseChecked = false;
							StopUploadManager();
						}

						// Without a token, the upload manager and the server checks are skipped,
						// but auto backup, updater registration and post-backup work still run.
						if (token != null)
						{
							if (!bLicenseChecked)
							{
								bLicenseChecked = CheckLicense();
							}

							if (m_UploadManager == null)
							{
								StartUploadManager(token);
							}

							DoHealthChecks();
						}

						CheckAutoBackup();

						nisUpdateRegStatusCheck();

						// The flag is set on the process exit event's thread, so post-backup work
						// runs here and not in that handler.
						if (m_bBackupFinished)
						{
							m_bBackupFinished = false;
							DoPostBackupWork();
						}

						// A new service log every day; the last one is kept as imservice.log.old.
						if (m_LastLogOpenTime.AddDays(1) < DateTime.Now)
						{
							m_Logger.Rotate();
							m_LastLogOpenTime = DateTime.Now;
						}
					}
					catch (Exception ex)
					{
						Logging.Error("Service loop error\n{0}", ex);
					}
				}

				Logging.Info("Service main loop stopping");
			}
			finally
			{
				// Teardown runs in this order whether the loop ended normally or setup failed.
				StopUploadManager();

				m_IpcServer.Stop();
				m_IpcChannel.Close();

				if (m_SyncDb != null)
				{
					m_SyncDb.CloseDb();
				}
			}
		}

		/// <summary>
		/// Ends a running imbackup (asked to abort, killed after 10 s) and then the main loop,
		/// waiting up to 60 s for it.
		/// </summary>
		protected override unsafe void OnStop()
		{
			Logging.Debug("Service OnStop called");

			Process proc = m_oBackupProcess;
			if (proc != null)
			{
				// Unhooked first so OnBackupExited does not run while the service shuts down.
				proc.Exited -= OnBackupExited;

				if (m_IpcChannel.Control != null)
				{
					m_IpcChannel.Control.AbortProcess = 1;
				}

				// imbackup has 10000 ms to react to AbortProcess before it is killed.
				if (!proc.WaitForExit(10000))
				{
					Logging.Debug("Killing backup process {0}", proc.Id);
					proc.Kill();
				}
			}

			Thread thread = m_MainThread;
			if (thread != null)
			{
				// The loop makes its stop event first, so the event is set again until the
				// thread has ended.
				for (int i = 0; i < 300 && !thread.Join(200); i++)
				{
					if (m_hGlobalStopper != null)
					{
						NativeMethods.SetEvent(m_hGlobalStopper);
					}
				}
			}
		}

		/// <summary>
		/// Builds a manager with the given token and runs its ThreadMain on a named background
		/// thread. It passes callbacks for its own stop and for a long disconnection.
		/// </summary>
		private void StartUploadManager(string token)
		{
			UploadManager manager = new UploadManager(token, m_IpcChannel);
			manager.NotifyUploadManagerStopped = OnUploadManagerStopped;
			manager.NotifyDisconnectTimeout = OnDisconnectTimeout;

			m_UploadManager = manager;

			m_UploadThread = new Thread(new ThreadStart(manager.ThreadMain));
			m_UploadThread.IsBackground = true;
			m_UploadThread.Name = "UploadManager";
			m_UploadThread.Start();
		}

		/// <summary>
		/// The stop is repeated until the thread has ended, as the thread makes its stop event
		/// only when it starts.
		/// </summary>
		private void StopUploadManager()
		{
			UploadManager manager = m_UploadManager;
			Thread thread = m_UploadThread;

			// Does nothing when no manager is running, so calling it from both the loop and its
			// finally block is harmless.
			if (manager != null && thread != null)
			{
				do
				{
					manager.StopUploadManager();
				} while (!thread.Join(200));

				// Clears and disposes the manager here as well, in case its own stop callback did
				// not run.
				OnUploadManagerStopped();
			}
		}

		/// <summary>
		/// Called by StopUploadManager and by the manager's own callback. The field is read into a
		/// local and nulled before disposal, so the main loop builds a new manager on the next pass
		/// and a second call finds nothing to dispose.
		/// </summary>
		protected void OnUploadManagerStopped()
		{
			Logging.Debug("Upload Manager stopped");

			try
			{
				UploadManager manager = m_UploadManager;
				m_UploadManager = null;

				if (manager != null)
				{
					manager.Dispose();
				}
			}
			catch (Exception e)
			{
				Logging.Error("UploadManager Eror {0}", e);
			}
		}

		/// <summary>
		/// since is a _time64 value in epoch seconds. It only raises LongTermDisconnected when a
		/// child is tracked, the engine is not Off and the backup is between start and end. For
		/// example, with since 7200 seconds ago the log shows 7200.
		/// </summary>
		protected unsafe void OnDisconnectTimeout(long since)
		{
			if (m_oBackupProcess != null)
			{
				if (m_IpcChannel.Engine.EngineState != EngineStates.Off)
				{
					if (m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Off &&
						m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Finished &&
						m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Aborted &&
						m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Error)
					{
						long time = NativeMethods._time64(IntPtr.Zero) - since;

						Logging.Debug("Will abort backup after long term disconnection, disconnected since {0} seconds", time);

						m_IpcChannel.Control.LongTermDisconnected = 1;
					}
				}
			}
		}
	}

	/// <summary>
	/// Win32 and C runtime imports with handles kept as raw pointers. WAIT_TIMEOUT is the value
	/// WaitForSingleObject returns when the wait elapses without a signal.
	/// </summary>
	internal static unsafe class NativeMethods
	{
		public const uint WAIT_TIMEOUT = 258;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern void* CreateMutexW(IntPtr lpMutexAttributes, int bInitialOwner, IntPtr lpName);

		[DllImport("kernel32.dll")]
		public static extern uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);

		[DllImport("kernel32.dll")]
		public static extern int ReleaseMutex(void* hMutex);

		/// <summary>
		/// Called with a null pointer, returns the current time in seconds since 1970-01-01 UTC.
		/// </summary>
		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern long _time64(IntPtr timer);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern void* CreateEventW(IntPtr lpEventAttributes, int bManualReset, int bInitialState, IntPtr lpName);

		[DllImport("kernel32.dll")]
		public static extern int SetEvent(void* hEvent);
	}
}
