/*
 * Uploads queued backup archives to a selected backup server and adjusts the upload speed from
 * ping round-trip times. ThreadMain runs the main loop, and if it throws, stops the uploader and
 * raises NotifyUploadManagerStopped. Pending archives sit in m_UploadItems, which is guarded by
 * the Win32 mutex m_hQueueMutex. ProcessUploads hands idle items to CheckAndSendFile until
 * m_MaxUploads is reached, and OnUploadCompleted either retires an item or marks it for retry,
 * then decrements m_ActiveUploads and sets m_hArchiveSignal. For speed tuning, StartAbl begins
 * router discovery and pinging, OnRouterResult moves pings to the found router, and OnPingResult
 * ramps m_AblCurrentSpeed down or up and pushes the result to the uploader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Telmetra.Data;
using Telmetra.Data.WebApi;
using Telmetra.Lib;
using Telmetra.Service.Interop;

namespace Telmetra.Service
{
    partial class UploadManager : IDisposable
    {
        /// <summary>
        /// Raised from ThreadMain after the main loop throws and the uploader has been told to
        /// stop.
        /// </summary>
        public UploadManagerStopped NotifyUploadManagerStopped;
        public DisconnectTimeout NotifyDisconnectTimeout;

        /// <summary>
        /// Set on the first disk-space failure, which also records m_DisconnectTime; a later
        /// successful upload clears it.
        /// </summary>
        private bool m_Disconnected;
        /// <summary>
        /// Set to true when a completion reports a disk-space error.
        /// </summary>
        private bool m_StopUploads;
        private bool m_AblStarted;
        private bool m_AblPingStarted;
        /// <summary>
        /// While false, OnPingResult logs each ping and makes no speed change.
        /// </summary>
        private bool m_AblEnabled;
        private bool m_WasNightTime;
        /// <summary>
        /// Kept as a double so small percentage steps add up: 1% of 50 is 0.5, which an int would
        /// drop.
        /// </summary>
        private double m_AblCurrentSpeed;
        private double m_CurrentUploadSpeed;
        /// <summary>
        /// Target round-trip time in milliseconds; a value of zero turns off tuning in
        /// OnPingResult.
        /// </summary>
        private int m_MaxPingRTT;
        private int m_iAblCurrentSpeed;
        private Logging m_AblLogger;
        /// <summary>
        /// Seconds that must pass after m_LastRTTAdjustTime before the next adjustment. It starts
        /// at 0, so the first valid ping can act at once.
        /// </summary>
        private long m_RTTTuningWaitTime;
        private long m_LastRTTAdjustTime;
        private long m_LastABLStopCheckTime;
        /// <summary>
        /// Unmanaged buffer; ReleaseHandles frees it with Marshal.FreeHGlobal.
        /// </summary>
        private IntPtr m_FileBuffer;
        private long m_DisconnectTime;
        private IntPtr m_hArchiveSignal;
        private IntPtr m_hStopper;
        /// <summary>
        /// Mutex that serialises access to m_UploadItems, the uploaded flags in SyncDb and
        /// Upload.TotalBytesSent between the loop and the uploader callbacks.
        /// </summary>
        private IntPtr m_hQueueMutex;
        private string m_AuthToken;
        private string m_StagePath;
        private ClientSettings m_Settings;
        private IpcChannel m_IpcChannel;
        private Logging m_Logger;
        private SyncDb m_SyncDb;
        private ServerSelector m_ServerSelector;
        private PingManager m_PingManager;
        private TraceRouteHop m_Router;
        private BackupServer m_SelectedBackupServer;
        private string m_PingServer;
        private int m_LastPeakSpeed;
        private int m_LastNightSpeed;
        /// <summary>
        /// Pending archives keyed by archive file name without its extension; OnUploadCompleted
        /// removes the key after a success.
        /// </summary>
        private Dictionary<string, UploadItem> m_UploadItems;
        private ArchiveUploader m_Uploader;
        /// <summary>
        /// Decremented with Interlocked in OnUploadCompleted and compared with m_MaxUploads in
        /// ProcessUploads.
        /// </summary>
        private int m_ActiveUploads;
        private int m_MaxUploads;

        /// <summary>
        /// Opens imupload.log under the data path and rotates it. Handles and the buffer start as
        /// IntPtr.Zero, so ReleaseHandles skips any that were never created. m_AblCurrentSpeed
        /// starts at 50 until StartAbl replaces it with the peak or night setting.
        /// </summary>
        public UploadManager(string token, IpcChannel ipcChannel)
        {
            m_AuthToken = token;
            m_IpcChannel = ipcChannel;
            m_Disconnected = false;
            m_StopUploads = false;
            m_AblEnabled = false;
            m_AblStarted = false;
            m_AblPingStarted = false;
            m_Settings = null;
            m_UploadItems = new Dictionary<string, UploadItem>();
            m_ServerSelector = new ServerSelector();
            m_ActiveUploads = 0;
            m_MaxUploads = 1;
            m_LastRTTAdjustTime = 0;
            m_RTTTuningWaitTime = 0;
            m_LastABLStopCheckTime = 0;
            m_AblCurrentSpeed = 50;
            m_SyncDb = new SyncDb();
            m_Logger = new Logging();
            var logPath = String.Format(@"{0}\imupload.log", PathUtils.TelmetraDataPath);
            m_Logger.Open(logPath, LogLevel.Debug_0);
            m_Logger.Rotate();
            m_Logger.AutoFlush = true;
            m_Logger.LogDebug("UploadManager created");
            m_hArchiveSignal = IntPtr.Zero;
            m_hStopper = IntPtr.Zero;
            m_FileBuffer = IntPtr.Zero;
            m_LastNightSpeed = -1;
            m_LastPeakSpeed = -1;
        }

        /// <summary>
        /// A finalizer pass reaches the same handle and buffer release as Dispose(true).
        /// </summary>
        ~UploadManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC; the cast to long drops the fraction. All ABL wait
        /// times and m_DisconnectTime use this scale.
        /// </summary>
        private static long UnixTimeNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private void ReleaseResources()
        {
            ReleaseHandles();
        }

        /// <summary>
        /// Each handle is zeroed after closing, so a second call does not close or free the same
        /// value twice.
        /// </summary>
        private void ReleaseHandles()
        {
            if (m_hStopper != IntPtr.Zero)
            {
                Win32.CloseHandle(m_hStopper);
                m_hStopper = IntPtr.Zero;
            }
            if (m_hArchiveSignal != IntPtr.Zero)
            {
                Win32.CloseHandle(m_hArchiveSignal);
                m_hArchiveSignal = IntPtr.Zero;
            }
            if (m_FileBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_FileBuffer);
                m_FileBuffer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Any exception from the loop is caught and logged here, so it never leaves the thread.
        /// The uploader reference is read into a local once before the null check.
        /// </summary>
        public void ThreadMain()
        {
            try
            {
                ThreadMainLoop();
            }
            catch (Exception ex)
            {
                m_Logger.LogDebug("Upload Manager Crashed\n{0}", ex);
                var uploader = m_Uploader;

                if (uploader != null)
                {
                    uploader.StopUploads();
                }

                if (NotifyUploadManagerStopped != null)
                {
                    NotifyUploadManagerStopped();
                }

            }
        }


        /// <summary>
        /// Signals the stop event. It does nothing if the event handle has not been created.
        /// </summary>
        public void StopUploadManager()
        {
            m_Logger.LogDebug("Stop requested");
            if (m_hStopper != IntPtr.Zero)
                Win32.SetEvent(m_hStopper);
        }

        /// <summary>
        /// Reloads settings from SyncDb and applies the log level they specify.
        /// </summary>
        public void UpdateSettings()
        {
            var settings = m_SyncDb.GetSettings();
            m_Settings = settings;
            m_Logger.AdjustLogLevel(settings);
        }

        /// <summary>
        /// Adds only the bytes sent since the last report, under the queue mutex, to the running
        /// total shown over IPC. The wait is bounded at 10 seconds.
        /// </summary>
        public void OnUploadProgress(UploadItem uploadArch)
        {
            Win32.WaitForSingleObject(m_hQueueMutex, 10000u);
            m_IpcChannel.Upload.TotalBytesSent += uploadArch.NewTransfer;
            Win32.ReleaseMutex(m_hQueueMutex);
        }

        /// <summary>
        /// A result counts as failed unless Status is "Ok" and Error is NoError. A failed item
        /// stays queued for retry. A successful one is deleted from disk, removed from the queue
        /// and flagged uploaded, and the subsession may be closed.
        /// </summary>
        public void OnUploadCompleted(UploadItem uploadArch, GenericResponse result)
        {
            m_Logger.LogDebug("{0}|Status {1}|Error {2}|{3}", Path.GetFileName(uploadArch.ArchName), result.Status, result.Error, result.ErrorMessage);
            if ((result.Status != "Ok") || (result.Error != ErrorCodes.NoError))
            {
                // Only a disk-space error sets the disconnect and stop flags and shows the
                // server-error status; other failures go straight to the retry steps below.
                if (result.Error == ErrorCodes.DiskSpace)
                {
                    // The disconnect time is recorded only on the first failure, so it holds the
                    // earliest failure until a success clears the flag.
                    if (!m_Disconnected)
                    {
                        m_Disconnected = true;
                        m_DisconnectTime = UnixTimeNow();
                    }
                    m_IpcChannel.Upload.StatusMessage = "Error sending backup archives, waiting to switch server";
                    m_IpcChannel.Upload.UpdateMessage = true;
                    m_IpcChannel.Upload.IsServerError = true;
                    m_Logger.LogDebug("UploadError, stopping all uploads");
                    m_StopUploads = true;
                }
                Win32.WaitForSingleObject(m_hQueueMutex, 10000u);
                // Bytes counted for this attempt are taken back off the total, so a retry does not
                // count them twice.
                m_IpcChannel.Upload.TotalBytesSent -= uploadArch.Transferred;
                // Clearing Uploading lets ProcessUploads pick the item up again.
                uploadArch.Uploading = false;
                Win32.ReleaseMutex(m_hQueueMutex);
                Interlocked.Decrement(ref m_ActiveUploads);
                // Wakes the waiting loop so a freed upload slot can be filled.
                Win32.SetEvent(m_hArchiveSignal);
            }
            else
            {
                string archName = Path.GetFileNameWithoutExtension(uploadArch.ArchName);
                // The sequence number is the name from character 10 onward. A name of ten prefix
                // characters followed by "42" gives 42. A non-numeric tail makes Convert.ToInt64
                // throw.
                long archSeq = Convert.ToInt64(archName.Substring(10));
                if (File.Exists(uploadArch.ArchName))
                {
                    // Up to five delete attempts, stopping at the first success. If every attempt
                    // fails, the errors are logged and completion still goes ahead.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            File.Delete(uploadArch.ArchName);
                            break;
                        }
                        catch (Exception fex)
                        {
                            m_Logger.LogDebug("Error deleting archive, {0}", fex);
                        }
                    }
                }
                // Removing the queue entry and flagging the archive uploaded happen under one
                // mutex hold, so the loop does not see one change without the other.
                Win32.WaitForSingleObject(m_hQueueMutex, 10000u);
                m_UploadItems.Remove(archName);
                m_SyncDb.FlagArchiveUploaded(uploadArch.SubSessionKey, archSeq);
                if (m_Disconnected)
                {
                    m_Disconnected = false;
                }
                Win32.ReleaseMutex(m_hQueueMutex);
                BackupSubSession subSessionFromDb = m_SyncDb.GetSubSessionById(uploadArch.SubSessionKey);
                if (subSessionFromDb != null)
                {
                    // A subsession is checked for completion only once it has Ended with a
                    // positive EndSeq.
                    if (subSessionFromDb.Status == SessionStatus.Ended && subSessionFromDb.EndSeq > 0)
                    {
                        long dbUploadedAndEnded = m_SyncDb.CountSubSessionArchives(uploadArch.SubSessionKey, ArchStatus.Uploaded);
                        // The expected count spans the sequence range inclusively: StartSeq 5 and
                        // EndSeq 9 expect 5 uploaded archives.
                        long totalExpected = subSessionFromDb.EndSeq - subSessionFromDb.StartSeq + 1;
                        m_Logger.LogDebug("Subsession completed in Db counts {0}/{1}", dbUploadedAndEnded, totalExpected);
                        if (dbUploadedAndEnded == totalExpected)
                        {
                            m_Logger.LogDebug("Requesting subsession Done for {0}", uploadArch.SubSessionKey);
                            // Asks the server to end the subsession up to 10 times, 2 seconds
                            // apart, stopping at the first "Ok".
                            for (int i = 0; i < 10; i++)
                            {
                                GenericResponse response = m_Uploader.EndSubSession(uploadArch.SubSessionKey);
                                if (response.Status == "Ok")
                                {
                                    m_Logger.LogInfo("Done subsession response {0}|{1}|{2}|{3}", uploadArch.SubSessionKey, response.Status, response.Error, response.ErrorMessage);
                                    break;
                                }
                                m_Logger.LogError("Done subsession response {0}|{1}|{2}|{3}", uploadArch.SubSessionKey, response.Status, response.Error, response.ErrorMessage);
                                Thread.Sleep(2000);
                            }
                            // Set after the loop whatever the last response was.
                            m_SyncDb.SetSubSessionStatus(uploadArch.SubSessionKey, SessionStatus.Done);
                        }
                    }
                }
                else
                {
                    m_Logger.LogDebug("Subsession not found in syncdb, {0}", uploadArch.SubSessionKey);
                }
                Interlocked.Decrement(ref m_ActiveUploads);
                Win32.SetEvent(m_hArchiveSignal);
            }
        }

        /// <summary>
        /// Runs for each ping. When ABL is enabled, it tunes m_AblCurrentSpeed by comparing the
        /// round-trip time with m_MaxPingRTT, and at most once per m_RTTTuningWaitTime seconds.
        /// </summary>
        public void OnPingResult(object sender, PingResultEventArgs e)
        {
            // Tells the ping manager whether any upload is in flight.
            m_PingManager.m_bUploadActive = (m_ActiveUploads > 0);
            if (!m_AblEnabled)
            {
                m_AblLogger.LogInfo("Ping result - ABL disabled, ignoring");
            }
            else
            {
                // The RTT shown over IPC is updated only from successful pings with a positive
                // time.
                if (e.Success && (e.Reply.RoundtripTime > 0))
                {
                    m_IpcChannel.ABL.RTT = (int)e.Reply.RoundtripTime;
                }
                if (m_MaxPingRTT == 0)
                {
                    m_AblLogger.LogInfo("Ping result - MaxRTT is set to zero, ignoring ABL");
                }
                else if (e.Success && (e.Reply.RoundtripTime != 0))
                {
                    long now = UnixTimeNow();

                    // Skips tuning until the wait set by the last change has passed.
                    if ((now - m_LastRTTAdjustTime) < m_RTTTuningWaitTime)
                    {
                        m_AblLogger.LogInfo("Tune wait time not passed- RTT: {0}/{1}", e.Reply.RoundtripTime, m_MaxPingRTT);
                    }
                    else
                    {
                        // Measured from the running byte total. A negative value skips tuning for
                        // this ping.
                        double currSpeed = m_PingManager.getUploadSpeed(m_IpcChannel.Upload.TotalBytesSent);
                        m_CurrentUploadSpeed = currSpeed;
                        if (!(currSpeed < 0))
                        {
                            // Ramping up is capped by the night or peak speed setting, depending
                            // on the uploader's IsNightTime.
                            int speedLimit = m_Uploader.IsNightTime ? m_Settings.NightTppSpeed : m_Settings.PeakTppSpeed;

                            if (e.Reply.RoundtripTime > m_MaxPingRTT)
                            {
                                // high RTT, RTT is more than max RTT (ping time > max TTP ping time)

                                double RTTFactor = (double)e.Reply.RoundtripTime / m_MaxPingRTT;
                                // A negative percent from the ping manager means no reduction. For
                                // RTT 150 ms with a 100 ms maximum, the factor is 1.5.
                                double DownPercent = m_PingManager.getDownPercent(RTTFactor);

                                if (DownPercent < 0)
                                {
                                    m_AblLogger.LogDebug("No change, High RTT={0}/{1}, CurrSpeed={2}, ABL Speed={3}, Limit={4}, Fact={5}", e.Reply.RoundtripTime, m_MaxPingRTT, Formatter.FormatSpeed(m_CurrentUploadSpeed), Formatter.sliderSpeedStr((int)m_AblCurrentSpeed), Formatter.sliderSpeedStr(speedLimit), RTTFactor);
                                    m_LastRTTAdjustTime = now;
                                }
                                else
                                {
                                    // Reduces the speed by the returned fraction: 50 with 0.2
                                    // becomes 40. The floor is 2.
                                    var newspeed = m_AblCurrentSpeed - (m_AblCurrentSpeed * DownPercent);

                                    m_AblCurrentSpeed = newspeed;

                                    if (newspeed < 2) m_AblCurrentSpeed = 2;

                                    m_AblLogger.LogDebug("Ramp down speed by {0:0.0}%, RTT={1}/{2}, CurrSpeed={3}, ABL Speed={4}, Limit={5}, Fact={6}", (DownPercent * 100), e.Reply.RoundtripTime, m_MaxPingRTT, Formatter.FormatSpeed(m_CurrentUploadSpeed), Formatter.sliderSpeedStr((int)m_AblCurrentSpeed), Formatter.sliderSpeedStr(speedLimit), RTTFactor);

                                    // Convert.ToInt32 rounds to the nearest integer. The same
                                    // value is passed as both speeds.
                                    var abl_speed = Convert.ToInt32(m_AblCurrentSpeed);
                                    m_iAblCurrentSpeed = abl_speed;
                                    m_Uploader.SetSpeeds(abl_speed, abl_speed);

                                    // After a reduction, the next change waits at least 4 seconds.
                                    m_RTTTuningWaitTime = 4;


                                    m_LastRTTAdjustTime = (now);
                                }
                            }
                            else if (e.Reply.RoundtripTime < m_MaxPingRTT)
                            {
                                double RTTFactor = (double)e.Reply.RoundtripTime / m_MaxPingRTT;

                                if (RTTFactor > 0.88)
                                {  // RTT above 88% of max - In acceptable range.
                                    m_LastRTTAdjustTime = now;
                                    m_AblLogger.LogDebug("No change, Low RTT={0}/{1}, CurrSpeed={2}, ABL Speed={3}, Limit={4}, Fact={5}", e.Reply.RoundtripTime, m_MaxPingRTT, Formatter.FormatSpeed(m_CurrentUploadSpeed), Formatter.sliderSpeedStr((int)m_AblCurrentSpeed), Formatter.sliderSpeedStr(speedLimit), RTTFactor);
                                }
                                else
                                {

                                    double UpPercent;
                                    // RTT is low, we need to ramp back up.
                                    if (RTTFactor > 0.4)
                                    {
                                        UpPercent = 0.01;
                                        m_RTTTuningWaitTime = 3;
                                    }
                                    else if (RTTFactor > 0.15)
                                    {
                                        UpPercent = 0.03;
                                        m_RTTTuningWaitTime = 4;
                                    }
                                    else
                                    {
                                        UpPercent = 0.09;
                                        m_RTTTuningWaitTime = 4;
                                    }


                                    var newspeed = (m_AblCurrentSpeed * UpPercent) + m_AblCurrentSpeed;

                                    m_AblCurrentSpeed = newspeed;

                                    // The raised speed never goes past the current night or peak
                                    // limit.
                                    if (newspeed > speedLimit) m_AblCurrentSpeed = speedLimit;

                                    m_AblLogger.LogDebug("Ramp UP speed by {0:0.0}%, RTT={1}/{2}, CurrSpeed={3}, ABL Speed={4}, Limit={5}, Fact={6}", (UpPercent * 100), e.Reply.RoundtripTime, m_MaxPingRTT, Formatter.FormatSpeed(m_CurrentUploadSpeed), Formatter.sliderSpeedStr((int)m_AblCurrentSpeed), Formatter.sliderSpeedStr(speedLimit), RTTFactor);

                                    var abl_speed = Convert.ToInt32(m_AblCurrentSpeed);
                                    m_iAblCurrentSpeed = abl_speed;
                                    m_Uploader.SetSpeeds(abl_speed, abl_speed);

                                    m_LastRTTAdjustTime = now;
                                }
                            }
                        }
                    }
                }
                else
                {
                    m_AblLogger.LogInfo("Ping result - Ping timed out, ignoring ABL tuning");
                }
            }


        }


        /// <summary>
        /// When discovery succeeds, the router becomes the ping target. It is also saved as
        /// LastPingServer, so the next StartAbl can start pinging it before discovery finishes.
        /// </summary>
        public void OnRouterResult(object sender, TraceResultEventArgs e)
        {

            if ((e != null) && e.Success)
            {
                m_AblLogger.LogInfo("Got router info, using {0} as ping router", e.Router.IPAddress);

                var hopResult = e.Router;
                m_Router = hopResult;
                m_IpcChannel.ABL.PingServer = hopResult.IPAddress;
                Settings.LastPingServer = m_Router.IPAddress;
                // Stops pings already running to the old target before starting 2-second pings to
                // the router.
                if (m_AblPingStarted)
                {
                    m_PingManager.Stop();
                }
                m_AblPingStarted = true;
                TimeSpan pingInterval = TimeSpan.FromSeconds(2);
                m_PingManager.Start(m_Router.IPAddress, pingInterval);
            }
            else
            {
                m_AblLogger.LogError("Unable to determine router, trying again.");
                // Clearing the started flag lets StartAbl pass its guard and run discovery again.
                // This repeats for as long as discovery keeps failing.
                m_AblStarted = false;
                StartAbl();
            }


        }

        /// <summary>
        /// Gets the server list and picks a server for the uploader. A list fetched from the server
        /// is cached in SyncDb; if none is fetched, the cached list, a new list or the defaults are
        /// used.
        /// </summary>
        private void CheckBackupServers()
        {
            m_IpcChannel.Upload.StatusMessage = "Checking and selecting a backup server";
            m_IpcChannel.Upload.UpdateMessage = true;

            BackupServerResp getServersResp = null;
            // Up to three tries. Exceptions are swallowed, and the first non-null response ends
            // the loop.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    getServersResp = AuthmClient.GetBackupServers(m_AuthToken);
                    if (getServersResp != null)
                        break;
                }
                catch (Exception)
                {
                }
            }
            bool gotServers = false;
            if (getServersResp != null)
            {
                if ((getServersResp.Status == "Ok") && (getServersResp.Servers.Count > 0))
                {
                    // A good response refreshes the cached day and night start times and the
                    // server list, for use when later fetches fail.
                    m_SyncDb.UpdateInfo(SyncDb.Keys.DayStartTime, getServersResp.Time.Day);
                    m_SyncDb.UpdateInfo(SyncDb.Keys.NightStartTime, getServersResp.Time.Night);
                    m_SyncDb.UpdateInfo(SyncDb.Keys.ServerList, ServerSelector.ServerListString(getServersResp.Servers));
                    gotServers = true;
                }
                else
                {
                    if (getServersResp.Servers.Count == 0)
                    {
                        m_Logger.LogDebug("Found zero proxy servers", getServersResp.Error, getServersResp.ErrorMessage);
                    }
                    else
                    {
                        m_Logger.LogDebug("Error getting list of backup servers, {0}, {1}, {2}", getServersResp.Status, getServersResp.Error, getServersResp.ErrorMessage);
                    }
                }
            }
            else
            {
                m_Logger.LogDebug("Error getting list of backup servers, null returned");
            }
            if (!gotServers)
            {
                // The fallback order is the cached list, then ServerSelector.GetNewServersList. If
                // the string does not parse into servers, the built-in defaults are used.
                string serverListStr = m_SyncDb.GetInfo(SyncDb.Keys.ServerList);
                if (serverListStr == null)
                {
                    serverListStr = ServerSelector.GetNewServersList();
                }
                getServersResp = new BackupServerResp();
                getServersResp.Servers = ServerSelector.ServersFromString(serverListStr);
                if (getServersResp.Servers == null)
                {
                    getServersResp.Servers = ServerSelector.GetDefaultServers();
                }
                getServersResp.Time = new ServerTimes();
                // Fallback times come only from the SyncDb cache.
                getServersResp.Time.Day = m_SyncDb.GetInfo(SyncDb.Keys.DayStartTime);
                getServersResp.Time.Night = m_SyncDb.GetInfo(SyncDb.Keys.NightStartTime);
            }

            // Only a selected server clears the server-error state and is handed to the uploader.
            BackupServer selectedBackupServer = m_ServerSelector.GetBackupServer(getServersResp);
            if (selectedBackupServer != null)
            {
                m_SelectedBackupServer = selectedBackupServer;
                m_IpcChannel.Upload.IsServerError = false;
                m_IpcChannel.Upload.StatusMessage = string.Format("Connecting to {0}", selectedBackupServer.Fqdn);
                m_IpcChannel.Upload.UpdateMessage = true;
                m_Logger.LogInfo("Selected server {0} (RTT {1})", selectedBackupServer.Fqdn, selectedBackupServer.PingTime);
                m_Uploader.SetServer(selectedBackupServer.Fqdn);
            }
            else
            {
                m_Logger.LogDebug("Could not find/select any backup server");
                m_IpcChannel.Upload.StatusMessage = "Could not find/select any backup server";
                m_IpcChannel.Upload.UpdateMessage = true;
                m_IpcChannel.Upload.IsServerError = true;
            }
        }

        /// <summary>
        /// Runs only when a slot is free, and offers idle items to CheckAndSendFile in key order.
        /// </summary>
        private void ProcessUploads()
        {
            if (m_ActiveUploads < m_MaxUploads)
            {
                Win32.WaitForSingleObject(m_hQueueMutex, 10000u);
                // The keys are copied under the mutex because completion callbacks remove entries.
                // Each key is looked up again under the mutex before use, since its entry may be
                // gone by then.
                List<string> uploadKeys = m_UploadItems.Keys.ToList<string>();
                Win32.ReleaseMutex(m_hQueueMutex);
                foreach (string key in uploadKeys)
                {
                    UploadItem archInfo;
                    Win32.WaitForSingleObject(m_hQueueMutex, 10000u);
                    m_UploadItems.TryGetValue(key, out archInfo);
                    Win32.ReleaseMutex(m_hQueueMutex);
                    if (archInfo != null)
                    {
                        if ((archInfo.Uploading == false) && CheckAndSendFile(archInfo))
                        {
                            // After each item CheckAndSendFile accepts, the count is checked
                            // again, and the loop stops once every slot is taken.
                            if (m_ActiveUploads >= m_MaxUploads)
                            {
                                m_Logger.LogDebug("Stopping adding to upload queue, ActiveCount={0}, {1}", m_Uploader.ActiveUploads, m_ActiveUploads);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if ABL is already started. Otherwise it starts route discovery, whose
        /// result arrives in OnRouterResult.
        /// </summary>
        private void StartAbl()
        {
            if (m_AblStarted == false)
            {
                m_IpcChannel.ABL.Active = 1;
                m_AblStarted = true;
                // The ABL log is written only when EnableABLLogs is set. It is rotated once it
                // passes 8192000 bytes.
                m_AblLogger.Disabled = !m_Settings.EnableABLLogs;
                m_AblLogger.LogInfo("Resting ABL, starting to determine route");
                if (m_AblLogger.LogFileSize() > 8192000L)
                {
                    m_AblLogger.Rotate();
                }
                m_PingManager.DetermineRouter(m_AblLogger);
                var lastUsedPingServer = Settings.LastPingServer;
                // While discovery runs, pings go at 2-second intervals to the last known ping
                // server if one was saved. This lets tuning start early.
                if (lastUsedPingServer != null)
                {
                    m_AblPingStarted = true;
                    m_IpcChannel.ABL.PingServer = lastUsedPingServer;
                    TimeSpan pingInterval = TimeSpan.FromSeconds(2);
                    m_PingManager.Start(lastUsedPingServer, pingInterval);
                }
                // Tuning restarts from the full night or peak setting rather than from the last
                // tuned speed.
                if (m_Uploader.IsNightTime)
                {
                    m_AblCurrentSpeed = m_Settings.NightTppSpeed;
                }
                else
                {
                    m_AblCurrentSpeed = m_Settings.PeakTppSpeed;
                }
            }
        }

        /// <summary>
        /// Stops pinging and clears both flags so that a later StartAbl begins again from route
        /// discovery.
        /// </summary>
        private void StopAbl()
        {
            if (m_AblStarted)
            {
                m_IpcChannel.ABL.Active = 0;
                m_AblLogger.LogInfo("Stopping ABL");
                m_PingManager.Stop();
                m_AblStarted = false;
                m_AblPingStarted = false;
            }
        }

        /// <summary>
        /// Both branches reach ReleaseHandles, because ReleaseResources only calls it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
            else
            {
                ReleaseHandles();
            }
        }

        /// <summary>
        /// Suppressing finalization after the release keeps the finalizer from running
        /// Dispose(false) later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
