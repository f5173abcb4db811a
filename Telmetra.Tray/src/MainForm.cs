/*
 * Runs a hidden form whose tray icon tracks a backup service, its license and the age of the last
 * backup. The constructor starts a background thread that waits for the window handle and retries
 * the IPC channel once a second until it connects. That thread then opens the sync database and
 * loads pending tray notifications, and only after that enables a 200 ms timer on the UI thread.
 * Each tick shows at most one notification, then lets a running backup, a license change or backup
 * age set the icon, stopping at the first of these that returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Telmetra.Data;
using Telmetra.Lib;
using Utilities = Telmetra.Lib.Utilities;
using Telmetra.Tray;

namespace Telmetra.Tray
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Read only by SetVisibleCore; while it is false, every attempt to show the form becomes a
        /// hide.
        /// </summary>
        bool allowVisible;
        /// <summary>
        /// Set an hour in the past so the first tick checks the license at once instead of waiting.
        /// </summary>
        DateTime NextLicenseCheckTime = DateTime.Now.AddHours(-1);
        /// <summary>
        /// Set ten minutes in the past so the first tick that reaches CheckBackupStatus refreshes
        /// the tooltip right away.
        /// </summary>
        DateTime NextBackupCheckTime = DateTime.Now.AddMinutes(-10);
        /// <summary>
        /// MinValue lets the first queued notification pass the 15-second spacing test in
        /// CheckNotifications immediately.
        /// </summary>
        DateTime LastNotificationTime = DateTime.MinValue;
        /// <summary>
        /// MinValue makes the trial reminder appear on the first tick that sees a trial license;
        /// after that it repeats every four hours.
        /// </summary>
        DateTime NextTrialNotif = DateTime.MinValue;
        /// <summary>
        /// Flips on every running, non-paused tick to alternate the two progress icons.
        /// </summary>
        bool m_bAnimFrameEven = false;
        /// <summary>
        /// Written by the init thread once the channel connects and read on the UI thread; until it
        /// is true the menu hides the backup commands and each command shows an error instead.
        /// </summary>
        bool m_bIpcInitialized = false;
        /// <summary>
        /// Remembers the pause so the tooltip is rewritten only when a backup enters or leaves the
        /// paused state.
        /// </summary>
        bool m_bBackupWasPaused = false;
        /// <summary>
        /// Created at the start of InitIpc and disposed by this form when it closes.
        /// </summary>
        IpcChannel m_IpcChannel = null;
        /// <summary>
        /// Engine state recorded by CheckRunningBackup on running, non-paused ticks;
        /// CheckNotifications reloads notifications when the live state differs from it.
        /// </summary>
        EngineStates m_OldEngineState;
        /// <summary>
        /// Set when the backup process reports BackingUpEnded, so CheckBackupStatus runs on the
        /// next tick that reaches it instead of waiting out its one-minute interval; it is cleared
        /// there.
        /// </summary>
        bool BackupJustEnded = false;
        DateTime LastRegCheck;
        /// <summary>
        /// Next time the notification list is reloaded from the database; moved ten minutes ahead
        /// on every reload.
        /// </summary>
        DateTime NextDbCheckTime;
        /// <summary>
        /// Last license state other than None; the icon and tooltip change only when a new state
        /// differs from it.
        /// </summary>
        LicenseStates LastLicenseState;
        /// <summary>
        /// In-memory queue loaded from the database; the item at index 0 is shown next and then
        /// removed.
        /// </summary>
        ObservableCollection<Notification> m_Notifications;
        SyncDb m_SyncDb;
        /// <summary>
        /// The three long values are in seconds, matching the 86400-per-day thresholds;
        /// CurrTimeLong is refreshed from Utilities.CurrentTime on each tick.
        /// </summary>
        long LastLicExpiry = 0;
        long LastBackupTime = 0;
        long CurrTimeLong = 0;
        /// <summary>
        /// Taken once per tick so that every check in that tick compares against the same moment.
        /// </summary>
        DateTime CurrTime;

        public MainForm()
        {
            InitializeComponent();

            m_SyncDb = new SyncDb();
            trayIcon.Visible = true;
            // The danger icon stays until InitIpc reaches the service.
            trayIcon.Icon = Properties.Resources.icon_danger;
            trayIcon.Text = "Telmetra - Connecting to service";
            // The init thread enables the timer once the channel and the database are ready.
            statusTimer.Enabled = false;

            StartInitThread();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Blocks its caller, the init thread, retrying Initialize once a second with no limit
        /// until it returns NoError. Icon changes go through BeginInvoke because this runs off the
        /// UI thread; BeginInvoke needs the window handle, which StartInitThread waits for first.
        /// </summary>
        private void InitIpc()
        {
            m_IpcChannel = new IpcChannel(false);
            bool failed = false;
            do
            {
                if (m_IpcChannel.Initialize() == Errors.NoError)
                {
                    this.BeginInvoke(new Action(() =>
                        {
                            trayIcon.Icon = Properties.Resources.icon_normal;
                            trayIcon.Text = "Telmetra - Updating Status";
                        }
                    ));

                    m_bIpcInitialized = true;
                    break;
                }
                else
                {
                    // The failure icon and text are posted only after the first failed attempt,
                    // not once a second; a later success still switches to the normal icon.
                    if (!failed)
                    {
                        failed = true;
                        this.BeginInvoke(new Action(() =>
                        {
                            trayIcon.Icon = Properties.Resources.icon_danger;
                            trayIcon.Text = "Telmetra - Backup service not running";
                        }
                       ));
                    }
                }
                Thread.Sleep(1000);
            }
            while (true);
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!allowVisible)
            {
                // prevent the form from becoming visible.
                value = false;
                // Creating the handle while the form stays hidden is what lets IsHandleCreated
                // become true, which the init thread waits for before it calls BeginInvoke.
                if (!this.IsHandleCreated) this.CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        void StartInitThread()
        {
            // The steps run strictly in order: handle, channel, settings snapshot, database,
            // notifications, then the timer.
            Thread InitThread = new Thread(new ThreadStart(() =>
                {
                    // With one-second sleeps the wait ends after at most six tries, about six
                    // seconds, and the application restarts if there is still no handle by then.
                    var i = 0;
                    do // Wait for main form to load
                    {
                        Thread.Sleep(1000);
                        i++;
    }
                    while (!IsHandleCreated && i < 6);

                    if (!IsHandleCreated)
                        Application.Restart();

                    // Does not return until the service answers, so the database is opened only
                    // after that.
                    InitIpc();
                    LastRegCheck = DateTime.Now;
                    LastLicExpiry = Settings.LicExpiry;
                    LastBackupTime = Settings.LastBackupTime;
                    m_SyncDb.OpenDb();
                    // Old tray notifications are deleted before the list is loaded, so they are
                    // never queued.
                    m_SyncDb.DeleteOldTrayNotifications();
                    m_Notifications = m_SyncDb.GetTrayNotifications();
                    NextDbCheckTime = DateTime.Now.AddMinutes(10);
                    // The timer starts only once the channel is up and sync.db is open, so the tick
                    // handlers can read m_IpcChannel.Engine and the notifications.
                    this.BeginInvoke(new Action(() => statusTimer.Enabled = true));
                }));

            // A background thread, so that it does not keep the program alive after Close while
            // it still waits for the service.
            InitThread.IsBackground = true;
            InitThread.Start();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Hide tray icon, otherwise it will remain shown until user mouses over it
            trayIcon.Visible = false;
            trayIcon.Icon = null;
            m_SyncDb.CloseDb();
            // The tick reads the channel, so it stops before the channel closes.
            statusTimer.Enabled = false;
            // Null when the form closes before InitIpc has created the channel.
            m_IpcChannel?.Dispose();
        }

        /// <summary>
        /// Launches telmetra.exe from the tray executable's own folder. Launch failures are
        /// ignored.
        /// </summary>
        private void trayIcon_DoubleClick(object sender, EventArgs e)
        {
            // The path is the entry assembly's folder joined to a fixed file name with a
            // backslash, the same path the About item builds.
            var executable = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +
                "\\telmetra.exe";

            try
            {
                // Show the applcation window
                Process.Start(new ProcessStartInfo(executable));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs at most once per wait period and returns true only on the tick the state changes to
        /// Expired or ExpiringSoon, which keeps CheckBackupStatus from overwriting that icon on
        /// that tick. Without a stored expiry (zero or less) the state stays None, nothing changes
        /// and the check repeats in 30 seconds.
        /// </summary>
        bool CheckLicenseStatus()
        {
            if (CurrTime < NextLicenseCheckTime)
                return false;

            LastLicExpiry = Settings.LicExpiry;
            NextLicenseCheckTime = CurrTime.AddSeconds(30);
            LicenseStates licState = LicenseStates.None;

            // With an expiry the next check is an hour away, or five minutes while expired.
            // Example: an expiry 10 days ahead leaves 864000 seconds, below 1209600, so the state
            // is ExpiringSoon.
            if (LastLicExpiry > 0)
            {
                NextLicenseCheckTime = DateTime.Now.AddHours(1);
                if (LastLicExpiry < CurrTimeLong)
                {
                    licState = LicenseStates.Expired;
                    NextLicenseCheckTime = DateTime.Now.AddMinutes(5);
                }
                else if (LastLicExpiry - CurrTimeLong < 14 * 86400) // 2 weeks (1209600 sec)
                    licState = LicenseStates.ExpiringSoon;
                else
                    licState = LicenseStates.Normal;
            }

            // None is never stored, and a change to Normal is stored but returns false so that the
            // backup check sets the icon.
            if (licState != LastLicenseState && licState != LicenseStates.None)
            {
                LastLicenseState = licState;
                if (licState == LicenseStates.Expired)
                {
                    trayIcon.Text = "Telmetra - License expired";
                    trayIcon.Icon = Properties.Resources.icon_expired;
                    return true;
                }
                else if (licState == LicenseStates.ExpiringSoon)
                {
                    trayIcon.Text = "Telmetra - License expiring soon";
                    trayIcon.Icon = Properties.Resources.icon_warning;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs once a minute, or at once after a backup has ended; it reads the last backup time
        /// from Settings, grades its age and returns true whenever it sets the icon.
        /// </summary>
        bool CheckBackupStatus()
        {
            if (CurrTime < NextBackupCheckTime &&
                !BackupJustEnded)
            {
                return false;
            }

            if (BackupJustEnded)
                BackupJustEnded = false;

            NextBackupCheckTime = CurrTime.AddMinutes(1);

            BackupStates backupState = BackupStates.None;
            LastBackupTime = Settings.LastBackupTime;

            if (LastBackupTime <= 0)
            {
                backupState = BackupStates.NeverRun;
            }
            else
            {
                // Example: a backup 5 days old gives 432000 seconds, at least 259200 but under
                // 1209600, so OverThreeDays with the text "No backup since 5 days".
                if ((CurrTimeLong - LastBackupTime) >= 14 * 86400) // 2 weeks
                {
                    backupState = BackupStates.OverTwoWeeks;
                }
                else if ((CurrTimeLong - LastBackupTime) >= 3 * 86400) // 3 days
                {
                    backupState = BackupStates.OverThreeDays;
                }
                else
                {
                    backupState = BackupStates.Normal;
                }
            }

            // Integer division truncates, so a backup 3.9 days old reads as 3 days.
            var daysSinceBackup = (CurrTimeLong - LastBackupTime) / (86400);

            switch (backupState)
            {
                case BackupStates.Normal:
                    trayIcon.Text = "Telmetra";
                    trayIcon.Icon = Properties.Resources.icon_ok;
                    break;
                case BackupStates.NeverRun:
                    trayIcon.Text = "Telmetra - Backup never run";
                    trayIcon.Icon = Properties.Resources.icon_danger;
                    break;
                case BackupStates.OverThreeDays:
                    trayIcon.Text = string.Format("Telmetra - No backup since {0} days",
                        daysSinceBackup);
                    trayIcon.Icon = Properties.Resources.icon_warning;
                    break;
                case BackupStates.OverTwoWeeks:
                    trayIcon.Text = string.Format("Telmetra - No backup since {0} days",
                        daysSinceBackup);
                    trayIcon.Icon = Properties.Resources.icon_danger;
                    break;
                case BackupStates.None:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Maps the type to a balloon icon and keeps only a Query notification in the tray icon's
        /// Tag, clearing it for every other type, so a click on a later balloon never acts on an
        /// earlier query.
        /// </summary>
        void ShowNotification(Notification notif)
        {
            var icon = ToolTipIcon.Info;
            switch (notif.Type)
            {
                case NotificationType.Error:
                    icon = ToolTipIcon.Error;
                    trayIcon.Tag = null;
                    break;
                case NotificationType.Info:
                    trayIcon.Tag = null;
                    break;
                case NotificationType.Warning:
                    icon = ToolTipIcon.Warning;
                    trayIcon.Tag = null;
                    break;
                case NotificationType.Query:
                    icon = ToolTipIcon.Warning;
                    trayIcon.Tag = notif;
                    break;
                default:
                    trayIcon.Tag = null;
                    break;
            }

            trayIcon.ShowBalloonTip(4000, notif.Title, notif.Message, icon);
        }

        /// <summary>
        /// Called first on every tick. A due trial reminder takes the whole call and also counts as
        /// the last notification, so queued items wait another 15 seconds.
        /// </summary>
        void CheckNotifications()
        {
            if (m_IpcChannel.License.Trial && NextTrialNotif < CurrTime)
            {
                var mes = "Upgrade to Telmetra Pro License to continue using it.";
                var notif = new Notification(NotificationType.Query,
                    "Trial License", mes, true);
                LastNotificationTime = CurrTime;
                NextTrialNotif = CurrTime.AddHours(4);
                ShowNotification(notif);
                return;
            }

            // m_OldEngineState is updated later in the tick by CheckRunningBackup; the reload
            // below happens on each tick where the live state differs from it, and otherwise every
            // ten minutes.
            bool BkpStateChanged = (m_IpcChannel.Engine.EngineState
                != m_OldEngineState);

            if (NextDbCheckTime < CurrTime || BkpStateChanged)
            {
                statusTimer.Enabled = false;
                m_Notifications = m_SyncDb.GetTrayNotifications();
                NextDbCheckTime = CurrTime.AddMinutes(10);
                statusTimer.Enabled = true;
            }

            // At most one queued item per tick, and only once 15 seconds have passed since the
            // last balloon: after one shown at time t, the next waits until t plus 15 seconds.
            if (LastNotificationTime < CurrTime.AddSeconds(-15) &&
                m_Notifications.Count > 0)
            {
                var notif = m_Notifications[0];
                m_Notifications.Remove(notif);

                LastNotificationTime = CurrTime;
                ShowNotification(notif);
                // Deleted from the database as well, so the next reload does not bring it back.
                m_SyncDb.DeleteNotification(notif.Id);
            }
        }

        /// <summary>
        /// Returns true for any engine state other than Idle, paused included, so the license and
        /// backup-age checks are skipped for the whole backup. While paused the icon stays on its
        /// last frame; otherwise the two progress icons swap on every tick, five times a second at
        /// the 200 ms interval.
        /// </summary>
        bool CheckRunningBackup()
        {
            if (m_IpcChannel.Engine.EngineState != EngineStates.Idle)
            {
                if (m_IpcChannel.Engine.BackupProcessState == BackupProcessStates.Paused)
                {
                    if (!m_bBackupWasPaused)
                    {
                        m_bBackupWasPaused = true;
                        trayIcon.Text = "Telmetra - Backup Paused";
                    }
                }
                else
                {
                    if (m_bBackupWasPaused)
                    {
                        m_bBackupWasPaused = false;
                        trayIcon.Text = "Telmetra - Backup Running";
                    }

                    if (m_bAnimFrameEven)
                    {
                        m_bAnimFrameEven = false;
                        trayIcon.Icon = Properties.Resources.icon_prog1;
                    }
                    else
                    {
                        m_bAnimFrameEven = true;
                        trayIcon.Icon = Properties.Resources.icon_prog2;
                    }

                    m_OldEngineState = m_IpcChannel.Engine.EngineState;

                    if (m_IpcChannel.Engine.BackupProcessState ==
                        BackupProcessStates.BackingUpEnded)
                    {
                        // Lets CheckBackupStatus refresh the tooltip as soon as the engine is idle
                        // again and a tick reaches it.
                        BackupJustEnded = true;
                    }
                }

                return true;
            }

            return false;
        }

        private void statusTimer_Tick(object sender, EventArgs e)
        {
            CurrTime = DateTime.Now;
            CurrTimeLong = Utilities.CurrentTime();
            CheckNotifications();

            // The order sets priority: an active backup owns the icon, then a fresh license
            // change, then the backup age.
            if (CheckRunningBackup())
                return;

            if (CheckLicenseStatus())
                return;

            CheckBackupStatus();
        }

        private void trayIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            if (trayIcon.Tag == null)
                return;

            // The cast holds because ShowNotification stores only a Notification or null in Tag.
            var notif = (Notification)trayIcon.Tag;
            if (notif.Type == NotificationType.Query)
            {
                // Query notification, user needs to confirm something.
                // Opening the account management page to purchase license
                Process.Start("https://accounts.example");
            }
        }

        /// <summary>
        /// Runs each time the menu opens and sets the four backup items from the live engine and
        /// process states; Close and About are never hidden.
        /// </summary>
        private void mnuTray_Opening(object sender, CancelEventArgs e)
        {
            if (!m_bIpcInitialized)
            {
                this.startBackupToolStripMenuItem.Visible = false;
                this.pauseBackupToolStripMenuItem.Visible = false;
                this.resumeBackupToolStripMenuItem.Visible = false;
                this.abortBackupToolStripMenuItem.Visible = false;
                return;
            }

            switch (m_IpcChannel.Engine.EngineState)
            {
                case EngineStates.Idle:
                    this.startBackupToolStripMenuItem.Visible = true;
                    this.pauseBackupToolStripMenuItem.Visible = false;
                    this.resumeBackupToolStripMenuItem.Visible = false;
                    this.abortBackupToolStripMenuItem.Visible = false;
                    return;

                case EngineStates.Disabled:
                case EngineStates.PendingDisable:
                    this.startBackupToolStripMenuItem.Visible = false;
                    this.pauseBackupToolStripMenuItem.Visible = false;
                    this.resumeBackupToolStripMenuItem.Visible = false;
                    this.abortBackupToolStripMenuItem.Visible = false;
                    return;

                case EngineStates.StartPending:
                case EngineStates.InitializePending:
                case EngineStates.Backup:
                    break;

                // Any other engine state leaves the items as they were at the last opening.
                default:
                    return;
            }

            // Engine was running backup

            switch (m_IpcChannel.Engine.BackupProcessState)
            {
                case BackupProcessStates.None:
                case BackupProcessStates.AbortEnded:
                case BackupProcessStates.ErrorEnded:
                case BackupProcessStates.Completed:
                    this.startBackupToolStripMenuItem.Visible = true;
                    this.pauseBackupToolStripMenuItem.Visible = false;
                    this.resumeBackupToolStripMenuItem.Visible = false;
                    this.abortBackupToolStripMenuItem.Visible = false;
                    break;

                case BackupProcessStates.Paused:
                    this.startBackupToolStripMenuItem.Visible = false;
                    this.pauseBackupToolStripMenuItem.Visible = false;
                    this.resumeBackupToolStripMenuItem.Visible = true;
                    this.abortBackupToolStripMenuItem.Visible = true;
                    break;

                case BackupProcessStates.PendingPause:
                case BackupProcessStates.PendingResume:
                case BackupProcessStates.PendingStop:
                    this.startBackupToolStripMenuItem.Visible = false;
                    this.pauseBackupToolStripMenuItem.Visible = false;
                    this.resumeBackupToolStripMenuItem.Visible = false;
                    this.abortBackupToolStripMenuItem.Visible = false;
                    break;

                // Any other process state counts as a backup in progress, so pause and abort are
                // offered.
                default:
                    this.startBackupToolStripMenuItem.Visible = false;
                    this.pauseBackupToolStripMenuItem.Visible = true;
                    this.resumeBackupToolStripMenuItem.Visible = false;
                    this.abortBackupToolStripMenuItem.Visible = true;
                    break;
            }
        }

        private void ShowError(string mes)
        {
            MessageBox.Show(mes, "Telmetra", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Under Mono the box's own loop takes the quit that Close Tray App posts while the box
            // is open, so it is posted again once the box has gone.
            if (IsDisposed)
                Application.ExitThread();
        }

        /// <summary>
        /// Guard used by every backup command: it shows the error and returns false until the init
        /// thread has connected the channel.
        /// </summary>
        private bool CheckInitialized()
        {
            if (!m_bIpcInitialized)
            {
                ShowError("Telmetra IPC not initialized, check Telmetra service is running");
            }
            return m_bIpcInitialized;
        }

        private void startBackupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!CheckInitialized())
                return;

            // Checks staging space before contacting the service. The message names the root of
            // the Telmetra data drive.
            if (!PathUtils.IsEnoughStageStorage())
            {
                string mes = "Low Disk Space!\nThere is not enough disk space on drive {0} to start backup\n" +
                             "Please free some space and try again.";

                mes = string.Format(mes, Path.GetPathRoot(PathUtils.TelmetraDataPath));
                this.ShowError(mes);
                return;
            }

            // Each command opens its own client, and the using block disposes it even when Connect
            // or the call throws.
            using (Data.IPC.Client client = new Data.IPC.Client())
            {
                try
                {
                    client.Connect();
                    var retVal = client.Control.StartOnlineBackup(true);
                    // The return value is cast to OnlineBackupStartRetVal; the default case,
                    // though written first, applies only to values without their own case.
                    switch ((OnlineBackupStartRetVal)retVal)
                    {
                        default:
                            ShowError("Could not start backup process");
                            break;
                        case OnlineBackupStartRetVal.Success:
                            break;
                        case OnlineBackupStartRetVal.ConnectFailed:
                            ShowError("Could not start backup, License Error\nPlease try again after few seconds");
                            break;
                        case OnlineBackupStartRetVal.LicenseInvalid:
                            ShowError("Could not start backup\nError: License is not valid\nPlease renew your Telmetra license.");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Formatting the exception uses its ToString, so the box shows the type, the
                    // message and the stack trace.
                    ShowError(string.Format("Error {0}", ex));
                }
            }
        }

        private void pauseBackupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!CheckInitialized())
                return;

            // Same client pattern as starting a backup; no result from the service is checked
            // here.
            using (Data.IPC.Client client = new Data.IPC.Client())
            {
                try
                {
                    client.Connect();
                    client.Control.PauseBackup();
                }
                catch (Exception ex)
                {
                    ShowError(string.Format("Error {0}", ex));
                }
            }
        }

        private void resumeBackupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!CheckInitialized())
                return;

            // Same client pattern as pausing.
            using (Data.IPC.Client client = new Data.IPC.Client())
            {
                try
                {
                    client.Connect();
                    client.Control.ResumeBackup();
                }
                catch (Exception ex)
                {
                    ShowError(string.Format("Error {0}", ex));
                }
            }
        }

        private void abortBackupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!CheckInitialized())
                return;

            // Asks for confirmation first; only a Yes answer reaches the service.
            DialogResult result = MessageBox.Show("Are you sure to abort backup?\t", "Telmetra",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // As in ShowError.
            if (IsDisposed)
                Application.ExitThread();

            if (result != DialogResult.Yes)
                return;

            using (Data.IPC.Client client = new Data.IPC.Client())
            {
                try
                {
                    client.Connect();
                    client.Control.AbortBackup();
                }
                catch (Exception ex)
                {
                    ShowError(string.Format("Error {0}", ex));
                }
            }
        }

        private void aboutTelmetraToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Same executable as the double-click, started with the /about argument.
            var executable = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +
                "\\telmetra.exe";

            try
            {
                // Show the applcation window
                Process.Start(new ProcessStartInfo(executable, "/about"));
            }
            catch (Exception)
            {
            }
        }

        private void closeTrayAppToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Closing raises FormClosing, which hides the icon and releases the database, the
            // timer and the channel.
            this.Close();
        }
    }
}
