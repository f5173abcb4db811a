/*
 * Holds the periodic work of the service loop: adopting a running imbackup, starting scheduled and
 * first-time backups, reporting status to the server and running its commands, and keeping the
 * clock offset, settings and licence in step with the server. It also recovers the session,
 * registers the service with nisUpdate, handles backup exit and writes crash reports. ReportStatus
 * sends the engine state from shared memory and gets settings and commands back; it passes the
 * first command to the same IControl methods the IPC server calls. SyncSettings copies whichever
 * side has the newer timestamp. OnBackupExited runs on a process-event thread and passes
 * post-backup work to the main loop through m_bBackupFinished.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;

using Telmetra.Lib;
using Utilities = Telmetra.Lib.Utilities;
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
		/// Adopts the first imbackup process whose executable sits in the same directory as this
		/// service's and hooks its exit. imbackup processes run from other directories are ignored.
		/// </summary>
		private void CheckRunningBackupOnStartup()
		{
			Process[] backups = Processes.GetProcessesByName("imbackup");

			if (backups.Length > 0)
			{
				Process proc;
				string strProgramDir = Path.GetDirectoryName(Processes.ProgramPath(Process.GetCurrentProcess()));

				for (int i = 0; i < backups.Length; i++)
				{
					proc = backups[i];
					if (Path.GetDirectoryName(Processes.ProgramPath(proc)) == strProgramDir)
					{
						Logging.Debug("Got backup process running with pid {0}, connecting signals", proc.Id);

						m_oBackupProcess = proc;
						m_oBackupProcess.Exited += OnBackupExited;
						proc.EnableRaisingEvents = true;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Does nothing when settings are missing and logs once when auto backup is off. Before the
		/// first backup has completed, and with run-anytime set, it starts a backup as soon as one
		/// minute has passed since the last one ended and staging storage suffices, and then
		/// returns without consulting the schedule. Otherwise it starts a backup once the
		/// server-adjusted time reaches NextBackupStartTime.
		/// </summary>
		private unsafe void CheckAutoBackup()
		{
			ClientSettings settings = m_Settings;

			if (settings == null)
			{
				Logging.Debug("CheckAutoBackup -> Settings object is null");
			}
			else if (settings.EnableAutoBackup == false)
			{
				if(!m_ReportingFlags.IsSet((uint)ReportingFlag.AutoBackupNotEnabled))
				{
					m_ReportingFlags.Set((uint)ReportingFlag.AutoBackupNotEnabled);

					Logging.Debug("AutoBackup Not Enabled");
				}
			}
			else
			{
				if (!m_SyncDb.FirstBackupCompleted && 
					m_SyncDb.FirstBackupRunAnyTime && 
					m_oBackupProcess == null)
				{
					if (m_LastBackupEndTime.AddMinutes(1) < DateTime.Now &&
						Telmetra.Data.PathUtils.IsEnoughStageStorage())
					{
						Logging.Debug("CheckAutoBackup -> Starting backup, Run anytime");

						if (Telmetra.Data.PathUtils.IsEnoughStageStorage() == false)
						{
							if (!m_ReportingFlags.IsSet((uint)ReportingFlag.BackupDiscriptionNotEnoughSpace))
							{
								m_ReportingFlags.Set((uint)ReportingFlag.BackupDiscriptionNotEnoughSpace);

								string strMessage = string.Format("Due to low disk space on drive {1} scheduled backup is skipped at {0}", DateTime.Now, Path.GetPathRoot(PathUtils.TelmetraDataPath));
								const string strTitle = "Scheduled Backup Skipped";

								m_SyncDb.AddNotification(new Notification(NotificationType.Warning, strTitle, strMessage, true));
								m_SyncDb.AddNotification(new Notification(NotificationType.Warning, strTitle, strMessage, false));
							}
						}
						else
						{
							StartOnlineBackup(false);
						}

						return;
					}
				}

				long nextStart = m_Settings.NextBackupStartTime;

				long now = NativeMethods._time64(IntPtr.Zero);
				// For example, local 1000 plus m_TimeDiff 30 gives serverNow 1030; a nextStart of
				// 1040 is still in the future.
				long serverNow = m_TimeDiff + now;

				if (nextStart > serverNow)
				{
					// Logs only when the remaining seconds leave 1 after division by 500, for
					// example 501 or 1001, which keeps the message sparse.
					if ((nextStart - serverNow) % 500 == 1)
					{
						Logging.Debug("CheckAutoBackup -> Run time in future, {0}-{1}", nextStart, serverNow);
					}
				}
				else if (m_oBackupProcess != null)
				{
					// OnBackupExited clears this bit, so the message can appear once for each
					// backup.
					if(!m_ReportingFlags.IsSet((uint)ReportingFlag.AutoBackupRunning))
					{
						m_ReportingFlags.Set((uint)ReportingFlag.AutoBackupRunning);

						Logging.Debug("CheckAutoBackup -> Possibly backup already running");
					}
				}
				else
				{
					if (m_LastBackupEndTime.AddMinutes(1) > DateTime.Now)
					{
						Logging.Debug("CheckAutoBackup -> Delaying next backup start for {0}", DateTime.Now - m_LastBackupEndTime);
					}
					else if (Telmetra.Data.PathUtils.IsEnoughStageStorage() == false)
					{
						string strMessage = string.Format("Due to low disk space on drive {1} scheduled backup is skipped at {0}", DateTime.Now, Path.GetPathRoot(PathUtils.TelmetraDataPath));
						const string strTitle = "Scheduled Backup Skipped";

						m_SyncDb.AddNotification(new Notification(NotificationType.Warning, strTitle, strMessage, true));
						m_SyncDb.AddNotification(new Notification(NotificationType.Warning, strTitle, strMessage, false));

						// Moves the start time past now, so the skip and its notifications do not
						// repeat on every pass.
						RescheduleBackup();
					}
					else
					{
						Logging.Debug("CheckAutoBackup -> Starting backup");

						StartOnlineBackup(false);
					}
				}
			}
		}

		/// <summary>
		/// Runs only when the main loop holds a token. The version is sent once, and the clock is
		/// synced when m_NextTimeSync has passed, which is hourly after a success. Status is
		/// reported every pass, subject to ReportStatus's own throttle.
		/// </summary>
		private void DoHealthChecks()
		{
			if (m_bUpdateVersion)
			{
				m_bUpdateVersion = false;
				m_BwMachineClient.UpdateClientVersion();
			}

			if (m_NextTimeSync < DateTime.Now)
			{
				SyncTime();
			}

			ReportStatus();

			CheckTemplateSync();
		}

		/// <summary>
		/// Runs on the process event's thread. Error and Aborted states are kept and any other
		/// backup state becomes Finished. Nulling m_oBackupProcess allows the next start, and the
		/// stored end time makes the next automatic start wait a minute.
		/// </summary>
		private void OnBackupExited(object sender, EventArgs e)
		{
			int nExitCode = Processes.ExitCode(m_oBackupProcess);
			m_iBackupProcessExitCode = nExitCode;

			Logging.Debug("Backup process finished, Exit Code {0}", nExitCode);

			m_IpcChannel.Engine.EngineState = EngineStates.Off;
			if (m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Error && m_IpcChannel.Engine.BackupProcessState != BackupProcessStates.Aborted)
			{
				m_IpcChannel.Engine.BackupProcessState = BackupProcessStates.Finished;
			}

			m_bBackupFinished = true;

			if (m_oBackupProcess != null)
			{
				m_oBackupProcess.Dispose();
			}

			m_oBackupProcess = null;

			m_LastBackupEndTime = DateTime.Now;
			m_ReportingFlags.Clear((uint)ReportingFlag.AutoBackupRunning);
		}

		private unsafe void CheckTemplateSync()
		{
			long tmeNow = NativeMethods._time64(IntPtr.Zero);
			long tmeTemplSync = Settings.TemplSyncTime;

			if (tmeTemplSync < tmeNow - (24 * 60 * 60))
			{
				long tmeControlTemplBackup = Settings.TemplCheckTime;
			}
		}

		/// <summary>
		/// Reports every 15 s when the engine is Off and every 5 s otherwise. Progress is
		/// done/total bytes times 100: 250 of 1000 gives 25, and a total of 0 gives 0 without
		/// dividing. From each report only the first command is executed and acknowledged, and an
		/// unknown command is acknowledged without action.
		/// </summary>
		private void ReportStatus()
		{
			TimeSpan diff = DateTime.Now - m_LastReportTime;

			double interval;

			if (this.m_IpcChannel.Engine.EngineState == EngineStates.Off)
			{
				interval = 15.0;
			}
			else
			{
				interval = 5.0;
			}

			if (diff.TotalSeconds >= interval)
			{
				m_LastReportTime = DateTime.Now;

				var req = new StatusReportReq();

				req.IsBackupRunning = (this.m_IpcChannel.Engine.EngineState != EngineStates.Off);

				if (req.IsBackupRunning)
				{
					if (this.m_IpcChannel.Engine.BackupProcessState == BackupProcessStates.PauseInProgress)
					{
						req.BackupState = "Paused";
					}
					else
					{
						req.BackupState = "Running";
					}

					if (this.m_IpcChannel.Backup.FilesToWriteSize == 0)
					{
						req.BackupProgress = 0;
					}
					else
					{
						req.BackupProgress = (int)(this.m_IpcChannel.Backup.FilesToWriteSizeDone * 100 / this.m_IpcChannel.Backup.FilesToWriteSize);
					}
				}
				else
				{
					req.BackupState = "Idle";
				}

				req.BackupSize = Settings.LastBackupSize;

				// The settings timestamp in the answer drives SyncSettings; the commands follow.
				StatusReportResp status = m_BwMachineClient.ReportStatus(req);

				if (status.Status == "Ok")
				{
					SyncSettings(status.Settings);

					if (status.Commands.Count > 0)
					{
						var cmd = status.Commands[0];

						if (cmd.Command == "Start")
						{
							Logging.Info("Received StartBackup from user portal");
							StartOnlineBackup(true);
						}
						else if (cmd.Command == "Pause")
						{
							Logging.Info("Received PauseBackup from user portal");
							PauseBackup();
						}
						else if (cmd.Command == "Resume")
						{
							Logging.Info("Received ResumeBackup from user portal");
							ResumeBackup();
						}
						else if (cmd.Command == "Abort")
						{
							Logging.Info("Received AbortBackup from user portal");
							AbortBackup();
						}

						m_BwMachineClient.CommandExecuted(cmd.Id);
					}
				}
				else
				{
					Logging.Debug("Error reporting status {0}, {1}", status.Error, status.ErrorMessage);
				}
				
			}
		}

		/// <summary>
		/// GetServerTime returning MinValue is taken as a failure: the old offset stays, and since
		/// m_NextTimeSync is unchanged the sync is tried again on the next pass. For example,
		/// server 12:00:30 against local 12:00:00 gives an offset of 30.
		/// </summary>
		private void SyncTime()
		{
			TimeClient client = new TimeClient();
			DateTimeOffset serverTime = client.GetServerTime();
			DateTimeOffset now = DateTimeOffset.UtcNow;
			
			if(client is IDisposable)
			{
				((IDisposable)client).Dispose();
			}
			
			if (serverTime != DateTimeOffset.MinValue)
			{
				TimeSpan diff = serverTime - now;
				m_TimeDiff = Convert.ToInt64(diff.TotalSeconds);

				m_NextTimeSync = DateTime.Now.AddHours(1);
			}
		}

		/// <summary>
		/// Compares the local settings time with the server's. Equal times do nothing. If the local
		/// copy is newer it is pushed, or, when there is no local copy, the server copy is pulled;
		/// if neither exists, the local time is cleared. If the local copy is older the server copy
		/// is saved with the server's timestamp, so the next comparison finds them equal.
		/// </summary>
		private void SyncSettings(SettingsResp sresp)
		{
			DateTimeOffset clientSettingsTime = DateTimeOffset.MinValue;
			DateTimeOffset serverSettingsTime = DateTimeOffset.MinValue;
			
			try
			{
				clientSettingsTime = Settings.SettingsTime;
				serverSettingsTime = sresp.SettingsDateTime;
			}
			catch(Exception e)
			{
				Logging.Debug("Settings time error {0}", e);
				// A timestamp that cannot be read skips this sync; the next status report tries
				// again.
				return;
			}

			ClientSettings clientSettings;
			ServerSettingsResp settingsResp;
			GenericResponse settingsSend;

			if (clientSettingsTime > serverSettingsTime)
			{
				// My settings are newer, send mine to server
				Logging.Debug("My settings are newer, will send to server [{0}]-[{1}]", clientSettingsTime, serverSettingsTime);

				clientSettings = m_SyncDb.GetSettings();

				if (clientSettings != null)
				{
					m_Settings = clientSettings;
					m_Logger.AdjustLogLevel(clientSettings);
					
					settingsSend = m_BwMachineClient.SaveSettings(clientSettings);
					Logging.Debug("SaveSetting Resp {0}-{1}-{2}", settingsSend.Status, settingsSend.Error, settingsSend.ErrorMessage);
				}
				else
				{
					Logging.Debug("Got null local settings, instead saving server version to local");

					settingsResp = m_BwMachineClient.GetMachineSettings();

					if (settingsResp.Status == "Ok")
					{
						if (settingsResp.Settings != null)
						{
							try
							{
								m_SyncDb.SaveSettings(settingsResp.Settings);

								Settings.SettingsTime = sresp.SettingsDateTime;

								Logging.Debug("Settings from server saved instead, time updated");

								UploadManager manager = m_UploadManager;
								if (manager != null)
								{
									manager.UpdateSettings();
								}
							}
							catch (Exception e)
							{
								Logging.Debug("Error saving settings {0}", e);
							}
						}
						else
						{
							Logging.Error("Neither server nor I have any settings, triggering settings wizard on next UI start");
							Settings.ClearSettingsTime();
						}
					}
					else
					{
						Logging.Debug("Got error from server, {0}|{1}", settingsResp.Error, settingsResp.ErrorMessage);
					}
				}
			}
			else if (clientSettingsTime < serverSettingsTime)
			{
				Logging.Debug("My Setting are old, getting new from server [{0}]-[{1}]", clientSettingsTime, serverSettingsTime);

				// My settings are old get new from server
				settingsResp = m_BwMachineClient.GetMachineSettings();

				if (settingsResp.Status == "Ok")
				{
					if (settingsResp.Settings != null)
					{
						clientSettings = settingsResp.Settings;

						m_Settings = clientSettings;
						m_Logger.AdjustLogLevel(clientSettings);
						
						try
						{
							m_SyncDb.SaveSettings(settingsResp.Settings);

							Settings.SettingsTime = sresp.SettingsDateTime;

							Logging.Debug("Settings saved, time updated");

							UploadManager manager = m_UploadManager;
							if (manager != null)
							{
								manager.UpdateSettings();
							}
						}
						catch (Exception e)
						{
							Logging.Debug("Error saving settings {0}", e);
						}
					}
					else
					{
						Logging.Debug("Got null settings from server");
					}
				}
				else
				{
					Logging.Debug("Got error from server, {0}|{1}", settingsResp.Error, settingsResp.ErrorMessage);
				}
			}
		}

		/// <summary>
		/// On success it caches the licence, stores its JSON in the sync db, refreshes shared
		/// memory and returns true. On failure it marks the licence absent only when nothing is
		/// cached, so a cached licence survives server errors. It returns false, and the main loop
		/// asks again.
		/// </summary>
		bool CheckLicense()
		{
			LicenseInfoResp licResp = m_BwMachineClient.GetLicenseInfo();
			
			Logging.Debug("License check response Error={0}, {1}", licResp.Error, licResp.ErrorMessage);

			if (licResp.Status == "Ok")
			{
				LicenseInfo lic = licResp.License;

				m_LicenseInfo = lic;

				string strLic = lic.ToJson();
				if(strLic != null)
					m_SyncDb.UpdateInfo(SyncDb.Keys.License, strLic);

				UpdateIpcLicense();
				
				return true;
			}
			else
			{
				if (m_LicenseInfo == null)
				{
					m_IpcChannel.License.Present = false;
				}
			}

			return false;
		}

		/// <summary>
		/// Valid is true only while the expiry lies after the current local time; Present is always
		/// set.
		/// </summary>
		private void UpdateIpcLicense()
		{
			m_IpcChannel.License.ExpiryDate = m_LicenseInfo.ExpiryDate;
			m_IpcChannel.License.Trial = m_LicenseInfo.IsTrial;
			m_IpcChannel.License.Limit = m_LicenseInfo.StorageLimitMB;
			m_IpcChannel.License.HighSpeedAllowed = m_LicenseInfo.TppAllowed;
			
			DateTimeOffset now;
			DateTimeOffset expDateTime;
			
			now = DateTimeOffset.Now;
			expDateTime = m_LicenseInfo.GetDateTime(m_LicenseInfo.ExpiryDate);
			
			m_IpcChannel.License.Valid = expDateTime > now;
			m_IpcChannel.License.Present = true;
		}

		/// <summary>
		/// Runs three server steps in order: a new session key, a request that returns a second
		/// key, and a commit of both. Any failing or throwing step returns false and leaves the
		/// stored keys unchanged. Both keys are stored only after the commit succeeds, and
		/// GetAuthToken then tries authentication again.
		/// </summary>
		bool FixSession()
		{
			string sessionKey = null;
			string sessionKey2 = null;

			string clientKey = Settings.SessionKey;

			try
			{
				FixSessionResp fsresp = AuthmClient.FixSession();

				if (fsresp.Status == "Ok")
				{
					sessionKey = fsresp.SessionKey;
				}
				else
				{
					Logging.Debug("Error in Fix Session, {0}|{1}",
						fsresp.Error, fsresp.ErrorMessage);

					return false;
				}
			}
			catch (Exception e)
			{
				Logging.Debug("Exception in Fix Session {0}", e);
				return false;
			}

			try
			{
				CommitSessionResp csresp = AuthmClient.CommitSession_Request(sessionKey);

				if (csresp.Status == "Ok")
				{
					sessionKey2 = csresp.SessionKey3;
				}
				else
				{
					Logging.Debug("Error in CommitSession_Request, {0}|{1}",
						csresp.Error, csresp.ErrorMessage);

					return false;
				}
			}
			catch (Exception e)
			{
				Logging.Debug("Exception in CommitSession_Request {0}", e);
				return false;
			}

			try
			{
				CommitSessionResp csresp = AuthmClient.CommitSession_Commit(sessionKey, sessionKey2);

				if (csresp.Status == "Ok")
				{
					Settings.SessionKey = sessionKey;
					Settings.SessionKey2 = sessionKey2;

					return true;
				}
				else
				{
					Logging.Debug("Error in CommitSession_Commit, {0}|{1}",
						csresp.Error, csresp.ErrorMessage);

					return false;
				}
			}
			catch (Exception e)
			{
				Logging.Debug("Exception in CommitSession_Commit {0}", e);
				return false;
			}
		}

		/// <summary>
		/// Converts a legacy settings file into the database only when the database holds no
		/// settings yet. Migrated settings get Info logging and JoinIIP off. Failures are only
		/// logged.
		/// </summary>
		void MigrateSettings()
		{
			string strSettingsPath = PathUtils.SettingsFilePath;
			if (File.Exists(strSettingsPath))
			{
				string strSettings = m_SyncDb.GetInfo(SyncDb.Keys.ClientSettings);
				if (strSettings == null)
				{
					Telmetra.Data.WebApi.Old.MachineSettings oldSettings;

					oldSettings = Telmetra.Data.WebApi.Old.MachineSettings.LoadSettings(strSettingsPath);

					try
					{
						strSettings = oldSettings.ToJson();

						ClientSettings settings = ClientSettings.Deserialize(strSettings);
						settings.GlobalLogLevel = LogLevel.Info;

						settings.JoinIIP = false;

						m_SyncDb.SaveSettings(settings);

						// The settings are read back to confirm they were stored; null throws into
						// the catch below, which only logs.
						settings = m_SyncDb.GetSettings();

						if (settings == null)
						{
							throw new Exception("Failed to migrate settings");
						}
					}
					catch (Exception e)
					{
						Logging.Debug("Exception migrating settings {0}", e);
					}
				}
			}
		}

		/// <summary>
		/// Registers once per service run. After a failure the flag stays false, so registration is
		/// tried again on the next pass.
		/// </summary>
		private void nisUpdateRegStatusCheck()
		{
			Telmetra.Data.nisUpdate.IPC.Client client = null;
			try
			{
				if (m_bRegedWithUpdater == false)
				{
					Logging.Debug("Registering myself with nisUpdate");

					client = new Telmetra.Data.nisUpdate.IPC.Client();
					client.Connect();

					string guid = "A7A3EB64-0DA3-4E6D-B7AE-127236521F6E";
					string name = "Telmetra";
					int mode = 2;

					String strVersion = Utilities.GetApplicationVersion();
					String strPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

					client.Control.RegisterSoftware(guid, name, mode, strVersion, strPath);
					client.Close();

					Logging.Debug("Registration with nisUpdate completed");
					
					m_bRegedWithUpdater = true;
				}
			}
			catch(Exception e)
			{
				client?.Close();
				Logging.Debug("Error registering with nisUpdate {0}", e);
			}
		}

		/// <summary>
		/// Moves NextBackupStartTime forward by AutoBackupRepeateNumber + 1 units of the repeat
		/// unit until it is in the future. For example, with unit 1 and number 0, a start two days
		/// ago at 09:00 steps one day at a time to tomorrow 09:00 if now is after 09:00. Saving
		/// through SaveSettings stamps the settings time, so the new schedule goes to the server.
		/// </summary>
		void RescheduleBackup()
		{
			ClientSettings settings = m_SyncDb.GetSettings();

			if (settings != null && settings.EnableAutoBackup == true)
			{
				DateTime next = Utilities.GetDateTime(settings.NextBackupStartTime);
			
				while (next < DateTime.Now)
				{
					switch (settings.AutoBackupRepeateUnit)
					{
						case 0: // Hour
							next = next.AddHours(settings.AutoBackupRepeateNumber + 1);
							break;

						case 1: // Day
							next = next.AddDays(settings.AutoBackupRepeateNumber + 1);
							break;

						case 2: // Week
							next = next.AddDays((settings.AutoBackupRepeateNumber + 1) * 7);
							break;

						case 3: // Month
							next = next.AddMonths(settings.AutoBackupRepeateNumber + 1);
							break;
					}
				}

				settings.NextBackupStartTime = Utilities.MakeTime(next);
				SaveSettings(settings);
			}
		}

		/// <summary>
		/// The crash log from imbackup is uploaded and deleted only while a token is cached. With
		/// JoinIIP on, the backup log is sent and then the service log, which is closed first and
		/// rotated after sending.
		/// </summary>
		void DoPostBackupWork()
		{
			Thread.Sleep(600);

			string filePath = string.Format("{0}\\bkcrash.log", PathUtils.TelmetraDataPath);

			if (m_AuthToken != null)
			{
				if (File.Exists(filePath))
				{
					using (IIPClient client = new IIPClient(m_AuthToken))
					{
						GenericResponse resp = client.SendLog("Backup Crash", filePath);
						Logging.Debug("SendBackupCrashLog Response Status: {0}, {1}, {2}", resp.Status, resp.Error, resp.ErrorMessage);

						try
						{
							File.Delete(filePath);
						}
						catch (Exception)
						{
						}
					}
				}
			}

			ClientSettings settings = m_Settings;
			if (settings != null)
			{
				if (settings.JoinIIP && !(m_AuthToken == null))
				{
					Logging.Debug("Sending backup log");

					filePath = string.Format("{0}\\imbackup.log", PathUtils.TelmetraDataPath);

					IIPClient iipClient = new IIPClient(m_AuthToken);
					{
						GenericResponse resp = iipClient.SendLog("Backup", filePath);
						Logging.Debug("SendBackupLog Response Status: {0}, {1}, {2}", resp.Status, resp.Error, resp.ErrorMessage);

						Logging.Debug("Sending Service log after backup is finished");

						// The log is closed before its file is sent.
						m_Logger.Close();
						resp = iipClient.SendLog("Service", m_Logger.LogFileName);

						iipClient.Dispose();

						m_Logger.Rotate();

						Logging.Debug("SendServiceLog Response Status: {0}, {1}, {2}", resp.Status, resp.Error, resp.ErrorMessage);
					}
				}
			}
		}

		/// <summary>
		/// Writes a crash report to the data folder. If that fails it writes to a fixed C: path,
		/// and if that fails too it tries to write the second error there instead, and then gives up.
		/// </summary>
		void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// The report is appended, so earlier crash reports in the same file are kept.
			string strFilePath = string.Format("{0}\\imservice_crash.log", PathUtils.TelmetraDataPath); 

			StringBuilder log = new StringBuilder();
			log.AppendFormat("Telmetra Service Crashed\n{0}", DateTime.Now);
			log.AppendFormat("From {0}\n", sender);
			log.AppendFormat("Is Terminating: {0}\n", e.IsTerminating);

			if (e.ExceptionObject == null)
				log.Append("Exception Object is null\n");
			else
				log.AppendFormat("Exception Object Type: {0}\n", e.ExceptionObject.GetType());

			log.AppendFormat("Exception Object\n{0}\n", e.ExceptionObject);
			log.Append("--- Report End\n\n");

			try
			{
				File.AppendAllText(strFilePath, log.ToString());
			}
			catch (Exception)
			{
				try
				{
					File.AppendAllText(@"C:\imservice_crash.log", log.ToString());
				}
				catch (Exception err)
				{
					try
					{
						File.AppendAllText(@"C:\imservice_crash.log", string.Format("FATAL!\n{0}", err));
					}
					catch (Exception)
					{
					}
				}
			}
		}
	}
}
