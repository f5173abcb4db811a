using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Telmetra.Data;
using Telmetra.Data.IPC;
using Telmetra.Lib;
using Telmetra.Tray;
using Xunit;

namespace Telmetra.Tests
{
    /// <summary>
    /// The tray under Xvfb (DISPLAY must name a running X server). The form is made as Main makes
    /// it, hidden with its handle; the test plays the service's side of the shared memory with a
    /// server IpcChannel and calls the timer and menu handlers itself (there is no tray host).
    /// </summary>
    public class TrayTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static MainForm MakeForm()
        {
            var form = new MainForm();
            IntPtr handle = form.Handle;
            return form;
        }

        static object Get(MainForm form, string field) => typeof(MainForm).GetField(field, Private).GetValue(form);

        static void Call(MainForm form, string method, params object[] args) => typeof(MainForm).GetMethod(method, Private).Invoke(form, args);

        static Icon Resource(string name) => (Icon)typeof(MainForm).Assembly.GetType("Telmetra.Tray.Properties.Resources").GetField(name, Private).GetValue(null);

        static void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Waits, without handling messages, for the init thread to connect and open sync.db; so
        /// the status timer has not run and the test calls its handler itself.
        /// </summary>
        static void WaitForInit(MainForm form)
        {
            var watch = Stopwatch.StartNew();
            while ((DateTime)Get(form, "NextDbCheckTime") == default(DateTime) && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
            Assert.True((bool)Get(form, "m_bIpcInitialized"));
        }

        /// <summary>
        /// S, P, R, A for the Start, Pause, Resume and Abort items that the opening menu shows.
        /// </summary>
        static string OpenMenu(MainForm form)
        {
            Call(form, "mnuTray_Opening", null, new CancelEventArgs());
            string shown = "";
            foreach (var item in new[] { "startBackupToolStripMenuItem", "pauseBackupToolStripMenuItem", "resumeBackupToolStripMenuItem", "abortBackupToolStripMenuItem" })
                shown += ((ToolStripItem)Get(form, item)).Available ? item.Substring(0, 1).ToUpper() : "";
            return shown;
        }

        [Fact]
        public void ConnectsWhenTheServiceComesUpAndCloses()
        {
            using (new DataFolder())
            using (var form = MakeForm())
            {
                var tray = (NotifyIcon)Get(form, "trayIcon");
                Assert.Equal("Telmetra - Connecting to service", tray.Text);
                PumpUntil(() => tray.Text == "Telmetra - Backup service not running");
                Assert.Same(Resource("icon_danger"), tray.Icon);
                Assert.Equal("", OpenMenu(form));

                Settings.LicExpiry = -1;
                Settings.LastBackupTime = -1;
                using (var server = new IpcChannel(true))
                {
                    Assert.Equal(0, server.Initialize());
                    // The status timer runs from the connection on.
                    PumpUntil(() => tray.Text == "Telmetra - Backup never run");
                    Assert.Equal("S", OpenMenu(form));

                    form.Close();
                    Assert.False(tray.Visible);
                    Assert.Null(((IpcChannel)Get(form, "m_IpcChannel")).Engine);
                }
            }
        }

        /// <summary>
        /// Main in an application domain of its own, whose WinForms it is the first to use, as in
        /// imtray.exe: Mono posts a quit to the queue of the first thread that used WinForms.
        /// </summary>
        public class TrayDomain : MarshalByRefObject
        {
            /// <summary>
            /// No service: Start Backup opens its message box, and Close Tray App, clicked from
            /// inside the box's loop, must still end Main's loop.
            /// </summary>
            public bool CloseWhileAMessageBoxIsOpenEndsMain()
            {
                var main = new Thread(() =>
                {
                    var start = new System.Windows.Forms.Timer { Interval = 200 };
                    var close = new System.Windows.Forms.Timer { Interval = 200 };
                    start.Tick += (s, e) =>
                    {
                        start.Stop();
                        close.Start();
                        ToolStripManager.FindToolStrip("mnuTray").Items["startBackupToolStripMenuItem"].PerformClick();
                    };
                    close.Tick += (s, e) =>
                    {
                        // Once the box is up.
                        if (Application.OpenForms.Count == 0)
                            return;
                        close.Stop();
                        ToolStripManager.FindToolStrip("mnuTray").Items["closeTrayAppToolStripMenuItem"].PerformClick();
                    };
                    start.Start();
                    typeof(MainForm).Assembly.GetType("Telmetra.Tray.Program").GetMethod("Main", Private).Invoke(null, null);
                });
                main.IsBackground = true;
                main.Start();
                return main.Join(10000) && Application.OpenForms.Count == 0;
            }
        }

        [Fact]
        public void CloseWhileAMessageBoxIsOpenEndsMain()
        {
            using (new DataFolder())
            {
                AppDomain domain = AppDomain.CreateDomain("imtray", null, AppDomain.CurrentDomain.SetupInformation);
                var tray = (TrayDomain)domain.CreateInstanceAndUnwrap(typeof(TrayDomain).Assembly.FullName, typeof(TrayDomain).FullName);
                Assert.True(tray.CloseWhileAMessageBoxIsOpenEndsMain());
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// One tick: a running backup comes before the licence, the licence before the backup's
        /// age. Times are days from now; null is none stored.
        /// </summary>
        [Theory]
        [InlineData(EngineStates.Backup, BackupProcessStates.WRITE_FP, -1.0, null, null, "icon_prog2")]
        [InlineData(EngineStates.Backup, BackupProcessStates.Paused, -1.0, null, "Telmetra - Backup Paused", "icon_danger")]
        [InlineData(EngineStates.Idle, BackupProcessStates.None, -0.01, null, "Telmetra - License expired", "icon_expired")]
        [InlineData(EngineStates.Idle, BackupProcessStates.None, 13.9, 20.0, "Telmetra - License expiring soon", "icon_warning")]
        [InlineData(EngineStates.Idle, BackupProcessStates.None, 14.1, 2.9, "Telmetra", "icon_ok")]
        [InlineData(EngineStates.Idle, BackupProcessStates.None, null, null, "Telmetra - Backup never run", "icon_danger")]
        [InlineData(EngineStates.Idle, BackupProcessStates.None, null, 3.0, "Telmetra - No backup since 3 days", "icon_warning")]
        [InlineData(EngineStates.Idle, BackupProcessStates.None, null, 14.0, "Telmetra - No backup since 14 days", "icon_danger")]
        public void StatusIconAndText(EngineStates engine, BackupProcessStates process, double? licenceDays, double? backupAgeDays, string text, string icon)
        {
            using (new DataFolder())
            using (var server = new IpcChannel(true))
            {
                long now = Lib.Utilities.CurrentTime();
                Settings.LicExpiry = licenceDays == null ? -1 : now + (long)(licenceDays * 86400);
                Settings.LastBackupTime = backupAgeDays == null ? -1 : now - (long)(backupAgeDays * 86400);
                Assert.Equal(0, server.Initialize());
                server.Engine.EngineState = engine;
                server.Engine.BackupProcessState = process;
                using (var form = MakeForm())
                {
                    WaitForInit(form);
                    Call(form, "statusTimer_Tick", null, EventArgs.Empty);

                    var tray = (NotifyIcon)Get(form, "trayIcon");
                    Assert.Equal(text ?? "Telmetra - Connecting to service", tray.Text);
                    Assert.Same(Resource(icon), tray.Icon);
                }
            }
        }

        [Fact]
        public void AStoredTrayNotificationIsShownOnceAndDeleted()
        {
            using (new DataFolder())
            using (var server = new IpcChannel(true))
            {
                Assert.Equal(0, server.Initialize());
                var db = new SyncDb();
                Assert.True(db.OpenDb());
                db.AddNotification(new Notification(NotificationType.Query, "Licence", "Renew it", true));
                using (var form = MakeForm())
                {
                    WaitForInit(form);
                    Call(form, "statusTimer_Tick", null, EventArgs.Empty);

                    // A query stays in the icon's Tag for the balloon's click.
                    Assert.Equal("Renew it", ((Notification)((NotifyIcon)Get(form, "trayIcon")).Tag).Message);
                    Assert.Empty(db.GetTrayNotifications());
                }
                db.CloseDb();
            }
        }

        [Fact]
        public void MenuItemsFollowTheEngineAndBackupState()
        {
            using (new DataFolder())
            using (var server = new IpcChannel(true))
            {
                Assert.Equal(0, server.Initialize());
                using (var form = MakeForm())
                {
                    WaitForInit(form);
                    var rows = new (EngineStates, BackupProcessStates, string)[]
                    {
                        (EngineStates.Idle, BackupProcessStates.WRITE_FP, "S"),
                        (EngineStates.Disabled, BackupProcessStates.None, ""),
                        (EngineStates.PendingDisable, BackupProcessStates.None, ""),
                        (EngineStates.Backup, BackupProcessStates.None, "S"),
                        (EngineStates.StartPending, BackupProcessStates.AbortEnded, "S"),
                        (EngineStates.InitializePending, BackupProcessStates.ErrorEnded, "S"),
                        (EngineStates.Backup, BackupProcessStates.Completed, "S"),
                        (EngineStates.Backup, BackupProcessStates.Paused, "RA"),
                        (EngineStates.Backup, BackupProcessStates.PendingPause, ""),
                        (EngineStates.Backup, BackupProcessStates.PendingResume, ""),
                        (EngineStates.Backup, BackupProcessStates.PendingStop, ""),
                        (EngineStates.Backup, BackupProcessStates.WRITE_FP, "PA"),
                        // Any other engine state leaves the items as they were.
                        (EngineStates.Restoring, BackupProcessStates.None, "PA"),
                    };
                    foreach (var (engine, process, shown) in rows)
                    {
                        server.Engine.EngineState = engine;
                        server.Engine.BackupProcessState = process;
                        Assert.Equal(engine + "/" + process + ": " + shown, engine + "/" + process + ": " + OpenMenu(form));
                    }
                }
            }
        }

        /// <summary>
        /// A service whose StartOnlineBackup gives the set answer.
        /// </summary>
        public class StartAnswer : IpcControlTests.TestControl, IControl
        {
            public int Answer;
            int IControl.StartOnlineBackup(bool bManual) => Answer;
        }

        [Fact]
        public void StartBackupShowsTheServicesAnswer()
        {
            var control = new StartAnswer();
            var service = new Server(control);
            service.Start();
            try
            {
                using (new DataFolder())
                using (var server = new IpcChannel(true))
                {
                    Assert.Equal(0, server.Initialize());
                    using (var form = MakeForm())
                    {
                        WaitForInit(form);
                        Assert.Null(StartBackup(form, control, 0));
                        Assert.Equal("Could not start backup, License Error\nPlease try again after few seconds", StartBackup(form, control, -11001));
                        Assert.Equal("Could not start backup\nError: License is not valid\nPlease renew your Telmetra license.", StartBackup(form, control, -11002));
                        Assert.Equal("Could not start backup process", StartBackup(form, control, -11003));
                    }
                }
            }
            finally
            {
                service.Stop();
            }
        }

        /// <summary>
        /// Clicks Start Backup and returns the text of the message box it shows (closed by a timer
        /// inside the box's own loop), or null. Mono's message box keeps its text in msgbox_text.
        /// </summary>
        static string StartBackup(MainForm form, StartAnswer control, int answer)
        {
            control.Answer = answer;
            string message = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms)
                    {
                        var field = box.GetType().GetField("msgbox_text", Private);
                        if (field != null)
                        {
                            message = (string)field.GetValue(box);
                            box.Close();
                            return;
                        }
                    }
                };
                timer.Start();
                Call(form, "startBackupToolStripMenuItem_Click", null, EventArgs.Empty);
            }
            return message;
        }
    }
}
