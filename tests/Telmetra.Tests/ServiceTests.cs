/*
 * These tests drive the service object's private jobs by reflection. ServiceUnderTest builds the
 * service in its own data folder and, unless asked not to, opens the IPC shared memory and a sync
 * database and injects the database into the service. Member supplies the field access, the
 * by-name method calls that rethrow the inner exception, and a polling wait. Each test sets
 * private fields such as the token, settings or licence flags, calls one method by name, then
 * checks fields, the database, log files or IPC state. FakeEngine puts a native program in place
 * as imbackup.exe for one test and restores the built engine afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Telmetra.Data;
using Telmetra.Data.WebApi;
using Telmetra.Lib;
using Utilities = Telmetra.Lib.Utilities;
using Telmetra.Service;
using Xunit;

namespace Telmetra.Tests
{
    /// <summary>
    /// The service object in a data folder of its own, with its shared memory and sync.db open as
    /// ServiceMainLoop opens them. Private members are reached by name.
    /// </summary>
    sealed class ServiceUnderTest : IDisposable
    {
        /// <summary>
        /// Field initialisers run in declaration order, so the data folder exists before the
        /// service object is constructed.
        /// </summary>
        public readonly DataFolder Folder = new DataFolder();
        public readonly TelmetraWinService Service = new TelmetraWinService();
        public readonly IpcChannel Ipc;
        /// <summary>
        /// Stays null when the constructor gets open = false; Dispose allows for that with ?.
        /// </summary>
        public readonly SyncDb Db;

        public ServiceUnderTest(bool open = true)
        {
            // This is the service's own channel instance, so what the service writes to shared
            // memory is what the tests read through Ipc.
            Ipc = Get<IpcChannel>("m_IpcChannel");
            if (open)
            {
                Assert.Equal(0, Ipc.Initialize());
                Db = new SyncDb();
                Assert.True(Db.OpenDb());
                // The database is injected only after it has opened, so the service's methods and
                // the test's Db reads use the same open database.
                Set("m_SyncDb", Db);
            }
        }

        /// <summary>
        /// The cast unboxes value types, so T must be the field's exact type (long for m_TimeDiff,
        /// uint for m_dwWaitTime). A misspelled name makes Field return null and fails here with
        /// NullReferenceException.
        /// </summary>
        public T Get<T>(string name) => (T)Member.Field(Service, name).GetValue(Service);

        /// <summary>
        /// Null is accepted, which clears a field; BackupStartChecksRunInOrder clears
        /// m_oBackupProcess this way.
        /// </summary>
        public void Set(string name, object value) => Member.Field(Service, name).SetValue(Service, value);

        /// <summary>
        /// GetMethod by name alone throws AmbiguousMatchException if the method is overloaded, so
        /// only uniquely named methods can be called.
        /// </summary>
        public object Call(string name, params object[] args) => Member.Call(Service, name, args);

        /// <summary>
        /// What a successful authentication leaves, with a token of the test's own (the licence
        /// stand-in issues none); the stand-in takes any token as a machine of its own.
        /// </summary>
        public string UseToken()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes a token no
            // other test uses.
            string token = "test-" + Guid.NewGuid().ToString("N");
            Set("m_AuthToken", token);
            // The time is set to now, so GetAuthToken treats the token as young and reuses it
            // instead of authenticating again.
            Set("m_AuthTokenTime", DateTime.Now);
            Set("m_AuthErrorCode", ErrorCodes.NoError);
            // The machine client carries the same token, so the service's server calls and the
            // test's own BwMachineClient reach the same machine record.
            Set("m_BwMachineClient", new BwMachineClient(token));
            return token;
        }

        /// <summary>
        /// Teardown runs in reverse of setup. The logger is closed before the service is disposed
        /// and before the folder holding imservice.log goes.
        /// </summary>
        public void Dispose()
        {
            Db?.CloseDb();
            Ipc.Close();
            Get<Logging>("m_Logger").Close();
            Service.Dispose();
            Folder.Dispose();
        }
    }

    static class Member
    {
        /// <summary>
        /// Instance members of any visibility; static members are not found with these flags.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// With NonPublic, GetField does not return private fields declared on a base class, so the
        /// field must be declared on the object's runtime type.
        /// </summary>
        public static FieldInfo Field(object obj, string name) => obj.GetType().GetField(name, Any);

        public static object Call(object obj, string name, params object[] args)
        {
            try
            {
                // Invoke wraps any exception thrown by the target in TargetInvocationException.
                return obj.GetType().GetMethod(name, Any).Invoke(obj, args);
            }
            catch (TargetInvocationException e)
            {
                // The inner exception is thrown instead, so a test sees the service's own
                // exception type.
                throw e.InnerException;
            }
        }

        public static bool Wait(Func<bool> done, int seconds = 30)
        {
            // The condition is checked first, and the 100 ms sleep comes only after a false check.
            // The default 30 s allows about 300 checks.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (done())
                    return true;
            }
            // Callers assert the result, so a timeout fails the test instead of hanging it.
            return false;
        }
    }

    /// <summary>
    /// The service's jobs and the rules they rest on. The licence and server calls go to the
    /// BackupCloud stand-in.
    /// </summary>
    public class ServiceTests : IClassFixture<BackupCloudServer>
    {
        [Fact]
        public void RunsUntilStoppedAndRefusesWorkOnTheExpiredLicence()
        {
            using (var t = new ServiceUnderTest(false))
            {
                // The string[] is wrapped because array covariance would otherwise pass it as the
                // params array itself, calling OnStart with no arguments.
                t.Call("OnStart", new object[] { new string[0] });
                // A loop that has ended has closed the shared memory, which is not read then.
                Assert.True(Member.Wait(() => !t.Get<Thread>("m_MainThread").IsAlive || t.Ipc.License != null && t.Ipc.License.Present));
                // If the loop died, the service log becomes the failure message.
                Assert.True(t.Get<Thread>("m_MainThread").IsAlive, File.ReadAllText(Path.Combine(t.Folder.Path, "imservice.log")));
                // The licence is present but not valid, which is the expired case.
                Assert.False(t.Ipc.License.Valid);

                // A separate IPC client calls the control interface from outside the service.
                using (var client = new Telmetra.Data.IPC.Client())
                {
                    client.Connect();
                    // Online backup is refused on authentication, while restore is refused on
                    // licence validity.
                    Assert.Equal((int)CuiErrors.CUI_ERROR_AUTH_FAILED, client.Control.StartOnlineBackup(true));
                    Assert.Equal((int)CuiErrors.CUI_ERROR_LICENSE_NOT_VALID, client.Control.StartRestore());
                }

                // The thread's state is asserted right after OnStop, so OnStop must end the main
                // thread before it returns.
                t.Call("OnStop");
                Assert.False(t.Get<Thread>("m_MainThread").IsAlive);

                // The harness opened no database here, so a new SyncDb is opened to read the
                // notice the loop wrote.
                var db = new SyncDb();
                db.OpenDb();
                Assert.Contains(db.GetNotifications(true), n => n.Title == "Telmetra License Expired");
                db.CloseDb();
            }
        }

        [Fact]
        public void HealthChecksSyncTheTimeAndRunAPortalCommand()
        {
            using (var t = new ServiceUnderTest())
            {
                string token = t.UseToken();
                using (var http = new HttpClient())
                {
                    // The token goes in raw, with no scheme; TryAddWithoutValidation skips header
                    // format checks.
                    http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
                    var body = new StringContent("{\"Command\":\"Pause\"}", System.Text.Encoding.UTF8, "application/json");
                    // .Result blocks until the portal has queued the Pause command.
                    Assert.True(http.PostAsync("https://bw01.backup.example/portal/AddCommand", body).Result.IsSuccessStatusCode);
                }

                // One round of health checks should carry out the queued command and sync the
                // clock.
                t.Call("DoHealthChecks");

                Assert.Equal(BackupProcessStates.Pausing, t.Ipc.Engine.BackupProcessState);
                Assert.Equal(1, t.Ipc.Control.PauseBackup);
                // A second status report gets no commands back, so the Pause was consumed and not
                // left queued.
                Assert.Empty(new BwMachineClient(token).ReportStatus(new StatusReportReq()).Commands);
                // The local and server clocks agree within ±5 s.
                Assert.InRange(t.Get<long>("m_TimeDiff"), -5, 5);
                // More than 59 minutes ahead shows that the next time sync was put about an hour
                // out.
                Assert.True(t.Get<DateTime>("m_NextTimeSync") > DateTime.Now.AddMinutes(59));
            }
        }

        [Fact]
        public void SavedSettingsGoToTheServerAndNewerServerSettingsComeBack()
        {
            using (var t = new ServiceUnderTest())
            {
                var server = new BwMachineClient(t.UseToken());

                // The local settings are saved first, so they are newer than the server's.
                Assert.Equal((int)CuiErrors.CUI_ERROR_OK, t.Service.SaveSettings(new ClientSettings { PeakTppSpeed = 40 }));
                // Given the server's older settings, SyncSettings pushes the local value of 40 up.
                t.Call("SyncSettings", server.ReportStatus(new StatusReportReq()).Settings);
                Assert.Equal(40, server.GetMachineSettings().Settings.PeakTppSpeed);

                // Saved on the server later, the 70 is now the newer value, and the next sync
                // pulls it into both the database and the in-memory m_Settings.
                server.SaveSettings(new ClientSettings { PeakTppSpeed = 70 });
                t.Call("SyncSettings", server.ReportStatus(new StatusReportReq()).Settings);
                Assert.Equal(70, t.Db.GetSettings().PeakTppSpeed);
                Assert.Equal(70, t.Get<ClientSettings>("m_Settings").PeakTppSpeed);
            }
        }

        [Fact]
        public void ARefusedLicenceCheckLeavesOnlyACachedLicencePresent()
        {
            using (var t = new ServiceUnderTest())
            {
                t.UseToken();
                t.Ipc.License.Present = true;
                // With no cached LicenseInfo, a refused check clears Present.
                Assert.False((bool)t.Call("CheckLicense"));
                Assert.False(t.Ipc.License.Present);

                // With a cached LicenseInfo whose expiry has passed, the check still returns
                // false, but Present stays true.
                t.Set("m_LicenseInfo", new LicenseInfo { ExpiryDate = "2001-01-01" });
                t.Ipc.License.Present = true;
                Assert.False((bool)t.Call("CheckLicense"));
                Assert.True(t.Ipc.License.Present);
            }
        }

        /// <summary>
        /// A schedule that is due asks for a backup, which the refused licence turns down; one in
        /// the future does not.
        /// </summary>
        [Fact]
        public void ADueScheduleAsksForABackupWhichTheLicenceRefuses()
        {
            using (var t = new ServiceUnderTest())
            {
                t.UseToken();
                t.Ipc.License.Present = true;
                // 600 s ahead is not due, so this first call must not log a start.
                t.Set("m_Settings", new ClientSettings { EnableAutoBackup = true, NextBackupStartTime = Utilities.CurrentTime() + 600 });
                t.Call("CheckAutoBackup");
                t.Set("m_Settings", new ClientSettings { EnableAutoBackup = true, NextBackupStartTime = Utilities.CurrentTime() - 10 });
                t.Call("CheckAutoBackup");

                // The logger is closed so the whole log is in the file before it is read.
                t.Get<Logging>("m_Logger").Close();
                string log = File.ReadAllText(Path.Combine(t.Folder.Path, "imservice.log"));
                // Exactly one match shows that only the schedule 10 s in the past asked for a
                // backup.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "CheckAutoBackup -> Starting backup"));
                Assert.Contains("Machine license is not valid", log);
                // The licence refusal left no engine process.
                Assert.Null(t.Get<Process>("m_oBackupProcess"));
            }
        }

        [Fact]
        public void ARunningEngineIsTakenBackAtStart()
        {
            using (var t = new ServiceUnderTest())
            using (var engine = new FakeEngine("/bin/sleep"))
            {
                // /bin/sleep, copied as imbackup.exe, runs for 30 s as a live engine.
                Process running = Process.Start(engine.Path, "30");
                // The process path may not be readable right after the start, so the test waits
                // until it reports the engine path.
                Assert.True(Member.Wait(() => Processes.ProgramPath(running) == engine.Path));

                // At startup the service finds the running engine by its program path and takes it
                // as its backup process.
                t.Call("CheckRunningBackupOnStartup");
                Assert.Equal(running.Id, t.Get<Process>("m_oBackupProcess").Id);

                running.Kill();
                // Killing the adopted process must set m_bBackupFinished through the service's
                // exit handling.
                Assert.True(Member.Wait(() => t.Get<bool>("m_bBackupFinished")));
            }
        }

        [Fact]
        public void AfterABackupTheLogsGoToTheServer()
        {
            using (var t = new ServiceUnderTest())
            {
                t.UseToken();
                // With JoinIIP on, DoPostBackupWork sends the logs; afterwards the crash log is
                // gone and the service log has been moved to imservice.log.old.
                t.Set("m_Settings", new ClientSettings { JoinIIP = true });
                string crash = Path.Combine(t.Folder.Path, "bkcrash.log");
                File.WriteAllText(crash, "crash");
                File.WriteAllText(Path.Combine(t.Folder.Path, "imbackup.log"), "backup");

                t.Call("DoPostBackupWork");

                Assert.False(File.Exists(crash));
                Assert.True(File.Exists(Path.Combine(t.Folder.Path, "imservice.log.old")));
            }
        }

        [Fact]
        public void AnUnhandledExceptionIsWrittenToTheCrashLog()
        {
            using (var t = new ServiceUnderTest(false))
            {
                // The sender is the test object, and IsTerminating is true.
                t.Call("OnUnhandledException", this, new UnhandledExceptionEventArgs(new InvalidOperationException("boom"), true));

                Assert.Contains("boom", File.ReadAllText(Path.Combine(t.Folder.Path, "imservice_crash.log")));
            }
        }

        [Fact]
        public void OldSettingsAreMigrated()
        {
            using (var t = new ServiceUnderTest())
            {
                // Old-format settings are written where the service looks for them. After
                // migration PeakTppSpeed carries over, and the fields the old object did not set
                // come out as Info and false.
                Serializers.Serialize(new Telmetra.Data.WebApi.Old.MachineSettings { PeakTppSpeed = 30 }, PathUtils.SettingsFilePath);

                t.Call("MigrateSettings");

                ClientSettings settings = t.Db.GetSettings();
                Assert.Equal(30, settings.PeakTppSpeed);
                Assert.Equal(LogLevel.Info, settings.GlobalLogLevel);
                Assert.False(settings.JoinIIP);
            }
        }

        [Fact]
        public void StagedArchivesAreUploadedAndTheirSubSessionIsDone()
        {
            using (var t = new ServiceUnderTest())
            {
                string token = t.UseToken();
                var bw = new BwBackup(token, false);
                // The server side is prepared first: a backup ticket and one sub-session,
                // completed with one archive at sequence 1.
                string ticket = new BwMachineClient(token).StartBackup(new StartBackupReq()).BackupTicket;
                string sub = bw.StartSubSession(new StartSubSessionReq { BackupTicket = ticket, StartSeq = 1 }).SubTicket;
                bw.CompleteSubSession(new EndSubSessionReq { SubTicket = sub, EndSeq = 1, NumTBAs = 1 });

                // The local database mirrors that: a session, a sub-session, one 5-byte archive,
                // and the sub-session ended.
                t.Db.StartSession(ticket, 0, 1, "test");
                t.Db.StartSubSession(ticket, sub, 1);
                t.Db.AddArchive(sub, 1, "imarch_abc1.ima", 5);
                t.Db.EndSubSession(sub, 1);
                string arch = Path.Combine(PathUtils.DefaultStagePath, "imarch_abc1.ima");
                Directory.CreateDirectory(PathUtils.DefaultStagePath);
                // Five bytes match the size of 5 recorded for the archive.
                File.WriteAllText(arch, "12345");
                // The slowest upload speeds, day and night.
                t.Db.SaveSettings(new ClientSettings { PeakTppSpeed = 0, NightTppSpeed = 0 });

                // ThreadMain runs on its own thread, and the test waits until the database marks
                // the sub-session Done.
                var manager = new UploadManager(token, t.Ipc);
                var thread = new Thread(manager.ThreadMain);
                thread.Start();
                Assert.True(Member.Wait(() => t.Db.GetSubSessionById(sub)?.Status == SessionStatus.Done));
                var uploader = (ArchiveUploader)Member.Field(manager, "m_Uploader").GetValue(manager);
                // Every uploader must carry the saved speeds, both 0, so their sum is 0.
                foreach (object upl in (System.Collections.IEnumerable)Member.Field(uploader, "m_Uploaders").GetValue(uploader))
                    Assert.Equal(0, (int)Member.Field(upl, "PeakTppSpeed").GetValue(upl) + (int)Member.Field(upl, "NightTppSpeed").GetValue(upl));
                // The thread is stopped and joined before Dispose, so disposal never runs under a
                // live ThreadMain.
                manager.StopUploadManager();
                thread.Join();
                manager.Dispose();

                // After the upload the staged file is deleted, one archive is marked Uploaded, and
                // the 5 bytes are counted as sent.
                Assert.False(File.Exists(arch));
                Assert.Equal(1, t.Db.CountSubSessionArchives(sub, ArchStatus.Uploaded));
                Assert.Equal(5, t.Ipc.Upload.TotalBytesSent);
            }
        }

        [Fact]
        public void AFailedUploadStaysQueuedAndADiskSpaceErrorStopsTheUploads()
        {
            using (var t = new ServiceUnderTest())
            {
                // ThreadMain is not run here, so the test creates the unowned unnamed mutex and
                // the unsignalled auto-reset event that OnUploadCompleted uses.
                var manager = new UploadManager("token", t.Ipc);
                Member.Field(manager, "m_hQueueMutex").SetValue(manager, Telmetra.Service.Interop.Win32.CreateMutex(IntPtr.Zero, false, null));
                Member.Field(manager, "m_hArchiveSignal").SetValue(manager, Telmetra.Service.Interop.Win32.CreateEvent(IntPtr.Zero, false, false, null));
                t.Ipc.Upload.TotalBytesSent = 100;
                var item = new UploadItem { ArchName = "imarch_abc1.ima", Transferred = 60, Uploading = true };

                // The failed upload takes its 60 transferred bytes back off the 100 sent, leaving
                // 40. The item is no longer uploading, and the DiskSpace error flags a server
                // error and stops uploads.
                manager.OnUploadCompleted(item, new GenericResponse { Status = "Error", Error = ErrorCodes.DiskSpace });

                Assert.False(item.Uploading);
                Assert.Equal(40, t.Ipc.Upload.TotalBytesSent);
                Assert.True(t.Ipc.Upload.IsServerError);
                Assert.True((bool)Member.Field(manager, "m_StopUploads").GetValue(manager));
                manager.Dispose();
            }
        }

        class Updater : Telmetra.Data.nisUpdate.IPC.IControl
        {
            /// <summary>
            /// Holds "name version" from the last RegisterSoftware call.
            /// </summary>
            public string Registered;
            public void RegisterSoftware(string id, string name, int arch, string version, string installPath) => Registered = name + " " + version;
            public void RemoveSoftware(string id) { }
        }

        [Fact]
        public void TheServiceRegistersWithTheUpdater()
        {
            var updater = new Updater();
            var host = new ServiceHost(updater);
            // ServiceHost(object) needs single-instance mode, so every call reaches this very
            // updater object.
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
            // The endpoint uses the same binding and the address the service's updater client
            // dials.
            host.AddServiceEndpoint(typeof(Telmetra.Data.nisUpdate.IPC.IControl), Telmetra.Data.IPC.Server.CreateBinding(), Telmetra.Data.nisUpdate.IPC.Client.Address);
            host.Open();
            using (var t = new ServiceUnderTest(false))
            {
                t.Call("nisUpdateRegStatusCheck");
                Assert.True(t.Get<bool>("m_bRegedWithUpdater"));
            }
            // The host closes after the service is disposed, and Registered is read last.
            host.Close();
            Assert.Equal("Telmetra " + Utilities.GetApplicationVersion(), updater.Registered);
        }

        /// <summary>
        /// The order of StartOnlineBackup's checks: each refusal code stays until its cause is
        /// cleared, and the next check's code shows.
        /// </summary>
        [Fact]
        public void BackupStartChecksRunInOrder()
        {
            using (var t = new ServiceUnderTest())
            {
                // The test's own live process is set as a running backup process.
                Process child = Process.GetCurrentProcess();
                t.Set("m_oBackupProcess", child);
                t.Ipc.Engine.EngineState = EngineStates.Converting;
                t.Ipc.Engine.BackupProcessState = BackupProcessStates.PAUSED;

                Action<CuiErrors> expect = code => Assert.Equal((int)code, t.Service.StartOnlineBackup(true));
                expect(CuiErrors.CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS);
                t.Set("m_oBackupProcess", null);
                // Clearing the process is not enough, because the Converting engine still counts
                // as busy.
                expect(CuiErrors.CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS);
                t.Ipc.Engine.EngineState = EngineStates.Off;
                // A PAUSED backup also still counts as in progress.
                expect(CuiErrors.CUI_ERROR_BACKUP_ALRDY_IN_PROGRESS);
                t.Ipc.Engine.BackupProcessState = BackupProcessStates.Aborted;
                // Aborted clears the last busy check, and the failed authentication left by the
                // harness shows next.
                expect(CuiErrors.CUI_ERROR_AUTH_FAILED);
                t.Set("m_AuthErrorCode", ErrorCodes.NoError);
                // Once authenticated, a missing licence shows, and after that, one that is present
                // but not valid.
                expect(CuiErrors.CUI_ERROR_LICENSE_NOT_PRESENT);
                t.Ipc.License.Present = true;
                expect(CuiErrors.CUI_ERROR_LICENSE_NOT_VALID);
            }
        }

        /// <summary>
        /// A token younger than 3599 s is reused; the licence notice comes at once, then after
        /// 0.75 h, 1.5 h, and so on.
        /// </summary>
        [Fact]
        public void TokenIsReusedWhileYoungAndLicenceNoticesBackOff()
        {
            using (var t = new ServiceUnderTest())
            {
                t.Set("m_AuthToken", "young");
                t.Set("m_AuthTokenTime", DateTime.Now.AddSeconds(-3590));
                // 3590 s is under 3599 s, so the old token is returned.
                Assert.Equal("young", t.Service.GetAuthToken());

                // At 3600 s the token is renewed; the refused licence leads to one notice and sets
                // m_dwWaitTime to 30000.
                t.Set("m_AuthTokenTime", DateTime.Now.AddSeconds(-3600));
                Func<int> notices = () => t.Db.GetNotifications(true).Count(n => n.Title == "Telmetra License Expired");
                t.Service.GetAuthToken();
                Assert.Equal(1, notices());
                Assert.Equal(30000u, t.Get<uint>("m_dwWaitTime"));

                // 0.7 h is under 0.75 h since the last notice, so none is added.
                t.Set("m_LastLicenseNotif", DateTime.Now.AddHours(-0.7));
                t.Service.GetAuthToken();
                Assert.Equal(1, notices());

                // 0.8 h is past 0.75 h, so a second notice follows.
                t.Set("m_LastLicenseNotif", DateTime.Now.AddHours(-0.8));
                t.Service.GetAuthToken();
                Assert.Equal(2, notices());
            }
        }

        /// <summary>
        /// The schedule moves by whole periods of (number + 1) units until it is in the future.
        /// </summary>
        [Fact]
        public void RescheduleMovesByWholePeriods()
        {
            using (var t = new ServiceUnderTest())
            {
                // The start is 5 days and 1 minute back. Unit 0 with number 1 steps in 2-hour
                // periods, and 61 of them (122 h) are needed to pass 120 h 1 min. Unit 3 with
                // number 0 steps one month, which already lands in the future.
                DateTime start = DateTime.Now.AddDays(-5).AddMinutes(-1);
                foreach (var unit in new[] { new { Unit = 0, Number = 1, Next = start.AddHours(122) }, new { Unit = 3, Number = 0, Next = start.AddMonths(1) } })
                {
                    // Both the stored and the expected times go through MakeTime, so they compare
                    // in the same units.
                    t.Db.SaveSettings(new ClientSettings { EnableAutoBackup = true, AutoBackupRepeateUnit = unit.Unit, AutoBackupRepeateNumber = unit.Number, NextBackupStartTime = Utilities.MakeTime(start) });

                    t.Call("RescheduleBackup");

                    Assert.Equal(Utilities.MakeTime(unit.Next), t.Db.GetSettings().NextBackupStartTime);
                }
            }
        }
    }

    /// <summary>
    /// A native program copied as imbackup.exe beside the service, where the service starts and
    /// looks for the engine.
    /// </summary>
    sealed class FakeEngine : IDisposable
    {
        /// <summary>
        /// The engine path sits beside the assembly that defines CuiErrors.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(CuiErrors).Assembly.Location), "imbackup.exe");

        /// <summary>
        /// The service starts the engine from the entry assembly's folder; the test host has no
        /// entry assembly until one is run, and the service's Main only returns outside mono-service.
        /// </summary>
        static FakeEngine()
        {
            // A static constructor runs once per domain, so the service assembly's Main runs at
            // most once, and only when no entry assembly exists yet.
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(CuiErrors).Assembly.Location);
        }

        /// <summary>
        /// The engine built there is put aside meanwhile.
        /// </summary>
        public FakeEngine(string program)
        {
            // File.Copy throws if the target exists, so the built engine is moved aside first.
            if (File.Exists(Path))
                File.Move(Path, Path + ".built");
            File.Copy(program, Path);
        }

        public void Dispose()
        {
            // Removes the copy and moves the built engine back, if there was one.
            File.Delete(Path);
            if (File.Exists(Path + ".built"))
                File.Move(Path + ".built", Path);
        }
    }
}
